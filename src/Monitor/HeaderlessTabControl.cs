using System;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// A TabControl that draws no header of its own: TCM_ADJUSTRECT is answered without adjusting the
    /// rectangle, so the pages take the control's whole area outside design mode.
    /// </summary>
    internal sealed class HeaderlessTabControl : TabControl
    {
        /// <summary>
        /// Tab control message asking for the page area that remains once the header strip is
        /// subtracted.
        /// </summary>
        private const int TcmAdjustRect = 0x1328;    // TCM_ADJUSTRECT

        protected override void WndProc(ref Message m)
        {
            // In design mode the native headers are kept so the pages can still be selected in the
            // designer.
            if (m.Msg == TcmAdjustRect && !DesignMode)
            {
                // The rectangle is left as given, so no room is reserved for headers.
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }
    }
}

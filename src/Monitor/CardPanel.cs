using System.Drawing;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// A bordered surface that paints its own one-pixel border rather than obtaining it from a native
    /// "client edge" style.
    /// </summary>
    internal sealed class CardPanel : Panel
    {
        public CardPanel()
        {
            // The control paints its own background and border; double buffering and ResizeRedraw
            // keep the border repainted on every resize without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = MonitorTheme.Surface;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(MonitorTheme.Border))
            {
                // Width - 1 and Height - 1 because DrawRectangle strokes one pixel past the given
                // size; a 100x40 panel draws from 0,0 to 99,39.
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}

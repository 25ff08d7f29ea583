using System.Drawing;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The common frame of the monitor's small tool dialogs (learn options, progress and result,
    /// memory note): a fixed, centred dialog with the monitor's icon and look, the scaling helper
    /// and the wrapped label they lay out with.
    /// </summary>
    internal abstract class ToolDialogBase : Form
    {
        public static readonly Color Danger = MonitorTheme.Error;
        public static readonly Color Warn = MonitorTheme.Warning;

        protected ToolDialogBase(string title)
        {
            Text = title;
            Icon = MonitorForm.MakeIcon();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            MonitorTheme.Apply(this);
        }

        protected static int S(int pixels) => MonitorUi.S(pixels);

        /// <summary>A label that wraps at the width and grows in height to fit its text.</summary>
        protected Label Wrapped(string text, int width, Color? color, FontStyle style = FontStyle.Regular, float size = 9.5f)
        {
            var label = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                UseMnemonic = false,
                Font = new Font(MonitorTheme.Body.FontFamily, size, style),
            };
            if (color.HasValue) label.ForeColor = color.Value;
            return label;
        }

        /// <summary>The dialog's buttons, right-aligned in a row of the width, the first one rightmost.</summary>
        protected static FlowLayoutPanel ButtonRow(int width, params Button[] buttons)
        {
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Width = width, AutoSize = true, WrapContents = false, Margin = new Padding(0, S(8), 0, 0) };
            foreach (Button button in buttons) row.Controls.Add(button);
            return row;
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>The icons of the monitor's windows, drawn at run time.</summary>
    internal sealed partial class MonitorForm : Form
    {
        /// <summary>The window icon: a rounded accent square with the program's initial.</summary>
        public static Icon MakeIcon() => DrawIcon("M");

        /// <summary>The settings window icon.</summary>
        public static Icon MakeGearsIcon() => DrawIcon("\u2699");

        private static Icon DrawIcon(string mark)
        {
            try
            {
                using (var bitmap = new Bitmap(32, 32))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    using (var font = new Font("Segoe UI", 16f, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        MonitorTheme.FillRounded(g, new Rectangle(0, 0, 32, 32), 7, MonitorTheme.Accent);
                        TextRenderer.DrawText(g, mark, font, new Rectangle(0, 0, 32, 32), Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    }
                    return Icon.FromHandle(bitmap.GetHicon());
                }
            }
            catch (Exception)
            {
                // Where the platform cannot make an icon from a bitmap, the stock one is used.
                return SystemIcons.Application;
            }
        }
    }
}

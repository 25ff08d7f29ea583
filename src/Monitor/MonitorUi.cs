using System;
using System.Drawing;

namespace TeklaMcpServer.Monitor
{
    internal static class MonitorUi
    {
        /// <summary>
        /// Read once on first use and cached; later display-scaling changes are not picked up while
        /// the process runs.
        /// </summary>
        private static readonly float ScreenDpi = ReadScreenDpi();

        /// <summary>
        /// 96 DPI is 100% scaling, so at 144 DPI S(10) returns 15.
        /// </summary>
        public static int S(int pixels) => (int)Math.Round(pixels * ScreenDpi / 96.0);

        /// <summary>
        /// Runs a call into the Windows API that only tunes the window's setting (console, DPI); where the
        /// platform has no such entry point (Mono on Linux), the window opens without it.
        /// </summary>
        public static void WindowsOnly(Func<bool> call)
        {
            try { call(); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }

        private static float ReadScreenDpi()
        {
            try
            {
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                    return graphics.DpiX > 0 ? graphics.DpiX : 96f;
            }
            catch (Exception)
            {
                // Any failure falls back to 96, leaving sizes unscaled.
                return 96f;
            }
        }
    }
}

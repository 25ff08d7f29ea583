using System;
using System.Threading;
using System.Windows.Forms;

using TeklaMcpServer.Config;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Keeps a fault in one MibeTia window from closing the window or taking Tekla down.
    ///
    /// WinForms rethrows a handler fault and closes the form. A fault in a background thread
    /// (a post-install check, a JSON read in one window) kills the whole process. Both end a
    /// live Tekla session the same way: Tekla hosts the form on its own UI thread.
    ///
    /// So every place MibeTia puts a window up goes through here:
    /// - Install() catches a fault on the WinForms thread (ThreadException mode).
    /// - Report() catches a fault anywhere else: a background thread, OnPaint, a timer.
    ///
    /// Both write the full error to the error log and tell the person to send that
    /// file for help. Neither closes the window or restarts the Tekla API, because the model
    /// behind it is normally still fine.
    /// </summary>
    internal static class UiCrashGuard
    {
        // Windows can report the same error more than once.
        private static int _shown;

        /// <summary>
        /// Called once per window process before Application.Run; a second call adds the handlers
        /// again, so each fault would be logged twice.
        /// </summary>
        public static void Install(string title)
        {
            try
            {
                // Catch-and-continue; a test process can refuse this.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // Forms faults on this thread arrive here only because the mode above is
                // CatchException; the form stays open afterwards.
                Application.ThreadException += (_, e) => Report(title, e.Exception);
                // This one cannot stop the process from ending when the fault was on another
                // thread; it only gets the error into the log first.
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                    Report(title, e.ExceptionObject as Exception);
            }
            catch (Exception)
            {
            }
        }

        public static void Report(string title, Exception ex)
        {
            // The object from the domain handler need not be an Exception, so the cast above can
            // give null here.
            string detail = ex == null ? "unknown error" : ex.ToString();
            // Every fault is logged, even after the one message has been shown.
            FileLoggerProvider.AppendErrorNote("TeklaMcpServer.Monitor", "Window error: " + detail);

            // One message per process is enough.
            if (Interlocked.Exchange(ref _shown, 1) != 0)
            {
                return;
            }

            // MessageBox can fail during shutdown or on a thread without a message loop; the guard
            // itself must never throw.
            try
            {
                string reason = ex == null ? "an unknown error" : ex.Message;
                MessageBox.Show(
                    "Something went wrong in this window: " + reason + "\n\n" +
                    "The details are in " + ServerPaths.ErrorLogFile + ". " +
                    "You can close the window and open it again; if it keeps happening, send that file to support.",
                    title,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (Exception)
            {
            }
        }
    }
}

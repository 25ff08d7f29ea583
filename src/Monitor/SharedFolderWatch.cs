using System;
using System.Threading;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor
{
    // Keeps the shared folder's reachability current from the Monitor process.
    //
    // Touches the configured folder on a fixed cadence through
    // SharedFolderProbe, whether or not sharing is enabled, so the probe's
    // answer does not go stale while nothing else on the Monitor asks about
    // the share. The probe's own handling of the result is used unchanged.
    internal static class SharedFolderWatch
    {
        /// <summary>
        /// Fifteen seconds between probes, counted after each probe finishes.
        /// </summary>
        public static readonly TimeSpan Every = TimeSpan.FromSeconds(15);

        private static readonly object Sync = new object();
        private static Thread _thread;

        public static void Ensure()
        {
            lock (Sync)
            {
                // One background thread for the life of the process.
                if (_thread != null) return;
                _thread = new Thread(Loop);
                // A background thread does not keep the process alive on exit.
                _thread.IsBackground = true;
                _thread.Name = "SharedFolderWatch";
                _thread.Start();
            }
        }

        private static void Loop()
        {
            while (true)
            {
                try
                {
                    // Deliberately does not check whether sharing is enabled.
                    string folder = SharingSettings.Current.Folder;
                    if (folder != null)
                        SharedFolderProbe.IsReachable(folder);
                }
                catch (Exception) { /* a failed read is retried on the next tick */ }

                // The sleep is outside the try, so a failing read still waits before retrying
                // instead of spinning.
                Thread.Sleep(Every);
            }
        }
    }
}

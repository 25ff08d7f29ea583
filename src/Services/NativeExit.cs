using System;
using System.Runtime.InteropServices;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Ends this process at once with an exit code, whatever threads are still running (threads that
    /// the host's assemblies leave behind would otherwise keep it alive).
    /// </summary>
    internal static class NativeExit
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);

        public static void TerminateSelf(int exitCode)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try { TerminateProcess(GetCurrentProcess(), unchecked((uint)exitCode)); }
                catch (Exception) { }
            }
            Environment.Exit(exitCode);
        }
    }
}

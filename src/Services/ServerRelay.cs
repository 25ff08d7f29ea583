using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// This server's side of the restart relay: a restart is asked for by writing this process's id into
    /// <c>relay-&lt;relay pid&gt;.restart</c> in the instances folder, which the relay that started the server
    /// watches; it then ends this server and starts a fresh one.
    /// </summary>
    internal static class ServerRelay
    {
        /// <summary>The request file the relay with this process id watches.</summary>
        public static string RequestFile(int relayPid)
            => Path.Combine(ServerPaths.Instances, "relay-" + relayPid.ToString(CultureInfo.InvariantCulture) + ".restart");

        /// <summary>Asks the relay to restart this server; false with the reason when the relay is gone or the request cannot be written.</summary>
        public static bool RequestSelfRestart(int relayPid, out string? detail)
        {
            using (var self = Process.GetCurrentProcess())
                return RequestRestart(relayPid, self.Id, out detail);
        }

        /// <summary>Asks the relay to restart its server <paramref name="serverPid"/>: the monitor's restart of the servers.</summary>
        public static bool RequestRestart(int relayPid, int serverPid, out string? detail)
        {
            detail = null;
            try
            {
                using (Process.GetProcessById(relayPid)) { }
            }
            catch (ArgumentException)
            {
                detail = "the relay process " + relayPid.ToString(CultureInfo.InvariantCulture) + " is not running";
                return false;
            }
            try
            {
                Directory.CreateDirectory(ServerPaths.Instances);
                File.WriteAllText(RequestFile(relayPid), serverPid.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                detail = ex.Message;
                return false;
            }
        }
    }
}

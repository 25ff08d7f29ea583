using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A request, written by an MCP server, that its paired relay (an MCP client's connection) rebinds to a Tekla Structures instance.
    /// It names the relay and carries its process creation time (a reused process id never matches), the instance to bind to,
    /// who asked, and why.
    /// </summary>
    public sealed class InstanceBindingRequest
    {
        /// <summary>The <see cref="RequestedBy"/> written when the instance the server was bound to went away.</summary>
        public const string ClosedRequester = "the bound instance closed";

        /// <summary>The <see cref="RequestedBy"/> an MCP server writes when its connection to an instance went stale and it hands the relay off.</summary>
        public const string StaleHandOffRequester = "the stale connection (the model it worked in)";

        /// <summary>The id of the relay whose binding this changes.</summary>
        public int RelayPid { get; set; }

        /// <summary>The <see cref="RelayPid"/> process's creation time, in UTC, which proves the relay is still the process a request was aimed at.</summary>
        public DateTime? RelayStartUtc { get; set; }

        /// <summary>What the request asked for: "pid:&lt;n&gt;" and so on.</summary>
        public string Selector { get; set; }

        /// <summary>Who wrote the request.</summary>
        public string RequestedBy { get; set; }

        /// <summary>The reason the request gave.</summary>
        public string Reason { get; set; }

        /// <summary>The chosen instance's process id.</summary>
        public int TargetPid { get; set; }

        /// <summary>The chosen instance's process creation time, in UTC.</summary>
        public DateTime? TargetStartUtc { get; set; }

        /// <summary>The chosen instance's bridge channel session, when it has one.</summary>
        public string ChannelSession { get; set; }

        /// <summary>The chosen instance's channel protocol version.</summary>
        public string ChannelVersion { get; set; }

        /// <summary>The chosen instance's model path, when known.</summary>
        public string ModelPath { get; set; }

        /// <summary>The chosen instance's model name, when known.</summary>
        public string ModelName { get; set; }

        /// <summary>The format version of the request.</summary>
        public int V { get; set; } = 1;

        /// <summary>When the request was written.</summary>
        public DateTime WrittenUtc { get; set; }

        /// <summary>The id of the process that wrote it.</summary>
        public int WrittenByPid { get; set; }

        /// <summary>The instance it names, for an operator's console line.</summary>
        public string Describe()
        {
            // Always starts with the target pid; a known model name wins over the path, and
            // neither is appended when both are empty.
            string instance = "pid " + TargetPid.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(ModelName))
            {
                instance += " (model " + ModelName + ")";
            }
            else if (!string.IsNullOrEmpty(ModelPath))
            {
                instance += " (model " + ModelPath + ")";
            }
            return instance;
        }

        /// <summary>
        /// The directory every request is written in: one file per relay (<c>relay-&lt;relay pid&gt;.json</c>), overwritten as often as the server's
        /// belief changes.
        /// </summary>
        public static string Folder
        {
            get { return Path.Combine(ServerPaths.Instances, "bindings"); }
        }

        /// <summary>The file that relay reads.</summary>
        public static string FilePath(int relayPid)
        {
            // The relay's own address. Only one writer is meant to use it, because each write
            // replaces the whole file.
            return Path.Combine(Folder, "relay-" + relayPid.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>A per-writer file addressed to a relay, written by a hub child.</summary>
        public static string FilePath(int relayPid, int writerPid)
        {
            // The writer's pid in the name keeps per-writer files apart, and the
            // relay-<pid>-*.json pattern in TakeAll and Delete still finds them.
            return Path.Combine(Folder, "relay-" + relayPid.ToString(CultureInfo.InvariantCulture)
                + "-" + writerPid.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>
        /// The named event a relay waits on instead of waiting out its next poll. Naming the relay's pid keeps the events from colliding:
        /// a rebind addressed to one relay wakes that relay only.
        /// </summary>
        public static string RebindEventName(int relayPid)
        {
            // The "Local\" prefix keeps the event in the current session's namespace.
            return "Local\\TeklaMcpServerRebind_" + relayPid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether a relay listening on its own rebind event is running right now.
        /// </summary>
        public static bool RelayListens(int relayPid)
        {
            try
            {
                EventWaitHandle handle;
                // TryOpenExisting never creates the event, so a missing event reads as no
                // listening relay rather than making one that nobody waits on.
                if (!EventWaitHandle.TryOpenExisting(RebindEventName(relayPid), out handle))
                {
                    return false;
                }
                handle.Dispose();
                return true;
            }
            catch (Exception)
            {
                // Any failure to open, such as denied access, counts as not listening.
                return false;
            }
        }

        /// <summary>
        /// Makes the relay bind to an instance the host already read.
        /// </summary>
        /// <returns>Whether the relay was asked to bind; otherwise the error names why not.</returns>
        public static bool Request(int relayPid, TeklaInstance target, string selector, string requestedBy, string reason, out string error)
        {
            error = null;
            try
            {
                // Only a bindable instance contributes its pid; anything else falls through to the
                // refusal below.
                int? pid = target.Bindable ? target.Pid : null;
                if (pid == null)
                {
                    // A fresh scan lets the refusal give a specific reason, and "it is not
                    // running" is the fallback when none is found.
                    var scan = TeklaInstances.Read(false, null);
                    error = "that instance cannot be bound: "
                        + (InstanceSelector.WhyNotBindable(target, scan.Instances, DateTime.UtcNow)?.Item2
                        ?? "it is not running");
                    return false;
                }
                int targetPid = pid.Value;
                DateTime? relayStart;
                try
                {
                    // GetProcessById throws when no process has that id, and the catch below
                    // reports that the relay is not running.
                    using (Process relay = Process.GetProcessById(relayPid))
                    {
                        // The creation time is stored so a reader can reject the request if the
                        // pid is later reused by another process.
                        relayStart = relay.StartTime.ToUniversalTime();
                    }
                }
                catch (Exception)
                {
                    error = "the relay (process " + relayPid.ToString(CultureInfo.InvariantCulture) + ") is not running";
                    return false;
                }
                // A relay that is running but has no event could never be woken, so nothing is
                // written for it.
                if (!RelayListens(relayPid))
                {
                    error = "the relay (process " + relayPid.ToString(CultureInfo.InvariantCulture)
                        + ") does not listen for a rebind (an older version); restart the MCP client";
                    return false;
                }

                var request = new InstanceBindingRequest
                {
                    RelayPid = relayPid,
                    RelayStartUtc = relayStart,
                    Selector = selector ?? "pid:" + targetPid.ToString(CultureInfo.InvariantCulture),
                    RequestedBy = requestedBy,
                    Reason = reason,
                    TargetPid = targetPid,
                    TargetStartUtc = target.ProcessStartUtc,
                    ChannelSession = target.ChannelSession,
                    ChannelVersion = target.ChannelVersion,
                    ModelPath = target.VerifiedModelPath ?? target.ModelPath,
                    ModelName = target.VerifiedModelName ?? target.ModelName,
                    WrittenUtc = DateTime.UtcNow,
                    WrittenByPid = Process.GetCurrentProcess().Id,
                };
                // An active hub child writes a per-writer file beside the relay's own, so two writers never share one file.
                WriteRequest(request, HubChildMode.Active
                    ? FilePath(relayPid, request.WrittenByPid)
                    : FilePath(relayPid));

                // The wakeup. OpenExisting: the relay's event exists only while one runs, and a relay that vanished between the
                // check above and here makes it fail rather than create an event nobody reads.
                EventWaitHandle wakeup;
                if (!EventWaitHandle.TryOpenExisting(RebindEventName(relayPid), out wakeup))
                {
                    error = "the relay stopped listening for a rebind";
                    return false;
                }
                using (wakeup)
                {
                    wakeup.Set();
                }
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes a request complete: a temporary file in the same folder, then a replace or move over <paramref name="path"/>,
        /// so a reader never catches a half-written one.
        /// </summary>
        internal static void WriteRequest(InstanceBindingRequest request, string path)
        {
            Directory.CreateDirectory(Folder);
            // A temp name per writer, so two processes writing at once never share one temp file.
            string temp = path + "." + request.WrittenByPid.ToString(CultureInfo.InvariantCulture) + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(request, TeklaInstances.Json));
            if (File.Exists(path))
            {
                // File.Replace swaps the file in one step over an existing one. File.Move would
                // throw when the destination exists, which is why the two paths are split.
                File.Replace(temp, path, null);
            }
            else
            {
                // Between the Exists check and here another writer could create the file, and then
                // Move throws; the callers' catch turns that into an error.
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// Whether a request's <see cref="RequestedBy"/> is an automatic one rather than an operator's ask: the server's own requests,
        /// a closed instance, or a stale handoff.
        /// </summary>
        public static bool IsAutomatic(string requestedBy)
        {
            // Besides the named constants, any value starting "the server (" counts as automatic,
            // so the first literal comparison is also covered by the prefix test.
            return requestedBy != null
                && (requestedBy == "the server (Tekla Structures restarted)"
                    || requestedBy == ClosedRequester
                    || requestedBy == StaleHandOffRequester
                    || requestedBy.StartsWith("the server (", StringComparison.Ordinal));
        }

        /// <summary>
        /// Asks the relay to move off an instance this server's connection went stale for. The request names the closed instance
        /// and the selector the relay resolves.
        /// </summary>
        public static bool HandOff(int relayPid, string selector, int closedPid, DateTime? closedStartUtc, string channelSession, string modelName, string modelPath, out string error)
        {
            error = null;
            try
            {
                // Unlike Request, there is no listen check and no wakeup here. The relay finds the
                // file only when it next reads.
                DateTime relayStart;
                // A relay that is gone makes this throw, and the failure reaches the caller
                // through error.
                using (Process relay = Process.GetProcessById(relayPid))
                {
                    relayStart = relay.StartTime.ToUniversalTime();
                }
                var request = new InstanceBindingRequest
                {
                    RelayPid = relayPid,
                    RelayStartUtc = relayStart,
                    Selector = selector,
                    RequestedBy = StaleHandOffRequester,
                    Reason = "pid " + closedPid.ToString(CultureInfo.InvariantCulture)
                        + " closed while this server's connection to it went stale",
                    TargetPid = closedPid,
                    TargetStartUtc = closedStartUtc,
                    ChannelSession = channelSession,
                    ModelName = modelName,
                    ModelPath = modelPath,
                    WrittenUtc = DateTime.UtcNow,
                    WrittenByPid = Process.GetCurrentProcess().Id,
                };
                // This always uses the relay's own address, even in hub child mode.
                WriteRequest(request, FilePath(relayPid));
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// The pending request for a relay, when one addressed to that relay's current process and parseable is on disk.
        /// </summary>
        public static InstanceBindingRequest TryRead(int relayPid)
        {
            return TryReadFile(FilePath(relayPid), relayPid);
        }

        private static InstanceBindingRequest TryReadFile(string path, int relayPid)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                // ReadShared is used so the file can be read while another process has it open.
                InstanceBindingRequest request = JsonSerializer.Deserialize<InstanceBindingRequest>(InstanceStatus.ReadShared(path), TeklaInstances.Json);
                // Requests for another relay and targets with a pid of zero or less are ignored,
                // not deleted.
                if (request == null || request.RelayPid != relayPid || request.TargetPid <= 0)
                {
                    return null;
                }
                // A request names its relay by pid, and pids are reused: the creation time is what tells them apart.
                using (Process relay = Process.GetProcessById(relayPid))
                {
                    // Both checks are needed: a request written without a relay start time is
                    // rejected even if SameStart would accept it.
                    return InstanceSelector.SameStart(relay.StartTime.ToUniversalTime(), request.RelayStartUtc) && request.RelayStartUtc.HasValue ? request : null;
                }
            }
            catch (Exception)
            {
                // A missing relay, a torn file or bad JSON all read as no pending request.
                return null;
            }
        }

        /// <summary>
        /// Every request addressed to a relay, oldest first, and removes it from disk: the relay's own address plus every per-writer fallback.
        /// </summary>
        public static System.Collections.Generic.List<InstanceBindingRequest> TakeAll(int relayPid)
        {
            var requests = new System.Collections.Generic.List<InstanceBindingRequest>();
            try
            {
                if (!Directory.Exists(Folder))
                {
                    return requests;
                }
                // The relay's own file comes first, followed by every per-writer file.
                var paths = new System.Collections.Generic.List<string> { FilePath(relayPid) };
                paths.AddRange(Directory.GetFiles(Folder, "relay-" + relayPid.ToString(CultureInfo.InvariantCulture) + "-*.json"));
                // Distinct guards against listing the same file twice when names differ only in
                // case, as file names are case-insensitive on Windows.
                foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    InstanceBindingRequest request = TryReadFile(path, relayPid);
                    if (request != null)
                    {
                        requests.Add(request);
                    }
                    // Every file is deleted whether or not it parsed, so a stale or unreadable
                    // request is not read again on every poll.
                    TryDelete(path);
                }
            }
            catch (Exception)
            {
                // An unreadable folder reads as no request; the next poll asks again.
            }
            // Sorting by write time lets a caller apply the newest request last. Requests read
            // before a failure are still returned.
            return requests.OrderBy(r => r.WrittenUtc).ToList();
        }

        /// <summary>Removes any request left addressed to a relay: its own and every per-writer fallback.</summary>
        public static void Delete(int relayPid)
        {
            // The relay's own file is removed first, outside the try, because TryDelete already
            // absorbs its own failures.
            TryDelete(FilePath(relayPid));
            try
            {
                if (Directory.Exists(Folder))
                {
                    foreach (string path in Directory.GetFiles(Folder, "relay-" + relayPid.ToString(CultureInfo.InvariantCulture) + "-*.json"))
                    {
                        TryDelete(path);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // A file removed by another process between the check and the delete raises an
                    // exception, which is ignored.
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

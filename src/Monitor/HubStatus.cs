using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// What one session's relay publishes to the Monitor: the relay process and the MCP servers running in it (the
    /// children), one per Tekla instance, one of them current.
    /// </summary>
    internal sealed class HubStatus
    {
        /// <summary>True when a file does not record it.</summary>
        public bool ServerPerModel { get; set; } = true;

        /// <summary>The relay (session) process.</summary>
        public int RelayPid { get; set; }

        /// <summary>
        /// Used with RelayPid to tell the relay from a later process reusing its id.
        /// </summary>
        public DateTime? RelayStartUtc { get; set; }

        public string Client { get; set; }

        /// <summary>Tekla process of the current child, null when there is none.</summary>
        public int? CurrentTeklaPid { get; set; }

        /// <summary>Child index of the current child: the one calls without teklaModel go to.</summary>
        public int? CurrentChildPid { get; set; }

        public HubLastRequest LastRequest { get; set; }

        public DateTime? UpdatedUtc { get; set; }

        /// <summary>
        /// Never null after TryReadFile, which replaces a missing list with an empty one.
        /// </summary>
        public List<HubChild> Children { get; set; } = new List<HubChild>();

        /// <summary>The child calls without teklaModel go to.</summary>
        public HubChild Current
        {
            get
            {
                // A child marked Current wins; CurrentChildPid is used only when none is marked.
                return Children.FirstOrDefault(c => c.Current)
                    ?? Children.FirstOrDefault(c => c.ChildPid == CurrentChildPid);
            }
        }

        /// <summary>The child with the primary role; null when there is none.</summary>
        public HubChild Primary
        {
            get { return Children.FirstOrDefault(c => c.IsPrimary); }
        }

        public HubChild Child(int childPid)
        {
            return Children.FirstOrDefault(c => c.ChildPid == childPid);
        }
    }

    /// <summary>One MCP server the session runs, bound to one Tekla Structures instance.</summary>
    internal sealed class HubChild
    {
        /// <summary>Index of the child in the session.</summary>
        public int ChildPid { get; set; }

        /// <summary>"primary" for the session's first model, "model" for a server started later.</summary>
        public string Role { get; set; } = "model";

        public int? TeklaPid { get; set; }

        public DateTime? TeklaStartUtc { get; set; }

        /// <summary>
        /// A child without a State in the file counts as "running".
        /// </summary>
        public string State { get; set; } = "running";

        /// <summary>True when this is the child calls without teklaModel go to.</summary>
        public bool Current { get; set; }

        public string Model { get; set; }

        public string ModelPath { get; set; }

        public string Session { get; set; }

        public DateTime? StartedUtc { get; set; }

        public DateTime? LastCallUtc { get; set; }

        public long Calls { get; set; }

        public int InFlight { get; set; }

        /// <summary>True when this child has the primary role.</summary>
        public bool IsPrimary
        {
            // Compared without case, so "Primary" in a file also counts.
            get { return string.Equals(Role, "primary", StringComparison.OrdinalIgnoreCase); }
        }
    }

    /// <summary>The most recent request to reach the hub, for the status window's one-line summary.</summary>
    internal sealed class HubLastRequest
    {
        public string Action { get; set; }

        public string Result { get; set; }

        public DateTime? Utc { get; set; }
    }

    /// <summary>
    /// Reads the per-session hub files the relay writes into the instances folder.
    ///
    /// The file is named hub-{relayPid}.json: one per session. A file is ignored once its relay process is gone.
    /// </summary>
    internal static class HubFiles
    {
        public const string Start = "start";
        public const string Stop = "stop";
        public const string Restart = "restart";

        /// <summary>Points calls that do not name a model at the child the chooser selects.</summary>
        public const string MakeCurrent = "makeCurrent";

        /// <summary>
        /// Case-insensitive names let files written with other casing still load; nulls are left
        /// out when writing.
        /// </summary>
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static string Folder(string instancesFolder)
        {
            return Path.Combine(instancesFolder, "hubs");
        }

        /// <summary>One file per session, named by the relay process.</summary>
        public static string StatusPath(string instancesFolder, int relayPid)
        {
            return Path.Combine(Folder(instancesFolder), "hub-" + relayPid.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        public static string EventName(int relayPid)
        {
            return HubControl.RequestEventName(relayPid);
        }

        public static bool Listens(int relayPid)
        {
            return HubControl.HubListens(relayPid);
        }

        /// <summary>Every session whose relay is running, lowest relay PID first.</summary>
        public static List<HubStatus> ReadAll(string instancesFolder)
        {
            var all = new List<HubStatus>();
            try
            {
                var dir = Folder(instancesFolder);
                if (!Directory.Exists(dir))
                    return all;

                // The pattern also matches request files, so these are filtered out below.
                foreach (var file in Directory.GetFiles(dir, "hub-*.json"))
                {
                    // Request files sit beside the status files and are not sessions themselves.
                    if (file.EndsWith(".request.json", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Unreadable files and sessions whose relay has ended are left out rather than
                    // failing the whole list.
                    var hub = TryReadFile(file);
                    if (hub != null && RelayRuns(hub))
                        all.Add(hub);
                }
            }
            catch (Exception)
            {
            }
            // Any error while listing yields the sessions read so far, still sorted by relay id.
            return all.OrderBy(h => h.RelayPid).ToList();
        }

        /// <summary>The session with a given relay PID, or null when there is none.</summary>
        public static HubStatus Read(string instancesFolder, int relayPid)
        {
            var path = StatusPath(instancesFolder, relayPid);
            HubStatus hub;
            // The relay id inside the file must equal the one in its name; a file naming another
            // relay is ignored.
            return File.Exists(path) && (hub = TryReadFile(path)) != null
                   && hub.RelayPid == relayPid && RelayRuns(hub) ? hub : null;
        }

        /// <summary>
        /// Asks one session --- one relay process --- to act on a child; false with an error text when that fails.
        /// </summary>
        public static bool Request(
            string instancesFolder, int relayPid, string action, int? teklaPid, int? childPid, out string error)
        {
            try
            {
                // Errors thrown by the request come back as false with the exception message, like
                // a refused request.
                return HubControl.Request(
                    relayPid, action, teklaPid, childPid, out error, "monitor", Folder(instancesFolder));
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static HubStatus TryReadFile(string path)
        {
            try
            {
                // Read through InstanceStatus.ReadShared, since the relay may be writing the file
                // at the same time.
                var hub = JsonSerializer.Deserialize<HubStatus>(InstanceStatus.ReadShared(path), Json);
                // A missing or non-positive relay id makes the file unusable, as it names no
                // process.
                if (hub == null || hub.RelayPid <= 0)
                    return null;
                hub.Children = hub.Children ?? new List<HubChild>();
                return hub;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool RelayRuns(HubStatus hub)
        {
            try
            {
                // A process id that no longer exists throws here, which counts as not running.
                using (var proc = Process.GetProcessById(hub.RelayPid))
                    // The PID can be reused, so compare the start time too, with a little tolerance
                    // for the UTC conversion. A status without a start time counts as running.
                    return !hub.RelayStartUtc.HasValue
                           || Math.Abs((proc.StartTime.ToUniversalTime() - hub.RelayStartUtc.Value).TotalSeconds) < 2;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services;

/// <summary>
/// The hub's files and the mailbox a monitor talks to a hub through.
///
/// <para>Each hub writes one status file per relay process, replaced whole through a
/// staging file and <c>File.Replace</c> so nothing ever reads half of one. A monitor's
/// request is written to a staging file, moved into place, and announced through the
/// hub's request event; the hub removes each request file as it takes it. A request
/// names its target by a Tekla process id (<c>teklaPid</c>) or by a server's process id
/// (<c>childPid</c>).</para>
/// </summary>
public static class HubControl
{
    /// <summary><c>start</c>: a new server for one Tekla instance, designated by its process id.</summary>
    public const string ActionStart = "start";

    /// <summary><c>stop</c>: one server of the hub.</summary>
    public const string ActionStop = "stop";

    /// <summary><c>restart</c>: one server of the hub, stopped and started again.</summary>
    public const string ActionRestart = "restart";

    /// <summary><c>makeCurrent</c>: make one server the current one of its Tekla instance.</summary>
    public const string ActionMakeCurrent = "makeCurrent";

    /// <summary>The role of the server that writes the status file.</summary>
    public const string RolePrimary = "primary";

    /// <summary>The role of a server that serves a model.</summary>
    public const string RoleModel = "model";

    /// <summary>A child still connecting.</summary>
    public const string StateStarting = "starting";

    /// <summary>A child serving.</summary>
    public const string StateRunning = "running";

    /// <summary>A child told to stop.</summary>
    public const string StateStopping = "stopping";

    /// <summary>Where the hubs' files live: under the <c>instances</c> folder.</summary>
    public static string Folder => Path.Combine(ServerPaths.Instances, "hubs");

    /// <summary><paramref name="folder"/>, or the real one where none is given.</summary>
    private static string FolderOr(string folder)
    {
        // Blank or whitespace counts as not given, so callers may pass either null or "" to mean
        // the real folder.
        return string.IsNullOrWhiteSpace(folder) ? Folder : folder;
    }

    /// <summary>One hub's status file: <c>hub-&lt;relay pid&gt;.json</c>.</summary>
    public static string StatusPath(int relayPid, string folder = null)
    {
        return Path.Combine(FolderOr(folder), "hub-" + relayPid.ToString(CultureInfo.InvariantCulture) + ".json");
    }

    /// <summary>
    /// The event a hub listens on: <c>Local\TeklaMcpServerHub_&lt;relay pid&gt;</c>. A
    /// <c>Local</c> event needs no privilege and stays within the user session.
    /// </summary>
    public static string RequestEventName(int relayPid)
    {
        return @"Local\TeklaMcpServerHub_" + relayPid.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whether the relay process runs a hub: its request event exists. A monitor asks
    /// this before it writes a request nobody would read.
    /// </summary>
    public static bool HubListens(int relayPid)
    {
        try
        {
            EventWaitHandle handle;
            // Only the event's existence is tested; the handle is closed at once and nothing is
            // signalled.
            if (!EventWaitHandle.TryOpenExisting(RequestEventName(relayPid), out handle))
            {
                return false;
            }

            handle.Dispose();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Asks the hub of one relay process (<paramref name="relayPid"/>) to run an action
    /// -- and returns <c>false</c> with the reason in <paramref name="error"/> when the
    /// request is invalid or cannot be delivered: nobody listens, or the file or the
    /// event could not be written.
    /// </summary>
    public static bool Request(
        int relayPid, string action, int? teklaPid, int? childPid,
        out string error, string requestedBy = "monitor", string folder = null)
    {
        error = null;
        try
        {
            // Judged through Problem -- the very validation a hub applies -- so the two
            // can never disagree about what the file must say.
            var request = new HubRequestDto
            {
                Action = action,
                TeklaPid = teklaPid,
                ChildPid = childPid,
                RequestedBy = requestedBy,
                Utc = DateTime.UtcNow
            };
            // Problem also rewrites Action into its canonical spelling, so the file written
            // carries that spelling.
            var problem = Problem(request);
            if (problem != null)
            {
                error = problem;
                return false;
            }

            // A request nobody reads is never written, so no orphan file is left for a hub that is
            // not there.
            if (!HubListens(relayPid))
            {
                error = "the session (relay process " + relayPid.ToString(CultureInfo.InvariantCulture)
                    + ") runs no hub (instances.serverPerModel off, an older version, or it ended)";
                return false;
            }

            var dir = FolderOr(folder);
            Directory.CreateDirectory(dir);
            // A fresh GUID per request keeps concurrent monitors from overwriting each other, and
            // the relay-pid prefix is what TakeRequests filters on.
            var file = Path.Combine(dir,
                "hub-" + relayPid.ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")
                + ".request.json");
            // The ".tmp" suffix keeps the staging file outside the "*.request.json" pattern, so a
            // hub never takes a half-written request; the move then publishes it whole.
            var staging = file + ".tmp";
            File.WriteAllText(staging, JsonSerializer.Serialize(request, Json));

            File.Move(staging, file);

            EventWaitHandle handle;
            // The event is opened again because the hub may have ended since HubListens; if so the
            // published file is removed, so no request is left without a reader.
            if (!EventWaitHandle.TryOpenExisting(RequestEventName(relayPid), out handle))
            {
                TryDelete(file);
                error = "the hub stopped listening";
                return false;
            }

            using (handle)
            {
                // Set only wakes the hub; the request itself is the file, which the hub finds by
                // listing the folder.
                handle.Set();
            }
            return true;
        }
        catch (Exception error1)
        {
            error = error1.Message;
            return false;
        }
    }

    /// <summary>The wire actions, in their canonical spelling.</summary>
    public static readonly IReadOnlyList<string> Actions = new[] { ActionStart, ActionStop, ActionRestart, ActionMakeCurrent };

    /// <summary>How every hub file is written: camelCase names, nulls left out, names read in any case.</summary>
    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Why <paramref name="request"/> cannot be honoured, or null when it can: the
    /// action must be one of <see cref="Actions"/> in any case (it is stamped with the
    /// canonical spelling) and the designation every action needs must be there --
    /// <c>start</c> names its Tekla instance, the rest a server or a Tekla instance.
    /// </summary>
    public static string Problem(HubRequestDto request)
    {
        // A null or blank action matches nothing and is reported as unknown.
        var action = Actions.FirstOrDefault(a => a.Equals(request.Action?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (action == null)
        {
            return "unknown hub action '" + request.Action + "' (start, stop, restart or makeCurrent)";
        }
        request.Action = action;

        // A missing or non-positive teklaPid counts as absent; for example teklaPid 0 is refused
        // for start.
        if (action == ActionStart && (request.TeklaPid ?? 0) <= 0)
        {
            return "start needs teklaPid (the Tekla Structures instance to start a server for)";
        }

        // Every other action accepts either designation; only when both are missing or
        // non-positive is it refused.
        if (action != ActionStart && (request.TeklaPid ?? 0) <= 0 && (request.ChildPid ?? 0) <= 0)
        {
            return action + " needs childPid (a server of the hub) or teklaPid";
        }

        return null;
    }

    /// <summary>
    /// Parses and validates one hub request file's text (<see cref="Problem"/> in
    /// full): the request, or null with the reason in <paramref name="problem"/>.
    /// </summary>
    public static HubRequestDto ParseRequest(string json, out string problem)
    {
        problem = null;
        try
        {
            // Only a JsonException is caught here, so other failures go to the caller; the JSON
            // literal null gives the empty-request reason.
            var request = JsonSerializer.Deserialize<HubRequestDto>(json, Json);
            if (request == null)
            {
                problem = "an empty request";
                return null;
            }

            problem = Problem(request);
            return problem == null ? request : null;
        }
        catch (JsonException error)
        {
            problem = "an unreadable request (" + error.Message + ")";
            return null;
        }
    }

    /// <summary>
    /// Takes every request waiting in <paramref name="folder"/> addressed to
    /// <paramref name="relayPid"/>, oldest first, removing each file as it is
    /// taken: the problem is null for a usable request, the reason when the file's
    /// text would not parse or validate.
    /// </summary>
    public static List<(HubRequestDto Request, string Problem)> TakeRequests(int relayPid, string folder = null)
    {
        var taken = new List<(HubRequestDto Request, string Problem)>();
        try
        {
            var dir = FolderOr(folder);
            if (!Directory.Exists(dir))
            {
                return taken;
            }

            var prefix = "hub-" + relayPid.ToString(CultureInfo.InvariantCulture) + "-";
            // Ordered by last write time so requests are honoured oldest first; the prefix
            // includes the trailing '-', so relay 12 never takes relay 123's files.
            foreach (var file in Directory.GetFiles(dir, prefix + "*.request.json").OrderBy(File.GetLastWriteTimeUtc))
            {
                string text;
                try
                {
                    text = InstanceStatus.ReadShared(file);
                }
                catch (Exception)
                {
                    // A file that cannot be read now is left for the next poll.
                    continue;
                }

                // The file is deleted before it is parsed, so a malformed request is reported once
                // and never retried.
                TryDelete(file);
                HubRequestDto request;
                string problem;
                request = ParseRequest(text, out problem);
                taken.Add((request, problem));
            }
        }
        catch (Exception)
        {
        }

        return taken;
    }

    /// <summary>
    /// The hub of relay process <paramref name="relayPid"/>: <c>null</c> when it writes
    /// none or the relay is gone.
    /// </summary>
    public static HubStatusDto Read(int relayPid, string folder = null)
    {
        try
        {
            var path = StatusPath(relayPid, folder);
            if (!File.Exists(path))
            {
                return null;
            }

            var status = JsonSerializer.Deserialize<HubStatusDto>(InstanceStatus.ReadShared(path), Json);
            // A file whose recorded pid does not match the one asked for, or whose relay is gone,
            // is treated as no hub.
            return status != null && status.RelayPid == relayPid && IsAlive(status) ? status : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Every hub whose relay is still running, ordered by relay pid -- a file whose
    /// relay ended is skipped always and deleted when <paramref name="deleteStale"/>
    /// says so.
    /// </summary>
    public static List<HubStatusDto> ReadAll(string folder = null, bool deleteStale = false)
    {
        var hubs = new List<HubStatusDto>();
        try
        {
            var dir = FolderOr(folder);
            if (!Directory.Exists(dir))
            {
                return hubs;
            }

            foreach (var file in Directory.GetFiles(dir, "hub-*.json"))
            {
                // Request files also match "hub-*.json" and are skipped here.
                if (file.EndsWith(".request.json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    var status = JsonSerializer.Deserialize<HubStatusDto>(InstanceStatus.ReadShared(file), Json);
                    // A status is kept only if its file name is the one its own RelayPid gives, so
                    // a file under another name is ignored, not trusted.
                    if (status == null || !string.Equals(
                            Path.GetFileName(file), Path.GetFileName(StatusPath(status.RelayPid)),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (IsAlive(status))
                    {
                        hubs.Add(status);
                    }
                    else if (deleteStale)
                    {
                        TryDelete(file);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }

        return hubs.OrderBy(s => s.RelayPid).ToList();
    }

    /// <summary>
    /// Whether the relay behind this hub is still the process the file was written for:
    /// its pid is running and, when the file records one, its start time matches within
    /// two seconds, since a pid can be reused.
    /// </summary>
    public static bool IsAlive(HubStatusDto status)
    {
        try
        {
            using (var process = Process.GetProcessById(status.RelayPid))
            {
                // Without a recorded start time the pid alone decides; with one, a start time 2
                // seconds or more away means the pid was reused.
                return status.RelayStartUtc == null
                    || Math.Abs((process.StartTime.ToUniversalTime() - status.RelayStartUtc.Value).TotalSeconds) < 2;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Writes this hub's file through a staging file, so nothing ever reads part of one.</summary>
    public static void WriteStatus(HubStatusDto status, string folder = null)
    {
        try
        {
            var dir = FolderOr(folder);
            Directory.CreateDirectory(dir);
            var path = StatusPath(status.RelayPid, dir);
            // The writer's own pid is in the staging name so two processes writing the same hub
            // never share a staging file.
            var staging = path + "." + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".tmp";
            File.WriteAllText(staging, JsonSerializer.Serialize(status, Json));
            // File.Replace needs an existing destination, so the first write moves the staging
            // file instead.
            if (File.Exists(path))
            {
                File.Replace(staging, path, null);
            }
            else
            {
                File.Move(staging, path);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The relay's own file, removed on its clean shutdown.</summary>
    public static void DeleteStatus(int relayPid, string folder = null)
    {
        TryDelete(StatusPath(relayPid, folder));
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// One session's hub as the monitor reads it: the status file a relay process writes.
/// </summary>
public sealed class HubStatusDto
{
    /// <summary>Format version.</summary>
    public int V { get; set; } = 1;

    /// <summary>The relay process that wrote the file.</summary>
    public int RelayPid { get; set; }

    /// <summary>UTC time the relay process started, so a reused pid is not taken for it; null when unknown.</summary>
    public DateTime? RelayStartUtc { get; set; }

    /// <summary>UTC stamp of the last write.</summary>
    public DateTime UpdatedUtc { get; set; }

    /// <summary>True when the hub runs a server per model.</summary>
    public bool ServerPerModel { get; set; } = true;

    /// <summary>The client behind this relay, or null.</summary>
    public string Client { get; set; }

    /// <summary>The process id of the Tekla Structures instance the hub currently serves.</summary>
    public int? CurrentTeklaPid { get; set; }

    /// <summary>The server of the current Tekla instance, or null when none.</summary>
    public int? CurrentChildPid { get; set; }

    /// <summary><c>instances.maxModelServers</c> as the hub enforces it.</summary>
    public int MaxModelServers { get; set; }

    /// <summary><c>instances.idleMinutes</c> as the hub reads it.</summary>
    public int IdleMinutes { get; set; }

    /// <summary>How many Tekla Structures instances are running, or null when not reported.</summary>
    public int? TeklaInstanceCount { get; set; }

    /// <summary>Set when the current Tekla Structures instance is gone; null until then.</summary>
    public string CurrentGone { get; set; }

    public List<HubChildDto> Children { get; set; } = new List<HubChildDto>();

    /// <summary>The request most recently honoured.</summary>
    public HubLastRequestDto LastRequest { get; set; }
}

/// <summary>One child of a hub as a monitor sees it.</summary>
public sealed class HubChildDto
{
    /// <summary><c>model</c> for a server of a model, <c>primary</c> for the one that writes the status file.</summary>
    public string Role { get; set; } = HubControl.RoleModel;

    public int ChildPid { get; set; }

    /// <summary>The Tekla instance this server serves: its process id and start time.</summary>
    public int? TeklaPid { get; set; }
    public DateTime? TeklaStartUtc { get; set; }

    /// <summary>The model served, by name and path.</summary>
    public string Model { get; set; }
    public string ModelPath { get; set; }

    /// <summary>The session this server belongs to.</summary>
    public string Session { get; set; }

    /// <summary>This child is the current one of the hub.</summary>
    public bool Current { get; set; }

    public string State { get; set; } = HubControl.StateStarting;
    public DateTime StartedUtc { get; set; }
    public DateTime? LastCallUtc { get; set; }
    public int Calls { get; set; }
    public int InFlight { get; set; }
    public int Restarts { get; set; }
}

/// <summary>The last request a hub honoured, for the monitor's log.</summary>
public sealed class HubLastRequestDto
{
    public string Action { get; set; } = string.Empty;
    /// <summary>Whether the request did what it asked.</summary>
    public bool Ok { get; set; }
    /// <summary>The Tekla instance the request was for.</summary>
    public int? TeklaPid { get; set; }
    public int? ChildPid { get; set; }
    public string Result { get; set; } = string.Empty;
    public DateTime Utc { get; set; }
}

/// <summary>A request file a monitor wrote for its hub to honour.</summary>
public sealed class HubRequestDto
{
    public string Action { get; set; } = string.Empty;

    /// <summary>The Tekla Structures instance the request is for, by process id.</summary>
    public int? TeklaPid { get; set; }

    /// <summary>The server the request works on, by process id.</summary>
    public int? ChildPid { get; set; }

    /// <summary>Who made the request.</summary>
    public string RequestedBy { get; set; }

    /// <summary>When the request was made.</summary>
    public DateTime Utc { get; set; }
}

/// <summary>
/// Result of resolving the one Tekla instance a hub request may act on.
/// </summary>
public sealed record HubModelResolution(TeklaInstance Instance, string Problem)
{
    /// <summary>True when an instance was resolved to handle the request.</summary>
    public bool Found => Instance != null;
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace TeklaMcpServer.Services;

/// <summary>
/// One tool call that hasn't finished yet.
/// </summary>
public sealed class RunningCallDto
{
    public string Id { get; set; } = string.Empty;
    public string Tool { get; set; } = string.Empty;
    public string? Target { get; set; }
    public DateTimeOffset Started { get; set; }
}
public sealed class LastCallDto
{
    public string Tool { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public DateTimeOffset Ended { get; set; }
    public long Ms { get; set; }
}

public sealed class InstanceStatusDto
{
    public int V { get; set; } = 1;
    public int Pid { get; set; }
    public DateTime ProcessStartUtc { get; set; }
    public DateTime HeartbeatUtc { get; set; }

    public string? Version { get; set; }
    /// <summary>
    /// The exe this instance runs.
    /// </summary>
    public string? ExePath { get; set; }
    public string? Client { get; set; }
    /// <summary>The MCP client capability set, serialized; null before initialize.</summary>
    public string? ClientCapabilities { get; set; }
    /// <summary>Whether responses may carry images; null before initialize.</summary>
    public bool? Images { get; set; }
    public string? Home { get; set; }
    public string? LogFile { get; set; }
    public string? ConfigFile { get; set; }
    public string? ErrorLog { get; set; }
    public bool DebugMode { get; set; }
    public int? RelayPid { get; set; }
    public int Restarts { get; set; }

    public string? HubRole { get; set; }
    public string? ToolsMode { get; set; }
    public string? TeklaBinPath { get; set; }
    public bool TeklaRunning { get; set; }

    public string? Channel { get; set; }
    public bool? ChannelPresent { get; set; }
    public string? BoundTeklaVersion { get; set; }
    /// <summary>The Tekla host process this instance is bound to -- the host's own pid
    /// and start time, because one pid alone is not enough on a host whose pid is
    /// recycled.</summary>
    public int? BoundTeklaPid { get; set; }
    public DateTime? BoundTeklaStartUtc { get; set; }
    public string? BoundChannelSession { get; set; }
    /// <summary>The selector this instance's Tekla host was bound by; kept when a later
    /// binding carries none.</summary>
    public string? InstanceSelector { get; set; }
    /// <summary>How many live Tekla host processes were visible on the last heartbeat
    /// tick.</summary>
    public int? TeklaInstanceCount { get; set; }
    public bool? VersionMismatch { get; set; }
    public string? RunningTeklaVersion { get; set; }
    /// <summary>
    /// What the self-restart last reported for the connected Tekla; null while connected.
    /// </summary>
    public string? SelfRestart { get; set; }
    /// <summary>
    /// Whether the MCP may drive Tekla right now, from the last connection snapshot.
    /// </summary>
    public bool? Connected { get; set; }
    /// <summary>When Connected was last checked; null for an instance that has not.</summary>
    public DateTime? ConnectionCheckedUtc { get; set; }
    /// <summary>Why Connected is false, in the MCP's own words.</summary>
    public string? ConnectionProblem { get; set; }
    // The instance is up but NOT bound to any model. Null once it is bound: the field
    // describes a standing state, not the history of how we got there.
    public string? Unbound { get; set; }
    // The name/path of the model Tekla has OPEN, taken from the cached connection
    // snapshot -- no Tekla call here.
    public string? ModelName { get; set; }
    public string? ModelPath { get; set; }
    // Tekla's macro directory for the open model, cached beside model name/path.
    public string? MacroDirectory { get; set; }
    public int Calls { get; set; }
    public int Failed { get; set; }
    public int Refused { get; set; }
    public int Errors { get; set; }
    public LastCallDto? LastCall { get; set; }
    public List<RunningCallDto> Running { get; set; } = new();
}

/// <summary>
/// The instance's own heartbeat: a running instance writes one small JSON status file
/// on every heartbeat. The tray reads it to tell "instance up" from "no instance".
///
/// CONTRACTS:
/// 1. ATOMIC: write to a temp file, then File.Replace over the target (File.Move
///    fallback when the target does not exist yet). A read landing mid-write would
///    otherwise see half a document.
/// 2. TIMED, FROM THE DOCUMENT'S OWN FIELDS, never the file mtime: DeleteStale
///    evaluates IsAlive, never "old file".
/// 3. STALE FILES GO. A killed process leaves {pid}.json behind; DeleteStale removes it.
/// </summary>
public sealed class InstanceStatus : IDisposable
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(3);

    private readonly object _sync = new();
    private readonly object _fileSync = new();
    private readonly InstanceStatusDto _status;
    private readonly Func<string, bool> _channelExists;
    private readonly Dictionary<string, RunningCallDto> _running = new(StringComparer.Ordinal);
    private Timer? _timer;
    private bool _disposed;

    public InstanceStatus(string folder, InstanceStatusDto initial, Func<string, bool> channelExists)
    {
        Folder = folder;
        _status = initial;
        _channelExists = channelExists;
        FilePath = Path.Combine(folder, initial.Pid.ToString(CultureInfo.InvariantCulture) + ".json");
    }

    public string Folder { get; }
    public string FilePath { get; }

    /// <summary>
    /// Removes every status file in the folder whose document is empty or whose process
    /// is no longer alive. Removal is decided on LIVENESS only.
    /// </summary>
    public static int DeleteStale(string folder)
    {
        var deleted = 0;
        if (!Directory.Exists(folder))
        {
            return deleted;
        }

        foreach (string file in Directory.GetFiles(folder, "*.json"))
        {
            try
            {
                InstanceStatusDto? dto = JsonSerializer.Deserialize<InstanceStatusDto>(ReadShared(file), ActivityJournal.Json);
                // A file holding the JSON literal null deserializes to null and is removed like a
                // dead instance.
                if (dto is null || !IsAlive(dto))
                {
                    File.Delete(file);
                    deleted++;
                }
            }
            catch (Exception)
            {
                // Another sweeper won the delete race, or the file is unreadable/locked
                // this tick -- never take the sweep down over one member.
            }
        }

        return deleted;
    }

    /// <summary>
    /// PID plus process-start time, so a recycled pid is not called alive.
    /// </summary>
    public static bool IsAlive(InstanceStatusDto status)
    {
        try
        {
            using Process process = Process.GetProcessById(status.Pid);
            DateTime started = process.StartTime;
            // ProcessStartUtc must be written in UTC; a local value here would shift the drift by
            // the zone offset and mark a live instance dead.
            TimeSpan drift = started.ToUniversalTime() - status.ProcessStartUtc;
            // A drift under two seconds is treated as the same process; e.g. a recorded start of
            // 10:00:00.4 and a live start of 10:00:01.9 match, while a pid reused minutes later
            // does not.
            return Math.Abs(drift.TotalSeconds) < 2;
        }
        catch (Exception)
        {
            // GetProcessById throws for a pid that no longer exists: dead.
            return false;
        }
    }

    /// <summary>
    /// Shared-read of a heartbeat file: a second process reading a file the instance
    /// writes would otherwise get an IOException; ReadWrite | Delete makes that a
    /// non-event.
    /// </summary>
    public static string ReadShared(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    public void Start()
    {
        // The first write happens at once so the tray sees the instance before the first
        // three-second tick.
        Write(heartbeat: true);
        _timer = new Timer(_ => Write(heartbeat: true), null, HeartbeatInterval, HeartbeatInterval);
    }

    /// <summary>
    /// The client name arrives in the MCP `initialize` handshake -- the field fills on
    /// the first write that knows it.
    /// </summary>
    public void SetClient(string client)
    {
        if (string.IsNullOrWhiteSpace(client))
        {
            return;
        }

        lock (_sync)
        {
            if (_status.Client == client)
            {
                return;
            }
            _status.Client = client;
        }
        Write();
    }

    /// <summary>
    /// No write here; the value reaches the file on the next heartbeat or call event.
    /// </summary>
    public void SetImages(bool images)
    {
        lock (_sync)
        {
            _status.Images = images;
        }
    }

    /// <summary>
    /// The MCP client capability set, serialized; null before initialize.
    /// </summary>
    public void SetClientCapabilities(string capabilities)
    {
        lock (_sync)
        {
            if (_status.ClientCapabilities == capabilities)
            {
                return;
            }
            _status.ClientCapabilities = capabilities;
        }
        Write();
    }

    public void Refresh()
    {
        Write();
    }

    public void CallStarted(ActivityRecord record)
    {
        lock (_sync)
        {
            _running[record.Id] = new RunningCallDto
            {
                Id = record.Id,
                Tool = record.Tool,
                Target = record.Target,
                Started = record.Started
            };
        }

        Write();
    }

    public void CallEnded(ActivityRecord record)
    {
        lock (_sync)
        {
            // Removing an id that was never started is a no-op, but the call still counts toward
            // Calls.
            _running.Remove(record.Id);
            _status.Calls++;
            // Only these three outcomes have counters; any other outcome counts as a plain call.
            switch (record.Outcome)
            {
                case "failed": _status.Failed++; break;
                case "refused": _status.Refused++; break;
                case "error": _status.Errors++; break;
            }
            _status.LastCall = new LastCallDto
            {
                Tool = record.DisplayTool,
                Outcome = record.Outcome,
                Ended = DateTimeOffset.Now,
                Ms = record.Ms
            };
        }

        Write();
    }

    /// <summary>
    /// heartbeat is true only from the timer tick and Start; event writes skip the process scans so
    /// a call start or end stays cheap.
    /// </summary>
    private void Write(bool heartbeat = false)
    {
        // One uncaught exception here would kill the heartbeat timer. Contain every
        // call below; a missed beat is harmless, the next one retries.
        try
        {
            string json;
            // Read before the connection snapshot, and outside the lock.
            string? unbound = InstanceGuard.UnboundMonitorNote();
            TeklaConnectionState.Snapshot snapshot = TeklaConnectionState.Current;
            (string? model, string? path) = InstanceGuard.OpenModelForStatus(snapshot.ModelName, snapshot.ModelPath, heartbeat);
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _status.Unbound = unbound;
                _status.HeartbeatUtc = DateTime.UtcNow;
                _status.Connected = snapshot.Connected;
                _status.ConnectionCheckedUtc = snapshot.CheckedUtc;
                _status.ConnectionProblem = snapshot.Problem;
                _status.ModelName = model;
                _status.ModelPath = path;
                _status.MacroDirectory = TeklaConnectionState.MacroDirectory;

                BoundTekla bound = TeklaVersionBinding.Bound;
                // Host pid and start time are copied only when a host is bound, so the last known
                // binding stays in the file after it drops.
                if (bound.HostPid.HasValue)
                {
                    _status.BoundTeklaPid = bound.HostPid;
                    _status.BoundTeklaStartUtc = bound.HostStartUtc;
                    // A binding that carries no selector keeps the earlier one rather than
                    // blanking it.
                    _status.InstanceSelector = bound.Selector ?? _status.InstanceSelector;
                }

                VersionVerdict? verdict = TeklaVersionBinding.Last;
                bool connected = snapshot.Connected == true;
                // While connected the version verdict and self-restart note are cleared, so the
                // tray never shows a stale mismatch beside a live connection.
                _status.VersionMismatch = connected ? false : verdict?.IsMismatch;
                _status.RunningTeklaVersion = connected ? null : verdict?.RunningVersion;
                _status.SelfRestart = connected ? null : TeklaSelfRestart.LastOutcome;

                if (heartbeat)
                {
                    _status.TeklaRunning = TeklaRunning();
                    _status.ChannelPresent = _status.Channel != null ? _channelExists(_status.Channel) : null;
                    _status.TeklaInstanceCount = InstanceGuard.LiveInstanceCount();
                }

                // Running is rebuilt from the dictionary on every write, oldest call first, so the
                // file never lists a call that CallEnded removed.
                _status.Running = _running.Values.OrderBy(r => r.Started).ToList();
                json = JsonSerializer.Serialize(_status, ActivityJournal.Json);
            }

            // Two writers can reach this point at once (timer tick and a call event); the separate
            // file lock keeps their temp-file swaps from interleaving, while serialization above
            // stays under _sync.
            lock (_fileSync)
            {
                // Checked again here because Dispose may have set the flag and deleted the file
                // between the two locks; writing now would bring the file back.
                if (_disposed)
                {
                    return;
                }

                Directory.CreateDirectory(Folder);
                string temp = FilePath + ".tmp";
                // The temp name is per pid, so instances sharing the folder never collide on it.
                File.WriteAllText(temp, json);
                // File.Replace needs an existing target, so the first write after start or after a
                // sweep falls back to Move.
                if (File.Exists(FilePath))
                {
                    File.Replace(temp, FilePath, null);
                }
                else
                {
                    File.Move(temp, FilePath);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private static bool TeklaRunning()
    {
        // Process.GetProcessesByName opens every Tekla host process -- dispose them.
        Process[] procs = Process.GetProcessesByName("TeklaStructures");
        foreach (Process p in procs) p.Dispose();
        return procs.Length > 0;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }

        // The timer is disposed after the flag is set, so a tick already in flight sees _disposed
        // and returns without writing.
        _timer?.Dispose();

        lock (_fileSync)
        {
            try
            {
                // Deleted under the file lock so it cannot race a Write that is mid-replace.
                File.Delete(FilePath);
            }
            catch (Exception)
            {
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.ClientRegistration;

namespace TeklaMcpServer.Services;

/// <summary>
/// The restart relay: the process the AI client starts. It runs this exe again as the MCP server child, carries the
/// stdio lines both ways, and restarts the child on its own request (<see cref="ServerRelay"/>) or on a binding
/// request (<see cref="InstanceBindingRequest"/>) while the client stays connected. With a server per model on
/// (<see cref="HubSettings"/>) it is the hub: a primary server and one server per Tekla instance, routed by
/// <c>teklaModel</c>.
/// </summary>
internal sealed class RestartRelay
{
    /// <summary>Turns the relay on or off; wins over <c>monitor.restartableServers</c>.</summary>
    public const string EnabledVariable = "TEKLA_MCP_RELAY";

    /// <summary>How often the relay has restarted this child's slot: 0 on the first start.</summary>
    public const string RestartsVariable = "TEKLA_MCP_RELAY_RESTARTS";

    /// <summary>When the relay last restarted this child's slot, as round-trip UTC text; unset on the first start.</summary>
    public const string LastRestartVariable = "TEKLA_MCP_RELAY_LAST_RESTART";

    /// <summary>Calls running in a child finish first, for up to this long, before it is ended.</summary>
    private static readonly TimeSpan CallsFinish = TimeSpan.FromSeconds(60);

    /// <summary>A child whose stdin is closed ends by itself; after this long it is killed.</summary>
    private const int ExitMilliseconds = 20000;

    private static readonly byte[] ToolsListChanged = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/tools/list_changed\"}");

    /// <summary>Whether Main runs the relay: no child of a relay or hub, and the relay on.</summary>
    public static bool ShouldRun(TeklaMcpServerConfig config) =>
        InstanceGuard.RelayPid == null && !HubChildMode.Active
        && (ClientFeatures.ParseSwitch(EnvVars.Get(EnabledVariable)) ?? config.Monitor.RestartableServers);

    /// <summary>Runs the relay until the client closes stdin; the exit code.</summary>
    public static int Run(string[] args, HubSettings hub)
    {
        foreach (string problem in hub.Problems) Console.Error.WriteLine(problem);
        return new RestartRelay(args, hub).Serve();
    }

    private readonly string _arguments;
    private readonly HubSettings _hub;
    private readonly int _pid;
    private readonly DateTime _startUtc;
    private readonly object _sync = new();
    private readonly HubIdMap _map = new();
    private readonly List<Child> _children = new();
    private readonly List<Held> _held = new();
    private QueuedPipeWriter _client;
    private Child _primary;
    private Child _current;
    private byte[] _initialize;
    private byte[] _initialized;
    private string _clientName;
    private (DateTime, int)? _lastBinding;
    private HubLastRequestDto _lastRequest;
    private string _currentGone;
    private int? _instanceCount;
    private DateTime _instancesReadUtc;
    private int _shutdown;

    private RestartRelay(string[] args, HubSettings hub)
    {
        _arguments = string.Join(" ", args.Select(CliRunner.QuoteArgument));
        _hub = hub;
        using var self = Process.GetCurrentProcess();
        _pid = self.Id;
        _startUtc = self.StartTime.ToUniversalTime();
    }

    private int Serve()
    {
        // Leftovers of an earlier relay with this pid; TryRead would refuse them anyway.
        InstanceBindingRequest.Delete(_pid);
        using var rebind = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceBindingRequest.RebindEventName(_pid));
        using var hubEvent = _hub.Enabled ? new EventWaitHandle(false, EventResetMode.AutoReset, HubControl.RequestEventName(_pid)) : null;
        _client = new QueuedPipeWriter(Console.OpenStandardOutput(), "relay to client", true, (_, why) =>
        {
            Console.Error.WriteLine("The relay's client is gone (" + why + ").");
            Shutdown();
            Environment.Exit(0);
        });
        lock (_sync)
        {
            _primary = _current = new Child { Role = _hub.Enabled ? HubControl.RolePrimary : null };
            _children.Add(_primary);
            Launch(_primary);
        }
        var handles = hubEvent == null ? new WaitHandle[] { rebind } : new WaitHandle[] { rebind, hubEvent };
        new Thread(() => { while (true) { WaitHandle.WaitAny(handles, 1000); Watch(); } }) { IsBackground = true, Name = "relay watch" }.Start();
        ReadLines(Console.OpenStandardInput(), FromClient);
        Shutdown();
        return 0;
    }

    /// <summary>One child slot: the same server across its restarts, each a new generation.</summary>
    private sealed class Child
    {
        public string Role;
        public int? TeklaPid;
        public DateTime? TeklaStartUtc;
        public string Session;
        public string Model;
        public string ModelPath;
        public Process Process;
        public QueuedPipeWriter Input;
        public Thread Reader;
        public int Generation;
        public int Restarts;
        public DateTime? LastRestartUtc;
        public string State = HubControl.StateStarting;
        public bool Restarting;
        public bool Stopping;
        public readonly List<byte[]> Pending = new();
        public readonly List<HubRouting.SeenBeside> Beside = new();
        public readonly Dictionary<string, Call> InFlight = new(StringComparer.Ordinal);
        public DateTime StartedUtc;
        public DateTime? LastCallUtc;
        public int Calls;
        public int Pid => Process?.Id ?? 0;
        public int Sent => InFlight.Values.Count(c => c.Sent);
    }

    /// <summary>A client request on its way to a child, kept whole for a replay.</summary>
    private sealed class Call
    {
        public string RawId;
        public byte[] Line;
        public string Method;
        public string Tool;
        public bool Sent;
        public bool Replayed;
    }

    /// <summary>A call whose answer asked for a replay after the restart, with that answer.</summary>
    private sealed record Held(Child Child, Call Call, byte[] Answer, DateTime Utc);

    /// <summary>Starts the slot's next process (under the lock); the kept initialize goes to it first.</summary>
    private void Launch(Child child)
    {
        var info = new ProcessStartInfo(ProgramNames.CurrentExePath, _arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        var environment = info.EnvironmentVariables;
        EnvVars.Set(environment, InstanceGuard.RelayPidVariable, _pid.ToString(CultureInfo.InvariantCulture));
        EnvVars.Set(environment, RestartsVariable, child.Restarts.ToString(CultureInfo.InvariantCulture));
        EnvVars.Set(environment, LastRestartVariable, child.LastRestartUtc?.ToString("o", CultureInfo.InvariantCulture));
        EnvVars.Set(environment, HubChildMode.HubVariable, child.Role);
        EnvVars.Set(environment, HubChildMode.TargetVariable, child.Role == HubControl.RoleModel && child.TeklaPid is int tekla
            ? HubChildMode.FormatTarget(tekla, child.TeklaStartUtc, child.Session) : null);
        var process = Process.Start(info);
        child.Process = process;
        child.Generation++;
        child.StartedUtc = DateTime.UtcNow;
        child.Input = new QueuedPipeWriter(process.StandardInput.BaseStream, "relay to child " + process.Id.ToString(CultureInfo.InvariantCulture), true, null);
        int generation = child.Generation;
        child.Reader = new Thread(() =>
        {
            ReadLines(process.StandardOutput.BaseStream, line => FromChild(child, generation, line));
            Ended(child, process);
        }) { IsBackground = true, Name = "relay from child " + process.Id.ToString(CultureInfo.InvariantCulture) };
        child.Reader.Start();
        Console.Error.WriteLine("The relay started the server process " + process.Id.ToString(CultureInfo.InvariantCulture)
            + (child.Role == null ? string.Empty : " (" + child.Role + ")") + (child.Restarts > 0 ? ", restart " + child.Restarts.ToString(CultureInfo.InvariantCulture) : string.Empty) + ".");
        if (_initialize == null)
        {
            Ready(child);
            return;
        }
        // Answered under a hub id, which the relay swallows; the child is ready with that answer.
        child.State = HubControl.StateStarting;
        child.Input.Write(HubRouting.WithId(_initialize, _map.Add(process.Id, this, generation, "initialize")));
    }

    /// <summary>The child answered the replayed initialize, or needs none: the queued traffic follows.</summary>
    private void Ready(Child child)
    {
        bool restarted = child.Restarting;
        if (_initialize != null && _initialized != null) child.Input.Write(_initialized);
        child.State = HubControl.StateRunning;
        child.Restarting = false;
        foreach (var held in _held.Where(h => h.Child == child).ToList())
        {
            _held.Remove(held);
            held.Call.Replayed = true;
            child.InFlight[held.Call.RawId] = held.Call;
            child.Input.Write(held.Call.Line);
        }
        foreach (byte[] line in child.Pending) child.Input.Write(line);
        child.Pending.Clear();
        foreach (var call in child.InFlight.Values) call.Sent = true;
        if (restarted) _client.Write(ToolsListChanged);
    }

    private void FromClient(byte[] line)
    {
        JsonObject message = HubRouting.ParseObject(line);
        lock (_sync)
        {
            if (message == null)
            {
                Send(_primary, line);
                return;
            }
            string method = Text(message["method"]);
            string rawId = message["id"]?.ToJsonString();
            if (method == null)
            {
                // An answer to a child's own request, under the hub id it was asked with.
                if (rawId != null && HubIdMap.IsHubId(rawId) && _map.TryTake(rawId, out var entry)
                    && entry.Owner is Child asker && asker.Generation == entry.Generation && _children.Contains(asker))
                {
                    asker.Input.Write(HubRouting.WithId(line, entry.RawId));
                }
                return;
            }
            if (rawId == null)
            {
                Notification(method, message, line);
                return;
            }
            if (method == "initialize")
            {
                _initialize = line;
                _clientName = Text(message["params"]?["clientInfo"]?["name"]);
            }
            // Tool calls go to the current server, everything else to the primary (in the plain relay, the one child).
            Child target = method == "tools/call" ? _current ?? _primary : _primary;
            string tool = HubRouting.ToolName(message, out string called);
            bool changed = HubRouting.MarkRoutedByModel(message, false);
            if (_hub.Enabled && method == "tools/call" && !HubRouting.AlwaysPrimaryTools.Contains(called ?? string.Empty))
            {
                changed |= HubRouting.TakeTeklaModel(message, out JsonNode value, out bool given);
                if (given)
                {
                    string text = HubRouting.TeklaModelText(value, out string problem);
                    var instances = text == null ? null : TeklaInstances.Read(false, null).Instances;
                    var resolved = text == null ? null : HubRouting.ResolveModel(text, instances);
                    target = resolved?.Instance == null ? null : ChildFor(resolved.Instance.Pid.Value, resolved.Instance.ProcessStartUtc,
                        resolved.Instance.ChannelSession, HubRouting.ModelOf(resolved.Instance), resolved.Instance.ModelPath, instances, out problem);
                    if (target == null)
                    {
                        _client.Write(HubRouting.ToolError(rawId, called ?? tool, problem ?? resolved?.Problem));
                        return;
                    }
                    HubRouting.MarkRoutedByModel(message, true);
                }
            }
            else if (method == "tools/call")
            {
                target = _primary;
            }
            if (changed) line = HubRouting.ToBytes(message);
            target.InFlight[rawId] = new Call { RawId = rawId, Line = line, Method = method, Tool = called ?? tool };
            target.Calls++;
            target.LastCallUtc = DateTime.UtcNow;
            Send(target, line);
        }
    }

    private void Notification(string method, JsonObject message, byte[] line)
    {
        if (method == "notifications/initialized") _initialized = line;
        if (method == "notifications/cancelled" && message["params"]?["requestId"]?.ToJsonString() is { } requestId)
        {
            if (HubIdMap.IsHubId(requestId))
            {
                if (_map.TryTake(requestId, out var entry) && entry.Owner is Child owner && owner.Generation == entry.Generation)
                    owner.Input.Write(HubRouting.WithCancelledId(line, entry.RawId));
                return;
            }
            foreach (var child in _children.Where(c => c.InFlight.ContainsKey(requestId))) Send(child, line);
            return;
        }
        foreach (var child in _children) Send(child, line);
    }

    /// <summary>Writes to a running child, or queues the line until the child is ready.</summary>
    private void Send(Child child, byte[] line)
    {
        if (child.State != HubControl.StateRunning || child.Restarting)
        {
            child.Pending.Add(line);
            return;
        }
        child.Input.Write(line);
        foreach (var call in child.InFlight.Values) call.Sent = true;
    }

    private void FromChild(Child child, int generation, byte[] line)
    {
        JsonObject message = HubRouting.ParseObject(line);
        lock (_sync)
        {
            if (message == null)
            {
                _client.Write(line);
                return;
            }
            string method = Text(message["method"]);
            string rawId = message["id"]?.ToJsonString();
            if (method == null && rawId != null)
            {
                if (HubIdMap.IsHubId(rawId))
                {
                    // The answer to the replayed initialize.
                    if (_map.TryTake(rawId, out var entry) && entry.Owner == this && generation == child.Generation) Ready(child);
                    return;
                }
                child.InFlight.TryGetValue(rawId, out Call call);
                child.InFlight.Remove(rawId);
                if (call != null && ReplayAfterRestart.IsMarked(line))
                {
                    if (!call.Replayed)
                    {
                        _held.Add(new Held(child, call, line, DateTime.UtcNow));
                        return;
                    }
                    line = ReplayAfterRestart.Strip(line);
                }
                if (_hub.Enabled && call?.Method == "tools/list" && HubRouting.InjectTeklaModel(message) > 0) line = HubRouting.ToBytes(message);
                _client.Write(line);
                return;
            }
            if (rawId != null)
            {
                // The child's own request (elicitation, sampling, roots): a hub id keeps children and generations apart.
                _client.Write(HubRouting.WithId(line, _map.Add(child.Pid, child, generation, rawId)));
                return;
            }
            if (method == "notifications/cancelled" && message["params"]?["requestId"]?.ToJsonString() is { } requestId)
            {
                if (_map.TryTakeFor(child, generation, requestId, out string hubId)) _client.Write(HubRouting.WithCancelledId(line, hubId));
                return;
            }
            _client.Write(line);
        }
    }

    /// <summary>A child's stdout closed: its calls are answered with errors; unasked, the slot starts again.</summary>
    private void Ended(Child child, Process process)
    {
        lock (_sync)
        {
            if (_shutdown != 0 || child.Process != process) return;
            foreach (var call in child.InFlight.Values.Where(c => c.Sent).ToList())
            {
                child.InFlight.Remove(call.RawId);
                string why = "the server process " + process.Id.ToString(CultureInfo.InvariantCulture) + " ended before it answered";
                _client.Write(call.Method == "tools/call" ? HubRouting.ToolError(call.RawId, call.Tool, why) : HubRouting.RpcError(call.RawId, why));
            }
            _map.Forget(child);
            if (child.Restarting) return;
            if (child.Stopping || child.Role == HubControl.RoleModel)
            {
                Remove(child);
                return;
            }
            if (DateTime.UtcNow - child.StartedUtc < TeklaSelfRestart.MinInterval)
            {
                // A server that cannot stay up is not started again and again: the client sees it end, as without a relay.
                Console.Error.WriteLine("The server process " + process.Id.ToString(CultureInfo.InvariantCulture) + " ended unasked within a minute of its start; the relay ends too.");
                new Thread(() => { Shutdown(); Environment.Exit(1); }).Start();
                return;
            }
            Console.Error.WriteLine("The server process " + process.Id.ToString(CultureInfo.InvariantCulture) + " ended unasked; the relay starts it again.");
            child.Restarting = true;
            child.Restarts++;
            child.LastRestartUtc = DateTime.UtcNow;
            Launch(child);
        }
    }

    /// <summary>Ends a child after its calls finish, then starts it again with the count raised.</summary>
    private void Restart(Child child, string why)
    {
        if (child.Restarting || child.Stopping) return;
        child.Restarting = true;
        Console.Error.WriteLine("The relay restarts the server process " + child.Pid.ToString(CultureInfo.InvariantCulture) + ": " + why + ".");
        new Thread(() =>
        {
            Finish(child);
            lock (_sync)
            {
                if (_shutdown != 0) return;
                child.Restarts++;
                child.LastRestartUtc = DateTime.UtcNow;
                Launch(child);
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Ends a model server after its calls finish.</summary>
    private void Stop(Child child, string why)
    {
        if (child.Stopping) return;
        child.Stopping = true;
        child.State = HubControl.StateStopping;
        Console.Error.WriteLine("The hub stops the server process " + child.Pid.ToString(CultureInfo.InvariantCulture) + ": " + why + ".");
        new Thread(() => Finish(child)) { IsBackground = true }.Start();
    }

    /// <summary>Waits for the calls sent to a child (at most a minute), then closes its stdin and waits for its end.</summary>
    private void Finish(Child child)
    {
        var until = DateTime.UtcNow + CallsFinish;
        while (DateTime.UtcNow < until)
        {
            lock (_sync) if (child.Sent == 0 || child.Process.HasExited) break;
            Thread.Sleep(200);
        }
        End(child);
    }

    /// <summary>Closes the child's stdin, so the server exits; kills it when it does not.</summary>
    private static void End(Child child)
    {
        child.Input.WaitEmpty(2000);
        child.Input.Close();
        try
        {
            if (!child.Process.WaitForExit(ExitMilliseconds)) child.Process.Kill();
        }
        catch (Exception) { }
        child.Reader.Join(5000);
    }

    private void Remove(Child child)
    {
        _children.Remove(child);
        _held.RemoveAll(h => h.Child == child);
        if (_current == child)
        {
            _currentGone = "pid " + child.TeklaPid?.ToString(CultureInfo.InvariantCulture) + " (model " + (child.Model ?? "unknown") + ") closed";
            _current = null;
        }
    }

    /// <summary>The server for one Tekla instance, started when there is none; null with the refusal above the maximum.</summary>
    private Child ChildFor(int teklaPid, DateTime? startUtc, string session, string model, string modelPath, IReadOnlyList<TeklaInstance> instances, out string problem)
    {
        problem = null;
        var serving = _children.FirstOrDefault(c => !c.Stopping && c.TeklaPid == teklaPid && InstanceSelector.SameStart(c.TeklaStartUtc, startUtc));
        if (serving != null) return serving;
        int running = _children.Count(c => !c.Stopping);
        if (running >= _hub.MaxModelServers)
        {
            problem = running.ToString(CultureInfo.InvariantCulture) + " servers run already, the most instances.maxModelServers allows: "
                + "stop one in the monitor or raise instances.maxModelServers." + HubRouting.RunningList(instances ?? Array.Empty<TeklaInstance>()) + " Nothing was run.";
            return null;
        }
        var child = new Child { Role = HubControl.RoleModel, TeklaPid = teklaPid, TeklaStartUtc = startUtc, Session = session, Model = model, ModelPath = modelPath };
        _children.Add(child);
        Launch(child);
        return child;
    }

    /// <summary>Once a second: the restart file, binding requests, the hub's requests, held answers, the hub's status.</summary>
    private void Watch()
    {
        try
        {
            string restartFile = ServerRelay.RequestFile(_pid);
            if (File.Exists(restartFile))
            {
                string text = File.ReadAllText(restartFile).Trim();
                File.Delete(restartFile);
                lock (_sync)
                {
                    var asking = _children.FirstOrDefault(c => c.Pid.ToString(CultureInfo.InvariantCulture) == text);
                    if (asking != null) Restart(asking, "a restart was asked for");
                }
            }
            if (_hub.Enabled) WatchHub();
            else if (InstanceBindingRequest.TryRead(_pid) is { } request && _lastBinding != (request.WrittenUtc, request.WrittenByPid))
            {
                // The file stays: the new child binds by it.
                _lastBinding = (request.WrittenUtc, request.WrittenByPid);
                lock (_sync) Restart(_primary, "bind to " + request.Describe() + ", asked by " + request.RequestedBy);
            }
            lock (_sync)
            {
                foreach (var held in _held.Where(h => !h.Child.Restarting && DateTime.UtcNow - h.Utc > TimeSpan.FromSeconds(ReplayAfterRestart.WaitSeconds)).ToList())
                {
                    _held.Remove(held);
                    _client.Write(ReplayAfterRestart.Strip(held.Answer));
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Console.Error.WriteLine("The relay's watch: " + ex.Message);
        }
    }

    private void WatchHub()
    {
        IReadOnlyList<TeklaInstance> instances = null;
        if (DateTime.UtcNow - _instancesReadUtc > TimeSpan.FromSeconds(5))
        {
            _instancesReadUtc = DateTime.UtcNow;
            var snapshot = TeklaInstances.Read(false, null);
            instances = snapshot.Instances;
            lock (_sync)
            {
                _instanceCount = HubRouting.InstanceCount(instances);
                foreach (var child in _children.Where(c => c.Role == HubControl.RoleModel && !c.Stopping && !c.Restarting).ToList())
                {
                    if (instances.Any(i => i.Live && i.Pid == child.TeklaPid && InstanceSelector.SameStart(i.ProcessStartUtc, child.TeklaStartUtc)))
                    {
                        HubRouting.NoteBeside(child.Beside, child.Session, child.TeklaPid, child.TeklaStartUtc, instances);
                        if (_hub.IdleMinutes > 0 && child != _current && child.InFlight.Count == 0
                            && DateTime.UtcNow - (child.LastCallUtc ?? child.StartedUtc) >= TimeSpan.FromMinutes(_hub.IdleMinutes))
                            Stop(child, HubRouting.IdleStopReason(_hub.IdleMinutes));
                        continue;
                    }
                    if (snapshot.Error != null) continue;
                    // Its Tekla is gone: a restarted Tekla that took its channel with the same model gets the server again, else the server ends with it.
                    var heir = instances.FirstOrDefault(i => HubRouting.TookChannel(child.Session, child.TeklaPid, i, child.TeklaStartUtc, child.Beside) && HubRouting.SameModel(child.Model, child.ModelPath, i));
                    if (heir == null)
                    {
                        Stop(child, "its Tekla Structures (pid " + child.TeklaPid + ") closed");
                        continue;
                    }
                    string was = child.TeklaPid?.ToString(CultureInfo.InvariantCulture);
                    (child.TeklaPid, child.TeklaStartUtc, child.Session) = (heir.Pid, heir.ProcessStartUtc, heir.ChannelSession);
                    child.Beside.Clear();
                    Restart(child, "its Tekla Structures (pid " + was + ") restarted as pid " + heir.Pid);
                }
            }
        }
        // While the primary restarts, the requests wait: it reads its binding from the relay's own file as it starts.
        foreach (var request in _primary.Restarting ? new List<InstanceBindingRequest>() : InstanceBindingRequest.TakeAll(_pid))
        {
            lock (_sync)
            {
                var writer = _children.FirstOrDefault(c => c.Pid == request.WrittenByPid);
                string why = "bind to " + request.Describe() + ", asked by " + request.RequestedBy;
                // A hub child's bind call to another instance makes that one current; any other request restarts its writer.
                if (writer != null && request.RequestedBy == HubRouting.BindTool && request.TargetPid != writer.TeklaPid)
                {
                    var child = ChildFor(request.TargetPid, request.TargetStartUtc, request.ChannelSession, request.ModelName, request.ModelPath, instances, out string problem);
                    if (child != null) _current = child;
                    Note(HubControl.ActionMakeCurrent, child != null, request.TargetPid, child?.Pid, problem ?? "calls without teklaModel go to " + request.Describe() + " (asked by " + request.RequestedBy + ")");
                }
                else if (writer != null && writer != _primary)
                {
                    Restart(writer, why);
                }
                else
                {
                    // The primary binds by the request at each start, as under the plain relay: the relay's own file keeps it, honoured once.
                    InstanceBindingRequest.WriteRequest(request, InstanceBindingRequest.FilePath(_pid));
                    if (_lastBinding != (request.WrittenUtc, request.WrittenByPid)) Restart(_primary, why);
                    _lastBinding = (request.WrittenUtc, request.WrittenByPid);
                }
            }
        }
        foreach (var (request, problem) in HubControl.TakeRequests(_pid))
        {
            lock (_sync)
            {
                if (request == null) Note("?", false, null, null, problem);
                else Honour(request, instances ?? TeklaInstances.Read(false, null).Instances);
            }
        }
        WriteStatus();
    }

    /// <summary>A monitor's request: start, stop, restart or makeCurrent.</summary>
    private void Honour(HubRequestDto request, IReadOnlyList<TeklaInstance> instances)
    {
        var child = _children.FirstOrDefault(c => !c.Stopping && (request.ChildPid is int pid ? c.Pid == pid : c.TeklaPid == request.TeklaPid));
        string result;
        bool ok = true;
        if (request.Action == HubControl.ActionStop || request.Action == HubControl.ActionRestart)
        {
            ok = child != null && (child != _primary || request.Action == HubControl.ActionRestart);
            result = child == null ? "no server of this hub serves it" : !ok ? "the primary server is not stopped from here" : "process " + child.Pid.ToString(CultureInfo.InvariantCulture);
            if (ok && request.Action == HubControl.ActionStop) Stop(child, "the monitor asked");
            else if (ok) Restart(child, "the monitor asked");
        }
        else if (child != null && request.Action == HubControl.ActionStart)
        {
            ok = false;
            result = "pid " + request.TeklaPid + " has its server already (process " + child.Pid.ToString(CultureInfo.InvariantCulture) + ")";
        }
        else
        {
            string problem = null;
            if (child == null)
            {
                var resolved = HubRouting.ResolveModel((request.TeklaPid ?? 0).ToString(CultureInfo.InvariantCulture), instances);
                problem = resolved.Problem;
                if (resolved.Instance is { } instance)
                    child = ChildFor(instance.Pid.Value, instance.ProcessStartUtc, instance.ChannelSession, HubRouting.ModelOf(instance), instance.ModelPath, instances, out problem);
            }
            ok = child != null;
            if (ok && request.Action == HubControl.ActionMakeCurrent) _current = child;
            result = problem ?? "process " + child.Pid.ToString(CultureInfo.InvariantCulture) + (request.Action == HubControl.ActionMakeCurrent ? " is the current server" : " started");
        }
        Note(request.Action, ok, request.TeklaPid ?? child?.TeklaPid, child?.Pid ?? request.ChildPid, result);
    }

    private void Note(string action, bool ok, int? teklaPid, int? childPid, string result)
    {
        Console.Error.WriteLine("The hub: " + action + ": " + result);
        _lastRequest = new HubLastRequestDto { Action = action, Ok = ok, TeklaPid = teklaPid, ChildPid = childPid, Result = result, Utc = DateTime.UtcNow };
    }

    /// <summary>The hub's status file, with each child's Tekla and model from its own heartbeat.</summary>
    private void WriteStatus()
    {
        var heartbeats = ServerInstances.ReadStatuses(ServerPaths.Instances);
        lock (_sync)
        {
            var status = new HubStatusDto
            {
                RelayPid = _pid,
                RelayStartUtc = _startUtc,
                UpdatedUtc = DateTime.UtcNow,
                ServerPerModel = true,
                Client = _clientName,
                CurrentChildPid = _current?.Pid,
                CurrentTeklaPid = _current?.TeklaPid,
                MaxModelServers = _hub.MaxModelServers,
                IdleMinutes = _hub.IdleMinutes,
                TeklaInstanceCount = _instanceCount,
                CurrentGone = _currentGone,
                LastRequest = _lastRequest,
            };
            foreach (var child in _children)
            {
                if (heartbeats.TryGetValue(child.Pid, out var beat) && beat.BoundTeklaPid != null)
                {
                    child.TeklaPid = beat.BoundTeklaPid;
                    child.TeklaStartUtc = beat.BoundTeklaStartUtc;
                    child.Session = beat.BoundChannelSession;
                    child.Model = beat.ModelName ?? child.Model;
                    child.ModelPath = beat.ModelPath ?? child.ModelPath;
                }
                status.Children.Add(new HubChildDto
                {
                    Role = child.Role, ChildPid = child.Pid, TeklaPid = child.TeklaPid, TeklaStartUtc = child.TeklaStartUtc, Model = child.Model,
                    ModelPath = child.ModelPath, Session = child.Session, Current = child == _current, State = child.State, StartedUtc = child.StartedUtc,
                    LastCallUtc = child.LastCallUtc, Calls = child.Calls, InFlight = child.InFlight.Count, Restarts = child.Restarts,
                });
            }
            HubControl.WriteStatus(status);
        }
    }

    /// <summary>The client closed stdin: the children end, the relay's files go.</summary>
    private void Shutdown()
    {
        if (Interlocked.Exchange(ref _shutdown, 1) != 0) return;
        List<Child> children;
        lock (_sync) children = _children.ToList();
        var ending = children.Select(c => new Thread(() => End(c)) { IsBackground = true }).ToList();
        ending.ForEach(t => t.Start());
        ending.ForEach(t => t.Join());
        _client.WaitEmpty(5000);
        _client.Close();
        HubControl.DeleteStatus(_pid);
        InstanceBindingRequest.Delete(_pid);
        try { File.Delete(ServerRelay.RequestFile(_pid)); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        HubControl.TakeRequests(_pid);
    }

    private static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

    /// <summary>Reads one message a line until the stream ends: split on '\n', a trailing '\r' dropped.</summary>
    private static void ReadLines(Stream stream, Action<byte[]> onLine)
    {
        var buffer = new byte[65536];
        var line = new MemoryStream();
        try
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] != (byte)'\n')
                    {
                        line.WriteByte(buffer[i]);
                        continue;
                    }
                    byte[] bytes = line.ToArray();
                    line.SetLength(0);
                    int length = bytes.Length > 0 && bytes[bytes.Length - 1] == (byte)'\r' ? bytes.Length - 1 : bytes.Length;
                    if (length > 0) onLine(length == bytes.Length ? bytes : bytes.Take(length).ToArray());
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
        {
        }
    }
}

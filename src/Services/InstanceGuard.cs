using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Which Tekla Structures instance this server works in, and the checks each Tekla call passes: the
    /// choice (<see cref="InstanceSelector.Choose"/>) made once from the settings and the instances
    /// running, a refusal while no instance may be used, the question when several run, the model check
    /// before writes, and the hand-over to the restart relay when the bound instance closed or its
    /// connection went stale.
    /// </summary>
    public static class InstanceGuard
    {
        /// <summary>The relay's process id, set by the relay that started this server.</summary>
        public const string RelayPidVariable = "TEKLA_MCP_RELAY_PID";

        /// <summary>How old a kept instance list may be before it is read again.</summary>
        private static readonly TimeSpan SnapshotAge = TimeSpan.FromSeconds(5);

        /// <summary>How often a write re-checks that the bound model is the one open.</summary>
        private static readonly TimeSpan WriteCheckEvery = TimeSpan.FromSeconds(30);

        private static readonly object Sync = new();
        private static InstanceSnapshot? _snapshot;
        private static InstanceChoice? _choice;
        private static string? _whenSeveral;
        private static bool _startedUnbound;
        private static bool _asked;
        private static string? _stale;
        private static InstanceRestartDto? _restarting;
        private static string? _modelName, _modelPath;
        private static DateTime _modelCheckedUtc = DateTime.MinValue, _drawingCheckedUtc = DateTime.MinValue;

        private static readonly AsyncLocal<CallState?> Call = new();

        private sealed class CallState
        {
            public bool? ReadOnly;
            public bool RoutedByModel;
            public string? Tool;
            public bool Served;
            public bool Replays;
        }

        /// <summary>The relay that can restart this server bound to another instance, or null without one.</summary>
        public static int? RelayPid =>
            int.TryParse(EnvVars.Get(RelayPidVariable)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pid) && pid > 0
                ? pid : null;

        /// <summary>The model the bound instance answered with, read for the status file and drawing checks.</summary>
        public static Func<(string? ModelName, string? ModelPath)>? DrawingModelRead { get; set; }

        /// <summary>Whether the current call was refused and is replayed by the relay once the server restarted.</summary>
        public static bool CurrentCallReplaysAfterRestart => Call.Value?.Replays == true;

        /// <summary>Starts the per-call state of one tool call (or of a write scope outside one).</summary>
        public static void BeginCall(bool? readOnlyHint, bool routedByModel, string? toolName, string? routedGroup) =>
            Call.Value = new CallState { ReadOnly = readOnlyHint, RoutedByModel = routedByModel, Tool = toolName };

        /// <summary>The instances running, read again when the kept list is older than <paramref name="maxAge"/>.</summary>
        public static InstanceSnapshot Snapshot(TimeSpan? maxAge = null)
        {
            lock (Sync)
            {
                if (_snapshot is null || DateTime.UtcNow - _snapshot.ReadUtc > (maxAge ?? SnapshotAge))
                    _snapshot = TeklaInstances.Read(true, null);
                return _snapshot;
            }
        }

        /// <summary>The number of Tekla Structures processes running, for the status file.</summary>
        public static int LiveInstanceCount() => InstanceSelector.RunningCount(Snapshot().Instances);

        /// <summary>Tools that never reach Tekla: the hub's and the open tools, and the instance tools that let a refused session choose.</summary>
        public static bool IsTeklaFree(string? tool) =>
            tool is null || HubRouting.AlwaysPrimaryTools.Contains(tool) || TermsAcceptance.OpenTools.Contains(tool, StringComparer.Ordinal)
            || tool == HubRouting.BindTool || tool == HubRouting.StatusTool;

        /// <summary>The choice this server works by, made on first use.</summary>
        internal static InstanceChoice Choice()
        {
            lock (Sync)
            {
                if (_choice is not null) return _choice;
                TeklaMcpServerConfig config = TeklaMcpServerConfig.Load(TeklaMcpServerConfig.ResolveConfigFilePath(), out _);
                InstanceSelector.Settings settings = InstanceSelector.ReadSettings(
                    EnvVars.Get(InstanceSelector.EnvironmentVariable), config.TeklaInstance,
                    EnvVars.Get(InstanceSelector.WhenSeveralVariable), config.TeklaInstanceWhenSeveral);
                _whenSeveral = settings.WhenSeveral;
                InstanceSnapshot snapshot = Snapshot(TimeSpan.Zero);
                _choice = InstanceSelector.Choose(new InstanceSelector.ChooseInputs
                {
                    Instances = snapshot.Instances,
                    Selector = settings.Selector,
                    SelectorSource = settings.SelectorSource,
                    // A model server the hub started serves the instance its target names.
                    RelayBinding = (HubChildMode.Role == HubControl.RoleModel ? HubChildMode.BindingFromTarget(EnvVars.Get(HubChildMode.TargetVariable), RelayPid) : null)
                        ?? (RelayPid is int relay ? InstanceBindingRequest.TryRead(relay) : null),
                    ConfiguredSession = config.SessionName,
                    NaturalSession = Environment.GetEnvironmentVariable("SESSIONNAME"),
                });
                _startedUnbound = _choice.Instance is null;
                return _choice;
            }
        }

        /// <summary>Whether this call first asks the user which instance to work in: several run, none was named, and the setting is ask.</summary>
        public static bool ShouldAsk(string? tool)
        {
            if (IsTeklaFree(tool)) return false;
            InstanceChoice choice = Choice();
            lock (Sync)
                return !_asked && !choice.Explicit && _whenSeveral == InstanceSelector.Ask
                    && InstanceSelector.Rank(Snapshot().Instances).Count(i => i.Bindable) >= 2;
        }

        /// <summary>Asks which instance to work in; null when the call may go on, else the answer the call gets.</summary>
        public static async Task<string?> AskAsync(UserQuestions questions)
        {
            List<TeklaInstance> bindable = InstanceSelector.Rank(Snapshot().Instances).Where(i => i.Bindable).ToList();
            if (bindable.Count < 2) return null;
            List<string> options = bindable.Select(i => "pid:" + i.Pid!.Value.ToString(CultureInfo.InvariantCulture)).ToList();
            QuestionAnswer<string> answer = await questions.AskChoiceAsync(
                "Several Tekla Structures run. Which one should this session work in?", options,
                bindable.Select(i => i.Describe()).ToList(), "Tekla Structures instance", options[0]).ConfigureAwait(false);
            lock (Sync) _asked = true;
            // Without an answer the ranking's choice stands, as a server that could not ask would take it.
            if (!answer.IsAccepted) return null;
            InstanceSelectorSpec? spec = InstanceSelector.Parse(answer.Value, out _);
            return spec is null || Repin(spec) ? null
                : "The instance chosen (" + answer.Value + ") cannot be bound now." + InstanceSelector.Running(Snapshot(TimeSpan.Zero).Instances);
        }

        /// <summary>Records that a question was put to the user.</summary>
        public static void NoteAsked()
        {
            lock (Sync) _asked = true;
        }

        /// <summary>Makes the selector this session's binding when it resolves to a running instance.</summary>
        public static bool Repin(InstanceSelectorSpec spec)
        {
            InstanceResolution resolution = InstanceSelector.Resolve(spec, Snapshot(TimeSpan.Zero).Instances);
            if (!resolution.Found) return false;
            InstanceChoice choice = Choice();
            lock (Sync)
            {
                choice.Selector = spec;
                choice.Source = "obdedor_bind_instance";
                choice.Explicit = true;
                choice.Instance = resolution.Instance;
                choice.Reason = spec.Text + " names it";
                choice.Refusal = null;
                choice.NeedsChoice = false;
                _stale = null;
            }
            return true;
        }

        /// <summary>Throws when no Tekla call may run now: the choice is refused, the connection went stale, or the bound instance closed.</summary>
        public static void ThrowIfRefused()
        {
            InstanceChoice choice = Choice();
            string? refusal;
            lock (Sync) refusal = choice.Refusal ?? _stale;
            if (refusal is not null) throw new InstanceRefusedException(refusal);
            if (_startedUnbound)
            {
                // Started before any instance ran: the first call after one appears restarts the server bound to it.
                UnboundVerdict unbound = UnboundStart.Decide(new UnboundFacts
                {
                    StartedUnbound = true,
                    HasRelay = RelayPid is not null,
                    Instances = Snapshot().Instances,
                    WhenSeveral = _whenSeveral ?? InstanceSelector.Ask,
                });
                if (unbound.Kind == UnboundVerdict.Restart && unbound.Likely is { } likely
                    && !RequestRebind(likely, null, "the unbound start", unbound.Reason ?? string.Empty, out string restartError))
                    throw new InstanceRefusedException(unbound.Message + " (the restart could not be asked for: " + restartError + ")");
                if (unbound.Applies) throw new InstanceRefusedException(unbound.Message!);
            }
            BoundTekla bound = TeklaVersionBinding.Bound;
            if (bound?.HostPid is null) return;
            ClosedVerdict closed = InstanceSelector.EvaluateClosed(bound.HostPid, bound.HostStartUtc, _modelName ?? _modelPath,
                choice.Selector, Snapshot().Instances, RelayPid is not null);
            if (!closed.Closed) return;
            if (closed.Action == ClosedVerdict.Rebind && closed.Target is { } target
                && !RequestRebind(target, choice.Selector.NamesModel ? choice.Selector.Text : null, InstanceBindingRequest.ClosedRequester,
                    "pid " + bound.HostPid.Value.ToString(CultureInfo.InvariantCulture) + " closed", out string error))
                throw new InstanceRefusedException(closed.Message + " (the restart could not be asked for: " + error + ")");
            throw new InstanceRefusedException(closed.Message ?? "The bound Tekla Structures has closed.");
        }

        /// <summary>
        /// The connection to the bound instance went stale: later calls are refused until the session is bound
        /// again, and with the relay the server hands itself over to the instance the binding names. Returns the
        /// sentence that explains it, for the failed call's message.
        /// </summary>
        public static string OnStaleConnection(string detail)
        {
            BoundTekla bound = TeklaVersionBinding.Bound;
            InstanceChoice choice = Choice();
            string text = "The connection to Tekla Structures went stale (" + detail + ").";
            if (RelayPid is int relay && bound?.HostPid is int pid
                && InstanceBindingRequest.HandOff(relay, choice.Selector.Text, pid, bound.HostStartUtc, choice.Instance?.ChannelSession, _modelName, _modelPath, out _))
            {
                if (Call.Value is { } call) call.Replays = true;
                text += " This server restarts through its relay and the call is sent again.";
            }
            else
                text += " Nothing more is sent to it: restart the MCP server, or call obdedor_bind_instance to choose an instance.";
            lock (Sync) _stale = text;
            return text;
        }

        /// <summary>The refusal a call gets when its Tekla read found the connection stale.</summary>
        public static InstanceRefusedException StaleRefusal(string detail) => new(OnStaleConnection(detail));

        /// <summary>Asks the relay to restart this server bound to <paramref name="target"/>.</summary>
        public static bool RequestRebind(TeklaInstance target, string? selector, string requestedBy, string reason, out string error, bool switchModel = false)
        {
            if (RelayPid is not int relay)
            {
                error = "this server runs without the restart relay";
                return false;
            }
            string chosen = selector ?? "pid:" + target.Pid?.ToString(CultureInfo.InvariantCulture);
            if (!InstanceBindingRequest.Request(relay, target, chosen, requestedBy, reason, out error)) return false;
            if (!switchModel)
                lock (Sync)
                    _restarting = new InstanceRestartDto("restarting", TeklaVersionBinding.Bound?.HostPid, target.Pid, InstanceRestart.ModelText(_modelName, _modelPath),
                        InstanceRestart.ModelText(target.ModelName, target.ModelPath), reason, "This server restarts now bound to " + target.Describe() + ": call again in a few seconds.", DateTime.UtcNow);
            if (Call.Value is { } call) call.Replays = !switchModel;
            return true;
        }

        /// <summary>A Tekla call of this tool call was served.</summary>
        public static void NoteServed()
        {
            if (Call.Value is { } call) call.Served = true;
        }

        /// <summary>The model the bound instance has open, as its last read said.</summary>
        public static void NoteModel(string? modelName, string? modelPath)
        {
            lock (Sync) { _modelName = modelName; _modelPath = modelPath; }
        }

        public static bool ModelWriteCheckDue() => WriteCheckDue(ref _modelCheckedUtc);

        public static bool DrawingWriteCheckDue() => WriteCheckDue(ref _drawingCheckedUtc) && DrawingModelRead is not null;

        /// <summary>Before a model write: refuses when the model open now is not the one this session was bound to.</summary>
        public static void CheckBeforeModelWrite(Func<(string? ModelName, string? ModelPath)> read) => CheckModel(read(), "model");

        /// <summary>Before a drawing write: the same check, through the model read the model service registered.</summary>
        public static void CheckBeforeDrawingWrite()
        {
            if (DrawingModelRead is { } read) CheckModel(read(), "drawing");
        }

        /// <summary>Adds which instance answered when several run and the call reached Tekla.</summary>
        public static CallToolResult Annotate(CallToolResult result, string? tool, bool mayChange)
        {
            if (result is null || IsTeklaFree(tool) || Call.Value is not { Served: true }) return result;
            InstanceChoice choice = Choice();
            if (choice.Instance is null || InstanceSelector.RunningCount(Snapshot().Instances) < 2) return result;
            result.Content ??= new List<ContentBlock>();
            result.Content.Add(new TextContentBlock { Text = (mayChange ? "Changed in " : "Read from ") + choice.Instance.Describe() + " (" + choice.SelectorText + ")." });
            return result;
        }

        /// <summary>The monitor's "not bound" note, or null.</summary>
        public static string? UnboundMonitorNote()
        {
            if (!_startedUnbound) return null;
            return UnboundStart.MonitorNote(UnboundStart.Decide(new UnboundFacts
            {
                StartedUnbound = true,
                HasRelay = RelayPid is not null,
                Instances = Snapshot().Instances,
                WhenSeveral = _whenSeveral ?? InstanceSelector.Ask,
            }));
        }

        /// <summary>Whether the Tekla this server was bound to closed and another process took its channel, decided by <see cref="InstanceRestart.Decide"/>.</summary>
        public static RestartVerdict CurrentRestart()
        {
            BoundTekla bound = TeklaVersionBinding.Bound;
            InstanceChoice choice = Choice();
            IReadOnlyList<TeklaInstance> instances = Snapshot().Instances;
            // The channel's host: the live instance on the bound channel, the latest started first.
            TeklaInstance? host = bound.Channel is null ? null : instances
                .Where(i => i.Live && string.Equals(i.Channel, bound.Channel, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.ProcessStartUtc).FirstOrDefault();
            bool verified = host is not null && (host.VerifiedModelName is not null || host.VerifiedModelPath is not null);
            string? modelName, modelPath;
            lock (Sync) { modelName = _modelName ?? bound.ModelAtStart; modelPath = _modelPath ?? bound.ModelPathAtStart; }
            return InstanceRestart.Decide(new RestartFacts
            {
                Selector = choice.Selector,
                BoundPid = bound.HostPid,
                BoundStartUtc = bound.HostStartUtc,
                BoundAlive = BoundInstance(bound, instances) is { Live: true },
                BoundModelName = modelName,
                BoundModelPath = modelPath,
                PidPinned = choice.Explicit,
                PinnedSource = choice.Source,
                Channel = bound.Channel,
                HostPid = host?.Pid,
                HostStartUtc = host?.ProcessStartUtc,
                HostAlive = host is not null,
                HostModelName = verified ? host!.VerifiedModelName : host?.ModelName,
                HostModelPath = verified ? host!.VerifiedModelPath : host?.ModelPath,
                HostModelVerified = verified,
                ChannelCandidates = bound.HostPid is int pid
                    ? InstanceRestart.ChannelCandidates(instances, bound.Channel, bound.ChannelVersion, bound.ChannelSession, pid, bound.HostStartUtc, false, null, null, out _)
                    : null,
            });
        }

        /// <summary>What a Tekla call does now when this server started unbound (<see cref="UnboundStart.Decide"/>).</summary>
        public static UnboundVerdict CurrentUnboundRestart()
        {
            Choice();
            return UnboundStart.Decide(new UnboundFacts
            {
                StartedUnbound = _startedUnbound,
                HasRelay = RelayPid is not null,
                Instances = Snapshot().Instances,
                WhenSeveral = _whenSeveral ?? InstanceSelector.Ask,
            });
        }

        /// <summary>
        /// Where this server stands beyond the connection probe: refused or stale, started unbound, a Tekla
        /// restarted onto its channel, or its bound instance closed; a restart already asked of the relay; the
        /// other servers running. The probe's own verdict comes back in <paramref name="verdict"/>.
        /// </summary>
        public static InstanceStanding Describe(ConnectionState state, out string verdict)
        {
            verdict = state.Verdict;
            InstanceChoice choice = Choice();
            UnboundVerdict unbound = CurrentUnboundRestart();
            string? stale;
            InstanceRestartDto? restarting;
            lock (Sync) { stale = _stale; restarting = _restarting; }
            BoundTekla bound = TeklaVersionBinding.Bound;
            string? kind = stale is not null ? "stale"
                : _startedUnbound ? UnboundStart.VerdictKind
                : CurrentRestart().Restarted ? InstanceRestart.VerdictKind
                : bound.HostPid is not null && BoundInstance(bound, Snapshot().Instances) is not { Live: true } ? VersionVerdict.InstanceClosed
                : null;
            List<OtherServerDto> others = ServerInstances.Others(ServerPaths.Instances, RelayPid);
            return new InstanceStanding(
                state.Connected && choice.Refusal is null && stale is null && !unbound.Applies,
                kind,
                _startedUnbound ? null : restarting,
                _startedUnbound && restarting is not null
                    ? new UnboundStartDto(restarting.Action, unbound.Instances.Where(i => i.Pid is not null).Select(i => i.Pid!.Value).ToList(), restarting.HostPid, restarting.Reason, restarting.Message, restarting.Utc)
                    : null,
                others.Count == 0 ? null : others);
        }

        /// <summary>Whether the snapshot cannot tell which process hosts a channel: its read failed, or a live instance's host was not read.</summary>
        public static bool Opaque(InstanceSnapshot snapshot) => snapshot.Error is not null || snapshot.Instances.Any(i => i.Live && i.HostUnknown);

        /// <summary>
        /// True when bindable instances run, none of them the build this server bound to; never when the snapshot
        /// is opaque or the bound version is unknown.
        /// </summary>
        public static bool VersionMismatch(BoundTekla bound, IReadOnlyList<TeklaInstance> instances, bool opaque)
        {
            if (opaque || TeklaVersionBinding.Parse(bound.ChannelVersion) is null) return false;
            List<string?> running = instances.Where(i => i.Bindable).Select(i => i.ChannelVersion ?? i.ExeVersion).ToList();
            return running.Count > 0 && !running.Any(v => TeklaVersionBinding.SameBuild(v, bound.ChannelVersion));
        }

        private static TeklaInstance? BoundInstance(BoundTekla bound, IReadOnlyList<TeklaInstance> instances) =>
            bound.HostPid is null ? null : instances.FirstOrDefault(i => i.Pid == bound.HostPid && InstanceSelector.SameStart(i.ProcessStartUtc, bound.HostStartUtc));

        /// <summary>The model for the status file: the connection's read, else the last model this session noted.</summary>
        public static (string? ModelName, string? ModelPath) OpenModelForStatus(string? modelName, string? modelPath, bool heartbeat)
        {
            if (modelName is not null || modelPath is not null) return (modelName, modelPath);
            lock (Sync) return (_modelName, _modelPath);
        }

        private static bool WriteCheckDue(ref DateTime checkedUtc)
        {
            if (Call.Value?.ReadOnly == true) return false;
            lock (Sync)
            {
                if (DateTime.UtcNow - checkedUtc < WriteCheckEvery) return false;
                checkedUtc = DateTime.UtcNow;
                return true;
            }
        }

        private static void CheckModel((string? ModelName, string? ModelPath) open, string what)
        {
            InstanceChoice choice = Choice();
            string? wantName, wantPath;
            lock (Sync)
            {
                wantName = choice.Selector.Kind == InstanceSelectorSpec.Model ? choice.Selector.Value : _modelName;
                wantPath = choice.Selector.Kind == InstanceSelectorSpec.Path ? choice.Selector.Value : choice.Selector.Kind == InstanceSelectorSpec.Model ? null : _modelPath;
            }
            bool known = !string.IsNullOrWhiteSpace(wantName) || !string.IsNullOrWhiteSpace(wantPath);
            if (known && (open.ModelName is not null || open.ModelPath is not null)
                && !InstanceRestart.SameModel(wantName, wantPath, open.ModelName, open.ModelPath))
                throw new InstanceRefusedException("Tekla Structures now has " + (InstanceRestart.ModelText(open.ModelName, open.ModelPath) ?? "another model")
                    + " open, not " + InstanceRestart.ModelText(wantName, wantPath) + " that this session works in, so the " + what
                    + " write was refused. Nothing was changed. Open that model again, or call obdedor_bind_instance to work in this one.");
            NoteModel(open.ModelName, open.ModelPath);
        }
    }
}

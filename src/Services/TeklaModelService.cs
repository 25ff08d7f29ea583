/*
 * Serves the bridge's model tools against a live Tekla Structures connection: most public calls
 * enter a TeklaGate scope, resolve a connected Model through one lock-guarded probe, then read,
 * list, select or measure objects and return DTOs. The probe runs on its own thread with a
 * 15-second wait. It keeps the Model cached only while it reports connected, and reports each
 * outcome to TeklaConnectionState and the instance guard. Listings first try a kept earlier scan,
 * then identifier paging, and only then a bounded scan. That scan filters candidates with Tekla
 * filter expressions or managed checks before paging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using Tekla.Structures;
using Tekla.Structures.Filtering;
using Tekla.Structures.Filtering.Categories;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;

namespace TeklaMcpServer.Services
{
    using Task = System.Threading.Tasks.Task;
    using Weld = Tekla.Structures.Model.Weld;

    /// <summary>
    /// Holds one cached Model handle shared by all calls. _connectionSync serialises every probe
    /// and every read of that handle, while _probeOutstanding tracks a probe thread that may
    /// outlive the call that started it.
    /// </summary>
    public sealed class TeklaModelService
    {
        /// <summary>
        /// Upper limit on identifiers SelectObjectsInModel accepts in one call; a longer list is
        /// refused before any connection is made.
        /// </summary>
        public const int MaxSelectGuids = 20000;
        /// <summary>
        /// Ceiling for one page of listing results; ClampListResults pulls every requested page
        /// size into the range 1 to 1000.
        /// </summary>
        public const int MaxListResults = 1000;

        /// <summary>
        /// CollectByMark reads PART_POS and ASSEMBLY_POS for this many candidates per batch, and
        /// checks its time budget between batches.
        /// </summary>
        private const int MarkReadChunk = 2000;

        // Upper bound on the candidates one scan reads.
        private const int CandidateCap = 5000000;

        /// <summary>
        /// Report properties that ReadProperties reads when the caller names none; in that case
        /// names that cannot be read are not reported as unread.
        /// </summary>
        private static readonly string[] DefaultReportProperties = ["WEIGHT", "VOLUME", "AREA", "LENGTH"];

        /// <summary>
        /// Maps accepted type names, after TeklaObjectTypeNames.Normalise, to the Open API class
        /// used both to fetch and to narrow candidates. Lookups ignore case. PLATE and
        /// CONTOUR_PLATE both resolve to ContourPlate, and WELD resolves to BaseWeld, which
        /// SelectorTypes expands into its concrete weld classes.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Type> ObjectTypeMap = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["BEAM"] = typeof(Beam),
            ["POLYBEAM"] = typeof(PolyBeam),
            ["CONTOUR_PLATE"] = typeof(ContourPlate),
            ["PLATE"] = typeof(ContourPlate),
            ["PART"] = typeof(Part),
            ["ASSEMBLY"] = typeof(Assembly),
            ["BOLT_GROUP"] = typeof(BoltGroup),
            ["WELD"] = typeof(BaseWeld),
            ["SINGLE_REBAR"] = typeof(SingleRebar),
            ["REBAR_GROUP"] = typeof(RebarGroup),
            ["REBAR_MESH"] = typeof(RebarMesh),
            // Bolt-group shapes: distinct classes in the Open API, fetched as
            // BoltGroup and narrowed by their class.
            ["BOLT_ARRAY"] = typeof(BoltArray),
            ["BOLT_XYLIST"] = typeof(BoltXYList),
            ["BOLT_CIRCLE"] = typeof(BoltCircle),
            // Weld-shaped objects that have their own classes.
            ["POLYGON_WELD"] = typeof(PolygonWeld),
            // Plate shapes, a sibling of ContourPlate.
            ["BENT_PLATE"] = typeof(BentPlate),
            ["LOFTED_PLATE"] = typeof(LoftedPlate)
        };

        // Component kinds listed through BaseComponent and narrowed by their class.
        private static readonly HashSet<string> ComponentListTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CONNECTION", "DETAIL", "SEAM", "COMPONENT"
        };

        // Objects the selector lists only through a ModelObjectEnum
        // (fittings, cut planes, boolean parts).
        private static readonly IReadOnlyDictionary<string, ModelObject.ModelObjectEnum> EnumListTypes = new Dictionary<string, ModelObject.ModelObjectEnum>(StringComparer.OrdinalIgnoreCase)
        {
            ["FITTING"] = ModelObject.ModelObjectEnum.FITTING,
            ["CUTPLANE"] = ModelObject.ModelObjectEnum.CUTPLANE,
            ["BOOLEANPART"] = ModelObject.ModelObjectEnum.BOOLEANPART
        };

        /// <summary>
        /// How long a connection attempt may take before the bridge treats
        /// Tekla as unreachable.
        /// </summary>
        private static readonly TimeSpan ConnectionCheckTimeout = TimeSpan.FromSeconds(15);

        private readonly ILogger<TeklaModelService> _logger;
        private readonly bool _modelFolderLog;
        /// <summary>
        /// Entered by each public call through EnterForCurrentCall, or handed to CallTiming in
        /// Execute; the scope is disposed when the call returns.
        /// </summary>
        private readonly TeklaGate _gate;
        /// <summary>
        /// Lock for the cached _model. CheckStatus, GetConnectedModel and
        /// ReadOpenModelForDrawingCheck each take it, so a probe never runs alongside another probe
        /// or a read of the handle.
        /// </summary>
        private readonly object _connectionSync = new();
        /// <summary>
        /// Cached connection handle. CheckConnection creates it lazily and sets it back to null
        /// after a timeout, an exception or a not-connected status, so the next probe builds a new
        /// Model.
        /// </summary>
        private Model? _model;

        /// <summary>
        /// The Model instance last served; a different instance tells the
        /// model change watcher that the connection was re-established.
        /// </summary>
        private Model? _lastModel;

        /// <summary>
        /// Set under _connectionSync the first time a model is served, so
        /// InstanceGuard.DrawingModelRead is assigned once per service instance.
        /// </summary>
        private bool _drawingModelReadSet;

        // Whether a connection-probe task is still running. A probe that
        // times out cannot be cancelled (the remoting call does not observe
        // tokens), so no second probe is started while one is outstanding.
        private int _probeOutstanding;

        /// <summary>
        /// Keeps the logger and gate only; no connection is attempted here, and the first probe
        /// happens on the first call that needs the model.
        /// </summary>
        public TeklaModelService(ILogger<TeklaModelService> logger, TeklaGate gate)
        {
            _logger = logger;
            _modelFolderLog = ModelFolderKey.UseLogger(logger);
            _gate = gate;
        }

        private static int ClampListResults(int maxResults)
        {
            // Example: 0 or a negative count becomes 1, 5000 becomes 1000, and 50 stays 50.
            return Math.Max(1, Math.Min(maxResults, MaxListResults));
        }

        /// <summary>Type names, in spec format, accepted by GetObjects typeName — single source of truth for list_capabilities and docs.</summary>
        public static IEnumerable<string> KnownObjectTypes => ObjectTypeMap.Keys;

        /// <summary>
        /// Probes the connection once and reports one of four outcomes: connected, timed out, hung
        /// (an earlier probe still running) or an exception. Only a connected result leaves _model
        /// cached. Callers hold _connectionSync, but the outstanding flag is still claimed
        /// atomically because the probe thread clears it outside the lock.
        /// </summary>
        private (bool Connected, bool TimedOut, bool Hung, Exception? Exception) CheckConnection()
        {
            // Claims the single probe slot by moving _probeOutstanding from 0 to 1; any other
            // value means the slot is already taken.
            if (Interlocked.CompareExchange(ref _probeOutstanding, 1, 0) != 0)
            {
                // An earlier probe is still running on its own thread: report
                // it as hung rather than starting another attempt against the
                // same channel.
                return (false, false, true, null);
            }

            // True until the probe task exists; it tells the finally block whether the slot must
            // be released here or by the task itself.
            var probe = true;
            try
            {
                // Reuses the cached handle or creates a new one. The lambda captures this local,
                // so a later reset of _model does not affect a probe already running.
                var model = _model ?? (_model = new Model());

                // LongRunning gives the probe its own thread, so a hung
                // remoting call does not hold a pool thread.
                var task = Task.Factory.StartNew(
                    () =>
                    {
                        try
                        {
                            return model.GetConnectionStatus();
                        }
                        finally
                        {
                            // The slot is released when the remote call finishes, not when the
                            // caller stops waiting. This is what keeps a timed-out probe blocking
                            // new ones until it really ends.
                            Volatile.Write(ref _probeOutstanding, 0);
                        }
                    },
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
                // From here the task owns the slot, so if Wait or Result throws, the finally block
                // leaves the flag to the task.
                probe = false;

                // Wait returns false after 15 seconds. This call started the probe, so the outcome
                // is reported as TimedOut, not Hung.
                if (!task.Wait(ConnectionCheckTimeout))
                {
                    // The attempt is still running on its own background
                    // thread (it cannot be cancelled from here); drop the
                    // cached model so the next call starts from a fresh one.
                    _model = null;
                    return (false, true, false, null);
                }

                // Wait returned true, so the task has finished and Result does not block.
                var connected = task.Result;
                if (!connected)
                {
                    // The status reported not-connected without throwing — still
                    // drop the cached model so the next call rebuilds rather than
                    // reusing a handle whose session was torn down.
                    _model = null;
                }

                return (connected, false, false, null);
            }
            catch (AggregateException ae)
            {
                _model = null;
                // Wait wraps a fault of GetConnectionStatus in an AggregateException; the inner
                // exception is returned so the diagnosis and messages see the real failure.
                return (false, false, false, ae.InnerException ?? ae);
            }
            catch (Exception ex)
            {
                // Any other failure, such as constructing Model or starting the task, also drops
                // the cached handle.
                _model = null;
                return (false, false, false, ex);
            }
            finally
            {
                // A probe that never got a task (the starter threw) releases
                // its slot here; one that got a task releases it when the
                // task finishes, however late the remoting call returns.
                if (probe)
                {
                    Volatile.Write(ref _probeOutstanding, 0);
                }
            }
        }

        /// <summary>
        /// The reason given while a probe is still outstanding.
        /// </summary>
        private static string PreviousProbeHungMessage =>
            $"A previous Tekla connection attempt is still hung after {ConnectionCheckTimeout.TotalSeconds:F0}s; Tekla Structures or the remoting " +
            "channel is not responding, so no new connection attempt was started (a second one would put another thread on the same channel). " +
            "Restart Tekla Structures, and check that TEKLA_MCP_TEKLA_BIN_PATH points at the bin folder of the running Tekla Structures version.";

        /// <summary>
        /// Shorthand for CheckStatus, so it runs the same probe, reports the state and logs as that
        /// method does.
        /// </summary>
        public bool IsConnected() => CheckStatus().connected;

        /// <summary>
        /// The connection state together with the diagnosis of why there is
        /// no connection.
        /// </summary>
        public (bool connected, TeklaSelfRestart.Diagnosis diagnosis) CheckStatus()
        {
            // Unlike GetConnectedModelCore, this status path never throws for a missing
            // connection. It probes under the same lock, reports the state, logs, and returns the
            // diagnosis.
            using var scope = _gate.EnterForCurrentCall();
            (bool Connected, bool TimedOut, bool Hung, Exception? Exception) probe;
            lock (_connectionSync)
            {
                probe = CheckConnection();
            }

            // Only the exception is unpacked here; the flags are read from the tuple by name
            // below.
            var (_, _, _, ex) = probe;
            // Diagnose gets the logger only when the probe did not connect; a connected probe
            // passes null.
            var diagnosis = TeklaSelfRestart.Diagnose(ex, probe.Connected ? null : _logger, !probe.Connected);
            // A diagnosis whose verdict stops calls supplies the reason outright, ahead of every
            // other cause.
            var stopMessage = !probe.Connected && diagnosis.Verdict.StopsCalls ? diagnosis.Message : null;
            // Reason precedence when not connected: the stop message, then hung, then timed out,
            // then the exception message, then the diagnosis message, and finally "not connected".
            // Example: a timed-out probe with no stop verdict reports "the connection attempt
            // timed out".
            var noConnectionReason = probe.Connected
                ? null
                : (stopMessage ?? (probe.Hung
                    ? "an earlier connection attempt is still hung"
                    : probe.TimedOut
                        ? "the connection attempt timed out"
                        : ex?.Message) ?? diagnosis.Message ?? "not connected");
            // Published for every probe, connected or not, so the connection state follows each
            // check.
            TeklaConnectionState.Report(probe.Connected, noConnectionReason);

            if (ex != null)
            {
                // A probe that threw is logged as an error and returns disconnected, skipping the
                // information log below.
                _logger.LogError(ex, "IsConnected check threw an exception on machine {Machine}.", Environment.MachineName);
                return (false, diagnosis);
            }

            // The status word follows the same precedence as the reason: hung, then timed out,
            // then connected or not.
            _logger.LogInformation(
                "obdedor_get_connection_status: {Status} (server machine: {Machine}, session: {Session}; local Tekla-like processes: {Processes})",
                probe.Hung ? "PREVIOUS ATTEMPT STILL HUNG" : probe.TimedOut ? $"TIMED OUT after {ConnectionCheckTimeout.TotalSeconds:F0}s" : probe.Connected ? "CONNECTED" : "NOT CONNECTED",
                Environment.MachineName,
                TeklaProcessDiagnostics.CurrentSessionId,
                TeklaProcessDiagnostics.DescribeLocalTeklaProcesses());
            return (probe.Connected, diagnosis);
        }

        private Model GetConnectedModel()
        {
            // Serialize the connection attempts and the Model construction/probe
            // so parallel calls never work on a half-built cache.
            lock (_connectionSync)
            {
                // GetConnectedModelLocked assumes the caller already holds _connectionSync; this
                // wrapper is the lock-taking entry for every call that needs the model.
                return GetConnectedModelLocked();
            }
        }

        /// <summary>
        /// Resolves the live Model. Callers already hold _connectionSync.
        /// </summary>
        private Model GetConnectedModelLocked()
        {
            // A refusal by the instance guard stops the call before any probe is made.
            InstanceGuard.ThrowIfRefused();
            // Throws unless the probe connected, so everything below runs with a live, cached
            // handle.
            var model = GetConnectedModelCore();
            // The model read behind the status file is a remote round-trip
            // (GetInfo), so it is repeated at most every 30 seconds.
            var readDue = DateTime.UtcNow - TeklaConnectionState.ModelReadUtc > TimeSpan.FromSeconds(30);
            // Stays null when the read is not due or failed, which later skips the sharing check.
            ModelInfo? modelRead = null;
            if (readDue)
            {
                try
                {
                    var info = modelRead = model.GetInfo();
                    TeklaConnectionState.ReportModel(info?.ModelName, info?.ModelPath);
                    InstanceGuard.NoteModel(info?.ModelName, info?.ModelPath);
                }
                catch (Exception ex) when (TeklaRuntimeDiagnostics.IsStaleRemoteObject(ex))
                {
                    // The connection GetConnectedModelCore returned is stale:
                    // refuse now instead of serving it.
                    _logger.LogDebug("The model read for the status file found a stale connection: {Message}", TeklaRuntimeDiagnostics.Unwrap(ex).Message);
                    // The refusal names the current tool from ToolCallContext, or "a call" when
                    // none is set.
                    throw InstanceGuard.StaleRefusal("the model read of " + (ToolCallContext.Current?.ToolName ?? "a call") + " failed: " + TeklaRuntimeDiagnostics.Unwrap(ex).Message);
                }
                catch (Exception ex)
                {
                    // Other read failures are only logged at debug level; the call continues with
                    // the handle already probed.
                    _logger.LogDebug(ex, "Could not read the model name for the status file.");
                }
            }

            // Runs on every served call, not only on the 30-second branch.
            InstanceGuard.NoteServed();
            if (!_drawingModelReadSet)
            {
                // Registered once: the drawing-side check reads the open model
                // through this service's cached connection.
                InstanceGuard.DrawingModelRead = ReadOpenModelForDrawingCheck;
                _drawingModelReadSet = true;
            }

            // A new Model instance appears after a timeout, exception or not-connected probe
            // cleared the cache. The watcher is told once per new instance, and _lastModel then
            // holds it.
            if (!ReferenceEquals(model, _lastModel))
            {
                _lastModel = model;
                ModelChangeWatcher.NoteConnection();
            }

            // Keep the global transformation plane bound to the live model.
            GlobalPlane.Bind(model);

            // The per-call file refresh runs on the 30-second branch only.
            if (readDue)
            {
                try
                {
                    if (modelRead != null)
                    {
                        // Uses the path from the read made in this call, so it runs only when that
                        // read succeeded.
                        ProjectScopeOperations.NoteIfSharing(model, modelRead.ModelPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not read the model name for the status file.");
                }

                // The macro directory is read at most once; after it is set, this branch is
                // skipped on later calls.
                if (TeklaConnectionState.MacroDirectory == null && TeklaAdvancedOptions.Opened)
                {
                    // Only once the advanced options are open: reading a
                    // macro setting while they are closed pops a modal Tekla
                    // error window.
                    TeklaConnectionState.MacroDirectory = MacroOperations.ReadMacroDirectoryOption(model);
                }
            }

            if (ModelChangeWatcher.Enabled)
            {
                // Idempotent; picks up a model opened after startup.
                ModelChangeEvents.Ensure(model, _logger);
            }

            // The guard's model check runs only when it is due.
            if (InstanceGuard.ModelWriteCheckDue())
            {
                // The delegate reads the model info itself, because modelRead is null whenever the
                // 30-second read was not due or failed.
                InstanceGuard.CheckBeforeModelWrite(() =>
                {
                    var currentInfo = model.GetInfo();
                    return (currentInfo?.ModelName, currentInfo?.ModelPath);
                });
            }

            // The handle returned is the cached _model that the probe just confirmed.
            return model;
        }

        /// <summary>
        /// The model name and full path the cached Model connection points at,
        /// without opening a connection: (null, null) when nothing is cached.
        /// </summary>
        private (string? ModelName, string? ModelPath) ReadOpenModelForDrawingCheck()
        {
            // Takes the same lock as the probe, so the cached handle cannot be cleared or replaced
            // mid-read. GetInfo failures propagate to the caller.
            lock (_connectionSync)
            {
                var probe = _model;
                if (probe == null)
                {
                    // With no cached handle it returns (null, null) rather than creating or
                    // probing a connection.
                    return (null, null);
                }

                var info = probe.GetInfo();
                return (info?.ModelName, info?.ModelPath);
            }
        }

        /// <summary>
        /// Turns one probe into either the live handle or an InvalidOperationException. Checks run
        /// in a fixed order: stop verdict, hung probe, probe exception, timeout, then plain not
        /// connected. The first check that applies decides the message.
        /// </summary>
        private Model GetConnectedModelCore()
        {
            var probe = CheckConnection();
            var (connected, timedOut, hung, ex) = probe;
            // Unlike CheckStatus, the diagnosis is built only when the probe did not connect, and
            // it always gets the logger.
            var diagnosis = connected ? null : TeklaSelfRestart.Diagnose(ex, _logger, true);
            // A diagnosis that stops calls refuses every tool at once.
            var refusal = diagnosis != null && diagnosis.Verdict.StopsCalls ? diagnosis.Message : null;

            // The reason is saved as the status file's noConnectionReason.
            var noConnectionReason = !connected
                ? refusal
                  ?? (hung
                    ? "an earlier connection attempt is still hung"
                    : timedOut
                        ? "the connection attempt timed out"
                        : ex?.Message ?? diagnosis?.Message
                          ?? "not connected (Tekla Structures not running with a model open in this session)")
                : null;
            // Reported before any throw, so the connection state records the reason even when the
            // call fails.
            TeklaConnectionState.Report(connected, noConnectionReason);

            if (refusal != null)
            {
                _logger.LogWarning("Not connected to Tekla Structures: {Message}", refusal);
                // The probe exception, if any, becomes the inner exception of the refusal.
                throw new InvalidOperationException(refusal, ex);
            }

            if (hung)
            {
                _logger.LogWarning(
                    "A previous connection probe is still outstanding after {Timeout}s on machine {Machine} — refusing to start another.",
                    ConnectionCheckTimeout.TotalSeconds,
                    Environment.MachineName);
                // A hung earlier probe is refused without a new attempt; the message explains why
                // no retry was made.
                throw new InvalidOperationException(PreviousProbeHungMessage);
            }

            if (ex != null)
            {
                _logger.LogError(ex, "Model connection attempt threw on machine {Machine}.", Environment.MachineName);
                // The message carries only the exception's own message; the full exception goes to
                // the log and to the inner exception.
                throw new InvalidOperationException("Tekla Open API connection attempt threw an exception: " + ex.Message + ". See the log for the full exception.", ex);
            }

            if (timedOut)
            {
                _logger.LogWarning(
                    "Model connection attempt did not complete within {Timeout}s on machine {Machine} — treating as not connected.",
                    ConnectionCheckTimeout.TotalSeconds,
                    Environment.MachineName);
                throw new InvalidOperationException(
                    $"Tekla Open API connection attempt did not complete within {ConnectionCheckTimeout.TotalSeconds:F0}s. This usually means Trimble.Remoting " +
                    "could not reach any Tekla Structures process at all (wrong TEKLA_MCP_TEKLA_BIN_PATH, or a version mismatch) rather than a normal timeout.");
            }

            if (!connected)
            {
                // The process, session and version descriptions are gathered only on this path,
                // for both the log and the thrown message.
                var localProcesses = TeklaProcessDiagnostics.DescribeLocalTeklaProcesses();
                var session = TeklaProcessDiagnostics.CurrentSessionId;
                var versionInfo = TeklaProcessDiagnostics.DescribeVersionInfo();
                _logger.LogWarning(
                    "Not connected to Tekla Structures. Server machine: {Machine}, session: {Session}. Local Tekla-like processes on this machine: {Processes}. {VersionInfo}. The Tekla Open API only connects to a Tekla Structures process on THIS SAME machine AND in the same interactive Windows session as this server (compare the session numbers above) — it cannot reach Tekla Structures on a different PC, or in a different session (e.g. this server launched via a service/scheduled task, or a different RDP session, than the one running Tekla's GUI). If machine and session both match and a Tekla Structures process is genuinely running, check the version info above for a mismatch between the installed Tekla Structures and the Tekla.Structures.Model.dll this server was built against.",
                    Environment.MachineName,
                    session,
                    localProcesses,
                    versionInfo);
                // The diagnosis's own message stands alone under "Not connected";
                // the full diagnostics are in the log.
                if (diagnosis?.Message != null)
                {
                    // When a diagnosis message exists, it replaces the long generic explanation in
                    // the thrown text.
                    throw new InvalidOperationException($"Not connected to Tekla Structures. {diagnosis.Message} (Server machine '{Environment.MachineName}', session {session}; local Tekla-like processes: {localProcesses}.)");
                }

                throw new InvalidOperationException(
                    $"Not connected to Tekla Structures. Server is running on machine '{Environment.MachineName}', session {session}; " +
                    "local Tekla-like processes on this machine: " + localProcesses + ". " + versionInfo + ". Tekla Structures 2026 must be running with a model open, on this same machine, and in the same interactive Windows session as this server (compare session numbers in the log) — the Open API has no network transport and cannot cross session boundaries. If machine/session match, check for a version mismatch.");
            }

            // A connected probe leaves _model set, and the caller's lock keeps it from being
            // cleared before this return.
            return _model!;
        }

        // Constraint: obdedor_get_* — runs a read action against the live Tekla model connection.
        public T Execute<T>(string operation, Func<Model, T> action)
        {
            // Refused editions fail here, before a connection is opened.
            EditionGateScope.ThrowIfRefused();
            // The edition check runs before timing starts. GetConnectedModel runs inside the
            // delegate handed to CallTiming, together with the action.
            return CallTiming.Execute(_gate, operation, _logger, () =>
            {
                _logger.LogDebug("{Operation} called.", operation);
                return action(GetConnectedModel());
            });
        }

        // Constraint: obdedor_get_model_info — reads model identity from the live connection.
        public ModelInfoDto GetModelInfo()
        {
            // Throws when no connection is available, as GetConnectedModel does; TryGetModelInfo
            // wraps this method for callers that need null instead.
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_get_model_info called.");

            var model = GetConnectedModel();
            var info = model.GetInfo();
            // Copies the six ModelInfo fields into the DTO in constructor order.
            var dto = new ModelInfoDto(info.ModelName, info.ModelPath, info.NorthDirection, info.CurrentPhase, info.SharedModel, info.SingleUserModel);

            _logger.LogInformation(
                "obdedor_get_model_info -> {ModelName} ({ModelPath})",
                dto.ModelName,
                dto.ModelPath);

            return dto;
        }

        /// <summary>
        /// The open model's info, or null when the read fails — the safe read
        /// that obdedor_get_connection_status uses.
        /// </summary>
        public ModelInfoDto? TryGetModelInfo()
        {
            try
            {
                // Failures of any kind, including connection refusals from GetConnectedModel, end
                // as null.
                return GetModelInfo();
            }
            catch (Exception ex)
            {
                // A stale connection is reported to the instance guard.
                if (TeklaRuntimeDiagnostics.IsStaleRemoteObject(ex))
                {
                    _logger.LogDebug("obdedor_get_connection_status: the model info read found a stale connection: {Message}", TeklaRuntimeDiagnostics.Unwrap(ex).Message);
                    InstanceGuard.OnStaleConnection("obdedor_get_connection_status read the model: " + TeklaRuntimeDiagnostics.Unwrap(ex).Message);
                    return null;
                }

                _logger.LogDebug(ex, "obdedor_get_connection_status: the model info could not be read.");
                return null;
            }
        }

        /// <summary>
        /// The Tekla operating configuration, or null when the read fails.
        /// Safe for obdedor_get_connection_status.
        /// </summary>
        public TeklaConfigurationInfo? TryReadConfiguration()
        {
            try
            {
                // The gate scope is entered inside the try, so a failure to enter it also ends as
                // null.
                using var scope = _gate.EnterForCurrentCall();
                // Reads the configuration without GetConnectedModel, so this path does not probe
                // the model connection.
                return TeklaConfiguration.Read(_logger);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "obdedor_get_connection_status: the Tekla configuration could not be read.");
                return null;
            }
        }

        // Constraint: obdedor_get_model_info(project=true) — reads project metadata from the model.
        public ProjectInfoDto GetProjectInfo()
        {
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_get_model_info(project=true) called.");

            var model = GetConnectedModel();

            // The project fields are read by ProjectInfoOperations from the connected model.
            return ProjectInfoOperations.Read(model);
        }

        // Constraint: obdedor_commit_changes — persists in-memory model edits to disk.
        public bool CommitChanges(string? message)
        {
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogInformation("obdedor_commit_changes called (message: {Message}).", message ?? "<none>");

            // The connection is resolved before the macro check, so a missing connection is
            // reported first.
            var model = GetConnectedModel();
            // Committing while a macro is running is refused.
            MacroGuard.ThrowIfMacroRunning();
            // A null or empty message uses the CommitChanges overload without a message; its
            // boolean result is returned as is.
            return string.IsNullOrEmpty(message) ? model.CommitChanges() : model.CommitChanges(message);
        }

        // Constraint: obdedor_get_selected_objects — lists parts selected in the Tekla model.
        public SelectedObjectsResultDto GetSelectedObjects(int maxResults, int offset = 0)
        {
            // Pages the current selection. It first tries identifier paging through
            // ModelObjectPaging.TryIdPage. When that declines, it enumerates the selection under
            // the cap and time budget, then pages the collected list.
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_get_selected_objects called (maxResults={MaxResults}, offset={Offset}).", maxResults, offset);

            var model = GetConnectedModel();
            // Opened for the rest of the method and disposed on return, on either path.
            using var _ = SummaryContext.Begin(model, 200);
            // Page by identifiers, so only the requested page's objects are read.
            if (ModelObjectPaging.TryIdPage(model,
                    () => new ModelObjectSelector().GetSelectedObjects(),
                    null, null, ResumableRuns.Take(), offset, ClampListResults(maxResults), out var selectedPage, out var selectedSlice, out var selectedReason))
            {
                _logger.LogInformation(
                    "obdedor_get_selected_objects -> {Count} of {Total} object(s), by identifiers.",
                    selectedPage.Count,
                    selectedSlice.Total);

                // Message rule: with no slice message, the paging reason alone; with no reason,
                // the slice message alone; otherwise both, joined by a space.
                return new SelectedObjectsResultDto(
                    selectedSlice.Total,
                    selectedPage.Count,
                    selectedSlice.Start,
                    selectedSlice.NextOffset,
                    selectedSlice.Truncated,
                    selectedSlice.Reason,
                    selectedPage,
                    selectedSlice.Message == null ? selectedReason : selectedReason == null ? selectedSlice.Message : selectedSlice.Message + " " + selectedReason);
            }

            var selected = new List<ModelObject>();
            string? scanStopped = null;
            // WithAutoFetch wraps the enumeration; the 0 it returns is ignored.
            ModelQueryOperations.WithAutoFetch(() =>
            {
                var enumerator = new ModelObjectSelector().GetSelectedObjects();
                var scanStarted = System.Diagnostics.Stopwatch.StartNew();
                // The scan stops at the candidate cap or the time budget;
                // scanStopped records which one.
                while (selected.Count < CandidateCap && scanStarted.Elapsed < ModelQueryOperations.ScanTimeBudget && enumerator.MoveNext())
                {
                    // Every selected object is kept here; no type or name filter applies to a
                    // selection.
                    selected.Add(enumerator.Current);
                }

                // A cap hit only counts when an object actually remained;
                // emptying at exactly the cap is a complete scan.
                if (selected.Count >= CandidateCap && enumerator.MoveNext())
                {
                    scanStopped = "object cap";
                }
                else if (scanStarted.Elapsed >= ModelQueryOperations.ScanTimeBudget && enumerator.MoveNext())
                {
                    // The extra MoveNext only tests whether anything remained; the object it
                    // reaches is not added.
                    scanStopped = "time budget";
                }

                return 0;
            });
            // Pages the collected selection. Its total is the number scanned, which may fall short
            // of the real selection when the scan stopped.
            var page = ModelObjectPaging.Page(selected, offset, ClampListResults(maxResults), out var slice);

            _logger.LogInformation("obdedor_get_selected_objects -> {Count} of {Total} object(s).", page.Count, selected.Count);

            // Truncated is also set when the scan stopped early, and Paging.CombineReason merges
            // the stop reason into the slice reason.
            return new SelectedObjectsResultDto(
                slice.Total,
                page.Count,
                slice.Start,
                slice.NextOffset,
                slice.Truncated || scanStopped != null,
                Paging.CombineReason(slice, scanStopped),
                page,
                slice.Message);
        }

        // Constraint: obdedor_get_objects — lists model objects of a given type and name match.
        public GetObjectsResultDto GetObjects(string? typeName, string? name, bool exactMatch, int maxResults, string? mark = null, int offset = 0)
        {
            // Lists objects by type, name and mark in up to three stages. It first tries a kept
            // earlier scan for the same query, then identifier paging for plain type listings,
            // then a full bounded scan whose result is kept for later pages.
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug(
                "obdedor_get_objects called (typeName={TypeName}, name={Name}, exactMatch={ExactMatch}, mark={Mark}, maxResults={MaxResults}).",
                typeName,
                name,
                exactMatch,
                mark,
                maxResults);

            var model = GetConnectedModel();
            Type? type = null;
            // canonicalType is null only when typeName is null; name and mark then filter across
            // classes.
            var canonicalType = typeName == null ? null : TeklaObjectTypeNames.Normalise(typeName);
            var typedComponent = canonicalType != null && ComponentListTypes.Contains(canonicalType);
            var typedEnum = canonicalType != null && EnumListTypes.ContainsKey(canonicalType);
            // type is set only for names in ObjectTypeMap; component and enum kinds leave it null
            // and use their own sets. Example: a name that normalises to CONNECTION is found in
            // ComponentListTypes, so no map lookup happens.
            if (typeName != null && !typedComponent && !typedEnum && !ObjectTypeMap.TryGetValue(canonicalType!, out type))
            {
                throw new ArgumentException(
                    "Unknown object type '" + typeName + "'. " + TeklaObjectTypeNames.Redirect(typeName) +
                    "Known types: " + string.Join(", ", ObjectTypeMap.Keys) + ", " + string.Join(", ", ComponentListTypes) + ", " + string.Join(", ", EnumListTypes.Keys) +
                    ". Also accepted: BOLT_ARRAY, BOLT_XYLIST, BOLT_CIRCLE (bolt groups of that exact kind), POLYGON_WELD, BENT_PLATE, LOFTED_PLATE, and the spellings BOLTGROUP / BOLTS, CONTOURPLATE, BEAMS, WELDS ... (any case, with or without underscores, singular or plural).");
            }

            if ((typedComponent || typedEnum) && mark != null)
            {
                // Mark filtering is refused for component and enum kinds before any query is
                // built.
                throw new ArgumentException("mark applies to parts and assemblies (their ASSEMBLY_POS / PART_POS); " + canonicalType + " has no position mark.");
            }

            // FITTING / CUTPLANE / BOOLEANPART carry no name.
            if (typedEnum && name != null)
            {
                throw new ArgumentException(canonicalType + " objects carry no name, so name cannot filter them; list them without name (they hang on parts: obdedor_get_part_cuts and obdedor_get_welds-style per-part tools read them per part).");
            }

            // One clamped page size serves every path below, and it is echoed back in each result.
            var cappedResults = ClampListResults(maxResults);
            using var __ = SummaryContext.Begin(model, 200);
            // The kept-scan key covers the type, name, match mode and mark,
            // and the model, so a resume never leaks another model's objects.
            var runKey = KeptScans.KeyFor("obdedor_get_objects", ModelKey.Of(model), new string?[] { canonicalType, name, exactMatch ? "exact" : "contains", mark });

            // Plain type listings page by identifiers, so the page path reads
            // only the page's objects.
            Func<ModelObjectEnumerator>? typeEnumerator = null;
            Func<ModelObject, bool>? typeSuperset = null;
            if (typedEnum)
            {
                // Enum kinds always take the identifier path, whatever the other arguments.
                var wantedEnum = EnumListTypes[canonicalType!];
                typeEnumerator = () => model.GetModelObjectSelector().GetAllObjectsWithType(wantedEnum);
            }
            else if (!typedComponent && mark == null && name == null && type != null)
            {
                // Identifier paging is used only when the selector fetches the class itself, or
                // for BaseWeld. Example: PART gives [Part], which contains Part, so it pages by
                // identifiers. BOLT_ARRAY gives [BoltGroup], which does not, so it falls through
                // to the full scan.
                if (type == typeof(BaseWeld) || SelectorTypes(type).Contains(type))
                {
                    var wantedType = type;
                    typeEnumerator = () => model.GetModelObjectSelector().GetAllObjectsWithType(SelectorTypes(wantedType));
                    // The superset test narrows fetched objects to the wanted class; for BaseWeld,
                    // a Weld or a PolygonWeld passes.
                    typeSuperset = wantedType.IsInstanceOfType;
                }
            }

            // A kept scan for this run key serves the page without re-reading the model;
            // typeSuperset is passed along for the plain type listings.
            if (ModelObjectPaging.TryKeptPage(model, runKey, offset, cappedResults, out var keptList, out var keptSlice, out var keptScan, out var keptMessage, typeSuperset))
            {
                // A kept scan that had stopped early still marks this page as possibly incomplete.
                string? keptImpliedStop = keptScan.StopReason == null
                    ? null
                    : "The scan stopped (" + keptScan.StopReason + ") with objects left unchecked, so the list may be incomplete: narrow it with typeName or name.";
                // When the slice carries its own message, only the kept-scan message is returned;
                // otherwise a page description comes first, followed by it.
                var keptMessageOut = keptSlice.Message == null
                    ? ObjectNameFilter.DescribePage(keptList.Count, keptSlice.Total, keptSlice.Start, cappedResults, keptSlice.NextOffset, keptImpliedStop) + " " + keptMessage
                    : keptMessage;
                _logger.LogInformation(
                    "obdedor_get_objects(type={TypeName}, name={Name}, mark={Mark}) -> {Count} of {Total} object(s) from the kept scan, offset {Offset}.",
                    typeName, name, mark, keptList.Count, keptSlice.Total, keptSlice.Start);

                return new GetObjectsResultDto(
                    keptList.Count,
                    keptSlice.Truncated || keptImpliedStop != null,
                    cappedResults,
                    keptList,
                    keptMessageOut,
                    keptSlice.Start,
                    keptSlice.NextOffset,
                    keptSlice.Total);
            }

            // Taken once and passed to both TryIdPage and KeepScan, so both paths record the same
            // stamp.
            var identifierStamp = ResumableRuns.Take();
            if (typeEnumerator != null && ModelObjectPaging.TryIdPage(model, typeEnumerator, typeSuperset, runKey, identifierStamp,
                    offset, cappedResults, out var pageList, out var pageSlice, out string? pageReason))
            {
                _logger.LogInformation(
                    "obdedor_get_objects(type={TypeName}) -> {Count} of {Total} object(s), by identifiers, truncated={More}.",
                    typeName, pageList.Count, pageSlice.Total, pageSlice.Truncated);
                return new GetObjectsResultDto(
                    pageList.Count,
                    pageSlice.Truncated,
                    cappedResults,
                    pageList,
                    pageSlice.Message ?? ObjectNameFilter.DescribePage(pageList.Count, pageSlice.Total, pageSlice.Start,
                        cappedResults, pageSlice.NextOffset, pageReason),
                    pageSlice.Start,
                    pageSlice.NextOffset,
                    pageSlice.Total);
            }

            var matches = new List<ModelObject>();
            // Null means the scan finished; otherwise it holds "object cap" or "time budget" from
            // CollectEnumerated or CollectByMark.
            string? stopReason = null;
            if (typedComponent)
            {
                // Components are fetched as BaseComponent (or through Tekla's
                // name filter when the kind has name-search branches) and
                // narrowed by their actual class.
                var wanted = canonicalType!;
                ModelQueryOperations.WithAutoFetch(() =>
                {
                    // Tekla's name filter is used only when the kind has name-search branches; the
                    // managed check tests kind and name again either way.
                    var candidates = name != null && ObjectNameFilter.NameSearchBranches(wanted).Count > 0
                        ? TeklaFilterFile.GetObjectsByFilterSafely(model.GetModelObjectSelector(), NameFilter(name, exactMatch, wanted))
                        : model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(BaseComponent) });
                    stopReason = CollectEnumerated(
                        candidates,
                        (ModelObject obj) => obj is BaseComponent && IsComponentOfKind(obj, wanted) && (name == null || ObjectNameFilter.Matches(NameOf(obj), name, exactMatch)),
                        matches);
                    return 0;
                });
            }
            else if (typedEnum)
            {
                // Fittings, Cut Planes and Boolean Parts are listed through
                // the filter enum only.
                var wanted = EnumListTypes[canonicalType!];
                ModelQueryOperations.WithAutoFetch(() =>
                {
                    // Every object the selector returns for the enum is accepted, since these
                    // kinds have no name or mark to test.
                    stopReason = CollectEnumerated(
                        model.GetModelObjectSelector().GetAllObjectsWithType(wanted),
                        _ => true,
                        matches);
                    return 0;
                });
            }
            // A mark search hands the mark to Tekla's filter when it can be
            // spelled there, and otherwise checks the marks on the managed side.
            else if (mark != null)
            {
                // There is no Tekla mark filter for a typed non-part listing such as ASSEMBLY or
                // BOLT_GROUP; PositionMarkFilter.TeklaValue may also return null for a mark it
                // cannot express.
                var markFilter = type != null && !typeof(Part).IsAssignableFrom(type) ? null : PositionMarkFilter.TeklaValue(mark, exactMatch);
                stopReason = ModelQueryOperations.WithAutoFetch(() =>
                {
                    if (markFilter != null)
                    {
                        // containsMatch forces the non-exact operator even when exactMatch is set;
                        // checkMarks says whether CollectByMark must still test the marks itself.
                        var (markValue, checkMarks, containsMatch) = markFilter.Value;
                        var numericCandidates = TeklaFilterFile.GetObjectsByFilterSafely(
                            model.GetModelObjectSelector(),
                            MarkFilter(markValue, exactMatch && !containsMatch));
                        // A null type falls back to Part here, so only parts pass the class test
                        // on this path.
                        return CollectByMark(model, numericCandidates, type ?? typeof(Part), name, mark, exactMatch, matches, checkMarks: checkMarks);
                    }

                    // Without a Tekla-side mark, the candidates are all objects of the class (Part
                    // when none is given) or the name-filtered set.
                    var candidates = name == null
                        ? model.GetModelObjectSelector().GetAllObjectsWithType(SelectorTypes(type ?? typeof(Part)))
                        : TeklaFilterFile.GetObjectsByFilterSafely(model.GetModelObjectSelector(), NameFilter(name, exactMatch, canonicalType));
                    // The managed check also applies the class.
                    return CollectByMark(model, candidates, type, name, mark, exactMatch, matches);
                });
            }
            else if (name == null)
            {
                ModelQueryOperations.WithAutoFetch(() =>
                    {
                        // Fetches through SelectorTypes and then tests the exact class, which
                        // narrows bolt-group shapes fetched as BoltGroup to the one kind.
                        var candidates = model.GetModelObjectSelector().GetAllObjectsWithType(SelectorTypes(type!));
                        stopReason = CollectEnumerated(candidates, (ModelObject obj) => type!.IsInstanceOfType(obj), matches);
                        return 0;
                    });
            }
            else
            {
                ModelQueryOperations.WithAutoFetch(() =>
                    {
                        var candidates = TeklaFilterFile.GetObjectsByFilterSafely(model.GetModelObjectSelector(), NameFilter(name, exactMatch, canonicalType));
                        stopReason = CollectEnumerated(
                            candidates,
                            (ModelObject obj) => (type == null ? !(obj is Assembly) : type.IsInstanceOfType(obj)) && ObjectNameFilter.Matches(NameOf(obj), name, exactMatch),
                            matches);
                        return 0;
                    });
            }

            // Pages the full match list, then keeps it under the run key so that later offsets can
            // be served by TryKeptPage.
            var page = ModelObjectPaging.Page(matches, offset, cappedResults, out var slice);
            ModelObjectPaging.KeepScan(runKey, identifierStamp, matches, matches.Count, stopReason, slice);
            string? impliedStop = stopReason == null
                ? null
                : "The scan stopped (" + stopReason + ") with objects left unchecked, so the list may be incomplete: narrow it with typeName or name.";
            var hint = impliedStop;
            if (typedComponent && page.Count > 0)
            {
                // Component listings that returned objects point to the component tools, placed
                // after any stop notice.
                hint = (impliedStop == null ? string.Empty : impliedStop + " ")
                       + "obdedor_list_components groups components by name and number; obdedor_get_component reads one.";
            }

            if (impliedStop != null)
            {
                _logger.LogWarning(
                    "obdedor_get_objects(type={TypeName}, name={Name}, mark={Mark}): the scan stopped ({Reason}) with more left; the list may be incomplete.",
                    typeName,
                    name,
                    mark,
                    stopReason);
            }

            _logger.LogInformation(
                "obdedor_get_objects(type={TypeName}, name={Name}, mark={Mark}) -> {Count} of {Total} object(s), truncated={More}.",
                typeName,
                name,
                mark,
                page.Count,
                slice.Total,
                slice.Truncated);

            // The slice's own message wins; otherwise the page description carries the hint.
            var message = slice.Message ?? ObjectNameFilter.DescribePage(page.Count, slice.Total, slice.Start, cappedResults, slice.NextOffset, hint);
            // For a non-exact name search, the name breakdown covers all matches, not just this
            // page, and is appended to the message.
            var breakdown = name != null && !exactMatch
                ? ObjectNameFilter.Breakdown(matches.Select(NameOf))
                : null;
            if (breakdown != null)
            {
                message += " " + ObjectNameFilter.DescribeBreakdown(breakdown, matches.Count);
            }

            // Truncated is set when the slice is cut or the scan stopped early; the breakdown is
            // null for exact or unnamed searches.
            return new GetObjectsResultDto(page.Count, slice.Truncated || impliedStop != null, cappedResults, page, message, slice.Start, slice.NextOffset, slice.Total, breakdown);
        }

        /// <summary>
        /// Walks an enumerator until the candidate cap, the scan time budget or the end, and adds
        /// accepted objects to matches. It returns the stop reason or null. fetched counts every
        /// candidate read, accepted or not. Example: exactly 5,000,000 candidates end at the cap,
        /// the check MoveNext returns false, and the result is null.
        /// </summary>
        private static string? CollectEnumerated(ModelObjectEnumerator enumerator, Func<ModelObject, bool> accept, List<ModelObject> matches)
        {
            var fetched = 0;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (fetched < CandidateCap && stopwatch.Elapsed < ModelQueryOperations.ScanTimeBudget && enumerator.MoveNext())
            {
                fetched++;
                var candidate = enumerator.Current;
                if (accept(candidate))
                {
                    matches.Add(candidate);
                }
            }

            // Emptying at exactly the cap is a complete scan, not a truncated
            // one: MoveNext is only called again to check.
            if (fetched >= CandidateCap && enumerator.MoveNext())
            {
                return "object cap";
            }

            // After the budget runs out, one more MoveNext decides the result: an enumerator
            // already at its end counts as a complete scan.
            return stopwatch.Elapsed >= ModelQueryOperations.ScanTimeBudget && enumerator.MoveNext() ? "time budget" : null;
        }

        /// <summary>
        /// Gives the types passed to GetAllObjectsWithType for a wanted class. Callers narrow the
        /// fetched objects with IsInstanceOfType wherever this list is wider than the class.
        /// </summary>
        private static Type[] SelectorTypes(Type type)
        {
            if (type == typeof(BaseWeld))
            {
                // BaseWeld is listed through its concrete weld classes.
                return [typeof(Weld), typeof(PolygonWeld)];
            }

            if (type == typeof(BoltArray) || type == typeof(BoltXYList) || type == typeof(BoltCircle))
            {
                // The defining shapes all fetch as BoltGroup, and the C# type
                // filter narrows the listing to the one kind.
                return [typeof(BoltGroup)];
            }

            // Any other class is fetched as itself, so its selector list contains the class.
            return [type];
        }

        /// <summary>
        /// The plain part-name filter expression.
        /// </summary>
        private static BinaryFilterExpression NameFilter(string name, bool exactMatch)
        {
            // ObjectNameFilter.TeklaFilterSpellings supplies the filter text and whether IS_EQUAL
            // is used; otherwise the expression uses IS_EQUAL_MATCHCASE.
            var (spelling, equals) = ObjectNameFilter.TeklaFilterSpellings(name, exactMatch);
            // Only the part Name field is tested, whatever the object type.
            return new BinaryFilterExpression(
                new PartFilterExpressions.Name(),
                equals ? StringOperatorType.IS_EQUAL : StringOperatorType.IS_EQUAL_MATCHCASE,
                new StringConstantFilterExpression(spelling));
        }

        /// <summary>
        /// The name filter as a filter expression, so Tekla filters the
        /// objects instead of the managed side walking every one: one branch
        /// per name-search branch of the type, each restricted to its
        /// database types, joined with OR.
        /// </summary>
        private static FilterExpression NameFilter(string name, bool exactMatch, string? canonicalTypeName)
        {
            var branches = ObjectNameFilter.NameSearchBranches(canonicalTypeName);
            if (branches.Count == 0)
            {
                // A type with no name-search branches falls back to the plain part-name
                // expression.
                return NameFilter(name, exactMatch);
            }

            var (spelling, equals) = ObjectNameFilter.TeklaFilterSpellings(name, exactMatch);
            var operatorType = equals ? StringOperatorType.IS_EQUAL : StringOperatorType.IS_EQUAL_MATCHCASE;
            var alternatives = new List<FilterExpression>();
            foreach (var branch in branches)
            {
                // Each branch tests the name field of its kind: assembly, component, or part for
                // anything else.
                StringFilterExpression nameExpression = branch.Kind switch
                {
                    ObjectNameFilter.NameKind.Assembly => new AssemblyFilterExpressions.Name(),
                    ObjectNameFilter.NameKind.Component => new ComponentFilterExpressions.Name(),
                    _ => new PartFilterExpressions.Name(),
                };

                var conditions = new List<FilterExpression>();
                if (branch.TypeIsAny.Count > 0)
                {
                    // TypeIsAny becomes one OR group of type equalities; names that DatabaseTypeIs
                    // cannot map come back as null and are dropped by JoinFilters.
                    conditions.Add(JoinFilters(branch.TypeIsAny.Select(t => DatabaseTypeIs(t, NumericOperatorType.IS_EQUAL)).ToList(), true));
                }

                // Each TypeIsNone entry adds its own not-equal test; unmapped names are dropped
                // here by OfType.
                conditions.AddRange(branch.TypeIsNone.Select(t => DatabaseTypeIs(t, NumericOperatorType.IS_NOT_EQUAL)).OfType<FilterExpression>());
                conditions.Add(new BinaryFilterExpression(nameExpression, operatorType, new StringConstantFilterExpression(spelling)));
                // Within a branch all conditions are joined with AND. Example: TypeIsAny [PART,
                // BENT_PLATE] and a name give (type = PART OR type = BENT_PLATE) AND the name
                // test.
                alternatives.Add(JoinFilters(conditions, false));
            }

            // Branches are joined with OR, so an object that matches any branch passes.
            return JoinFilters(alternatives, true);
        }

        /// <summary>
        /// An object-type predicate for the named database type, or null when
        /// the name is not a known database type.
        /// </summary>
        private static BinaryFilterExpression? DatabaseTypeIs(string typeName, NumericOperatorType op)
        {
            // The listed names map directly. Any other name is tried with Enum.TryParse, which
            // here is case-sensitive, and a failed parse gives null.
            var enumValue = typeName switch
            {
                "PART" => (TeklaStructuresDatabaseTypeEnum?)TeklaStructuresDatabaseTypeEnum.PART,
                "ASSEMBLY" => TeklaStructuresDatabaseTypeEnum.ASSEMBLY,
                "CONNECTION" => TeklaStructuresDatabaseTypeEnum.CONNECTION,
                "COMPONENT" => TeklaStructuresDatabaseTypeEnum.COMPONENT,
                "BENT_PLATE" => TeklaStructuresDatabaseTypeEnum.BENT_PLATE,
                _ => Enum.TryParse<TeklaStructuresDatabaseTypeEnum>(typeName, out var parsed) ? parsed : null,
            };
            return enumValue is { } actual
                ? new BinaryFilterExpression(new Tekla.Structures.Filtering.Categories.ObjectFilterExpressions.Type(), op, new NumericConstantFilterExpression(actual))
                : null;
        }

        /// <summary>
        /// Joins the items with OR (or all AND) between them; a single item
        /// needs no grouping around it.
        /// </summary>
        private static FilterExpression JoinFilters(IReadOnlyList<FilterExpression> items, bool or)
        {
            // OfType drops null entries, so a null item never reaches the collection.
            var flat = items.OfType<FilterExpression>().ToList();
            if (flat.Count == 1)
            {
                // A single expression is returned as is, with no collection around it.
                return flat[0];
            }

            var collection = new BinaryFilterExpressionCollection();
            var op = or ? BinaryFilterOperatorType.BOOLEAN_OR : BinaryFilterOperatorType.BOOLEAN_AND;
            for (var i = 0; i < flat.Count; i++)
            {
                // Every item but the last carries the operator to the next one. Example with three
                // items: A OR, B OR, then C with no operator.
                collection.Add(i == flat.Count - 1 ? new BinaryFilterExpressionItem(flat[i]) : new BinaryFilterExpressionItem(flat[i], op));
            }

            return collection;
        }

        private static BinaryFilterExpressionCollection MarkFilter(string value, bool exactMatch)
        {
            var operatorType = exactMatch ? StringOperatorType.IS_EQUAL : StringOperatorType.IS_EQUAL_MATCHCASE;
            var value_ = new BinaryFilterExpressionCollection();
            // The object matches when either PART_POS or ASSEMBLY_POS meets the comparison;
            // exactMatch picks IS_EQUAL, otherwise IS_EQUAL_MATCHCASE.
            value_.Add(new BinaryFilterExpressionItem(new BinaryFilterExpression(new Tekla.Structures.Filtering.Categories.TemplateFilterExpressions.CustomString("PART_POS"), operatorType, new StringConstantFilterExpression(value)), BinaryFilterOperatorType.BOOLEAN_OR));
            value_.Add(new BinaryFilterExpressionItem(new BinaryFilterExpression(new Tekla.Structures.Filtering.Categories.TemplateFilterExpressions.CustomString("ASSEMBLY_POS"), operatorType, new StringConstantFilterExpression(value))));
            return value_;
        }

        private static string? NameOf(ModelObject obj)
        {
            try
            {
                // Only parts, assemblies and components carry a name here; any other class gives
                // null.
                return obj is Part part ? part.Name : obj is Assembly assembly ? assembly.Name : obj is BaseComponent component ? component.Name : null;
            }
            catch (Exception)
            {
                // A failing name read counts as no name, so one bad object does not stop a scan.
                return null;
            }
        }

        /// <summary>
        /// Filters candidates in two passes. The first tests class and name while enumerating.
        /// Unless checkMarks is false, the second reads PART_POS and ASSEMBLY_POS in batches and
        /// keeps objects where either mark matches. It returns the first pass's stop reason, or
        /// "time budget" if the mark reads ran out of time.
        /// </summary>
        private static string? CollectByMark(Model model, ModelObjectEnumerator enumerator, Type? type, string? name, string mark, bool exactMatch, List<ModelObject> matches, bool checkMarks = true)
        {
            var candidates = new List<ModelObject>();
            var scanStopped = CollectEnumerated(
                enumerator,
                obj => (type == null || type.IsInstanceOfType(obj)) && (name == null || ObjectNameFilter.Matches(NameOf(obj), name, exactMatch)),
                candidates);

            // A fully filtered enumeration (a mark pushed into Tekla) already
            // is the answer.
            if (!checkMarks)
            {
                matches.AddRange(candidates);
                return scanStopped;
            }

            // Marks are read in chunks, and the time budget is checked
            // between chunks, so a slow read stays bounded.
            var markStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Example: 4500 candidates give batches starting at 0, 2000 and 4000, holding 2000,
            // 2000 and 500 objects.
            for (var offsetStart = 0; offsetStart < candidates.Count; offsetStart += MarkReadChunk)
            {
                // The mark-reading budget is timed on its own from the start of this loop; matches
                // from earlier batches stay in the list when it stops.
                if (markStopwatch.Elapsed >= ModelQueryOperations.ScanTimeBudget)
                {
                    return "time budget";
                }

                var batch = candidates.GetRange(offsetStart, Math.Min(MarkReadChunk, candidates.Count - offsetStart));
                var identifiers = batch.Select(o => o.Identifier).ToList();
                // The returned values are indexed like batch, so position i holds the mark of
                // batch[i].
                var partPositions = DesignLearnOperations.Strings(model, batch, identifiers, "PART_POS");
                var assemblyPositions = DesignLearnOperations.Strings(model, batch, identifiers, "ASSEMBLY_POS");
                for (var i = 0; i < batch.Count; i++)
                {
                    // An object matches when either its part mark or its assembly mark matches.
                    if (MarkTextMatches(partPositions[i], mark, exactMatch) || MarkTextMatches(assemblyPositions[i], mark, exactMatch))
                    {
                        matches.Add(batch[i]);
                    }
                }
            }

            return scanStopped;
        }

        /// <summary>
        /// The managed mark test per member.
        /// </summary>
        private static bool MarkTextMatches(string? value, string mark, bool exactMatch)
        {
            return TeklaWildcards.MarkMatches(value, mark, exactMatch);
        }

        /// <summary>
        /// Tekla's actual object class, checked because the listing fetches
        /// every BaseComponent.
        /// </summary>
        private static bool IsComponentOfKind(ModelObject obj, string kind)
        {
            // COMPONENT and any other kind accept every object, so the caller's BaseComponent test
            // is the only class check.
            return kind switch
            {
                "CONNECTION" => obj is Connection,
                "DETAIL" => obj is Detail,
                "SEAM" => obj is Seam,
                _ => true,
            };
        }

        // Constraint: obdedor_select_objects — selects a batch of objects in the model view so the user can see them; read-only otherwise.
        public SelectObjectsResultDto SelectObjectsInModel(IReadOnlyList<string> guids)
        {
            // Input is validated before the gate is entered and before any connection is made.
            if (guids is null || guids.Count == 0)
            {
                throw new ArgumentException("guids must contain at least one GUID or Tekla object ID.");
            }

            if (guids.Count > MaxSelectGuids)
            {
                throw new ArgumentException($"{guids.Count} identifiers exceeds the limit of {MaxSelectGuids} per call; split the request into smaller batches.");
            }

            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_select_objects called ({Count} identifier(s)).", guids.Count);

            var model = GetConnectedModel();
            var collection = new ArrayList();
            // Objects are deduplicated by numeric ID, so a GUID and an ID of the same object
            // select it once.
            var seenIds = new HashSet<int>();
            var notFound = new List<string>();

            foreach (var guid in guids)
            {
                // Identifiers that do not resolve are collected with their reason and skipped; the
                // rest are still selected.
                var modelObject = ModelEditOperations.Resolve(model, guid, out var reason);
                if (modelObject == null)
                {
                    notFound.Add("'" + guid + "': " + reason);
                    continue;
                }

                if (seenIds.Add(modelObject.Identifier.ID))
                {
                    collection.Add(modelObject);
                }
            }

            // Select is skipped when nothing resolved; ClearSelectionInModel is the path that
            // selects an empty list.
            var selected = collection.Count > 0 && new ModelObjectSelector().Select(collection);

            _logger.LogInformation(
                "obdedor_select_objects -> resolved {Resolved}/{Requested}, selected={Selected}.",
                collection.Count,
                guids.Count,
                selected);

            // Three outcomes: nothing resolved, Tekla accepted the selection (with a note on
            // skipped identifiers), or Tekla refused it.
            var message = collection.Count == 0
                ? "Nothing was selected: none of the identifiers resolved to a model object (see notFound)."
                : selected
                    ? $"Selected {collection.Count} object(s) in the model view." + (notFound.Count > 0 ? $" {notFound.Count} identifier(s) were skipped (see notFound)." : string.Empty)
                    : $"Tekla did not accept the selection of {collection.Count} object(s) (ModelObjectSelector.Select returned false).";

            // The selected count is the resolved count only when Select returned true, and
            // otherwise 0.
            return new SelectObjectsResultDto(selected, guids.Count, selected ? collection.Count : 0, notFound, message);
        }

        // Constraint: obdedor_select_objects(clear=true) — clears the model's current selection so no parts are highlighted; read-only otherwise.
        public SelectObjectsResultDto ClearSelectionInModel()
        {
            // Reads the number of selected objects around the clear; the same selector instance is
            // used before and after.
            static int? SelectedCount(ModelObjectSelector selector)
            {
                try
                {
                    return selector.GetSelectedObjects().GetSize();
                }
                catch (Exception)
                {
                    // The count is only for logging; a null count says
                    // "unknown", not "none".
                    return null;
                }
            }

            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_select_objects called (clear).");

            // Called for its connection checks and side effects; the handle itself is not needed
            // here.
            GetConnectedModel();

            var modelSelector = new ModelObjectSelector();
            var before = SelectedCount(modelSelector);
            // An empty list asks Tekla to select nothing, which replaces the current selection.
            var accepted = modelSelector.Select(new ArrayList());
            var after = SelectedCount(modelSelector);
            // Cleared only when the after-count is known to be zero; an unreadable count reports
            // not cleared even if Select returned true.
            var cleared = after == 0;

            _logger.LogInformation(
                "obdedor_select_objects clear -> {Before} selected before, {After} after, Select returned {Accepted}.",
                before,
                after,
                accepted);

            var message = cleared
                ? $"Cleared the selection in the model view ({(before is int b ? b.ToString(CultureInfo.InvariantCulture) : "an unknown number of")} object(s) were selected)."
                : $"The selection was not cleared: {(after is int a ? a.ToString(CultureInfo.InvariantCulture) : "an unknown number of")} object(s) are still selected (ModelObjectSelector.Select returned {accepted}).";

            // No identifiers are involved in a clear, so the requested and selected counts are 0
            // and notFound is empty.
            return new SelectObjectsResultDto(cleared, 0, 0, Array.Empty<string>(), message);
        }

        private static ModelObject ResolveOrRefuse(Model model, string identifier)
        {
            var resolved = ModelEditOperations.Resolve(model, identifier, out var reason);
            // Turns an unresolved identifier into an ArgumentException carrying the resolver's
            // reason; GetBoundingBoxes relies on that exception type to record it as not found.
            return resolved ?? throw new ArgumentException(reason);
        }

        // Constraint: obdedor_get_object_properties — reads property names, values, and types for one or more model identifiers.
        public ObjectPropertiesListDto GetObjectProperties(
            IReadOnlyList<string> guids,
            IReadOnlyList<string>? reportPropertyNames,
            Func<string, TeklaAttribute?>? attributeLookup = null)
        {
            // Resolves each identifier in order and reads its properties. Unresolved ones go to
            // notFound with their reason, and reading continues.
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_get_object_properties called ({Count} object(s)).", guids.Count);

            var model = GetConnectedModel();
            var results = new List<ObjectPropertiesDto>();
            var notFound = new List<string>();

            foreach (var guid in guids)
            {
                var modelObject = ModelEditOperations.Resolve(model, guid, out var reason);

                if (modelObject == null)
                {
                    notFound.Add(guid + ": " + reason);
                    continue;
                }

                // Duplicate identifiers are read again; nothing is deduplicated here, unlike
                // SelectObjectsInModel.
                results.Add(ReadProperties(modelObject, reportPropertyNames, attributeLookup));
            }

            var message = results.Count == 0
                ? "No object was read: none of the identifiers resolved to a model object (see notFound)."
                : $"Read {results.Count} object(s)." + (notFound.Count > 0 ? $" {notFound.Count} identifier(s) were skipped (see notFound)." : string.Empty);

            return new ObjectPropertiesListDto(message, results, notFound);
        }

        /// <summary>
        /// Builds one property record from the part fields (for parts only), all user-defined
        /// properties as text, and report properties from the requested or default set.
        /// </summary>
        private static ObjectPropertiesDto ReadProperties(ModelObject obj, IReadOnlyList<string>? reportPropertyNames, Func<string, TeklaAttribute?>? attributeLookup)
        {
            string? name = null;
            string? profile = null;
            string? material = null;
            string? @class = null;
            string? finish = null;

            // Name, class, profile, material and finish stay null for anything that is not a Part.
            if (obj is Part part)
            {
                name = part.Name;
                @class = part.Class;
                profile = part.Profile?.ProfileString;
                material = part.Material?.MaterialString;
                finish = part.Finish;
            }

            var hashtable = new Hashtable();
            obj.GetAllUserProperties(ref hashtable);

            // Every user property value becomes a string, with a null value becoming an empty
            // string.
            var userProperties = hashtable.Cast<DictionaryEntry>()
                .ToDictionary(
                    entry => entry.Key.ToString()!,
                    entry => entry.Value?.ToString() ?? string.Empty);

            // Every property name the caller asked for is read, and unknown
            // ones are reported under unreadProperties rather than silently
            // dropped. Without a request the default set stands.
            var requestedExplicitly = reportPropertyNames is { Count: > 0 };
            var reportSet = requestedExplicitly
                ? (IReadOnlyList<string>)reportPropertyNames!
                : DefaultReportProperties;
            // The object kind feeds both the empty-text rule during the read and the explanations
            // for unread names.
            var objectKind = ReportPropertyReasons.ObjectTypeOf(
                obj.GetType().Name,
                obj is Part,
                obj is Assembly,
                obj is BoltGroup,
                obj is BaseWeld,
                obj is BaseComponent);
            // The names go in both as the list and as an ArrayList copy built from it.
            var values = ModelQueryOperations.ReadReportProperties(
                obj,
                reportSet,
                new ArrayList(reportSet.ToArray()),
                out var unreadNames,
                // Missing values are tolerated; a name whose attribute treats
                // empty text as a value reads as empty.
                true,
                n => ReportPropertyReasons.EmptyTextIsValue(SafeLookup(attributeLookup, n), objectKind));
            List<UnreadPropertyDto>? unread = null;
            // Unread names are reported only when the caller asked for properties explicitly;
            // otherwise Unread stays null.
            if (requestedExplicitly && unreadNames.Count > 0)
            {
                unread = unreadNames.Select(n => new UnreadPropertyDto(n, ReportPropertyReasons.Explain(n, objectKind, SafeLookup(attributeLookup, n)))).ToList();
            }

            return new ObjectPropertiesDto(
                obj.Identifier.GUID.ToString(),
                obj.Identifier.ID,
                obj.GetType().Name,
                name,
                @class,
                profile,
                material,
                finish,
                userProperties,
                values) { Unread = unread };
        }

        private static TeklaAttribute? SafeLookup(Func<string, TeklaAttribute?>? lookup, string name)
        {
            try
            {
                // A null lookup gives null without calling anything.
                return lookup?.Invoke(name);
            }
            catch (Exception)
            {
                // A failing lookup falls back to the structural hints.
                return null;
            }
        }

        private static T WithGlobalTransformationPlane<T>(Model model, Func<T> action)
        {
            // Runs the action through GlobalPlane.Run with the live model and returns its result.
            return GlobalPlane.Run(model, action);
        }

        private static Solid GetSolidOrThrow(Part part, string guid)
        {
            // A null solid is turned into an ArgumentException, which GetBoundingBoxes records as
            // not found for that part.
            return part.GetSolid() ?? throw new ArgumentException("Part " + guid + " has no solid geometry (GetSolid returned null), so its bounding box cannot be read. This usually means a degenerate or not-yet-generated part.");
        }

        private static PointDto ToPointDto(Tekla.Structures.Geometry3d.Point point)
        {
            return new PointDto(point.X, point.Y, point.Z);
        }

        // Constraint: obdedor_get_part_geometry(kind="box") — one part: its axis-aligned bounding box from Solid.MinimumPoint / MaximumPoint; a list of part identifiers returns their combined box (union of the corners) with each part's own box alongside.
        public PartBoundingBoxDto GetBoundingBox(string guid)
        {
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_get_part_geometry box called (guid={Guid}).", guid);

            var model = GetConnectedModel();

            return WithGlobalTransformationPlane(model, () =>
            {
                // With a single identifier, any failure is thrown to the caller, including a
                // non-part or a part without a solid; the resolved part is discarded.
                return MeasureBox(model, guid, out _);
            });
        }

        /// <summary>
        /// Measures each part in turn inside one global-plane run. An ArgumentException becomes a
        /// notFound entry, the remaining parts are still measured, and any other exception ends the
        /// call.
        /// </summary>
        public PartBoundingBoxDto GetBoundingBoxes(IReadOnlyList<string> guids)
        {
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_get_part_geometry box called ({Count} guid(s)).", guids.Count);

            var model = GetConnectedModel();

            return WithGlobalTransformationPlane(model, () =>
            {
                var entries = new List<PartBoundingBoxEntryDto>();
                var notFound = new List<string>();
                // The combined corners start at the opposite extremes, so the first measured box
                // replaces them. Example: boxes (0,0,0)-(100,50,10) and (-20,10,5)-(80,60,30)
                // combine to (-20,0,0)-(100,60,30).
                var combinedMin = new Tekla.Structures.Geometry3d.Point(double.MaxValue, double.MaxValue, double.MaxValue);
                var combinedMax = new Tekla.Structures.Geometry3d.Point(double.MinValue, double.MinValue, double.MinValue);

                foreach (var guid in guids)
                {
                    try
                    {
                        var box = MeasureBox(model, guid, out var part);
                        entries.Add(new PartBoundingBoxEntryDto(part.Identifier.GUID.ToString(), part.Identifier.ID, box.MinPoint, box.MaxPoint, box.OrientedBox, box.Hint));
                        combinedMin.X = Math.Min(combinedMin.X, box.MinPoint.X);
                        combinedMin.Y = Math.Min(combinedMin.Y, box.MinPoint.Y);
                        combinedMin.Z = Math.Min(combinedMin.Z, box.MinPoint.Z);
                        combinedMax.X = Math.Max(combinedMax.X, box.MaxPoint.X);
                        combinedMax.Y = Math.Max(combinedMax.Y, box.MaxPoint.Y);
                        combinedMax.Z = Math.Max(combinedMax.Z, box.MaxPoint.Z);
                    }
                    catch (ArgumentException ex)
                    {
                        // "<guid>: <reason>" like every not-found here.
                        notFound.Add(guid + ": " + ex.Message);
                    }
                }

                // With nothing measured, the combined corners would still be the starting
                // extremes, so the call fails and lists every reason instead.
                if (entries.Count == 0)
                {
                    throw new ArgumentException("No box was measured: " + string.Join(" ", notFound));
                }

                // The combined box has no oriented box. NotFound is null when every identifier was
                // measured.
                return new PartBoundingBoxDto(new PointDto(combinedMin.X, combinedMin.Y, combinedMin.Z), new PointDto(combinedMax.X, combinedMax.Y, combinedMax.Z), null, "minPoint/maxPoint enclose all the parts in parts[]; each part's own box is in parts[].")
                {
                    Parts = entries,
                    NotFound = notFound.Count == 0 ? null : notFound
                };
            });
        }

        /// <summary>
        /// One part's bounding box (min/max corners) with its oriented box
        /// where it can be measured.
        /// </summary>
        private PartBoundingBoxDto MeasureBox(Model model, string guid, out Part part)
        {
            // Refuses unresolved identifiers and non-parts with an ArgumentException, which
            // GetBoundingBoxes collects as not found.
            part = ResolveOrRefuse(model, guid) as Part ?? throw new ArgumentException("Object " + guid + " is not a part; only a part has a solid to measure.");
            var solid = GetSolidOrThrow(part, guid);
            var minPoint = solid.MinimumPoint;
            var maxPoint = solid.MaximumPoint;

            OrientedBoxDto? orientedBox = null;
            string? hint = null;
            try
            {
                // The oriented box and its hint are optional; any failure is logged at debug level
                // and the box is returned without them.
                var frame = SolidProbe.OrientedBox(model, part, Solid.SolidCreationTypeEnum.FITTED);
                if (frame is OrientedBoxResult found)
                {
                    orientedBox = PartGeometryOperations.ToDto(found);
                    // The hint compares the fitted box's volume with the axis-aligned box's.
                    // Example: corners 100, 200 and 300 apart give 6,000,000 for the axis-aligned
                    // volume.
                    hint = BoxHints.RotationHint(found.AxisX, found.AxisY, found.AxisZ, found.Volume, (maxPoint.X - minPoint.X) * (maxPoint.Y - minPoint.Y) * (maxPoint.Z - minPoint.Z));
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "obdedor_get_part_geometry box: the oriented box of {Guid} could not be measured.", guid);
            }

            return new PartBoundingBoxDto(ToPointDto(minPoint), ToPointDto(maxPoint), orientedBox, hint);
        }

        // Constraint: obdedor_display_prompt — shows a message in the Tekla Structures status bar.
        public bool DisplayPrompt(string message)
        {
            using var scope = _gate.EnterForCurrentCall();

            _logger.LogDebug("obdedor_display_prompt called (message={Message}).", message);

            // Called for its connection checks only; the prompt itself goes through
            // Operation.DisplayPrompt.
            GetConnectedModel();

            return Operation.DisplayPrompt(message);
        }

        private static List<ObjectSummaryDto> EnumerateSummaries(ModelObjectEnumerator enumerator, int maxResults)
        {
            // Reads summaries in enumerator order until the clamped page size or the end. There is
            // no cap or time budget here, so the read is bounded only by maxResults after
            // clamping.
            maxResults = ClampListResults(maxResults);

            var results = new List<ObjectSummaryDto>();
            while (results.Count < maxResults && enumerator.MoveNext())
            {
                results.Add(ObjectSummaries.From(enumerator.Current));
            }

            return results;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using DrawingHandlerType = Tekla.Structures.Drawing.DrawingHandler;

namespace TeklaMcpServer.Services;

/// <summary>
/// The Tekla Structures *Drawing & Reports* connection.
///
/// Probes <c>DrawingHandler.GetConnectionStatus()</c> on a dedicated long-running thread with a
/// bounded wait, so a hung probe never holds the MCP request thread for longer than
/// <see cref="ConnectionCheckTimeout"/>. Only one probe may be outstanding at a time; while one
/// is, further connection attempts are refused instead of queued behind it.
///
/// Every drawing operation calls <see cref="GetConnectedHandler"/> itself, on every invocation,
/// so a dropped session is re-established transparently on the next call: a handler that
/// answers "not connected", times out or throws is discarded and the next call constructs a
/// fresh one.
/// </summary>
public sealed class TeklaDrawingService
{
    // How long a caller waits for one connection probe before treating the attempt as not
    // connected. The probe itself keeps running in the background.
    private static readonly TimeSpan ConnectionCheckTimeout = TimeSpan.FromSeconds(15);
    private readonly ILogger<TeklaDrawingService> _logger;

    /// <summary>
    /// The gate every drawing call into Tekla passes through.
    /// </summary>
    private readonly TeklaGate _gate;

    // Serializes connection checks on this instance.
    private readonly object _connectionSync;
    private DrawingHandlerType? _handler;
    /// <summary>
    /// 1 while a connection probe is running, 0 otherwise; only changed through Interlocked and
    /// Volatile.
    /// </summary>
    private int _probeOutstanding;

    public TeklaDrawingService(ILogger<TeklaDrawingService> logger, TeklaGate gate)
    {
        _logger = logger;
        _gate = gate;
        _connectionSync = new object();
    }

    /// <summary>
    /// Whether a Tekla Structures drawing session is reachable, with whether the probe timed
    /// out, whether an earlier probe was still outstanding, and the exception a failed attempt
    /// threw. A bounded probe, not the error surface: <see cref="GetConnectedHandlerCore"/>
    /// turns the outcome into a tool-level error.
    /// </summary>
    private (bool Connected, bool TimedOut, bool WasAlreadyInFlight, Exception? Error) CheckConnection()
    {
        // One probe, one outstanding connection request: while a probe is still outstanding a
        // new check is refused instead of waiting behind it.
        if (Interlocked.CompareExchange(ref _probeOutstanding, 1, 0) != 0)
        {
            // The flag stays set, so the caller learns the refusal came from an earlier probe
            // rather than from this one.
            return (false, false, WasAlreadyInFlight: true, null);
        }

        // Records whether the probe task was created, so the outer finally clears the flag only
        // when no probe exists to clear it.
        var started = false;
        try
        {
            // Reuses the handler kept from the last successful probe; it is null after any failed,
            // timed-out or refused outcome.
            var handler = _handler ??= new DrawingHandlerType();
            var probe = Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        return handler.GetConnectionStatus();
                    }
                    finally
                    {
                        // The probe clears the flag itself when it finishes, even after the caller
                        // has stopped waiting, so a hung probe keeps further checks refused until
                        // it returns or throws.
                        Volatile.Write(ref _probeOutstanding, 0);
                    }
                },
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            // From here on only the probe's own finally clears the flag; clearing it here as well
            // would let a second probe start while a timed-out one is still running.
            started = true;
            if (!probe.Wait(ConnectionCheckTimeout))
            {
                // The timed-out probe still holds the old handler; dropping it here means the next
                // probe that is allowed to start uses a fresh one.
                _handler = null;
                return (false, TimedOut: true, WasAlreadyInFlight: false, null);
            }

            // Wait returned true, so Result is available without blocking.
            var connected = probe.Result;
            // A handler that answers "not connected" is dropped, so the next call constructs a
            // fresh one instead of asking the same handler again.
            if (!connected)
            {
                _handler = null;
            }

            return (connected, false, false, null);
        }
        catch (AggregateException aggregate)
        {
            // A connection attempt that throws means the handler object is unusable — discard it, too.
            _handler = null;
            // Task.Wait wraps the probe's exception; the inner one is reported so the message
            // names the real failure.
            return (false, false, false, aggregate.InnerException ?? aggregate);
        }
        catch (Exception exception)
        {
            // Covers a throwing DrawingHandler constructor or a failure in task creation, before
            // any probe ran.
            _handler = null;
            return (false, false, false, exception);
        }
        finally
        {
            if (!started)
            {
                Volatile.Write(ref _probeOutstanding, 0);
            }
        }
    }

    private static string PreviousProbeHungMessage =>
        "A previous Tekla drawing connection attempt is still hung after " +
        $"{ConnectionCheckTimeout.TotalSeconds}s; Tekla Structures or the remoting " +
        "channel is not responding, so no new connection attempt was started (a second one " +
        "would put another thread on the same channel). Restart Tekla Structures, and check " +
        "that TEKLA_MCP_TEKLA_BIN_PATH points at the bin folder of the running Tekla " +
        "Structures version.";

    /// <summary>
    /// Returns the drawing handler once the connection is confirmed; throws otherwise.
    /// Every call runs under this service's connection lock.
    /// </summary>
    private DrawingHandlerType GetConnectedHandler()
    {
        // Callers enter one at a time, so two requests never both construct a handler or race on
        // _handler.
        lock (_connectionSync)
        {
            return GetConnectedHandlerLocked();
        }
    }

    private DrawingHandlerType GetConnectedHandlerLocked()
    {
        // Refusal is checked before any connection probe, so a refused instance never touches
        // Tekla.
        InstanceGuard.ThrowIfRefused();

        var connection = GetConnectedHandlerCore();
        // Noted only after a confirmed connection, because GetConnectedHandlerCore throws on every
        // other outcome.
        InstanceGuard.NoteServed();

        // Periodic re-check before drawing writes, once it is due.
        if (InstanceGuard.DrawingWriteCheckDue())
        {
            InstanceGuard.CheckBeforeDrawingWrite();
        }

        return connection;
    }

    private DrawingHandlerType GetConnectedHandlerCore()
    {
        var (connected, timedOut, wasAlreadyInFlight, error) = CheckConnection();

        // A probe that did not connect is diagnosed; a verdict that stops calls is reported and
        // thrown as it stands. Every outcome is reported to the shared connection state.
        var diagnosis = connected ? null : TeklaSelfRestart.Diagnose(error, _logger, true);
        // Only a diagnosis whose verdict stops calls short-circuits; other diagnoses are used only
        // as extra detail further down.
        var diagnosisMessage = diagnosis is { Verdict.StopsCalls: true } ? diagnosis.Message : null;
        // The shared state is updated before any throw, so every outcome, including the ones that
        // fail the call, is recorded.
        TeklaConnectionState.Report(connected, connected
            ? null
            : diagnosisMessage ?? (timedOut
                ? "the drawing connection attempt timed out"
                : wasAlreadyInFlight
                    ? "an earlier drawing connection attempt is still hung"
                    : error is null
                        ? diagnosis?.Message ?? "not connected (Tekla Structures not running with a model open in this session)"
                        : error.Message));
        // A call-stopping verdict wins over the timeout, in-flight and error branches below, and
        // is thrown as it stands.
        if (diagnosisMessage is not null)
        {
            _logger.LogWarning("Not connected to Tekla Structures Drawing & Reports: {Message}", diagnosisMessage);
            throw new InvalidOperationException(diagnosisMessage, error);
        }
        // Checked before error and timedOut; a refused check carries neither.
        if (wasAlreadyInFlight)
        {
            _logger.LogWarning(
                "A previous drawing connection probe is still outstanding after {Timeout}s on machine {Machine} — refusing to start another.",
                ConnectionCheckTimeout.TotalSeconds,
                Environment.MachineName);
            throw new InvalidOperationException(PreviousProbeHungMessage);
        }

        if (error is not null)
        {
            _logger.LogError(error, "Drawing handler connection attempt threw on machine {Machine}.", Environment.MachineName);
            throw new InvalidOperationException(
                $"Tekla Open API connection attempt threw an exception: {error.Message}. See the log for the full exception.",
                error);
        }

        if (timedOut)
        {
            _logger.LogWarning(
                "Drawing handler connection attempt did not complete within {Timeout}s on machine {Machine} — treating as not connected.",
                ConnectionCheckTimeout.TotalSeconds,
                Environment.MachineName);
            throw new InvalidOperationException(
                $"Tekla Open API connection attempt did not complete within {ConnectionCheckTimeout.TotalSeconds}s.");
        }

        // Reached only when the probe completed and answered false, with no exception.
        if (!connected)
        {
            var processes = TeklaProcessDiagnostics.DescribeLocalTeklaProcesses();
            var serverSession = TeklaProcessDiagnostics.CurrentSessionId;
            var versionInfo = TeklaProcessDiagnostics.DescribeVersionInfo();
            _logger.LogWarning(
                "Not connected to Tekla Structures Drawing & Reports. Server machine: {Machine}, session: {Session}. Local Tekla-like processes: {Processes}. {VersionInfo}.",
                Environment.MachineName,
                serverSession,
                processes,
                versionInfo);

            // A diagnosed state reaches the caller verbatim, with the machine, session and
            // process details appended.
            var diagnosedMessage = diagnosis?.Message;
            // The diagnosis is preferred over the generic hint because it names the actual cause.
            if (diagnosedMessage is not null)
            {
                throw new InvalidOperationException(
                    $"Not connected to Tekla Structures Drawing & Reports. {diagnosedMessage} " +
                    $"(Server machine '{Environment.MachineName}', session {serverSession}; " +
                    $"local Tekla-like processes: {processes}.)");
            }

            throw new InvalidOperationException(
                $"Not connected to Tekla Structures Drawing & Reports. Server is running on machine '{Environment.MachineName}', session {serverSession}; " +
                $"local Tekla-like processes on this machine: {processes}. {versionInfo}. " +
                "Tekla Structures 2026 must be running with a model open, on this same machine, and in the same interactive Windows session as this server (compare session numbers in the log).");
        }

        // Reaching here means connected was true, so CheckConnection kept the handler in _handler
        // and did not clear it.
        return _handler!;
    }

    /// <summary>
    /// Runs one drawing operation through the gate with call timing. Refuses up front when the
    /// edition does not allow it, clears the per-call write flags
    /// (<see cref="DrawingWrites.BeginCall"/>) before the operation, and afterwards closes again
    /// a drawing the call had opened and saved, logging its id.
    /// </summary>
    public T Execute<T>(string operation, Func<DrawingHandlerType, T> action)
    {
        // The edition check runs before the gate and the timing, so a refused call never waits or
        // connects.
        EditionGateScope.ThrowIfRefused();
        return CallTiming.Execute(_gate, operation, _logger, () =>
        {
            _logger.LogDebug("{Operation} called.", operation);
            var connection = GetConnectedHandler();
            // Cleared after connecting and right before the action, so RestoreEditor sees only
            // writes made by this call.
            DrawingWrites.BeginCall();
            var result = action(connection);

            // Runs only when the action returns normally; an exception from the action skips it.
            var restoredId = DrawingWrites.RestoreEditor(connection);
            if (restoredId is { } id)
            {
                _logger.LogInformation(
                    "{Operation}: closed drawing {Id} again, which the call had opened and saved.",
                    operation,
                    id);
            }

            return result;
        });
    }

    /// <summary>
    /// The drawing currently open in Tekla Structures, or null when none is open.
    /// <c>Handle</c> is the compact external form of the drawing's id against
    /// <paramref name="modelPath"/> (null when the model path is not known).
    /// </summary>
    public DrawingDto? GetActiveDrawing(string? modelPath)
    {
        // Runs through the gate without the edition check, CallTiming or DrawingWrites
        // bookkeeping.
        using (_gate.EnterForCurrentCall())
        {
            _logger.LogDebug("obdedor_active_drawing action=get called.");
            var active = GetConnectedHandler().GetActiveDrawing();
            var dto = active is null ? null : ToDto(active, modelPath);
            _logger.LogInformation("obdedor_active_drawing action=get -> {Result}.", dto is null ? "none" : dto.Name);
            return dto;
        }
    }

    private static DrawingDto ToDto(Tekla.Structures.Drawing.Drawing drawing, string? modelPath)
    {
        return new DrawingDto(HandleOf(drawing, modelPath), drawing.Name, drawing.Mark, drawing.DrawingTypeStr, drawing.UpToDateStatus.ToString(), drawing.IsIssued, drawing.IsFrozen, drawing.Title1, drawing.Title2, drawing.Title3);
    }

    /// <summary>
    /// The external handle of <paramref name="drawing"/> against the model at the given path,
    /// or null when the path is unknown or the id is 0. Every failure here is best-effort to
    /// null: a handle that can't be computed must not fail a call that otherwise succeeded.
    /// </summary>
    private static string? HandleOf(Tekla.Structures.Drawing.Drawing drawing, string? modelPath)
    {
        // Without a model path there is no model key to put in the handle.
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return null;
        }

        try
        {
            var id = DrawingIndex.GetId(drawing);
            // An id of 0 gives no handle; for example a drawing with id 0 yields a null Handle
            // even when modelPath is set.
            return id == 0 ? null : DrawingHandles.Format(DrawingHandles.ComputeModelKey(modelPath), id);
        }
        catch
        {
            return null;
        }
    }

}

/// <summary>
/// One connection configuration: its enum member name, its name, the <c>NumbersSteel</c>
/// value (null when not known) and how the value was obtained (<paramref name="Source"/>,
/// <c>api</c> by default).
/// </summary>
public sealed record TeklaConfigurationInfo(
    string EnumName,
    string Name,
    bool? NumbersSteel,
    string Source = "api")
{
    /// <summary>
    /// Optional program version stamp for this configuration.
    /// </summary>
    public string? ProgramVersion { get; init; }
}

/// <summary>
/// One configuration entry of the configurations result: name, source, version, the
/// <c>NumbersSteel</c> value (null when not known), the lack tokens and a note.
/// </summary>
public sealed record TeklaConfigurationDto(
    string Name,
    string Source,
    string Version,
    bool? NumbersSteel,
    IReadOnlyList<string> Lacks,
    string Note);

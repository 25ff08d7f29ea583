using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Logging;
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services;

/// <summary>
/// Registers <see cref="Events"/> with the open model (once per connection), so a change someone
/// makes in Tekla by hand or a command not made by this server drops the cached structure
/// graph, member role, grid, no-site and component catalog records the same way a commit by the
/// server does. When Tekla refuses the events, every cache keeps its own expiry time.
/// </summary>
internal static class ModelChangeEvents
{
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(60);
    private static readonly object Sync = new();

    private static Events? _events;
    private static Model? _for;
    private static string? _modelKey;
    private static DateTime _failedAtUtc;
    private static ILogger? _logger;

    /// <summary>
    /// Registers the events for this model if they are not (not already, or not for another connection
    /// after a new model opened). A registration that failed is not retried right away for the same
    /// model; otherwise every stats/audit call after a Tekla startup without the events would retry it
    /// on its own time, for nothing. Retried when the model changes or once the retry time has gone by;
    /// concurrent callers wait for the first attempt instead of starting a second one.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Ensure(Model? model, ILogger logger)
    {
        var connection = TeklaConnectionState.Current;
        // Path and name together identify the model, so reopening another model on the same
        // connection counts as a change even when the Model object is reused.
        var modelKey = (connection.ModelPath ?? string.Empty) + "|" + (connection.ModelName ?? string.Empty);
        lock (Sync)
        {
            // The registration is reused only when both the Model instance and its path|name key
            // match; the key is compared without regard to case.
            if (_events is not null && ReferenceEquals(_for, model) && string.Equals(_modelKey, modelKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var now = DateTime.UtcNow;
            // After a failed attempt the same Model instance waits 60 s before trying again; a
            // different Model instance retries at once.
            if (_events is null && _failedAtUtc != default && now - _failedAtUtc < RetryAfter && ReferenceEquals(_for, model))
            {
                return;
            }

            var why = _events is not null
                ? ReferenceEquals(_for, model) ? "another model is open" : "new connection"
                : _failedAtUtc == default ? "first connection" : "retry";
            // The old registration is released with only a 2 s cap while Sync is held, so
            // concurrent Ensure callers wait at most that long for it.
            if (_events is not null)
            {
                ReleaseLocked(TimeSpan.FromSeconds(2)); // a reconnect to another model: drop the old registration
            }
            _logger = logger;
            _for = model;
            _modelKey = modelKey;
            Events? events = null;
            var started = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                events = new Events();
                // The handlers are attached before Register, so no event delivered right after
                // registration is missed.
                events.ModelObjectChanged += changes => OnObjects(changes);
                events.ModelChanged += () => OnModelChanged("ModelChanged");
                events.UndoClicked += () => OnModelChanged("UndoClicked");
                events.ModelLoad += () => OnModelSwitch("ModelLoad");
                events.ModelUnloading += () => OnModelSwitch("ModelUnloading");
                events.Register();
                // _events is set only after Register succeeds; a throw leaves it null, which both
                // the early return and the retry test rely on.
                _events = events;
                _failedAtUtc = default;
                // Hands the watcher a way to release this registration, so it can drop the events
                // on a disconnect.
                ModelChangeWatcher.OnRegistered(Release);
                logger.LogInformation("Watching Tekla's model change events ({Why}, registered in {Ms} ms): a change committed in Tekla by hand or by another program now drops the structure graph, role, grid, no-site and component catalog caches (calls.watchModelChanges, {Variable}).", why, started.ElapsedMilliseconds, "TEKLA_MCP_WATCH_MODEL_CHANGES");
            }
            catch (Exception ex)
            {
                _events = null;
                _failedAtUtc = now;
                ModelChangeWatcher.OnRegistrationLost();
                if (events is not null)
                {
                    // The half-built Events object is kept from finalizing, which keeps its
                    // finalizer from acting on a registration that never took.
                    try { GC.SuppressFinalize(events); }
                    catch { /* best effort */ }
                }
                logger.LogWarning(ex, "Could not register Tekla's model change events ({Why}); the caches keep their own expiry times. Retried in {Seconds} s.", why, RetryAfter.TotalSeconds);
            }
        }
    }

    /// <summary>
    /// Unregisters the events and forgets them, so the next registration runs through
    /// <see cref="Ensure"/> again. <see cref="Events.UnRegister"/> is a cross-process call that can
    /// block against a closed process, so it runs off-thread with a time cap. Gives up without
    /// releasing when the lock is not had within <paramref name="timeout"/>.
    /// </summary>
    private static void Release(TimeSpan timeout)
    {
        // Release bounds its own wait for Sync by the timeout, so a caller on a disconnect is
        // never held behind a slow Ensure for longer than that.
        if (!System.Threading.Monitor.TryEnter(Sync, timeout))
        {
            // held by an Ensure in progress (the disconnect proceeds either way)
            return;
        }
        try
        {
            ReleaseLocked(timeout);
            // Clearing the model and key means the next Ensure takes the "first connection" or
            // "retry" path and registers afresh.
            _for = null;
            _modelKey = null;
        }
        finally
        {
            System.Threading.Monitor.Exit(Sync);
        }
    }

    /// <summary>Releases the registration, with <see cref="Sync"/> already held.</summary>
    private static void ReleaseLocked(TimeSpan timeout)
    {
        var events = _events;
        // _events is cleared and the watcher told before unregistering, so the registration is
        // forgotten even if UnRegister hangs or throws.
        _events = null;
        ModelChangeWatcher.OnRegistrationLost();
        if (events is null)
        {
            return;
        }

        var logger = _logger;
        try
        {
            // UnRegister runs on a pool thread so that Wait can give up after the timeout; a hung
            // call is left running and is not awaited.
            var unregistering = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    events.UnRegister();
                    return (Exception?)null;
                }
                catch (Exception ex)
                {
                    return ex;
                }
            });
            // On a timeout the result is never read, and the lock is given back so callers carry
            // on.
            if (!unregistering.Wait(timeout))
            {
                QuietLog.Try(() => logger?.LogWarning("Unregistering Tekla's model change events did not finish in {Seconds} s; carrying on.", timeout.TotalSeconds));
            }
            else if (unregistering.Result is { } ex)
            {
                LogUnregisterFailure(logger, ex);
            }
        }
        catch (Exception ex)
        {
            LogUnregisterFailure(logger, ex);
        }
        finally
        {
            try { GC.SuppressFinalize(events); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// A failed unregister against a Tekla Structures that has closed is background noise, logged at
    /// debug level; any other failure is a warning.
    /// </summary>
    private static void LogUnregisterFailure(ILogger? logger, Exception error)
    {
        var why = TeklaRuntimeDiagnostics.Unwrap(error).Message;
        if (TeklaRuntimeDiagnostics.IsStaleRemoteObject(error))
        {
            QuietLog.Try(() => logger?.LogDebug("Unregistering Tekla's model change events failed: the Tekla Structures they were registered with has closed ({Message}).", why));
        }
        else
        {
            QuietLog.Try(() => logger?.LogWarning("Unregistering Tekla's model change events failed: {Message}", why));
        }
    }

    private static void OnObjects(IEnumerable<ChangeData>? changes)
    {
        try
        {
            var objects = new List<(string Type, string Change)>();
            var tapping = ModelChangeTap.Active;
            var items = tapping ? new List<ModelChangeTap.Item>() : null;
            if (changes is not null)
            {
                // More than a few thousand changes in one commit are not listed one by one.
                foreach (var change in changes)
                {
                    // Items for a script tool's watch are capped at ModelChangeTap.MaxItems,
                    // independent of the 5000 cap on the logged list below.
                    if (items is not null && items.Count < ModelChangeTap.MaxItems)
                    {
                        items.Add(new ModelChangeTap.Item(change?.Object?.GetType().Name ?? string.Empty, change?.Type.ToString() ?? string.Empty, TapGuid(change?.Object)));
                    }
                    // Past 5000 the list is set to null rather than cut short, which the watcher's
                    // RecordObjects and Summarize receive as a whole commit too large to list.
                    if (objects.Count >= 5000)
                    {
                        objects = null;
                        break;
                    }
                    objects.Add((change?.Object?.GetType().Name ?? string.Empty, change?.Type.ToString() ?? string.Empty));
                }
            }
            // Handed to a script tool's watch first.
            if (items is not null)
            {
                // Offered before the cache log, so the tap sees the commit even if recording or
                // logging throws.
                ModelChangeTap.Offer(items);
            }
            Log(ModelChangeWatcher.RecordObjects(objects), "ModelObjectChanged " + ModelChangeWatcher.Summarize(objects), important: true);
        }
        catch (Exception ex)
        {
            // Every handler catches everything, so no exception is raised back into Tekla's event
            // delivery.
            QuietLog.Try(() => _logger?.LogDebug(ex, "A model change event could not be read."));
        }
    }

    /// <summary>
    /// A change's object identifier as text, or empty (also when the identifier cannot be read).
    /// </summary>
    private static string TapGuid(ModelObject? obj)
    {
        try
        {
            // An empty GUID becomes empty text, the same as an identifier that could not be read;
            // ScriptEventCheck skips such items.
            var guid = obj?.Identifier?.GUID ?? Guid.Empty;
            return guid == Guid.Empty ? string.Empty : guid.ToString();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static void OnModelChanged(string what)
    {
        try
        {
            Log(ModelChangeWatcher.RecordModelChanged(what), what, important: false);
        }
        catch (Exception ex)
        {
            QuietLog.Try(() => _logger?.LogDebug(ex, "A model change event could not be read."));
        }
    }

    /// <summary>
    /// A loaded or unloading model is not a change made by another program: it is this connection's own
    /// state changing, so it is recorded as a switch and the model read is forgotten, so every cache read
    /// from the model is dropped. The events themselves stay registered.
    /// </summary>
    private static void OnModelSwitch(string what)
    {
        try
        {
            ModelChangeWatcher.RecordModelSwitch(what);
            // Forgetting the model read drops every cache read from the model, without
            // unregistering the events.
            TeklaConnectionState.ForgetModelRead();
            QuietLog.Try(() => _logger?.LogInformation("Tekla: {Event}; every cache read from the model is dropped.", what));
        }
        catch (Exception ex)
        {
            QuietLog.Try(() => _logger?.LogDebug(ex, "A model change event could not be read."));
        }
    }

    /// <summary>Logs what an event dropped, or why it dropped nothing.</summary>
    private static void Log(ModelChangeWatcher.Touches recorded, string what, bool important)
    {
        var logger = _logger;
        if (logger is null)
        {
            return;
        }
        QuietLog.Try(() =>
        {
            var level = important ? LogLevel.Information : LogLevel.Debug;
            if (recorded != ModelChangeWatcher.Touches.None)
            {
                logger.Log(level, "Model changed in Tekla (not by this server): {What}; stale now: {Caches}.", what, recorded);
            }
            else if (ModelChangeWatcher.IsOwnCommitTime(DateTime.UtcNow))
            {
                logger.Log(level, "Tekla model event {What}: taken as this server's own commit (its call drops the caches itself); nothing dropped.", what);
            }
            else
            {
                logger.LogDebug("Tekla model event {What}: no cache depends on it (or the watcher is off).", what);
            }
        });
    }
}

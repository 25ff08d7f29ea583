using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Config;
using TeklaMcpServer.Logging;
using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>
/// The optional post-call step: when a call has connected the server to a model not yet handled in
/// this run, the usable office catalog entries are added to that model on a background thread, so
/// the call that just returned is not kept waiting. Each model is handled at most once per server
/// run, whether or not the run succeeds.
/// </summary>
public sealed class OfficeCatalogAutoEnsure
{
    /// <summary>
    /// The call name a background ensure-on-connect runs as (also the worker thread's name).
    /// </summary>
    internal const string CallName = "office catalog ensure on connect";

    private readonly OfficeCatalogSettings _settings;
    private readonly TeklaModelService _modelService;
    private readonly Microsoft.Extensions.Logging.ILogger<OfficeCatalogAutoEnsure> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Keys compare without case, matching Windows paths, so the same model reached through a path
    /// with different case is not handled twice.
    /// </summary>
    private readonly HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);
    private bool _running;

    /// <summary>Create the step (DI).</summary>
    /// <param name="settings">The office catalog settings</param>
    /// <param name="modelService">Model access</param>
    /// <param name="logger">Logger</param>
    public OfficeCatalogAutoEnsure(
        OfficeCatalogSettings settings,
        TeklaModelService modelService,
        Microsoft.Extensions.Logging.ILogger<OfficeCatalogAutoEnsure> logger)
    {
        _settings = settings;
        _modelService = modelService;
        _logger = logger;
    }

    /// <summary>
    /// The models this run has already taken care of (a copy).
    /// </summary>
    internal IReadOnlyCollection<string> Done
    {
        get
        {
            lock (_sync) { return _done.ToList(); }
        }
    }

    /// <summary>
    /// Called after a call; starts the background ensure when the setting is on and a model not yet
    /// handled in this run is connected.
    /// </summary>
    public void AfterCall()
    {
        if (!_settings.EnsureOnConnect)
        {
            return;
        }
        var state = TeklaConnectionState.Current;
        if (state.Connected != true || string.IsNullOrWhiteSpace(state.ModelPath))
        {
            return; // nothing connected by the call: nothing to add
        }
        // The key uses both path and name, so two models in the same folder are handled
        // separately.
        var key = state.ModelPath + "|" + state.ModelName;
        lock (_sync)
        {
            // Only one background run at a time; a model seen while another run is busy is not
            // marked done and is picked up after a later call.
            if (_running || _done.Contains(key))
            {
                return; // a run is in flight, or this model was already taken care of
            }
            // The key is marked done before the thread starts, so a second call arriving at the
            // same moment cannot start a duplicate run.
            _done.Add(key); // once per server run per model, success or not (a model it could not
            _running = true; // reach, or one with nothing to add, is not retried on every call)
        }
        try
        {
            // state was captured before the lock, so the worker uses that snapshot even if the
            // connection changes before the thread runs.
            var worker = new System.Threading.Thread(() => Run(state.ModelName ?? state.ModelPath))
            {
                IsBackground = true,
                Name = CallName,
            };
            // The work is a call of its own, so it must not inherit the ending call's context.
            using (System.Threading.ExecutionContext.SuppressFlow())
            {
                worker.Start();
            }
        }
        catch (Exception e)
        {
            // If the thread fails to start, the key stays in done, so this model is not retried in
            // this run.
            lock (_sync) { _running = false; }
            QuietLog.Try(() => _logger.LogWarning(e, "The office catalog ensure on connect could not start."));
        }
    }

    /// <summary>
    /// The whole background run: load the usable entries, leave out bolt standards, note an offline
    /// catalog, ensure the rest in the model and log the outcome.
    /// </summary>
    /// <param name="model">Model name for the log lines</param>
    private void Run(string model)
    {
        try
        {
            var usable = OfficeCatalogService.Usable(
                _settings, kind: null, name: null, out List<(OfficeCatalogEntry entry, string reason)> skipped);

            // Bolt standards are never added automatically.
            var tidy = OfficeCatalogService.WithoutBoltStandards(usable, out var ignoredBolts);
            if (ignoredBolts.Count > 0)
            {
                QuietLog.Try(() => _logger.LogInformation(
                    "Office catalog ensure on connect ({Model}): {Note}",
                    model, OfficeCatalogService.IgnoredBoltsNote(ignoredBolts)));
            }

            var offline = OfficeCatalogService.OfflineNote(_settings);
            if (offline != null)
            {
                QuietLog.Try(() => _logger.LogInformation(
                    "Office catalog ensure on connect ({Model}): {Note}",
                    model, offline));
            }
            // The skipped count still reports entries that are pending, changed or unreadable,
            // even when nothing is left to add.
            if (tidy.Count == 0)
            {
                QuietLog.Try(() => _logger.LogInformation(
                    "Office catalog ensure on connect ({Model}): nothing to add ({Skipped} entr(ies) not approved or unreadable).",
                    model, skipped.Count));
                return;
            }
            var outcome = Ensure(tidy);
            var added = outcome.Lines.Count(l => l.Status == "added");
            // At most ten names are logged for each group, which keeps the log line bounded for
            // large catalogs.
            var failed = outcome.Lines.Where(l => l.Status == "failed").Select(l => l.Kind + " " + l.Name).ToList();
            var notChecked = outcome.Lines.Where(l => l.Status == "skipped").Select(l => l.Kind + " " + l.Name).ToList();
            QuietLog.Try(() => _logger.LogInformation(
                "Office catalog ensure on connect ({Model}): {Added} added, {Found} already there, {Failed} failed{FailedNames}, {Unchecked} skipped (file not checked{UncheckedNames}), {NotRun} left for the time box, {Skipped} not approved.",
                model, added,
                outcome.Lines.Count(l => l.Status == "found"),
                failed.Count,
                failed.Count == 0 ? string.Empty : " (" + string.Join(", ", failed.Take(10)) + ")",
                notChecked.Count,
                notChecked.Count == 0 ? string.Empty : ": " + string.Join(", ", notChecked.Take(10)),
                outcome.NotRun,
                skipped.Count));
        }
        catch (Exception e)
        {
            QuietLog.Try(() => _logger.LogWarning(
                e, "Office catalog ensure on connect ({Model}) failed: {Message}", model, e.Message));
        }
        finally
        {
            // Runs on every path, so an exception never leaves _running stuck on, which would
            // block all later ensures.
            lock (_sync)
            {
                _running = false;
            }
        }
    }

    /// <summary>
    /// Ensure the entries in the model within a 20 second budget, marked as a call of its own.
    /// </summary>
    /// <param name="entries">The entries to ensure</param>
    /// <returns>The outcome: the lines plus the count left for a later run</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private OfficeCatalogEnsureOutcome Ensure(List<OfficeCatalogEntry> entries)
    {
        // The deadline is set before the call scope starts, so time spent waiting for model access
        // counts against the 20 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        BeginWriteScope();
        try
        {
            return _modelService.Execute<OfficeCatalogEnsureOutcome>(
                CallName, model => OfficeCatalogTekla.Ensure(model, entries, true, deadline));
        }
        finally
        {
            // Always paired with BeginWriteScope, even when Execute throws, so the parallel-call
            // slot is never leaked.
            ParallelCalls.EndCall(true);
        }
    }

    /// <summary>
    /// Mark the current thread as running the ensure call, excluded from parallel calls.
    /// </summary>
    internal static void BeginWriteScope()
    {
        ParallelCalls.BeginCall(CallName, false, null, true);
        InstanceGuard.BeginCall(false, false, CallName, null);
    }
}

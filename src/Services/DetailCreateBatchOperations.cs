namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;

/// <summary>
/// The per-entry run loop behind <c>create_welds</c>, <c>create_bolt_groups</c> and
/// <c>add_fittings</c>.
/// </summary>
/// <remarks>
/// <para>
/// Each entry runs on its own: a failure on one entry becomes that entry's row
/// instead of throwing away the rest, and the batch commits once at the end or
/// not at all. A Tekla macro still running is the exception: it ends the batch
/// at once instead of running every later entry on a half-finished model.
/// </para>
/// <para>
/// <b>Bolt standards resolve once per batch</b>, not per entry. A standard that is
/// absent from the project fails the batch up front rather than every row with the
/// same message. A toleranceless entry resolves its tolerance once the same way,
/// falling back to 2mm where the model says nothing.
/// </para>
/// </remarks>
public static class DetailCreateBatchOperations
{
    private const string NotRunReason =
        "Not run: the plan's time budget (maxSeconds) ran out before this item; nothing of it was created.";

    private const string MacroRunningMessage = "A Tekla macro is still running; try again when it has finished.";

    /// <summary>
    /// <c>create_welds</c>'s run loop: a failure on one weld names that one in its
    /// row rather than failing the batch.
    /// </summary>
    public static BatchCreateResultDto CreateWelds(
        Tekla.Structures.Model.Model model,
        IReadOnlyList<WeldSpec> specs,
        bool dryRun,
        bool commit,
        string? commitMessage,
        bool verbose,
        ILogger logger
    ) =>
        GlobalPlane.Run(
            model,
            () =>
            {
                // A dry run creates nothing, so only a real run is blocked by a macro still
                // running.
                if (!dryRun)
                    MacroGuard.ThrowIfMacroRunning();

                var rows = new List<BatchItemResultDto>(specs.Count);
                for (var i = 0; i < specs.Count; i++)
                {
                    // The deadline is checked before each item, so an item once started always
                    // finishes and gets its own row.
                    if (StepDeadline.ShouldStop(i))
                    {
                        // Every remaining index gets a not-run row, so the result always has one
                        // row per requested item.
                        NotRunRest(
                            rows,
                            i,
                            specs.Count,
                            j => DetailSpecs.FailedRow(
                                j,
                                new[] { specs[j].MainPart, specs[j].SecondaryPart },
                                DetailSpecs.WeldWhat(specs[j]),
                                NotRunReason
                            )
                        );
                        break;
                    }
                    var spec = specs[i];
                    rows.Add(
                        RunItem(
                            i,
                            [spec.MainPart, spec.SecondaryPart],
                            DetailSpecs.WeldWhat(spec),
                            "weld",
                            logger,
                            () => DetailSpecs.WeldRow(
                                i,
                                spec,
                                DetailOperations.CreateWeld(model, spec, dryRun, commit: false, commitMessage, logger),
                                verbose
                            )
                        )
                    );
                }

                return Finish(
                    model,
                    "welds",
                    rows,
                    notes: null,
                    dryRun,
                    commit,
                    commitMessage,
                    "create_welds",
                    logger
                );
            }
        );

    /// <summary>
    /// <c>create_bolt_groups</c>'s run loop. Each bolt standard resolves and its
    /// sizes are checked once per batch, before any group is created.
    /// </summary>
    public static BatchCreateResultDto CreateBoltGroups(
        Tekla.Structures.Model.Model model,
        ConnectionLibrarySettings settings,
        IReadOnlyList<BoltSpec> specs,
        bool dryRun,
        bool commit,
        string? commitMessage,
        bool verbose,
        ILogger logger
    ) =>
        GlobalPlane.Run(
            model,
            () =>
            {
                // Resolving runs before the macro check and before the loop, so a missing standard
                // or refused size fails the batch with the model untouched, even in a dry run.
                var resolved = Resolve(model, settings, specs, out var notes);

                if (!dryRun)
                    MacroGuard.ThrowIfMacroRunning();

                var rows = new List<BatchItemResultDto>(specs.Count);
                for (var i = 0; i < resolved.Count; i++)
                {
                    if (StepDeadline.ShouldStop(i))
                    {
                        NotRunRest(
                            rows,
                            i,
                            resolved.Count,
                            j => DetailSpecs.FailedRow(
                                j,
                                [resolved[j].PartToBeBolted, resolved[j].PartToBoltTo, .. resolved[j].OtherParts],
                                DetailSpecs.BoltWhat(resolved[j]),
                                NotRunReason
                            )
                        );
                        break;
                    }
                    var spec = resolved[i];
                    rows.Add(
                        RunItem(
                            i,
                            [spec.PartToBeBolted, spec.PartToBoltTo, .. spec.OtherParts],
                            DetailSpecs.BoltWhat(spec),
                            "bolt group",
                            logger,
                            () => DetailSpecs.BoltRow(
                                i,
                                spec,
                                DetailOperations.CreateBoltGroupWithLayout(
                                    model,
                                    spec,
                                    dryRun,
                                    commit: false,
                                    commitMessage,
                                    logger
                                ),
                                verbose
                            )
                        )
                    );
                }

                return Finish(
                    model,
                    "bolt groups",
                    rows,
                    notes,
                    dryRun,
                    commit,
                    commitMessage,
                    "create_bolt_groups",
                    logger
                );
            }
        );

    /// <summary>
    /// Resolves each distinct bolt standard once against the project tables, and
    /// the toleranceless tolerance once, BEFORE any item runs: a batch names a
    /// fastener standard absent from the project the same way its one singular
    /// tool does, failing before a bolt is created, and a model that names no
    /// tolerance shows one note for the batch rather than one per row.
    /// </summary>
    /// <remarks>
    /// A missing standard fails the whole batch, not its equal rows; where the
    /// batch uses a single size, the error names that size.
    /// <para>
    /// The size check runs here as well, once per distinct standard and size,
    /// BEFORE the model is touched: a batch that mixes a valid size with an
    /// unsupported one is refused whole, naming the indexes of the refused rows,
    /// rather than leaving the valid groups behind.
    /// </para>
    /// </remarks>
    private static List<BoltSpec> Resolve(
        Tekla.Structures.Model.Model model,
        ConnectionLibrarySettings settings,
        IReadOnlyList<BoltSpec> specs,
        out List<string> notes
    )
    {
        notes = [];

        var sizes = specs.Select(s => s.Size).Distinct().ToList();
        var standards = new Dictionary<string, ResolvedBoltStandard>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in specs.Select(s => s.Standard).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var resolved = ProjectStandardsOperations.ResolveBoltStandard(model, settings, name, "boltStandard");
                standards[name] = resolved;
                // Two standards may return the same note; it is added once so the message does not
                // repeat it.
                if (resolved.Note != null && !notes.Contains(resolved.Note))
                    notes.Add(resolved.Note);
            }
            catch (BoltStandardMissingException ex)
            {
                // The size is named only when the whole batch uses one size; with several sizes
                // the error cannot tell which one met the missing standard, so it stays null. A
                // size the exception already carries is kept.
                ex.Size ??= sizes.Count == 1 ? (double?)sizes[0] : null;
                throw;
            }
        }

        foreach (var entries in specs
            .Select((s, i) => (Spec: s, Index: i))
            .GroupBy(x => (Standard: standards[x.Spec.Standard].Value.ToLowerInvariant(), x.Spec.Size)))
        {
            try
            {
                BoltCatalogCheck.Require(
                    standards[entries.First().Spec.Standard].Value,
                    entries.Key.Size,
                    "boltStandard"
                );
            }
            catch (ModelEditValidationException ex)
            {
                // Rethrowing as a new exception, not catching into rows, is what refuses the whole
                // batch before any group exists. Only the first ten indexes are listed, so a batch
                // of 500 bad rows gives a readable message.
                throw new ModelEditValidationException(
                    "Refused, nothing was created. boltGroups["
                    + string.Join(", ", entries.Select(x => x.Index).Take(10))
                    + "]: " + ex.Message
                );
            }
        }

        // Toleranceless entries take the tolerance the model resolves, once per
        // distinct value, with 2mm where it resolves none.
        var tolerances = new Dictionary<double, double>();
        var resolvedSpecs = new List<BoltSpec>(specs.Count);
        foreach (var spec in specs)
        {
            // Tolerances are cached by the requested value, so NaN, meaning no tolerance given, is
            // resolved once. Dictionary lookup on double uses Equals, under which NaN equals NaN,
            // so every toleranceless entry shares one key.
            if (!tolerances.TryGetValue(spec.Tolerance, out var tolerance))
            {
                var (resolvedTolerance, note) = ProjectStandardsOperations.ResolveBoltTolerance(
                    model,
                    settings,
                    double.IsNaN(spec.Tolerance) ? null : spec.Tolerance,
                    "tolerance"
                );
                // A model that resolves no tolerance falls back to 2mm for every entry that asked
                // for that value.
                tolerance = resolvedTolerance ?? 2;
                tolerances[spec.Tolerance] = tolerance;
                if (note != null)
                    notes.Add(note);
            }

            // Each spec is rewritten to carry the project's spelling of the standard and a
            // concrete tolerance, so later steps never see NaN or the caller's casing.
            resolvedSpecs.Add(spec with
            {
                Standard = standards[spec.Standard].Value,
                Tolerance = tolerance,
            });
        }

        return resolvedSpecs;
    }

    /// <summary>
    /// <c>add_fittings</c>'s run loop.
    /// </summary>
    public static FittingBatchResultDto AddFittings(
        Tekla.Structures.Model.Model model,
        IReadOnlyList<PlaneSpec> planes,
        bool dryRun,
        bool commit,
        string? commitMessage,
        ILogger logger
    )
    {
        return GlobalPlane.Run(
            model,
            () =>
            {
                if (!dryRun)
                    MacroGuard.ThrowIfMacroRunning();

                var rows = new List<FittingBatchRowDto>(planes.Count);
                for (var i = 0; i < planes.Count; i++)
                {
                    if (StepDeadline.ShouldStop(i))
                    {
                        for (var j = i; j < planes.Count; j++)
                            rows.Add(new FittingBatchRowDto(
                                j,
                                null,
                                false,
                                null,
                                null,
                                null,
                                NotRunReason
                            ));
                        StepDeadline.NoteNotRun(planes.Count - i);
                        break;
                    }
                    try
                    {
                        // Each plane is fitted without its own commit; the batch commits once below.
                        var result = DetailOperations.AddPlane(
                            model, planes[i], fitting: true, dryRun, commit: false, commitMessage, logger);
                        rows.AddRange(DetailSpecs.FittingRows(i, result));
                    }
                    catch (InvalidOperationException ex) when (ex.Message == MacroRunningMessage)
                    {
                        throw;
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        LogItemFailure(logger, ex, "Batch: fitting " + i.ToString(CultureInfo.InvariantCulture));
                        rows.Add(new FittingBatchRowDto(i, null, false, null, null, null, ex.Message));
                    }
                }

                var succeeded = rows.Count(r => r.Ok);
                // Nothing is committed when no item succeeded, so an all-failed batch leaves no
                // empty commit.
                var commitEligible = !dryRun && succeeded > 0;
                var committed = ModelEditOperations.CommitIfRequested(
                    model,
                    dryRun,
                    commit,
                    commitEligible,
                    commitMessage,
                    "add_fittings",
                    logger,
                    out var commitError
                );
                // Not-run rows are told apart from real failures only by their exact reason text,
                // so NotRunReason must not be reused for any other error.
                var notRun = rows.Count(r => !r.Ok && r.Error == NotRunReason);
                var summary = ModelEditValidation.Summarize(
                    rows.Count,
                    succeeded,
                    dryRun,
                    commit,
                    committed,
                    commitEligible,
                    commitError
,
                    notRun
                );

                return new FittingBatchResultDto(summary, DetailSpecs.FittingMessage(rows, planes.Count, dryRun, summary.Status), rows);
            }
        );
    }

    /// <summary>
    /// What is behind the clock stop, one row each, so a client sees what it
    /// asked for that was not run rather than a silent truncation.
    /// </summary>
    private static void NotRunRest(
        List<BatchItemResultDto> rows,
        int from,
        int count,
        Func<int, BatchItemResultDto> row
    )
    {
        for (var i = from; i < count; i++)
            rows.Add(row(i));
        // count - from is the number of rows just added; with from equal to count nothing is added
        // and zero is noted.
        StepDeadline.NoteNotRun(count - from);
    }

    /// <summary>One entry of a batch, with its own failure behaviour.</summary>
    /// <remarks>
    /// Any failure other than running out of memory becomes the row's message,
    /// and the batch's summary says how many succeeded either way, which is what
    /// a client batching many specs needs.
    /// </remarks>
    private static BatchItemResultDto RunItem(
        int index,
        IReadOnlyList<string> parts,
        string what,
        string noun,
        ILogger logger,
        Func<BatchItemResultDto> run
    )
    {
        try
        {
            return run();
        }
        // A macro in flight is the one failure no entry can absorb into a row:
        // it ends the batch.
        catch (InvalidOperationException ex)
            when (ex.Message == MacroRunningMessage)
        {
            // Rethrown unchanged so the whole batch stops and nothing is committed.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogItemFailure(logger, ex, "Batch: " + noun + " " + index.ToString(CultureInfo.InvariantCulture));
            return DetailSpecs.FailedRow(index, parts, what, ex.Message);
        }
    }

    private static BatchCreateResultDto Finish(
        Tekla.Structures.Model.Model model,
        string nouns,
        List<BatchItemResultDto> rows,
        IReadOnlyList<string>? notes,
        bool dryRun,
        bool commit,
        string? commitMessage,
        string operation,
        ILogger logger
    )
    {
        var succeeded = rows.Count(r => r.Ok);
        // Same commit rule as fittings: only a real run with at least one success may commit.
        var commitEligible = !dryRun && succeeded > 0;
        var committed = ModelEditOperations.CommitIfRequested(
            model,
            dryRun,
            commit,
            commitEligible,
            commitMessage,
            operation,
            logger,
            out var commitError
        );
        var notRun = rows.Count(r => !r.Ok && r.Error == NotRunReason);
        var summary = ModelEditValidation.Summarize(
            rows.Count,
            succeeded,
            dryRun,
            commit,
            committed,
            commitEligible,
            commitError
,
            notRun
        );

        var outcome = DetailSpecs.BatchMessage(nouns, rows, dryRun, summary.Status);
        return new BatchCreateResultDto(
            summary,
            notes is { Count: > 0 } ? string.Join(" ", notes.Select(n => n + ".")) + " " + outcome : outcome,
            rows
        );
    }

    /// <summary>
    /// A failure the authored input causes is stated; anything else keeps its
    /// stack, since those are SDK or model faults a caller cannot act on but a
    /// developer needs.
    /// </summary>
    private static void LogItemFailure(ILogger logger, Exception ex, string what)
    {
        // Validation and argument errors come from the caller's input, so only the message is
        // logged, without a stack.
        if (ex is ModelEditValidationException or ArgumentException)
        {
            logger.LogWarning("{What} failed: {Message}", what, ex.Message);
            return;
        }
        logger.LogWarning(ex, "{What} failed.", what);
    }
}

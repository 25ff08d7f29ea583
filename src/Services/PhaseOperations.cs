/*
 * Manages the construction phases of an open Tekla model: creating, renaming, making current and
 * deleting them, each with a dry-run path that only reports the intended change. Manage reads the
 * phase list once and hands it to one action method. Each write action checks the request against
 * that snapshot, calls Tekla, reads the list back to verify, then commits if asked. Deleting a
 * phase that objects still carry counts them, gets a plan from PhaseDeleteDecision and asks for
 * confirmation. It moves the objects to another phase, possibly over several calls that resume
 * through ResumableRuns, and deletes the phase only once the move has finished without failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Filtering;
using Tekla.Structures.Filtering.Categories;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The model's construction phases: create, rename, set current and delete.
/// The read path lives in <see cref="PropertyExtOperations.ListPhases"/>; this class owns the writes.
/// Deleting a phase that objects still carry first moves them to another phase through
/// <see cref="PropertyExtOperations.SetPhase"/>, behind a confirmation, and the response reports the
/// moved ids and the phase they were on.
/// </summary>
public static class PhaseOperations
{
    /// <summary>
    /// Time budget in seconds for the scans below. OtherObjectsInPhase, OtherIdsInPhase and
    /// PartIdsInPhase each start their own stopwatch, so the budget applies to each scan
    /// separately, not to the whole call.
    /// </summary>
    internal const double ScanSeconds = 20;
    /// <summary>
    /// Passed to PhaseDeleteDecision.MovedByKind as the limit on moved ids that the delete response
    /// lists.
    /// </summary>
    public const int MaxMovedIdsListed = 5000;
    /// <summary>
    /// Caps the NotMoved list in a failed delete response and is also handed to NotMovedText for
    /// the message.
    /// </summary>
    public const int MaxNotMovedListed = 50;

    /// <summary>
    /// Tags part ids in the combined kind/id list so MovedByKind can group them apart. The key is
    /// removed afterwards to split MovedPartIds from MovedOtherIds.
    /// </summary>
    private const string PartsKind = "part(s)";

    /// <summary>
    /// Runs the named action (create, delete, setCurrent; anything else renames). dryRun reports the
    /// intended change without modifying the model. commit saves the model through
    /// <see cref="ModelEditOperations.CommitIfRequested"/> after a change.
    /// </summary>
    /// <exception cref="ModelEditValidationException">Bad name for the action, missing or taken number, or a delete that cannot be planned.</exception>
    public static ManagePhasesResultDto Manage(Tekla.Structures.Model.Model model, PhaseRequest request, bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        // Only real writes are blocked while a macro runs; a dry run may still report its plan.
        if (!dryRun)
        {
            MacroGuard.ThrowIfMacroRunning();
        }

        // This snapshot is the basis for every action's validation, and it is the phase list
        // returned by responses that change nothing.
        var existing = PropertyExtOperations.ListPhases(model).Phases;
        // The action is matched exactly and case-sensitively. Any other value, including a
        // misspelling, falls through to Rename.
        return request.Action switch
        {
            "create" => Create(model, request, existing, dryRun, commit, commitMessage, logger),
            "delete" => Delete(model, request, existing, dryRun, commit, commitMessage, logger),
            "setCurrent" => SetCurrent(model, request, existing, dryRun, commit, commitMessage, logger),
            _ => Rename(model, request, existing, dryRun, commit, commitMessage, logger),
        };
    }

    private static ManagePhasesResultDto Create(Tekla.Structures.Model.Model model, PhaseRequest request, IReadOnlyList<PhaseDto> existing, bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        var name = request.Name;
        // Without an explicit number, the new phase takes the highest existing number plus one, or
        // 1 when no phase exists. With phases 1, 2 and 5 it gets 6. An explicit number is used as
        // given and then checked for a clash.
        var number = request.Number ?? (existing.Count > 0 ? existing.Max(p => p.Number) + 1 : 1);
        if (existing.Any(p => p.Number == number))
        {
            throw new ModelEditValidationException(
                $"Phase {number} already exists ('{existing.First(p => p.Number == number).Name}'). Omit number to take the next free one, or use action=rename.");
        }

        // Existing names are trimmed before comparing, and case is ignored. An existing ' Phase A'
        // therefore blocks a new 'phase a'.
        var byName = existing.FirstOrDefault(p => string.Equals(p.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (byName != null)
        {
            throw new ModelEditValidationException(
                $"A phase named '{byName.Name}' already exists (number {byName.Number}); choose another name.");
        }

        // The dry-run result shows this record as the after state. A new phase is never reported
        // as current.
        var intended = new PhaseDto(number, name, request.Comment ?? string.Empty, false);
        if (dryRun)
        {
            return Result(success: true, $"DRY RUN: would create the phase.", "create", before: null, after: intended, existing, dryRun, commit, null, null);
        }

        var phase = new Phase(number, name, request.Comment ?? string.Empty, 0);
        // If Insert returns false, nothing is committed and the response carries the phase list
        // from before the call.
        if (!phase.Insert())
        {
            logger.LogWarning("create phase {Number} '{Name}' failed: Insert returned false.", number, name);
            return Result(success: false, "Tekla rejected the phase (Insert returned false).", "create", before: null, after: null, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        logger.LogInformation("MUTATION create_phase number={Number} name={Name}.", number, name);

        // Reading the list back confirms the insert. The name is compared ordinally, so any change
        // Tekla made to it makes the result unverified.
        var after = PropertyExtOperations.ListPhases(model).Phases;
        var created = after.FirstOrDefault(p => p.Number == number);
        var verified = created != null && string.Equals(created.Name, name, StringComparison.Ordinal);
        var message = verified
            ? "Phase created."
            : $"Insert returned true but the phase list does not show phase {number} '{name}'" + (created == null ? " at all." : $" (read name '{created.Name}').");
        // The commit runs even when verification failed, because Insert reported a change. Success
        // in the response still follows verification.
        var commitResult = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged: true, commitMessage, "manage_phases", logger, out var commitError);
        return Result(verified, message, "create", null, created, after, dryRun, commit, commitResult, commitError, anyChanged: true);
    }

    private static ManagePhasesResultDto Rename(Tekla.Structures.Model.Model model, PhaseRequest request, IReadOnlyList<PhaseDto> existing, bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        // Rename, Delete and SetCurrent all read the number through .Value, so each depends on the
        // request carrying one.
        var number = request.Number!.Value;
        var current = existing.FirstOrDefault(p => p.Number == number);
        if (current == null)
        {
            throw new ModelEditValidationException(
                $"Phase {number} does not exist (existing: {string.Join(", ", existing.Select(p => $"{p.Number} {p.Name}"))}). Use action=create to add it.");
        }

        if (request.Name != null)
        {
            // The phase being renamed is left out of the clash check. Changing only the letter
            // case of its own name is therefore allowed.
            var taken = existing.FirstOrDefault(p => p.Number != number && string.Equals(p.Name.Trim(), request.Name, StringComparison.OrdinalIgnoreCase));
            if (taken != null)
            {
                throw new ModelEditValidationException(
                    $"A phase named '{taken.Name}' already exists (number {taken.Number}); choose another name.");
            }
        }

        // A null name or comment in the request keeps the current value, so a request with only a
        // comment renames nothing.
        var intended = current with { Name = request.Name ?? current.Name, Comment = request.Comment ?? current.Comment };
        // Value equality across all members: if neither name nor comment changes, the call returns
        // without touching the model, dry run or not.
        if (intended == current)
        {
            return Result(success: true, "The phase already has this name and comment; nothing to change.", "rename", current, current, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        if (dryRun)
        {
            return Result(success: true, $"DRY RUN: would change the phase.", "rename", current, intended, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        // Select loads the stored phase by number so that Modify writes onto it. A number Tekla
        // cannot find ends here with success false.
        var selected = new Phase(number);
        if (!selected.Select())
        {
            return Result(success: false, $"Tekla could not select phase {number}.", "rename", current, null, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        selected.PhaseName = intended.Name;
        selected.PhaseComment = intended.Comment;
        if (!selected.Modify())
        {
            logger.LogWarning("rename phase {Number} failed: Modify returned false.", number);
            return Result(success: false, "Tekla rejected the change (Modify returned false).", "rename", current, null, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        logger.LogInformation("MUTATION rename_phase number={Number} '{Before}' -> '{After}'.", number, current.Name, intended.Name);

        var after = PropertyExtOperations.ListPhases(model).Phases;
        var updated = after.FirstOrDefault(p => p.Number == number);
        // Both name and comment must read back exactly as sent for the rename to count as
        // verified.
        var verified = updated != null && string.Equals(updated.Name, intended.Name, StringComparison.Ordinal) && string.Equals(updated.Comment, intended.Comment, StringComparison.Ordinal);
        var message = verified ? "Phase changed." : "Modify returned true but the phase list reads back differently: " +
            (updated == null ? "phase missing." : $"name '{updated.Name}', comment '{updated.Comment}'.");
        var commitResult = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged: true, commitMessage, "manage_phases", logger, out var commitError);
        return Result(verified, message, "rename", current, updated, after, dryRun, commit, commitResult, commitError, anyChanged: true);
    }

    private static ManagePhasesResultDto Delete(Tekla.Structures.Model.Model model, PhaseRequest request, IReadOnlyList<PhaseDto> existing, bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        var number = request.Number!.Value;
        var selector = model.GetModelObjectSelector();
        // Counts the parts that carry the phase, using the same part filter that PartIdsInPhase
        // scans later.
        var count = DesignLearnScopeReader.CountIds(() =>
        {
            return TeklaFilterFile.GetObjectsByFilterSafely(selector, DesignLearnScopeReader.PhaseFilter([number]));
        });
        // Holds only the non-part kinds with a nonzero count. notCounted names the kinds that
        // threw or ran past the scan time.
        var others = OtherObjectsInPhase(model, number, out var notCounted);
        // The plan decides whether the delete can go ahead, how many objects must move to
        // request.MoveTo, and the summary text. Any refusal it returns becomes a validation error.
        var plan = PhaseDeleteDecision.Plan(existing, number, request.MoveTo, count, others);
        if (plan.Refusal != null)
        {
            throw new ModelEditValidationException(plan.Refusal);
        }

        var moving = plan.PartsToMove;
        // The phase as listed before any change; every delete response reports it as the before
        // state.
        var before = existing.First(p => p.Number == number);
        // Kinds that were not counted are named in the dry-run and refusal messages, because they
        // might still carry the phase.
        var notCheckedText = notCounted.Count == 0
            ? string.Empty
            : $" (Not checked in time: {string.Join(", ", notCounted)}; Tekla may still refuse the delete if they carry the phase.)";

        if (dryRun)
        {
            // The dry run only reports the plan and the object count. Nothing moves and no
            // approval is stored.
            return Result(success: true, $"DRY RUN: would {plan.Summary}.{notCheckedText}", "delete", before, null, existing, dryRun, commit, commitResult: null, commitError: null)
                with { ObjectsInPhase = moving };
        }

        // Null when the model has no key; then a run can neither resume nor store an approval.
        var key = ApprovalKey(model, number, request.MoveTo);
        // A repeat call skips confirmation when a stored approval exists for the same model, phase
        // and target and the count now left to move is no larger. Example: 300 objects approved,
        // 200 moved in the first pass, 100 planned now: 100 ≤ 300, so it resumes. If 350 were
        // planned, confirmation would be asked again.
        var resuming = ResumableRuns.Enabled && !StepDeadline.InStep && key != null
            && ResumableRuns.TryGet(key, true, out _) is { State: int approvedMoved }
            && moving <= approvedMoved;
        // Any one of three things lets the delete proceed: the confirm flag, a resumed run, or a
        // user confirmation that covers deletePhase for this many objects.
        if (!request.Confirm && !resuming && !ConfirmedByUser.Covers("deletePhase", moving))
        {
            // The exception carries the action tag, the object count, a title and the question to
            // show the user.
            throw new ConfirmRequiredException(
                $"This would {plan.Summary}. Deleting a phase loses its name and comment; pass confirm=true after the user agreed (dryRun=true shows the plan).",
                "deletePhase", moving,
                "Delete phase",
                $"Delete phase {before.Number} '{before.Name}'"
                    + (moving > 0 ? $" after moving its {PhaseDeleteDecision.Holds(count, others)} to phase {request.MoveTo}" : string.Empty)
                    + "? The phase's name and comment are lost.");
        }
        // Approval is stored once, on the first confirmed pass with objects to move and outside a
        // step. Its state is the approved count that later calls compare against.
        if (!resuming && key != null && moving > 0 && !StepDeadline.InStep)
        {
            ResumableRuns.Store(key, ResumableRuns.Take(), true, moving);
        }

        // Move the objects that carry the phase first; the phase is deleted only after the move
        // reports no failures. A partial pass returns its batch, and calling again with the same
        // arguments continues.
        int moved = 0;
        List<string>? movedPartIds = null;
        Dictionary<string, List<string>>? movedOtherIds = null;
        // With nothing to move, the code goes straight to the delete.
        if (moving > 0)
        {
            // scanComplete turns false when the part scan hit its id cap or time budget, leaving a
            // prefix of the ids.
            var kindOfId = PartIdsInPhase(model, number, out var scanComplete)
                .Select(id => new KeyValuePair<string, string>(PartsKind, id))
                .ToList();
            if (others.Count > 0)
            {
                // Only kinds that were counted are scanned for ids, and their completeness is
                // combined with that of the part scan.
                kindOfId.AddRange(OtherIdsInPhase(model, number, others.Keys, out var otherScanComplete));
                scanComplete &= otherScanComplete;
            }

            // Keeps the order of kindOfId, so the batch's From and Done offsets point at the same
            // entries in both lists.
            var inPhase = kindOfId.Select(t => t.Value).ToList();
            // Moves the listed ids to the target phase. Its summary gives the succeeded and failed
            // counts. Its Batch, when present, describes the slice handled by this call.
            var setResult = PropertyExtOperations.SetPhase(model, inPhase, request.MoveTo!.Value, false, false, commitMessage, logger);
            moved = setResult.Summary.Succeeded;
            var failedRows = setResult.Results.Where(r => !r.Success).ToList();
            // A failed row can be identified by numeric id or by GUID. Both forms are collected,
            // ignoring case, so MovedByKind can leave them out of the moved lists.
            var failedIds = new HashSet<string>(
                failedRows.SelectMany(r => new[] { r.Id?.ToString(CultureInfo.InvariantCulture), r.Guid })
                    .Where(v => !string.IsNullOrEmpty(v))
                    .Select(v => v!),
                StringComparer.OrdinalIgnoreCase);
            // With no batch, the whole list counts as handled, from offset 0 to its full length.
            var movedByKind = PhaseDeleteDecision.MovedByKind(kindOfId, setResult.Batch?.From ?? 0,
                setResult.Batch?.Done ?? kindOfId.Count, MaxMovedIdsListed, failedIds);
            movedPartIds = movedByKind.TryGetValue(PartsKind, out var partIds) ? partIds : [];
            movedByKind.Remove(PartsKind);
            movedOtherIds = movedByKind.Count > 0 ? movedByKind : null;
            // The results can list fewer failures than the summary counts; then the moved lists
            // cannot be trusted and are dropped.
            if (failedRows.Count < setResult.Summary.Failed)
            {
                // Not every failure is listed, so the moved lists could name objects that did not move.
                movedPartIds = null;
                movedOtherIds = null;
            }
            // After any failure, the phase is kept. What did move is committed if asked, and the
            // response lists the objects that stayed.
            if (setResult.Summary.Failed > 0)
            {
                // Each entry names the object type, or 'object', then the id or GUID and Tekla's
                // message.
                var notMoved = failedRows.Select(r =>
                    $"{r.ModelObjectType ?? "object"} {r.Id?.ToString(CultureInfo.InvariantCulture) ?? r.Guid} ({r.Message})").ToList();
                var commitResult = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged: moved > 0, commitMessage, "manage_phases", logger, out var commitError);
                return Result(success: false,
                        PhaseDeleteDecision.NotMovedText(number, request.MoveTo.Value, inPhase.Count,
                            notMoved, MaxNotMovedListed),
                        "delete", before, null, PropertyExtOperations.ListPhases(model).Phases, dryRun, commit, commitResult, commitError,
                        anyChanged: moved > 0)
                    with
                    {
                        ObjectsInPhase = moving,
                        Moved = moved,
                        MovedFromPhase = number,
                        MovedPartIds = movedPartIds,
                        MovedOtherIds = movedOtherIds,
                        NotMoved = notMoved.Take(MaxNotMovedListed).ToList(),
                    };
            }
            // The stored approval stays in place on this path, which lets the next call with the
            // same arguments resume without confirmation.
            if ((setResult.Batch is { Complete: false }) || !scanComplete)
            {
                // Another pass is owed: the move hit its time box, or the id scan was cut short
                // and its target list is a prefix.
                var commitResult = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged: moved > 0, commitMessage, "manage_phases", logger, out var commitError);
                // Batch totals are preferred. Without a batch, the count moved is set against the
                // planned count.
                var progress = setResult.Batch != null ? $"Moved {setResult.Batch.Done} of {setResult.Batch.Total} object(s)" : $"Moved {moved} of {moving} object(s)";
                return Result(success: true,
                        $"{progress} to phase {request.MoveTo} (time box). Call again with the same arguments to move the rest; " +
                        $"phase {number} is deleted by the call that finishes.",
                        "delete", before, null, PropertyExtOperations.ListPhases(model).Phases, dryRun, commit, commitResult, commitError, anyChanged: true)
                    with { ObjectsInPhase = moving, Moved = moved, Batch = setResult.Batch, MovedFromPhase = number, MovedPartIds = movedPartIds, MovedOtherIds = movedOtherIds };
            }
        }

        var phase = new Phase(number);
        // Delete is attempted only when Select found the phase.
        var deleted = phase.Select() && phase.Delete();
        // The retry needs a delete refused after some objects moved and a commit that was asked
        // for. Its commit result is discarded; the final commit below still runs.
        if (!deleted && moved > 0 && commit)
        {
            // Save the move and try the delete once more.
            ModelEditOperations.CommitIfRequested(model, false, commit: true, anyChanged: true, commitMessage, "manage_phases", logger, out _);
            phase = new Phase(number);
            deleted = phase.Select() && phase.Delete();
        }
        var remaining = PropertyExtOperations.ListPhases(model).Phases;
        // The phase counts as gone only when Delete returned true and the read-back list no longer
        // contains it.
        var gone = deleted && remaining.All(p => p.Number != number);
        string message;
        if (gone)
        {
            logger.LogInformation("MUTATION delete_phase number={Number} '{Name}' (moved {Moved} part(s) to {To}).", number, before.Name, moved, request.MoveTo);
            message = moved > 0
                ? $"Moved {moved} object(s) to phase {request.MoveTo} and deleted phase {number}."
                : $"Deleted phase {number}.";
        }
        else if (deleted)
        {
            // Delete returned true but the phase list still shows the phase, so the call is
            // reported as a failure.
            message = $"Delete returned true but phase {number} is still in the phase list.";
        }
        else
        {
            logger.LogWarning("delete phase {Number} failed: Select/Delete returned false.", number);
            // The move is kept even though the delete failed. The response's moved fields say
            // which objects moved and where from.
            message = $"Tekla refused to delete phase {number}" + (moved > 0 ? $" after {moved} object(s) were moved to phase {request.MoveTo} (that move stays; movedPartIds and movedOtherIds name them and movedFromPhase the phase they were on)" : string.Empty)
                + ". Assemblies or other objects may still carry the phase: obdedor_get_object_properties numbering=true reads an object's phase." + notCheckedText;
        }

        // The stored approval is cleared whatever the outcome. A later delete of the same phase
        // must be confirmed again.
        if (key != null) ResumableRuns.Remove(key);

        // Something changed if the phase is gone or any object moved, and only then does the
        // commit count as a change.
        var commitResultFinal = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged: gone || moved > 0, commitMessage, "manage_phases", logger, out var commitErrorFinal);
        return Result(gone, message, "delete", before, null, remaining, dryRun, commit, commitResultFinal, commitErrorFinal, anyChanged: gone || moved > 0)
            with
            {
                // Moved and MovedFromPhase are left null when nothing moved.
                ObjectsInPhase = moving,
                Moved = moved <= 0 ? null : moved,
                MovedFromPhase = moved <= 0 ? null : number,
                MovedPartIds = movedPartIds,
                MovedOtherIds = movedOtherIds,
            };
    }

    /// <summary>
    /// The key covers the model, the phase number and the target. A different MoveTo gets its own
    /// approval, and a missing target contributes a null part.
    /// </summary>
    private static string? ApprovalKey(Tekla.Structures.Model.Model model, int number, int? moveTo)
    {
        var modelKey = ModelKey.Of(model);
        if (modelKey == null)
        {
            return null;
        }

        return ResumableRuns.KeyOf("obdedor_manage_phases:delete", modelKey,
            [number.ToString(CultureInfo.InvariantCulture), moveTo?.ToString(CultureInfo.InvariantCulture)]);
    }

    // The non-part kinds that carry a phase of their own. Parts are counted by the part filter
    // (cast units included), so they are not repeated here.
    private static readonly (string Kind, TeklaStructuresDatabaseTypeEnum Type, Func<NumericFilterExpression> Phase)[] OtherKinds =
    [
        ("bolt group(s)", TeklaStructuresDatabaseTypeEnum.BOLT, static () => new BoltFilterExpressions.Phase()),
        ("weld(s)", TeklaStructuresDatabaseTypeEnum.WELD, static () => new WeldFilterExpressions.Phase()),
        ("reinforcing bar(s)", TeklaStructuresDatabaseTypeEnum.REBAR, static () => new ReinforcingBarFilterExpressions.Phase()),
        ("component(s)", TeklaStructuresDatabaseTypeEnum.COMPONENT, static () => new ComponentFilterExpressions.Phase()),
    ];

    // Counts each non-part kind on the phase through TeklaFilterFile.GetObjectsByFilterSafely; a kind
    // whose count throws, or that is reached after the scan time, is reported as not counted.
    private static Dictionary<string, int> OtherObjectsInPhase(Tekla.Structures.Model.Model model, int number, out List<string> notCounted)
    {
        // Kinds with a zero count are left out, so a non-empty result means at least one non-part
        // kind carries the phase.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        notCounted = [];
        var selector = model.GetModelObjectSelector();
        var stopwatch = Stopwatch.StartNew();
        foreach (var (kind, type, phase) in OtherKinds)
        {
            // The time is checked only between kinds. Once the budget is spent, every remaining
            // kind is marked not counted, while a single slow count can still run past it.
            if (stopwatch.Elapsed.TotalSeconds >= ScanSeconds)
            {
                notCounted.Add(kind);
                continue;
            }

            try
            {
                var filter = KindInPhase(type, phase, number);
                var count = DesignLearnScopeReader.CountIds(() =>
                {
                    return TeklaFilterFile.GetObjectsByFilterSafely(selector, filter);
                });
                if (count > 0)
                {
                    counts[kind] = count;
                }
            }
            catch (Exception)
            {
                // A kind whose count throws is reported as not counted instead of failing the
                // whole delete plan.
                notCounted.Add(kind);
            }
        }

        return counts;
    }

    /// <summary>
    /// Matches objects whose type is the given kind and whose kind-specific phase equals the
    /// number.
    /// </summary>
    private static FilterExpression KindInPhase(TeklaStructuresDatabaseTypeEnum type, Func<NumericFilterExpression> phase, int number) => And(
        new BinaryFilterExpression(new ObjectFilterExpressions.Type(), NumericOperatorType.IS_EQUAL, new NumericConstantFilterExpression(type)),
        new BinaryFilterExpression(phase(), NumericOperatorType.IS_EQUAL, new NumericConstantFilterExpression(number, CultureInfo.InvariantCulture)));

    private static List<KeyValuePair<string, string>> OtherIdsInPhase(Tekla.Structures.Model.Model model, int number, IEnumerable<string> labels, out bool complete)
    {
        // Only the kinds named in labels are scanned; the other kinds are skipped.
        var wanted = new HashSet<string>(labels, StringComparer.Ordinal);
        var ids = new List<KeyValuePair<string, string>>();
        // The cap applies to the combined list across all kinds, not to each kind.
        const int memberCap = 2_000_000;
        complete = true;
        var selector = model.GetModelObjectSelector();
        // Automatic fetching stays off for the whole scan and is restored when the method returns.
        using var noAutoFetch = ModelAutoFetch.Off();
        var stopwatch = Stopwatch.StartNew();
        foreach (var (kind, type, phase) in OtherKinds)
        {
            if (!wanted.Contains(kind)) continue;
            var enumerator = TeklaFilterFile.GetObjectsByFilterSafely(selector, KindInPhase(type, phase, number));
            // A direct id read answers the whole list at once; otherwise the enumerator is walked by id.
            var directIds = EnumeratorIds.TryRead(enumerator);
            if (directIds != null)
            {
                foreach (var id in IdScanRules.Normalize(directIds))
                {
                    // The direct read checks only the cap, not the time. Reaching the cap returns
                    // at once and skips any remaining kinds.
                    if (ids.Count >= memberCap)
                    {
                        complete = false;
                        return ids;
                    }

                    ids.Add(new KeyValuePair<string, string>(kind, id.ToString(CultureInfo.InvariantCulture)));
                }

                continue;
            }

            // The walk needs only each object's identifier, so object instances are not selected.
            enumerator.SelectInstances = false;
            while (enumerator.MoveNext())
            {
                // Hitting the cap or the time budget returns what was collected so far and marks
                // the scan incomplete, so the caller treats the move as unfinished.
                if (ids.Count >= memberCap || stopwatch.Elapsed.TotalSeconds >= ScanSeconds)
                {
                    complete = false;
                    return ids;
                }

                ids.Add(new KeyValuePair<string, string>(kind, enumerator.Current.Identifier.ID.ToString(CultureInfo.InvariantCulture)));
            }
        }

        return ids;
    }

    /// <summary>
    /// The AND operator sits on the first item and joins it to the second; the last item carries no
    /// operator.
    /// </summary>
    private static FilterExpression And(FilterExpression first, FilterExpression second)
    {
        var group = new BinaryFilterExpressionCollection();
        group.Add(new BinaryFilterExpressionItem(first, BinaryFilterOperatorType.BOOLEAN_AND));
        group.Add(new BinaryFilterExpressionItem(second));
        return group;
    }

    private static ManagePhasesResultDto SetCurrent(Tekla.Structures.Model.Model model, PhaseRequest request, IReadOnlyList<PhaseDto> existing, bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        var number = request.Number!.Value;
        var target = existing.FirstOrDefault(p => p.Number == number);
        if (target == null)
        {
            throw new ModelEditValidationException(
                $"Phase {number} does not exist (existing: {string.Join(", ", existing.Select(p => $"{p.Number} {p.Name}"))}). Use action=create to add it.");
        }

        // A phase that is already current returns without a write, dry run or not.
        if (target.IsCurrent)
        {
            return Result(success: true, $"Phase {number} is already the current phase; nothing to change.", "setCurrent", target, target, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        // The previous current phase appears only in the dry-run message.
        var previous = existing.FirstOrDefault(p => p.IsCurrent);

        if (dryRun)
        {
            return Result(success: true,
                $"DRY RUN: would make phase {number} '{target.Name}' the current phase" +
                    (previous == null ? "." : $" (now phase {previous.Number} '{previous.Name}')."),
                "setCurrent", target, target with { IsCurrent = true }, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        var phase = new Phase(number);
        if (!phase.Select())
        {
            return Result(success: false, $"Tekla could not select phase {number}.", "setCurrent", target, null, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        // IsCurrentPhase is marked obsolete in the referenced assembly; it is still the setter used here.
#pragma warning disable CS0618
        phase.IsCurrentPhase = 1;
#pragma warning restore CS0618
        if (!phase.Modify())
        {
            logger.LogWarning("set current phase {Number} failed: Modify returned false.", number);
            return Result(success: false, "Tekla rejected the change (Modify returned false).", "setCurrent", target, null, existing, dryRun, commit, commitResult: null, commitError: null);
        }

        var after = PropertyExtOperations.ListPhases(model).Phases;
        var updated = after.FirstOrDefault(p => p.Number == number);
        // The read-back must show this phase as current and no other phase as current.
        var verified = updated is { IsCurrent: true } && after.Count(p => p.IsCurrent) == 1;
        logger.LogInformation("MUTATION set_current_phase number={Number} read back current={Current}.", number, updated?.IsCurrent);
        var message = verified
            ? $"Phase {number} is now the current phase."
            : $"Modify returned true but the phase list does not show phase {number} as the only current phase (current now: " +
              string.Join(", ", after.Where(p => p.IsCurrent).Select(p => p.Number.ToString(CultureInfo.InvariantCulture))) +
              "). Set it in Tekla (Phase Manager, Set current).";
        // Only a verified change is committed and reported as a change.
        var commitResult = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged: verified, commitMessage, "manage_phases", logger, out var commitError);
        return Result(verified, message, "setCurrent", target, updated, after, dryRun, commit, commitResult, commitError, anyChanged: verified);
    }

    private static List<string> PartIdsInPhase(Tekla.Structures.Model.Model model, int number, out bool complete)
    {
        var ids = new List<string>();
        const int memberCap = 2_000_000;
        complete = true;
        var selector = model.GetModelObjectSelector();
        var filter = DesignLearnScopeReader.PhaseFilter([number]);
        using var noAutoFetch = ModelAutoFetch.Off();
        var enumerator = TeklaFilterFile.GetObjectsByFilterSafely(selector, filter);
        // A direct id read answers the whole list at once, capped at memberCap.
        var directIds = EnumeratorIds.TryRead(enumerator);
        if (directIds != null)
        {
            // The direct path ignores the time budget and trims only by count. With 2,000,001 ids,
            // the first 2,000,000 are returned and complete is false.
            var normalized = IdScanRules.Normalize(directIds);
            complete = normalized.Length <= memberCap;
            return IdScanRules.AsTargets(complete ? normalized : normalized.Take(memberCap).ToArray());
        }

        // Otherwise walk the enumerator by id only, within the cap and the scan time.
        enumerator.SelectInstances = false;
        var stopwatch = Stopwatch.StartNew();
        while (enumerator.MoveNext())
        {
            // The walk stops at the cap or the time budget and returns the ids gathered so far as
            // a prefix.
            if (ids.Count >= memberCap || stopwatch.Elapsed.TotalSeconds >= ScanSeconds)
            {
                complete = false;
                break;
            }

            ids.Add(enumerator.Current.Identifier.ID.ToString(CultureInfo.InvariantCulture));
        }

        return ids;
    }

    private static ManagePhasesResultDto Result(bool success, string message, string action, PhaseDto? before, PhaseDto? after, IReadOnlyList<PhaseDto> phases, bool dryRun, bool commit, bool? commitResult, string? commitError, bool anyChanged = false)
    {
        // Every action reports one requested item that succeeded or failed. anyChanged defaults to
        // false, so dry runs, no-op returns and failures before a write report no change.
        var summary = ModelEditValidation.Summarize(1, success ? 1 : 0, dryRun, commit, commitResult, anyChanged, commitError, 0);
        return new ManagePhasesResultDto(summary, action, success, message, before, after, phases);
    }
}

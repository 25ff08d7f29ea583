using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>Runs a member's planned splits one step at a time. A step that reports a
/// failure or throws stops the run, and the steps already done stay counted in the result
/// instead of being lost, so a partly split member is reported as "partial" rather than
/// as a plain failure.</summary>
internal static class MemberSplitSteps
{
    /// <summary>One step's verdict: whether it changed the model, and its failure text if
    /// it failed.</summary>
    public readonly record struct StepResult(bool Changed, string? Failure);

    /// <summary>What one pass of cuts did.</summary>
    public sealed record RunResult(int Planned, int Done, bool Changed, string? Failure)
    {
        /// <summary>"split" when no step failed; "failed" when a step failed with nothing
        /// done and nothing changed; "partial" otherwise.</summary>
        public string Outcome =>
            Failure == null ? "split" : Done <= 0 && !Changed ? "failed" : "partial";
    }

    /// <param name="step">0-based step index → the outcome of that step.</param>
    /// <param name="onThrow">Called with the step index and the exception when a step
    /// throws.</param>
    public static RunResult Run(
        int planned,
        IReadOnlyList<string> sources,
        Func<int, StepResult> step,
        Action<int, Exception>? onThrow = null)
    {
        var done = 0;
        var changed = false;
        string? failure = null;

        for (var step_index = 0; step_index < planned; step_index++)
        {
            try
            {
                var r = step(step_index);
                // Changed is merged before the failure check, so a failing step that still altered
                // the model makes the outcome "partial" rather than "failed".
                changed |= r.Changed;
                if (r.Failure != null)
                {
                    failure = r.Failure;
                    break;
                }
                // Done counts only steps that returned no failure. A failing or throwing step is
                // never counted, though its Changed flag may be.
                done++;
            }
            catch (Exception ex)
            {
                // Sources may be shorter than planned. The fallback label is 1-based, so step
                // index 2 without a source reads "split 3".
                var source = step_index < sources.Count
                    ? sources[step_index]
                    : "split " + (step_index + 1).ToString(CultureInfo.InvariantCulture);
                failure = $"Operation.Split threw at {source}: {ex.Message}";
                // The failure text is already set when the callback runs, and the loop stops after
                // it, so later steps never run.
                onThrow?.Invoke(step_index, ex);
                break;
            }
        }

        // With planned at 0 or below no step runs, and the result is Done 0 with no failure, which
        // reads as "split".
        return new RunResult(planned, done, changed, failure);
    }

    /// <summary>The message for one member's row: the failure with how many splits were
    /// made and whether the model changed, or the number of pieces and points.</summary>
    public static string RowMessage(RunResult r, int pieces) =>
        r.Failure != null
            ? $"{r.Failure} {r.Done} of {r.Planned} split(s) were made{(r.Changed || r.Done > 0 ? "; the model HAS changed (undo in Tekla, or fix by hand) and is not committed unless commit=true" : "; nothing changed")}."
            : $"Split into {pieces} piece(s) at {r.Planned} point(s) and read back.";

    /// <summary>
    /// The prose that closes the call: counts of split, refused, skipped, partial, failed
    /// and warned members, taken from the finished rows.
    /// </summary>
    public static string CallMessage(IReadOnlyList<SplitMemberDto> rows, IReadOnlyList<string> globalProblems, bool dryRun)
    {
        // In a dry run rows carry "would_split" instead of "split", so this count only feeds the
        // non-dry-run text and the GUID note.
        var split = rows.Count(r => r.Outcome == "split");
        var text = dryRun
            ? $"DRY RUN: {rows.Count(r => r.Outcome == "would_split")} of {rows.Count} member(s) would be split " +
              $"({rows.Where(r => r.Outcome == "would_split").Sum(r => r.SplitPoints?.Count ?? 0)} cut(s)); nothing was changed. " +
              "Re-run with dryRun=false (and commit=true; confirm=true when more than 3 members) to apply."
            : $"{split} of {rows.Count} member(s) split.";

        var refused = rows.Count(r => r.Outcome == "refused");
        // Global problems alone trigger the refusal sentence, even when no row is refused.
        if (refused > 0 || globalProblems.Count > 0)
            text += $" THE CALL WOULD BE REFUSED as a whole (nothing is split when any member is refused): {refused} member(s) refused" +
                    (globalProblems.Count > 0 ? "; " + string.Join(" ", globalProblems) : ".");

        var skipped = rows.Count(r => r.Outcome == "skipped");
        if (skipped > 0)
            text += $" {skipped} member(s) were skipped: no split point applies to them.";

        var partial = rows.Count(r => r.Outcome == "partial");
        // Partial splits are prepended rather than appended, so the warning about a changed model
        // leads the message.
        if (partial > 0)
            text = $"WARNING: {partial} member(s) were split only partly: a later split failed and the model HAS changed (see each member). " + text;

        var failed = rows.Count(r => r.Outcome == "failed");
        if (failed > 0)
            text += $" {failed} member(s) failed on their first split and are unchanged.";

        // A row whose attached and geometry checks both warn is counted once.
        var unknown = rows.Count(r => CutVerification.IsWarning(r.AttachedCheck) || CutVerification.IsWarning(r.GeometryCheck));
        if (unknown > 0)
            text += $" WARNING on {unknown} member(s): see attachedCheck and geometryCheck (attachedCheck only counts; it cannot see an object left at its old position).";

        if (!dryRun && split > 0)
            text += " Which piece kept the original GUID is in each piece's keptOriginalGuid (live, 2026-10-08: piece 0, the one from the original start); attached bolts, welds and cuts are counted, not re-positioned: check them.";

        var reassigned = rows.Where(r => r.Reassigned is { Count: > 0 }).ToList();
        // The polybeam note depends only on a row having AttachedByPiece. The reassigned total
        // sums only rows with a non-empty Reassigned list, so it can be 0.
        if (rows.Any(r => r.AttachedByPiece is not null))
            text += dryRun
                ? " A polybeam puts each weld and bolt group on the piece it lies on (attachedByPiece); one spanning a split point stays where Tekla puts it."
                : $" On polybeams each weld and bolt group was put on the piece it lies on; {reassigned.Sum(r => r.Reassigned.Count)} needed a look (see each member's reassigned).";

        return text;
    }
}

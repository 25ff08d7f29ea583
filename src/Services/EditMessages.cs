using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The exact sentences the edit tools put into their "summary" fields, kept in one place so the wording
/// is decided once and reused by the create, modify, delete, add-to-assembly and cut/fitting wirings.
///
/// Every message leads with the count, then says what failed and whether the change was saved. A dry
/// run leads with "DRY RUN:" and ends with "nothing was changed", so a preview is never read as a result.
/// The save clause comes from <see cref="Tail"/>: "committed", "nothing needed changing", the failed
/// commit, or "NOT committed yet (obdedor_commit_changes commits)" so the tool that saves is named.
/// </summary>
internal static class EditMessages
{
    /// <summary>"14" alone, or "14 of 16" when some failed, so the two never read alike.</summary>
    public static string Count(int succeeded, int requested) =>
        succeeded == requested
            ? requested.ToString(CultureInfo.InvariantCulture)
            : string.Format(CultureInfo.InvariantCulture, "{0} of {1}", succeeded, requested);

    /// <summary>
    /// The clause that answers for the save: "nothing was changed" for a dry run, "committed" once the change
    /// is saved, "nothing needed changing" when the request had nothing to do, the failed commit when the
    /// status names it, and the pending warning that names obdedor_commit_changes otherwise. Read off the
    /// outcome rather than passed through, one less thing that can disagree with what happened.
    /// </summary>
    public static string Tail(EditSummaryDto summary)
    {
        // The dry-run check comes first, so a preview never reports "committed" even if the flag
        // is set.
        if (summary.DryRun)
        {
            return "nothing was changed";
        }

        if (summary.Committed)
        {
            return "committed";
        }

        // A null status is read as empty, so it falls through to "nothing was changed" rather than
        // throwing.
        var status = summary.Status ?? string.Empty;
        if (status.Contains("No changes were needed"))
        {
            return "nothing needed changing";
        }

        // Checked after "No changes were needed" and before "NOT committed", so a status naming
        // both a no-op and CommitChanges reads as a no-op, and a failed commit that also says "NOT
        // committed" still reads as a failure.
        if (status.Contains("CommitChanges"))
        {
            // The commit itself failed: the model has to retry the commit rather than fix a part.
            return "the commit FAILED (see summary.status)";
        }

        // Any status that names neither a commit failure nor a pending save ends as "nothing was
        // changed", so an unrecognised status never claims a save.
        return status.Contains("NOT committed") ? "NOT committed yet (obdedor_commit_changes commits)" : "nothing was changed";
    }

    /// <summary>"; 2 failed (see results)", or empty when nothing failed, for a listing of the given name.</summary>
    public static string Failures(EditSummaryDto summary, string rows = "results") =>
        summary.Failed > 0
            ? string.Format(CultureInfo.InvariantCulture, "; {0} failed (see {1})", summary.Failed, rows)
            : string.Empty;

    /// <summary>
    /// "4 beams, 1 plate": the kinds counted case-insensitively, the most common first, at most six of them,
    /// so the summary says what was made without the rows being opened.
    /// </summary>
    public static string Kinds(IEnumerable<string> kinds)
    {
        // Blank kinds are dropped before grouping; ties in count sort by key ordinally, so the
        // order is stable across runs. The key shown is the first spelling met in its group.
        var groups = kinds.Where(k => !string.IsNullOrWhiteSpace(k))
                .GroupBy(k => k, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .ToList();
        var text = string.Join(", ", groups.Take(6)
                .Select(g => string.Format(CultureInfo.InvariantCulture, "{0} {1}", g.Count(), Plural(g.Key, g.Count()))));
        // Seven kinds show six and then ", ..."; six or fewer show all with no ellipsis.
        return groups.Count > 6 ? text + ", ..." : text;
    }

    /// <summary>
    /// "beam" -> "beams", "box" -> "boxes": "es" after s, x, ch or sh, "s" otherwise. A count of one or an
    /// empty noun is returned as it is.
    /// </summary>
    public static string Plural(string noun, int count)
    {
        // An empty noun is returned before ToLowerInvariant, and a count of zero still pluralises:
        // "0 beams".
        if (count == 1 || noun.Length == 0)
        {
            return noun;
        }

        var lower = noun.ToLowerInvariant();
        // Only the ending is tested, so "bush" gives "bushes" and "plate" gives "plates";
        // irregular nouns are not handled.
        return lower.EndsWith("s", StringComparison.Ordinal) ||
               lower.EndsWith("x", StringComparison.Ordinal) ||
               lower.EndsWith("ch", StringComparison.Ordinal) ||
               lower.EndsWith("sh", StringComparison.Ordinal)
            ? noun + "es"
            : noun + "s";
    }

    /// <summary>
    /// obdedor_model_create_parts: nothing was created when the plan had problems; otherwise the count, the kinds
    /// made, the failures, the save, and the items that did not run because the time budget ran out.
    /// </summary>
    public static string Create(CreatePartsResultDto result)
    {
        var summary = result.Summary;

        // Problems win over every other state, including a dry run.
        if (result.Problems.Count > 0)
        {
            // A rejected plan saves nothing, so the summary must not be read as a half-built state: the good
            // entries it counts hold no ids, and a reader summarising "created" from this sentence would
            // be describing parts that do not exist.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Nothing was created: {0} problem(s) to fix (see problems).",
                result.Problems.Count);
        }

        // Only successful rows are counted by kind, so "(3 beams)" beside "3 of 5" describes what
        // exists, not what was asked for.
        var kinds = Kinds(result.Parts.Where(p => p.Success).Select(p => p.Type));
        var suffix = kinds.Length == 0 ? string.Empty : " (" + kinds + ")";
        if (!summary.DryRun)
        {
            return "Created " + Count(summary.Succeeded, summary.Requested) + " part(s)" + suffix + Failures(summary, "parts") + "; " + Tail(summary) + "." +
                   DetailSpecs.NotRunSentence(
                       result.Parts.Where(p => !p.Success &&
                                               p.Message == "Not run: the plan's time budget (maxSeconds) ran out before this item; nothing of it was created.").Select(p => p.Index).ToList());
        }

        // A dry run carries no failure clause here, unlike Modify and Plane, so a preview of 3 of
        // 5 says only "3 of 5".
        return "DRY RUN: would create " + Count(summary.Succeeded, summary.Requested) + " part(s)" + suffix + "; nothing was changed.";
    }

    /// <summary>
    /// obdedor_model_modify_parts: the summary names the kind of edit before a model walks the rows. The
    /// changed-field names are the distinct ones across the rows, at most six of them.
    /// </summary>
    public static string Modify(ModifyPartsResultDto result)
    {
        var summary = result.Summary;
        var changed = result.Results.SelectMany(r => r.Changes).Select(c => c.Field).Distinct(StringComparer.Ordinal).ToList();
        // Distinct is ordinal, so "Profile" and "profile" would both be listed.
        var suffix = changed.Count == 0 ? string.Empty : " (" + string.Join(", ", changed.Take(6)) + (changed.Count > 6 ? ", ..." : string.Empty) + ")";

        // A request over assemblies is answered in "assemblies", not "parts".
        var noun = ModifyNoun(result.Results);
        if (!summary.DryRun)
        {
            return "Modified " + Count(summary.Succeeded, summary.Requested) + " " + noun + suffix + Failures(summary) + "; " + Tail(summary) + ".";
        }

        return "DRY RUN: " + Count(summary.Succeeded, summary.Requested) + " " + noun + " would change" + suffix + Failures(summary) + "; nothing was changed.";
    }

    /// <summary>
    /// "part(s)" when no row is an assembly, "object(s)" when only some are, and "assembly" or "assemblies"
    /// when every row is one.
    /// </summary>
    internal static string ModifyNoun(IReadOnlyList<ModifyPartResultDto> rows)
    {
        // Type is compared case-insensitively against "Assembly"; an empty row list yields
        // "part(s)".
        var assemblies = rows.Count(r => string.Equals(r.Type, "Assembly", StringComparison.OrdinalIgnoreCase));
        if (assemblies == 0)
        {
            return "part(s)";
        }

        if (assemblies != rows.Count)
        {
            return "object(s)";
        }

        // "assembly" is singular only for exactly one row; with every row an assembly any other
        // count reads "assemblies".
        return rows.Count == 1 ? "assembly" : "assemblies";
    }

    /// <summary>
    /// obdedor_model_plane_operations: names the operation and the plane through its origin. For a fitting the
    /// clause also says how many parts were fitted at the start and at the end and how far their length
    /// changed, since the length is what a model has to recheck against a member list.
    /// </summary>
    public static string Plane(PlaneOperationsResultDto result)
    {
        var summary = result.Summary;
        var isFitting = result.Operation == "Fitting";
        var operation = isFitting ? "a fitting" : "a cut plane";
        // "0.#" rounds each coordinate to one decimal, so 1234.56 shows as 1234.6 and 5.0 as 5.
        var plane = string.Format(CultureInfo.InvariantCulture, "the plane through ({0:0.#}, {1:0.#}, {2:0.#})", result.Origin.X, result.Origin.Y, result.Origin.Z);
        var suffix = string.Empty;
        if (isFitting)
        {
            var observed = result.Results.Where(r => r.Success).ToList();
            // Ends other than exactly "start" or "end" are counted in neither, so the two numbers
            // can sum to less than the fitted parts.
            var start = observed.Count(r => r.End == "start");
            var end = observed.Count(r => r.End == "end");
            var changes = observed.Where(r => r.LengthChange.HasValue).Select(r => r.LengthChange!.Value).ToList();
            var parts = new List<string>();
            if (start + end > 0)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} at the start, {1} at the end", start, end));
            }

            if (changes.Count > 0)
            {
                var min = changes.Min();
                var max = changes.Max();
                // A spread under 0.05 mm is shown as one value; for example -5.02 and -4.98 both
                // read "length change -5 mm".
                parts.Add(Math.Abs(max - min) < 0.05
                    ? string.Format(CultureInfo.InvariantCulture, "length change {0} mm", Signed(min))
                    : string.Format(CultureInfo.InvariantCulture, "length change {0} to {1} mm", Signed(min), Signed(max)));
            }

            suffix = parts.Count == 0 ? string.Empty : " (" + string.Join("; ", parts) + ")";
        }

        return summary.DryRun
            ? "DRY RUN: " + Count(summary.Succeeded, summary.Requested) + " part(s) would get " + operation + " at " + plane + suffix +
              Failures(summary) + "; nothing was changed."
            : Count(summary.Succeeded, summary.Requested) + " part(s) got " + operation + " at " + plane + suffix + Failures(summary) +
              "; " + Tail(summary) + ".";
    }

    /// <summary>"+78.6", "-5", "0": the sign a length change is read with, at most one decimal.</summary>
    public static string Signed(double value)
    {
        // Rounding before the sign test keeps 0.04 and -0.04 from showing as "+0" or "-0"; both
        // give "0".
        var rounded = Math.Round(value, 1);
        if (rounded > 0)
        {
            return "+" + rounded.ToString("0.#", CultureInfo.InvariantCulture);
        }

        return rounded != 0
            ? rounded.ToString("0.#", CultureInfo.InvariantCulture)
            : "0";
    }

    /// <summary>
    /// obdedor_model_add_to_assembly: the parts added, the ones that were already in the assembly, the
    /// failures and the save, so a mixed run does not read as a clean one.
    /// </summary>
    public static string Assembly(AddToAssemblyResultDto result, int added, int already, string mainPart)
    {
        var summary = result.Summary;
        // The "already in it" clause is added before the failures, and neither is counted in the
        // added number the caller passes.
        var failures = (already > 0 ? string.Format(CultureInfo.InvariantCulture, "; {0} already in it", already) : string.Empty) + Failures(summary);
        return summary.DryRun
            ? string.Format(CultureInfo.InvariantCulture, "DRY RUN: would add {0} part(s) to the assembly of {1}{2}; nothing was changed.", added, mainPart, failures)
            : string.Format(CultureInfo.InvariantCulture, "Added {0} part(s) to the assembly of {1}{2}; {3}.", added, mainPart, failures, Tail(summary));
    }

    /// <summary>
    /// The sentence for making a part the main part of its assembly.
    /// </summary>
    public static string MainPart(AddToAssemblyResultDto result, string part, string? before)
    {
        var summary = result.Summary;
        var was = before == null ? string.Empty : " (was " + before + ")";

        // A no-op is a success, but it changed nothing: the reply would otherwise read as a change.
        // Decided on the ids the current and the requested main part resolved to, not the request string.
        if (result.MainPartChange is { Before: { } resolvedBefore, Requested: { } resolvedRequested })
        {
            if (resolvedBefore.Id == resolvedRequested.Id)
            {
                return part + " is the main part already; nothing to do.";
            }
        }

        if (summary.DryRun)
        {
            return "DRY RUN: would make " + part + " the main part of its assembly" + was +
                   "; nothing was changed. The assembly mark may change at the next numbering (not run here), and the assembly's drawing should be updated after it.";
        }

        // A run with no success reports the failure and omits the "was" clause and the numbering
        // note, since nothing changed.
        return summary.Succeeded != 0
            ? "Made " + part + " the main part of its assembly" + was + "; " + Tail(summary) + ". The assembly mark may change at the next numbering (not run here), and the assembly's drawing should be updated after it."
            : "Did not make " + part + " the main part" + Failures(summary) + "; " + Tail(summary) + ".";
    }

    /// <summary>
    /// obdedor_model_delete_objects: the objects deleted, those already removed with a part deleted before them,
    /// the attached objects that went along, and the joined parts that stay in the model.
    /// </summary>
    public static string Delete(DeleteObjectsResultDto result)
    {
        var summary = result.Summary;

        // Parts joined to a deleted part stay in the model; they are named here so the model does not have
        // to read the rows to find them.
        var remaining = result.RemainingJoined is { Count: > 0 } r ? RemainingSentence(r) : string.Empty;
        // Only true counts; a null AlreadyDeleted is not treated as already deleted.
        var alsoDeleted = result.Results.Count(r => r.AlreadyDeleted == true);
        if (summary.DryRun)
        {
            return "DRY RUN: would delete " + Count(summary.Succeeded, summary.Requested) + " object(s)" + (alsoDeleted > 0 ? string.Format(CultureInfo.InvariantCulture, " ({0} of them attached to a part also listed, which may take them with it)", alsoDeleted) : string.Empty) + Failures(summary) + "; nothing was changed." + remaining;
        }

        // Rows already removed with an earlier part are also counted as succeeded, so they are
        // subtracted to get those deleted by their own call; for example 8 succeeded with 3
        // already gives "5 by their own delete, 3 already removed".
        var selfDeleted = summary.Succeeded - alsoDeleted;
        return string.Format(CultureInfo.InvariantCulture, "Deleted {0} object(s)", Count(summary.Succeeded, summary.Requested)) +
               (alsoDeleted > 0 ? string.Format(CultureInfo.InvariantCulture, " ({0} by their own delete, {1} already removed with a part deleted before them: alreadyDeleted)", selfDeleted, alsoDeleted) : string.Empty) +
               (result.AlsoDeleted?.Count > 0 ? string.Format(CultureInfo.InvariantCulture, "; {0} attached object(s) not listed went with them (alsoDeleted)", result.AlsoDeleted.Count) : string.Empty) + Failures(summary) + "; " + Tail(summary) + "." + remaining;
    }

    /// <summary>" 6 part(s) welded to the deleted part(s) stay in the model (Beam 12 HEA200, ...): ...".</summary>
    private static string RemainingSentence(IReadOnlyList<RemainingJoinedPartDto> remaining) =>
        string.Format(CultureInfo.InvariantCulture,
            " {0} part(s) {1} the deleted part(s) stay in the model ({2}{3}): delete them too if they are not wanted (remainingJoined); they are not deleted automatically.",
            remaining.Count,
            JoinedWords(remaining),
            string.Join(", ", remaining.Take(5).Select(p => string.Format("{0} {1} {2}", p.Type, p.Id, p.Profile).Trim())),
            remaining.Count > 5 ? ", ..." : string.Empty);

    /// <summary>
    /// How the remaining parts stay joined, read off what was actually found: "welded to" for welds,
    /// "bolted to" for bolt groups, "made by a component on" for components, and "joined to" otherwise.
    /// </summary>
    internal static string JoinedWords(IReadOnlyList<RemainingJoinedPartDto> remaining)
    {
        // The Via strings are matched exactly for "weld" and "bolt group", but by prefix for
        // components, so any "component..." entry counts.
        var joins = remaining.SelectMany(r => r.Via).ToList();
        var prefix = new List<string>();
        if (joins.Contains("weld"))
        {
            prefix.Add("welded");
        }

        if (joins.Contains("bolt group"))
        {
            prefix.Add("bolted");
        }

        var joinWord = prefix.Count == 0
            ? string.Empty
            : string.Join(" or ", prefix) + " to";
        // Components are appended after weld and bolt words, giving for example "welded or bolted
        // to or made by a component on".
        if (joins.Any(v => v.StartsWith("component", StringComparison.Ordinal)))
        {
            return joinWord.Length == 0 ? "made by a component on" : joinWord + " or made by a component on";
        }

        // With no recognised join kind the wording falls back to the neutral "joined to".
        return joinWord.Length == 0 ? "joined to" : joinWord;
    }
}

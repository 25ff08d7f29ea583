using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The refusal when an undo would erase later work. A run's undo rewrites what the run
/// created and changed to the values they had BEFORE it; objects edited since the run
/// would otherwise be silently reverted. The run's fingerprints are that test: recorded
/// when the change was made, and an object whose current values no longer match has been
/// edited since. Undoing then needs an explicit confirmation. Pure (the wording and the
/// comparison), so the refusal can be shown without Tekla.
/// </summary>
public static class UndoDriftGuard
{
    /// <summary>How many offending objects are named before the rest are summarised.</summary>
    public const int MaxListed = 5;

    /// <summary>The <c>confirm</c> kind a drift refusal is answered with.</summary>
    public const string ConfirmKind = "undoChanged";

    /// <summary>
    /// Every object the run recorded that no longer has the values the run left it with,
    /// as short sentences (at most three changed properties each): type, addressed name,
    /// and what differs.
    /// </summary>
    public static List<string> ChangedSince(PlanHistoryEntry entry, IReadOnlyDictionary<string, Dictionary<string, string>> current)
    {
        var changed = new List<string>();
        foreach (var entrySet in entry.Fingerprints)
        {
            // An object missing from the current values, or with null values, is skipped rather
            // than counted as changed, so only objects that can be compared can block the undo.
            if (!current.TryGetValue(entrySet.Key, out var now) || now is null)
            {
                continue;
            }
            var differences = PlanUndoPlanner.Differences(entrySet.Value, now);
            if (differences.Count == 0)
            {
                continue;
            }
            // Fingerprints without a "type" value are labelled "object".
            var type = entrySet.Value.TryGetValue("type", out var t) ? t : "object";
            // Only the first three differences are shown, for example "A1 (beam): x; y; z" even
            // when there are five.
            changed.Add($"{entrySet.Key} ({type}): {string.Join("; ", differences.Take(3))}");
        }
        return changed;
    }

    /// <summary>The changed objects as the question and the refusal list them: at most <see cref="MaxListed"/>, then how many more.</summary>
    public static string Listed(IReadOnlyList<string> changed)
        => string.Join(" | ", changed.Take(MaxListed)) + (changed.Count > MaxListed ? $" ({(changed.Count - MaxListed).ToString(CultureInfo.InvariantCulture)} more)" : string.Empty);

    /// <summary>The confirm question word for word (the run's own summary, what came after it, and the count that would be reverted).</summary>
    public static string Question(string label, string model, IReadOnlyList<string> changed, int objectCount, bool commit)
        => $"{changed.Count.ToString(CultureInfo.InvariantCulture)} object(s) that {label} created or modified on model {model} were edited since the run: "
           + Listed(changed) + $". Undo the run anyway ({objectCount.ToString(CultureInfo.InvariantCulture)} object(s)), overwriting those edits, " + (commit ? "then commit" : "left uncommitted") + "?";

    /// <summary>The refusal text naming the run that was not undone (<c>null</c> when nothing changed).</summary>
    public static string? Refusal(string runId, IReadOnlyList<string> changed)
        => changed.Count == 0
            ? null
            : $"Run '{runId}' was not undone: {changed.Count.ToString(CultureInfo.InvariantCulture)} object(s) it created or modified were edited since the run: {Listed(changed)}. Nothing was changed. Ask the user whether to overwrite those edits; on a yes, call again with overwriteChanged=true (and confirm=true). Or undo the later change first (list=true shows the later runs).";
}

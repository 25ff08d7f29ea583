using System;
using System.Collections.Generic;
using System.Linq;
namespace TeklaMcpServer.Services;

/// <summary>
/// Names the changes of a script tool's commit that its own observation did not see, by comparing
/// the commit's model change events against the identifiers the run recorded.
/// </summary>
public static class ScriptEventCheck
{
    /// <summary>
    /// How long the check waits for the commit's change events to arrive after the script finished.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Object types whose changes follow from the members a commit writes (an assembly carrying its
    /// parts), so they are never named as unseen.
    /// </summary>
    private static readonly HashSet<string> FollowerTypes = new(StringComparer.Ordinal) { "Assembly" };

    /// <summary>
    /// The objects of <paramref name="items"/> that were not in <paramref name="seen"/>, counted by
    /// type, one per object (the first change names it). Only <c>OBJECT_INSERT</c>,
    /// <c>OBJECT_MODIFY</c> and <c>OBJECT_DELETE</c> changes count, and none of the types
    /// <see cref="FollowerTypes"/> names. Null when there are none.
    /// </summary>
    public static Dictionary<string, int>? Unseen(IEnumerable<ModelChangeTap.Item> items, IEnumerable<string> seen)
    {
        var recorded = new HashSet<string>(seen, StringComparer.OrdinalIgnoreCase);
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Items with no identifier, follower types, recorded identifiers and objects already
            // counted are all skipped; the first change of an object decides it, even one of a
            // type not counted.
            if (item.Guid.Length == 0 || FollowerTypes.Contains(item.Type) || recorded.Contains(item.Guid) || !reported.Add(item.Guid))
            {
                continue;
            }
            // Only insert, modify and delete count; because the identifier was already added to
            // the reported set above, a later counted change of the same object is skipped too.
            if (item.Change is not ("OBJECT_INSERT" or "OBJECT_MODIFY" or "OBJECT_DELETE"))
            {
                continue;
            }
            var type = item.Type.Length == 0 ? "object" : item.Type;
            // An empty type name is counted under "object".
            counts[type] = counts.TryGetValue(type, out var count) ? count + 1 : 1;
        }
        // Null rather than an empty dictionary, so Describe's null test means nothing was unseen.
        return counts.Count == 0 ? null : counts;
    }

    /// <summary>
    /// The cross-check's wording and the observation for what it found: five outcomes, told apart by
    /// whether the run committed, whether the events are followed, whether they arrived and whether
    /// they name unseen objects. The observation is given only on an outcome that names unseen writes.
    /// </summary>
    public static (string Summary, string? Observation) Describe(bool committed, bool watched, bool arrived, int batches, Dictionary<string, int>? unseen, int dropped)
    {
        // The checks run in order: committed, then watched, then arrived; only the last outcome
        // returns an observation.
        if (!committed)
        {
            return ("not cross-checked: Tekla sends its model change events only on a commit, and this run did not commit", null);
        }
        if (!watched)
        {
            return ("not cross-checked: this server does not follow Tekla's model change events (calls.watchModelChanges off, or no connection yet)", null);
        }
        if (!arrived)
        {
            return ($"not cross-checked: no model change event arrived within {Wait.TotalSeconds:0} s of the commit", null);
        }
        if (unseen is null)
        {
            return ($"the commit's model change events ({batches} batch(es)) name nothing the record did not see{(dropped > 0 ? $" ({dropped} event entries over the {ModelChangeTap.MaxItems} kept were not compared)" : string.Empty)}", null);
        }

        var total = unseen.Values.Sum();
        // At most six types are named, the largest counts first and ties in ordinal name order, so
        // the wording is the same from run to run.
        var sample = string.Join(", ", unseen.OrderByDescending(u => u.Value).ThenBy(u => u.Key, StringComparer.Ordinal)
            .Take(6).Select(u => $"{u.Value} {u.Key}"));
        var message = $"the commit's model change events name {total} object(s) the record did not see ({sample}): changed by a write the recorder does not see, or made by a component the script inserted (those come and go with it); their changes are not undoable";
        return (message, message);
    }
}

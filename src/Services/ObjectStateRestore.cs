using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace TeklaMcpServer.Services;

/// <summary>
/// Puts a trial's writes back by writing the value that was there before.
///
/// A restore goes by the same path as the write. Each requested path is resolved on the LIVE target,
/// and its value is written straight back through the property chain. Anything that still differs
/// after that is written back member by member, from the recorded leaf value. A list that has the
/// same item count as before is restored item by item, through the record's own PropertyInfos. A
/// list whose item count changed cannot be put back item by item, so it is named as unrestored
/// rather than half-done.
/// </summary>
public static class ObjectStateRestore
{
    /// <summary>Restores <paramref name="target"/> to <paramref name="before"/>.</summary>
    public static RestoreReport Restore(object target, ObjectState before, IReadOnlyList<(PropertyPath Path, object? Value)> requested, PropertyPathResolver resolver)
    {
        // Members put back by the second pass and by list restoration, beyond the requested paths
        // themselves.
        var extra = new List<string>();
        var cannot = new List<string>();
        var notes = new List<string>();

        // Each requested path is written back first, from the value given for it.
        foreach (var (path, value) in requested)
        {
            try
            {
                // Resolution is against the live target, so a path whose chain no longer exists
                // now lands in cannot instead of throwing.
                var resolution = resolver.Resolve(target, path, out var resolveError);
                if (resolution is null)
                {
                    cannot.Add(path + ": " + resolveError);
                    continue;
                }
                // Snapshot is taken so the target does not share the caller's value; a point
                // written back here is a fresh copy.
                PropertyPathResolver.Write(target, resolution.Chain, PropertyValueConverter.Snapshot(value, resolution.Kind, resolver.Point));
            }
            catch (Exception writeFailure)
            {
                // A throwing write is named as unrestored and the loop goes on, so one bad path
                // does not stop the others.
                cannot.Add(path + ": writing the original back threw (" + PropertyPathResolver.Unwrap(writeFailure).Message + ")");
            }
        }

        // Whatever still differs after that is written back member by member. List items are
        // handled below.
        var remaining = ObjectState.Diff(before, ObjectState.Capture(target, resolver), requested.Select(r => r.Path.Text));
        // Requested paths are left out of the diff because they were just written; the remaining
        // members with an index bracket are list items, handled by RestoreList.
        foreach (var difference in remaining.Where(d => d.Member.IndexOf('[') < 0))
        {
            // Null means written, which counts as extra; an empty string means nothing addressable
            // and is dropped silently; any other text becomes a note.
            var failure = RestoreLeaf(target, difference, resolver);
            if (failure is null)
            {
                extra.Add(difference.Member);
            }
            else if (failure.Length > 0)
            {
                notes.Add(difference.Member + ": " + failure);
            }
        }

        // Lists: the record holds every item's property values, so an unchanged count is restored by
        // writing those values back through the same PropertyInfos.
        var listRoots = remaining.Select(d => d.Member)
                                 .Where(m => m.IndexOf('[') > 0)
                                 .Select(m => m.Substring(0, m.IndexOf('[')))
                                 .Distinct(StringComparer.Ordinal)
                                 .ToList();
        // A member such as "Holes[2].Type" yields the root "Holes" once, however many of its items
        // differ.
        foreach (var listName in listRoots)
        {
            if (before.Lists.TryGetValue(listName, out var record))
            {
                RestoreList(target, record, resolver, extra, notes);
            }
            else
            {
                // A list not held in the record has no per-item values to write back, so it is
                // only noted.
                notes.Add(listName + ": its items are not settable here (not a recorded list of objects); Modify() may recompute them.");
            }
        }

        return new RestoreReport(extra, cannot, notes);
    }

    /// <summary>
    /// Writes one differing member's recorded leaf value back through its chain. Returns null when
    /// the value was written. Returns the empty string when there is nothing addressable to write
    /// back. Otherwise returns the reason it could not be written, which is reported against the
    /// member rather than counted as having been put back.
    /// </summary>
    private static string? RestoreLeaf(object target, MemberDifference difference, PropertyPathResolver resolver)
    {
        PropertyPath path;
        try
        {
            // A member name the path syntax rejects cannot be resolved, so it is skipped rather
            // than reported.
            path = PropertyPathSyntax.Parse(difference.Member, difference.Member);
        }
        catch (ModelEditValidationException)
        {
            return string.Empty;                          // not addressable here
        }

        PropertyPathResolution? resolved;
        try
        {
            // Any resolve failure, thrown or returned, means nothing addressable, not a failed
            // restore.
            resolved = resolver.Resolve(target, path, out _);
        }
        catch
        {
            resolved = null;
        }
        if (resolved is null)
        {
            return string.Empty;
        }

        // Only leaves a request could carry are written back; a null or unknown leaf becomes the
        // reason text.
        var requested = ToRequested(difference.Before);
        if (requested is null)
        {
            return "the original " + Describe(difference.Before) + " cannot be written back by this tool.";
        }
        // Going through Convert with the resolved leaf type lets an enum recorded by name, or a
        // long, reach the property as its own type.
        var leaf = PropertyValueConverter.Convert(requested, resolved.LeafType, resolved.Kind, resolver.Point, out var convertError);
        if (convertError is not null)
        {
            return "the original " + Describe(difference.Before) + " cannot be written back (" + convertError + ")";
        }

        try
        {
            PropertyPathResolver.Write(target, resolved.Chain, leaf);
            return null;
        }
        catch (Exception writeFailure)
        {
            return "writing the original back threw (" + PropertyPathResolver.Unwrap(writeFailure).Message + ")";
        }
    }

    private static void RestoreList(object target, ObjectState.ListRecord record, PropertyPathResolver resolver, List<string> extra, List<string> notes)
    {
        var property = ObjectState.MostDerivedProperties(target.GetType()).FirstOrDefault(p => p.Name == record.Name);
        System.Collections.IList? live;
        try
        {
            live = property?.GetValue(target) as System.Collections.IList;
        }
        catch (Exception listReadFailure)
        {
            notes.Add(record.Name + ": reading it threw (" + PropertyPathResolver.Unwrap(listReadFailure).Message + "); its items were not restored.");
            return;
        }
        // A changed item count means the indexes no longer line up with the record, so no item is
        // touched at all.
        if (property is null || live is null || live.Count != record.Items.Count)
        {
            notes.Add(record.Name + ": it now has " + (live is null ? "no list" : live.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " item(s)") + " against " + record.Items.Count + " before; its items were not restored.");
            return;
        }

        var setItem = false;
        for (var index = 0; index < live.Count; index++)
        {
            var item = live[index];
            // A null live item has no properties to set; its recorded values are passed over.
            if (item is null)
            {
                continue;
            }
            foreach (var recorded in record.Items[index])
            {
                var name = record.Name + "[" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]." + recorded.Property.Name;
                try
                {
                    // Equal values are left alone so extra names only items that were really
                    // changed back.
                    if (PropertyValueConverter.AreEqual(recorded.Property.GetValue(item), recorded.Value, recorded.Kind, resolver.Point))
                    {
                        continue;
                    }
                    recorded.Property.SetValue(item, PropertyValueConverter.Snapshot(recorded.Value, recorded.Kind, resolver.Point));
                    extra.Add(name);
                    setItem = true;
                }
                catch (Exception itemFailure)
                {
                    notes.Add(name + ": writing the original back threw (" + PropertyPathResolver.Unwrap(itemFailure).Message + ")");
                }
            }
        }
        // The list is assigned back only when an item changed, since a getter may hand out a copy
        // that would otherwise be lost; a read-only list keeps the in-place edits only.
        if (setItem && property.GetSetMethod() is not null)
        {
            try
            {
                property.SetValue(target, live);
            }
            catch (Exception assignFailure)
            {
                notes.Add(record.Name + ": assigning the restored list back threw (" + PropertyPathResolver.Unwrap(assignFailure).Message + ").");
            }
        }
    }

    /// <summary>The value a recorded leaf represents as something a request could carry.</summary>
    public static RequestedValue? ToRequested(object? leaf) => leaf switch
    {
        null => null,
        bool b => new RequestedValue(RequestedValueKind.Bool, Flag: b),
        string s => new RequestedValue(RequestedValueKind.String, s),
        double d when !double.IsNaN(d) && !double.IsInfinity(d) => new RequestedValue(RequestedValueKind.Number, Number: d),
        long or int => new RequestedValue(RequestedValueKind.Number, Number: Convert.ToDouble(leaf, System.Globalization.CultureInfo.InvariantCulture)),
        IDictionary<string, object?> enumObject when enumObject.ContainsKey("enumType") && enumObject.TryGetValue("name", out var name) && name is string enumName =>
            new RequestedValue(RequestedValueKind.String, enumName),
        IDictionary<string, object?> point when point.TryGetValue("x", out var x) && x is double px &&
                                                point.TryGetValue("y", out var y) && y is double py &&
                                                point.TryGetValue("z", out var z) && z is double pz =>
            new RequestedValue(RequestedValueKind.Point, X: px, Y: py, Z: pz),
        _ => null,   // other leaves are reported as a difference, not written back
    };

    private static string Describe(object? leaf) => PropertyValueConverter.AnyToJson(ObjectState.DisplayValue(leaf))?.GetRawText() ?? "null";
}

/*
 * Trims a legend in place so its items, omissions and count summary stay bounded before
 * serialisation. Omissions are trimmed every time. Items are trimmed only above the cap: a
 * prioritised subset is kept in its original order, and count lines summarise every item by kind
 * and profile. The return value is the number of items dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services.Sketch;

/// <summary>
/// Caps a legend payload before it is embedded in a tool result.
/// </summary>
public static class SketchLegendCap {
    public const int MaxItems = 150;
    public const int MaxCountLines = 40;
    public const int MaxOmitted = 50;

    /// <summary>
    /// Caps item descriptors, omissions, and textual count lines.
    /// </summary>
    /// <returns>Number of item descriptors replaced by a capped summary.</returns>
    public static int Apply(SketchLegend legend, int maxItems = MaxItems) {
        // Runs before the item check, so it applies even when items fit; 70 omissions keep the
        // first 50 and set OmittedNotListed to 20.
        if (legend.Omitted.Count > MaxOmitted) {
            legend.OmittedNotListed = legend.Omitted.Count - MaxOmitted;
            legend.Omitted = legend.Omitted.Take(MaxOmitted).ToList();
        }

        var items = legend.Items;
        // An early return leaves ItemsNotListed and ItemCounts null, so JSON omits them.
        if (items.Count <= maxItems)
            return 0;

        // Items with a label position come first, then visible, then cut, then other DrawnAs
        // values, with ties kept by index; the second OrderBy restores the original order.
        var listed = items
            .Select((item, index) => new { item, index })
            .OrderBy(x => x.item.LabelX == null ? 1 : 0)
            .ThenBy(x => x.item.DrawnAs == "visible" ? 0 : x.item.DrawnAs == "cut" ? 1 : 2)
            .ThenBy(x => x.index)
            .Take(maxItems)
            .OrderBy(x => x.index)
            .Select(x => x.item)
            .ToList();
        // SketchLegendItem has no Equals override, so membership is by reference.
        var listedSet = new HashSet<SketchLegendItem>(listed);
        // A blank Role falls back to Kind, and a null Profile groups with an empty one.
        var grouped = items
            .GroupBy(i => (
                Kind: string.IsNullOrWhiteSpace(i.Role) ? i.Kind : i.Role,
                Profile: i.Profile ?? string.Empty))
            .Select(g => new {
                g.Key,
                Count = g.Count(),
                Hidden = g.Count(i => !listedSet.Contains(i)),
            })
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Key.Kind, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Profile, StringComparer.Ordinal)
            .ToList();
        // A group of 12 with 3 dropped reads "beam HEA200: 12 (3 not listed)".
        var counts = grouped
            .Take(MaxCountLines)
            .Select(g => string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0}{1}: {2}{3}",
                g.Key.Kind,
                g.Key.Profile.Length == 0 ? string.Empty : " " + g.Key.Profile,
                g.Count,
                g.Hidden == 0 ? string.Empty : string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    " ({0} not listed)",
                    g.Hidden)))
            .ToList();
        // Groups past the cap collapse into one line, giving at most MaxCountLines + 1 lines.
        if (grouped.Count > MaxCountLines) {
            var rest = grouped.Skip(MaxCountLines).ToList();
            counts.Add(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0} more kind/profile pairs: {1} object(s)",
                rest.Count,
                rest.Sum(g => g.Count)));
        }

        var notListed = items.Count - listed.Count;
        legend.Items = listed;
        legend.ItemsNotListed = notListed;
        legend.ItemCounts = counts;
        return notListed;
    }
}

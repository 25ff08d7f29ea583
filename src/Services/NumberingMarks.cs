using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Mark strings and series arithmetic of the numbering tools, all pure so the logic runs
/// without opening a model. A failed numbering run flags marks with a trailing "(?)", so a
/// series is measured by its placeholder-free values.
/// </summary>
public static class NumberingMarks
{
    /// <summary>
    /// How many final-mismatch objects one response names before summarizing the rest.
    /// </summary>
    public const int MaxNotNumberedListed = 50;

    /// <summary>
    /// Cap on the individually listed numbers of a missingNumbers gap before it is summarized.
    /// </summary>
    public const int MissingListed = 20;

    /// <summary>
    /// The trimmed mark without the trailing "(?)" flag of a failed numbering run.
    /// </summary>
    public static string Clean(string mark)
    {
        string value = (mark ?? string.Empty).Trim();
        // The flag is removed only once and only at the end, so "P1(?)" gives "P1", while "(?)P1"
        // is left unchanged.
        return value.EndsWith("(?)", StringComparison.Ordinal) ? value.Substring(0, value.Length - 3).TrimEnd() : value;
    }

    /// <summary>
    /// A mark whose trailing number is all zeroes (such as "0"): not a usable series value.
    /// </summary>
    public static bool IsPlaceholder(string mark)
    {
        string value = Clean(mark);
        int digits = value.Length;
        while (digits > 0 && char.IsDigit(value[digits - 1])) digits--;
        // A mark with no trailing digits, or an empty one, is not a placeholder; "A0" and "00"
        // are, and "A10" is not.
        return digits < value.Length && value.Substring(digits).All(c => c == '0');
    }

    /// <summary>
    /// The number of `mark` in a series with the given prefix, or null when the mark is not in
    /// that series (other prefix, letters in the number part, no number). Leading zeros ignored.
    /// </summary>
    public static int? Number(string mark, string prefix)
    {
        if (string.IsNullOrWhiteSpace(mark)) return null;
        string value = Clean(mark);
        string pre = (prefix ?? string.Empty).Trim();
        if (pre.Length > 0)
        {
            if (!value.StartsWith(pre, StringComparison.Ordinal)) return null;
            value = value.Substring(pre.Length);
        }
        int i = 0;
        // Non-letter separators such as "-" or "/" between the prefix and the number are skipped;
        // any letter means another series.
        while (i < value.Length && !char.IsDigit(value[i]))
        {
            if (char.IsLetter(value[i])) return null;   // e.g. "B411" under prefix B-: a different series
            i++;
        }
        int end = i;
        while (end < value.Length && char.IsDigit(value[end])) end++;
        // A number must run to the end of the mark, so "12A" or a mark without digits is outside
        // the series.
        if (end == i || end != value.Length) return null;
        // NumberStyles.None rejects signs and spaces; a digit run too large for int gives null
        // instead of throwing.
        return int.TryParse(value.Substring(i, end - i), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : null;
    }

    /// <summary>
    /// The key of a series: its prefix and its configured start number.
    /// </summary>
    internal static string SeriesKey(string prefix, int start) => prefix + "/" + start.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The objects whose mark changed between two collections, with a placeholder or empty mark
    /// before excluded: the record of one whole numbering run. Comparison ignores the "(?)"
    /// flag, a changed flag alone is no renumbering.
    /// </summary>
    public static List<NumberingMarkChangeDto> Changes(IReadOnlyCollection<MarkEntry> before, IReadOnlyCollection<MarkEntry> after)
    {
        // Only the first entry per (Id, Kind) is used, so a duplicate entry never raises an
        // exception from ToDictionary. Objects unnumbered before are left out, since a first mark
        // is no renumbering.
        var old = before.GroupBy(e => (e.Id, e.Kind)).Where(g => !IsPlaceholder(g.First().Mark)).ToDictionary(g => g.Key, g => Clean(g.First().Mark));
        return after
            .Where(e => old.TryGetValue((e.Id, e.Kind), out string b) && b.Length > 0 && !string.Equals(b, Clean(e.Mark), StringComparison.Ordinal))
            .Select(e => new NumberingMarkChangeDto(e.Id, e.Kind, old[(e.Id, e.Kind)], Clean(e.Mark)))
            .OrderBy(c => c.Kind, StringComparer.Ordinal).ThenBy(c => c.Before, StringComparer.Ordinal).ThenBy(c => c.Id).ToList();
    }

    /// <summary>
    /// What the preview of a numbering run tells about the run: how many parts and other objects
    /// without a mark would get their first one and which marks, how many modified objects
    /// ("(?)"-flagged) there are, which objects stay without a mark, and whether the preview
    /// shows no mark change at all while objects stay unnumbered.
    /// </summary>
    public static NumberingOutlookDto Outlook(IReadOnlyCollection<MarkEntry> before, IReadOnlyCollection<MarkEntry> preview)
    {
        // Kind only, not prefix: the comparison of the two collections is per object kind.
        var after = preview?.GroupBy(e => (e.Id, e.Kind)).ToDictionary(g => g.Key, g => g.First().Mark);
        int firstParts = 0, firstAssemblies = 0, modifiedParts = 0, modifiedAssemblies = 0, unnumberedAfter = 0;
        bool changed = false;
        var firsts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (MarkEntry e in before.GroupBy(x => (x.Id, x.Kind)).Select(g => g.First()))
        {
            bool part = e.Kind == "part";
            string second = null;
            // Any cleaned difference for any object marks the preview as changed, including an
            // unnumbered object receiving a mark.
            if (after != null && after.TryGetValue((e.Id, e.Kind), out string m)) { second = m; changed |= !string.Equals(Clean(e.Mark), Clean(m), StringComparison.Ordinal); }
            if (IsPlaceholder(e.Mark) || Clean(e.Mark).Length == 0)
            {
                // An unnumbered object gets its first mark when the preview gives it a real one.
                if (after == null || second != null && !IsPlaceholder(second) && Clean(second).Length > 0)
                {
                    if (part) firstParts++; else firstAssemblies++;
                    // Marks are counted per kind and cleaned mark, so one mark given to three
                    // parts shows as "part P1 x3".
                    if (second != null) { string kieg = e.Kind + " " + Clean(second); firsts[kieg] = firsts.TryGetValue(kieg, out int c) ? c + 1 : 1; }
                }
                else if (second != null) unnumberedAfter++;
            }
            else if (!string.IsNullOrEmpty((e.Mark ?? string.Empty).Trim()) && (e.Mark ?? string.Empty).Trim().EndsWith("(?)", StringComparison.Ordinal))
            {
                if (part) modifiedParts++; else modifiedAssemblies++;
            }
        }
        return new NumberingOutlookDto(after != null, firstParts, firstAssemblies, modifiedParts, modifiedAssemblies, unnumberedAfter,
            firsts.OrderBy(m => m.Key, StringComparer.Ordinal).Take(8).Select(m => m.Value > 1 ? m.Key + " x" + m.Value.ToString(CultureInfo.InvariantCulture) : m.Key).ToList(),
            after != null && !changed && unnumberedAfter > 0);
    }

    /// <summary>
    /// The text of an outlook: what an agent may tell the user instead of guessing, the counts,
    /// which marks the run gives first, and what stays without a mark.
    /// </summary>
    public static string OutlookText(NumberingOutlookDto o, int renumbered)
    {
        string Kinds(int parts, int assemblies) => parts > 0 && assemblies > 0 ? $"{parts} part(s) and {assemblies} assembly(ies)" : parts > 0 ? $"{parts} part(s)" : $"{assemblies} assembly(ies)";
        // When the preview cannot be trusted, first-mark counts are given only if no preview was
        // read, because in that case they are simply every unnumbered object.
        if (o.PreviewShowsNothing || !o.PreviewRead)
        {
            string symptom = o.PreviewShowsNothing
                ? "Existing marks may change: Tekla's preview showed no mark change at all, so it did not show what the run computes."
                : "Existing marks may change: the preview's marks could not be read.";
            var remainder = new List<string>();
            if (!o.PreviewRead && o.FirstMarkParts + o.FirstMarkAssemblies > 0) remainder.Add($"{Kinds(o.FirstMarkParts, o.FirstMarkAssemblies)} have no mark yet");
            if (o.UnnumberedAfter > 0) remainder.Add($"{o.UnnumberedAfter} object(s) have no mark yet");
            if (o.ModifiedParts + o.ModifiedAssemblies > 0) remainder.Add($"{Kinds(o.ModifiedParts, o.ModifiedAssemblies)} were modified since the last numbering (marks ending '(?)')");
            return symptom + (remainder.Count == 0 ? string.Empty : $" Before the run, {string.Join(" and ", remainder)}.");
        }
        var parts2 = new List<string>();
        if (renumbered == 0) parts2.Add("The preview changes no existing mark.");
        if (o.FirstMarkParts + o.FirstMarkAssemblies > 0) parts2.Add($"It gives {Kinds(o.FirstMarkParts, o.FirstMarkAssemblies)} their first mark{(o.FirstMarks.Count > 0 ? $" ({string.Join(", ", o.FirstMarks)}{(o.FirstMarks.Count == 8 ? ", ..." : string.Empty)})" : string.Empty)}.");
        if (o.ModifiedParts + o.ModifiedAssemblies > 0) parts2.Add($"{Kinds(o.ModifiedParts, o.ModifiedAssemblies)} modified since the last numbering {(renumbered == 0 ? "keep their marks." : "are numbered again (those renumbered are listed).")}");
        if (o.UnnumberedAfter > 0) parts2.Add($"{o.UnnumberedAfter} object(s) stay without a mark.");
        return string.Join(" ", parts2);
    }

    /// <summary>
    /// The objects a numbering run left without a final mark: no mark at all or a mark Tekla
    /// still flags with "(?)", with the assemblies before the other kinds and the model id
    /// inside each.
    /// </summary>
    public static List<(MarkEntry Entry, string State)> NotNumbered(IReadOnlyCollection<MarkEntry> marks)
        => marks.GroupBy(e => (e.Id, e.Kind)).Select(g => g.First())
            .Select(e => (Entry: e, State: Clean(e.Mark).Length == 0 || IsPlaceholder(e.Mark) ? "noMark" : (e.Mark ?? string.Empty).Trim().EndsWith("(?)", StringComparison.Ordinal) ? "modified" : null))
            .Where(x => x.State != null).OrderBy(x => x.Entry.Kind == "assembly" ? 0 : 1).ThenBy(x => x.Entry.Id).Select(x => (x.Entry, x.State)).ToList();

    /// <summary>
    /// The sentence telling how many objects are or would be left without a final mark,
    /// empty when there are none.
    /// </summary>
    public static string NotNumberedText(int count, int listed, bool dryRun) => count == 0 ? string.Empty
        : dryRun
            ? $" {count} object(s) would stay without a final mark (notNumbered lists {listed}): check their numbering series and class, or whether Tekla can number them at all."
            : $" {count} object(s) are left without a final mark (notNumbered lists {listed}: noMark or a mark still flagged (?)): check their numbering series and class, or whether Tekla can number them at all.";

    /// <summary>
    /// The series per kind and prefix whose lowest used number lies above the lowest configured
    /// start, with the numbers missing in front of and between the used ones.
    /// </summary>
    public static List<NumberingSeriesGapDto> LateStarts(IReadOnlyCollection<MarkEntry> marks)
    {
        var lateStarts = new List<NumberingSeriesGapDto>();
        foreach (IGrouping<(string Kind, string Prefix), MarkEntry> group in marks.Where(e => !string.IsNullOrWhiteSpace(e.Mark))
            .GroupBy(e => (e.Kind, Prefix: e.Prefix ?? string.Empty))
            .OrderBy(g => g.Key.Kind, StringComparer.Ordinal).ThenBy(g => g.Key.Prefix, StringComparer.Ordinal))
        {
            // Groups with mixed starts use the lowest, so a series counts as starting late only
            // when it begins above every configured start.
            int start = group.Min(e => e.StartNumber);
            var used = group.Where(e => !IsPlaceholder(e.Mark)).Select(e => Number(e.Mark, e.Prefix)).OfType<int>().Distinct().OrderBy(n => n).ToList();
            if (used.Count == 0 || used[0] <= start) continue;
            var (missing, samples) = Gaps(used, start, MissingListed);
            lateStarts.Add(new NumberingSeriesGapDto(group.Key.Kind, group.Key.Prefix, start, used[0], used[used.Count - 1],
                group.Select(e => e.Id).Distinct().Count(), missing, samples));
        }
        return lateStarts;
    }

    /// <summary>
    /// The per-group series table of an inspect_numbering read: per kind, prefix and start the
    /// lowest, highest and used distinct numbers, the unnumbered counts and the gaps between
    /// them, so an agent reconstructs the whole state of the numbering from one call.
    /// Placeholder marks count per group but never touch the span or the gaps.
    /// </summary>
    public static List<NumberingSeriesRowDto> Series(IReadOnlyCollection<MarkEntry> marks)
    {
        var rows = new List<NumberingSeriesRowDto>();
        foreach (IGrouping<(string Kind, string Prefix, int Start), MarkEntry> group in Groups(marks))
        {
            int configured = group.Key.Start;
            // Empty and placeholder marks are kept out of the used numbers, so they never move the
            // lowest or highest number or the gaps, though they still count in the object totals.
            var real = group.Where(e => !IsUnnumbered(e.Mark)).ToList();
            var used = real.Select(e => Number(e.Mark, e.Prefix)).Where(n => n != null).Select(n => (int)n).Distinct().OrderBy(n => n).ToList();
            var (gaps, gapSamples) = Gaps(used, configured, MissingListed);
            rows.Add(new NumberingSeriesRowDto(group.Key.Kind, group.Key.Prefix, configured,
                group.Select(e => e.Id).Distinct().Count(), real.Select(e => e.Id).Distinct().Count(),
                group.Where(e => IsUnnumbered(e.Mark)).Select(e => e.Id).Distinct().Count(),
                group.Where(e => (e.Mark ?? string.Empty).Trim().EndsWith("(?)", StringComparison.Ordinal)).Select(e => e.Id).Distinct().Count(),
                used.Count, used.Count == 0 ? (int?)null : used[0], used.Count == 0 ? (int?)null : used[used.Count - 1],
                gaps, gapSamples.Count == 0 ? null : gapSamples, used.Count > 0 && used[0] > configured));
        }
        return rows;
    }

    /// <summary>
    /// Two series of one kind that share a mark or whose ranges would overlap. Sample marks are
    /// capped at ten.
    /// </summary>
    public static List<NumberingSeriesOverlapDto> Overlaps(IReadOnlyCollection<MarkEntry> marks)
    {
        List<NumberingSeriesRowDto> rows = Series(marks);
        var overlaps = new Dictionary<(string Kind, string A, string B), (string Type, int? From, int? To, SortedSet<string> Samples)>();
        // A mark carried in two series of one kind is a sameMark overlap of those series.
        foreach (IGrouping<string, MarkEntry> byKind in marks.GroupBy(e => e.Kind))
            foreach (IGrouping<string, MarkEntry> pair in byKind.Where(e => !IsUnnumbered(e.Mark)).GroupBy(e => Clean(e.Mark), StringComparer.Ordinal))
            {
                // Series are told apart by prefix and start together, so two starts under one
                // prefix count as two series; sorting keeps each pair's key in one order.
                var pairPrefixes = pair.Select(e => SeriesKey(e.Prefix ?? string.Empty, e.StartNumber)).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
                for (int i = 0; i < pairPrefixes.Count; i++)
                    for (int j = i + 1; j < pairPrefixes.Count; j++)
                    {
                        var key = (byKind.Key, pairPrefixes[i], pairPrefixes[j]);
                        if (!overlaps.TryGetValue(key, out var cell)) overlaps[key] = cell = ("sameMark", null, null, new SortedSet<string>(StringComparer.Ordinal));
                        cell.Samples.Add(pair.Key);
                    }
            }
        // Ranges are compared only within one kind and one prefix, because numbers of different
        // prefixes never produce equal marks.
        foreach (IGrouping<(string Kind, string Prefix), NumberingSeriesRowDto> byKind in rows.GroupBy(r => (r.Kind, r.Prefix)))
        {
            var group = byKind.OrderBy(r => r.StartNumber).ToList();
            for (int i = 0; i < group.Count; i++)
                for (int j = i + 1; j < group.Count; j++)
                {
                    NumberingSeriesRowDto a = group[i], b = group[j];
                    // A series continues from its highest used number or its own start, whichever
                    // is higher, so two ranges can overlap without any duplicate number.
                    int aStart = Math.Max(a.StartNumber, a.Highest ?? a.StartNumber), bStart = Math.Max(b.StartNumber, b.Highest ?? b.StartNumber);
                    // The shared range runs from the higher start to the lower continuation point;
                    // with A starting at 1 and highest 40, and B starting at 30 and highest 35,
                    // from is 30 and to is 35, so 30..35 overlaps.
                    int from = Math.Max(a.StartNumber, b.StartNumber), to = Math.Min(aStart, bStart);
                    // A series with no used number has no range yet and never forms a range
                    // overlap, even if its start lies inside another series.
                    if (a.Highest == null || b.Highest == null || from > to) continue;
                    string pa = SeriesKey(a.Prefix, a.StartNumber), pb = SeriesKey(b.Prefix, b.StartNumber);
                    // The pair key is ordered so the range pass and the sameMark pass hit the same
                    // dictionary entry for a pair, whichever series sorts first.
                    var key = string.CompareOrdinal(pa, pb) <= 0 ? (a.Kind, pa, pb) : (a.Kind, pb, pa);
                    SortedSet<string> samples = overlaps.TryGetValue(key, out var existing) ? existing.Samples : new SortedSet<string>(StringComparer.Ordinal);
                    // A range finding replaces a sameMark entry for the same pair but keeps its
                    // collected samples, so the type reads "range" while the samples still list
                    // the shared marks.
                    overlaps[key] = ("range", from, to, samples);
                }
        }
        return overlaps.OrderBy(p => p.Key.Kind, StringComparer.Ordinal).ThenBy(p => p.Key.A, StringComparer.Ordinal).ThenBy(p => p.Key.B, StringComparer.Ordinal)
            .Select(p => new NumberingSeriesOverlapDto(p.Key.Kind, p.Key.A, p.Key.B, p.Value.Type, p.Value.From, p.Value.To, p.Value.Samples.Count == 0 ? null : p.Value.Samples.Take(10).ToList())).ToList();
    }

    /// <summary>
    /// The gaps inside one used-number list: the numbers between start - 1 and the highest used
    /// one that no object takes, capped to listMax individual values, plus the exact total
    /// (capped at int.MaxValue).
    /// </summary>
    public static (int MissingCount, List<int> Samples) Gaps(IReadOnlyList<int> sortedUsed, int start, int listMax)
    {
        long missing = 0;
        var samples = new List<int>();
        // Numbers below the start never count as gap.
        long prev = (long)start - 1;
        foreach (int n in sortedUsed)
        {
            // Numbers below the start and repeats are skipped, so prev only grows; with start 5
            // and used {3, 5, 5, 9} the gaps are 6, 7 and 8, total 3.
            if (n < start || n <= prev) continue;
            // Sampling stops at listMax but the count below still adds the whole gap, so
            // MissingCount can exceed the sample count.
            for (long m = prev + 1; m < n && samples.Count < listMax; m++) samples.Add((int)m);
            missing += n - prev - 1;
            prev = n;
        }
        // The total is summed in a long so a sparse series cannot overflow: start 1 with used
        // {2000000000, 2100000000} gives 1999999999 + 99999999 missing, which already exceeds
        // int.MaxValue and is then clamped to it.
        return ((int)Math.Min(int.MaxValue, missing), samples);
    }

    private static bool IsUnnumbered(string mark) => Clean(mark).Length == 0 || IsPlaceholder(mark);

    /// <summary>
    /// A series per (kind, prefix, configured start), ordered by kind, prefix and start.
    /// </summary>
    private static IEnumerable<IGrouping<(string Kind, string Prefix, int Start), MarkEntry>> Groups(IReadOnlyCollection<MarkEntry> marks)
        => marks.GroupBy(e => (e.Kind, Prefix: e.Prefix ?? string.Empty, e.StartNumber))
            .OrderBy(g => g.Key.Kind, StringComparer.Ordinal).ThenBy(g => g.Key.Prefix, StringComparer.Ordinal).ThenBy(g => g.Key.StartNumber);
}

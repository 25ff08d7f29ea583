using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;


/// <summary>
/// One <c>tekla_copy_components_to_points</c> run, recorded so a LATER run can be told
/// apart by series. Held in server memory only, for 4 hours from the copy — a process
/// restart or the age limit forgets it on purpose.
/// </summary>
/// <param name="ModelKey">The model the run happened in.</param>
/// <param name="TransformKey">The rigid transform for the WHOLE run, as built by
/// <see cref="CopySeriesRegistry.TransformKey"/>.</param>
/// <param name="CopyToSource">New part-or-group id to the id it was copied from.</param>
/// <param name="SourceWelds">The source's in-model welds, captured at copy time, for
/// weld-to-weld set matching.</param>
/// <param name="SourceBolts">The source's in-model bolts, captured at copy time, for
/// bolt-to-bolt set matching.</param>
/// <param name="SourceParts">Part and group ids of the run — both sides of
/// <see cref="CopySeriesRegistry.Find"/>'s overlap check.</param>
public sealed record CopySeriesEntry(
    string ModelKey,
    string TransformKey,
    DateTime Utc,
    IReadOnlyDictionary<int, int> CopyToSource,
    IReadOnlyList<WeldLink> SourceWelds,
    IReadOnlyList<BoltLink> SourceBolts,
    IReadOnlyList<int> SourceParts);

/// <summary>
/// Server-memory record of <c>tekla_copy_components_to_points</c> runs (at most 50
/// entries), so a LATER run with the same transform can be told apart from this one.
/// Not persisted; a restart forgets it on purpose.
/// </summary>
public static class CopySeriesRegistry
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(4);
    private static readonly object Gate = new();
    private static readonly List<CopySeriesEntry> Entries = [];

    /// <summary>
    /// Stable identity of a transform for series matching: the origin point rounded to
    /// 0.1 and the x and y axis directions rounded to five decimals.
    /// </summary>
    /// <remarks>
    /// The key is a comparison string, not a display value: the field widths are fixed
    /// and the culture is pinned to the invariant culture, so the run that built an entry
    /// and a later lookup always produce the same text.
    /// </remarks>
    public static string TransformKey(
        double ox, double oy, double oz,
        double xx, double xy, double xz, double yx, double yy, double yz)
    {
        // Adding 0 turns a rounded negative zero into positive zero, so -0.04 and 0.04 both give
        // "0.0" and the same key.
        string L(double v) =>
            (Math.Round(v * 10d) / 10d + 0).ToString("0.0", CultureInfo.InvariantCulture);
        // Five decimals: direction components 0.707106 and 0.707114 both give "0.70711", so
        // near-identical axes share a key.
        string A(double v) =>
            (Math.Round(v * 100000d) / 100000d + 0).ToString("0.00000", CultureInfo.InvariantCulture);
        // Example: origin (1000.04, 0, 0) with unit x and y axes gives
        // "1000.0,0.0,0.0|1.00000,0.00000,0.00000|0.00000,1.00000,0.00000".
        return $"{L(ox)},{L(oy)},{L(oz)}|{A(xx)},{A(xy)},{A(xz)}|{A(yx)},{A(yy)},{A(yz)}";
    }

    /// <summary>
    /// Records on <paramref name="modelKey"/> with this exact transform whose own and
    /// <paramref name="sourceParts"/> id sets do not overlap, oldest first, after
    /// dropping everything older than 4 hours. The overlap rule means re-copying the same
    /// components after editing the source starts a FRESH series, not one linked to the
    /// copy it just deleted.
    /// </summary>
    public static List<CopySeriesEntry> Find(string modelKey, string transformKey, IEnumerable<int> sourceParts,
                                             DateTime nowUtc)
    {
        // Built outside the lock; with an empty sourceParts no entry overlaps, so only model,
        // transform and age filter.
        var mine = new HashSet<int>(sourceParts);
        lock (Gate)
        {
            // Expiry happens only here, during lookups; Add never trims by age.
            Entries.RemoveAll(e => nowUtc - e.Utc > MaxAge);
            // A copy list is returned so callers can use it after the lock is released.
            return Entries
                .Where(e => string.Equals(e.ModelKey, modelKey, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(e.TransformKey, transformKey, StringComparison.Ordinal)
                         && !e.SourceParts.Any(mine.Contains))
                .OrderBy(e => e.Utc)
                .ToList();
        }
    }

    /// <summary>
    /// Records a finished run. At most 50 are stored: when a new run pushes the count
    /// past 50 the OLDEST goes, even if a later run would still have matched it.
    /// </summary>
    public static void Add(CopySeriesEntry entry)
    {
        lock (Gate)
        {
            Entries.Add(entry);
            // Entries are appended in call order, so the front is the earliest added, not
            // necessarily the earliest Utc.
            if (Entries.Count > MaxEntries)
                Entries.RemoveRange(0, Entries.Count - MaxEntries);
        }
    }

    /// <summary>Empties the registry.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            Entries.Clear();
        }
    }

    private const int MaxEntries = 50;
}

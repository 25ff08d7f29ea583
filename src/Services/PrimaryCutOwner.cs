using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>
/// Decides whether a cut of the primary belongs to the joint of another member rather than to the secondaries at hand.
/// </summary>
internal static class PrimaryCutOwner
{
    /// <summary>
    /// mm added around a secondary's end when testing whether a cut touches it.
    /// </summary>
    public const double FootprintMargin = 50.0;

    /// <summary>
    /// The other member whose end is nearer the cut than any secondary; null when a secondary's footprint
    /// touches the cut or no other member is nearer.
    /// </summary>
    public static MemberEnd? OwnerElsewhere(
        CutBox cut,
        IReadOnlyList<MemberEnd> secondaries,
        IReadOnlyList<MemberEnd> others)
    {
        // With no secondaries there is no distance to compare against, so no other member can be
        // judged nearer.
        if (secondaries.Count == 0)
        {
            return null;
        }

        foreach (var secondary in secondaries)
        {
            // A cube of side 2 × (HalfSize + 50) around the end; for HalfSize 100 the cube reaches
            // 150 mm each way.
            var half = secondary.HalfSize + FootprintMargin;
            var footprint = new CutBox(
                new Vec3(secondary.End.X - half, secondary.End.Y - half, secondary.End.Z - half),
                new Vec3(secondary.End.X + half, secondary.End.Y + half, secondary.End.Z + half));
            // Any secondary touching the cut keeps it with the secondaries, however near another
            // member is.
            if (Overlaps(cut, footprint))
            {
                return null;
            }
        }

        // Despite its name this holds the nearest secondary end's distance to the cut, the bar
        // another member must beat.
        var footprintHalf = secondaries.Min(s => Distance(s.End, cut));
        // Members that are also secondaries are skipped; ties in distance go to the lower id so
        // the result is repeatable.
        var owner = others
            .Where(o => secondaries.All(s => s.Id != o.Id))
            .OrderBy(o => Distance(o.End, cut))
            .ThenBy(o => o.Id)
            .FirstOrDefault();
        // A tie with the nearest secondary leaves the cut with the secondaries; the other member
        // must be strictly nearer.
        if (owner is null || Distance(owner.End, cut) >= footprintHalf)
        {
            return null;
        }

        return owner;
    }

    /// <summary>
    /// Log notes for the cuts left out: one per owning member.
    /// </summary>
    public static List<string> Notes(string primaryProfile, IEnumerable<(string Label, MemberEnd Owner)> leftOut)
    {
        // Grouped by owner id, so several cuts owned by one member give a single note with a
        // count.
        return leftOut
            .GroupBy(x => x.Owner.Id)
            .Select(g =>
            {
                var owner = g.First().Owner;
                // Secondary labels are listed once each, in order of first appearance.
                var secondaries = string.Join(", ", g.Select(x => x.Label).Distinct(StringComparer.Ordinal));
                return $"{g.Count().ToString(CultureInfo.InvariantCulture)} cut(s) of the primary {primaryProfile} left out ({secondaries}): " +
                       $"{(g.Count() == 1 ? "it belongs" : "they belong")} to the joint of {owner.Profile} id {owner.Id.ToString(CultureInfo.InvariantCulture)} " +
                       $"(its end is nearer the cut and the cut is outside this secondary's section at the primary).";
            })
            .ToList();
    }

    private static bool Overlaps(CutBox a, CutBox b)
    {
        return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X
            && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y
            && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;
    }

    /// <summary>Distance from <paramref name="p"/> to the box; 0 inside.</summary>
    private static double Distance(Vec3 p, CutBox b)
    {
        // Per-axis gap outside [lo, hi], 0 within; e.g. v = 120 with [0, 100] gives 20.
        double Axis(double v, double lo, double hi) => Math.Max(0, Math.Max(lo - v, v - hi));
        var dx = Axis(p.X, b.Min.X, b.Max.X);
        var dy = Axis(p.Y, b.Min.Y, b.Max.Y);
        var dz = Axis(p.Z, b.Min.Z, b.Max.Z);
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// A member's end near the joint, with half the size of its section.
    /// </summary>
    public sealed record MemberEnd(int Id, string Profile, Vec3 End, double HalfSize);

    /// <summary>The box's min/max corners.</summary>
    public readonly record struct CutBox(Vec3 Min, Vec3 Max);
}

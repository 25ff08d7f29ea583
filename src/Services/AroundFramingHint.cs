using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// The warning behind Frame_Drawing's Around: a framing box measures all the given parts together (plus margin),
/// so one long part among short ones makes the frame as long as that part and the joint tiny inside it.
/// </summary>
internal static class AroundFramingHint
{
    /// <summary>A part longer than this share of the whole box is the long one that makes the frame long.</summary>
    public const double SmallShare = 0.20;

    /// <summary>Below this box length the short-parts view is the right one, so there is nothing to warn about.</summary>
    public const double MinBoxMm = 3000;

    /// <summary>
    /// The warning message, or null when the frame really is the joint (every part about as long as the box).
    /// </summary>
    public static string? Note(
        System.Collections.Generic.IReadOnlyList<Framed> parts, double marginMm)
    {
        // A single part is its own frame, so there is no mix of long and short to warn about.
        if (parts.Count < 2) { return null; }
        // Seeding with the first part keeps the box from starting at the origin; that part is met
        // again in the loop, which changes nothing.
        Vec3 boxMin = parts[0].Min, boxMax = parts[0].Max;
        foreach (Framed p in parts)
        {
            boxMin = new Vec3(
                System.Math.Min(boxMin.X, p.Min.X),
                System.Math.Min(boxMin.Y, p.Min.Y),
                System.Math.Min(boxMin.Z, p.Min.Z));
            boxMax = new Vec3(
                System.Math.Max(boxMax.X, p.Max.X),
                System.Math.Max(boxMax.Y, p.Max.Y),
                System.Math.Max(boxMax.Z, p.Max.Z));
        }
        // The box length is its longest side, so a 3 m box along any axis counts against MinBoxMm.
        double box = System.Math.Max(boxMax.X - boxMin.X,
            System.Math.Max(boxMax.Y - boxMin.Y, boxMax.Z - boxMin.Z));
        if (box < MinBoxMm) { return null; }

        // The same threshold splits the parts, so each part lands in exactly one list; a part
        // exactly at 20% counts as small.
        System.Collections.Generic.List<Framed> small = parts
            .Where(p => p.Longest <= box * SmallShare)
            .OrderBy(p => p.Longest)
            .ToList();
        System.Collections.Generic.List<Framed> big = parts
            .Where(p => p.Longest > box * SmallShare)
            .OrderByDescending(p => p.Longest)
            .ToList();
        // Both lists are needed for the message: all small or all big means the frame already
        // matches the parts, e.g. a 10 m box with a 600 mm plate and a 10 m beam warns, two 10 m
        // beams do not.
        if (small.Count == 0 || big.Count == 0) { return null; }

        // Invariant culture keeps the decimal point a dot whatever the machine's locale.
        System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
        return "The frame is the box of ALL the given parts plus "
            + marginMm.ToString("0.#", c) + " mm, so it is "
            + (box / 1000).ToString("0.#", c) + " m long because of " + Names(big)
            + "; the small part(s) " + Names(small) + " (up to "
            + (small[small.Count - 1].Longest / 1000).ToString("0.##", c)
            + " m) are the joint. To frame the joint itself give only those small parts in guids"
            + " with a margin of 1000-1500 mm: the view shows what lies inside that box, so the"
            + " long parts run out of it. A negative margin is not supported.";
    }

    private static string Names(System.Collections.Generic.List<Framed> list)
    {
        // Shows at most three names, e.g. five parts read "A, B, C and 2 more".
        string all = string.Join(", ", list.Take(3).Select(p => p.Name));
        return list.Count <= 3
            ? all
            : all + " and " + (list.Count - 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + " more";
    }

    /// <summary>One part the frame measures: its name and bounding box.</summary>
    public readonly record struct Framed(string Name, Vec3 Min, Vec3 Max)
    {
        public double Longest => System.Math.Max(Max.X - Min.X,
            System.Math.Max(Max.Y - Min.Y, Max.Z - Min.Z));
    }
}

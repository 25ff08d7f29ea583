using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>
/// Human-readable description of where a plate's corner points are (mm).
/// <para>
/// A planned plate is authored as a <i>mid-plane</i> outline: corners on the plane halfway
/// through the plate, with its two faces ±thickness/2 either side along the normal. This
/// describes that plane and the two faces so the caller does not have to derive them.
/// </para>
/// </summary>
internal static class PlateFacePlanes
{
    /// <summary>Stable note attached next to a <c>facePlanes</c> value, in every payload reporting plate geometry.</summary>
    public const string Note = "Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.";

    /// <summary>
    /// Describes <paramref name="corners"/> (in mm) and <paramref name="thickness"/> (mm; <c>0</c> when
    /// unknown) as a plane-plus-faces phrase: axis-aligned -> "mid-plane x = 175; faces x = 167.5 and
    /// x = 182.5", angled -> the plane through the centroid with its normal. A degenerate outline
    /// (fewer than three corners) reports as such rather than inventing a plane.
    /// </summary>
    public static string Describe(IReadOnlyList<Vec3> corners, double thickness)
    {
        // Two points define no plane; checking this first keeps the +Z fallback in Normal from
        // being reported as a real plane.
        if (corners.Count < 3) return "no outline";
        Vec3 n = PlannedGeometryBuilder.Normal(corners);
        // The centroid is the corner average, not the area centroid, which is enough for an
        // axis-aligned plane since every corner shares that coordinate.
        Vec3 centroid = corners.Aggregate(new Vec3(0, 0, 0), (a, c) => a + c) * (1.0 / corners.Count);
        double half = thickness / 2.0;
        string[] axis = { "x", "y", "z" };
        double[] normalComponents = { n.X, n.Y, n.Z };
        double[] centroidComponents = { centroid.X, centroid.Y, centroid.Z };
        // 0.9998 accepts a normal within about 1.1 degrees of an axis as axis-aligned, so slightly
        // tilted input still reads as "x = ..." and the sub-millimetre offset is hidden by the
        // one-decimal format.
        for (int i = 0; i < 3; i++)
            if (Math.Abs(normalComponents[i]) >= 0.9998)
                return thickness > 0
                    ? Invariant($"mid-plane {axis[i]} = {centroidComponents[i]:0.#}; faces {axis[i]} = {centroidComponents[i] - half:0.#} and {axis[i]} = {centroidComponents[i] + half:0.#}")
                    : Invariant($"mid-plane {axis[i]} = {centroidComponents[i]:0.#} (thickness unknown)");
        // In the angled case faces are given as an offset, because a tilted plane has no single
        // coordinate to print.
        return Invariant($"mid-plane through ({centroid.X:0.#}, {centroid.Y:0.#}, {centroid.Z:0.#}), normal ({n.X:0.####}, {n.Y:0.####}, {n.Z:0.####}); ")
            + (thickness > 0 ? Invariant($"faces {half:0.#} mm either side along the normal") : "thickness unknown");
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a period whatever the host locale, so the phrase
    /// parses the same everywhere.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}

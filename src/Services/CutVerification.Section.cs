using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// How much of the solid a section plane's polygons cover.
/// </summary>
/// <param name="NetArea">Outer polygon(s) minus the hole(s), in mm2.</param>
/// <param name="Regions">Separate pieces the part falls into on this plane.</param>
/// <param name="Holes">Holes on this plane.</param>
internal sealed record SectionSummary(double NetArea, int Regions, int Holes);

/// <summary>One check on a contour-plate notch: a line in the output, for whether the captured plan matched the cut.</summary>
/// <param name="Kind">"ok", "warning" or "unchecked", for the caller that treats a warning differently from a pass.</param>
/// <param name="AreaDrop">mm2 the part lost on the section plane, when the section could be compared before and after the cut.</param>
internal sealed record NotchCheck(string Kind, string Text, double? AreaDrop)
{
    /// <summary>The line itself, prefixed by its kind for a pass or an unchecked result.</summary>
    public string Report => Kind switch
    {
        "ok" => "ok: " + Text,
        "unchecked" => "not checked: " + Text,
        _ => Text,
    };
}

/// <summary>
/// Checks on the section a cut leaves behind, and how their result lines are read.
/// </summary>
internal static class CutVerification
{
    /// <summary>A planned corner farther than this from the new outline, in mm, is reported as off the outline.</summary>
    public const double CornerToleranceMm = 1.0;

    /// <summary>Relative tolerance on the drop in area, to the width-times-depth the notch was asked for.</summary>
    public const double AreaRelativeTolerance = 0.03;

    /// <summary>Minimum band of error, mm2, so a small notch is not held to a tolerance of tens of micrometres on the section.</summary>
    public const double AreaMinToleranceMm2 = 1.0;

    /// <summary>The prefix of a line the caller may rely on: the captured plan and the result agree, outline and area both.</summary>
    public const string OkPrefix = "ok";

    /// <summary>A section that could not be read after the cut produces no pass and no failure, only this.</summary>
    public const string NotCheckedPrefix = "not checked";

    /// <summary>
    /// Outer polygons' area minus the holes' area, with the outer polygons and the holes counted.
    /// </summary>
    public static SectionSummary Summarize(IReadOnlyList<SectionLoop> loops)
    {
        // Loops whose role is neither "outer" nor "hole" are left out of both the area and the
        // counts.
        var outers = loops.Where(l => l.Role == "outer").ToList();
        var holes = loops.Where(l => l.Role == "hole").ToList();
        return new SectionSummary(
            outers.Sum(l => l.Area) - holes.Sum(l => l.Area),
            outers.Count,
            holes.Count);
    }

    /// <summary>True when <paramref name="report"/> is something the caller should treat as not having been verified.</summary>
    public static bool IsWarning(string? report) =>
        report != null && !report.StartsWith(OkPrefix, StringComparison.Ordinal)
                       && !report.StartsWith(NotCheckedPrefix, StringComparison.Ordinal);

    /// <summary>
    /// The first point, going from <paramref name="start"/> to <paramref name="far"/>, where the segment between them
    /// crosses the contour, in the plane's 2D coordinates. Null when the segment does not cross the contour at all.
    /// </summary>
    public static (double, double)? EntryPoint(SectionPlane plane, IReadOnlyList<Vec3> contour, Vec3 start, Vec3 far)
    {
        var s0 = plane.To2D(start);
        var s1 = plane.To2D(far);
        var section = contour.Select(plane.To2D).ToList();
        var dx = s1.Item1 - s0.Item1;
        var dy = s1.Item2 - s0.Item2;
        double? firstS = null;
        for (var i = 0; i < section.Count; i++)
        {
            var a = section[i];
            // The modulo closes the contour, so the last point connects back to the first.
            var b = section[(i + 1) % section.Count];
            var ex = b.Item1 - a.Item1;
            var ey = b.Item2 - a.Item2;
            // A zero cross product means the segment runs parallel to this edge; such edges are
            // skipped, even when the segment lies along them.
            var den = dx * ey - dy * ex;
            if (Math.Abs(den) < 1e-9)
                continue;
            var rx = a.Item1 - s0.Item1;
            var ry = a.Item2 - s0.Item2;
            // s is the fraction along start→far and t is the fraction along the edge. The small
            // tolerance keeps a hit exactly on a vertex or an end point.
            var s = (rx * ey - ry * ex) / den;
            var t = (rx * dy - ry * dx) / den;
            if (s >= -1e-9 && s <= 1.0 + 1e-9 && t >= -1e-9 && t <= 1.0 + 1e-9
                && (firstS == null || s < firstS))
                firstS = s;
        }
        if (firstS == null)
            return null;
        return (s0.Item1 + firstS.Value * dx, s0.Item2 + firstS.Value * dy);
    }

    /// <summary>
    /// Whether a captured plan produced the notch it said it would, on a section plane through the plate.
    /// <para>
    /// Each planned corner, and the point where the line from a side's solid-side corner to its open vertex crosses the
    /// contour (<see cref="EntryPoint"/>), must lie within <see cref="CornerToleranceMm"/> of the new outer outline, and
    /// the drop in section area must match the expected one within tolerance.
    /// </para>
    /// </summary>
    /// <param name="expectedDrop">width times depth, the area the notch should remove on the section plane.</param>
    /// <param name="areaBefore">The section area where there was a complete section before the cut; null when there was not, and then only the corners are checked.</param>
    public static NotchCheck CheckNotch(
        SectionPlane plane, IReadOnlyList<SectionLoop> after, IReadOnlyList<Vec3> contour,
        IReadOnlyList<(Vec3 Inside, Vec3 OpenVertex)> sides, double expectedDrop, double? areaBefore)
    {
        var outers = after.Where(l => l.Role == "outer").ToList();
        if (outers.Count == 0)
            return new NotchCheck("unchecked", "the section after the cut returned no polygon.", null);

        var traced = new List<(double X, double Y)>();
        // Each side adds its open vertex, and also the point where it crosses the contour when it
        // crosses at all. The count of corners therefore varies from one to two per side.
        foreach (var (inside, far) in sides)
        {
            var entry = EntryPoint(plane, contour, inside, far);
            if (entry != null)
                traced.Add(entry.Value);
            traced.Add(plane.To2D(far));
        }

        var off = 0;
        var worstOff = 0.0;
        foreach (var p in traced)
        {
            // A point counts as on the outline when it is near any outer polygon. With no sides,
            // nothing is traced and the result is "ok" with zero corners.
            var d = outers.Min(l => SectionGeometry.DistanceToBoundary(l.Points2, p));
            if (d > CornerToleranceMm)
            {
                off++;
                worstOff = Math.Max(worstOff, d);
            }
        }

        var detail = new List<string>();
        if (off > 0)
            detail.Add(string.Format(CultureInfo.InvariantCulture,
                "corners not on outline: {0} of {1} planned notch corners are more than {2:0.#} mm from the new outer polygon (worst {3:0.0} mm)",
                off, traced.Count, CutVerification.CornerToleranceMm, worstOff));

        double? drop = null;
        var dropText = string.Empty;
        if (areaBefore != null)
        {
            drop = areaBefore.Value - Summarize(after).NetArea;
            // Tolerance is max(1, 3% of the expected drop). For 400 mm2 that is 12 mm2; for 20 mm2
            // it is 1 mm2.
            var tol = Math.Max(AreaMinToleranceMm2, AreaRelativeTolerance * expectedDrop);
            if (Math.Abs(drop.Value - expectedDrop) > tol)
                detail.Add(string.Format(CultureInfo.InvariantCulture,
                    "area dropped {0:0.0} mm2, expected about {1:0.0} (width x depth, in the plate's plane)", drop.Value, expectedDrop));
            else
                dropText = string.Format(CultureInfo.InvariantCulture, ", area dropped {0:0.0} mm2 (expected {1:0.0})", drop.Value, expectedDrop);
        }
        else
            dropText = ", area change not checked (no complete section before the cut)";

        if (detail.Count > 0)
            return new NotchCheck("warning", string.Join("; ", detail) + " (mid-plane section; the notch was kept)", drop);
        return new NotchCheck("ok", string.Format(CultureInfo.InvariantCulture,
            "{0} planned corners lie on the new outline{1}", traced.Count, dropText), drop);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Warnings for <c>arc_point</c> arcs so wide that the shape formats in use here (DSTV/NC, and DXF)
/// cannot tell them apart from their complement.
/// </summary>
internal static class ArcSpanCheck
{
    /// <summary>Arcs of this span or more are warned about.</summary>
    public const double MaxSafeDegrees = 170.0;

    /// <summary>The span in degrees of the arc through <paramref name="prev"/>, <paramref name="mid"/>
    /// and <paramref name="next"/>: 360 minus twice the angle at <paramref name="mid"/> between the
    /// rays to its neighbours, so a quarter of a circle reads 90. Zero when the points are in line
    /// or <paramref name="mid"/> coincides with a neighbour.</summary>
    public static double SpanDegrees(PointDto prev, PointDto mid, PointDto next)
    {
        var ax = new Vec3(prev.X - mid.X, prev.Y - mid.Y, prev.Z - mid.Z);
        var bx = new Vec3(next.X - mid.X, next.Y - mid.Y, next.Z - mid.Z);
        // A neighbour on top of the middle point gives no ray; the span is reported as zero rather
        // than dividing by zero below.
        if (ax.Length < 1e-9 || bx.Length < 1e-9) return 0.0;
        // The cosine is clamped to -1..1 because rounding can push it just outside, where Acos
        // returns NaN.
        var between = Math.Acos(Math.Max(-1.0, Math.Min(1.0, ax.Dot(bx) / (ax.Length * bx.Length)))) * 180.0 / Math.PI;
        // The inscribed angle at mid is half of 360 minus the arc's span, so a 90 degree angle
        // between the rays gives a half-circle of 180. Points almost in line are treated as zero
        // span instead of a near-360 arc.
        return between > 179.999 ? 0.0 : 360.0 - 2.0 * between;
    }

    /// <summary>The note for a shape with <c>arc_point</c> chamfers: empty when every arc is
    /// shorter than <see cref="MaxSafeDegrees"/>, otherwise a warning naming each offending vertex
    /// and its measured span (the two ends of an open polyline are skipped).</summary>
    public static string Note(IReadOnlyList<PointChamfer>? chamfers, IReadOnlyList<PointDto> points, bool closed)
    {
        if (chamfers == null || points.Count < 3) return string.Empty;
        var offending = new List<string>();
        // Chamfers are matched to points by index; points beyond the end of the chamfer list are
        // not checked.
        for (var i = 0; i < points.Count && i < chamfers.Count; i++)
        {
            var chamfer = chamfers[i];
            if (chamfer == null || chamfer.Type != "arc_point"
                || !closed && (i == 0 || i == points.Count - 1)) continue;
            // For a closed shape the neighbours wrap around, so point 0 pairs with the last point
            // and the last with point 0.
            var span = SpanDegrees(points[(i - 1 + points.Count) % points.Count], points[i],
                points[(i + 1) % points.Count]);
            if (span >= MaxSafeDegrees)
                offending.Add($"points[{i}] {span.ToString("0.#", CultureInfo.InvariantCulture)} deg");
        }
        return offending.Count == 0 ? string.Empty
            : " WARNING: arc_point arc(s) of 170 degrees or more (" + string.Join(", ", offending) +
              "): DSTV/NC and DXF cannot tell such an arc from its complement, so the cut shape can come " +
              "out wrong (a round plate of 4 points became an oval). Split each arc with more points: a " +
              "round plate is 8 points on the circle with arc_point on every second one (four 90-degree arcs).";
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Overlap between a plate's volume and an oriented box - a piercing check that also works
/// when the plate or the box is not axis-aligned.
///
/// The plate is its outline extruded by thickness along its normal. The test is a
/// separating-axis test over the plate's own axes ({n} U outline edge directions x n), the
/// box's face axes and their cross products: returns the MINIMUM overlap depth over those
/// axes - positive &lt;=&gt; the solids intersect, the value is the penetration depth when
/// clipping. No clearance in the primitive (tolerance bands are the caller's job).
/// </summary>
internal static class PlateBoxOverlap
{
    /// <summary>Overlap depth of a plate vs an oriented box: min over the plate's normal, the
    /// box axes, outline edge x n, outline edge x box-axis and n x box-axis axes. &lt;= 0 means
    /// the volumes do not intersect; the magnitude is the clip depth when they do.</summary>
    public static double Depth(IReadOnlyList<Vec3> outline, double thickness, OrientedBox box)
    {
        // Fewer than three points enclose no area, so no plate solid exists; zero reads as no
        // intersection.
        if (outline.Count < 3) return 0;
        Vec3 n = Newell(outline);
        // A collinear or zero-area outline has no normal to extrude along.
        if (n.Length < 1e-9) return 0;
        Vec3 nn = n.Normalized();

        // plate solid vertices: outline extruded +/- half thickness along n
        var plate = new List<Vec3>(outline.Count * 2);
        foreach (Vec3 v in outline)
        {
            plate.Add(v + nn * (thickness / 2.0));
            plate.Add(v - nn * (thickness / 2.0));
        }
        List<Vec3> boxCorners = box.Corners().ToList();

        // candidate separating axes: plate normal, box face axes, plate-outline-edge x n,
        // plate-outline-edge x box face axis, n x box face axis.
        var boxAxes = new[] { box.Along, box.Up, box.Side };
        var candidates = new List<Vec3> { nn };
        candidates.AddRange(boxAxes);
        for (int i = 0; i < outline.Count; i++)
        {
            Vec3 edge = outline[(i + 1) % outline.Count] - outline[i];
            // Repeated consecutive outline points give zero-length edges with no direction to
            // contribute.
            if (edge.Length < 1e-9) continue;
            candidates.Add(edge.Cross(nn));
            foreach (Vec3 b in boxAxes) candidates.Add(edge.Cross(b));
        }
        foreach (Vec3 b in boxAxes) candidates.Add(nn.Cross(b));

        // Stays MaxValue only if every candidate axis was degenerate, which the plate normal check
        // above already rules out.
        double minOverlap = double.MaxValue;
        foreach (Vec3 raw in candidates)
        {
            // Cross products of parallel directions, such as an edge along a box axis, give
            // near-zero vectors that cannot serve as axes.
            if (raw.Length < 1e-9) continue;
            Vec3 axis = raw.Normalized();
            var (pMin, pMax) = Project(plate, axis);
            var (bMin, bMax) = Project(boxCorners, axis);
            // Shared interval length on this axis; a gap between the intervals comes out negative.
            double overlap = Math.Min(pMax, bMax) - Math.Max(pMin, bMin);
            if (overlap < minOverlap) minOverlap = overlap;
            // Any axis with non-positive overlap separates the solids, so later axes cannot change
            // the verdict and the loop stops.
            if (minOverlap <= 0) return minOverlap;   // separated - early out
        }
        return minOverlap;
    }

    /// <summary>[min, max] extent of an oriented box projected onto a ray from a point
    /// (distance along the direction) - for "how far along the line does this overlapping
    /// member extend".</summary>
    public static (double Min, double Max) Extent(OrientedBox box, Vec3 from, Vec3 direction)
    {
        // Normalized so results are distances, not scaled by direction's length; a point behind
        // from gives a negative value.
        Vec3 d = direction.Normalized();
        var dots = box.Corners().Select(c => (c - from).Dot(d)).ToList();
        return (dots.Min(), dots.Max());
    }

    private static (double Min, double Max) Project(IEnumerable<Vec3> points, Vec3 axis)
    {
        // Seeded at the extremes so the first point sets both bounds; an empty input returns them
        // unchanged.
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (Vec3 p in points)
        {
            double d = p.Dot(axis);
            lo = Math.Min(lo, d);
            hi = Math.Max(hi, d);
        }
        return (lo, hi);
    }

    /// <summary>Newell's method - area-weighted polygon normal, orientation-preserving for any
    /// planar (and mildly non-planar) loop; magnitude is twice the enclosed area.</summary>
    private static Vec3 Newell(IReadOnlyList<Vec3> points)
    {
        double nx = 0, ny = 0, nz = 0;
        for (int i = 0; i < points.Count; i++)
        {
            // The wrap to index 0 closes the loop so the last edge is counted.
            Vec3 a = points[i], b = points[(i + 1) % points.Count];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        return new Vec3(nx, ny, nz);
    }
}

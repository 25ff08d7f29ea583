using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using GeometryPoint = Tekla.Structures.Geometry3d.Point;
using GeometryVector = Tekla.Structures.Geometry3d.Vector;

namespace TeklaMcpServer.Services;

/// <summary>
/// Spatial probes that RAY-CAST a part's solid. Tekla's way is
/// <c>Solid.Intersect(LineSegment)</c>, which hands back the points where the
/// segment crosses the surface. Measuring those distances lets this server say
/// "touches" or "overlaps by so much" from the real surface instead of from
/// box overlap alone.
/// </summary>
internal static class SolidProbe
{
    /// <summary>A surface near a point: its outward normal along the nearest axis,
    /// the face's plane position along that axis, and how far the point sits from it.</summary>
    public readonly record struct SurfaceFace(Vec3 OutwardNormal, double Coordinate, double Distance);

    public static readonly (string Tag, GeometryVector Direction)[] Directions =
    [
        ("PLUS_X", new GeometryVector(1, 0, 0)),
        ("MINUS_X", new GeometryVector(-1, 0, 0)),
        ("PLUS_Y", new GeometryVector(0, 1, 0)),
        ("MINUS_Y", new GeometryVector(0, -1, 0)),
        ("PLUS_Z", new GeometryVector(0, 0, 1)),
        ("MINUS_Z", new GeometryVector(0, 0, -1))
    ];

    /// <summary>What counts as touching — a 2mm hair of slack.</summary>
    public const double ContactTolerance = 2.0;

    /// <summary>How far beyond a found face to start sampling when asking whether
    /// the space behind it is material or open air (FaceNear).</summary>
    public const double FarFaceMargin = 2.0;

    public static Box? BoxOf(Solid? solid)
    {
        try
        {
            // The corners are read from the solid as returned, in whatever frame the model
            // currently uses.
            if (solid is null || !solid.IsValid()) return null;
            var min = solid.MinimumPoint;
            var max = solid.MaximumPoint;
            return new Box(min.X, min.Y, min.Z, max.X, max.Y, max.Z);
        }
        catch { return null; }
    }

    public static Box? BoxOf(Part part)
    {
        try { return BoxOf(part.GetSolid()); }
        catch { return null; }
    }

    /// <summary>The nearest and farthest points where a line through
    /// <paramref name="through"/> along <paramref name="unit"/> meets the solid,
    /// as signed distances from <paramref name="through"/>. Null when fewer than
    /// two hits were found or the query failed.</summary>
    public static (double Near, double Far)? ExtentAlong(Solid solid, GeometryPoint through, GeometryVector unit,
        double reach = 100000)
    {
        // The segment runs reach both ways from the point, so surfaces behind it are found too and
        // come back as negative distances.
        var back = new GeometryPoint(through.X - unit.X * reach, through.Y - unit.Y * reach, through.Z - unit.Z * reach);
        var fwd = new GeometryPoint(through.X + unit.X * reach, through.Y + unit.Y * reach, through.Z + unit.Z * reach);
        var hits = Hits(solid, back, fwd);
        // Fewer than two hits means the line only grazed or missed the solid, so no near and far
        // pair exists.
        if (hits is null || hits.Count < 2) return null;
        var dist = hits.Select(p => (p.X - through.X) * unit.X + (p.Y - through.Y) * unit.Y
                                    + (p.Z - through.Z) * unit.Z).ToList();

        return (dist.Min(), dist.Max());
    }

    /// <summary>
    /// Nearest gap between <paramref name="from"/>'s box faces and
    /// <paramref name="target"/>'s surface over the six axis directions.
    /// Null when no side produced a measurement.
    /// </summary>
    public static (string Side, double Distance)? NearestContact(Box from, Solid target, double reach = 1000)
    {
        (string, double)? best = null;
        foreach (var (tag, gap) in GapsPerSide(from, target, reach))
        {
            // Strict less-than keeps the first side in Directions order when two gaps are equal.
            if (best is null || gap < best.Value.Item2)
                best = (tag, gap);
        }

        return best;
    }

    /// <summary>Per-direction gaps, for a caller that wants EVERY side's answer.</summary>
    public static List<(string Direction, double Distance)> GapsPerSide(Box from, Solid target, double reach = 1000)
    {
        var found = new List<(string, double)>();
        foreach (var (tag, direction) in Directions)
            if (GapOnSide(from, target, direction, reach) is { } gap)
                found.Add((tag, gap));
        return found;
    }

    /// <summary>The surface a point is on, and which way its outside faces.
    /// Fires a ray in each of the six axis directions; the nearest hit in ANY
    /// direction wins. <c>Coordinate</c> is that face's plane position along the
    /// axis, <c>Distance</c> how far the point sits from it. The normal points
    /// away from material: when the space just beyond the face is inside the
    /// solid, it is flipped. Null when nothing was hit or a query failed.</summary>
    public static SurfaceFace? FaceNear(Solid solid, GeometryPoint p, double reach = 1000)
    {
        GeometryVector? nearestDirection = null;
        var nearest = double.PositiveInfinity;
        foreach (var (_, direction) in Directions)
        {
            var hits = Hits(solid, p, new GeometryPoint(p.X + direction.X * reach, p.Y + direction.Y * reach, p.Z + direction.Z * reach));
            if (hits is null)
                return null;
            foreach (var hit in hits)
            {
                // Hits are projected on the ray direction; since each ray starts at p, the
                // distances are not negative.
                var distance = (hit.X - p.X) * direction.X + (hit.Y - p.Y) * direction.Y + (hit.Z - p.Z) * direction.Z;
                if (distance < nearest)
                {
                    nearest = distance;
                    nearestDirection = direction;
                }
            }
        }

        if (nearestDirection is null)
            return null;

        // The point on the face is rebuilt from the winning direction and distance, and only its
        // coordinate along the unsigned axis is kept.
        var onSurface = new GeometryPoint(p.X + nearestDirection.X * nearest, p.Y + nearestDirection.Y * nearest, p.Z + nearestDirection.Z * nearest);
        var axis = new GeometryVector(Math.Abs(nearestDirection.X), Math.Abs(nearestDirection.Y), Math.Abs(nearestDirection.Z));
        var coordinate = onSurface.X * axis.X + onSurface.Y * axis.Y + onSurface.Z * axis.Z;
        // Sampling starts FarFaceMargin past the face along the positive axis, so the hit at the
        // face itself is not counted in the parity test.
        var beyond = new GeometryPoint(onSurface.X + axis.X * FarFaceMargin, onSurface.Y + axis.Y * FarFaceMargin, onSurface.Z + axis.Z * FarFaceMargin);
        // The parity ray runs 100000 mm along the positive axis, independent of reach.
        var beyondHits = Hits(solid, beyond, new GeometryPoint(beyond.X + axis.X * 100_000, beyond.Y + axis.Y * 100_000, beyond.Z + axis.Z * 100_000));
        if (beyondHits is null)
            return null;

        // An odd hit count past the face means the space there is material.
        var sign = beyondHits.Count % 2 == 1 ? -1.0 : 1.0;
        // Distance is clamped at 0 so a hit lying on the point never reports a negative distance.
        return new SurfaceFace(new Vec3(axis.X * sign, axis.Y * sign, axis.Z * sign), coordinate, Math.Max(0, nearest));
    }

    /// <summary>Distance from <paramref name="p"/> to the nearest surface of
    /// <paramref name="solid"/> along the six axis directions; 0 when the point
    /// is inside. Null when a query failed.</summary>
    public static double? DistanceToSurface(Solid solid, GeometryPoint p, double reach = 1000, double insideCheckBeyond = 0)
    {
        var nearest = double.PositiveInfinity;
        foreach (var (_, direction) in Directions)
        {
            var hits = Hits(solid, p, new GeometryPoint(p.X + direction.X * reach, p.Y + direction.Y * reach, p.Z + direction.Z * reach));
            if (hits is null)
                return null;
            foreach (var hit in hits)
                nearest = Math.Min(nearest, (hit.X - p.X) * direction.X + (hit.Y - p.Y) * direction.Y + (hit.Z - p.Z) * direction.Z);
        }

        // A hit within insideCheckBeyond counts as the answer without the inside test; with the
        // default 0 this only applies to a hit right at the point.
        if (nearest <= insideCheckBeyond)
            return Math.Max(0, nearest);

        // An odd hit count straight out along +X means the probe point itself is inside.
        var straightOut = Hits(solid, p, new GeometryPoint(p.X + 100_000, p.Y, p.Z));
        if (straightOut is null)
            return null;
        // Inside gives 0; outside with no hit in any direction returns positive infinity.
        return straightOut.Count % 2 == 1 ? 0 : nearest;
    }

    /// <summary>Smallest gap between <paramref name="from"/>'s face on the side of
    /// <paramref name="direction"/> and <paramref name="target"/>'s surface, with
    /// anything behind the face counted as 0. Null when nothing was hit or a
    /// query failed.</summary>
    private static double? GapOnSide(Box from, Solid target, GeometryVector direction, double reach)
    {
        // Rays start 5 mm behind the face so a target sitting slightly inside still gives a hit;
        // those negative distances are then clamped to 0.
        var distances = SignedDistances(from, target, direction, reach, back: 5, edges: true);
        return distances is null || distances.Count == 0 ? null : distances.Min(d => Math.Max(0, d));
    }

    /// <summary>Whether <paramref name="target"/> overlaps or just touches
    /// <paramref name="from"/>'s box: per side, hits behind the face (but not at
    /// the box's own far side) count as an overlap of that depth, hits at or in
    /// front of the face as a clearance. An overlap always outranks a clearance;
    /// among overlaps the smallest depth wins, among clearances the smallest gap.
    /// Null when no side produced a measurement.</summary>
    public static (string Direction, double Overlap, double ExtendsBy)? ContactOrOverlap(Box from, Solid target, double reach = 1000)
    {
        (string, double, double)? best = null;
        foreach (var (tag, direction) in Directions)
        {
            // Extent is the box's size along this direction's axis, e.g. 300 for a box from X 100
            // to 400 probed along X.
            var extent = Math.Abs(direction.X) * (from.MaxX - from.MinX)
                         + Math.Abs(direction.Y) * (from.MaxY - from.MinY)
                         + Math.Abs(direction.Z) * (from.MaxZ - from.MinZ);
            // back: start the samples just past the part's own far edge.
            var distances = SignedDistances(from, target, direction, reach, back: extent + 1, edges: false);
            if (distances is null || distances.Count == 0) continue;
            // Depths between 0.5 mm and extent minus 2 mm behind the face count as overlap; hits
            // near the part's own far side are left out, so a target that merely touches that far
            // side is not counted as overlapping through the whole part.
            var overlaps = distances.Where(d => d < -0.5 && d > -(extent - 2)).ToList();
            var clearances = distances.Where(d => d >= -0.5).ToList();

            if (overlaps.Count == 0 && clearances.Count == 0) continue;
            (string, double, double) entry = overlaps.Count > 0
                ? (tag, 0, overlaps.Min(d => -d))
                : (tag, clearances.Min(d => Math.Max(0, d)), 0);
            // An overlap always outranks a clean clearance.
            if (best is null || (entry.Item3 > 0 && (best.Value.Item3 == 0 || entry.Item3 < best.Value.Item3))
                || (entry.Item3 == 0 && best.Value.Item3 == 0 && entry.Item2 < best.Value.Item2))
                best = entry;
        }

        return best;
    }

    /// <summary>Signed distances, measured from <paramref name="from"/>'s face on the
    /// side of <paramref name="direction"/>, of every point where rays along that
    /// direction cross <paramref name="target"/>'s surface. The rays start
    /// <paramref name="back"/> behind the face and run <paramref name="reach"/>
    /// in front of it, sampled on a grid over the face (with <paramref name="edges"/>,
    /// also 1 mm in from each edge). Null when a query failed.</summary>
    private static List<double>? SignedDistances(Box from, Solid target, GeometryVector direction, double reach,
        double back, bool edges = false)
    {
        // The face the rays leave from is the box side the direction points to: MaxX for +X, MinX
        // for -X, and so on; a direction with no nonzero component falls through to MinZ.
        var onMax = direction.X > 0 ? from.MaxX : direction.X < 0 ? from.MinX : direction.Y > 0 ? from.MaxY : direction.Y < 0 ? from.MinY : direction.Z > 0 ? from.MaxZ : from.MinZ;
        var distances = new List<double>();
        double[] fractions = [0.2, 0.5, 0.8];

        // Samples at 20%, 50% and 80% across the face; with edges on and a side longer than 2 mm,
        // also 1 mm in from each end, so a 100 mm side from 0 gives 1, 20, 50, 80, 99.
        IEnumerable<double> Samples(double min, double max) =>
            edges && max - min > 2
                ? new[] { min + 1 }.Concat(fractions.Select(f => min + f * (max - min))).Concat([max - 1])
                : fractions.Select(f => min + f * (max - min));

        // The two grid axes are the ones perpendicular to the direction: Y and Z for an X ray, X
        // and Z for a Y ray, X and Y for a Z ray.
        var firstAxis = direction.X != 0 ? Samples(from.MinY, from.MaxY) : Samples(from.MinX, from.MaxX);
        var secondAxis = direction.Z != 0 ? Samples(from.MinY, from.MaxY) : Samples(from.MinZ, from.MaxZ);
        foreach (var a in firstAxis.ToList())
        {
            foreach (var b in secondAxis.ToList())
            {
                // The point on the face takes the face coordinate on the ray's axis and the two
                // grid values on the other axes.
                var onFace = new GeometryPoint(
                    direction.X != 0 ? onMax : a,
                    direction.Y != 0 ? onMax : direction.X != 0 ? a : b,
                    direction.Z != 0 ? onMax : b);
                var start = new GeometryPoint(onFace.X - direction.X * back, onFace.Y - direction.Y * back, onFace.Z - direction.Z * back);
                var end = new GeometryPoint(onFace.X + direction.X * reach, onFace.Y + direction.Y * reach, onFace.Z + direction.Z * reach);
                var hits = Hits(target, start, end);
                if (hits is null) return null;
                // Distances are projections on the ray direction, so hits behind the face (within
                // back) come out negative.
                distances.AddRange(from hit in hits select (hit.X - onFace.X) * direction.X + (hit.Y - onFace.Y) * direction.Y + (hit.Z - onFace.Z) * direction.Z);
            }
        }

        return distances;
    }

    /// <summary>Maps a solid pick strategy to its Tekla creation type.</summary>
    public static Solid.SolidCreationTypeEnum CreationType(string solid) => solid switch
    {
        "raw" => Solid.SolidCreationTypeEnum.RAW,
        "before_cuts" => Solid.SolidCreationTypeEnum.FITTED,
        _ => Solid.SolidCreationTypeEnum.NORMAL
    };

    /// <summary>Human-readable label for a solid strategy, echoed in responses.</summary>
    public static string DescribeCreationType(string solid) => $"{solid} ({CreationType(solid)})";

    public static Vec3 ToVec3(GeometryPoint p) => new(p.X, p.Y, p.Z);
    public static Vec3 ToVec3(GeometryVector v) => new(v.X, v.Y, v.Z);
    public static GeometryPoint ToPoint(Vec3 v) => new(v.X, v.Y, v.Z);

    /// <summary>The box of a part's solid in the part's own coordinate system.
    /// Null when the coordinate system or the solid could not be read.</summary>
    public static OrientedBoxResult? OrientedBox(Model model, Part part, Solid.SolidCreationTypeEnum type = Solid.SolidCreationTypeEnum.NORMAL)
    {
        CoordinateSystem cs;
        try { cs = part.GetCoordinateSystem(); }
        catch { return null; }
        return cs is null ? null : OrientedBox(model, part, type, ToVec3(cs.Origin), ToVec3(cs.AxisX), ToVec3(cs.AxisY));
    }

    /// <summary>The box of a part's solid, in a given orientation — <paramref name="axisX"/>/<paramref name="axisY"/>
    /// any basis (need not be orthogonal — axisZ is always their cross product, renormalized).</summary>
    public static OrientedBoxResult? OrientedBox(Model model, Part part, Solid.SolidCreationTypeEnum type,
        Vec3 origin, Vec3 axisX, Vec3 axisY)
    {
        // Y is rebuilt from Z and X, so the basis comes out orthonormal even when axisY is not
        // perpendicular to axisX.
        var x = axisX.Normalized();
        var z = x.Cross(axisY).Normalized();
        var y = z.Cross(x);
        // A near-zero length means axisX was zero or axisY parallel to it, leaving no usable
        // plane.
        if (x.Length < 0.5 || z.Length < 0.5) return null;
        var plane = new TransformationPlane(new CoordinateSystem(ToPoint(origin), new GeometryVector(x.X, x.Y, x.Z), new GeometryVector(y.X, y.Y, y.Z)));
        try
        {
            // The solid is read while the model's work plane is the part's own plane, so its
            // minimum and maximum points are in that frame.
            return GlobalPlane.WithLocalPlane(model, plane, "the part's own plane", () =>
            {
                var solid = part.GetSolid(type);
                return solid is null || !solid.IsValid() ? null : new OrientedBoxResult(origin, x, y, z, ToVec3(solid.MinimumPoint), ToVec3(solid.MaximumPoint));
            });
        }
        catch (WorkPlaneRestoreException) { throw; }
        catch { return null; }
    }

    /// <summary>Every point where the segment crosses the solid's surface. Empty
    /// when there are none; null when the solid is missing, invalid or the query
    /// threw.</summary>
    public static List<GeometryPoint>? Hits(Solid solid, GeometryPoint start, GeometryPoint end)
    {
        try
        {
            if (solid is null || !solid.IsValid()) return null;
            // A null result from Intersect is taken as no crossings and gives an empty list,
            // unlike a failure, which gives null.
            return solid.Intersect(new LineSegment(start, end)) is not { } hits
                ? []
                : [.. hits.OfType<GeometryPoint>()];
        }
        catch { return null; }
    }
}

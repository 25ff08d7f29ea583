using System;
using System.Collections.Generic;
using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>The shape of an angle / radius / curved dimension, worked out from the numbers the caller
/// gave, before Tekla is asked to do anything.</summary>
public sealed record ArcDimensionPlan(
    string Kind,
    PlannedDimensionPoint Origin,
    PlannedDimensionPoint Point1,
    PlannedDimensionPoint Point2,
    (double X, double Y)? Direction1,
    (double X, double Y)? Direction2,
    IReadOnlyList<PlannedDimensionPoint> ArcPoints,
    IReadOnlyList<PlannedDimensionPoint> DimensionPoints,
    double ComputedValue,
    string ComputedUnit,
    double? CentreX,
    double? CentreY,
    IReadOnlyList<string> Warnings);

/// <summary>Pure geometry for the three arc dimension kinds. No Tekla, no MCP shell.</summary>
public static class ArcDimensionPlanner
{
    /// <summary>Two given points that would come out on top of one another: measuring between the
    /// same place twice, or a "circle" through the same point three times. Nothing to dimension.</summary>
    public const double DistinctToleranceMm = 0.5;

    /// <summary>An angle dimension's two rays must be at least this far apart to make an angle
    /// worth dimensioning. Below it they are the same ray.</summary>
    public const double MinAngleDegrees = 1.0;

    /// <summary>A curved dimension's points may lie this far off the arc through the three given points before it is reported - a caller who means a chord, or a point on a different circle, finds out here rather than from the drawing.</summary>
    private const double OffArcFraction = 0.02;

    /// <summary>When a radius is given as a centre and one point, the two extra arc points are that point turned this far either way about the centre.</summary>
    public const double CentreArcHalfSpanDegrees = 45.0;

    /// <summary>Build the plan for <paramref name="kind"/>. <paramref name="arcPoints"/> is
    /// the optional three-point arc a curved dimension may be given separately (by default the
    /// first, second and last point); <paramref name="directions"/> the optional two directions
    /// of an angle dimension.</summary>
    public static ArcDimensionPlan Plan(
        string kind,
        IReadOnlyList<PlannedDimensionPoint> points,
        IReadOnlyList<PlannedDimensionPoint>? arcPoints,
        IReadOnlyList<(double X, double Y)>? directions)
    {
        switch (kind)
        {
            case "angle": return PlanAngle(points, directions);
            case "radius": return PlanRadius(points);
            // With no separate arc points, the arc is taken through the first, second and last
            // dimension point, so with only two points the last repeats the second and the
            // circumcircle refuses it as coinciding.
            case "curved": return PlanCurved(arcPoints ?? new[] { points[0], points[1], points[points.Count - 1] }, points);
            default: throw new ArgumentException($"'{kind}' is not an angle, radius or curved dimension.");
        }
    }

    /// <summary>The angle between the ray Origin→Point1 and the ray Origin→Point2, or the ray from
    /// Origin along each given direction. Under 1 degree and over 179 degrees are refused.</summary>
    public static ArcDimensionPlan PlanAngle(IReadOnlyList<PlannedDimensionPoint> points, IReadOnlyList<(double X, double Y)>? directions)
    {
        var origin = points[0];
        PlannedDimensionPoint? point1 = null, point2 = null;
        (double X, double Y)? direction1 = null, direction2 = null;
        double dx1, dy1, dx2, dy2;
        // Given directions take precedence: the vertex is points[0] and any further points are
        // ignored, so Point1 and Point2 stay null in the plan.
        if (directions != null)
        {
            (dx1, dy1) = directions[0];
            (dx2, dy2) = directions[1];
            direction1 = directions[0];
            direction2 = directions[1];
            RequireRay(Math.Sqrt(dx1 * dx1 + dy1 * dy1), "directions[0]");
            RequireRay(Math.Sqrt(dx2 * dx2 + dy2 * dy2), "directions[1]");
        }
        else
        {
            point1 = points[1];
            point2 = points[2];
            dx1 = point1.X - origin.X;
            dy1 = point1.Y - origin.Y;
            dx2 = point2.X - origin.X;
            dy2 = point2.Y - origin.Y;
            RequireRay(Math.Sqrt(dx1 * dx1 + dy1 * dy1), $"the first point ({point1.Source})", origin.Source);
            RequireRay(Math.Sqrt(dx2 * dx2 + dy2 * dy2), $"the second point ({point2.Source})", origin.Source);
        }
        var cross = dx1 * dy2 - dy1 * dx2;
        var dot = dx1 * dx2 + dy1 * dy2;
        // Atan2 of cross and dot gives the signed angle between the rays in -180..180 regardless
        // of their lengths; the absolute value drops which way round it turns, so the result is
        // 0..180. For rays (1,0) and (0,1), cross 1 and dot 0 give 90.
        var degrees = Math.Abs(Math.Atan2(cross, dot)) * 180.0 / Math.PI;
        if (degrees < MinAngleDegrees)
            throw new ModelEditValidationException(
                $"The two rays from the vertex point the same way (the angle between them is " +
                $"{Fmt(degrees)} degrees, under {Fmt(MinAngleDegrees)}): there is no angle to dimension. " +
                "Choose a second point or direction that is not on the first ray. Nothing was done.");
        // A second point behind the vertex gives close to 180; anything over 179 degrees is
        // treated as a straight line rather than an angle.
        if (degrees > 179.0)
            throw new ModelEditValidationException(
                $"The two rays from the vertex point opposite ways (the angle between them is " +
                $"{Fmt(degrees)} degrees, a straight line): an angle dimension of 180 degrees is " +
                "not drawn. Choose points that are not in line through the vertex. Nothing was done.");
        return new ArcDimensionPlan("angle", origin, point1, point2, direction1, direction2,
            Array.Empty<PlannedDimensionPoint>(), Array.Empty<PlannedDimensionPoint>(), degrees, "degrees",
            null, null, Array.Empty<string>());
    }

    /// <summary>The circle through three points - one centre, one radius - or, given only a centre
    /// and one point on the arc, that point kept between two copies of it turned either way about
    /// the centre. Distances in mm.</summary>
    public static ArcDimensionPlan PlanRadius(IReadOnlyList<PlannedDimensionPoint> points)
    {
        var warnings = new List<string>();
        IReadOnlyList<PlannedDimensionPoint> arcPoints;
        double centreX, centreY, radius;
        // Exactly two points means centre then one arc point; any other count is read as three arc
        // points, and only the first three are used.
        if (points.Count == 2)
        {
            var centre = points[0];
            var point = points[1];
            var ddx = point.X - centre.X;
            var ddy = point.Y - centre.Y;
            radius = Math.Sqrt(ddx * ddx + ddy * ddy);
            if (radius < DistinctToleranceMm)
                throw new ModelEditValidationException(
                    $"The centre ({centre.Source}) and the point on the arc ({point.Source}) coincide " +
                    $"(less than {Fmt(DistinctToleranceMm)} mm apart): the radius would be zero. Nothing was done.");
            centreX = centre.X;
            centreY = centre.Y;
            // 45 degrees either side keeps the three points 90 degrees apart on the circle, well
            // clear of the collinear check in the circumcircle. For a point 100 mm east of the
            // centre the extra points are about (70.71, -70.71) and (70.71, 70.71) from it.
            var half = CentreArcHalfSpanDegrees * Math.PI / 180.0;
            arcPoints = new[]
            {
                Rotate(point, centreX, centreY, -half, $"{point.Source} turned -{Fmt(CentreArcHalfSpanDegrees)} deg about the centre"),
                point,
                Rotate(point, centreX, centreY, half, $"{point.Source} turned +{Fmt(CentreArcHalfSpanDegrees)} deg about the centre"),
            };
            warnings.Add(
                $"Tekla's RadiusDimension takes three points on the arc, so the centre and one point were " +
                $"turned into three: the given point and the same point turned {Fmt(CentreArcHalfSpanDegrees)} " +
                $"degrees either way about the centre. Which part of the circle Tekla then draws the radius " +
                $"on is not live-verified; give three arc points of your own to control it.");
        }
        else
        {
            // The three given points go to Tekla as they are; the centre and radius are reported
            // for comparison only.
            arcPoints = points;
            (centreX, centreY, radius) = Circumcircle(points[0], points[1], points[2], "the three arc points");
        }
        // A radius plan has no origin or ray points; those fields are null despite the non-null
        // type, so callers must read ArcPoints instead.
        return new ArcDimensionPlan("radius", null!, null!, null!, null, null, arcPoints,
            Array.Empty<PlannedDimensionPoint>(), radius, "mm", centreX, centreY, warnings);
    }

    /// <summary>The circle through three arc points; dimension points must not coincide, and each
    /// one further off the arc than 2% of the radius (at least 1 mm) is warned about. Distances in mm.</summary>
    public static ArcDimensionPlan PlanCurved(IReadOnlyList<PlannedDimensionPoint> arcPoints, IReadOnlyList<PlannedDimensionPoint> dimensionPoints)
    {
        var (centreX, centreY, radius) = Circumcircle(arcPoints[0], arcPoints[1], arcPoints[2], "the three arc points");
        for (var i = 0; i < dimensionPoints.Count; i++)
            for (var j = i + 1; j < dimensionPoints.Count; j++)
                if (Distance(dimensionPoints[i], dimensionPoints[j]) < DistinctToleranceMm)
                    throw new ModelEditValidationException(
                        $"Dimension points {dimensionPoints[i].Source} and {dimensionPoints[j].Source} coincide " +
                        $"(less than {Fmt(DistinctToleranceMm)} mm apart): a curved dimension measures between " +
                        "distinct points. Nothing was done.");
        var warnings = new List<string>();
        // The tolerance grows with the radius but never drops below 1 mm: radius 200 gives 4 mm,
        // radius 30 gives 1 mm, not 0.6.
        var tolerance = Math.Max(1.0, radius * OffArcFraction);
        foreach (var point in dimensionPoints)
        {
            // Only the distance from the centre is compared with the radius, so a point on the
            // circle but outside the span of the three arc points is not warned about.
            var offArc = Math.Abs(Math.Sqrt((point.X - centreX) * (point.X - centreX) +
                (point.Y - centreY) * (point.Y - centreY)) - radius);
            if (offArc > tolerance)
                warnings.Add(
                    $"{point.Source} lies {Fmt(offArc)} mm off the arc through the three arc points " +
                    $"(radius {Fmt(radius)} mm). Tekla is expected to measure to where the point projects on " +
                    "the arc, which is not live-verified: check the result.");
        }
        return new ArcDimensionPlan("curved", null!, null!, null!, null, null, arcPoints,
            dimensionPoints, radius, "mm", centreX, centreY, warnings);
    }

    /// <summary>The circle through <paramref name="a"/>, <paramref name="b"/> and <paramref name="c"/>;
    /// refused when any two of them are within <see cref="DistinctToleranceMm"/> of one another or when
    /// they lie on one line. The line check uses the cross product over the longest side, measured
    /// against the same tolerance. Output mm.</summary>
    public static (double X, double Y, double Radius) Circumcircle(PlannedDimensionPoint a, PlannedDimensionPoint b, PlannedDimensionPoint c, string what)
    {
        foreach (var (p, q) in new[] { (a, b), (b, c), (a, c) })
            if (Distance(p, q) < DistinctToleranceMm)
                throw new ModelEditValidationException(
                    $"{p.Source} and {q.Source} coincide (less than {Fmt(DistinctToleranceMm)} mm apart): " +
                    $"{what} must be three different points. Nothing was done.");
        // Twice the signed area of the triangle; divided by the longest side it is the height of
        // the third point over that side, in mm, so the line check is scale-independent. Points
        // (0,0), (100,0), (50,0.3) give cross 30 and a height of 0.3, refused.
        var cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        var longestChord = Math.Max(Distance(a, b), Math.Max(Distance(b, c), Distance(a, c)));
        if (Math.Abs(cross) / longestChord < DistinctToleranceMm)
            throw new ModelEditValidationException(
                $"{what} ({a.Source}, {b.Source}, {c.Source}) lie on a straight line (within " +
                $"{Fmt(DistinctToleranceMm)} mm), so there is no arc through them and no radius. Give three " +
                "points that are not in line. Nothing was done.");
        // d is zero only for collinear points, which the check above has already refused, so the
        // divisions below cannot be by zero.
        var d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        var aa = a.X * a.X + a.Y * a.Y;
        var bb = b.X * b.X + b.Y * b.Y;
        var cc = c.X * c.X + c.Y * c.Y;
        var x = (aa * (b.Y - c.Y) + bb * (c.Y - a.Y) + cc * (a.Y - b.Y)) / d;
        var y = (aa * (c.X - b.X) + bb * (a.X - c.X) + cc * (b.X - a.X)) / d;
        // The radius is measured to a; b and c lie at the same distance up to rounding.
        var radius = Math.Sqrt((a.X - x) * (a.X - x) + (a.Y - y) * (a.Y - y));
        return (x, y, radius);
    }

    /// <summary>Refuse a ray of (near) zero length: a direction without length, or a point on top of the vertex.</summary>
    private static void RequireRay(double length, string what, string? from = null)
    {
        if (length < DistinctToleranceMm)
            throw new ModelEditValidationException(from == null
                ? $"{what} has no length (under {Fmt(DistinctToleranceMm)}): give a direction with a non-zero x or y. Nothing was done."
                : $"{what} coincides with the vertex ({from}; less than {Fmt(DistinctToleranceMm)} mm apart), so it gives no ray. Nothing was done.");
    }

    private static PlannedDimensionPoint Rotate(PlannedDimensionPoint p, double cx, double cy, double radians, string source)
    {
        var dx = p.X - cx;
        var dy = p.Y - cy;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return new PlannedDimensionPoint(source, cx + dx * cos - dy * sin, cy + dx * sin + dy * cos, p.Z);
    }

    private static double Distance(PlannedDimensionPoint a, PlannedDimensionPoint b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static string Fmt(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The distance handed to Tekla for the given dimension kind: the paper-mm value
    /// unchanged, with a factor of 1.</summary>
    public static (double ApiMm, double Factor) DistanceToTekla(string kind, double paperMm, double scale)
        => (paperMm, 1.0);

    /// <summary>Compare the requested distance against the stored value. Returns whether the
    /// magnitudes match and a note when the sign was different. <paramref name="storedPaperMm"/> is
    /// in paper mm; <paramref name="requestedPaperMm"/> is the caller's paper mm.</summary>
    public static (bool MagnitudeMatches, string? SignNote) CompareDistance(string kind, double requestedPaperMm, double storedPaperMm, double toleranceMm)
    {
        // Signs are ignored here because Tekla may store the distance negated; a sign difference
        // turns into a note, not a mismatch.
        var magnitudeMatches = Math.Abs(Math.Abs(storedPaperMm) - Math.Abs(requestedPaperMm)) <= toleranceMm;
        string? signNote = null;
        // A requested zero has no sign to compare, so no note is made for it.
        if (magnitudeMatches && Math.Sign(storedPaperMm) != Math.Sign(requestedPaperMm) && requestedPaperMm != 0)
            signNote = kind == "radius"
                ? $"Tekla stores a radius dimension's Distance with the opposite sign ({Fmt(storedPaperMm)} for " +
                  $"{Fmt(requestedPaperMm)}; seen live 2026-10-08); the magnitude is what was asked for."
                : $"Tekla stored the distance with the opposite sign ({Fmt(storedPaperMm)} for " +
                  $"{Fmt(requestedPaperMm)}); the magnitude is what was asked for.";
        return (magnitudeMatches, signNote);
    }

    /// <summary>Compare planned point coordinates (as XY doubled arrays) against the stored
    /// points. Returns <c>null</c> when the arrays have different or odd lengths.</summary>
    public static bool? PointsMatch(string kind, double[] expectedXy, double[] actualXy, double toleranceMm)
    {
        // Coordinates are interleaved x,y pairs, so an odd length cannot be split into points.
        if (expectedXy.Length != actualXy.Length || expectedXy.Length % 2 != 0)
            return null;
        var count = expectedXy.Length / 2;
        bool Same(int i, int j)
        {
            var dx = expectedXy[2 * i] - actualXy[2 * j];
            var dy = expectedXy[2 * i + 1] - actualXy[2 * j + 1];
            return Math.Sqrt(dx * dx + dy * dy) <= toleranceMm;
        }
        // An angle dimension measured between Point1 and Point2 is the same dimension as one
        // measured between Point2 and Point1.
        if (kind == "angle" && count == 3)
            return (Same(0, 0) && Same(1, 1) && Same(2, 2)) || (Same(0, 0) && Same(1, 2) && Same(2, 1));
        // Every other kind, and angles not given as three points, must match point for point in
        // order.
        for (var i = 0; i < count; i++)
            if (!Same(i, i)) return false;
        return true;
    }
}

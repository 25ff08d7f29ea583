using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// An arc of a radial grid in plan: its centre, radius, and the counter-clockwise angle range it
/// covers from StartAngle (radians); a Sweep of 2π or more is a full circle.
/// </summary>
internal sealed record PlanArc(string Label, double Cx, double Cy, double Radius, double StartAngle, double Sweep);

/// <summary>
/// A radial line of a radial grid in plan: the vertical plane n·p = D with the grid centre (Cx, Cy),
/// and the side of the centre it runs to along (-Ny, Nx): +1, -1, or 0 when that is not known.
/// </summary>
internal sealed record PlanRadialLine(string Label, double Nx, double Ny, double D, double Cx, double Cy, int Side);

/// <summary>The plan point two grid references meet at, or why they give none.</summary>
internal sealed record PlanResult(bool Ok, double X, double Y, string? Message)
{
    public static PlanResult At(double x, double y) => new PlanResult(true, x, y, null);

    public static PlanResult Fail(string message) => new PlanResult(false, 0, 0, message);
}

/// <summary>
/// The plan geometry of radial grids: arcs and radial lines read from the model, and where they meet
/// each other and straight grid lines.
/// </summary>
internal static class RadialGridGeometry
{
    // Millimetres within which a point counts as on a line or an arc, and a line as through the centre.
    private const double Tolerance = 0.5;
    private const double AngleTolerance = 1e-6;
    private const double FullTurn = 2 * Math.PI;

    /// <summary>An arc from Tekla's centre, radius, start direction, start tangent and angle (radians).</summary>
    public static PlanArc FromArc(string label, double cx, double cy, double radius,
        double startX, double startY, double tangentX, double tangentY, double angle)
    {
        double start = Math.Atan2(startY, startX);
        double sweep = Math.Abs(angle);
        // A clockwise arc covers the same range as the counter-clockwise one that ends where it starts.
        if (startX * tangentY - startY * tangentX < 0)
            start -= sweep;
        return new PlanArc(label, cx, cy, radius, Normalize(start), sweep);
    }

    /// <summary>The side two readings agree on; one reading alone when the other is unknown; 0 when they disagree.</summary>
    public static int CombineSides(int first, int second) =>
        first == 0 ? second : second == 0 || second == first ? first : 0;

    /// <summary>The side of the centre a line's extent lies on, measured along the line from the centre.</summary>
    public static int SideFromExtent(double min, double max) =>
        min >= -Tolerance && max > Tolerance ? 1 : max <= Tolerance && min < -Tolerance ? -1 : 0;

    /// <summary>The side whose direction alone falls within the arcs' angle ranges; 0 when both or neither do.</summary>
    public static int SideFromArcs(double nx, double ny, IReadOnlyList<PlanArc> arcs)
    {
        double plus = Math.Atan2(nx, -ny);
        double minus = Math.Atan2(-nx, ny);
        bool plusIn = arcs.Any(a => Covers(a, plus));
        bool minusIn = arcs.Any(a => Covers(a, minus));
        return plusIn == minusIn ? 0 : plusIn ? 1 : -1;
    }

    /// <summary>How far the line passes from its grid's centre, in millimetres.</summary>
    public static double CentreOffset(PlanRadialLine line) =>
        Math.Abs(line.Nx * line.Cx + line.Ny * line.Cy - line.D);

    /// <summary>The direction the line runs from the centre, in degrees from +X counter-clockwise (0 to 360).</summary>
    public static double DirectionDegrees(double nx, double ny, int side)
    {
        int s = side < 0 ? -1 : 1;
        return Normalize(Math.Atan2(s * nx, -s * ny)) * 180d / Math.PI;
    }

    public static PlanResult RadialLineWithArc(PlanRadialLine line, PlanArc arc)
    {
        var points = LineWithCircle(line.Nx, line.Ny, line.D, arc.Cx, arc.Cy, arc.Radius)
            .Where(p => Covers(arc, Math.Atan2(p.Y - arc.Cy, p.X - arc.Cx)) && OnRay(line, p.X, p.Y))
            .ToList();
        return One(points, "radial line '" + line.Label + "'", "arc '" + arc.Label + "'");
    }

    public static PlanResult TwoRadialLines(PlanRadialLine first, PlanRadialLine second)
    {
        var point = Lines(first.Nx, first.Ny, first.D, second.Nx, second.Ny, second.D);
        if (point is null)
            return PlanResult.Fail("radial lines '" + first.Label + "' and '" + second.Label + "' are parallel, so they do not meet.");
        return PlanResult.At(point.Value.X, point.Value.Y);
    }

    public static PlanResult RadialLineWithStraight(PlanRadialLine line, string label, double nx, double ny, double d)
    {
        var point = Lines(line.Nx, line.Ny, line.D, nx, ny, d);
        if (point is null)
            return PlanResult.Fail("radial line '" + line.Label + "' and grid line '" + label + "' are parallel, so they do not meet.");
        if (!OnRay(line, point.Value.X, point.Value.Y))
            return PlanResult.Fail("grid line '" + label + "' meets radial line '" + line.Label + "' only on the other side of the grid centre.");
        return PlanResult.At(point.Value.X, point.Value.Y);
    }

    public static PlanResult TwoArcs(PlanArc first, PlanArc second)
    {
        double dx = second.Cx - first.Cx, dy = second.Cy - first.Cy;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        var points = new List<(double X, double Y)>();
        if (distance > Tolerance && distance <= first.Radius + second.Radius + Tolerance
            && distance >= Math.Abs(first.Radius - second.Radius) - Tolerance)
        {
            double along = (first.Radius * first.Radius - second.Radius * second.Radius + distance * distance) / (2 * distance);
            double half = Math.Sqrt(Math.Max(0, first.Radius * first.Radius - along * along));
            double mx = first.Cx + along * dx / distance, my = first.Cy + along * dy / distance;
            points.Add((mx - half * dy / distance, my + half * dx / distance));
            if (half > Tolerance)
                points.Add((mx + half * dy / distance, my - half * dx / distance));
        }
        points = points.Where(p => Covers(first, Math.Atan2(p.Y - first.Cy, p.X - first.Cx))
            && Covers(second, Math.Atan2(p.Y - second.Cy, p.X - second.Cx))).ToList();
        return One(points, "arc '" + first.Label + "'", "arc '" + second.Label + "'");
    }

    public static PlanResult ArcWithStraight(PlanArc arc, string label, double nx, double ny, double d)
    {
        var points = LineWithCircle(nx, ny, d, arc.Cx, arc.Cy, arc.Radius)
            .Where(p => Covers(arc, Math.Atan2(p.Y - arc.Cy, p.X - arc.Cx)))
            .ToList();
        return One(points, "arc '" + arc.Label + "'", "grid line '" + label + "'");
    }

    private static PlanResult One(List<(double X, double Y)> points, string first, string second) => points.Count switch
    {
        1 => PlanResult.At(points[0].X, points[0].Y),
        0 => PlanResult.Fail(first + " and " + second + " do not meet."),
        _ => PlanResult.Fail(first + " and " + second + " meet at " + points.Count.ToString(CultureInfo.InvariantCulture)
            + " points, so the reference is ambiguous; give x and y instead."),
    };

    /// <summary>Whether a point lies on the side of the centre the line runs to (always, for an unknown side).</summary>
    private static bool OnRay(PlanRadialLine line, double x, double y) =>
        line.Side == 0 || line.Side * ((x - line.Cx) * -line.Ny + (y - line.Cy) * line.Nx) >= -Tolerance;

    private static (double X, double Y)? Lines(double n1x, double n1y, double d1, double n2x, double n2y, double d2)
    {
        double det = n1x * n2y - n1y * n2x;
        if (Math.Abs(det) < 1e-9)
            return null;
        return ((d1 * n2y - d2 * n1y) / det, (n1x * d2 - n2x * d1) / det);
    }

    private static List<(double X, double Y)> LineWithCircle(double nx, double ny, double d, double cx, double cy, double radius)
    {
        // The foot of the perpendicular from the centre, then half the chord either way along the line.
        double offset = d - (nx * cx + ny * cy);
        double fx = cx + offset * nx, fy = cy + offset * ny;
        var points = new List<(double X, double Y)>();
        if (Math.Abs(offset) > radius + Tolerance)
            return points;
        double half = Math.Sqrt(Math.Max(0, radius * radius - offset * offset));
        points.Add((fx - half * ny, fy + half * nx));
        if (half > Tolerance)
            points.Add((fx + half * ny, fy - half * nx));
        return points;
    }

    private static bool Covers(PlanArc arc, double angle) =>
        arc.Sweep >= FullTurn - AngleTolerance
        || Normalize(angle - arc.StartAngle) <= arc.Sweep + AngleTolerance
        || Normalize(angle - arc.StartAngle) >= FullTurn - AngleTolerance;

    private static double Normalize(double angle)
    {
        double a = angle % FullTurn;
        return a < 0 ? a + FullTurn : a;
    }
}

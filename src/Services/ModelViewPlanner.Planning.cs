using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>A view's frame: a point of its plane, X to the right, Y up, Z toward the viewer.</summary>
internal sealed record ViewFrame(Vec3 PlanePoint, Vec3 X, Vec3 Y, Vec3 Z);

/// <summary>
/// The geometry of model views and sketches: frames seen from a direction, 3D camera axes, levels and
/// grid lines resolved by name, and the words that describe them.
/// </summary>
internal static class ModelViewPlanner
{
    /// <summary>
    /// The frame of a view looking at <paramref name="planePoint"/> from <paramref name="towardViewer"/>:
    /// X is horizontal (global X when looking straight down or up), Y completes it upward.
    /// </summary>
    public static ViewFrame FromViewer(Vec3 planePoint, Vec3 towardViewer)
    {
        Vec3 z = towardViewer.Normalized();
        Vec3 x = new Vec3(0, 0, 1).Cross(z);
        x = x.Length < 1e-9 ? new Vec3(1, 0, 0) : x.Normalized();
        return new ViewFrame(planePoint, x, z.Cross(x), z);
    }

    /// <summary>
    /// A 3D camera at <paramref name="azimuth"/> degrees (from +X, anticlockwise in plan) and
    /// <paramref name="elevation"/> degrees above the horizon: the direction it looks, its right and its up.
    /// </summary>
    public static (Vec3 Depth, Vec3 Right, Vec3 Up) CameraAxes(double azimuth, double elevation)
    {
        double a = azimuth * Math.PI / 180, e = elevation * Math.PI / 180;
        var toCamera = new Vec3(Math.Cos(e) * Math.Cos(a), Math.Cos(e) * Math.Sin(a), Math.Sin(e));
        Vec3 depth = -toCamera, right = new Vec3(-Math.Sin(a), Math.Cos(a), 0);
        return (depth, right, right.Cross(depth));
    }

    /// <summary>The azimuth in 0 (inclusive) to 360 (exclusive) degrees.</summary>
    public static double NormalizeAzimuth(double azimuth) => ((azimuth % 360) + 360) % 360;

    /// <summary>A camera in words, e.g. "azimuth 225°, elevation 30° (from -X -Y, above)".</summary>
    public static string DescribeCamera(double azimuth, double elevation)
    {
        var (depth, _, _) = CameraAxes(azimuth, elevation);
        return string.Format(CultureInfo.InvariantCulture, "azimuth {0:0.#}°, elevation {1:0.#}° (seen from {2})",
            NormalizeAzimuth(azimuth), elevation, AxisName(-depth));
    }

    /// <summary>The reach of a 3D view's work area: the distance from its centre to its far corner; null without both.</summary>
    public static double? Depth3d(Vec3? center, Vec3? far)
        => center is Vec3 c && far is Vec3 f ? (f - c).Length : null;

    /// <summary>A direction named by its axis ("+X", "-Z") when it lies along one, else by its components.</summary>
    public static string AxisName(Vec3 v)
    {
        Vec3 n = v.Length < 1e-12 ? v : v.Normalized();
        (double Value, string Name)[] axes = { (n.X, "X"), (n.Y, "Y"), (n.Z, "Z") };
        foreach (var (value, name) in axes)
            if (Math.Abs(Math.Abs(value) - 1) < 1e-6) return (value > 0 ? "+" : "-") + name;
        return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", n.X, n.Y, n.Z);
    }

    /// <summary>A level's elevation by its label (case-insensitive), or a number given as the elevation itself.</summary>
    public static double ResolveLevel(string name, IReadOnlyList<(string Label, double Z)> levels)
    {
        string wanted = (name ?? string.Empty).Trim();
        foreach (var (label, z) in levels)
            if (string.Equals(label?.Trim(), wanted, StringComparison.OrdinalIgnoreCase)) return z;
        if (double.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out double given)) return given;
        throw new ArgumentException("Level '" + wanted + "' is not a level of this model (" +
            (levels.Count == 0 ? "it has none" : "it has " + string.Join(", ", levels.Select(l => l.Label + " at " + l.Z.ToString("0.#", CultureInfo.InvariantCulture)))) +
            "); give a level's label or an elevation in mm.");
    }

    /// <summary>The vertical grid line with this label (case-insensitive).</summary>
    public static GridOperations.GridLinePlane ResolveGridLine(string label, IReadOnlyList<GridOperations.GridLinePlane> planes)
    {
        string wanted = (label ?? string.Empty).Trim();
        return planes.FirstOrDefault(p => string.Equals(p.Label?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Grid line '" + wanted + "' is not a vertical grid line of this model (" +
                (planes.Count == 0 ? "it has none" : "it has " + string.Join(", ", planes.Select(p => p.Label).Distinct())) + ").");
    }

    /// <summary>The same, for grid lines given as (label, normal x, normal y, offset).</summary>
    public static GridOperations.GridLinePlane ResolveGridLine(string label, IReadOnlyList<(string label, double nx, double ny, double d)> planes)
        => ResolveGridLine(label, planes.Select(p => new GridOperations.GridLinePlane(p.label, string.Empty, p.nx, p.ny, p.d)).ToList());

    /// <summary>
    /// The direction toward the viewer of an elevation on a grid line: the line's normal, turned to
    /// <paramref name="lookFrom"/> when given, else toward -Y (or -X for a line across X).
    /// </summary>
    public static Vec3 ElevationViewer(GridOperations.GridLinePlane line, Vec3? lookFrom)
    {
        Vec3 normal = new Vec3(line.Nx, line.Ny, 0).Normalized();
        if (lookFrom is Vec3 side)
        {
            double along = side.Dot(normal);
            if (Math.Abs(along) < 1e-6)
                throw new ArgumentException("lookFrom " + AxisName(side) + " lies along grid line '" + line.Label + "': look at it from one of its two sides.");
            return along > 0 ? normal : -normal;
        }
        return normal.Y > 1e-9 || (Math.Abs(normal.Y) <= 1e-9 && normal.X > 0) ? -normal : normal;
    }

    /// <summary>A grid line's plane in words: "x = 6000" along an axis, else its normal and offset.</summary>
    public static string DescribePlane(GridOperations.GridLinePlane line)
    {
        double m = Math.Sqrt(line.Nx * line.Nx + line.Ny * line.Ny);
        double nx = line.Nx / m, ny = line.Ny / m, d = line.D / m;
        if (Math.Abs(Math.Abs(nx) - 1) < 1e-6) return string.Format(CultureInfo.InvariantCulture, "x = {0:0.#}", d * Math.Sign(nx));
        if (Math.Abs(Math.Abs(ny) - 1) < 1e-6) return string.Format(CultureInfo.InvariantCulture, "y = {0:0.#}", d * Math.Sign(ny));
        return string.Format(CultureInfo.InvariantCulture, "normal ({0:0.###}, {1:0.###}), {2:0.#} mm from the origin", nx, ny, d);
    }

    /// <summary>Grid lines that lie in one plane made one, their labels joined with "/" in their order.</summary>
    public static List<GridOperations.GridLinePlane> MergeSamePlaneLabels(IReadOnlyList<GridOperations.GridLinePlane> lines)
    {
        var merged = new List<GridOperations.GridLinePlane>();
        foreach (var line in lines)
        {
            int same = merged.FindIndex(m => SamePlane(m, line));
            if (same < 0) merged.Add(line);
            else if (!merged[same].Label.Split('/').Contains(line.Label, StringComparer.OrdinalIgnoreCase))
                merged[same] = merged[same] with { Label = merged[same].Label + "/" + line.Label };
        }
        return merged;
    }

    /// <summary>What a slice of a view draws: how far behind and in front of its plane, along its axis.</summary>
    public static string DescribeCoverage(Vec3 axis, double up, double down)
        => string.Format(CultureInfo.InvariantCulture, "{0:0.#} mm behind and {1:0.#} mm in front of the plane along {2}", down, up, AxisName(axis));

    // Two planes are one when their unit normals agree (either way round) and their offsets agree to 1 mm.
    private static bool SamePlane(GridOperations.GridLinePlane a, GridOperations.GridLinePlane b)
    {
        double ma = Math.Sqrt(a.Nx * a.Nx + a.Ny * a.Ny), mb = Math.Sqrt(b.Nx * b.Nx + b.Ny * b.Ny);
        double dot = (a.Nx * b.Nx + a.Ny * b.Ny) / (ma * mb);
        return Math.Abs(Math.Abs(dot) - 1) < 1e-9 && Math.Abs(a.D / ma - Math.Sign(dot) * b.D / mb) < 1.0;
    }
}

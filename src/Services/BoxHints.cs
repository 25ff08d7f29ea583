using System;
using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>
/// Detects parts whose axis-aligned box misstates them because they are rotated or
/// sloped, and words the hint an agent reads.
/// </summary>
internal static class BoxHints
{
    /// <summary>A part is called rotated when its min/max corners overstate its size by this much.</summary>
    public const double RotatedVolumeRatio = 1.2;

    /// <summary>Tolerance, in degrees, for calling the part's own axes axis-aligned.</summary>
    public const double AxisToleranceDegrees = 0.5;

    /// <summary>The guidance an agent acts on when it reads a rotated box.</summary>
    private const string Advice =
        "Use orientedBox (the part's own lengths and axes), or obdedor_get_part_geometry / " +
        "obdedor_get_part_section for edges, faces and sizes; never derive edges from " +
        "minPoint/maxPoint.";

    /// <summary>
    /// Largest angle, in degrees, between any of <paramref name="axisX"/>,
    /// <paramref name="axisY"/>, <paramref name="axisZ"/> and the nearest of the world's axes.
    /// </summary>
    public static double MaxAxisDeviationDegrees(Vec3 axisX, Vec3 axisY, Vec3 axisZ)
    {
        double worstDegrees = 0;
        foreach (var axis in new[] { axisX, axisY, axisZ })
        {
            var unit = axis.Normalized();
            var maxComponent = Math.Max(Math.Abs(unit.X), Math.Max(Math.Abs(unit.Y), Math.Abs(unit.Z)));
            // The largest absolute component of a unit axis is the cosine of its angle to the
            // nearest world axis; for (0.996, 0.087, 0) that gives about 5 degrees. Min guards
            // Acos against rounding just above 1.
            var degreesOff = Math.Acos(Math.Min(1.0, maxComponent)) * 180.0 / Math.PI;
            worstDegrees = Math.Max(worstDegrees, degreesOff);
        }
        return worstDegrees;
    }

    /// <summary>
    /// The rotated-part callout, or <c>null</c> when the box reads as an ordinary
    /// axis-aligned part. Two tests, either one enough: the axis-aligned volume exceeds
    /// the oriented volume by <see cref="RotatedVolumeRatio"/>, or the part's own axes
    /// are off the world axes by at least <see cref="AxisToleranceDegrees"/>.
    /// </summary>
    public static string? RotationHint(Vec3 axisX, Vec3 axisY, Vec3 axisZ, double orientedVolume, double aabbVolume)
    {
        // The volume test goes first because it can state the overstatement ratio. orientedVolume
        // > 1 skips degenerate parts, whose ratio would be huge or undefined.
        if (orientedVolume > 1 && aabbVolume > RotatedVolumeRatio * orientedVolume)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "This part is rotated or sloped: its axis-aligned box is {0:0.0}x the volume of its oriented box, " +
                "so the min/max corners overstate its size and are not its edges. {1}",
                aabbVolume / orientedVolume,
                Advice);
        }

        // The axis test catches slight slopes where the volumes differ by less than the ratio yet
        // the corners still miss the edges.
        var deviationDegrees = MaxAxisDeviationDegrees(axisX, axisY, axisZ);
        if (deviationDegrees >= AxisToleranceDegrees)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "This part's own axes are up to {0:0.0} degrees off the global axes (it is sloped or rotated), " +
                "so the min/max corners are not its edges even though the box volumes are close. {1}",
                deviationDegrees,
                Advice);
        }

        return null;
    }
}

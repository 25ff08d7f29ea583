using System;
using System.Globalization;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Learn;

/// <summary>Whether one line ends at a face of another: derived geometry, no Tekla API.</summary>
public static class EndAtFace
{
    /// <summary>The run-on past a face, in mm, beyond which a line's end is read as at that face.</summary>
    public const double Tolerance = 50;

    /// <summary>The largest angle, in degrees, between two lines still taken as in line.</summary>
    public const double InLineDegrees = 15;

    /// <summary>
    /// The widest run-on taken as a noted one: a bigger one is not read as noted.
    /// </summary>
    public const double NotedRunOn = 500;

    /// <summary>
    /// cos 26 degrees is about 0.899, so 0.9 is just inside that.
    /// </summary>
    private const double VerticalCos = 0.9; // within about 26 degrees of vertical

    /// <summary>How far the point lies along the other line past its face, or null if the lines are in line or the point is past the far end.</summary>
    public static double? RunOn(double[]? point, double[]? mOther, double mHalf,
                                double? mTopRise, double[]? oNear, double[]? oFar)
    {
        if (point is not { Length: 3 } || mOther is not { Length: 3 } || oNear is not { Length: 3 } || oFar is not { Length: 3 })
        {
            return null;
        }
        var length = Dist(oNear, oFar);
        var me = Dist(mOther, point);
        // Lines under 1 mm have no usable direction, and dividing by them would blow up the unit
        // vectors.
        if (length < 1 || me < 1)
        {
            return null;
        }
        var u = new[] { (oFar[0] - oNear[0]) / length, (oFar[1] - oNear[1]) / length, (oFar[2] - oNear[2]) / length };
        var m = new[] { (point[0] - mOther[0]) / me, (point[1] - mOther[1]) / me, (point[2] - mOther[2]) / me };
        // An absolute value is used, so lines running in opposite directions also count as in
        // line.
        if (Math.Abs(u[0] * m[0] + u[1] * m[1] + u[2] * m[2]) >= Math.Cos(InLineDegrees * Math.PI / 180))
        {
            return null; // in line, so it does not meet a face
        }
        // This is the projection of the point onto the other line from its near end, and it can be
        // negative before that end.
        var along = (point[0] - oNear[0]) * u[0] + (point[1] - oNear[1]) * u[1] + (point[2] - oNear[2]) * u[2];
        if (along > length)
        {
            return null; // past the far end
        }
        // When the other line runs steeply down from its near end, the top rise replaces the half
        // depth where it is known. The run-on is measured past that face, not past the centre
        // line.
        var radius = u[2] <= -VerticalCos ? (mTopRise ?? mHalf) : mHalf;
        return along - radius;
    }

    /// <summary>Whether the line ends at that face: its run-on is more than <see cref="Tolerance"/>.</summary>
    public static bool AtFace(double[]? point, double[]? mOther, double mHalf,
                              double? mTopRise, double[]? oNear, double[]? oFar)
        => RunOn(point, mOther, mHalf, mTopRise, oNear, oFar) is { } runOn && runOn > Tolerance;

    /// <summary>
    /// Whether this line's end is at a face of the other, measured from the other's end nearer
    /// the point, and the other does not in turn end at a face of this one.
    /// </summary>
    public static bool FramesIntoFace(double[]? mPoint, double[]? mOther, double mHalf,
                                      double? mTopRise, double[]? oStart, double[]? oEnd,
                                      double oHalf, double? oTopRise)
    {
        if (mPoint is not { Length: 3 } || oStart is not { Length: 3 } || oEnd is not { Length: 3 })
        {
            return false;
        }
        var (near, far) = Dist(oStart, mPoint) <= Dist(oEnd, mPoint) ? (oStart, oEnd) : (oEnd, oStart);
        // The reverse test stops a mutual meeting from reading as framing, since both members
        // ending at each other's faces gives false.
        return AtFace(mPoint, mOther, mHalf, mTopRise, near, far)
               && !AtFace(near, far, oHalf, oTopRise, mPoint, mOther);
    }

    /// <summary>
    /// The run-on of this line past that face, rounded to the millimetre, when it is more than
    /// <see cref="Tolerance"/> and at most <see cref="NotedRunOn"/>; otherwise null.
    /// </summary>
    public static double? NotedRunOnOf(double[]? mPoint, double[]? mOther, double mHalf,
                                       double? mTopRise, double[]? oStart, double[]? oEnd)
    {
        if (mPoint is not { Length: 3 } || oStart is not { Length: 3 } || oEnd is not { Length: 3 })
        {
            return null;
        }
        var (near, far) = Dist(oStart, mPoint) <= Dist(oEnd, mPoint) ? (oStart, oEnd) : (oEnd, oStart);
        var runOn = RunOn(mPoint, mOther, mHalf, mTopRise, near, far);
        // For example, a run-on of 120.4 gives 120. A run-on of 40 (at or below tolerance) or 600
        // (above 500) gives null.
        return runOn is > Tolerance and <= NotedRunOn ? Math.Round(runOn.Value) : null;
    }

    /// <summary>Whether two lines are in line with each other, within <see cref="InLineDegrees"/>.</summary>
    public static bool InLine(double[]? aStart, double[]? aEnd, double[]? bStart, double[]? bEnd)
    {
        var aLength = Dist(aStart, aEnd);
        var bLength = Dist(bStart, bEnd);
        if (aLength < 1 || bLength < 1)
        {
            return false;
        }
        // Dist has already thrown for a null point, so the null-forgiving operators here hold.
        var cos = ((aEnd![0] - aStart![0]) * (bEnd![0] - bStart![0])
                 + (aEnd[1] - aStart[1]) * (bEnd[1] - bStart[1])
                 + (aEnd[2] - aStart[2]) * (bEnd[2] - bStart[2])) / (aLength * bLength);
        return Math.Abs(cos) >= Math.Cos(InLineDegrees * Math.PI / 180);
    }

    /// <summary>Whether the other line, from its end nearer the point, runs steeply downwards.</summary>
    public static bool RunsOnUpwards(double[]? mPoint, double[]? oStart, double[]? oEnd)
    {
        var (near, far) = Dist(oStart, mPoint) <= Dist(oEnd, mPoint) ? (oStart, oEnd) : (oEnd, oStart);
        var length = Dist(near, far);
        // This tests that the near end is above the far end by at least 0.9 of the length; in
        // model coordinates the line runs steeply down.
        return length >= 1 && (near![2] - far![2]) / length >= VerticalCos;
    }

    /// <summary>Half the larger of a part's height and width, 150 when neither is known.</summary>
    public static double HalfOf(LearnPart p)
    {
        var span = Math.Max(p.Height ?? 0, p.Width ?? 0);
        // 150 is half of an assumed 300 mm section, used when neither height nor width is known.
        return span > 0 ? span / 2 : 150;
    }

    /// <summary>A part's top rise, as the structure graph gives it.</summary>
    public static double? TopRiseOf(LearnPart p) => StructureGraphBuilder.TopRise(p);

    /// <summary>The words for one line's run-on past a face.</summary>
    public static string Words(string primary, double runOn, bool upwards)
        => primary + " runs on " + runOn.ToString("0", CultureInfo.InvariantCulture) + " mm " + (upwards ? "above" : "past") + " it";

    /// <summary>
    /// Arrays must have at least three items and must not be null, otherwise this throws. Callers
    /// check lengths first, except InLine and RunsOnUpwards.
    /// </summary>
    private static double Dist(double[]? a, double[]? b)
        => Math.Sqrt((a![0] - b![0]) * (a[0] - b[0]) + (a[1] - b![1]) * (a[1] - b[1]) + (a[2] - b![2]) * (a[2] - b[2]));
}

using System.Collections.Generic;

namespace TeklaMcpServer.Services;

/// <summary>
/// A cuboid with an arbitrary centre and orientation. The "profile box" a parametric member
/// occupies, abstracted to its three half-extents, three local axes and centre. FromFrame
/// builds one from a member frame, so the box is oriented along the member (slope arrives
/// free): HalfAlong along 'along' (the length), HalfUp along 'up' (height), HalfSide along
/// 'side' (width).
/// Its contract is <see cref="PlateBoxOverlap.Depth"/>: the overlap depth of a plate
/// against this box.
/// </summary>
internal readonly record struct OrientedBox(
    Vec3 Centre, Vec3 Along, Vec3 Up, Vec3 Side,
    double HalfAlong, double HalfUp, double HalfSide)
{
    /// <summary>The box a member occupies along a line: from startFace out to length along,
    /// centred on that line, with height/width full-dimension cross-section.</summary>
    public static OrientedBox FromFrame(
        Vec3 startFace, Vec3 along, Vec3 up, Vec3 side,
        double length, double height, double width)
    {
        // Only along is normalized before offsetting the centre, so the centre lands length/2 from
        // startFace whatever along's magnitude. Example: length 4000 puts the centre 2000 along,
        // HalfAlong 2000.
        Vec3 a = along.Normalized();
        return new OrientedBox(
            startFace + a * (length / 2.0),
            a, up.Normalized(), side.Normalized(),
            length / 2.0, height / 2.0, width / 2.0);
    }

    /// <summary>The eight corners (any order) - used by the SAT overlap test.</summary>
    public IEnumerable<Vec3> Corners()
    {
        // Each axis takes sign -1 and +1, so the triple loop yields 2x2x2 = 8 corners, each centre
        // +/- every half-extent.
        int[] a = new[] { -1, 1 }; int[] o = new[] { -1, 1 }; int[] s = new[] { -1, 1 };
        foreach (int i in a) foreach (int k in o) foreach (int p in s)
            yield return Centre + Along * (i * HalfAlong) + Up * (k * HalfUp) + Side * (p * HalfSide);
    }
}

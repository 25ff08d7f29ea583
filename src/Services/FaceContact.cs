using System;

namespace TeklaMcpServer.Services;

/// <summary>
/// Flush contact between two solids, as their face outlines give it: the axis label of the contact
/// normal, the gap between the faces and the area they share.
/// </summary>
internal static class FaceContact
{
    /// <summary>A contact found: the side of the first solid it is on, the gap and the shared area.</summary>
    internal readonly record struct Result(string Side, double Gap, double Area);

    /// <summary>The principal axis a direction runs closest to, with its sign: "+X", "-Y", "+Z", ...</summary>
    public static string SideName(Vec3 direction)
    {
        double ax = Math.Abs(direction.X), ay = Math.Abs(direction.Y), az = Math.Abs(direction.Z);
        if (ax >= ay && ax >= az) return (direction.X < 0 ? "-" : "+") + "X";
        if (ay >= az) return (direction.Y < 0 ? "-" : "+") + "Y";
        return (direction.Z < 0 ? "-" : "+") + "Z";
    }
}

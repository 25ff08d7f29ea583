using System.Collections.Generic;
using Tekla.Structures.Model;
using TSM = Tekla.Structures.Model;
namespace TeklaMcpServer.Services;
/// <summary>True <i>flush</i> contact between two parts: coincident (or
/// nearly-coincident) planar faces. Holds the outward normal of the first
/// part's contact face, the gap between the faces, the contact area and a
/// point on the first part's face.</summary>
internal readonly record struct FaceTouch(
    Vec3 OutwardNormalOfFirst,
    double Gap,
    double Area,
    Vec3 PointOnFirst)
{
    /// <summary>Principal axis label ("+X", "-Y", "+Z", …) of the contact normal.</summary>
    public string Side => FaceContact.SideName(OutwardNormalOfFirst);
}
/// <summary>
/// Outcome of a solid measurement. The distance is the closest approach between any
/// B-Rep solid pair in the assemblies. <see cref="Side"/> is the axis label of that
/// approach, and <see cref="Sides"/> is the per-axis set ("+Z", …) with its lateral values.
/// </summary>
internal sealed record SolidMeasurement(
    double Distance,
    string Side,
    IReadOnlyList<(string Axis, double Lateral)> Sides);

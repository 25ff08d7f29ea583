using TeklaMcpServer.Models;
using T3D = Tekla.Structures.Geometry3d;
using TM = Tekla.Structures.Model;
namespace TeklaMcpServer.Services;
/// <summary>A PolyBeam contour point and the corner chamfer meeting it, as read from or written for Tekla.</summary>
internal sealed record PolyBeamPoint(Vec3 Point, string? Chamfer = null, double ChamferX = 0, double ChamferY = 0)
{
    /// <summary>
    /// An arc point marks a point the contour passes through on an arc rather than a corner.
    /// </summary>
    public bool ArcPoint => Chamfer == "CHAMFER_ARC_POINT";

    /// <summary>True for a corner that is rounded or cut with a non-zero size rather than plain.</summary>
    public bool CornerChamfer => Chamfer is "CHAMFER_ARC" or "CHAMFER_ROUNDING"
                                          or "CHAMFER_LINE_AND_ARC" or "CHAMFER_LINE"
                                          or "CHAMFER_SQUARE"
                                          or "CHAMFER_SQUARE_PARALLEL"
                     && (ChamferX > 0 || ChamferY > 0);
}
/// <summary>
/// Origin and two axis directions describing a local frame.
/// </summary>
internal readonly record struct PolyBeamAxes(Vec3 Origin, Vec3 AxisX, Vec3 AxisY);

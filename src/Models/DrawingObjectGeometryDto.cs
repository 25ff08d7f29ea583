namespace TeklaMcpServer.Models;

/// <summary>Geometry of a Tekla drawing element and the view it belongs
/// to.</summary>
public sealed record DrawingObjectGeometryDto(
    string CoordinateSpace,
    int? ViewId,
    RectangleBoundingBoxDto AxisAligned,
    RectangleBoundingBoxDto ObjectAligned,
    string ViewType,
    double? ViewScale,
    DrawingSpacePointDto ViewOrigin,
    DrawingBoxDto SheetAxisAligned);

using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// One part's polyline on the view plane in DETAIL-LOCAL coordinates
/// (inches, X increasing to the right on the drawing) - or GLOBAL
/// coordinates when the view has no resolved ObdedorInverseTransform. Points
/// whose projected depth is near zero lie on the detail plane; off-plane
/// depth is dropped by design. PointCount/Length expose the raw geometry;
/// Points may be clamped to the caller's limit.
/// </summary>
public sealed record PartLineDto(
    int PointCount,
    double Length,
    IReadOnlyList<PointDto> Points,
    bool Truncated);

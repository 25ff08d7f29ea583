namespace TeklaMcpServer.Models;

/// <summary>
/// Plate-joint local frame.
/// </summary>
public sealed record PlateJointFrameDto(
    PointDto Origin,
    VectorDto Out,
    VectorDto Up,
    VectorDto Across
);

namespace TeklaMcpServer.Models;

/// <summary>
/// Resolved rotation surfaced back to the client with a batch move result.
/// </summary>
public sealed record ResolvedRotationDto(
    PointDto About,
    VectorDto Axis,
    double AngleDegrees,
    string Convention);

namespace TeklaMcpServer.Models;

/// <summary>Tekla coordinate system: origin + the three (unit) axes.</summary>
public sealed record CoordinateSystemDto(PointDto Origin, VectorDto AxisX, VectorDto AxisY, VectorDto AxisZ);

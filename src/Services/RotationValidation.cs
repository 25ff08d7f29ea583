/*
 * Rotation data in stages: optional JSON input, a validated form, resolved vectors, and a frame of
 * an origin plus two axes.
 */
using System.Collections.Generic;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services;

public sealed record RotationInputDto(TeklaMcpServer.Models.LocationDto? About = null, TeklaMcpServer.Models.VectorDto? Axis = null, double? AngleDegrees = null)
{
    /// <summary>
    /// Properties not matching any declared field are collected here.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
}

internal sealed record ValidatedRotation(TeklaMcpServer.Models.LocationDto About, Vec3 Axis, double AngleDegrees);

internal sealed record ResolvedRotation(Vec3 About, Vec3 Axis, double AngleDegrees);

internal readonly record struct RotationFrame(Vec3 Origin, Vec3 AxisX, Vec3 AxisY);

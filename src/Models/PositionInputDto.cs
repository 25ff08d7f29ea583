/*
 * Carries optional position settings as string choices with numeric offsets; every parameter
 * defaults to null, and JSON keys matching no parameter land in UnknownKeys.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record PositionInputDto(
    string? Plane = null,
    double? PlaneOffset = null,
    string? Rotation = null,
    double? RotationOffset = null,
    string? Depth = null,
    double? DepthOffset = null)
{
    /// <summary>
    /// Catch-all for unrecognized keys.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

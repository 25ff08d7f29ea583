/*
 * Records for a plate cleat: one request where every parameter is optional and JSON keys matching
 * no parameter land in UnknownKeys rather than being rejected, and two results, one for the cleat
 * plate and one for its bolt group.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Request parameters for a plate cleat.
/// </summary>
public sealed record PlateCleatDto(
    string? Profile = null,
    string? Sides = null,
    int? Bolts = null,
    double? Pitch = null,
    double? EndDistance = null,
    double? Gauge = null,
    double? BoltSize = null,
    string? Standard = null,
    double? WeldSize = null,
    string? Material = null
)
{
    /// <summary>
    /// Unknown keys sink here.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Of all fields, only Length and RotationOffset are non-nullable, so each of them always carries a
/// number.
/// </summary>
public sealed record PlateCleatResultDto(
    string? Side,
    string? Profile,
    string? Material,
    double Length,
    double RotationOffset,
    IReadOnlyList<PointDto> Points,
    IReadOnlyList<PointDto> Corners,
    string? Description,
    string? Guid,
    string? WeldGuid,
    string? NotchGuid
);

/// <summary>
/// Size is a plain double here, while the request's BoltSize may be null.
/// </summary>
public sealed record PlateCleatBoltsResultDto(
    string? Standard,
    double Size,
    IReadOnlyList<PointDto> BoltPositions,
    string? Description,
    string? Guid
);

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Per-item creator JSON element for the <c>create_bolt_groups</c> batch tool.
/// </summary>
public sealed record BoltGroupItemDto(
    string? PartToBeBolted = null,
    string? PartToBoltTo = null,
    LocationDto? FirstPoint = null,
    LocationDto? SecondPoint = null,
    double? BoltSize = null,
    string? SpacingX = null,
    string? SpacingY = null,
    string? BoltStandard = null,
    IReadOnlyList<string>? OtherParts = null,
    VectorDto? BoltDirection = null,
    string? RowsFrom = null,
    string? BoltType = null,
    double? Tolerance = null,
    double? CutLength = null,
    double? ExtraLength = null,
    bool? Bolt = null,
    bool? Nut1 = null,
    bool? Nut2 = null,
    bool? Washer1 = null,
    bool? Washer2 = null,
    bool? Washer3 = null,
    string? PositionPlane = null,
    double? PlaneOffset = null,
    string? PositionRotation = null,
    double? RotationOffset = null,
    string? PositionDepth = null,
    double? DepthOffset = null,
    BoltHolesDto? Holes = null) : IBatchItem
{
    /// <summary>Unknown keys land in this dictionary rather than being silently ignored.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

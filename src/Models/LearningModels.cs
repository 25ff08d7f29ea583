/*
 * Records describing JSON input for level ranges, points and weld items; every property is
 * optional and nullable, so absent JSON keys deserialize to null, and each record's extension-data
 * dictionary captures JSON properties that match no declared member instead of dropping them.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// From and To stay raw JsonElement values, so any JSON kind is accepted here without conversion.
/// </summary>
public sealed record LearnLevelRangeDto(JsonElement? From = null, JsonElement? To = null)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

public sealed record LearnPointDto(double? X = null, double? Y = null, double? Z = null)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

public sealed record WeldItemDto(
    string? MainPart = null,
    string? SecondaryPart = null,
    double? SizeAbove = null,
    string? TypeAbove = null,
    double? SizeBelow = null,
    string? TypeBelow = null,
    bool? ShopWeld = null,
    bool? AroundWeld = null,
    string? Position = null,
    IReadOnlyList<LocationDto>? Along = null,
    LocationDto? NearPoint = null,
    double? MaxDistance = null) : IBatchItem
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

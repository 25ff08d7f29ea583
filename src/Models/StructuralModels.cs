using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Bolt array description for plate-to-member / plate-to-plate connections.
/// </summary>
public sealed record PlateConnectionBoltsDto(
    string? Name = null,
    IReadOnlyList<string>? Through = null,
    IReadOnlyList<double>? Rows = null,
    double? Gauge = null,
    IReadOnlyList<double>? Columns = null,
    double? Size = null,
    string? Standard = null,
    string? Type = null,
    BoltOptionsDto? BoltOptions = null)
{
    /// <summary>
    /// Captures JSON properties that match no member of the plate-connection
    /// bolt element (e.g. <c>{ "hint": "..." }</c>).
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Weld between the named elements; every member is optional, so an absent JSON property stays null
/// rather than taking a default size or type. Properties that match no member land in UnknownKeys
/// so validation can report them.
/// </summary>
public sealed record PlateConnectionWeldDto(
    IReadOnlyList<string>? Between = null,
    double? Size = null,
    string? Type = null,
    bool? Shop = null,
    bool? BothSides = null)
{
    /// <summary>
    /// Captures JSON properties that match no member of the plate-connection
    /// weld element (e.g. <c>{ "hint": "..." }</c>).
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Fitting cut against the element named by To. Gap and Distance stay null when omitted, which
/// keeps a missing value distinguishable from an explicit zero.
/// </summary>
public sealed record PlateConnectionFittingDto(
    string? To = null,
    double? Gap = null,
    double? Distance = null)
{
    /// <summary>
    /// Captures JSON properties that match no member of the plate-connection
    /// fitting element (e.g. <c>{ "hint": "..." }</c>).
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/*
 * Holds knife plate settings for a gusset, bound from JSON. The bolt layout fields default to
 * fixed values, such as two bolts at a 60 pitch with a 35 end distance. The nullable fields stay
 * null when absent, so an omitted value can be told apart from one that was supplied.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record GussetKnifePlateDto(
    double? Thickness = null,
    double? Insertion = null,
    double? BoltSize = null,
    string? BoltStandard = null,
    int BoltCount = 2,
    double Pitch = 60,
    double? FirstBolt = null,
    double EndDistance = 35,
    double GussetEndDistance = 30,
    double BraceGap = 20,
    string? Type = null,
    BoltOptionsDto? BoltOptions = null,
    int? Rows = null,
    double? Gauge = null,
    double? Width = null,
    bool? ClipCorner = null,
    double? SecondBase = null)
{
    /// <summary>
    /// JSON keys that match no constructor parameter are kept here rather than silently discarded.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

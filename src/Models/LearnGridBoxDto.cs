using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Grid extent with optional level range and bounding points.
/// </summary>
public sealed record LearnGridBoxDto(string? From = null, string? To = null, LearnLevelRangeDto? Levels = null, LearnPointDto? Min = null, LearnPointDto? Max = null)
{
    /// <summary>
    /// Keys matching no property land here on deserialization and are written back out when
    /// serializing, so they survive.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/*
 * Records for combine-flow input: a pair of optional names read from JSON, and a beam snapshot
 * with profile, material, endpoints and length.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record CombinePairDto(string? First = null, string? Second = null)
{
    /// <summary>
    /// Collects any JSON properties other than First and Second instead of silently dropping them.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

public sealed record CombineBeamDto(
    string Guid,
    int Id,
    string? Name,
    string? Profile,
    string? Material,
    string? Class,
    PointDto? Start,
    PointDto? End,
    double Length)
{
}

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>One element of locations.storeys.create_levels.storeys. Keys other
/// than name and elevation are collected into UnknownKeys.</summary>
public sealed record LocationStoreyInputDto(
    string? Name,
    double Elevation)
{
    /// <summary>
    /// System.Text.Json puts every property without a matching member here; stays null when none
    /// appear.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/*
 * Holds optional cap and side overrides for the hanger-fin builders, with null meaning not given,
 * plus any unrecognized JSON keys.
 */
#pragma warning disable CS1591
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Optional overrides for the hanger-fin builders.
/// </summary>
public sealed record HangerOptionsDto(
    double? CapSize = null,
    double? CapThickness = null,
    double? CapToBolt = null,
    bool? BothSides = null)
{
    /// <summary>
    /// System.Text.Json puts JSON properties that match no record parameter here rather than
    /// dropping them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

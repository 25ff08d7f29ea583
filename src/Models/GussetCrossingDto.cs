/*
 * Holds crossing settings for a gusset: Gap and EdgeInset default to 10, and LapLength stays null
 * unless it is given.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record GussetCrossingDto(
    double Gap = 10,
    double? LapLength = null,
    double EdgeInset = 10)
{
    /// <summary>
    /// JSON keys that match no parameter are collected here instead of being dropped.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

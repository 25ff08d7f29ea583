namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services.Sketch;

/// <summary>Visibility overrides for a sketch capture; null fields inherit the defaults.
/// Keys that do not match a property are collected in UnknownKeys.</summary>
public sealed record SketchShowDto(
    string? Labels = null,
    bool? Grids = null,
    bool? Levels = null,
    bool? Bolts = null,
    bool? Welds = null,
    bool? HiddenLines = null)
{
    /// <summary>
    /// System.Text.Json puts every JSON key that matches no constructor parameter here, so
    /// misspelled options can be reported instead of silently ignored. Stays null when all keys
    /// match.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>Sheet capture region given by two corner points; keys that do not match a
/// property are collected in UnknownKeys.</summary>
public sealed record SheetRegionDto(
    double? X1 = null,
    double? Y1 = null,
    double? X2 = null,
    double? Y2 = null)
{
    /// <summary>
    /// Same collection rule as the show options: unmatched keys land here, and null means every key
    /// matched a corner coordinate.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>Sketch capture result payload.</summary>
public sealed record SketchResultDto(
    bool Success,
    string Message,
    string View,
    string Scope,
    int Parts,
    int BoltGroups,
    int Welds,
    long ReadMs,
    SketchLegend Legend,
    IReadOnlyList<string> Warnings);

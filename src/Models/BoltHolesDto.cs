using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// BoltHoles — hole and slot settings for a BoltGroup.
/// Keys that match no field are collected in UnknownKeys.
/// </summary>
public sealed record BoltHolesDto(
    bool? BoltsIncluded = null,
    string? Type = null,
    double? SlotX = null,
    double? SlotY = null,
    string? RotateSlots = null,
    double? Oversize = null)
{
    /// <summary>
    /// System.Text.Json fills this with every key matching no parameter above and writes them back
    /// on serialisation, so unrecognised settings are kept.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

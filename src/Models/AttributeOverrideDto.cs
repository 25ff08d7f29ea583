using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// A custom-component attribute override: name, value and optional
/// attribute type.
/// </summary>
public sealed record AttributeOverrideDto(string Name, string Value, string? Type = null)
{
    /// <summary>
    /// Collects unrecognised JSON keys instead of failing deserialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

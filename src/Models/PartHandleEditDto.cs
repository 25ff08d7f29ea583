using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Handle selector for one edit entry — by <see cref="Index"/> or by <see cref="Near"/>.
/// </summary>
public sealed record PartHandleRefDto(
    int? Index = null,
    LocationDto? Near = null)
{
    /// <summary>
    /// Unknown wire keys captured by System.Text.Json's [JsonExtensionData].
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Optional trim reference.
/// </summary>
public sealed record ClearFromDto(
    string? Part = null,
    double? Gap = null,
    double? SearchDistance = null)
{
    /// <summary>
    /// Keys that match no parameter land here rather than being discarded, so a misspelled trim key
    /// such as a wrong gap name can be reported instead of silently ignored.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Full handle edit wire shape.
/// </summary>
public sealed record PartHandleEditDto(
    PartHandleRefDto? Point = null,
    PartHandleRefDto? Edge = null,
    ClearFromDto? ClearFrom = null,
    string? End = null,
    LocationDto? MoveTo = null,
    VectorDto? MoveBy = null,
    double? Offset = null,
    double? Extend = null)
{
    /// <summary>
    /// Same capture for the whole edit entry; it stays null when every wire key maps to a known
    /// parameter.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

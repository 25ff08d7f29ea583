/*
 * Holds per-row inputs and results for changing drawing name and title fields, with each field's
 * before, requested and read-back values.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record DrawingPropertyChangeDto(
    string? Handle = null,
    string? Name = null,
    string? Title1 = null,
    string? Title2 = null,
    string? Title3 = null)
{
    /// <summary>
    /// During deserialization, JSON keys that match no declared property land here instead of being
    /// dropped.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

public sealed record DrawingPropertyFieldDto(
    string Field,
    string Before,
    string Requested,
    string? ReadBack = null,
    bool? Confirmed = null);

public sealed record DrawingPropertyRowResultDto(
    string DrawingHandle,
    bool Success,
    string Mark,
    IReadOnlyList<DrawingPropertyFieldDto> Fields,
    string Message,
    bool Skipped = false,
    bool? Committed = null);

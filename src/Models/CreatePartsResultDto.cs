using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// One part the <c>create_parts</c> tool instantiated, or tried to.
/// </summary>
public sealed record CreatedPartDto(
    int Index,
    string Type,
    bool Success,
    string? Message,
    string Guid,
    int? Id,
    string? Profile,
    string Material,
    IReadOnlyList<PointDto> Points,
    int? PointCount = null,
    string? Class = null,
    string? Name = null,
    string? Finish = null,
    PartPositionDto? Position = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Chamfers = null);

/// <summary>
/// Everything <c>create_parts</c> did in one call.
/// </summary>
public sealed record CreatePartsResultDto(
    EditSummaryDto Summary,
    IReadOnlyList<CreatedPartDto> Parts,
    IReadOnlyList<CatalogCheckDto> Catalog,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// Always serialised first so a caller reads pass/fail before any
    /// per-part detail.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string? Message { get; init; }
}

/// <summary>
/// Result of <c>get_part_cuts</c>.
/// </summary>
public sealed record PartCutsResultDto(
    bool Success,
    string? Message,
    IReadOnlyList<PartCutsDto> Parts,
    int CutCount);

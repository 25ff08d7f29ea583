/*
 * Records that shape the JSON reply for a part-handle edit: PartHandleResultDto wraps a summary, a
 * message and one PartHandlePartDto per part, and each part row carries its own list of edit
 * results. The optional before, planned and after values are left out of the JSON when null, so a
 * row only shows the data that was filled in.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Models;

/// <summary>
/// The property: target puts each JsonIgnore on the generated property, so any optional value left
/// at its null default is omitted from the output.
/// </summary>
public sealed record PartHandlePartDto(
    string Guid,
    int Id,
    string PartType,
    string Outcome,
    string Message,
    IReadOnlyList<PartHandleEditResultDto> Edits,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PointDto>? PointsBefore = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PointDto>? PointsPlanned = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PointDto>? PointsReadBack = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Checks = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GuidAfter = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, int>? AttachedBefore = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, int>? AttachedAfter = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AttachedCheck = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? OutlineAreaBefore = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? OutlineAreaAfter = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? PlannedAreaChange = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AreaCheck = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OutlineCheck = null)
{
    // Init-only and outside the constructor, so it is set with an object initializer or a with
    // expression.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Notes { get; init; }
}

/// <summary>
/// JsonPropertyOrder(-1) writes Message ahead of Summary and Parts, whose order stays at the
/// default of 0.
/// </summary>
public sealed record PartHandleResultDto(
    EditSummaryDto Summary,
    IReadOnlyList<PartHandlePartDto> Parts,
    [property: JsonPropertyOrder(-1)] string Message)
{
    /// <summary>
    /// Only null is dropped, so a count of 0 is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RowsNotListed { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WriteVerificationDto? Verification { get; init; }
}

public sealed record PartErrorRowDto(string Guid, string Error);

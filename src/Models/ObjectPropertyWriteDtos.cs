/*
 * Records that shape the JSON result of a property write: one row per object, wrapped with a
 * summary, mode, message and warnings. Null optional lists and a null trial flag are left out of
 * the output.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace TeklaMcpServer.Models;

public sealed record ObjectPropertyWriteRowDto(
    string Guid,
    int? Id,
    string Type,
    bool Success,
    string Message,
    bool Modified,
    bool? GuidKept,
    IReadOnlyList<PropertyWriteFieldDto> Fields,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<PropertyDriftDto>? DriftBeforeWrite = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<MemberChangeDto>? AlsoChanged = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<MemberChangeDto>? SideEffects = null);

/// <summary>
/// TrialRestoredAll is nullable, so it is omitted from the JSON unless a value is set.
/// </summary>
public sealed record ObjectPropertyWriteResultDto(
    EditSummaryDto Summary,
    string Mode,
    IReadOnlyList<ObjectPropertyWriteRowDto> Objects,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? TrialRestoredAll,
    string Message,
    List<string> Warnings);

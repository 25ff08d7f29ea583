/*
 * Immutable records describe the result of a boolean cut. The top-level result holds an edit
 * summary, cutter details and one entry per target, and each entry can carry a before/after
 * section check.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// System.Text.Json leaves SectionCheck and VerifiedBy out of the JSON when they are null.
/// </summary>
public sealed record BooleanCutTargetResultDto(
    string Guid,
    bool Success,
    string Outcome,
    string Message,
    string Type,
    string? ExpandedFromAssemblyGuid,
    double? VolumeBefore,
    double? VolumeAfter,
    string? BooleanPartGuid,
    bool RolledBack,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CutSectionCheckDto? SectionCheck = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? VerifiedBy = null);

/// <summary>
/// Before and after values for the named plane are nullable.
/// </summary>
public sealed record CutSectionCheckDto(
    string Plane,
    double? AreaBefore,
    double? AreaAfter,
    int? HolesBefore,
    int? HolesAfter,
    int? RegionsBefore,
    int? RegionsAfter,
    string Message);

public sealed record BooleanCutResultDto(
    EditSummaryDto Summary,
    string? CutterGuid,
    string? CutterType,
    string Verification,
    int Skipped,
    string? Warning,
    bool DeleteCutterRequested,
    bool CutterDeleted,
    string? CutterMessage,
    IReadOnlyList<BooleanCutTargetResultDto> Results);

using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// One drawing row as returned by the find_drawings tool.
/// <see cref="Mark"/> is the user-facing drawing number.
/// </summary>
public sealed record DrawingRowDto(
    string DrawingHandle,
    string DrawingGuid,
    string Mark,
    string Name,
    string DrawingType,
    string UpToDateStatus,
    bool IsIssued,
    bool IsFrozen,
    bool IsLocked,
    bool IsReadyForIssue,
    string Title1,
    string Title2,
    string Title3);

/// <summary>
/// Result of the find_drawings tool. When the match set is larger than
/// the rows returned, <see cref="Truncated"/> is set.
/// </summary>
public sealed record FindDrawingsResultDto(
    IReadOnlyList<DrawingRowDto> Drawings,
    int TotalMatched,
    bool Truncated,
    string? TruncatedReason,
    int Offset = 0,
    int? NextOffset = null);

/// <summary>
/// Result of any per-drawing action tool. The caller passes
/// DrawingHandle + Mark so a UI-facing manifest can label the row.
/// </summary>
public sealed record DrawingActionResultDto(
    string DrawingHandle,
    bool Success,
    string Mark,
    string? Message,
    bool Skipped = false);

/// <summary>
/// Result of any bulk drawing action tool. <see cref="Results"/> mirrors the
/// full per-item outcome so the agent can act on a partial-failure run.
/// <c>DryRun</c> echoes the dry_run flag the caller passed.
/// </summary>
public sealed record BulkDrawingActionResultDto(
    IReadOnlyList<DrawingActionResultDto> Results,
    int SucceededCount,
    int FailedCount,
    int SkippedCount,
    bool DryRun = false,
    string? Message = null);

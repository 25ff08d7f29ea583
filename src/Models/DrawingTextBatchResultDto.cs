/*
 * Carries the result of a batch run against one drawing: one row per input item, plus counts and
 * commit and save flags for the whole batch.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Index ties a row back to its input item. Created defaults to null, so it stays unset unless
    /// a caller supplies it.
    /// </summary>
    public sealed record DrawingTextBatchRowDto(
        int Index,
        bool Success,
        int? Id,
        int? ViewId,
        string? Shape,
        IReadOnlyList<DrawingSpacePointDto>? OnSheet,
        IReadOnlyList<string>? Warnings,
        string? Error,
        bool? Created = null);

    /// <summary>
    /// Items, Succeeded and Failed are plain counts; the record does not check them against Rows.
    /// </summary>
    public sealed record DrawingTextBatchResultDto(
        string DrawingHandle,
        string? Mark,
        string Action,
        bool DryRun,
        bool Success,
        int Items,
        int Succeeded,
        int Failed,
        bool Committed,
        bool Saved,
        IReadOnlyList<DrawingTextBatchRowDto> Rows,
        string? Message);
}

/*
 * Immutable result records for a batch dimension operation on a drawing: a summary record whose
 * Rows list holds one row record per item, each with its own warnings and error.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Summary of one batch, with Items, Succeeded and Failed counts beside the DryRun, Committed
    /// and Saved flags, and per-item detail in Rows.
    /// </summary>
    public sealed record DimensionBatchResultDto(
        string DrawingHandle,
        string Mark,
        bool DryRun,
        bool Success,
        int Items,
        int Succeeded,
        int Failed,
        bool Committed,
        bool Saved,
        IReadOnlyList<DimensionBatchRowDto> Rows,
        IReadOnlyList<string> Warnings,
        string Message);

    // Per-row outcome of a batch dimension operation.
    public sealed record DimensionBatchRowDto(
        int Index,
        bool Success,
        string Kind,
        int? ViewId,
        IReadOnlyList<int> Ids,
        IReadOnlyList<DimensionPointResultDto> Points,
        double? ComputedValue,
        bool? DistanceHonoured,
        IReadOnlyList<string> Warnings,
        string Error,
        bool? Created = null);
}

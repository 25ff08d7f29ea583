/*
 * Immutable records report a mark-content change: per-mark entries gathered into one result with
 * dry-run, saved and committed flags.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Per-mark entry; Id and ViewId may be null, and ViewId is left null unless given.
    /// </summary>
    public sealed record MarkContentChangeDto(
        int? Id,
        bool Success,
        string Fields,
        string Message,
        int? ViewId = null);

    /// <summary>
    /// Result of set_mark_content: per-mark attribute change and optional
    /// persist.
    /// </summary>
    public sealed record SetMarkContentResultDto(
        string DrawingHandle,
        string Mark,
        bool DryRun,
        bool Saved,
        IReadOnlyList<MarkContentChangeDto> Results,
        string Message,
        bool Committed = false);
}

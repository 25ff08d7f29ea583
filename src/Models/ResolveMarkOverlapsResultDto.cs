/*
 * Result record for resolving mark overlaps: it reports the pairs checked, the overlaps found and
 * the per-mark moves, with flags for dry run, save, whole-drawing scan, truncation and commit.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record ResolveMarkOverlapsResultDto(
        string DrawingHandle,
        string Mark,
        bool DryRun,
        bool Saved,
        int PairsChecked,
        int OverlapsFound,
        IReadOnlyList<MarkOverlapMoveDto> Results,
        string Message,
        bool ScanWholeDrawing = false,
        int MarksConsidered = 0,
        bool Truncated = false,
        bool Committed = false);
}

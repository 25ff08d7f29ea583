using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One result row: the nullable members may be left unset, and each point and box appears
    /// twice, as a view-space value and a sheet-space value.
    /// </summary>
    public sealed record LevelMarkRowDto(
        string Part,
        int? ModelId,
        int? ViewId,
        bool Success,
        string Error,
        double? LevelMm,
        DrawingSpacePointDto BaseView,
        DrawingSpacePointDto BaseSheet,
        DrawingSpacePointDto InsertionView,
        DrawingSpacePointDto InsertionSheet,
        int? LevelMarkId,
        bool? Tagged,
        string TagError,
        DrawingBoxDto BoxView,
        DrawingBoxDto BoxSheet,
        string ReadBackError);

    /// <summary>
    /// Summary record that groups the result rows with their counts and flags. Results and Warnings
    /// are typed as read-only lists, so no entries can be added through them.
    /// </summary>
    public sealed record AddLevelMarksResultDto(
        string DrawingHandle,
        string Mark,
        bool DryRun,
        string At,
        int Requested,
        int Succeeded,
        int Failed,
        bool Truncated,
        IReadOnlyList<LevelMarkRowDto> Results,
        bool Committed,
        bool Saved,
        IReadOnlyList<string> Warnings,
        string Message);
}

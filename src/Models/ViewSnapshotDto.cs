/*
 * Immutable records describe a view snapshot result; the info record nests one temporary-view
 * record and carries pixel sizes, PNG byte count, timings and warnings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Camera is left out of serialized JSON when it is null, and GridsHidden defaults to false
    /// when not passed.
    /// </summary>
    public sealed record SnapshotTemporaryViewDto(
        string Name,
        string Direction,
        bool Created,
        bool Deleted,
        bool Shown,
        string Note,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Camera = null,
        bool GridsHidden = false);

    /// <summary>
    /// Callers may omit the last three arguments, which then default to one shot, Settled true and
    /// null ViewSettings.
    /// </summary>
    public sealed record ViewSnapshotInfoDto(
        bool Success,
        string Message,
        string ViewName,
        int? ViewId,
        string Source,
        int WidthPx,
        int HeightPx,
        int TeklaWidthPx,
        int TeklaHeightPx,
        int PngBytes,
        long SnapshotMs,
        long TotalMs,
        bool WhiteBackground,
        SnapshotTemporaryViewDto TemporaryView,
        string ActiveViewRestored,
        List<string> Warnings,
        int Shots = 1,
        bool Settled = true,
        string? ViewSettings = null);
}

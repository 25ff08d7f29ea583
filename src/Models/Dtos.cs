using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    // ---------- Tool output DTOs ----------

    /// <param name="Warnings">
    /// Non-fatal issues the caller should see even on a successful build. Omitted from the
    /// wire payload when null.
    /// </param>
    public sealed record CreateGridResultDto(
        EditSummaryDto Summary,
        bool Success,
        string Message,
        string Guid,
        IReadOnlyList<GridLineDto> PlannedLines,
        IReadOnlyList<GridLineDto> Lines,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        GridFrameDto? Frame = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? Warnings = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? ReplacedDefaultGrids = null);

    /// <summary>
    /// Pairs each resolved location with a Message. The record holds no success flag, so a caller
    /// cannot tell a partial or empty resolution from a full one without reading Resolved. Unlike
    /// the grid result, both fields are always written to the JSON, even when they are null or the
    /// list is empty.
    /// </summary>
    public sealed record ResolveLocationsResultDto(
        IReadOnlyList<ResolvedLocationDto> Resolved,
        string Message);

    /// <summary>
    /// One part placed on a grid frame. <see cref="Role"/>, <see cref="At"/> and
    /// <see cref="RoleSource"/> are optional.
    /// </summary>
    public sealed record GridPartDto(
        string Guid,
        int Id,
        string ObjectType,
        string Kind,
        string Name,
        string Profile,
        string Material,
        double Distance,
        double BottomZ,
        double TopZ,
        string? Role = null,
        string? At = null,
        string? RoleSource = null);
}

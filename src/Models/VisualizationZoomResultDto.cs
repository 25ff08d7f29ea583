using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of a visualization/zoom_to_model call. Mirrors
    /// <see cref="VisualizationShowOnlyResultDto"/>'s counts, plus a Zoomed
    /// flag telling whether the view could be focused on the matches.
    /// </summary>
    public sealed record VisualizationZoomResultDto(
        int Requested,
        int Resolved,
        int WithGeometry,
        int Skipped,
        int SkippedNonPartMembers,
        IReadOnlyList<string> NotFound,
        bool Zoomed,
        string? View = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ViewMoved = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ActiveView = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note = null);
}

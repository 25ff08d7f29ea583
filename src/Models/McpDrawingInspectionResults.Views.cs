/*
 * Immutable records that carry drawing query results and view shortening settings through JSON
 * serialization. View listings pair a sheet's paper size with per-view entries, and converted
 * points hold each input beside its sheet and in-view forms. The shortening settings default every
 * option to null, so an omitted key stays distinct from a given value. Extra JSON properties land
 * in UnknownKeys instead of being dropped.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    // =====================================================================
    // Additional get_drawing_view_points results
    // =====================================================================

    public sealed record SheetSizeDto(double WidthPaperMm, double HeightPaperMm);

    /// <summary>
    /// SheetId is nullable, so a result can carry no sheet; TotalViews is held apart from the Views
    /// list rather than derived from it.
    /// </summary>
    public sealed record DrawingViewsResultDto(
        string DrawingHandle,
        string Mark,
        int? SheetId,
        SheetSizeDto SheetSize,
        int TotalViews,
        bool Truncated,
        IReadOnlyList<DrawingViewDto> Views,
        string Message);

    // =====================================================================
    // convert_drawing_points results
    // =====================================================================

    public sealed record ConvertedDrawingPointDto(
        DrawingSpacePointDto Input,
        DrawingSpacePointDto Sheet,
        DrawingSpacePointDto InView,
        bool? InsideViewFrame);

    /// <summary>
    /// Each entry in Points keeps its own Input, so results can be matched back to the request;
    /// InsideViewFrame is nullable, leaving the frame check unknown.
    /// </summary>
    public sealed record ConvertDrawingPointsResultDto(
        string DrawingHandle,
        string Mark,
        IReadOnlyList<ConvertedDrawingPointDto> Points,
        string Message);

    // =====================================================================
    // shorten_drawing_view settings
    // =====================================================================

    public sealed record ViewShorteningDto(
        [property: Description("yes (both directions), x, y or no.")]
        string CutParts = null,
        [property: Description("Minimum cut part length, model mm.")]
        double? MinimumLength = null,
        [property: Description("Space between cut parts, paper mm.")]
        double? Offset = null,
        [property: Description("Cut skew parts too.")]
        bool? CutSkewParts = null)
    {
        // Captures unrecognized keys so callers can get feedback about them.
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }
}

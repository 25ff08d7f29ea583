using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    // Record-aware DTO backfill. Mechanical conversion of class DTOs to C# 9
    // records. Serialised shapes are unchanged: named positional parameters for
    // [JsonConstructor] round-trip + records serialise public get-only properties.
    // Fail-closed reporting (SavedAndClosed, ...) is NULLABLE on these result
    // records so a result that does not genuinely know a value reports null (unknown)
    // instead of false (a confident negative).
    // Trailing OPTIONAL params — existing construction sites stay source-compatible.
    public sealed record GaViewRowDto(
        string Kind,                                       // "Plan" | "Side"
        string Name,
        bool Success,
        string Error,
        int? ViewId,
        double? Scale,
        DrawingBoxDto SheetFrame,
        DrawingViewAxesDto DisplayAxes,
        bool? Tagged,                                      // attribute-tagging result (null when not attempted)
        string TagError);

    /// <summary>
    /// Outcome of one drawing-creation run, with one row per placed view in Views. The flags
    /// PlaceViews, Committed, SavedAndClosed, Tagged and NumberingUpToDate are nullable, so null
    /// means the step's result is unknown or the step was not run, and only false is a confirmed
    /// failure. Objects counts numbered objects read back from the new drawing, while
    /// ModelObjectsShown counts distinct model parts, so the two can differ. The trailing
    /// parameters default to null, which lets construction sites that leave them out still compile.
    /// </summary>
    public sealed record CreateGaDrawingResultDto(
        bool Success,
        bool DryRun,
        string DrawingHandle,
        string Mark,
        string Name,
        int Objects,                                       // numbered ga objects seen on the new drawing (audit)
        int ModelObjectsShown,                             // distinct model parts shown in the views
        IReadOnlyList<GaViewRowDto> Views,
        bool? PlaceViews,
        bool? Committed,
        bool? SavedAndClosed,
        bool? Tagged,                                      // overall (Plan + Side views)
        string TagError,
        bool? NumberingUpToDate,
        string OpenError,                                  // non-empty when the new drawing could not be loaded
        IReadOnlyList<string> Warnings,
        string Message,
        string Orientation = null,                         // resolved (post-swap) side-view orientation
        IReadOnlyList<GaAnnotationRowDto> Annotations = null, // pours: the summaries placed (applied only)
        string SplitValue = null,                          // span pour: the mark prefix applied (null = default)
        IReadOnlyList<GaDetailRowDto> Details = null);     // projection detail views placed (applied only)
}

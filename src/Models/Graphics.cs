using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Sheet-level view for graphics-oriented drawing mutations. This is deliberately separate
/// from DrawingViewIdentifierDto so the shared DrawingView contract stays unchanged.
/// </summary>
public sealed record DrawingGraphicViewRequest(
    int? Id = null,
    int? Page = null,
    bool Active = false)
{
    /// <summary>
    /// A selector counts as given when any one of Id, Page or Active is set; with Id = null, Page =
    /// null and Active = false, HasSelector is false, even though Active = false is also the
    /// default.
    /// </summary>
    public bool HasSelector => Id.HasValue || Page.HasValue || Active;
}

/// <summary>
/// Side-by-side drawing-space NEW vs EXISTING geometry, shown in the picker preview card so
/// the user can compare what is about to be placed against what is already there. Points are
/// drawing/sheet coordinates (DrawingPoint); shape and model-radius mirror the node fields.
/// The UI computes this anchor on the same drawing coordinate system the commit uses.
/// </summary>
public sealed record AddGraphicPreviewComparisonDto(
    string NewShape,
    IReadOnlyList<DrawingSpacePointDto>? NewPoints,
    string ExistingShape,
    IReadOnlyList<DrawingSpacePointDto>? ExistingPolyline,
    int? ExistingStrokeCount,
    double? ExistingRadius);

/// <summary>
/// Payload for add_graphic_to_drawing. The tool adds drawing-space annotation graphics only;
/// it does not attach to model objects.
///
/// Two-phase preview/commit. The default (Confirm = false) is a read-only PREVIEW: it resolves
/// the view, validates the geometry and computes DrawingPoint-space (DrawingSpace) anchors,
/// then returns Success = false so the caller re-invokes with Confirm = true to commit.
///
/// When the UI's "Show colors in picker" readout is on, it always sends Confirm = true together
/// with Interactive = true. The engine then PLACES the real entity in DrawingPoint space, opens
/// the interactive picker, reads the user's Adjusted* anchors back, and COMMITS the adjusted
/// geometry THROUGH the drawing save pipeline (mirroring add_drawing_detail): it stops on the
/// first failure, persists only when the commit succeeded, and verifies by reloading the drawing
/// from the database. A tool call can therefore NEVER auto-save (save_changes is the sole save
/// path) and NEVER leave a phantom annotation (failure or cancel commits nothing and saves
/// nothing). Once committed, Success = true and the result carries Committed = true,
/// Saved (reload-proved), ObjectId = the placed entity's drawing id, Tagged = whether the
/// DVXTEK tag was written, plus the adjusted geometry for the card.
///
/// Legacy path: a plain Confirm = true (no Interactive) ADD-ONLY two-phase — intentionally still
/// used by the non-interactive tool paths/tests — skips the picker, commits immediately in
/// DrawingPoint space, and Saves only when AutoSave is set.
///
/// Example (DrawingPoint-space polyline, side-by-side compare, always interactive from the UI):
/// {"Shape":"Polyline","DrawingPoints":[{"X":0,"Y":0},{"X":1000,"Y":0},{"X":1000,"Y":800}],
///  "Compare":{"NewShape":"Polyline","ExistingPolyline":[{"X":35266,"Y":54254},{"X":28994,"Y":54254},{"X":28994,"Y":57261}],"ExistingRadius":12.7},
///  "ReplacedDrawingObjects":[{"Kind":"Polyline","Handle":"16263"}],
///  "View":{"Id":12390},"Layer":10,"Class":5,"Color":"Red",
///  "Confirm":true,"Interactive":true,"AutoSave":true}
/// </summary>
public sealed record AddGraphicRequest
{
    /// <summary>
    /// Null leaves the drawing choice to the handler; this record only carries the selector and
    /// does not resolve it.
    /// </summary>
    public DrawingFileSelector? Drawing { get; init; }
    /// <summary>
    /// A view with no selector set reads the same as a null View through HasSelector, so check
    /// HasSelector and not just for null.
    /// </summary>
    public DrawingGraphicViewRequest? View { get; init; }
    public string? Shape { get; init; }
    /// <summary>
    /// These points are in drawing/sheet space, the same system that Compare.NewPoints and the
    /// picker use, so they can be compared directly without any transform.
    /// </summary>
    public IReadOnlyList<DrawingSpacePointDto>? DrawingPoints { get; init; }
    /// <summary>
    /// X/Y and X2/Y2 are single nullable coordinates kept beside DrawingPoints; nothing here
    /// enforces which one wins, so keep the rule in the handler.
    /// </summary>
    public double? X { get; init; }
    public double? Y { get; init; }
    public double? X2 { get; init; }
    public double? Y2 { get; init; }
    /// <summary>
    /// Nullable, so null means not supplied and is distinct from a zero radius; the record itself
    /// checks no range.
    /// </summary>
    public double? Radius { get; init; }
    public string? Text { get; init; }
    public double? TextHeight { get; init; }

    /// <summary>
    /// Optional nested existing-vs-new comparison anchor. When present, its NewPoints /
    /// ExistingPolyline are the SAME drawing-space points the picker draws and that Adjust
    /// edits, so it lets the UI anchor the preview card's side-by-side compare in DrawingPoint
    /// space instead of having to guess the existing geometry server-side. Absent on old
    /// clients; old servers ignore it.
    /// </summary>
    public AddGraphicPreviewComparisonDto? Compare { get; init; }
    /// <summary>
    /// Sheet-offset anchors sit beside the drawing-space ones; the two systems are separate, so do
    /// not mix their values.
    /// </summary>
    public SheetPointDto? StartOffsetFromSheet { get; init; }
    public SheetPointDto? EndOffsetFromSheet { get; init; }
    /// <summary>
    /// Nullable so that an unset layer stays distinct from layer 0; Overwrite relies on that,
    /// because an unset layer means it considers all layers.
    /// </summary>
    public int? Layer { get; init; }

    /// <summary>
    /// Explicit TeklaGraphicAttributes.Class for the placed entity (SharedConstants Class;
    /// decimal only). Mirrors Layer; honoured on both the picker and legacy paths. Unset = leave
    /// Tekla class 0 / default (existing behaviour, unchanged).
    /// </summary>
    public int? Class { get; init; }

    /// <summary>
    /// Color as a named swatch (Red/Green/Blue/...) OR a #RRGGBB hex, mapped onto the default
    /// color table for drawings. Unset = leave the color at default (existing behaviour,
    /// unchanged).
    /// </summary>
    public string? Color { get; init; }

    /// <summary>
    /// Identity-based variant of Overwrite: an ordered list of non-empty selectors (each with
    /// "Kind" and at least one of Handle or Id; optional Filter applies to ScreenObject/CircleMark
    /// only). After the new graphic commits and saves, each entry is removed through the dvxtk
    /// delete pipeline (raw Tekla DrawingObject.Delete() RETURN ignored), tried in order; the
    /// response's "ReplacedDrawingObjects" rows show per-entry outcome. Replaced entries are
    /// compared by drawing HANDLE or drawing-scoped ID.
    /// Append only, requires Confirm = true, and cannot be combined with Overwrite = true.
    /// </summary>
    public IReadOnlyList<ReplacedDrawingObjectRef>? ReplacedDrawingObjects { get; init; }

    /// <summary>
    /// Point to Mark is just the drawing handle for the visible text card, not a tagging
    /// operation: the written handle and the card share one source so they can never
    /// diverge. Only valid for DrawingPointGraphicTarget-derived shapes.
    /// </summary>
    public TaggingOptionsDto? Tagging { get; init; }

    /// <summary>
    /// Opt-in visible card shown at the new anchor point (control/screen-object tagging
    /// mode). The card displays the written handle/text, so its text always equals the stored
    /// handle/text by construction (shared source, cannot diverge). Off by default.
    /// </summary>
    public bool ShowCard { get; init; }

    /// <summary>
    /// A plain bool that defaults to false, so older callers that omit it get the default
    /// behaviour.
    /// </summary>
    public bool DisplaySheetCoordinates { get; init; }

    /// <summary>
    /// Overwrite safety mode. When true, existing objects at equal-or-higher z-order on the
    /// same layer (same Layer value, considering all layers when none is set) are replaced,
    /// instead of the default append-only behavior. Normal mode + an existing lock-suspect
    /// object → the call fails with a clear message suggesting overwrite instead; overwrite mode
    /// throws the suspect into the same deletion list. The number of replaced objects is always
    /// surfaced in the result message. Requires Confirm = true (it deletes drawing objects).
    /// </summary>
    public bool Overwrite { get; init; }
    /// <summary>
    /// Defaults to false, so a request that omits it is only a preview; Overwrite,
    /// ReplacedDrawingObjects and Interactive all depend on it being true.
    /// </summary>
    public bool Confirm { get; init; }
    /// <summary>
    /// On the interactive path, saving follows the commit pipeline; the notes above tie
    /// AutoSave-driven saving to the plain Confirm path.
    /// </summary>
    public bool AutoSave { get; init; }

    /// <summary>
    /// Runs the interactive pick-and-adjust flow (pure DrawingPoint-space): the engine first
    /// PLACES the real entity in DrawingPoint space, opens the picker, reads the user's Adjusted*
    /// anchors back, and then COMMITS the adjusted geometry through the drawing save pipeline
    /// (stop-on-first-failure; Save only when the commit succeeded; verified by reloading the
    /// drawing from the database). The result carries Committed = true, Saved (reload-proved),
    /// and ObjectId — never a phantom annotation, and the caller never saves
    /// (save_changes is the sole save path). The UI always sends Confirm = true + Interactive =
    /// true together. Requires Confirm = true (without it the flow stays a read-only preview).
    /// Without Interactive/AllowFlatten a flattening segment rejects; without Interactive/AutoSave
    /// the result keeps the committed 2D normalization. Close the drawing before using it.
    /// </summary>
    public bool Interactive { get; init; }

    /// <summary>
    /// Picker-flow only (ignored by the legacy ADD-ONLY path): lets a flattening Adjust drag
    /// collapse an N/S/E/W segment to its original constant (moved-only normalize axis).
    /// Refused by default so a miss cannot silently destroy geometry. Interactive = true then
    /// really places, refreshes the viewer and opens the adjust picker; with AutoSave the user's
    /// adjusted anchors are committed flattened and verified immediately. Without AutoSave on the
    /// picker path, the result keeps the committed 2D normalization (save_changes persists and
    /// reports flattening; discard_changes abandons it).
    /// </summary>
    public bool AllowFlatten { get; init; }

    /// <summary>
    /// Kept separate from Confirm; the result echoes it back as AddGraphicResultDto.DryRun.
    /// </summary>
    public bool DryRun { get; init; }
}

/// <summary>
/// Result of add_graphic_to_drawing. Tagged reports whether the tag write succeeded on the
/// placed entity. Committed is true only after the commit has persisted, Saved is true only
/// after the reload verification proved the change (false on preview/dry-run, commit-failed,
/// cancel, and the flatten gate), and ObjectId is the placed entity's drawing id.
/// </summary>
public sealed record AddGraphicResultDto(
    string? DrawingHandle,
    string? Mark,
    bool DryRun,
    bool Success,
    bool Committed,
    bool Saved,
    string? Shape,
    int? ObjectId,
    int? ViewId,
    IReadOnlyList<DrawingSpacePointDto>? Points,
    IReadOnlyList<DrawingSpacePointDto>? PointsOnSheet,
    double? Radius,
    bool? Tagged,
    IReadOnlyList<string>? Warnings,
    string? Message);

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Request shape for <c>delete_drawing_objects</c>: enumerate a drawing's owned drawing
/// objects and, on an explicit confirmed call, delete a filtered subset.
///
/// The selector block deliberately mirrors <c>add_graphic_to_drawing.ReplacedDrawingObjects</c>
/// (ScreenObject | CircleMark; Handle/Id; Filter) instead of inventing a new scheme —
/// the same outcome vocabulary (Deleted / LockRefused / Failed / Unexpected) and the same
/// dvxtk-owned-only transport. An optional <c>Kind="Graphic"</c> class is accepted on this
/// request AND on the replaced-object selector; a selector without an explicit Kind still
/// defaults to ScreenObject.
/// </summary>
public sealed record DeleteDrawingObjectsRequest
{
    /// <summary>
    /// Null leaves the tool-call options at whatever default the handler applies.
    /// </summary>
    public ToolCallOptions? ToolCall { get; init; }
    public DrawingFileSelector? Drawing { get; init; }
    /// <summary>
    /// A dry run never saves, whatever Save says; see the result's Saved rule.
    /// </summary>
    public bool DryRun { get; init; }
    /// <summary>
    /// Both the delete and the cleanup sweep are described as happening only on an explicit
    /// confirmed call, so this defaults to false.
    /// </summary>
    public bool Confirm { get; init; }

    /// <summary>Save after a successful (non-dry-run) delete — never saves on dry run.</summary>
    public bool Save { get; init; }

    /// <summary>
    /// Single-target selector for the ScreenObject | CircleMark | Graphic classes (same rule as
    /// ReplacedDrawingObjectRef).
    /// Kind is required so the same tool can cover both classes without guessing; Handle/Id
    /// are compared as drawing HANDLEs or drawing-scoped Ids; Filter ("Source kind" | "Name
    /// contains" | "Tag contains") applies to class ScreenObject/CircleMark only (rejected
    /// when paired with Kind=Graphic). Kind="DrawingObject" is REJECTED: a native extract
    /// payload cannot back a typed-kind delete, so the lean lists' TARGET is never a legal Kind.
    /// </summary>
    public DrawingTargetSelectorRef? Target { get; init; }
    /// <summary>
    /// This is the batch form of Target; every entry follows the same selector rules, including
    /// rejecting Kind="DrawingObject".
    /// </summary>
    public IReadOnlyList<DrawingTargetSelectorRef>? Targets { get; init; }

    /// <summary>
    /// Optional whole-class sweep, applied before Target/Targets when present; an
    /// all-null Kind is rejected. Kind=Graphic deletes every eligible non-core sketch
    /// graphic in one selector; Filter does not apply to that sweep mode.
    /// </summary>
    public DrawingTargetSelectorRef? DeleteAllOfKind { get; init; }

    /// <summary>
    /// Optional residue cleanup mode: after the direct/batch target selectors delete their
    /// named rows, sweep ONLY non-core class 2 graphics with Tag == "Detailer API", excluding
    /// any graphic already named in the current call's resolved target rows. Core design
    /// drawparts and marks, couplers, ObdedorTag sidecars, temporal Text, and raw handle lists
    /// are never eligible residue. The eligible scan is guarded by a 2000-node ceiling;
    /// hitting that ceiling refuses the cleanup pass before deleting any residue.
    /// Eligible residue WITHOUT a native RemoveItem seam is LEFT IN PLACE behind a
    /// NoAuthorizedWriteSeam failure row; the toolkit never fakes deletion and never touches
    /// handleless owned-object registry/native rows.
    /// </summary>
    public bool CleanEmptyOwned { get; init; }
}

/// <summary>
/// Result of <c>delete_drawing_objects</c>. Counts are the authority; per-target rows
/// share the same inner shape as add_graphic_to_drawing's "ReplacedDrawingObjects"
/// ("Results" here). Saved is true only when a non-dry-run delete actually wrote AND the
/// explicit Save flag persisted it; DryRun never saves. NotFound is omitted from JSON when null.
/// </summary>
public sealed record DeleteDrawingObjectsResultDto(
    string? DrawingHandle,
    string? Mark,
    bool DryRun,
    bool Committed,
    bool Saved,
    string? Source,
    int Matched,
    int Deleted,
    int Refused,
    int Failed,
    bool ScanTruncated,
    int RowsOmitted,
    IReadOnlyList<DeletedDrawingObjectDto> Results,
    string? Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? NotFound = null);

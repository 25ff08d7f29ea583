using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of <c>gusset_connection</c> — the conservative local gusset model.
    /// Tool output shape: summary, status flags, selected (primary, brace) pair,
    /// derived work point / eccentricity, the gusset plane normal, and the warnings
    /// (capacity out of scope, plus the gusset-width check).
    /// </summary>
    public sealed record GussetConnectionResultDto(
        EditSummaryDto Summary,
        bool Success,
        string PrimaryGuid,
        string PrimaryProfile,
        string PrimaryFace,
        string BraceGuid,
        string BraceProfile,
        string BraceEnd,
        PointDto WorkPoint,
        double? Eccentricity,
        VectorDto GussetPlaneNormal,
        double? BraceAngleDegrees,
        IReadOnlyList<PlannedConnectionPartDto> Parts,
        GussetSlotDto Slot,
        IReadOnlyList<GussetWeldDto> Welds,
        string? FittingGuid,
        IReadOnlyList<string> Assemblies,
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> Problems,
        bool RolledBack,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PlannedConnectionGeometry? PlannedGeometry = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<int>? PreviewGraphicIds = null,
        // Side-acceptance inputs, echoed for review parity with Detail (the Detail-mode twin
        // reports the resolved values). Workflow/QA-only, never model dataflow: the model path
        // is unchanged — the slot/parts/welds above are exactly as built.
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GussetOn = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? GussetOffset = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? GussetEdge = null,
        // Optional doubled-lap gusset returned on result views only; the built model is
        // still just the single slotted plate described by Slot/Parts/Welds above.
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] GussetKnifePlateResultDto? KnifePlate = null,
        // The resolved connection description (gusset_detail line), for the
        // cross-project review manifest. Workflow/QA-only, never model dataflow.
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Detail = null,
        // Bracing-mode family (default single-brace models keep these unset, so result JSON
        // is byte-identical for the legacy one-brace shape): every resolved brace plus the
        // classified node roles.
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<GussetBraceDto>? Braces = null)
    {
        /// <summary>
        /// The fully resolved sketch input this model was built from, for the
        /// <c>connection_detail_sketch</c> renderer (report auto-render).
        /// NOT part of the MCP JSON result contract — carrying it in-process
        /// keeps the MCP surface untouched while still sourcing the sketch from the exact
        /// resolved model (output-only, reports still end at QA).
        /// </summary>
        [JsonIgnore]
        public ConnectionSketchInput? SketchInput { get; init; }

        /// <summary>
        /// The fabricator-highlight keys explaining the built model's colored geometry
        /// (primary/brace/weld/gusset-plate), set by the tool handler after a successful
        /// build (<c>HighlightLegend.GussetConnection()</c>). Omitted from the JSON result
        /// while unset; the tools_sketch overload reads it in-process to draw/label the overlay.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SketchLegend? SketchLegend { get; init; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaStructuresModel = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Edits the views of a drawing: scale, shortening, placing, labels, sections and details. The
/// sheet size and properties of the drawing are obdedor_drawing_properties.
/// </summary>
[McpServerToolType]
public sealed class DrawingViewEditTools
{
    private readonly TeklaDrawingService drawingService;
    private readonly TeklaModelService modelService;
    private readonly TeklaGate gate;
    private readonly ILogger<DrawingViewEditTools> logger;

    /// <summary>
    /// Creates the service.
    /// </summary>
    /// <param name="drawingService">The open drawing and its set operations done in the Tekla UI thread.</param>
    /// <param name="modelService">The open model, for folder names.</param>
    /// <param name="gate">Limits drawing and model connections and freezes the editor.</param>
    /// <param name="logger">A logger.</param>
    public DrawingViewEditTools(
        TeklaDrawingService drawingService,
        TeklaModelService modelService,
        TeklaGate gate,
        ILogger<DrawingViewEditTools> logger)
    {
        this.drawingService = drawingService;
        this.modelService = modelService;
        this.gate = gate;
        this.logger = logger;
    }

    /// <summary>
    /// Changes, moves, rotates, re-arranges or adds drawing views, per call one action on the
    /// views of the open drawing (drawingHandle: of that drawing, which is opened).
    /// </summary>
    /// <param name="action">set (scale, shortening, placing, labels), move, rotate, arrange,
    /// addSection or addDetail.</param>
    /// <param name="viewIds">set, move, rotate: the views, up to 50; ids from obdedor_get_drawing_views.</param>
    /// <param name="viewId">addSection, addDetail: the view the mark goes in.</param>
    /// <param name="at">move: the view origin; add: the new view, [x, y] paper mm.</param>
    /// <param name="relativeTo">move: the view to place next to.</param>
    /// <param name="side">move: the side this view goes on of relativeTo (below, above, rightOf,
    /// leftOf); several views form one row or column.</param>
    /// <param name="gap">move: clear space between view frames, paper mm. Default 10.</param>
    /// <param name="scale">set: the scale denominator (20 = 1:20).</param>
    /// <param name="shortening">set: view shortening {cutParts, minimumLength, offset,
    /// cutSkewParts}.</param>
    /// <param name="placing">set, move: fixed or free.</param>
    /// <param name="reflected">set: reflected view.</param>
    /// <param name="undeformed">set: undeform deformed parts.</param>
    /// <param name="neighbourExtension">set: view extension for neighbour parts, model mm.</param>
    /// <param name="labelPosition">set: top or bottom, optionally with left, center or right,
    /// e.g. bottom-center.</param>
    /// <param name="points">addSection, addDetail: tagged drawing points, in the parent view or
    /// on the sheet; rotate: 2 points of a line.</param>
    /// <param name="depthUp">addSection: depth in front of the section line, model mm. Default 100.</param>
    /// <param name="depthDown">addSection: depth behind it, model mm. Default 100.</param>
    /// <param name="radius">addDetail: circle radius, model mm, instead of a boundary point.</param>
    /// <param name="viewSettings">addSection, addDetail: view settings file.</param>
    /// <param name="markSettings">addSection, addDetail: mark settings file. Default standard.</param>
    /// <param name="markName">addSection, addDetail: mark name, e.g. A.</param>
    /// <param name="allowHidden">Also change a view that does not print.</param>
    /// <param name="drawingHandle">From obdedor_find_drawings; omit for the drawing open in the editor.</param>
    /// <param name="dryRun">Report what would change, write nothing.</param>
    /// <param name="save">Save the drawing afterwards.</param>
    /// <param name="angle">rotate: degrees in the drawing plane, counterclockwise positive.</param>
    [McpServerTool(
        Name = "obdedor_edit_drawing_views",
        ReadOnly = false,
        Destructive = true,
        Idempotent = false,
        OpenWorld = false)]
    [ToolSearchTerms(
        "change the scale of a drawing view, view scale 1:5, shorten a view, view shortening, move a view on the sheet, put the sections below the front view, arrange drawing views, fixed or free view placing, view label position, add a section view to a drawing, create a section mark, add a detail view, detail circle, reflected view, rotate a drawing view, turn a slanted view horizontal, make an inclined member horizontal in the drawing")]
    [Description(
        "Edits the views of a drawing (drawingHandle: that drawing, opened; else the open one). action=set changes viewIds: scale (20 = 1:20), shortening, placing, reflected, undeformed, neighbourExtension, labelPosition. action=move puts viewIds at a sheet point (at, one view) or next to the view relativeTo, on side, gap apart (several form a row or column); a moved view is fixed unless placing=free. action=rotate turns viewIds in the drawing plane by angle, or turns one view so the line through its 2 points lies horizontal. action=arrange lets Tekla place every view again and lists views left off the sheet. action=addSection adds a section view and its mark in view viewId (not 3D): points are the section line (2, or 3 for a curved section), depthUp/depthDown, at (sheet point of the new view; omitted: beside the parent, clear of other views), scale, viewSettings (default: the section settings of the drawing), markSettings, markName; a blank new view is a warning. action=addDetail adds a detail view: points are the centre, a boundary point (or radius) and an optional label point; it shows the parent view depth. A view with prints=false in obdedor_get_drawing_views is refused unless allowHidden. Rows give scale and origin before and after, read back. One Tekla undo step, saved unless save=false; new marks are tagged MCP_CREATED. Review with dryRun=true first. Details: tekla://knowledge/drawing-tools.")]
    public DrawingViewEditResultDto EditDrawingViews(
        [Description("set, move, rotate, arrange, addSection or addDetail.")] string action,
        [Description("set, move, rotate: view ids from obdedor_get_drawing_views, up to 50.")] IReadOnlyList<int>? viewIds = null,
        [Description("addSection, addDetail: the view the mark goes in.")] int? viewId = null,
        [Description("[x, y] on the sheet, paper mm: move: the view origin; add: the new view.")] IReadOnlyList<double>? at = null,
        [Description("move: the view to place next to.")] int? relativeTo = null,
        [Description("move: below (default), above, rightOf or leftOf.")] string? side = null,
        [Description("Clear space between view frames, paper mm. Default 10.")] double? gap = null,
        [Description("Scale denominator, 20 = 1:20.")] double? scale = null,
        [Description("set: {cutParts, minimumLength, offset, cutSkewParts}.")] ViewShorteningDto? shortening = null,
        [Description("set, move: fixed or free.")] string? placing = null,
        [Description("set: reflected view.")] bool? reflected = null,
        [Description("set: undeform deformed parts.")] bool? undeformed = null,
        [Description("set: view extension for neighbour parts, model mm.")] double? neighbourExtension = null,
        [Description("set: top or bottom, optionally with left, center or right, e.g. bottom-center.")] string? labelPosition = null,
        [Description("addSection, addDetail: tagged drawing points, in the parent view or on the sheet; rotate: 2 points of a line.")] IReadOnlyList<DrawingPointDto>? points = null,
        [Description("addSection: depth in front of the section line, model mm. Default 100.")] double? depthUp = null,
        [Description("addSection: depth behind it, model mm. Default 100.")] double? depthDown = null,
        [Description("addDetail: circle radius, model mm, instead of a boundary point.")] double? radius = null,
        [Description("add: view settings file.")] string? viewSettings = null,
        [Description("add: section or detail mark settings file. Default standard.")] string? markSettings = null,
        [Description("add: mark name, e.g. A.")] string? markName = null,
        [Description("Also change a view that does not print.")] bool allowHidden = false,
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string? drawingHandle = null,
        [Description("Only report what would change.")] bool dryRun = false,
        [Description("Save the drawing afterwards. Default true.")] bool save = true,
        [Description("rotate: degrees in the drawing plane, counterclockwise positive.")] double? angle = null) =>
        OutputToolRunner.Run(logger, "obdedor_edit_drawing_views", () =>
        {
            // Every argument is checked together first, so a bad combination is refused before a
            // handle is parsed or any Tekla connection is made.
            var request = DrawingViewEditValidation.Validate(action, viewIds, viewId, at, relativeTo, side,
                gap, scale, shortening, placing, reflected, undeformed, neighbourExtension, labelPosition,
                points, depthUp, depthDown, radius, viewSettings, markSettings, markName, allowHidden, dryRun,
                save, angle);
            // A blank handle means the drawing open in the editor. A malformed handle fails here,
            // before the gate.
            var handle = string.IsNullOrWhiteSpace(drawingHandle)
                ? (ParsedDrawingHandle?)null
                : DrawingHandles.Parse(drawingHandle!);
            return ExecuteEdit(handle, request);
        });

    /// <summary>
    /// Out of line so the model types load only when a path is actually read.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private string GetModelPath() => modelService.Execute(
        "obdedor_edit_drawing_views.model_path", ModelOutputOperations.GetModelPath);

    /// <summary>
    /// Reads the section view settings candidates from the model's drawing settings folders, used
    /// when a new section names no view settings of its own.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private Dictionary<string, List<DrawingSectionSettings.Candidate>> GetSectionCandidates() =>
        modelService.Execute(
            "obdedor_edit_drawing_views.section_settings",
            model => DrawingSectionSettings.Read(DrawingSettingsOperations.Folders(model)));

    /// <summary>
    /// Both model reads and the drawing edit run inside a single gate.Run, so the editor stays
    /// frozen from reading the folders until the edit returns.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private DrawingViewEditResultDto ExecuteEdit(ParsedDrawingHandle? handle, DrawingViewEditRequest request) =>
        gate.Run(() =>
        {
            var modelPath = GetModelPath();
            // Section settings candidates are read only for addSection with no viewSettings given.
            // Otherwise null is passed, and the edit must not need candidates in that case.
            var candidates = request.Action == "addSection"
                             && request.ViewSettings is null
                ? GetSectionCandidates()
                : null;
            return drawingService.Execute(
                "obdedor_edit_drawing_views",
                handler => DrawingViewEditOperations.Edit(handler, modelPath, handle, request, candidates));
        });
}

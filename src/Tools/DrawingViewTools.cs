using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Tools;

/// <summary>
/// MCP tools for the pages of a drawing: the sheet and each view with its place and scale. Later drawing tools are pointed at a view by its
/// <c>viewId</c> from here. Both tools are read-only.
/// </summary>
[McpServerToolType]
public sealed class DrawingViewTools
{
    private readonly TeklaDrawingService _drawingService;
    private readonly TeklaModelService _modelService;
    private readonly TeklaGate _gate;
    private readonly ILogger<DrawingViewTools> _logger;

    /// <summary>
    /// Initializes tools with a drawing service for the drawing handlers and a model service for the model path.
    /// </summary>
    /// <param name="drawingService">Drawing service.</param>
    /// <param name="modelService">Model service.</param>
    /// <param name="gate">Gate that runs one tool call at a time.</param>
    /// <param name="logger">Logger.</param>
    public DrawingViewTools(TeklaDrawingService drawingService, TeklaModelService modelService, TeklaGate gate, ILogger<DrawingViewTools> logger)
    {
        _drawingService = drawingService;
        _modelService = modelService;
        _gate = gate;
        _logger = logger;
    }

    /// <summary>
    /// Lists the views of a drawing through the MCP transport.
    /// </summary>
    /// <param name="drawingHandle">From obdedor_find_drawings; omit for the open drawing.</param>
    /// <param name="includeSheet">Include the sheet as the first row.</param>
    /// <param name="maxResults">Rows to return (max 500); totalViews counts all.</param>
    /// <returns>Sheet and view rows; page metadata envelope.</returns>
    [McpServerTool(Name = "obdedor_get_drawing_views", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), ToolSearchTerms("which views does this drawing have, section views in a drawing, view scale, where is a view on the sheet, drawing view list, front view top view section A-A, view id for a drawing tool, sheet size")]
    [Description("Lists the views of a drawing, the sheet and every View and ContainerView, nested ones included, so a later drawing tool can target one: each row has id (the viewId other drawing tools take; an id from a deleted view is refused with the current list), parentViewId, kind, name (e.g. A-A), viewType (FrontView, TopView, SectionView, DetailView, 3DView, ...), scale (20 = 1:20), sheetOrigin and sheetFrame (paper mm), widthPaperMm/heightPaperMm, displayAxes (global directions of the view x, y and normal: normal (0,0,1) is a plan from above, a horizontal normal an elevation or section), shortened (long parts cut short: the view-to-sheet mapping is non-linear) and prints (false: kept in the database but not printed; sameLabelAs is the printed view of that label). The sheet row has the sheet size. obdedor_convert_drawing_points converts between sheet and view points. Read-only; the drawing need not be open, but a closed drawing reports no paper frame (sheetFrame, widthPaperMm, heightPaperMm are null with a note): open it to read them. Details: tekla://knowledge/drawing-tools.")]
    public DrawingViewsResultDto GetDrawingViews(
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string? drawingHandle = null,
        [Description("Include the sheet itself as the first row. Default true.")] bool includeSheet = true,
        [Description("Views to return, 1-500. totalViews counts all.")] int maxResults = 100)
    {
        // The handle is parsed and the row count clamped outside the gate, so a malformed handle
        // fails before waiting on Tekla; maxResults 0 becomes 1 and 9000 becomes 500.
        return OutputToolRunner.Run(_logger, "obdedor_get_drawing_views", () =>
        {
            // A blank or whitespace handle means the drawing open in the editor, the same as
            // omitting it.
            ParsedDrawingHandle? handle = string.IsNullOrWhiteSpace(drawingHandle) ? null : DrawingHandles.Parse(drawingHandle);
            return ExecuteGetDrawingViews(handle, includeSheet, Math.Max(1, Math.Min(MaxDrawingViews, maxResults)));
        });
    }

    /// <summary>
    /// Upper bound for maxResults; totalViews still counts every view past it.
    /// </summary>
    private const int MaxDrawingViews = 500;

    /// <summary>
    /// Converts drawing points between sheet and view coordinates through the MCP transport.
    /// </summary>
    /// <param name="points">1-200 tagged drawing points; other keys are refused.</param>
    /// <param name="toViewId">Also give every point in this view; omit to keep every view point in its own view.</param>
    /// <param name="drawingHandle">From obdedor_find_drawings; omit for the open drawing.</param>
    /// <returns>One result row per point; page metadata envelope.</returns>
    [McpServerTool(Name = "obdedor_convert_drawing_points", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), ToolSearchTerms("convert a drawing point to sheet coordinates, where on the paper is this view point, view coordinates to sheet, sheet coordinates to view, paper position of a point in a view, is this point inside the view")]
    [Description("Converts drawing points between the sheet (paper mm) and a view (model mm in that view) with the Tekla DrawingCoordinateConverter, which handles shortened views. Each point is a tagged drawing point; ids from obdedor_get_drawing_views. Returns each point on the sheet and in toViewId, or in its own view for a view point, with insideViewFrame. Use it to check where a point lands before placing something, or to express a picked point in another view. Read-only; the drawing need not be open.")]
    public ConvertDrawingPointsResultDto ConvertDrawingPoints(
        [Description("1-200 points {x, y, space: sheet} or {x, y, space: view, viewId}; other keys are refused.")] IReadOnlyList<DrawingPointDto> points,
        [Description("Also give every point in this view. Omit to keep each view point in its own view.")] int? toViewId = null,
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string? drawingHandle = null)
    {
        return OutputToolRunner.Run(_logger, "obdedor_convert_drawing_points", () =>
        {
            // Points are validated and the target view id checked before the gate is taken, so bad
            // input never holds the one-call-at-a-time gate.
            IReadOnlyList<ValidatedDrawingPoint> validated = DrawingPointValidation.ValidateList(points, "points", 1, 200);
            int? target = DrawingPointValidation.OptionalViewId(toViewId, "toViewId");
            ParsedDrawingHandle? handle = string.IsNullOrWhiteSpace(drawingHandle) ? null : DrawingHandles.Parse(drawingHandle);
            return ExecuteConvertDrawingPoints(handle, validated, target);
        });
    }

    /// <summary>
    /// Kept out of line, like the Execute methods below, so the Tekla types these calls touch are
    /// bound only when a tool actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetModelPath(string operation) => _modelService.Execute(operation + ".model_path", ModelOutputOperations.GetModelPath);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private DrawingViewsResultDto ExecuteGetDrawingViews(ParsedDrawingHandle? handle, bool includeSheet, int maxResults)
    {
        // The model path and the drawing call run inside one gate pass, so no other tool call can
        // change the model between reading the path and using it.
        return _gate.Run(() =>
        {
            // Read first because the drawing operation is given the model path as an argument.
            string modelPath = GetModelPath("obdedor_get_drawing_views");
            return _drawingService.Execute("obdedor_get_drawing_views", handler => DrawingViewOperations.GetDrawingViews(handler, modelPath, handle, includeSheet, maxResults));
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ConvertDrawingPointsResultDto ExecuteConvertDrawingPoints(ParsedDrawingHandle? handle, IReadOnlyList<ValidatedDrawingPoint> points, int? toViewId)
    {
        // Same gate order as the view listing: model path first, then the drawing call, both under
        // one pass.
        return _gate.Run(() =>
        {
            string modelPath = GetModelPath("obdedor_convert_drawing_points");
            return _drawingService.Execute("obdedor_convert_drawing_points", handler => DrawingViewOperations.ConvertPoints(handler, modelPath, handle, points, toViewId));
        });
    }
}

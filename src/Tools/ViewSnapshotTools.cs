/*
 * Two MCP tools return PNG images from Tekla: one of a model view, the other of a drawing as
 * printed. The model view is either an open view or a temporary view framing given parts. Each
 * public tool method checks its arguments inside OutputToolRunner.Run and then calls a private
 * Execute. That Execute hands the work to SnapshotOperations through the model or drawing service.
 * The resulting PNG and info object are then wrapped by ToolImages.Png. SnapshotValidation holds
 * the checks the two tools share: the width bounds, the temporary-view options and the sheet
 * region.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Snapshot of the model view set up by the user, rendered by Tekla
    /// (View.CreateSnapshot). Returns the PNG directly next to a JSON
    /// report: the agent sees the model instead of only data about it.
    /// </summary>
    [McpServerToolType]
    public sealed class ViewSnapshotTools
    {
        /// <summary>
        /// Every model snapshot runs through this service's Execute under the tool name.
        /// </summary>
        private readonly TeklaModelService _modelService;
        /// <summary>
        /// Only passed on to ToolImages.Png together with _sketches when building the image result.
        /// </summary>
        private readonly ClientFeatures _features;
        private readonly SketchStore _sketches;
        private readonly ILogger<ViewSnapshotTools> _logger;

        public ViewSnapshotTools(
            TeklaModelService modelService,
            ClientFeatures features,
            SketchStore sketches,
            ILogger<ViewSnapshotTools> logger)
        {
            _modelService = modelService;
            _features = features;
            _sketches = sketches;
            _logger = logger;
        }

        /// <summary>
        /// Used when the caller omits widthPx. The lower bound of 200 lives in
        /// SnapshotValidation.RequireWidth.
        /// </summary>
        public const int DefaultWidthPx = 1200;
        /// <summary>
        /// Upper bound handed to RequireWidth, so 1600 is accepted and 1601 is rejected.
        /// </summary>
        public const int MaxWidthPx = 1600;

        [ToolSearchTerms("show me the model, screenshot of the model view, picture of the 3d view, what does it look like, image of the view, look at the connection, see the parts, render the selected parts, snapshot of the model, view image, visual check, camera angle, aerial view, street corner view, match a render viewpoint, azimuth and elevation, picture without grid")]
        [McpServerTool(Name = "obdedor_snapshot_view", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Returns an IMAGE (PNG) of a Tekla model view, rendered by Tekla itself (View.CreateSnapshot), so you can SEE the model: the open view as the user set it up (camera, zoom, representation, filter, grid labels), or, with guids, the given parts framed in a TEMPORARY around view (direction 3d/front/top/plan/end or a free 3d camera by azimuth and elevation; it shows every part inside the parts box, grid lines off) that is opened for a moment, deleted again and the previous view re-activated, so the views of the user are never zoomed or changed. Works with Tekla minimised. It is the screen rendering, not a measurement: read coordinates and sizes with the geometry tools. Next to the image comes JSON with the view, the pixel size, timing and the temporary view created and deleted. Read-only; changes nothing in the model.")]
        public CallToolResult SnapshotView(
            [Description("An OPEN model view name (obdedor_get_views lists them). Omitted = the active view. Not with guids.")] string? viewName = null,
            [Description("GUIDs or IDs of parts to frame in a temporary view instead of an existing one (1-200; assemblies count as their parts). The frame is the box of ALL of them: for a joint close-up give its small parts, not the long members.")] IReadOnlyList<string>? guids = null,
            [Description("With guids only: 3d (default) | front | top | plan | end (global axes: front looks from -y, end from x, top/plan from above).")] string? direction = null,
            [Description("With guids only: mm added around the box of all guids, 0-100000 (it cannot shrink the box). Default 500.")] double? margin = null,
            [Description("With guids, 3d: the camera side in plan, degrees counterclockwise from the x axis (0 = on the x side, 90 = on the y side). Default 235.")] double? azimuth = null,
            [Description("With guids, 3d: camera degrees above the horizon, -90 to 90 (90 = straight down). Default 25.")] double? elevation = null,
            [Description("With guids: draw grid lines too. Default false (grids beside the parts shrink the picture).")] bool? grids = null,
            [Description("Image width in px, 200-1600. Default 1200.")] int widthPx = DefaultWidthPx,
            [Description("White background instead of the Tekla grey gradient. Default true.")] bool whiteBackground = true)
        {
            // Checks run inside the lambda before Execute, so a rejected argument stops the call
            // before any Tekla work starts. r carries the PNG bytes and the JSON info.
            var r = OutputToolRunner.Run(_logger, "obdedor_snapshot_view", () =>
            {
                SnapshotValidation.RequireWidth(widthPx, MaxWidthPx);
                // A blank or whitespace-only name counts as omitted. This way TemporaryView's
                // "viewName or guids" check only fires for a real name, and the name reaches Tekla
                // without surrounding spaces.
                var viewName0 = string.IsNullOrWhiteSpace(viewName) ? null : viewName!.Trim();
                // Null when guids is omitted, in which case Execute snapshots the named view or
                // the active view. Otherwise it holds the validated temporary view.
                var temporary = SnapshotValidation.TemporaryView(
                    viewName0, guids, direction, margin, azimuth, elevation, grids);
                return Execute(viewName0, temporary, widthPx, whiteBackground);
            });
            return ToolImages.Png(r.Png, "Snapshot of a Tekla model view", r.Info, _features, _sketches, "obdedor_snapshot_view");
        }

        /// <summary>
        /// Runs SnapshotOperations.SnapshotView with the Model supplied by the model service.
        /// NoInlining keeps this a separate method rather than folding it into the runner lambda.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private SnapshotPayload<Models.ViewSnapshotInfoDto> Execute(
            string? viewName, ValidatedModelView? temporary, int widthPx, bool whiteBackground) =>
            _modelService.Execute("obdedor_snapshot_view",
                model => SnapshotOperations.SnapshotView(model, viewName, temporary, widthPx, whiteBackground, _logger));
    }

    /// <summary>
    /// Snapshot of a drawing as Tekla PRINTS it, 144 dpi.
    /// Whole sheet, one view or a region in sheet mm.
    /// </summary>
    [McpServerToolType]
    public sealed class DrawingSnapshotTools
    {
        /// <summary>
        /// Used only to read the model path before the drawing work starts.
        /// </summary>
        private readonly TeklaDrawingService _drawingService;
        private readonly TeklaModelService _modelService;
        /// <summary>
        /// Wraps the model-path read and the drawing call, so both happen inside one gate run.
        /// </summary>
        private readonly TeklaGate _gate;
        private readonly ClientFeatures _features;
        private readonly SketchStore _sketches;
        private readonly ILogger<DrawingSnapshotTools> _logger;

        public DrawingSnapshotTools(
            TeklaDrawingService drawingService,
            TeklaModelService modelService,
            TeklaGate gate,
            ClientFeatures features,
            SketchStore sketches,
            ILogger<DrawingSnapshotTools> logger)
        {
            _drawingService = drawingService;
            _modelService = modelService;
            _gate = gate;
            _features = features;
            _sketches = sketches;
            _logger = logger;
        }

        /// <summary>
        /// Default width for drawings; it is wider than the model-view default of 1200 but has the
        /// same 1600 cap.
        /// </summary>
        public const int DefaultWidthPx = 1400;
        public const int MaxWidthPx = 1600;

        [ToolSearchTerms("show me the drawing, image of the drawing, picture of the sheet, look at the drawing, screenshot of a drawing, see where the marks and dimensions landed, render the drawing, view B-B image, check the drawing visually, drawing preview")]
        [McpServerTool(Name = "obdedor_snapshot_drawing", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Returns an IMAGE (PNG) of a drawing as Tekla prints it (144 dpi of paper): the whole sheet, one view (viewId from obdedor_get_drawing_views, cropped to its frame plus 10 mm), or a region in sheet mm (origin bottom left). Use it to SEE marks, dimensions and views; small crops are printed larger. Only for a question about a drawing sheet: to see the model use obdedor_sketch or obdedor_snapshot_view. Tekla printing closes the drawing editor without saving, so while ANY drawing is open the call is refused unless allowCloseOpenDrawing=true, which SAVES the open drawing, closes it, prints and reopens it. A print may set the plot date of the drawing; the JSON lists every stored value that changed (storedChanges), the pixel scale and timing. An A3 sheet takes 3-5 s, an A0 sheet 12-16 s; the print is reused for 10 minutes while nothing stored changes (reusedPrint). Changes no model object. Details: tekla://knowledge/drawing-tools.")]
        public CallToolResult SnapshotDrawing(
            [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string? drawingHandle = null,
            [Description("Crop to this view (id from obdedor_get_drawing_views) plus 10 mm. Not with region.")] int? viewId = null,
            [Description("Crop to {x1, y1, x2, y2}: two opposite corners in sheet mm (origin bottom left). Not with viewId.")] SheetRegionDto? region = null,
            [Description("Image width in px, 200-1600. Default 1400.")] int widthPx = DefaultWidthPx,
            [Description("Print black and white instead of colour. Default false.")] bool blackAndWhite = false,
            [Description("If a drawing is open in the editor: save it, close it, print and reopen it. Default false (refused while one is open).")] bool allowCloseOpenDrawing = false)
        {
            // Checks run in order: width, handle parsing, the viewId/region exclusion, a positive
            // viewId, then region validation. The first failure throws and nothing is printed.
            var r = OutputToolRunner.Run(_logger, "obdedor_snapshot_drawing", () =>
            {
                SnapshotValidation.RequireWidth(widthPx, MaxWidthPx);
                // A blank handle becomes null, which SnapshotDrawing receives as "no handle
                // given".
                var handle = string.IsNullOrWhiteSpace(drawingHandle)
                    ? (ParsedDrawingHandle?)null
                    : DrawingHandles.Parse(drawingHandle!);
                // Both crops cannot apply at once, so giving the pair is an error rather than a
                // silent preference.
                if (viewId != null && region != null)
                    throw new ArgumentException("Give viewId or region, not both.");
                // A viewId of 0 or a negative one is rejected here before any drawing is opened.
                if (viewId != null && viewId.Value <= 0)
                    throw new ArgumentException("viewId must be a positive view id from obdedor_get_drawing_views.");
                // The region is converted only when given, so a null region stays null for
                // Execute.
                var r0 = region == null ? null : SnapshotValidation.Region(region);
                return Execute(handle, viewId, r0, widthPx, blackAndWhite, allowCloseOpenDrawing);
            });
            return ToolImages.Png(r.Png, "Snapshot of a Tekla drawing", r.Info, _features, _sketches, "obdedor_snapshot_drawing");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private SnapshotPayload<Models.DrawingSnapshotInfoDto> Execute(
            ParsedDrawingHandle? handle, int? viewId, SheetRegion? region, int widthPx, bool blackAndWhite, bool allowClose) =>
            _gate.Run(() =>
            {
                // The model path is read first through the model service and then handed to the
                // drawing operation. The cast picks the Func<Model, string> form of Execute for
                // the method group.
                var modelPath = _modelService.Execute("obdedor_snapshot_drawing.model_path",
                    (Func<Model, string>)ModelOutputOperations.GetModelPath);
                return _drawingService.Execute("obdedor_snapshot_drawing",
                    handler => SnapshotOperations.SnapshotDrawing(
                        handler, modelPath, handle, viewId, region, widthPx, blackAndWhite, allowClose, _logger));
            });
    }

    /// <summary>
    /// Argument checks shared by both snapshot tools. Every failure is an ArgumentException whose
    /// message names the parameter and the allowed values.
    /// </summary>
    internal static class SnapshotValidation
    {
        /// <summary>
        /// Returns null when guids is omitted, meaning an existing view is used. Otherwise it
        /// returns an "around" view definition with the camera and grid choice applied.
        /// </summary>
        public static ValidatedModelView? TemporaryView(
            string? viewName, IReadOnlyList<string>? guids, string? direction,
            double? margin, double? azimuth, double? elevation, bool? grids)
        {
            if (guids == null)
            {
                // Options that only shape a temporary view would otherwise be silently ignored
                // without guids, so they are refused.
                if (direction != null || margin != null || azimuth != null ||
                    elevation != null || grids != null)
                    throw new ArgumentException("direction, margin, azimuth, elevation and grids apply only with guids (a temporary view around the parts).");
                return null;
            }
            if (viewName != null)
                throw new ArgumentException("Give viewName or guids, not both: guids frames the parts in a temporary view.");
            // The count is of list entries as given: 200 entries pass and 201 fail, and duplicates
            // are not collapsed here.
            if (guids.Count == 0 || guids.Count > 200)
                throw new ArgumentException("guids: give 1-200 GUIDs or IDs, or omit it to snapshot an open view.");
            // Each temporary view gets a fresh name, "MCP snapshot " plus the first 8 hex
            // characters of a new GUID. The direction falls back to "3d" when it is not given.
            var around = ModelViewValidation.Validate(
                "around", "MCP snapshot " + Guid.NewGuid().ToString("N").Substring(0, 8),
                null, null, null, null, null, guids, direction ?? "3d",
                margin: margin);
            // The record copy keeps everything ModelViewValidation produced and only replaces
            // Camera and HideGrids. The camera is checked against the direction already validated.
            // grids null or false gives HideGrids true, and only grids true shows the grid lines.
            return around with
            {
                Camera = ModelViewValidation.ValidateCamera(azimuth, elevation, around.Direction),
                HideGrids = !(grids ?? false),
            };
        }

        /// <summary>
        /// Inclusive range: 200 and max pass, while 199 or max+1 throw with the value received.
        /// </summary>
        public static void RequireWidth(int widthPx, int max)
        {
            if (widthPx < 200 || widthPx > max)
                throw new ArgumentException($"widthPx must be between 200 and {max} (got {widthPx}).");
        }

        /// <summary>
        /// The only caller passes a non-null region. The checks go unknown keys first, then
        /// presence of all four coordinates, then finite values within plus or minus 10000 mm, then
        /// the minimum size.
        /// </summary>
        public static SheetRegion Region(SheetRegionDto? r)
        {
            ModelEditValidation.RejectUnknownKeys(r!.UnknownKeys, "region", "x1, y1, x2, y2");
            if (r.X1 == null || r.Y1 == null || r.X2 == null || r.Y2 == null)
                throw new ArgumentException("region needs all four of x1, y1, x2, y2 (sheet mm, origin bottom left).");
            var v = new[] { r.X1.Value, r.Y1.Value, r.X2.Value, r.Y2.Value };
            if (v.Any(x => double.IsNaN(x) || double.IsInfinity(x) || Math.Abs(x) > 10000))
                throw new ArgumentException(
                    "region: every coordinate must be a finite number of sheet mm within +/-10000.");
            // The corners may come in any order because only absolute spans are tested. For
            // example, x1 = 100 and x2 = 40 span 60 mm and pass, while x1 = 10 and x2 = 13 span 3
            // mm and fail.
            if (Math.Abs(r.X2.Value - r.X1.Value) < 5 || Math.Abs(r.Y2.Value - r.Y1.Value) < 5)
                throw new ArgumentException("region must be at least 5 x 5 mm of paper.");
            // The corners are stored as given, not sorted into lower-left and upper-right.
            return new SheetRegion(r.X1.Value, r.Y1.Value, r.X2.Value, r.Y2.Value);
        }
    }
}

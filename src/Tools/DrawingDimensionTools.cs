/*
 * Adds dimensions and level marks to drawing views through two server tools. Each tool entry
 * parses an optional drawing handle and checks or builds its requests. It then hands them to a
 * private Execute method, all inside OutputToolRunner.Run. Each Execute method runs its stages
 * inside one gate.Run and alternates between the model service and the drawing service: the model
 * side resolves parts, the model path and a work-plane warning; the drawing side picks the view or
 * targets; the model side reads coordinates; and a last drawing call plans or commits. Dimension
 * requests without anchors go straight from the model path to that last drawing call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Adds a dimension or a level mark to a drawing view, planned in paper and view
/// space and committed inside a Tekla editor session (undoable, dryRun before
/// committing).
/// </summary>
[McpServerToolType]
public sealed class DrawingDimensionTools
{
    /// <summary>
    /// Drawing-side service: each call passes a stage label and a lambda that receives a handler
    /// for the drawing work.
    /// </summary>
    private readonly TeklaDrawingService drawingService;
    /// <summary>
    /// Model-side service, called between drawing calls because the anchor and level coordinates it
    /// reads depend on the view or targets chosen on the drawing side.
    /// </summary>
    private readonly TeklaModelService modelService;
    /// <summary>
    /// Each Execute method wraps its whole chain of model and drawing calls in one gate.Run, so the
    /// stages of one tool call go through this gate as a single unit.
    /// </summary>
    private readonly TeklaGate gate;
    private readonly ILogger<DrawingDimensionTools> logger;

    /// <summary>
    /// All four dependencies come from the caller and are stored as given; none is checked for null
    /// here.
    /// </summary>
    public DrawingDimensionTools(
        TeklaDrawingService drawingService, TeklaModelService modelService,
        TeklaGate gate, ILogger<DrawingDimensionTools> logger)
    {
        this.drawingService = drawingService;
        this.modelService = modelService;
        this.gate = gate;
        this.logger = logger;
    }

    /// <summary>
    /// Returns object because the single form and the batch form produce different result types;
    /// both run inside OutputToolRunner.Run with the logger and this tool name.
    /// </summary>
    [McpServerTool(Name = "obdedor_create_dimension",
        ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms("dimension a beam in a drawing, add a dimension line, overall length dimension, dimension chain between parts, measure distance on a drawing, dimension from the end of a girder to the secondary beams, straight dimension set")]
    [Description("Adds a dimension (or up to 50 with dimensions) to a view of the ACTIVE drawing (or drawingHandle). kind: straight, angle, radius or curved. dryRun defaults to TRUE: it returns every resolved point in view and sheet space and creates nothing; check them, then call again with dryRun=false. STRAIGHT: a chain of 2-50 points, EITHER anchors [{part, at: min|max|center|start|end}] (min/max/center: the part extent along the axis as seen in the view; start/end: a beam or column AS-BUILT end faces) OR tagged points, all in ONE space: {x, y, space: view, viewId} (model mm, NOT scaled) or {x, y, space: sheet} (paper mm; no part). distancePaperMm is PAPER mm whatever the view scale. ANGLE, RADIUS, CURVED: tagged points, or anchors at start/end only. angle: points = [vertex, point on ray 1, point on ray 2], or [vertex] plus directions; not 0 or 180 degrees. radius: 3 points on the arc (not in line), or 2 = [centre, point on the arc]. curved: points along the arc; arcPoints = 3 points defining it. One undo step, saved unless save=false. The result gives the computed angle or radius and, per object, the points and distance read back (distanceHonoured). Curved is not verified live: check the result in Tekla. Details: tekla://knowledge/drawing-tools.")]
    public object CreateDimension(
        [Description("[{part: GUID or Tekla ID, at: min|max|center|start|end}] (start/end = the as-built end faces); straight 2-50, other kinds start/end only. Give anchors OR points.")]
        IReadOnlyList<DimensionAnchorDto>? anchors = null,
        [Description("Tagged drawing points, all in one space: {x, y, space: view, viewId} (model mm) or {x, y, space: sheet} (paper mm). Give points OR anchors.")]
        IReadOnlyList<DrawingPointDto>? points = null,
        [Description("The view (id from obdedor_get_drawing_views). With anchors, omit it for the one view every anchor part is drawn in; view points must match it.")]
        int? viewId = null,
        [Description("Straight only: horizontal (default) | vertical | aligned (first point to last).")]
        string? axis = null,
        [Description("Straight only: above|below (horizontal), left|right (vertical), all four (aligned). Default above, else left.")]
        string? side = null,
        [Description("PAPER mm, 1-200, default 10. Straight: clearance beyond the point furthest towards the side (x view scale before Tekla gets it); angle: distance of the arc from the vertex; radius: offset of the text; curved: passed as is (paper mm).")]
        double distancePaperMm = 10,
        [Description("Dimension attributes file (saved dimension properties) to use. Default standard.")]
        string settings = "standard",
        [Description("Relative | Absolute | RelativeAndAbsolute. Omit for the settings file.")]
        string? dimensionType = null,
        [Description("NoArrow | FilledArrow | LineArrow | CircleArrow | FilledCircleArrow. Omit for the settings file.")]
        string? arrowhead = null,
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")]
        string? drawingHandle = null,
        [Description("Default TRUE: only resolve and return the points (view and sheet space); nothing is created. Set false to create.")]
        bool dryRun = true,
        [Description("Save the drawing after creating. Default true.")]
        bool save = true,
        [Description("straight (default) | angle | radius | curved.")]
        string? kind = null,
        [Description("Curved only: 3 tagged points defining the arc (not in line), same space and view as points. Omit to use the first, second and last of points.")]
        IReadOnlyList<DrawingPointDto>? arcPoints = null,
        [Description("Angle only: the two ray directions [{x: 1, y: 0}, {x: 0, y: 1}] in the space of the points; points then holds just the vertex.")]
        IReadOnlyList<DimensionDirectionDto>? directions = null,
        [Description("Curved only: orthogonal (default) | radial | both.")]
        string? curvedType = null,
        [Description("Curved radial only: Distance | Angle. Omit for the settings file.")]
        string? curvedMeasure = null,
        [Description("Angle only: AngleOnSide | Triangle | AngleAtVertex | TriangleWithDegrees | AngleOnSideGradian | AngleAtVertexGradian | TriangleWithGradians. Omit for the settings file.")]
        string? angleFormat = null,
        [Description("Batch form, max 50: items with the single form fields; a field left out takes this call value. Failed items are reported, the rest made.")]
        JsonElement? dimensions = null) =>
        OutputToolRunner.Run(logger, "obdedor_create_dimension", () =>
        {
            // When dimensions is present the batch form is used and the single-form validation
            // below is skipped; the single-form parameters then serve only as per-item defaults.
            if (dimensions is not null)
            {
                // For example, a batch item that gives only anchors takes axis, side,
                // distancePaperMm (10 unless the call sets it) and settings ("standard" unless
                // set) from this call.
                var defaults = new DimensionItemDto(anchors, points, viewId, axis, side,
                    distancePaperMm, settings, dimensionType, arrowhead, kind, arcPoints,
                    directions, curvedType, curvedMeasure, angleFormat);
                // BuildDimensions turns the JSON into the list of validated requests that the
                // batch executor numbers by position.
                var batch = DrawingBatchSpecs.BuildDimensions(dimensions, defaults);
                // A blank or whitespace handle becomes null and is passed down as no handle; any
                // other text must parse.
                var batchHandle = string.IsNullOrWhiteSpace(drawingHandle)
                    ? (ParsedDrawingHandle?)null
                    : DrawingHandles.Parse(drawingHandle);
                return ExecuteCreateDimensionBatch(batchHandle, batch, dryRun, save);
            }

            // Validation runs before the handle is parsed, so an invalid request is refused before
            // the handle or the gate are touched.
            var request = DrawingCreationValidation.ValidateDimension(
                anchors, points, viewId, axis, side, distancePaperMm, settings,
                dimensionType, arrowhead, kind, arcPoints, directions, curvedType,
                curvedMeasure, angleFormat);
            var handle = string.IsNullOrWhiteSpace(drawingHandle)
                ? (ParsedDrawingHandle?)null
                : DrawingHandles.Parse(drawingHandle);
            // Without this cast the lambda would return two unrelated types, the batch result
            // above and the single result here, and C# could infer no common return type; object
            // unifies them.
            return (object)ExecuteCreateDimension(handle, request, dryRun, save);
        });

    /// <summary>
    /// Unlike CreateDimension this tool has one path, so it returns its typed result directly.
    /// </summary>
    [McpServerTool(Name = "obdedor_add_level_marks",
        ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms("level mark, top of steel level, show the elevation of a beam in a section, add levels to the drawing, top of beam level in elevation, column base level, bottom level mark")]
    [Description("Adds a LEVEL MARK to each part in a view of the ACTIVE drawing (or the drawing named by drawingHandle, opened if needed), pointing at the centre of the top (at=\"top\") or bottom of the part's global box. With parts (model GUIDs or Tekla IDs), the marks go in viewId or the one view every part is drawn in (several or none is refused with the list). Omit parts to mark the Parts SELECTED in the drawing editor, each in its own view; that needs the drawing to be the active one. The server converts each point from global model coordinates into the view; offsetPaperMm {dx, dy} (PAPER mm, default 10, 5) places the text from that point. Each row reports levelMm (the global Z the mark should read), the points in view and sheet space and the mark's box read back after the commit (one Tekla undo step, saved unless save=false). A plan view and a non-global work plane are warned about. At most 100 marks and 60 s per call. Review with dryRun=true first. Verified live (2026-10-08) on a column top in a front view.")]
    public AddLevelMarksResultDto AddLevelMarks(
        [Description("Model part GUIDs or Tekla IDs, up to 100. Omit to use the drawing Parts selected in the drawing editor.")]
        IReadOnlyList<string>? parts = null,
        [Description("top | bottom of each part. Default top.")]
        string? at = "top",
        [Description("The view (id from obdedor_get_drawing_views). With parts, omit it to use the one view they are all drawn in; with the selection, only parts selected in this view are marked.")]
        int? viewId = null,
        [Description("Where the text sits relative to the point it marks, {dx, dy} in PAPER millimetres. Default {dx: 10, dy: 5}.")]
        PaperOffsetDto? offsetPaperMm = null,
        [Description("OrthogonalLeaderLine (default) | InclinedLeaderLine | ArrowWithoutLeaderLine | NoArrowNoLeaderLine.")]
        string subType = "OrthogonalLeaderLine",
        [Description("Level mark attributes file to use. Default standard.")]
        string settings = "standard",
        [Description("Optional text before the level value, e.g. 'TOS '.")]
        string? prefix = null,
        [Description("Optional text after the level value.")]
        string? postfix = null,
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")]
        string? drawingHandle = null,
        [Description("If true, only plan the marks and return the points; nothing is placed.")]
        bool dryRun = false,
        [Description("Save the drawing after placing. Default true.")]
        bool save = true) =>
        OutputToolRunner.Run(logger, "obdedor_add_level_marks", () =>
        {
            // dryRun defaults to false here, unlike CreateDimension, so a call that leaves it out
            // places the marks.
            var request = DrawingCreationValidation.ValidateLevelMarks(
                parts, at, viewId, offsetPaperMm, subType, settings, prefix, postfix);
            var handle = string.IsNullOrWhiteSpace(drawingHandle)
                ? (ParsedDrawingHandle?)null
                : DrawingHandles.Parse(drawingHandle);
            return ExecuteAddLevelMarks(handle, request, dryRun, save);
        });

    /// <summary>
    /// Appends ".model_path" to the stage label, so "obdedor_create_dimension" is logged as
    /// "obdedor_create_dimension.model_path".
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetModelPath(string operation) =>
        modelService.Execute(operation + ".model_path",
            ModelOutputOperations.GetModelPath);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private CreateDimensionResultDto ExecuteCreateDimension(
        ParsedDrawingHandle? handle, ValidatedDimensionRequest request,
        bool dryRun, bool save)
    {
        return gate.Run(() =>
        {
            // Without anchors the tagged points already name their space and view, so no parts are
            // resolved: only the model path is read, and the last call gets null anchors, a null
            // part id and no plane warning.
            if (request.Anchors is null)
            {
                var modelPath = GetModelPath("obdedor_create_dimension");
                return drawingService.Execute("obdedor_create_dimension",
                    handler => DimensionOperations.PlanOrCreate(handler, modelPath,
                        handle, request, null, null,
                        dryRun, save, null));
            }

            // One model call gathers the path, the part ids for the anchors and the work-plane
            // warning; the name modelPath2 is needed because a local named modelPath is declared
            // in the nested block above, and C# forbids reusing it in the enclosing scope.
            var (modelPath2, ids, planeWarning) = modelService.Execute("obdedor_create_dimension.resolve",
                model => (ModelOutputOperations.GetModelPath(model),
                    DimensionOperations.ResolveAnchorParts(model, request.Anchors),
                    DimensionOperations.WorkPlaneWarning(model)));
            // Picks the view every anchor part is drawn in, or checks the requested ViewId against
            // those parts; dryRun and the word "dimensioned" are passed on unchanged.
            var view = drawingService.Execute("obdedor_create_dimension.view",
                handler => DimensionOperations.FindCommonView(handler, modelPath2,
                    handle, ids, request.ViewId, dryRun, "dimensioned"));
            // Anchor points are read only after the view is known, because ReadAnchorPoints takes
            // that view; swapping these two steps would leave it no view to read against.
            var anchors = modelService.Execute("obdedor_create_dimension.anchors",
                model => DimensionOperations.ReadAnchorPoints(model, request, ids, view));
            // The record is copied with the view FindCommonView returned, so a request that
            // omitted viewId reaches PlanOrCreate with a concrete view; the original request is
            // left unchanged.
            var inView = request with { ViewId = view.ViewId };
            // ids[0], the first of the resolved part ids, goes in as the part argument together
            // with the anchor points read for the view.
            return drawingService.Execute("obdedor_create_dimension",
                handler => DimensionOperations.PlanOrCreate(handler, modelPath2,
                    handle, inView, anchors, ids[0],
                    dryRun, save, planeWarning));
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private DimensionBatchResultDto ExecuteCreateDimensionBatch(
        ParsedDrawingHandle? handle, IReadOnlyList<ValidatedDimensionRequest> requests,
        bool dryRun, bool save)
    {
        return gate.Run(() =>
        {
            // Each request is wrapped with its position, and the later stages receive this same
            // list and update its items rather than return new data.
            var items = requests.Select((request, index) =>
                new DimensionBatchItem(index, request)).ToList();
            string? planeWarning = null;
            string modelPath;
            // Model-side work is needed only if at least one item uses anchors; a batch of tagged
            // points reads just the model path.
            if (items.Any(i => i.HasAnchors))
            {
                (modelPath, planeWarning) = modelService.Execute("obdedor_create_dimension.resolve",
                    model =>
                    {
                        // Parts for every anchored item are resolved in a single model call,
                        // together with the path and the work-plane warning.
                        DimensionBatchOperations.ResolveAnchorParts(model, items);
                        return (ModelOutputOperations.GetModelPath(model),
                            DimensionOperations.WorkPlaneWarning(model));
                    });
                var path = modelPath;
                // Execute expects a result, so the lambda returns true after FindViews; the call
                // is skipped when no open item has anchors.
                if (items.Any(i => i.Open && i.HasAnchors))
                    drawingService.Execute("obdedor_create_dimension.view",
                        handler => { DimensionBatchOperations.FindViews(
                            handler, path, handle, items, dryRun); return true; });
                // Open is evaluated afresh after the view step, so the anchor read is skipped when
                // no open anchored item remains.
                if (items.Any(i => i.Open && i.HasAnchors))
                    modelService.Execute("obdedor_create_dimension.anchors",
                        model => DimensionBatchOperations.ReadAnchorPoints(model, items));
            }
            else modelPath = GetModelPath("obdedor_create_dimension");

            var finalPath = modelPath;
            // The last drawing call plans or commits every item and receives the plane warning,
            // which stays null when no item had anchors.
            return drawingService.Execute("obdedor_create_dimension",
                handler => DimensionBatchOperations.PlanOrCreate(handler, finalPath,
                    handle, items, dryRun, save, planeWarning));
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private AddLevelMarksResultDto ExecuteAddLevelMarks(
        ParsedDrawingHandle? handle, ValidatedLevelMarkRequest request,
        bool dryRun, bool save)
    {
        return gate.Run(() =>
        {
            // Left null for the selection case; FindTargets receives that null together with the
            // view id.
            IReadOnlyList<LevelMarkTarget>? resolved = null;
            string path;
            string? planeWarning;
            if (request.Parts is null)
            {
                // No parts given: the parts selected in the drawing editor are
                // marked, each in its own view.
                (path, planeWarning) = modelService.Execute("obdedor_add_level_marks.model_path",
                    model => (ModelOutputOperations.GetModelPath(model),
                        DimensionOperations.WorkPlaneWarning(model)));
            }
            else
            {
                // Copied to a local so the model lambda captures the part list directly.
                var parts = request.Parts;
                (path, resolved, planeWarning) = modelService.Execute(
                    "obdedor_add_level_marks.resolve",
                    model => (ModelOutputOperations.GetModelPath(model),
                        LevelMarkOperations.ResolveParts(model, parts),
                        DimensionOperations.WorkPlaneWarning(model)));
            }
            // Targets come from the drawing side whether parts were given or selected; each
            // carries an optional ModelId.
            var targets = drawingService.Execute("obdedor_add_level_marks.targets",
                handler => LevelMarkOperations.FindTargets(handler, path, handle,
                    resolved, request.ViewId, dryRun));
            // Only targets with a model id need a level, and duplicates are dropped: ModelIds 7,
            // 7, null and 9 give ids [7, 9].
            var ids = targets.Where(t => t.ModelId is not null)
                .Select(t => t.ModelId!.Value).Distinct().ToList();
            // With no ids the model call is skipped and an empty list is passed on, so
            // PlanOrCreate still runs with the targets.
            IReadOnlyList<LevelPoint> points = ids.Count == 0
                ? Array.Empty<LevelPoint>()
                : modelService.Execute("obdedor_add_level_marks.levels",
                    model => LevelMarkOperations.ReadLevelPoints(
                        model, ids, request.At));

            // The last drawing call joins the targets with the level points read for the requested
            // top or bottom, then plans or places the marks with the plane warning.
            return drawingService.Execute("obdedor_add_level_marks",
                handler => LevelMarkOperations.PlanOrCreate(handler, path, handle,
                    request, targets, points, dryRun, save, planeWarning));
        });
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using Point = Tekla.Structures.Geometry3d.Point;

namespace TeklaMcpServer.Services;

internal static class DimensionOperations
{
    public const string ToolName = "obdedor_create_dimension";

    private const double AtEndToleranceMm = 0.5;
    private const double DistanceTolerancePaperMm = 0.5;

    // Anti-runaway cap for the view lookup, on top of the wall-clock budget.
    private const int ViewLookupCap = 5000;

    // The wall-clock budget for one view lookup (ItemTimeBudget).
    internal static readonly TimeSpan ViewLookupBudget = TimeSpan.FromSeconds(30);

    /// <summary>A paper distance in the view's model units: paper mm times the view scale (1 when the scale is not positive).</summary>
    public static double ToTeklaDistance(double paperMm, double scale)
    {
        return paperMm * (scale > 0d ? scale : 1d);
    }

    /// <summary>
    /// What is left of the view lookup budget after <paramref name="elapsed"/>, never negative.
    /// </summary>
    internal static TimeSpan ViewLookupTimeLeft(TimeSpan elapsed)
    {
        return elapsed >= ViewLookupBudget ? TimeSpan.Zero : ViewLookupBudget - elapsed;
    }

    /// <summary>
    /// The refusal for an item whose view lookup found the batch budget spent by earlier items.
    /// </summary>
    internal static string BatchViewLookupSpent() =>
        "Not looked up: the "
        + ViewLookupBudget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)
        + " s this call has for finding the anchor parts' views were spent on earlier items. Pass viewId for this item (its parts are then checked in that view only;"
        + " obdedor_get_drawing_views lists the views), or send it in another call. Nothing was created for it.";

    /// <summary>Each anchor's model part id, resolving a part named twice only once (a wall's start and its end are the same part).</summary>
    public static IReadOnlyList<int> ResolveAnchorParts(
        Tekla.Structures.Model.Model model,
        IReadOnlyList<ValidatedAnchor> anchors
    )
    {
        var ids = new List<int>();
        var resolved = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var anchor in anchors)
        {
            if (!resolved.TryGetValue(anchor.Part, out var id))
            {
                id = ResolvePartId(model, anchor.Part, $"anchors[{anchor.Index.ToString(CultureInfo.InvariantCulture)}].part");
                resolved[anchor.Part] = id;
            }
            ids.Add(id);
        }
        return ids;
    }

    /// <summary>The positive id of a model part, or a plain ArgumentException naming it (never an empty message to Claude).</summary>
    internal static int ResolvePartId(Tekla.Structures.Model.Model model, string identifier, string name)
    {
        var obj = ModelEditOperations.Resolve(model, identifier, out var reason);
        if (obj == null)
        {
            throw new ArgumentException($"{name} '{identifier}': {reason} Nothing was done.");
        }
        if (obj is not Tekla.Structures.Model.Part)
        {
            throw new ArgumentException(
                $"{name} '{identifier}' is {ModelEditOperations.NotAPart(obj)} (beam, column, plate, ...)."
                    + " Only parts can be anchored. Nothing was done."
            );
        }
        return obj.Identifier.ID;
    }

    /// <summary>
    /// The one model view of the drawing that shows every anchor part, BY ITS MODEL representation -- never the label.
    /// Refuses, with the views each part is in, when no single view shows them all. The sheet itself is never an anchor
    /// view: parts are only drawn in model views.
    /// </summary>
    public static ChosenView FindCommonView(
        Tekla.Structures.Drawing.DrawingHandler handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        IReadOnlyList<int> modelIds,
        int? requestedViewId,
        bool dryRun,
        string verb
    )
    {
        var drawing = DrawingOperations.ResolveDrawingForModify(handler, modelPath, handle, verb, out _, dryRun, false);
        return FindCommonViewIn(drawing, modelIds, requestedViewId, null);
    }

    /// <summary>The view lookup over a drawing the caller already opened.
    /// <paramref name="seen"/> is the batch's model part id -> views map; a complete answer this item's walk finds for a part
    /// is recorded so the next item over the SAME drawing skips that part's walk.
    /// <paramref name="batchTimeLeft"/> is what is left of the batch's time: when it is spent, a viewId is checked in that view
    /// only and an item without one is refused; otherwise the walk gets that time instead of its own fresh budget.</summary>
    internal static ChosenView FindCommonViewIn(
        Tekla.Structures.Drawing.Drawing drawing,
        IReadOnlyList<int> modelIds,
        int? requestedViewId,
        Dictionary<int, Dictionary<int, View>>? seen,
        TimeSpan? batchTimeLeft = null
    )
    {
        // Only parts not already in the batch map count as still wanted. When every part is
        // cached, a spent or exhausted budget cannot refuse this item, because no walk is needed.
        var wanted = modelIds.Distinct().Where(id => seen == null || !seen.ContainsKey(id)).ToList();
        // The zero check comes before any walk. Once the batch's time is gone, even a short walk
        // would start with nothing left and stop at once.
        if (batchTimeLeft is { } batchLeft && batchLeft <= TimeSpan.Zero && wanted.Count > 0)
        {
            // The batch's time is already spent by earlier items: a viewId is checked in that view only, else the item is refused.
            int spentView = requestedViewId ?? throw new ArgumentException(BatchViewLookupSpent());
            return InRequestedViewOnly(drawing, modelIds, spentView);
        }

        var sheet = drawing.GetSheet();
        var viewsByPart = new Dictionary<int, Dictionary<int, View>>();
        // The item count cap always applies. The time is the batch's remainder when one is given,
        // otherwise a fresh 30 s budget.
        var budget = new ItemTimeBudget(ViewLookupCap, batchTimeLeft ?? ViewLookupBudget);

        foreach (var id in modelIds.Distinct())
        {
            // A part named twice is looked up once (a wall's start and its end are the same part).
            if (seen != null && seen.TryGetValue(id, out var cachedViews))
            {
                viewsByPart[id] = cachedViews;
                continue;
            }
            // Once the budget is exhausted, every later part's walk breaks on its first object and
            // records an empty or partial map. The check after the loop turns that into a refusal
            // rather than an "unplaced" error.
            viewsByPart[id] = ViewsShowing(sheet, id, budget);
            // Only a COMPLETE answer is recorded: a part whose walk hit the budget has the views it found, not all of them.
            if (seen != null && !budget.Exhausted)
            {
                seen[id] = viewsByPart[id];
            }
        }

        // A walk that stopped early only refuses when it was actually needed. If every part came
        // from the cache, wanted is empty and the lookup goes on.
        if (wanted.Count > 0 && budget.Exhausted)
        {
            // Only a timeout inside a batch falls back to the requested view. Hitting the item
            // count cap, or timing out with no batch, is refused outright.
            if (batchTimeLeft is { } left && budget.TimedOut)
            {
                // The batch's time ran out in this walk: a viewId is checked in that view only, else the item is refused.
                int exhaustedView = requestedViewId ?? throw new ArgumentException(BatchViewLookupSpent());
                return InRequestedViewOnly(drawing, modelIds, exhaustedView);
            }
            // A refusal, never a guess: a part the walk found NOTHING for may simply be in a view it was not reached in.
            throw new ArgumentException(
                $"Looking up the parts' views stopped early ({budget.DescribeExceeded("drawing objects")}); pass viewId explicitly. Nothing was done."
            );
        }

        // A walk that ran to completion and found no view for a part is definite: that part is not
        // drawn in any model view.
        var unplaced = viewsByPart.Where(p => p.Value.Count == 0).ToList();
        if (unplaced.Count > 0)
        {
            throw new ArgumentException(
                $"Model part {unplaced[0].Key.ToString(CultureInfo.InvariantCulture)} is not drawn in any model view of the drawing '{drawing.Mark}'."
                    + $" Current views: {DrawingViews.ListViews(drawing)}. Nothing was done."
            );
        }

        if (requestedViewId is { } wanted_)
        {
            var viewBase = DrawingViews.ResolveView(drawing, wanted_);
            if (viewBase is not View chosenView)
            {
                throw new ArgumentException(
                    $"viewId {wanted_.ToString(CultureInfo.InvariantCulture)} is {DrawingViews.Describe(viewBase)},"
                        + " not a model view: parts are only drawn in model views. Nothing was done."
                );
            }
            // viewsByPart holds every distinct id by this point, so the indexer cannot miss. The
            // check is against the maps, so a view id the walk never saw refuses as "not drawn".
            var missing = modelIds.Distinct().Where(id => !viewsByPart[id].ContainsKey(wanted_)).ToList();
            if (missing.Count > 0)
            {
                throw new ArgumentException(
                    $"Model part(s) {string.Join(", ", missing.Select(m => m.ToString(CultureInfo.InvariantCulture)))}"
                        + $" are not drawn in view {DrawingViews.Describe(chosenView)}. {DescribePartViews(viewsByPart)}"
                        + " Nothing was done."
                );
            }
            return ChosenView.From(chosenView);
        }

        // No viewId: the one view showing every part, or a refusal naming every part's views.
        var commonViews = viewsByPart.Values
            .Select(v => new HashSet<int>(v.Keys))
            .Aggregate((acc, next) =>
            {
                // The first part's set is the accumulator and is changed in place. That is
                // harmless because each set is a fresh copy of the keys.
                acc.IntersectWith(next);
                return acc;
            });

        if (commonViews.Count == 0)
        {
            throw new ArgumentException(
                $"No single view shows every part: {DescribePartViews(viewsByPart)}"
                    + " A dimension lies in ONE view: pick parts that are drawn together, or dimension each view separately."
                    + " Nothing was done."
            );
        }
        if (commonViews.Count > 1)
        {
            // Any part's map will do for describing the views. A view id in the intersection is a
            // key in every part's map.
            var any = viewsByPart.Values.First();
            var choices = commonViews.Select(id => DrawingViews.Describe(any[id]));
            throw new ArgumentException(
                $"Every part is drawn in {commonViews.Count.ToString(CultureInfo.InvariantCulture)} views: {string.Join("; ", choices)}."
                    + " Pass viewId to choose one (obdedor_get_drawing_views describes them). Nothing was done."
            );
        }

        // There is exactly one common view here. Its View object is taken from the first part's
        // map.
        return ChosenView.From(viewsByPart.Values.First()[commonViews.First()]);
    }

    /// <summary>
    /// The requested view, checked for the parts directly, or a refusal naming the parts it does not show.
    /// </summary>
    private static ChosenView InRequestedViewOnly(Tekla.Structures.Drawing.Drawing drawing, IReadOnlyList<int> modelIds, int wanted)
    {
        var viewBase = DrawingViews.ResolveView(drawing, wanted);
        if (viewBase is not View modelView)
        {
            throw new ArgumentException(
                $"viewId {wanted.ToString(CultureInfo.InvariantCulture)} is {DrawingViews.Describe(viewBase)},"
                    + " not a model view: parts are only drawn in model views. Nothing was done."
            );
        }
        // This checks each part directly in the one view, without walking the sheet, so it costs
        // one query per part and no budget.
        var missing = modelIds.Distinct().Where(id => FindInView(modelView, id) == null).ToList();
        if (missing.Count > 0)
        {
            throw new ArgumentException(
                $"Model part(s) {string.Join(", ", missing.Select(m => m.ToString(CultureInfo.InvariantCulture)))}"
                    + $" are not drawn in view {DrawingViews.Describe(modelView)}. Nothing was done."
            );
        }
        return ChosenView.From(modelView);
    }

    /// <summary>Every model view of <paramref name="sheet"/> that shows model object <paramref name="modelId"/>, keyed by the view's id.</summary>
    internal static Dictionary<int, View> ViewsShowing(ContainerView sheet, int modelId, ItemTimeBudget budget)
    {
        var result = new Dictionary<int, View>();
        // Querying the sheet yields the part's drawn objects across all of its views. Each
        // object's own view tells which views show the part.
        var objects = sheet.GetModelObjects(new Identifier(modelId));
        while (objects.MoveNext())
        {
            // Every visited drawing object counts against the budget, whether or not it yields a view.
            if (!budget.TryTakeItem())
            {
                // When the budget runs out, the views found so far are returned. The caller
                // detects this through budget.Exhausted and does not cache the result.
                break;
            }
            if (objects.Current is not DrawingObject entity)
            {
                continue;
            }
            try
            {
                // A drawn object whose view is the sheet, or whose view has no readable id, is
                // skipped. Only identified model views can be chosen.
                if (entity.GetView() is View view
                    && !DrawingViews.IsSheet(view)
                    && DrawingViews.TryGetId(view) is { } viewId)
                {
                    // Several drawn objects of the same part in one view collapse onto a single
                    // key.
                    result[viewId] = view;
                }
            }
            catch (Exception)
            {
                // One entity with an unreadable view does not hide the others.
            }
        }
        return result;
    }

    /// <summary>Each part's views as a readable list, for refusals: `Part 5 is in: Vista lateral 1:15; Vista lateral 1:12.`</summary>
    private static string DescribePartViews(Dictionary<int, Dictionary<int, View>> viewsByPart)
        => string.Join(" ", viewsByPart.Select(p => $"Part {p.Key.ToString(CultureInfo.InvariantCulture)} is in: "
            + (p.Value.Count == 0 ? "no model view" : string.Join("; ", p.Value.Values.Select(DrawingViews.Describe))) + "."));

    /// <summary>
    /// The drawn representation of <paramref name="modelId"/> in <paramref name="view"/>: a drawn Part where the view shows one,
    /// otherwise the first drawn model object for it. Parts first.
    /// </summary>
    internal static Tekla.Structures.Drawing.ModelObject? FindInView(ViewBase view, int modelId)
    {
        Tekla.Structures.Drawing.ModelObject? fallback = null;
        var objects = view.GetModelObjects(new Identifier(modelId));
        while (objects.MoveNext())
        {
            // A drawn Part wins even when a non-Part object came earlier. The fallback keeps only
            // the first ModelObject seen.
            if (objects.Current is Tekla.Structures.Drawing.Part part)
            {
                return part;
            }
            fallback ??= objects.Current as Tekla.Structures.Drawing.ModelObject;
        }
        return fallback;
    }

    /// <summary>
    /// Each anchor as a model-space point: a part anchor's point on the part's view-aligned box (nearest side, min, max or centre),
    /// or a beam's start/end anchor on its as-built end face projected onto the reference line.
    /// </summary>
    public static IReadOnlyList<GlobalDrawingAnchor> ReadAnchorPoints(
        Tekla.Structures.Model.Model model,
        ValidatedDimensionRequest request,
        IReadOnlyList<int> modelIds,
        ChosenView view
    )
    {
        // Read in GLOBAL coordinates for the whole pass: the points are converted into the view's coordinates later.
        return GlobalPlane.Run(model, () => ReadAnchorPointsInGlobal(model, request, modelIds, view));
    }

    /// <summary>
    /// The point readback's body, run under the GLOBAL work plane by <see cref="ReadAnchorPoints"/>.
    /// </summary>
    internal static IReadOnlyList<GlobalDrawingAnchor> ReadAnchorPointsInGlobal(
        Tekla.Structures.Model.Model model,
        ValidatedDimensionRequest request,
        IReadOnlyList<int> modelIds,
        ChosenView view
    )
    {
        // One read per DISTINCT part: a wall's start and end BOTH reference the wall, so its box is measured once.
        var coordinateSystem = view.ToCoordinateSystem();
        var inverse = MatrixFactory.FromCoordinateSystem(coordinateSystem);
        var painted = new Dictionary<int, Tekla.Structures.Model.Part>();
        var axisBoxes = new Dictionary<int, (Point Min, Point Max)>();
        // A beam's two as-built end faces, measured once per beam.
        var asBuiltEnds = new Dictionary<int, AsBuiltEnds>();

        var points = new List<GlobalDrawingAnchor>();
        // Anchors arrive already validated (ValidatedDimensionRequest.ValidateAnchor), so Part/At/Index are non-null.
        for (var i = 0; i < request.Anchors!.Count; i++)
        {
            var anchor = request.Anchors[i];
            var modelId = modelIds[i];
            var name = $"anchors[{anchor.Index.ToString(CultureInfo.InvariantCulture)}]";

            // The model part is selected once per id, and later anchors on the same part reuse it.
            if (!painted.TryGetValue(modelId, out var part))
            {
                part = model.SelectModelObject(new Identifier(modelId)) as Tekla.Structures.Model.Part
                    ?? throw new ArgumentException($"{name}: model part {modelId.ToString(CultureInfo.InvariantCulture)}"
                        + " could not be read again. Nothing was done.");
                painted[modelId] = part;
            }
            var provenance = $"anchor {anchor.Index.ToString(CultureInfo.InvariantCulture)}: part {modelId.ToString(CultureInfo.InvariantCulture)} {anchor.At}";

            // start and end only exist for a Beam. Every other anchor falls through to the
            // view-aligned box.
            if (anchor.At is "start" or "end")
            {
                if (part is not Tekla.Structures.Model.Beam beam)
                {
                    throw new ArgumentException($"{name}.at '{anchor.At}': part {modelId.ToString(CultureInfo.InvariantCulture)}"
                        + $" is a {part.GetType().Name}, which has no start and end. Use min, max or center. Nothing was done.");
                }
                if (!asBuiltEnds.TryGetValue(modelId, out var ends))
                {
                    ends = ReadAsBuiltEnds(model, beam, name);
                    asBuiltEnds[modelId] = ends;
                }
                // The as-built end face on the reference line, with how far it lies from the reference-line end.
                var atEnd = anchor.At == "start";
                var point = atEnd ? ends.Start : ends.End;
                var shift = atEnd ? ends.StartShift : ends.EndShift;
                // Anything under 0.5 mm counts as sitting on the reference-line end. For example,
                // a shift of -12.3 reads "12.3 mm inside the reference-line end".
                var driver = System.Math.Abs(shift) < AtEndToleranceMm
                    ? $"at the reference-line {anchor.At}"
                    : FormattableString.Invariant(
                        $"{System.Math.Abs(shift):0.#} mm {(shift < 0 ? "inside" : "beyond")} the reference-line {anchor.At}"
                    );
                points.Add(new GlobalDrawingAnchor(
                    $"{provenance} (as-built end face, {driver})",
                    point.X,
                    point.Y,
                    point.Z
                ));
                continue;
            }

            if (!axisBoxes.TryGetValue(modelId, out var box))
            {
                // MIN/MAX/CENTER read the part's box in the VIEW's own axes.
                box = ReadViewAlignedBox(model, part, coordinateSystem, name);
                axisBoxes[modelId] = box;
            }

            // The box point is in view-local coordinates. The inverse matrix maps it back to
            // global, the frame every anchor is returned in.
            var pointAt = AnchorInView(box, anchor.At, request.Axis, request.Side);
            var global = inverse.Transform(pointAt);
            points.Add(new GlobalDrawingAnchor(provenance, global.X, global.Y, global.Z));
        }

        return points;
    }

    /// <summary>
    /// A beam's two as-built end faces projected onto its reference line, and how far each lies beyond its reference-line end
    /// (negative: inside).
    /// </summary>
    private sealed record AsBuiltEnds(Vec3 Start, Vec3 End, double StartShift, double EndShift);

    /// <summary>
    /// A beam's as-built end faces (<see cref="MemberFrameOperations.Measure"/>) projected onto its reference line, with each
    /// face's distance beyond the reference-line end it belongs to.
    /// </summary>
    private static AsBuiltEnds ReadAsBuiltEnds(
        Tekla.Structures.Model.Model model,
        Tekla.Structures.Model.Beam beam,
        string name
    )
    {
        var frame = MemberFrameOperations.Measure(model, beam, name);
        var start = new Vec3(beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z);
        var end = new Vec3(beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z);
        var axis = end - start;
        // A zero-length reference line has no direction, and normalizing it would divide by about
        // zero.
        if (axis.Length < 1e-6)
        {
            throw new ArgumentException($"{name}: the beam's reference line has no length (start and end coincide). Nothing was done.");
        }
        var direction = axis.Normalized();

        // This projects a face point onto the infinite reference line. The face may lie before the
        // start or past the end.
        Vec3 OnLine(Vec3 face) => start + direction * (face - start).Dot(direction);

        var startFace = OnLine(frame.StartFace);
        var endFace = OnLine(frame.EndFace);
        // The start shift is measured along the reversed direction, so it is positive beyond the
        // start. For example, start at x=0, direction +x, face at x=-20 gives a shift of +20,
        // meaning beyond.
        var startShift = (startFace - start).Dot(-direction);
        // The end shift is positive past the end. For example, end at x=6000 with the face at
        // x=5980 gives -20, meaning 20 mm inside.
        var endShift = (endFace - end).Dot(direction);
        return new AsBuiltEnds(startFace, endFace, startShift, endShift);
    }

    /// <summary>
    /// The part's solid extent in the view's own coordinate system: the solid is read under a work plane set to the view's
    /// coordinate system, and its box read back in those local coordinates.
    /// </summary>
    private static (Point Min, Point Max) ReadViewAlignedBox(
        Tekla.Structures.Model.Model model,
        Tekla.Structures.Model.Part part,
        CoordinateSystem display,
        string name
    )
    {
        // The solid is read under a temporary work plane equal to the view's system. Its min and
        // max then form an axis-aligned box in the view's axes, not the global ones.
        return GlobalPlane.WithLocalPlane(model, new TransformationPlane(display), $"{name}'s view plane", () =>
        {
            var painted = part.GetSolid()
                ?? throw new ArgumentException($"{name}: the part has no solid geometry (GetSolid returned null). Nothing was done.");
            if (!painted.IsValid())
            {
                throw new ArgumentException($"{name}: the part's solid is not valid, so its extent cannot be measured. Nothing was done.");
            }
            var converted = painted.MinimumPoint;
            return (new Point(converted.X, converted.Y, converted.Z), new Point(painted.MaximumPoint.X, painted.MaximumPoint.Y, painted.MaximumPoint.Z));
        });
    }

    /// <summary>The anchor point on a view-aligned box: MIN/MAX/CENTER along the axis, the nearest side's plane across it, the depth centre.</summary>
    private static Point AnchorInView(
        (Point Min, Point Max) box,
        string? at,
        string axis,
        string side
    )
    {
        // Any value of at other than min or max, including center, takes the midpoint.
        double Along(double min, double max) => at switch
        {
            "min" => min,
            "max" => max,
            _ => (min + max) / 2d,
        };

        // Depth is always the box's middle. For example, Z from 0 to 300 gives 150.
        var height = (box.Min.Z + box.Max.Z) / 2d;
        // A vertical line measures along Y and sits at the left or right X side. A horizontal line
        // measures along X and sits at the top unless the side is "below".
        return axis == "vertical"
            ? new Point(side == "right" ? box.Max.X : box.Min.X, Along(box.Min.Y, box.Max.Y), height)
            : new Point(Along(box.Min.X, box.Max.X), side == "below" ? box.Min.Y : box.Max.Y, height);
    }

    /// <summary>
    /// Decode, measure and -- unless a dry run -- create one dimension set, then commit (and save when asked) through
    /// <see cref="DrawingWrites.CommitAndSave"/>.
    /// </summary>
    public static CreateDimensionResultDto PlanOrCreate(
        Tekla.Structures.Drawing.DrawingHandler handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        ValidatedDimensionRequest request,
        IReadOnlyList<GlobalDrawingAnchor>? anchors,
        int? associatedModelId,
        bool dryRun,
        bool save,
        string? workPlaneWarning
    )
    {
        var drawing = DrawingOperations.ResolveDrawingForModify(
            handler,
            modelPath,
            handle,
            "dimensioned",
            out var handleText,
            dryRun,
            false
        );
        return PlanOrCreateIn(drawing, handleText, request, anchors, associatedModelId, dryRun, workPlaneWarning).Complete(
            () => DrawingWrites.CommitAndSave(handler, drawing, ToolName, save)
        );
    }

    /// <summary>The dimension's decode, measure and creation against an already-resolved drawing; the commit is the caller's.</summary>
    internal static PendingDrawingWrite<CreateDimensionResultDto> PlanOrCreateIn(
        Tekla.Structures.Drawing.Drawing drawing,
        string handleText,
        ValidatedDimensionRequest request,
        IReadOnlyList<GlobalDrawingAnchor>? anchors,
        int? associatedModelId,
        bool dryRun,
        string? workPlaneWarning
    )
    {
        var sheet = drawing.GetSheet();

        var warnings = new List<string>();
        if (workPlaneWarning != null)
        {
            warnings.Add(workPlaneWarning);
        }

        // The interpretation: model view and planar points (anchors converted into the view, or the given points verbatim).
        ViewBase point0View;
        List<PlannedDimensionPoint> points;
        if (anchors != null)
        {
            // ViewId is expected to be set by the anchor path. The view is looked up again because
            // it may have changed or been removed since it was chosen.
            var modelView = DrawingViews.ResolveView(drawing, request.ViewId!.Value) as View
                ?? throw new ArgumentException(
                    $"The chosen view {DrawingViews.Describe(DrawingViews.ResolveView(drawing, request.ViewId.Value))}"
                        + " is not a model view any more. Nothing was done."
            );
            if (!DrawingWrites.TrySelect(modelView, out var modelViewSelectError))
            {
                // A view that cannot be read back from the drawing database cannot place the anchors.
                throw new ArgumentException(
                    $"The view {DrawingViews.Describe(modelView)} could not be read from the drawing database"
                        + $" ({modelViewSelectError}), so the anchors cannot be placed in it. Nothing was done."
                );
            }
            point0View = modelView;
            points = anchors
                .Select(anchor =>
                {
                    var sheetPoint = DrawingViews.GlobalToView(modelView, new Point(anchor.X, anchor.Y, anchor.Z));
                    return new PlannedDimensionPoint(anchor.Source, sheetPoint.X, sheetPoint.Y, sheetPoint.Z);
                })
                .ToList();
        }
        else
        {
            var given = request.Points!;
            // Given points sit in the first point's space, either the sheet or its view, and Z is
            // forced to 0 on the plane.
            point0View = given[0].IsSheet ? sheet : DrawingViews.ResolveView(drawing, given[0].ViewId!.Value);
            points = given.Select((p, i) => new PlannedDimensionPoint($"points[{i.ToString(CultureInfo.InvariantCulture)}]", p.X, p.Y, 0d)).ToList();
        }

        if (request.Kind != "straight")
        {
            return ArcDimensionOperations.PlanOrCreate(drawing, sheet, handleText, point0View, points, request, anchors != null, dryRun, warnings);
        }

        var plan = DrawingCreationValidation.Plan(points, request.Axis, request.Side);
        var viewId = DrawingViews.TryGetId(point0View);
        var up = new DrawingSpacePointDto(DrawingViews.IsSheet(point0View) ? "sheet" : "view", DrawingViews.IsSheet(point0View) ? null : viewId, plan.UpX, plan.UpY);

        // The sheet is at 1:1. A view scale that is missing, zero or negative refuses, because the
        // paper distance cannot be converted.
        var scale = DrawingViews.IsSheet(point0View) ? 1d : DrawingViews.TryGetScale(point0View);
        if (scale is not > 0)
        {
            throw new ArgumentException(
                $"The scale of {DrawingViews.Describe(point0View)} could not be read, so distancePaperMm"
                    + " cannot be converted into the view's units (Tekla takes the dimension distance in model mm)."
                    + " Nothing was done."
            );
        }
        var passedDistance = DrawingCreationValidation.DistanceFromFirstPoint(plan, request.DistancePaperMm, scale.Value);
        // The 0.05 paper mm slack keeps rounding noise from raising the not-in-line warning.
        if (passedDistance > request.DistancePaperMm + 0.05)
        {
            // The points override the clearance: say so, never silently.
            warnings.Add(
                $"The points are not in line across the axis, so the clearance asked of Tekla (measured from the first point) is {passedDistance.ToString("0.#", CultureInfo.InvariantCulture)}"
                    + $" paper mm: the requested {request.DistancePaperMm.ToString("0.#", CultureInfo.InvariantCulture)} beyond the point furthest towards the line."
            );
        }
        // For example, 10 paper mm at a 1:20 view is 200 model mm, the value passed to
        // CreateDimensionSet.
        var distanceModel = ToTeklaDistance(passedDistance, scale.Value);

        // The per-point report: view space (always), sheet mm, and whether each lands inside the view's frame on the sheet.
        DrawingBoxDto? frame = null;
        var paperUnmeasured = false;
        if (!DrawingViews.IsSheet(point0View))
        {
            try
            {
                frame = DrawingViews.SheetFrame(point0View);
                // A frame that cannot be read leaves it null without setting paperUnmeasured. The
                // inside-frame check is then skipped silently.
                paperUnmeasured = frame == null;
            }
            catch (Exception)
            {
            }
        }
        var rows = new List<DimensionPointResultDto>();
        var outside = 0;
        foreach (var planned in plan.Points)
        {
            var viewPoint = new Point(planned.X, planned.Y, planned.Z);
            DrawingSpacePointDto? sheetPoint = null;
            try
            {
                var onSheet = DrawingViews.ViewToSheet(sheet, point0View, viewPoint);
                sheetPoint = DrawingViews.SheetPoint(onSheet);
                // A point is counted as outside only when a frame was read. A failed conversion is
                // not counted, only warned about.
                if (frame != null && !DrawingViews.Contains(frame, onSheet))
                {
                    outside++;
                }
            }
            catch (Exception conversionException)
            {
                warnings.Add($"{planned.Source}: converting to the sheet failed ({conversionException.Message}).");
            }
            rows.Add(new(planned.Source, DrawingViews.TagPoint(point0View, viewPoint), sheetPoint, planned.Z));
        }
        if (outside > 0)
        {
            warnings.Add(
                $"{outside.ToString(CultureInfo.InvariantCulture)} point(s) land outside the view's frame on the sheet: check the view and anchors."
            );
        }
        else if (paperUnmeasured)
        {
            warnings.Add(
                "Whether the points lie inside the view's frame was not checked: the view's paper frame has no size"
                    + " (a closed drawing reports a zero box for every view; on an open drawing a zero box is a view Tekla does not print)."
            );
        }
        if (plan.Merged > 0)
        {
            warnings.Add(
                $"{plan.Merged.ToString(CultureInfo.InvariantCulture)} point(s) were dropped as within 0.5"
                    + " mm of the previous one along the axis."
            );
        }

        var description = DrawingViews.Describe(point0View);
        var asBuilt = anchors != null
            && plan.Points.Any(p => p.Source.Contains("as-built end face"))
            ? " start/end anchors are the AS-BUILT end faces on the reference line (fittings and cuts included);"
                + " each such point's source says how far it lies from the reference-line end."
            : string.Empty;

        // A dry run returns before the attributes and the creation, so nothing is written and
        // there is no commit step.
        if (dryRun)
        {
            return PendingDrawingWrite<CreateDimensionResultDto>.Done(Result(
                true, null, null, null, null, null, committed: false, saved: false,
                $"DRY RUN: nothing was created. A {request.Axis} dimension set of {rows.Count} point(s) would go in {description}, its line {request.DistancePaperMm.ToString(CultureInfo.InvariantCulture)}"
                    + $" paper mm {request.Side} the point furthest that way (passed to Tekla as {distanceModel.ToString("0.#", CultureInfo.InvariantCulture)} model mm at 1:{scale.Value.ToString("0.###", CultureInfo.InvariantCulture)},"
                    + " the unit CreateDimensionSet takes, verified live). Points are listed in view space (model mm) and on the sheet (paper mm)."
                    + asBuilt
                    + " Check them, then repeat with dryRun=false."
            ));
        }

        StraightDimensionSet.StraightDimensionSetAttributes attributes;
        if (associatedModelId != null)
        {
            var modelPart = FindInView(point0View, associatedModelId.Value)
                ?? throw new ArgumentException(
                    $"Model part {associatedModelId.Value.ToString(CultureInfo.InvariantCulture)} is no longer drawn in {description}. Nothing was created."
                );
            attributes = new StraightDimensionSet.StraightDimensionSetAttributes(modelPart, request.Settings);
        }
        else
        {
            try
            {
                attributes = new StraightDimensionSet.StraightDimensionSetAttributes(null, request.Settings);
            }
            catch (Exception ex)
            {
                return PendingDrawingWrite<CreateDimensionResultDto>.Done(Result(
                    false, null, null, null, null, null, committed: false, saved: false,
                    $"Tekla refused the attributes for an UNASSOCIATED dimension (StraightDimensionSetAttributes(null, '{request.Settings}') threw {ex.GetType().Name}: {ex.Message})."
                        + " Dimensions from given points are not yet live-verified; use anchors (model parts) instead. Nothing was created or committed."
                ));
            }
            warnings.Add("Built from given points, so the dimension is not associated with a part: it will not follow the model when the drawing updates.");
        }
        if (request.DimensionType is { } typeName)
        {
            // Enum.Parse is case-sensitive here and throws on an unknown name. The names are
            // assumed to be validated upstream.
            attributes.DimensionType = (DimensionSetBaseAttributes.DimensionTypes)Enum.Parse(typeof(DimensionSetBaseAttributes.DimensionTypes), typeName);
        }
        if (request.Arrowhead is { } headName)
        {
            attributes.Arrowhead.Head = (ArrowheadTypes)Enum.Parse(typeof(ArrowheadTypes), headName);
        }

        var pointList = new PointList();
        foreach (var planned in plan.Points)
        {
            pointList.Add(new Point(planned.X, planned.Y, planned.Z));
        }

        // The up vector is planar, with Z 0, and the distance is in model mm, not paper mm.
        var set = new StraightDimensionSetHandler().CreateDimensionSet(
            point0View,
            pointList,
            new Vector(plan.UpX, plan.UpY, 0d),
            distanceModel,
            attributes
        );
        if (set == null)
        {
            return PendingDrawingWrite<CreateDimensionResultDto>.Done(Result(
                false, null, null, null, null, null, committed: false, saved: false,
                $"CreateDimensionSet returned null: Tekla did not create the dimension set, and nothing was committed. Check the settings name '{request.Settings}' and that the points are distinct in {description}."
            ));
        }

        // The provenance tag marks the set as created by this tool.
        var tagged = DrawingProvenance.TryTag(set, out var tagError);

        // The read-back, warnings and ids are gathered after the caller's commit, so the result
        // reports the committed state.
        return PendingDrawingWrite<CreateDimensionResultDto>.AfterCommit(commit =>
        {
            int? setId = DrawingViews.TryGetId(set);
            double? readBack = null;
            bool? honoured = null;
            // Read back in the request's units: StraightDimensionSet.Distance is in model mm, so it is divided by the view scale.
            if (DrawingWrites.TryReadBack(set, () => set.Distance, out var storedDistance, out var distanceReadError))
            {
                // For example, a stored 200 model mm at 1:20 reads back as 10 paper mm. It is
                // compared with the passed distance within 0.5 mm.
                readBack = storedDistance / scale.Value;
                honoured = Math.Abs(readBack.Value - passedDistance) <= DistanceTolerancePaperMm;
                if (honoured == false)
                {
                    warnings.Add(
                        $"Tekla stored a distance of {storedDistance.ToString("0.##", CultureInfo.InvariantCulture)} model mm"
                            + $" ({readBack.Value.ToString("0.##", CultureInfo.InvariantCulture)} paper mm), not the {distanceModel.ToString("0.##", CultureInfo.InvariantCulture)} passed (from the first point). "
                            + DrawingCreationValidation.DistanceNotHonouredCause(ReadPlacing(set), request.Settings)
                    );
                }
            }
            else
            {
                warnings.Add($"The distance could not be read back: {distanceReadError}");
            }
            if (!tagged)
            {
                warnings.Add($"The MCP_CREATED provenance tag was not written ({tagError}); the dimension set itself was created.");
            }

            return Result(
                true, setId, readBack, honoured, tagged, tagError, commit.Committed, commit.Saved,
                $"Created a {request.Axis} dimension set (id {setId?.ToString(CultureInfo.InvariantCulture) ?? "?"}) of {rows.Count} point(s) in {description},"
                    + $" its line {request.DistancePaperMm.ToString(CultureInfo.InvariantCulture)} paper mm {request.Side} the points ({distanceModel.ToString("0.#", CultureInfo.InvariantCulture)} model mm passed to Tekla, the unit"
                    + " it takes, verified live). " + commit.Describe() + asBuilt + " Check in Tekla that the anchors land on the part where expected;"
                    + " select it there and delete it if it is wrong."
            );
        });

        CreateDimensionResultDto Result(
            bool success,
            int? setId,
            double? readBack,
            bool? honoured,
            bool? tagged,
            string? tagError,
            bool committed,
            bool saved,
            string message
        ) => new(
            DrawingHandle: handleText,
            Mark: drawing.Mark,
            DryRun: dryRun,
            Success: success,
            ViewId: viewId,
            View: description,
            Axis: request.Axis,
            Side: request.Side!,
            UpDirection: up,
            DistancePaperMm: request.DistancePaperMm,
            DistanceFromFirstPointPaperMm: passedDistance,
            DistanceModelMm: distanceModel,
            Points: rows,
            MergedPoints: plan.Merged,
            DimensionSetId: setId,
            DistanceReadBackPaperMm: readBack,
            DistanceHonoured: honoured,
            Tagged: tagged,
            TagError: tagError,
            Committed: committed,
            Saved: saved,
            Warnings: warnings.Count == 0 ? null : warnings,
            Message: message
        );
    }

    /// <summary>The set's placing as Tekla stored it, or null when the attributes are unreadable.</summary>
    private static string? ReadPlacing(StraightDimensionSet set)
    {
        try
        {
            // The null-conditionals cover missing attributes. The catch covers a property read
            // that throws, and both give null.
            return set.Attributes?.Placing?.Placing.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A warning when Tekla's work plane is not the global one the anchors were read in (null when it is).</summary>
    internal static string? WorkPlaneWarning(Tekla.Structures.Model.Model model)
    {
        try
        {
            var plane = model.GetWorkPlaneHandler().GetCurrentTransformationPlane();
            // A plane that cannot be read gives no warning, the same as a global plane.
            return GaDrawingOperations.IsGlobal(plane)
                ? null
                : "Your Tekla work plane is not the global one. The model points were read in global coordinates;"
                    + " View.Insert does not depend on the work plane (live, --probe-ga-drawing), but whether a"
                    + " view's coordinate system is READ in your work plane is not yet verified: check the result,"
                    + " or set the work plane to global in Tekla to be safe.";
        }
        catch (Exception)
        {
            return null;
        }
    }
}

#nullable disable
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Part = Tekla.Structures.Drawing.Part;

namespace TeklaMcpServer.Services;

/// <summary>
/// In-Tekla probe for drawing object creation. Everything
/// dvx_add_* will create — dimensions, marks, text, level marks and the MCP_CREATED tag — goes
/// through the <see cref="Tekla.Structures.Drawing"/> API, which the server tests cannot cover:
/// every suite case skips with no drawing open, so the first machine to run
/// <c>dvx_add_dimensions</c> / <c>dvx_add_marks</c> / <c>dvx_add_text</c> /
/// <c>obdedor_add_level_marks</c> would otherwise be a real deliverable. The probe creates one
/// throwaway object of each kind on the active drawing, reads it back, saves and reopens the
/// drawing, and deletes what it created (unless asked to keep it, via <c>=keep</c>).
/// </summary>
public static class DrawingCreateProbe
{
    /// <summary>Command-line flag that switches the probe on.</summary>
    public const string Flag = "--probe-drawing-create";

    /// <summary>
    /// What the probe needs from the drawing the user had open: the part it creates against and the
    /// view it is seen in. Entity ids, not references — after the user hands the active drawing over
    /// the reference can be stale, and the creation step re-finds everything by id.
    /// </summary>
    private sealed record ProbeTarget(
        string DrawingMark,
        int PartId,
        int ViewId,
        int ModelId,
        double Scale,
        double[] Origin,
        double[] AxisX,
        double[] AxisY);

    /// <summary>
    /// The selected part's geometry: its two ends in the VIEW plane (which the create-a-point API
    /// expects) and the same two points read in the GLOBAL model frame. The two frames differ for a
    /// view looking along -Y (e.g. view Top 2).
    /// </summary>
    private sealed record BeamPoints(
        double[] ViewStart,
        double[] ViewEnd,
        double[] GlobalStart,
        double[] GlobalEnd);

    /// <summary>One object the probe created, so step 6 can save and check it and step 7 can remove it.</summary>
    private sealed class Created
    {
        public Created(string kind, DrawingObject obj)
        {
            Kind = kind;
            Obj = obj;
        }

        public string Kind { get; }

        public DrawingObject Obj { get; set; }

        public int? Id { get; set; }
    }

    /// <summary>
    /// Entry point. Three phases, one transaction each: read the target (a read operation), check
    /// the beam in the model, then create and read back. When <paramref name="argument"/> ends with
    /// <c>=keep</c> the created objects are left in the drawing; otherwise they are deleted at the end.
    /// </summary>
    public static int Run(
        TeklaModelService modelService,
        TeklaDrawingService drawingService,
        string argument)
    {
        // The flag doubles as "keep": only a trailing "=keep" (any case) leaves the created
        // objects in the drawing; any other argument deletes them in step 7.
        var create = argument.EndsWith("=keep", System.StringComparison.OrdinalIgnoreCase);
        var lines = new List<string>
        {
            "WRITES to the active drawing - use a scratch drawing. Drawing creation probe "
                + "(drawing-design §8 P-B). Select exactly one drawing Part (a beam) inside a View "
                + "before running this." + (create ? " =keep: the created objects are NOT deleted at the end." : string.Empty),
        };

        try
        {
            var target = ReadTarget(drawingService, lines);
            if (target is not null)
            {
                // Stays null when the model read throws, so the creation phase can still run
                // without beam geometry.
                BeamPoints points = null;
                try
                {
                    points = ReadBeamPoints(modelService, target, lines);
                }
                catch (System.Exception exception)
                {
                    lines.Add($"model read THREW {exception.GetType().Name}: {exception.Message}");
                }

                // Create still runs when the model read fails or the part is not a Beam; with
                // points null it skips the dimensions and places the text and level marks on the
                // view centre instead.
                lines.AddRange(Create(drawingService, target, points, create));
            }

            return DrawingProbe.Emit(lines, "drawing-create");
        }
        catch (System.Exception exception)
        {
            // Any exception outside the guarded steps still emits the lines gathered so far, then
            // returns 1 whatever Emit returns.
            lines.Add($"Drawing create probe FAILED: {exception}");
            DrawingProbe.Emit(lines, "drawing-create");
            return 1;
        }
    }

    /// <summary>
    /// Finds the active drawing, its selected Part and the Part's view, and reads everything a
    /// creating step needs OUT of that transaction (ids and plain doubles), because the transaction
    /// owns the drawing and forgets it on Dispose.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ProbeTarget ReadTarget(TeklaDrawingService drawingService, List<string> lines)
    {
        return drawingService.Execute("probe-drawing-create.target", handler =>
            ReadTargetCore(handler, lines));
    }

    private static ProbeTarget ReadTargetCore(
        Tekla.Structures.Drawing.DrawingHandler handler, List<string> lines)
    {
        var drawing = handler.GetActiveDrawing();
        if (drawing is null)
        {
            lines.Add("No drawing is open in the drawing editor. Open a scratch drawing, select "
                + "one beam, and run this again.");
            return null;
        }

        lines.Add($"active drawing: mark='{drawing.Mark}' name='{drawing.Name}' "
            + $"sheetId={DrawingViews.TryGetId(drawing.GetSheet())}");

        // Only drawing Parts count; other selected objects are filtered out, so a Part plus a mark
        // still counts as one.
        var parts = DrawingOperations.ReadSelection(handler).OfType<Part>().ToList();
        if (parts.Count != 1)
        {
            lines.Add($"{parts.Count} drawing Part(s) are selected; select exactly ONE (a beam) "
                + "inside a View and run this again.");
            return null;
        }

        var part = parts[0];
        var view = part.GetView() as View;
        if (view is null)
        {
            lines.Add("The selected part does not belong to a model View (GetView() is not a View); "
                + "select it inside a view.");
            return null;
        }

        var partId = DrawingViews.TryGetId(part);
        var viewId = DrawingViews.TryGetId(view);
        var modelId = part.ModelIdentifier.ID;
        // Ids are captured now because the reference can go stale once the transaction ends; a
        // model id of zero or less cannot be selected in the model later.
        if (partId is null || viewId is null || modelId <= 0)
        {
            lines.Add($"Could not read the part's ids (drawing id {partId}, view id {viewId}, "
                + $"model id {modelId}).");
            return null;
        }

        var display = view.DisplayCoordinateSystem;
        // A view with no readable scale is treated as 1:1, so paper-mm offsets computed later
        // equal view mm.
        var scale = DrawingViews.TryGetScale(view) ?? 1.0;
        lines.Add($"part: drawing id={partId} model id={modelId} in {DrawingViews.Describe(view)}; "
            + $"display CS {Cs(display)}");

        // Only plain values leave the transaction; the display axes are copied as doubles so the
        // later model phase can rebuild the view plane without touching the drawing.
        return new ProbeTarget(
            drawing.Mark,
            partId.Value,
            viewId.Value,
            modelId,
            scale,
            [display.Origin.X, display.Origin.Y, display.Origin.Z],
            [display.AxisX.X, display.AxisX.Y, display.AxisX.Z],
            [display.AxisY.X, display.AxisY.Y, display.AxisY.Z]);
    }

    /// <summary>
    /// Reads the selected part's ends two ways: in the global model frame and in the VIEW plane,
    /// which is what the dimension/text/level-mark boxes are positioned from.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static BeamPoints ReadBeamPoints(TeklaModelService modelService, ProbeTarget target, List<string> lines)
    {
        return modelService.Execute("probe-drawing-create.model", model =>
            ReadBeamPointsCore(model, target, lines));
    }

    private static BeamPoints ReadBeamPointsCore(Model model, ProbeTarget target, List<string> lines)
    {
        var modelObject = model.SelectModelObject(new Tekla.Structures.Identifier(target.ModelId));
        if (modelObject is not Beam beam)
        {
            lines.Add($"model object {target.ModelId} is {modelObject?.GetType().Name ?? "missing"}, not a Beam: the dimension step is skipped and the "
                + "text and level mark use the view's centre instead.");
            return null;
        }

        // Reads the ends under the global plane first, so this pair does not depend on whatever
        // work plane the model had current.
        var global = GlobalPlane.Run(model, () =>
        {
            beam.Select();
            return (new Point(beam.StartPoint), new Point(beam.EndPoint));
        });

        var viewPlane = new CoordinateSystem(
            new Point(target.Origin[0], target.Origin[1], target.Origin[2]),
            new Vector(target.AxisX[0], target.AxisX[1], target.AxisX[2]),
            new Vector(target.AxisY[0], target.AxisY[1], target.AxisY[2]));
        var wph = model.GetWorkPlaneHandler();
        // The previous plane is restored in finally so the user's work plane is left as it was
        // even if the read throws.
        var previous = wph.GetCurrentTransformationPlane();
        Point viewStart, viewEnd;
        try
        {
            wph.SetCurrentTransformationPlane(new TransformationPlane(viewPlane));
            // Select re-reads the beam so StartPoint and EndPoint are reported in the plane just
            // set, not the global one.
            beam.Select();
            viewStart = new Point(beam.StartPoint);
            viewEnd = new Point(beam.EndPoint);
        }
        finally
        {
            wph.SetCurrentTransformationPlane(previous);
        }

        // Cross-check: transforming the global start into the view system should land on the plane
        // read of the same point; a gap near zero shows both routes agree.
        var globalInView = MatrixFactory.ToCoordinateSystem(viewPlane).Transform(new Point(global.Item1));
        lines.Add($"beam (global): start ({P(global.Item1)}) end ({P(global.Item2)})");
        lines.Add($"beam (view plane): start ({P(viewStart)}) end ({P(viewEnd)})");
        lines.Add($"   check: global start via ToCoordinateSystem(display) = ({P(globalInView)}); "
            + $"differs from the plane read by {F(Distance.PointToPoint(globalInView, viewStart))} mm "
            + "(≈0 means DrawingViews.GlobalToView is equivalent).");

        return new BeamPoints(Arr(viewStart), Arr(viewEnd), Arr(global.Item1), Arr(global.Item2));
    }

    /// <summary>Opens the drawing in its own transaction and runs the creation steps.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static List<string> Create(
        TeklaDrawingService drawingService, ProbeTarget target, BeamPoints points, bool keep)
    {
        return drawingService.Execute("probe-drawing-create", handler =>
            CreateCore(handler, target, points, keep));
    }

    private static List<string> CreateCore(
        Tekla.Structures.Drawing.DrawingHandler handler, ProbeTarget target, BeamPoints points, bool keep)
    {
        var lines = new List<string>();
        var drawing = handler.GetActiveDrawing();
        if (drawing is null)
        {
            lines.Add("The drawing was closed between the steps; nothing was created.");
            return lines;
        }

        // The mark is compared, not the reference, because the active drawing may have been
        // swapped between transactions; creating on another drawing would write into the wrong
        // sheet.
        if (drawing.Mark != target.DrawingMark)
        {
            lines.Add($"The active drawing changed ('{target.DrawingMark}' -> '{drawing.Mark}'); "
                + "nothing was created.");
            return lines;
        }

        var sheet = drawing.GetSheet();
        // View and part are re-found by id in this transaction; the references from the read phase
        // are not reused.
        var viewBase = DrawingViews.ResolveView(drawing, target.ViewId);
        if (viewBase is not View view || FindById(drawing, target.PartId) is not Part part)
        {
            lines.Add("The view or the part could not be found again by id; nothing was created.");
            return lines;
        }

        var created = new List<Created>();
        var viewStart = points is null ? null : Pt(points.ViewStart);
        var viewEnd = points is null ? null : Pt(points.ViewEnd);
        // Midpoint in the view plane with Z forced to 0, e.g. ends (0,0) and (4000,200) give
        // (2000,100,0).
        var anchor = (viewStart is not null && viewEnd is not null)
            ? new Point((viewStart.X + viewEnd.X) / 2.0, (viewStart.Y + viewEnd.Y) / 2.0, 0.0)
            : ViewCentre(sheet, view);
        lines.Add($"view-space anchor (beam midpoint, or the view centre): ({P(anchor)})");

        lines.Add(string.Empty);
        lines.Add("1. dimension (StraightDimensionSetHandler.CreateDimensionSet):");
        if (viewStart is null || viewEnd is null)
        {
            lines.Add("   SKIPPED: no beam points.");
        }
        else
        {
            // Two distances are tried so the read-back shows whether Distance is stored as passed
            // and how it scales.
            foreach (var distance in new[] { 10.0, 25.0 })
            {
                Step(lines, $"   distance {F(distance)}", () =>
                    CreateDimension(view, part, viewStart, viewEnd, distance, created, lines));
            }

            Step(lines, "   non-collinear", () =>
                CreateNonCollinearDimension(view, part, viewStart, viewEnd, target.Scale, created, lines));
            Step(lines, "   unassociated (points mode)", () =>
                CreateUnassociatedDimension(view, viewStart, viewEnd, created, lines));
        }

        lines.Add(string.Empty);
        lines.Add("2. mark (new Mark(part) + LoadAttributes(\"standard\") + Insert):");
        Step(lines, "   mark", () => CreateMark(part, created, lines));

        lines.Add(string.Empty);
        lines.Add("3. text:");
        // The sheet text sits 20 paper mm above the midpoint on the sheet; the view text gets the
        // same 20 paper mm as a VIEW-plane offset at the view's OWN scale.
        Step(lines, "   on the sheet", () =>
        {
            // The sheet text's 20 mm offset is added after conversion to sheet coordinates, so it
            // is 20 paper mm regardless of view scale.
            var sheetAt = DrawingViews.ViewToSheet(sheet, view, anchor);
            var on = new Point(sheetAt.X, sheetAt.Y + 20.0, 0.0);
            lines.Add($"   sheet: midpoint on the sheet ({P(sheetAt)}), text at ({P(on)}), leader to the midpoint");
            CreateText(sheet, sheet, on, sheetAt, "MCP probe text (sheet)", created, lines);
        });

        Step(lines, "   in the view", () =>
        {
            // In the view the same 20 paper mm is multiplied by the scale, e.g. 20 * 20 = 400 view
            // mm at 1:20.
            var below = new Point(anchor.X, anchor.Y + 20.0 * target.Scale, 0.0);
            lines.Add($"   view: text at ({P(below)}) view mm (= +20 paper mm at 1:{F(target.Scale)}), "
                + $"leader to ({P(anchor)})");
            CreateText(sheet, view, below, anchor, "MCP probe text (view)", created, lines);
        });

        lines.Add(string.Empty);
        lines.Add("4. level mark (OrthogonalLeaderLine):");
        // The level mark goes on the beam end that is higher in the view, or on the anchor.
        Step(lines, "   level mark", () =>
        {
            // The end with the greater view Y is used; on a tie the start wins.
            var levelBase = (viewStart is not null && viewEnd is not null)
                ? (viewStart.Y >= viewEnd.Y ? viewStart : viewEnd)
                : anchor;
            CreateLevelMark(view, levelBase, target.Scale, points, created, lines);
        });

        lines.Add("4b. level mark, 6-argument constructor as obdedor_add_level_marks uses (associated with the part):");
        Step(lines, "   level mark (6-arg)", () =>
        {
            var levelBase = (viewStart is not null && viewEnd is not null)
                ? (viewStart.Y >= viewEnd.Y ? viewStart : viewEnd)
                : anchor;
            CreateAssociatedLevelMark(view, part, levelBase, target.Scale, points, created, lines);
        });

        lines.Add(string.Empty);
        lines.Add("5. provenance tag (MCP_CREATED):");
        // Tagging runs after all creation, so a failed tag on one object never stops another
        // object being created.
        foreach (var item in created)
        {
            Step(lines, $"   {item.Kind} id={item.Id}", () =>
            {
                var tagged = DrawingProvenance.TryTag(item.Obj, out var note);
                lines.Add($"   {item.Kind} id={item.Id}: TryTag={tagged}{(note is null ? string.Empty : " - " + note)}; "
                    + $"read back {ReadTag(item.Obj)}");
            });
        }

        // Returning here means steps 6 and 7 never save or reopen a drawing the probe did not
        // change.
        if (created.Count == 0)
        {
            lines.Add(string.Empty);
            lines.Add("Nothing was created, so there is nothing to persist or clean up.");
            return lines;
        }

        lines.Add(string.Empty);
        lines.Add("6. persistence (CommitChanges, SaveActiveDrawing, close, reopen, re-find by id):");
        // Starts as the original drawing so the re-find and cleanup still have a drawing if the
        // reopen step throws.
        var current = drawing;
        Step(lines, "   commit/save/reopen", () =>
        {
            lines.Add($"   CommitChanges(\"MCP probe create\") = {drawing.CommitChanges("MCP probe create")}");
            lines.Add($"   SaveActiveDrawing() = {handler.SaveActiveDrawing()}");

            // The reopen is attempted only when the close succeeded; the drawing reference from
            // before the close is passed back in.
            var reopened = handler.CloseActiveDrawing(true) && handler.SetActiveDrawing(drawing, true);
            lines.Add($"   close + reopen = {reopened}");
            // Falls back to the old reference when nothing is active after the reopen, so later
            // lookups do not get null.
            current = handler.GetActiveDrawing() ?? drawing;
        });

        foreach (var item in created)
        {
            Step(lines, $"   {item.Kind} id={item.Id}", () =>
            {
                var again = item.Id is null ? null : FindById(current, item.Id.Value);
                if (again is null)
                {
                    lines.Add($"   {item.Kind} id={item.Id}: MISSING after reopen");
                    return;
                }

                // Swaps in the reopened object so step 7 deletes the live instance, not the one
                // from before the close.
                item.Obj = again;
                lines.Add($"   {item.Kind} id={item.Id}: SURVIVED ({again.GetType().Name}); "
                    + $"tag after reopen {ReadTag(again)}; IsTagged={DrawingProvenance.IsTagged(again)}");
            });
        }

        lines.Add(string.Empty);
        if (keep)
        {
            lines.Add("7. cleanup SKIPPED (=keep). Created ids: " + string.Join(", ", created.Select(c => $"{c.Kind} {c.Id}"))
                + ". Remove them with obdedor_delete_drawing_objects onlySelected=false createdByMcp=true "
                + "(dryRun=true first) - that also tests it.");
            return lines;
        }

        lines.Add("7. cleanup (Delete each, commit, save, confirm gone):");
        foreach (var item in created)
        {
            Step(lines, $"   delete {item.Kind} id={item.Id}", () =>
            {
                // A created object missing after reopen still holds its pre-reopen reference here,
                // so its Delete may fail and report a return value.
                var deleted = item.Obj.Delete();
                lines.Add($"   delete {item.Kind} id={item.Id}: {deleted}{(deleted ? string.Empty : " (" + DrawingWrites.TryQueryReturnValue(item.Obj) + ")")}");
            });
        }

        Step(lines, "   commit/save", () =>
        {
            lines.Add($"   CommitChanges(\"MCP probe create cleanup\") = {current.CommitChanges("MCP probe create cleanup")}; "
                + $"SaveActiveDrawing() = {handler.SaveActiveDrawing()}");
            foreach (var item in created)
            {
                // An item with no id cannot be looked up and is reported as gone.
                var still = item.Id is not null && FindById(current, item.Id.Value) is not null;
                lines.Add($"   {item.Kind} id={item.Id}: {(still ? "STILL PRESENT - delete it by hand" : "gone")}");
            }
        });

        return lines;
    }

    /// <summary>
    /// Creates a dimension along a direction perpendicular to the part at a given distance from it,
    /// and reads the distance back. Measures what <c>dvx_add_dimensions</c> will do.
    /// </summary>
    private static void CreateDimension(
        View view,
        Part part,
        Point start,
        Point end,
        double distance,
        List<Created> created,
        List<string> lines)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = System.Math.Sqrt((dx * dx) + (dy * dy));
        // A beam seen end-on has no in-plane direction; dividing by a near-zero length would give
        // a meaningless perpendicular.
        if (length < 1e-6)
        {
            lines.Add("      the beam is seen end-on in this view (start = end in the view plane); skipped.");
            return;
        }

        // The in-plane direction rotated 90° counter-clockwise, unit length; e.g. beam along +X
        // gives (0,1,0), so the set sits on the +Y side.
        var direction = new Vector(-dy / length, dx / length, 0.0);
        var points = new PointList { new Point(start), new Point(end) };
        var attributes = new StraightDimensionSet.StraightDimensionSetAttributes(part, "standard");
        var set = new StraightDimensionSetHandler().CreateDimensionSet(view, points, direction, distance, attributes);
        if (set is null)
        {
            lines.Add($"      CreateDimensionSet(distance {F(distance)}, direction ({V(direction)})) returned NULL");
            return;
        }

        // The id may be null if it cannot be read; such objects can be created and tagged but not
        // re-found after reopen.
        var item = new Created($"dimension@{F(distance)}", set) { Id = DrawingViews.TryGetId(set) };
        created.Add(item);
        var read = DrawingWrites.TryReadBack(set, () => set.Distance, out var back, out var readNote);
        lines.Add($"      set id={item.Id} view={DrawingViews.TryGetViewId(set)}; Distance read back = {(read ? F(back) : "FAILED " + readNote)} "
            + $"(asked {F(distance)} paper mm; direction ({V(direction)}))");

        // One dimension set holds one or several straight dimensions; list what the set itself
        // reports, before any attribute decoding.
        var children = set.GetObjects();
        var count = 0;
        while (children.MoveNext())
        {
            count++;
            if (children.Current is StraightDimension straight)
            {
                lines.Add($"      child StraightDimension id={DrawingViews.TryGetId(straight)}: start ({Try(() => P(straight.StartPoint))}) "
                    + $"end ({Try(() => P(straight.EndPoint))})");
            }
            else
            {
                lines.Add($"      child {((object)children.Current)?.GetType().Name}");
            }
        }

        lines.Add($"      {count} child object(s)");
    }

    /// <summary>
    /// Creates a mark on a beam and reports what comes back: its view, its bounding box and its
    /// content, so dvx_add_marks learns whether the content can come back empty.
    /// </summary>
    private static void CreateMark(Part part, List<Created> created, List<string> lines)
    {
        lines.Add($"   related Marks before: {DescribeRelatedMarks(part)}");
        var mark = new Mark(part);
        // The "standard" attributes are loaded before Insert, so the mark is inserted with them;
        // both results are reported.
        var loaded = mark.Attributes.LoadAttributes("standard");
        var ok = mark.Insert();
        lines.Add($"   LoadAttributes(\"standard\") = {loaded}; Insert = {ok}; QueryReturnValue = {DrawingWrites.TryQueryReturnValue(mark)}");
        lines.Add($"   related Marks after: {DescribeRelatedMarks(part)}");
        // A mark that fails to insert is not added to created, so nothing tries to tag or delete
        // it.
        if (!ok)
        {
            return;
        }
        var item = new Created("mark", mark) { Id = DrawingViews.TryGetId(mark) };
        created.Add(item);

        DrawingWrites.TrySelect(mark, out _);
        lines.Add($"   mark id={item.Id} view={DrawingViews.TryGetViewId(mark)} (part view={DrawingViews.TryGetViewId(part)}); "
            + $"box {Try(() => Box(mark.GetAxisAlignedBoundingBox()))}; "
            + $"IsAssociativeNote={Try(() => mark.IsAssociativeNote.ToString())}");
        lines.Add("   content: " + Try(() => DescribeContent(mark.Attributes.Content)));
    }

    /// <summary>Creates a text with a leader, and checks where its box actually lands on the sheet.</summary>
    private static void CreateText(
        ContainerView sheet,
        ViewBase view,
        Point at,
        Point leaderTo,
        string content,
        List<Created> created,
        List<string> lines)
    {
        var text = new Text(view, at, content, new LeaderLinePlacing(leaderTo));
        var ok = text.Insert();
        lines.Add($"   Insert = {ok}; QueryReturnValue = {DrawingWrites.TryQueryReturnValue(text)}");
        if (!ok)
        {
            return;
        }

        // The kind label separates sheet text from view text by the container passed in, since
        // both share this routine.
        var item = new Created(DrawingViews.IsSheet(view) ? "text-sheet" : "text-view", text)
            { Id = DrawingViews.TryGetId(text) };
        created.Add(item);

        DrawingWrites.TrySelect(text, out _);

        // Names the view the text reports it belongs to.
        var owner = Try(() => (text.GetView() is { } ownerView) ? DrawingViews.Describe(ownerView) : "null");
        lines.Add($"   text id={item.Id} belongs to {owner}; box {Try(() => Box(text.GetAxisAlignedBoundingBox()))}");
        lines.Add("   on the sheet: " + Try(() =>
        {
            var sheetBox = DrawingViews.TryToSheetBox(sheet, text.GetView(), text.GetAxisAlignedBoundingBox());
            return sheetBox is null
                ? "null"
                : $"({F(sheetBox.MinX)}, {F(sheetBox.MinY)}) .. ({F(sheetBox.MaxX)}, {F(sheetBox.MaxY)}) height {F(sheetBox.MaxY - sheetBox.MinY)} paper mm";
        }));
        lines.Add($"   Font.Height = {Try(() => F(text.Attributes.Font.Height))} (compare with the sheet box height: paper mm?); "
            + $"TextString read back = '{Try(() => text.TextString)}'");
    }

    /// <summary>Creates a level mark and reports its box and its displayed level.</summary>
    private static void CreateLevelMark(
        View view, Point basePoint, double scale, BeamPoints points, List<Created> created, List<string> lines)
    {
        // Offset of 10 and 5 paper mm right and up from the base, converted to view mm by the
        // scale, e.g. (200,100) at 1:20.
        var at = new Point(basePoint.X + (10.0 * scale), basePoint.Y + (5.0 * scale), 0.0);
        var mark = new LevelMark(view, at, new Point(basePoint))
            { SubType = LevelMark.LevelMarkType.RH_OrthogonalLeaderLine };
        var ok = mark.Insert();
        lines.Add($"   base ({P(basePoint)}) insertion ({P(at)}) view mm; Insert = {ok}; "
            + $"QueryReturnValue = {DrawingWrites.TryQueryReturnValue(mark)}");
        if (!ok)
        {
            return;
        }

        var item = new Created("levelmark", mark) { Id = DrawingViews.TryGetId(mark) };
        created.Add(item);

        DrawingWrites.TrySelect(mark, out _);
        lines.Add($"   level mark id={item.Id} view={DrawingViews.TryGetViewId(mark)}; "
            + $"box {Try(() => Box(mark.GetAxisAlignedBoundingBox()))}; "
            + $"SubType={Try(() => mark.SubType.ToString())}; "
            + $"BasePoint ({Try(() => P(mark.BasePoint))}) InsertionPoint ({Try(() => P(mark.InsertionPoint))})");

        // Compares the global Z of the base point with the beam ends' global Z, so the report shows
        // what 'level mark at view Y' means.
        lines.Add("   the base point's global Z via ViewToGlobal = "
            + Try(() => F(DrawingViews.ViewToGlobal(view, basePoint).Z))
            + (points is null ? string.Empty : $"; beam ends' global Z = {F(points.GlobalStart[2])} / {F(points.GlobalEnd[2])}")
            + ". NOTE the value the level mark DISPLAYS in Tekla and compare.");
    }

    /// <summary>
    /// Creates the level mark the way <c>obdedor_add_level_marks</c> does: six-argument constructor,
    /// associated with the part, with the leader drawn back to the base point. The 3-argument mark
    /// and this one are compared, so the report names what the association changes in the view —
    /// and in the displayed level.
    /// </summary>
    private static void CreateAssociatedLevelMark(
        View view,
        Part part,
        Point basePoint,
        double scale,
        BeamPoints points,
        List<Created> created,
        List<string> lines)
    {
        // Unlike the 3-argument mark, Z is carried from the base point rather than forced to 0.
        var at = new Point(basePoint.X + (10.0 * scale), basePoint.Y + (5.0 * scale), basePoint.Z);
        var attributes = new LevelMark.LevelMarkAttributes("standard");
        var mark = new LevelMark(view, at, new Point(basePoint), new LeaderLinePlacing(new Point(basePoint)), part, attributes)
            { SubType = LevelMark.LevelMarkType.RH_OrthogonalLeaderLine };
        var ok = mark.Insert();
        lines.Add($"   base ({P(basePoint)}) insertion ({P(at)}) view mm; Insert = {ok}; "
            + $"QueryReturnValue = {DrawingWrites.TryQueryReturnValue(mark)}");
        if (!ok)
        {
            return;
        }

        var item = new Created("levelmark-6arg", mark) { Id = DrawingViews.TryGetId(mark) };
        created.Add(item);

        DrawingWrites.TrySelect(mark, out _);
        lines.Add($"   level mark id={item.Id} view={DrawingViews.TryGetViewId(mark)}; "
            + $"box {Try(() => Box(mark.GetAxisAlignedBoundingBox()))}; "
            + $"BasePoint ({Try(() => P(mark.BasePoint))}) InsertionPoint ({Try(() => P(mark.InsertionPoint))})"
            + (points is null ? string.Empty : $"; beam ends' global Z = {F(points.GlobalStart[2])} / {F(points.GlobalEnd[2])}")
            + ". NOTE the value it DISPLAYS, compare with 4. (3-argument, not associated), and whether it follows the part after an update.");
    }

    /// <summary>
    /// Creates one straight-dimension set whose clicked points are NOT collinear, which is what
    /// <c>dvx_add_dimensions</c> does when beams of one row sit at different heights, once with the
    /// raw distance and once with the distance measured from <c>FirstPointOf</c>. The set is placed ABOVE the row, away from
    /// the beam, so the two lines a wrong reading would draw cannot be mistaken for part of the beam.
    /// </summary>
    private static void CreateNonCollinearDimension(
        View view, Part part, Point start, Point end, double scale, List<Created> created, List<string> lines)
    {
        // A second point 40 paper mm above the beam's end, so the two points are not collinear.
        var raised = new Point(end.X, end.Y + (40.0 * scale), end.Z);
        var geometry = DrawingCreationValidation.Plan([
            new PlannedDimensionPoint("start", start.X, start.Y, start.Z),
            new PlannedDimensionPoint("end+40 paper mm up", raised.X, raised.Y, raised.Z),
        ], "horizontal", "above");
        var raw = 10.0;
        // The raw distance of 10 paper mm is re-expressed from the first point, so the two sets
        // show which reference point the API measures from.
        var adjusted = DrawingCreationValidation.DistanceFromFirstPoint(geometry, raw, scale);
        var first = geometry.Points[0];
        var highestY = geometry.Points.Max(p => p.Y);
        lines.Add($"      points (view mm) first ({F(first.X)}, {F(first.Y)}), highest Y {F(highestY)}; "
            + $"spread {F(geometry.UpSpreadMm)} view mm = {F(geometry.UpSpreadMm / scale)} paper mm at 1:{F(scale)}; "
            + $"the tool would pass {F(adjusted)} paper mm");

        foreach (var (label, distance) in new[] { ("raw 10", raw), ("adjusted", adjusted) })
        {
            // A fresh PointList per set, so the second CreateDimensionSet does not receive a list
            // the first call might have altered.
            var points = new PointList();
            foreach (var point in geometry.Points)
            {
                points.Add(new Point(point.X, point.Y, point.Z));
            }

            var attributes = new StraightDimensionSet.StraightDimensionSetAttributes(part, "standard");
            var set = new StraightDimensionSetHandler().CreateDimensionSet(
                view, points, new Vector(0.0, 1.0, 0.0), distance, attributes);
            if (set is null)
            {
                lines.Add($"      {label}: CreateDimensionSet(distance {F(distance)}) returned NULL");
                continue;
            }

            var item = new Created($"dimension-noncollinear-{label.Replace(' ', '-')}", set) { Id = DrawingViews.TryGetId(set) };
            created.Add(item);
            var read = DrawingWrites.TryReadBack(set, () => set.Distance, out var back, out var readNote);
            lines.Add($"      {label}: set id={item.Id}; Distance read back = {(read ? F(back) : "FAILED " + readNote)} (passed {F(distance)}). "
                + $"If measured from the FIRST point the line is at view Y {F(first.Y + (distance * scale))}; "
                + $"from the highest point, {F(highestY + (distance * scale))}. NOTE in Tekla which one it is (the 'adjusted' "
                + $"line should clear the raised point by 10 paper mm).");
        }
    }

    /// <summary>
    /// Constructs <see cref="StraightDimensionSet.StraightDimensionSetAttributes"/> with a NULL part
    /// (association OFF) and creates a dimension through it — the construction
    /// <c>dvx_add_dimensions</c> uses when the caller passes <c>associateWithParts=false</c>.
    /// </summary>
    private static void CreateUnassociatedDimension(View view, Point start, Point end, List<Created> created, List<string> lines)
    {
        StraightDimensionSet.StraightDimensionSetAttributes attributes;
        try
        {
            // Constructing with a null part is attempted on its own, so a throw is reported as the
            // points-mode result rather than aborting the other dimensions.
            attributes = new StraightDimensionSet.StraightDimensionSetAttributes(null, "standard");
            lines.Add("      StraightDimensionSetAttributes(null, \"standard\") constructed OK");
        }
        catch (System.Exception exception)
        {
            lines.Add($"      StraightDimensionSetAttributes(null, \"standard\") THREW {exception.GetType().Name}: {exception.Message} - points mode cannot work this way");
            return;
        }

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = System.Math.Sqrt((dx * dx) + (dy * dy));
        if (length < 1e-6)
        {
            lines.Add("      the beam is seen end-on in this view; skipped.");
            return;
        }

        var direction = new Vector(-dy / length, dx / length, 0.0);
        var set = new StraightDimensionSetHandler().CreateDimensionSet(
            view, new PointList { new Point(start), new Point(end) }, direction, 15.0, attributes);
        if (set is null)
        {
            lines.Add("      CreateDimensionSet with the unassociated attributes returned NULL");
            return;
        }

        var item = new Created("dimension-unassociated", set) { Id = DrawingViews.TryGetId(set) };
        created.Add(item);
        var read = DrawingWrites.TryReadBack(set, () => set.Distance, out var back, out var readNote);
        lines.Add($"      set id={item.Id}; Distance read back = {(read ? F(back) : "FAILED " + readNote)} (passed 15). NOTE in Tekla that it "
            + "is drawn and NOT associated with the part (it should not follow the part when the drawing updates).");
    }

    /// <summary>Runs one creating step and records an exception instead of stopping the report.</summary>
    private static void Step(List<string> lines, string name, System.Action action)
    {
        try
        {
            // Exceptions are swallowed into the report so one failing step never prevents later
            // steps or the cleanup.
            action();
        }
        catch (System.Exception exception)
        {
            lines.Add($"{name} THREW {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>Finds the sheet or an object owned by a view by its id.</summary>
    private static DrawingObject FindById(Tekla.Structures.Drawing.Drawing drawing, int id)
    {
        var sheet = drawing.GetSheet();
        // The sheet itself is checked first because it is not among the objects it enumerates.
        if (DrawingViews.TryGetId(sheet) == id)
        {
            return sheet;
        }

        // Walk all objects with SelectInstances off, then on, and match by id instead of assuming
        // either default.
        foreach (var selectInstances in new[] { false, true })
        {
            var all = sheet.GetAllObjects();
            all.SelectInstances = selectInstances;
            while (all.MoveNext())
            {
                // The first match is returned; an id found with SelectInstances off is not
                // searched again with it on.
                if (all.Current is { } found && DrawingViews.TryGetId(found) == id)
                {
                    DrawingWrites.TrySelect(found, out _);
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>The middle of a view's own box, in view coordinates, found by reading the sheet box back.</summary>
    private static Point ViewCentre(ContainerView sheet, ViewBase view)
    {
        // The view's box is in sheet coordinates, so its middle is converted back into the view's
        // own frame.
        var box = view.GetAxisAlignedBoundingBox();
        var middle = new Point(
            (box.MinPoint.X + box.MaxPoint.X) / 2.0,
            (box.MinPoint.Y + box.MaxPoint.Y) / 2.0,
            0.0);
        return DrawingViews.SheetToView(sheet, view, middle);
    }

    /// <summary>Names the Marks related to a part: DrawingObject.GetRelatedObjects(typeof(Mark)), filtered to Mark.</summary>
    private static string DescribeRelatedMarks(Part part)
    {
        var names = new List<string>();
        var related = part.GetRelatedObjects(new[] { typeof(Mark) });
        while (related.MoveNext())
        {
            if (related.Current is Mark mark)
            {
                names.Add($"id {DrawingViews.TryGetId(mark)} (view {DrawingViews.TryGetViewId(mark)})");
            }
        }

        return $"{names.Count}" + (names.Count > 0 ? ": " + string.Join(", ", names) : string.Empty);
    }

    /// <summary>Names the element kinds a ContainerElement holds (a mark's text is held as a PropertyElement).</summary>
    private static string DescribeContent(ContainerElement content)
    {
        var kinds = new List<string>();
        foreach (var element in content)
        {
            kinds.Add(element is PropertyElement property ? $"PropertyElement {property.Name}" : element.GetType().Name);
        }

        return kinds.Count == 0 ? "(empty)" : string.Join(", ", kinds);
    }

    /// <summary>Reads the object's MCP_CREATED user property back and says whether it survived.</summary>
    private static string ReadTag(DatabaseObject obj)
    {
        try
        {
            // Stays 0 when the property is absent, so the report shows found=False with value 0.
            var value = 0;
            var found = obj.GetUserProperty("MCP_CREATED", ref value);
            return $"GetUserProperty={found} value={value.ToString(CultureInfo.InvariantCulture)}";
        }
        catch (System.Exception exception)
        {
            return $"GetUserProperty THREW {exception.GetType().Name}: {exception.Message}";
        }
    }

    /// <summary>Runs one read and returns its value, or the exception, as text.</summary>
    private static string Try(System.Func<string> read)
    {
        try
        {
            return read();
        }
        catch (System.Exception exception)
        {
            return $"THREW {exception.GetType().Name}: {exception.Message}";
        }
    }

    private static double[] Arr(Point point) => [point.X, point.Y, point.Z];

    private static Point Pt(double[] values) => new(values[0], values[1], values[2]);

    /// <summary>
    /// Invariant culture and at most three decimals keep the report the same on any locale, e.g.
    /// 12.34567 prints as 12.346.
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string P(Point point) => $"{F(point.X)}, {F(point.Y)}, {F(point.Z)}";

    private static string V(Vector vector) => $"{F(vector.X)}, {F(vector.Y)}, {F(vector.Z)}";

    private static string Box(RectangleBoundingBox box) =>
        $"({F(box.MinPoint.X)}, {F(box.MinPoint.Y)}) .. ({F(box.MaxPoint.X)}, {F(box.MaxPoint.Y)})"
        + $" {F(box.Width)} x {F(box.Height)}";

    private static string Cs(CoordinateSystem cs) => $"origin ({P(cs.Origin)}) X ({V(cs.AxisX)}) Y ({V(cs.AxisY)})";
}

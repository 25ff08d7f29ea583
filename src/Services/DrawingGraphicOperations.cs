using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Drawing;
using TeklaMcpServer.Models;
using DrawingObject = Tekla.Structures.Drawing.DrawingObject;

namespace TeklaMcpServer.Services;

/// <summary>
/// Drawing-side geometry/symbol markup: line / polyline / arc / circle / rectangle / polygon /
/// cloud / symbol, on a sheet or in a view, with the standard Tekla attribute sets, and the
/// MCP_CREATED provenance tag so it round-trips through obdedor_delete_drawing_objects createdByMcp=true.
///
/// The first point picks the view; the others are converted into that view. The reply gives every point
/// back, in view coordinates and in sheet millimetres, and warns when a point lies off the sheet or the
/// tag could not be stored.
/// </summary>
internal static class DrawingGraphicOperations
{
    /// <summary>
    /// Resolves the drawing the request points at, adds the markup there through
    /// <see cref="AddGraphicIn"/>, then commits and saves it with <see cref="DrawingWrites.CommitAndSave"/>.
    /// </summary>
    public static AddGraphicResultDto AddGraphic(DrawingHandler handler, string modelPath, ParsedDrawingHandle? handle, AddGraphicRequest request)
    {
        var drawing = DrawingOperations.ResolveDrawingForModify(handler, modelPath, handle, "changed", out var handleText, request.DryRun, false);
        // Complete runs the commit only when AddGraphicIn returned a pending write. Dry runs and
        // failed inserts come back as Done and skip it.
        return AddGraphicIn(drawing, handleText, request).Complete(() => DrawingWrites.CommitAndSave(handler, drawing, "obdedor_drawing_text", request.Save));
    }

    /// <summary>
    /// Validates and builds the markup on <paramref name="drawing"/> — reads, the <c>DryRun</c>
    /// short-circuit (which returns here, writing nothing), and the <c>Insert()</c> — and returns the
    /// commit-then-read shape. The caller commits with <see cref="DrawingWrites.CommitAndSave"/>.
    /// </summary>
    internal static PendingDrawingWrite<AddGraphicResultDto> AddGraphicIn(Drawing drawing, string handleText, AddGraphicRequest request)
    {
        var p = request.Points;
        var sheet = drawing.GetSheet();
        // The first point alone chooses the view. Every later point is converted into that same
        // view, so a whole shape always lives in one view, even when its points were given in
        // different spaces.
        var (view, first) = DrawingViews.Resolve(drawing, p[0]);
        var viewPoints = new List<Tekla.Structures.Geometry3d.Point> { first };
        for (var i = 1; i < p.Count; i++) viewPoints.Add(DrawingViews.ToViewPoint(drawing, p[i], view));

        var warnings = new List<string>();
        var onSheet = DrawingViews.IsSheet(view);
        // The sheet itself reports no view id; only a real view does.
        int? viewId = onSheet ? null : DrawingViews.TryGetId(view);
        var tagged = viewPoints.Select(point => DrawingViews.TagPoint(view, point)).ToList();
        // Sheet millimetres are computed before any write, so the dry-run and failure replies
        // carry them as well.
        var sheetPoints = viewPoints.Select(point => DrawingViews.SheetPoint(DrawingViews.ViewToSheet(sheet, view, point))).ToList();
        WarnOffSheet(drawing, sheetPoints, warnings);
        // Only a circle has a radius: the planar distance from the centre (first point) to the
        // second point, in view units. For example, (0,0) and (30,40) give 50. Z is ignored.
        var radius = request.Shape == "circle" ? Distance(viewPoints[0], viewPoints[1]) : (double?)null;
        var where = onSheet ? "on the sheet" : "in " + DrawingViews.Describe(view);
        // A dry run returns before Build and Insert. Nothing is constructed or written, but the
        // converted points, the off-sheet warnings and the radius are still reported.
        if (request.DryRun)
            return PendingDrawingWrite<AddGraphicResultDto>.Done(new(handleText, drawing.Mark, true, true, false, false, request.Shape, null, viewId, tagged, sheetPoints, radius, null, warnings,
                $"DRY RUN: would add a {request.Shape} {where}; nothing was inserted."));

        DrawingObject graphic;
        // Build can throw, for example when Enum.Parse meets a colour, line type or hatch colour
        // name that is not a member. That becomes a failed reply instead of an exception.
        try { graphic = Build(view, viewPoints, request, radius); }
        catch (Exception ex) { return PendingDrawingWrite<AddGraphicResultDto>.Done(Fail($"Building the {request.Shape} threw: {ex.Message}")); }

        bool insertOk;
        try { insertOk = graphic.Insert(); }
        catch (Exception ex) { return PendingDrawingWrite<AddGraphicResultDto>.Done(Fail($"Insert threw: {ex.Message}")); }
        // Insert can return false without throwing. DescribeFailure turns that into the reason
        // given in the reply.
        if (!insertOk) return PendingDrawingWrite<AddGraphicResultDto>.Done(Fail(DrawingWrites.DescribeFailure(graphic, "Insert")));

        // Provenance: own the round trip. A markup that is drawn but untagged is the worst outcome —
        // it looks like a design comment and a delete-my-additions call ignores it forever. FAIL-SOFT:
        // the markup WAS drawn, so don't throw over a missing tag — report it as a warning instead.
        var isTagged = DrawingProvenance.TryTag(graphic, out var tagError);
        // The tag is written before the commit. A failed tag only adds a warning, because the
        // shape is already inserted.
        if (!isTagged)
            warnings.Add("The MCP_CREATED tag could not be written (" + tagError + "): obdedor_delete_drawing_objects createdByMcp=true will not find this " + request.Shape + ".");

        // The read-back and the object id wait until the commit has run. Before the commit, the id
        // may not be final.
        return PendingDrawingWrite<AddGraphicResultDto>.AfterCommit(commit =>
        {
            // A failed read-back is a warning, not a failure: the insert and commit already
            // happened.
            if (!DrawingWrites.TryReadBack(graphic, () => DrawingViews.TryGetId(graphic), out _, out var err))
                warnings.Add("The " + request.Shape + " was inserted but could not be read back (" + err + "); check it in Tekla.");

            return new(handleText, drawing.Mark, false, true, commit.Committed, commit.Saved, request.Shape, DrawingViews.TryGetId(graphic), viewId, tagged, sheetPoints, radius, isTagged, warnings,
                $"Added a {request.Shape} {where}. {commit.Describe()} obdedor_delete_drawing_objects createdByMcp=true removes it.");
        });

        // A reason the markup was never inserted: there is no live object to read back, so we report the
        // shape's intent (the requested points, already converted to view space) and live/saved = false.
        AddGraphicResultDto Fail(string reason) =>
            new(handleText, drawing.Mark, false, false, false, false, request.Shape, null, viewId, tagged, sheetPoints, radius, null, warnings,
                $"The {request.Shape} was NOT inserted: {reason}");
    }

    private static DrawingObject Build(Tekla.Structures.Drawing.ViewBase view, List<Tekla.Structures.Geometry3d.Point> p, AddGraphicRequest request, double? radius)
    {
        // Shape names are matched exactly and case-sensitively. Any unmatched string falls through
        // to the symbol branch.
        switch (request.Shape)
        {
            case "line":
                var lineAttributes = new Tekla.Structures.Drawing.Line.LineAttributes();
                ApplyLine(lineAttributes, request);
                // A line uses only the first two points; any extra points are ignored.
                return new Tekla.Structures.Drawing.Line(view, p[0], p[1], lineAttributes);
            case "polyline":
                var polylineAttributes = new Tekla.Structures.Drawing.Polyline.PolylineAttributes();
                ApplyLine(polylineAttributes, request);
                return new Tekla.Structures.Drawing.Polyline(view, ToList(p), polylineAttributes);
            case "arc":
                var arcAttributes = new Tekla.Structures.Drawing.Arc.ArcAttributes();
                ApplyLine(arcAttributes, request);
                // An arc takes exactly the first three points and needs at least three.
                return new Tekla.Structures.Drawing.Arc(view, p[0], p[1], p[2], arcAttributes);
            case "circle":
                var circleAttributes = new Tekla.Structures.Drawing.Circle.CircleAttributes();
                ApplyClosed(circleAttributes, request);
                // The radius comes from AddGraphicIn, which sets it only for "circle", so it is
                // never null here.
                return new Tekla.Structures.Drawing.Circle(view, p[0], radius!.Value, circleAttributes);
            case "rectangle":
                var rectangleAttributes = new Tekla.Structures.Drawing.Rectangle.RectangleAttributes();
                ApplyClosed(rectangleAttributes, request);
                // The rectangle is given two points, taken as opposite corners.
                return new Tekla.Structures.Drawing.Rectangle(view, p[0], p[1], rectangleAttributes);
            case "polygon":
                var polygonAttributes = new Tekla.Structures.Drawing.Polygon.PolygonAttributes();
                ApplyClosed(polygonAttributes, request);
                return new Tekla.Structures.Drawing.Polygon(view, ToList(p), polygonAttributes);
            case "cloud":
                var cloudAttributes = new Tekla.Structures.Drawing.Cloud.CloudAttributes();
                ApplyClosed(cloudAttributes, request);
                return new Tekla.Structures.Drawing.Cloud(view, ToList(p), cloudAttributes);
            default:
                var symbolAttributes = new Tekla.Structures.Drawing.Symbol.SymbolAttributes();
                // A symbol has no Line block, so its colour is set directly on the symbol
                // attributes. The name must match a DrawingColors member exactly.
                if (request.Color is not null) symbolAttributes.Color = (Tekla.Structures.Drawing.DrawingColors)Enum.Parse(typeof(Tekla.Structures.Drawing.DrawingColors), request.Color);
                if (request.HeightPaperMm is { } height) symbolAttributes.Height = height;
                // The angle is always written, so an unset request angle of 0 replaces whatever
                // default the attribute set carried.
                symbolAttributes.Angle = request.AngleDeg;
                return new Tekla.Structures.Drawing.Symbol(view, p[0], new Tekla.Structures.Drawing.SymbolInfo(request.SymbolFile, request.SymbolIndex), symbolAttributes);
        }
    }

    /// <summary>Applies the requested line style/colour onto an existing attribute set's <c>Line</c> block.</summary>
    private static void ApplyLine(Tekla.Structures.Drawing.GraphicObject.GraphicObjectAttributes attributes, AddGraphicRequest request)
    {
        // With neither a line type nor a colour requested, the attribute set keeps its own
        // defaults untouched.
        if (request.LineType is null && request.Color is null) return;
        // The Line block may be null on a fresh attribute set, so one is created before it is
        // edited.
        var line = attributes.Line ?? new Tekla.Structures.Drawing.LineTypeAttributes();
        if (request.LineType is not null) line.Type = (Tekla.Structures.Drawing.LineTypes)Enum.Parse(typeof(Tekla.Structures.Drawing.LineTypes), request.LineType);
        if (request.Color is not null) line.Color = (Tekla.Structures.Drawing.DrawingColors)Enum.Parse(typeof(Tekla.Structures.Drawing.DrawingColors), request.Color);
        // The block is assigned back so that a newly created one takes effect.
        attributes.Line = line;
    }

    /// <summary>Applies the line attributes plus the optional hatch fill for a closed shape.</summary>
    private static void ApplyClosed(Tekla.Structures.Drawing.ClosedGraphicObject.ClosedGraphicObjectAttributes attributes, AddGraphicRequest request)
    {
        ApplyLine(attributes, request);
        // With no fill requested, the hatch is left as the attribute set supplies it, and Color
        // does not reach the hatch at all.
        if (request.Fill is null) return;
        var hatch = attributes.Hatch;
        hatch.Name = request.Fill;
        // The same colour name is parsed against DrawingHatchColors, a different enum. A name
        // valid for the line colour but missing here throws, and AddGraphicIn reports that as a
        // build failure.
        if (request.Color is not null) hatch.Color = (Tekla.Structures.Drawing.DrawingHatchColors)Enum.Parse(typeof(Tekla.Structures.Drawing.DrawingHatchColors), request.Color);
        // The hatch is assigned back so that the change is applied to the attribute set.
        attributes.Hatch = hatch;
    }

    /// <summary>
    /// Polyline, polygon and cloud take a drawing PointList rather than a List, so the points are
    /// copied across in order.
    /// </summary>
    private static Tekla.Structures.Drawing.PointList ToList(List<Tekla.Structures.Geometry3d.Point> points)
    {
        Tekla.Structures.Drawing.PointList list = new();
        foreach (var point in points) list.Add(point);
        return list;
    }

    /// <summary>
    /// This is 2D only. The distance uses the view X and Y and ignores Z.
    /// </summary>
    private static double Distance(Tekla.Structures.Geometry3d.Point a, Tekla.Structures.Geometry3d.Point b) =>
        global::System.Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    /// <summary>
    /// Adds a warning for any point that landed outside the sheet (origin lower-left, x to the
    /// right, y up).
    /// </summary>
    private static void WarnOffSheet(Drawing drawing, IReadOnlyList<DrawingSpacePointDto> sheetPoints, List<string> warnings)
    {
        // The off-sheet check is advisory. Any exception while reading the paper size or comparing
        // points is swallowed and produces no warning, so the write is never blocked.
        try
        {
            // When the paper size is unknown, no check is made and no warning is added.
            if (DrawingViews.PaperSize(drawing) is not { } size) return;
            // Points exactly on the sheet edge count as on the sheet. Only strictly negative
            // values, or values beyond the width or height, count as off. For example, (420, 297)
            // on a 420 x 297 sheet is inside.
            var off = sheetPoints.Count(p => p.X < 0 || p.Y < 0 || p.X > size.Item1 || p.Y > size.Item2);
            if (off > 0)
                warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} point(s) lie outside the sheet ({1:0.#} x {2:0.#} paper mm, origin lower left).", off, size.Item1, size.Item2));
        }
        catch
        {
        }
    }
}

/// <summary>
/// The request for <see cref="DrawingGraphicOperations.AddGraphic"/>: a shape, its validated points,
/// and the optional style knobs. <see cref="SymbolFile"/> / <see cref="SymbolIndex"/> /
/// <see cref="HeightPaperMm"/> / <see cref="AngleDeg"/> apply only to a symbol; the line type and hatch
/// fields apply only to the geometry shapes — ignored otherwise.
/// </summary>
/// <param name="Shape">line / polyline / arc / circle / rectangle / polygon / cloud, anything else is a symbol.</param>
/// <param name="Points">The validated drawing points; the first picks the view.</param>
/// <param name="Color">A <c>DrawingColors</c> member name, or <c>null</c> (the sheet default).</param>
/// <param name="LineType">A <c>LineTypes</c> member name, or <c>null</c> (the sheet default).</param>
/// <param name="Fill">A hatch pattern name, or <c>null</c> (no hatch).</param>
/// <param name="SymbolFile">The symbol library name; only a symbol uses it.</param>
/// <param name="SymbolIndex">The symbol index inside that library; only a symbol uses it.</param>
/// <param name="HeightPaperMm">The optional symbol height override (paper mm); only a symbol uses it.</param>
/// <param name="AngleDeg">The symbol rotation in degrees; only a symbol uses it.</param>
/// <param name="DryRun">Validate and build, but insert nothing.</param>
/// <param name="Save">Persist after a successful write.</param>
public sealed record AddGraphicRequest(string Shape, IReadOnlyList<ValidatedDrawingPoint> Points, string? Color, string? LineType, string? Fill, string? SymbolFile, int SymbolIndex, double? HeightPaperMm, double AngleDeg, bool DryRun, bool Save);

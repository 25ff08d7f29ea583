using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Drawing;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

// The picture of a drawing: every view on it, where it sits and how big it is (transport for
// obdedor_get_drawing_views), and the conversion between the two coordinate spaces a point can be
// written in (obdedor_convert_drawing_points). A drawing is a sheet of paper cut into views; a view is
// a differently scaled window onto the model, and a point means nothing on its own without saying
// which window it is in.
//
// Nothing here is inferred from a name: Tekla says which views a drawing owns, where each view is
// on the sheet and which model box it shows, and converts between those spaces itself.
internal static class DrawingViewOperations
{
    // The most a walk may return, and the most points one call may convert. A drawing's views and a
    // tool call's points are each small; these caps only stop a runaway caller, never a real use.
    public const int MaxViews = 500;
    public const int MaxPoints = 200;

    public static DrawingViewsResultDto GetDrawingViews(
        DrawingHandler handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        bool includeSheet,
        int maxResults)
    {
        var drawing = DrawingOperations.ResolveDrawingForRead(handler, modelPath, handle, out var resolvedDrawingId);
        var sheet = drawing.GetSheet();
        var sheetId = DrawingViews.TryGetId(sheet);

        var sheetSize = DrawingViews.PaperSize(drawing) is { } paper
            ? new SheetSizeDto(paper.Item1, paper.Item2)
            : null;

        var views = DrawingViews.GetViews(drawing, out var incomplete);
        // Whether the drawing is the one open and active in the editor decides how prints is judged.
        var open = IsOpen(handler, drawing);
        // On an open drawing where no view reports a paper frame, a frame-free view is not judged parked.
        var framesUnknown = open && DrawingViews.EveryFrameUnknown(drawing);
        // The sheet's size in paper millimetres, for deciding whether a printing view's paper frame
        // lies on the sheet it claims to be on.
        var (sheetWidth, sheetHeight) = SheetDimensions(sheet, sheetSize);

        var entries = new List<DrawingViewDto>();
        if (includeSheet)
        {
            entries.Add(DescribeSheet(sheet, sheetId, sheetSize));
        }

        var live = views.Take(maxResults)
            .Select(v => Describe(v, open, sheetWidth, sheetHeight, framesUnknown))
            .ToList();

        // Match the views that do not print to the printing view with the same label.
        var same = DrawingViewPlacement.SameLabelAs(live.Select(r => (r.Id, r.Label, r.Name, r.Prints)).ToList());
        entries.AddRange(live.Select((r, i) => same[i] is null ? r : r with { SameLabelAs = same[i] }));
        var skipping = live.Count(r => r.Prints is false);

        var summary = $"{views.Count} view(s) on drawing '{drawing.Mark}'"
            + (sheetSize is null
                ? "."
                : FormattableString.Invariant($", sheet {sheetSize.WidthPaperMm:0.#} x {sheetSize.HeightPaperMm:0.#} paper mm."))
            + (views.Count > maxResults ? $" Showing the first {maxResults}." : string.Empty)
            + (incomplete
                ? " INCOMPLETE: the view walk hit its budget, so views may be missing."
                : string.Empty)
            + (skipping > 0
                ? $" {skipping} view(s) do not print (prints=false: kept in the drawing database,"
                    + " combined, empty or parked; sameLabelAs names the printing view with the same"
                    + " label): do not edit or count them."
                : string.Empty)
            + (open
                ? string.Empty
                : " The drawing is not open, so prints is judged from each view box (open it to be sure).")
            + " A point you pass to another drawing tool is either a sheet point {x, y, space: \"sheet\"} in paper"
            + " mm, or a view point {x, y, space: \"view\", viewId} in model mm in that view's own"
            + " coordinates (displayAxes say which global directions its x and y are)."
            + " obdedor_convert_drawing_points converts between the two.";

        return new DrawingViewsResultDto(
            resolvedDrawingId,
            drawing.Mark,
            sheetId,
            sheetSize,
            views.Count,
            incomplete,
            entries,
            summary);
    }

    private static DrawingViewDto DescribeSheet(ContainerView sheet, int? sheetId, SheetSizeDto? sheetSize)
    {
        var notes = new List<string>();
        DrawingBoxDto? frame = null;
        if (sheetSize is not null)
        {
            frame = new DrawingBoxDto(
                Space: DrawingViews.SheetSpace,
                ViewId: null,
                MinX: 0,
                MinY: 0,
                MaxX: sheetSize.WidthPaperMm,
                MaxY: sheetSize.HeightPaperMm);
        }
        else
        {
            notes.Add("The sheet size could not be read.");
        }

        return new DrawingViewDto(
            Id: sheetId,
            ParentViewId: null,
            Kind: "Sheet",
            Name: null,
            ViewType: null,
            Scale: null,
            SheetOrigin: DrawingViews.SheetPoint(new Tekla.Structures.Geometry3d.Point(0, 0, 0)),
            SheetFrame: frame,
            WidthPaperMm: sheetSize?.WidthPaperMm,
            HeightPaperMm: sheetSize?.HeightPaperMm,
            DisplayAxes: null,
            Shortened: null,
            Notes: notes.Count == 0 ? null : notes,
            Label: null);
    }

    /// <summary>Is this drawing the one open and active in the editor right now?</summary>
    internal static bool IsOpen(DrawingHandler handler, Drawing drawing)
    {
        try
        {
            var active = handler.GetActiveDrawing();
            return active is not null
                && DrawingIndex.GetId(active) == DrawingIndex.GetId(drawing);
        }
        catch (Exception)
        {
            // Not being able to tell must not upgrade "I do not know" into a confident
            // "the drawing is open and its views are parked".
            return false;
        }
    }

    /// <summary>The sheet's size in paper millimetres, for judging whether a printing view really
    /// lies on the sheet. The sheet's own box is taken when Tekla knows it; otherwise the declared
    /// sheet size is used.</summary>
    internal static (double Width, double Height) SheetDimensions(ContainerView sheet, SheetSizeDto? size)
    {
        try
        {
            if (sheet.Width > 0 && sheet.Height > 0)
            {
                return (sheet.Width, sheet.Height);
            }
        }
        catch (Exception)
        {
            // Fall through to the declared sheet size below.
        }

        return size is not null && size.WidthPaperMm > 0 && size.HeightPaperMm > 0
            ? (size.WidthPaperMm, size.HeightPaperMm)
            : (0, 0);
    }

    /// <summary>Whether a view draws on the sheet: prints true/false/null(unknown), with the reason
    /// that is worth reading. The judgement lives in the model-free <see cref="DrawingViewPlacement"/>
    /// so it is testable without Tekla.</summary>
    internal static (bool? Prints, string Status) Prints(ViewBase view, bool open, double sheetWidth, double sheetHeight)
        => Prints(view, open, sheetWidth, sheetHeight, framesUnknown: false);

    /// <summary>Whether a view draws on the sheet. <paramref name="framesUnknown"/> says that no view
    /// of the open drawing reports a paper frame; there a frame-free view is prints=null/unknown
    /// rather than parked.</summary>
    internal static (bool? Prints, string Status) Prints(
        ViewBase view,
        bool open,
        double sheetWidth,
        double sheetHeight,
        bool framesUnknown)
    {
        try
        {
            if (open)
            {
                // On an open drawing the view's paper frame on the sheet is judged.
                return DrawingViewPlacement.DecideOpen(
                    frame: DrawingViews.SheetFrame(view) is { } frame
                        ? [frame.MinX, frame.MinY, frame.MaxX, frame.MaxY]
                        : null,
                    sheetWidth,
                    sheetHeight,
                    framesUnknown);
            }

            // A closed drawing is judged from each view's saved box, origin, scale and shortening.
            if (view is not View classic || sheetWidth <= 0 || sheetHeight <= 0)
            {
                return (null, "unknown");
            }

            var scale = classic.Attributes.Scale;
            var cutParts = classic.Attributes.Shortening.CutParts;
            var restriction = classic.RestrictionBox;
            var origin = DrawingViews.SheetOrigin(classic);
            return DrawingViewPlacement.Decide(
                box: restriction is null
                    ? null
                    : DrawingViewPlacement.PaperBox(
                        origin.X,
                        origin.Y,
                        scale,
                        restriction.MinPoint.X,
                        restriction.MinPoint.Y,
                        restriction.MaxPoint.X,
                        restriction.MaxPoint.Y),
                sheetWidth,
                sheetHeight,
                shortened: cutParts,
                marks: null);
        }
        catch (Exception)
        {
            return (null, "unknown");
        }
    }

    private static DrawingViewDto Describe(ViewBase view, bool open, double sheetWidth, double sheetHeight, bool framesUnknown)
    {
        var notes = new List<string>();

        int? parentId = default;
        try
        {
            if (view.GetView() is { } parent)
            {
                parentId = DrawingViews.TryGetId(parent);
            }
        }
        catch (Exception ex)
        {
            notes.Add($"parent view: {ex.Message}");
        }

        var kind = view switch
        {
            View => "View",
            ContainerView => "ContainerView",
            _ => view.GetType().Name,
        };

        DrawingSpacePointDto? origin = null;
        try
        {
            origin = DrawingViews.SheetOrigin(view);
        }
        catch (Exception ex)
        {
            notes.Add($"origin: {ex.Message}");
        }

        DrawingBoxDto? frame = null;
        var framesUnreadable = false;
        try
        {
            frame = DrawingViews.SheetFrame(view);
            if (frame is null)
            {
                framesUnreadable = true;
                notes.Add(
                    "frame: "
                    + (open
                        ? "zero frame on the open drawing: Tekla keeps this view in the drawing"
                          + " database but does not print it (a combined or empty view)"
                        : "the drawing is not open, so its views report no paper frame; prints"
                          + " is judged from the view box and marks: open the drawing to read frames"));
            }
        }
        catch (Exception ex)
        {
            notes.Add($"frame: {ex.Message}");
        }

        double? width = null;
        double? height = null;
        try
        {
            width = view.Width;
            height = view.Height;
            if (framesUnreadable && width == 0d && height == 0d)
            {
                width = null;
                height = null;
            }
        }
        catch (Exception ex)
        {
            notes.Add($"size: {ex.Message}");
        }

        DrawingViewAxesDto? axes = null;
        bool? shortening = null;
        if (view is View classic)
        {
            try
            {
                var cs = classic.DisplayCoordinateSystem;
                var axisX = Unit(cs.AxisX);
                var axisY = Unit(cs.AxisY);
                axes = new DrawingViewAxesDto(axisX, axisY, Unit(Cross(axisX, axisY)));
            }
            catch (Exception ex)
            {
                notes.Add($"display axes: {ex.Message}");
            }

            try
            {
                shortening = classic.Attributes.Shortening.CutParts;
            }
            catch (Exception ex)
            {
                notes.Add($"shortening: {ex.Message}");
            }
        }

        var (prints, status) = Prints(view, open, sheetWidth, sheetHeight, framesUnknown);

        return new DrawingViewDto(
            Id: DrawingViews.TryGetId(view),
            ParentViewId: parentId,
            Kind: kind,
            Name: DrawingViews.TryGetName(view),
            ViewType: DrawingViews.TryGetViewType(view),
            Scale: DrawingViews.TryGetScale(view),
            SheetOrigin: origin,
            SheetFrame: frame,
            WidthPaperMm: width,
            HeightPaperMm: height,
            DisplayAxes: axes,
            Shortened: shortening,
            Notes: notes.Count == 0 ? null : notes,
            Label: DrawingViews.TryGetLabel(view),
            Prints: prints,
            PrintsBy: status);
    }

    public static ConvertDrawingPointsResultDto ConvertPoints(
        DrawingHandler handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        IReadOnlyList<ValidatedDrawingPoint> points,
        int? toViewId)
    {
        var drawing = DrawingOperations.ResolveDrawingForRead(handler, modelPath, handle, out var resolvedDrawingId);
        var sheet = drawing.GetSheet();
        var resolved = new Dictionary<int, ViewBase>();
        ViewBase? Lookup(int id)
            => resolved.TryGetValue(id, out var view) ? view : resolved[id] = DrawingViews.ResolveView(drawing, id);
        var targetView = toViewId is null ? null : Lookup(toViewId.Value);

        // A view's paper frame is asked of Tekla once, not for every point that lands in it.
        var frames = new Dictionary<int, DrawingBoxDto?>();
        var framesUnreadable = false;
        DrawingBoxDto? FrameOf(ViewBase view)
        {
            var id = DrawingViews.TryGetId(view) ?? 0;
            if (frames.TryGetValue(id, out var known))
            {
                return known;
            }

            try
            {
                var frame = DrawingViews.IsSheet(view) ? null : DrawingViews.SheetFrame(view);
                framesUnreadable = framesUnreadable || (frame is null && !DrawingViews.IsSheet(view));
                return frames[id] = frame;
            }
            catch (Exception)
            {
                return frames[id] = null;
            }
        }

        var results = new List<ConvertedDrawingPointDto>();
        var outside = 0;

        foreach (var point in points)
        {
            var sourceView = point.IsSheet ? sheet : Lookup(point.ViewId!.Value);
            var sourcePoint = new Tekla.Structures.Geometry3d.Point(point.X, point.Y, 0.0);
            var sheetPoint = DrawingViews.ViewToSheet(sheet, sourceView, sourcePoint);

            var target = targetView ?? (point.IsSheet ? null : sourceView);
            DrawingSpacePointDto? converted = null;
            bool? inside = null;
            if (target is not null)
            {
                var targetPoint = DrawingViews.SameView(sourceView, target)
                    ? sourcePoint
                    : DrawingViews.Convert(sourceView, target, sourcePoint);
                converted = DrawingViews.TagPoint(target, targetPoint);

                var frame = FrameOf(target);
                if (frame is not null)
                {
                    inside = DrawingViews.Contains(frame, sheetPoint);
                    if (inside == false)
                    {
                        outside++;
                    }
                }
            }

            results.Add(new ConvertedDrawingPointDto(
                point.ToDto(),
                DrawingViews.SheetPoint(sheetPoint),
                converted,
                inside));
        }

        var summary = $"Converted {results.Count} point(s) with Tekla's DrawingCoordinateConverter (shortened views included)."
            + (outside > 0
                ? $" {outside.ToString(System.Globalization.CultureInfo.InvariantCulture)} point(s) lie outside their target"
                  + " view's frame on the sheet (insideViewFrame=false): fine for a note or leader,"
                  + " suspicious for something meant to be inside the view."
                : string.Empty)
            + (framesUnreadable
                ? " insideViewFrame is null where the view's paper frame has no size (a closed drawing"
                  + " reports a zero box for every view; on an open drawing a zero box is a view Tekla does not print)."
                : string.Empty);

        return new ConvertDrawingPointsResultDto(resolvedDrawingId, drawing.Mark, results, summary);
    }

    /// <summary>A view's display axes as unit vectors in the model: where its local x and y point.
    /// The model's y can map to the view's x. Null when the coordinate system cannot be read, which
    /// is worth saying rather than asserting a direction that was never asked of Tekla.</summary>
    internal static DrawingViewAxesDto? TryAxes(View view)
    {
        try
        {
            var cs = view.DisplayCoordinateSystem;
            var axisX = Unit(cs.AxisX);
            var axisY = Unit(cs.AxisY);
            return new DrawingViewAxesDto(axisX, axisY, Unit(Cross(axisX, axisY)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static VectorDto Unit(Tekla.Structures.Geometry3d.Vector v)
    {
        var length = Math.Sqrt((v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z));
        return length < 1e-12
            ? new VectorDto(0, 0, 0)
            : new VectorDto(Round(v.X / length), Round(v.Y / length), Round(v.Z / length));
    }

    private static VectorDto Unit(VectorDto v) => Unit(new Tekla.Structures.Geometry3d.Vector(v.X, v.Y, v.Z));

    private static VectorDto Cross(VectorDto a, VectorDto b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    private static double Round(double value)
    {
        var rounded = Math.Round(value, 6);
        return rounded == 0 ? 0 : rounded;
    }
}

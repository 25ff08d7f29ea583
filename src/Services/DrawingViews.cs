using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Tekla.Structures.Datatype;
using Tekla.Structures.Drawing;
using Tekla.Structures.Drawing.Tools;
using Tekla.Structures.DrawingInternal;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using Point = Tekla.Structures.Geometry3d.Point;

namespace TeklaMcpServer.Services
{
    // The drawing space model. Every coordinate a drawing object reports is in the
    // frame of the view it belongs to, so this helper makes those frames nameable:
    // reads say which frame their numbers are in, writes accept a point that says
    // which frame it means. A frame it cannot measure is reported as unknown (null)
    // rather than as a zero box.
    internal static class DrawingViews
    {
        // View and ContainerView are requested in one GetAllObjects pass; anything
        // that is not a ViewBase is skipped during the walk.
        private static readonly Type[] ViewTypes = { typeof(View), typeof(ContainerView) };

        // The walk over the drawing's objects is bounded by an item count and a wall clock.
        private const int ViewWalkCap = 2000;

        private static readonly TimeSpan ViewWalkTimeBudget = TimeSpan.FromSeconds(15);

        // How many views an error message lists before summarising the rest.
        private const int ViewListCap = 30;

        // Upper bound on container hops when summing origins up to the sheet.
        private const int MaxContainerDepth = 20;

        /// <summary>The space of a point or box given on the sheet.</summary>
        public const string SheetSpace = "sheet";

        public const string FrameUnknownNote =
            "the view's paper frame has no size (a closed drawing reports a zero box for every view; on an open drawing a zero box is a view Tekla does not print)";

        public const string ZeroFrameOpenNote =
            "zero frame on the open drawing: Tekla keeps this view in the drawing database but does not print it (a combined or empty view)";

        public const string ZeroFrameClosedNote =
            "the drawing is not open, so its views report no paper frame; prints is judged from the view box and marks: open the drawing to read frames";

        // Every view in the drawing, each once.
        public static IReadOnlyList<ViewBase> GetViews(Drawing drawing, out bool truncated)
        {
            var views = new List<ViewBase>();
            var seen = new HashSet<int>();
            var budget = new ItemTimeBudget(ViewWalkCap, ViewWalkTimeBudget);
            truncated = false;
            var e = drawing.GetSheet().GetAllObjects(ViewTypes);
            while (e.MoveNext())
            {
                // The item count covers every enumerated object, non-views included, so a sheet
                // crowded with other objects can end the walk before all views are seen.
                if (!budget.TryTakeItem())
                {
                    truncated = true;
                    break;
                }

                // The walk can also yield objects that are not views; skip them.
                if (!(e.Current is ViewBase v)) continue;

                // A view can appear more than once in the enumeration.
                int? id = TryGetId(v);
                // A view whose id cannot be read is always kept, because there is nothing to
                // de-duplicate it against. Only a repeated readable id is dropped.
                if (id.HasValue && !seen.Add(id.Value)) continue;

                views.Add(v);
            }
            return views;
        }

        public static int? TryGetId(DatabaseObject obj)
        {
            try { return obj.GetIdentifier().ID; }
            catch (Exception) { return null; }
        }

        // The id of the view a drawing object belongs to.
        public static int? TryGetViewId(DrawingObject obj)
        {
            try
            {
                var view = obj.GetView();
                return view != null ? TryGetId(view) : null;
            }
            catch (Exception) { return null; }
        }

        public static bool IsSheet(ViewBase view)
        {
            try { return view.IsSheet; }
            catch (Exception) { return false; }
        }

        // Resolve any view of the drawing, sheet included, by id.
        public static ViewBase ResolveView(Drawing drawing, int viewId)
        {
            var sheet = drawing.GetSheet();
            // The sheet is matched first because GetViews may not return it, so a sheet id can
            // still resolve even when the walk is cut short.
            if (TryGetId(sheet) == viewId) return sheet;

            var views = GetViews(drawing, out var truncated);
            var match = views.FirstOrDefault(v =>
            {
                int? id = TryGetId(v);
                return id.HasValue && id.Value == viewId;
            });
            if (match != null) return match;

            // The message lists the current views so the caller can pick a valid id, and it says
            // when the walk was truncated, because a missing id then is not proof of absence.
            throw new ArgumentException(
                $"viewId {viewId.ToString(CultureInfo.InvariantCulture)} is not a view of the drawing '{SafeMark(drawing)}'" +
                (truncated ? " (the view walk was cut short, so it may exist past that point)" : "") +
                ". View ids are only valid for the drawing they came from and change when a view is deleted and recreated. Current views: " +
                ListViews(sheet, views) +
                ". Call obdedor_get_drawing_views for details.");
        }

        public static string ListViews(Drawing drawing)
        {
            var views = GetViews(drawing, out _);
            return ListViews(drawing.GetSheet(), views);
        }

        private static string ListViews(ContainerView sheet, IReadOnlyList<ViewBase> views)
        {
            var parts = new List<string> { "id " + FormatId(TryGetId(sheet)) + " (the sheet)" };
            parts.AddRange(views.Take(ViewListCap).Select(Describe));
            // With 45 views, 30 are listed, followed by "... and 15 more". The sheet entry is
            // extra and is not counted against the cap.
            if (views.Count > ViewListCap) parts.Add($"... and {views.Count - ViewListCap} more");
            return string.Join("; ", parts);
        }

        public static string Describe(ViewBase view)
        {
            if (IsSheet(view)) return "id " + FormatId(TryGetId(view)) + " (the sheet)";

            // The CLR type name stands in when the view type cannot be read, for example for a
            // ContainerView.
            var s = "id " + FormatId(TryGetId(view)) + " " + (TryGetViewType(view) ?? view.GetType().Name);
            var name = TryGetName(view);
            if (!string.IsNullOrWhiteSpace(name)) s += " '" + name + "'";
            var scale = TryGetScale(view);
            if (scale.HasValue) s += " 1:" + scale.Value.ToString("0.###", CultureInfo.InvariantCulture);
            return s;
        }

        // Views do not always carry a name. Their TagA1 label content, with its
        // NAME property, still identifies them.
        public static string TryGetName(ViewBase view)
        {
            try
            {
                if (!(view is View v)) return null;
                if (!string.IsNullOrWhiteSpace(v.Name)) return v.Name;
                return LabelParts(v).Name;
            }
            catch (Exception) { return null; }
        }

        public static string TryGetLabel(ViewBase view)
        {
            try { return view is View v ? LabelParts(v).Label : null; }
            catch (Exception) { return null; }
        }

        private static (string Label, string Name) LabelParts(View view)
        {
            var content = view.Attributes?.TagsAttributes?.TagA1?.TagContent;
            if (content == null) return (null, null);
            var label = new StringBuilder();
            string name = null;
            foreach (var item in content)
            {
                switch (item)
                {
                    case PropertyElement p:
                        var value = p.Value ?? string.Empty;
                        label.Append(value);
                        // Only the first NAME property with non-blank text becomes the name. Every
                        // property's value is still appended to the label, blank ones included.
                        if (name == null && string.Equals(p.Name, "NAME", StringComparison.OrdinalIgnoreCase) &&
                            value.Trim().Length > 0)
                        {
                            name = value.Trim();
                        }
                        break;
                    case TextElement t:
                        label.Append(t.Value);
                        break;
                    // Spaces and line breaks become single spaces. The whitespace collapse below
                    // then merges runs, so "A␠␠\nB" becomes "A B".
                    case SpaceElement _:
                    case NewLineElement _:
                        label.Append(' ');
                        break;
                }
            }
            var collapsed = Regex.Replace(label.ToString(), @"\s+", " ").Trim();
            // An all-whitespace label comes back as null, never as an empty string.
            return (collapsed.Length == 0 ? null : collapsed, name);
        }

        public static string TryGetViewType(ViewBase view)
        {
            // The leading underscore is stripped from the enum name so descriptions read as plain
            // words.
            try { return view is View v ? v.ViewType.ToString().TrimStart('_') : null; }
            catch (Exception) { return null; }
        }

        public static double? TryGetScale(ViewBase view)
        {
            try { return view is View v ? (double?)v.Attributes.Scale : null; }
            catch (Exception) { return null; }
        }

        // ---- the two orthodox conversions ----

        // Tekla's own conversion of a point from one view's frame to another's.
        public static Point Convert(ViewBase from, ViewBase to, Point point)
        {
            // The input is copied so the converter cannot alter the caller's point.
            return DrawingCoordinateConverter.Convert(from, to, new Point(point));
        }

        // A view's own coordinates live in that view's frame, not the sheet's and
        // not another view's.
        public static Point ViewToSheet(ContainerView sheet, ViewBase view, Point point)
        {
            // For the sheet the point is already in sheet coordinates, so a copy is returned
            // without conversion.
            return IsSheet(view) ? new Point(point) : Convert(view, sheet, point);
        }

        public static Point SheetToView(ContainerView sheet, ViewBase view, Point point)
        {
            return IsSheet(view) ? new Point(point) : Convert(sheet, view, point);
        }

        // Between model global coordinates and a view's display coordinate system.
        public static Point GlobalToView(View view, Point global)
        {
            return MatrixFactory.ToCoordinateSystem(view.DisplayCoordinateSystem).Transform(new Point(global));
        }

        public static Point ViewToGlobal(View view, Point viewPoint)
        {
            return MatrixFactory.FromCoordinateSystem(view.DisplayCoordinateSystem).Transform(new Point(viewPoint));
        }

        // ---- points and boxes, tagged ----

        public static (ViewBase View, Point Point) Resolve(Drawing drawing, ValidatedDrawingPoint point)
        {
            // ViewId.Value is read only for non-sheet points. A ValidatedDrawingPoint that is not
            // a sheet point is expected to carry a view id.
            var view = point.IsSheet ? (ViewBase)drawing.GetSheet() : ResolveView(drawing, point.ViewId.Value);
            // Z is always 0, because drawing points are two-dimensional.
            return (view, new Point(point.X, point.Y, 0));
        }

        // A point tagged with view A, asked for in view B, comes back in B's frame.
        public static Point ToViewPoint(Drawing drawing, ValidatedDrawingPoint point, ViewBase target)
        {
            var (from, fromPoint) = Resolve(drawing, point);
            // Same-view points skip the conversion and are returned as given. Otherwise Tekla's
            // converter maps them into the target's frame.
            return SameView(from, target) ? fromPoint : Convert(from, target, fromPoint);
        }

        public static bool SameView(ViewBase a, ViewBase b)
        {
            // Sheets are matched by flag rather than by id, so two sheet references compare equal
            // even when an id cannot be read.
            if (IsSheet(a) && IsSheet(b)) return true;
            var ai = TryGetId(a);
            // When a's id is unreadable the result is false, so two id-less views are never
            // treated as the same.
            return ai.HasValue && ai == TryGetId(b);
        }

        public static DrawingSpacePointDto TagPoint(ViewBase view, Point point)
        {
            return IsSheet(view)
                ? new DrawingSpacePointDto("sheet", null, point.X, point.Y)
                : new DrawingSpacePointDto("view", TryGetId(view), point.X, point.Y);
        }

        public static DrawingSpacePointDto SheetPoint(Point point)
        {
            return new DrawingSpacePointDto("sheet", null, point.X, point.Y);
        }

        public static DrawingBoxDto TagBox(ViewBase view, RectangleBoundingBox box)
        {
            return IsSheet(view)
                ? new DrawingBoxDto("sheet", null,
                    box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.X, box.MaxPoint.Y)
                : new DrawingBoxDto("view", TryGetId(view),
                    box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.X, box.MaxPoint.Y);
        }

        public static DrawingBoxDto SheetBox(RectangleBoundingBox box)
        {
            return new DrawingBoxDto("sheet", null,
                box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.X, box.MaxPoint.Y);
        }

        // ---- frames ----

        // A view's Origin is relative to the view that contains it; only the sheet is
        // absolute. Summing the containers' origins up to the sheet gives the offset
        // that places a view's frame on the sheet.
        public static (double X, double Y) ContainerOffset(ViewBase view)
        {
            double x = 0, y = 0;
            ViewBase v = view;
            // The depth cap keeps a cyclic or runaway owner chain from looping forever. Past
            // twenty hops the offset stays partial rather than failing.
            for (int i = 0; i < MaxContainerDepth; i++)
            {
                var owner = v.GetView();
                // The walk stops below the sheet, so the sheet's own origin is never added. A view
                // placed directly on the sheet gets an offset of (0, 0).
                if (owner == null || IsSheet(owner)) break;
                var o = owner.Origin;
                x += o.X;
                y += o.Y;
                v = owner;
            }

            return (x, y);
        }

        // Paper size is reported separately from frames because it is independent of
        // whether the drawing is open.
        public static (double W, double H)? PaperSize(Drawing drawing)
        {
            try
            {
                var sheet = drawing.GetSheet();
                // The sheet's own size is tried first. A non-positive width or height falls
                // through to the layout's sheet size, and if neither is positive the result is
                // null rather than a zero size.
                if (sheet.Width > 0 && sheet.Height > 0) return (sheet.Width, sheet.Height);
            }
            catch (Exception) { }

            try
            {
                var layout = drawing.Layout.SheetSize;
                if (layout.Width > 0 && layout.Height > 0) return (layout.Width, layout.Height);
            }
            catch (Exception) { }

            return null;
        }

        // The view's origin on the sheet.
        public static DrawingSpacePointDto SheetOrigin(ViewBase view)
        {
            var (ox, oy) = ContainerOffset(view);
            var o = view.Origin;
            // The view's own origin is relative to its container, so adding the summed container
            // offsets places it on the sheet.
            return new DrawingSpacePointDto("sheet", null, o.X + ox, o.Y + oy);
        }

        // null when the frame is UNKNOWN: a 0 x 0 rectangle is what a closed
        // drawing reports for every view.
        public static DrawingBoxDto SheetFrame(ViewBase view)
        {
            var (ox, oy) = ContainerOffset(view);
            var box = view.GetAxisAlignedBoundingBox();
            // The unknown check runs on the raw box before the container offset is added. An
            // offset zero box would still be zero-sized, but this skips needless work.
            if (IsUnknownBox(box)) return null;
            return new DrawingBoxDto("sheet", null,
                box.MinPoint.X + ox, box.MinPoint.Y + oy, box.MaxPoint.X + ox, box.MaxPoint.Y + oy);
        }

        // A zero rectangle is an unknown box, not a real frame at the sheet origin.
        public static bool IsUnknownBox(RectangleBoundingBox box)
        {
            // Both spans under 1e-9 count as unknown, so a zero-size box anywhere on the sheet is
            // unknown, not only one at the origin. A thin line with one real span is still a
            // frame.
            return Math.Abs(box.MaxPoint.X - box.MinPoint.X) < 1e-9 &&
                   Math.Abs(box.MaxPoint.Y - box.MinPoint.Y) < 1e-9;
        }

        // A closed drawing reports a zero frame for every view.
        public static bool EveryFrameUnknown(Drawing drawing)
        {
            try
            {
                var viewBoxes = GetViews(drawing, out _).Where(v => !IsSheet(v))
                    .Select(v =>
                    {
                        // A view whose frame throws counts as null here, the same as an unknown
                        // frame, so one bad view cannot make the whole check fail.
                        var b = SheetFrameOrNull(v);
                        return b == null ? null : new double[] { b.MinX, b.MinY, b.MaxX, b.MaxY };
                    })
                    .ToList();
                // Any exception below returns false. A failed check therefore never claims the
                // drawing is closed.
                return DrawingViewPlacement.EveryFrameZero(viewBoxes);
            }
            catch (Exception) { return false; }
        }

        private static DrawingBoxDto SheetFrameOrNull(ViewBase view)
        {
            try { return SheetFrame(view); }
            catch (Exception) { return null; }
        }

        // null when a corner cannot be converted, so a failed conversion never
        // looks like a valid box.
        public static DrawingBoxDto TryToSheetBox(ContainerView sheet, ViewBase view, RectangleBoundingBox box)
        {
            try
            {
                // All four corners are converted, not just min and max, because the view-to-sheet
                // conversion may rotate. The sheet box is the min/max over the converted corners.
                var corners = new[] { box.LowerLeft, box.LowerRight, box.UpperLeft, box.UpperRight }
                    .Select(c => ViewToSheet(sheet, view, c)).ToList();
                double xMin = corners.Min(c => c.X), xMax = corners.Max(c => c.X);
                double yMin = corners.Min(c => c.Y), yMax = corners.Max(c => c.Y);
                return new DrawingBoxDto("sheet", null, xMin, yMin, xMax, yMax);
            }
            catch (Exception) { return null; }
        }

        public static bool Contains(DrawingBoxDto sheetBox, Point sheetPoint)
        {
            return sheetPoint.X >= sheetBox.MinX && sheetPoint.X <= sheetBox.MaxX
                && sheetPoint.Y >= sheetBox.MinY && sheetPoint.Y <= sheetBox.MaxY;
        }

        private static string SafeMark(Drawing drawing)
        {
            try { return drawing.Mark; }
            catch (Exception) { return "?"; }
        }

        private static string FormatId(int? id)
        {
            return id?.ToString(CultureInfo.InvariantCulture) ?? "?";
        }
    }
}

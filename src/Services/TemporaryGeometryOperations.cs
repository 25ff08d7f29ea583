/*
 * Checks and then draws throwaway view graphics for a running Tekla Structures model, and later
 * removes them by id. Validate must run before Draw: Draw assumes it gets non-null entries,
 * polylines with at least two points, and a line type string it can map. Draw first builds one
 * flat list of every coordinate and resolves it through GridOperations.Resolve. If any coordinate
 * fails, the whole call is refused before anything is drawn. Otherwise each line, polyline and
 * marker arm becomes one GraphicPolyLine, and the ids that come back are collected so that
 * ValidateGraphicIds and RemoveGraphics can later clear those graphics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Draws temporary geometry into the views of a running Tekla Structures
    /// model: lines, polylines and markers, using
    /// <see cref="GraphicsDrawer.DrawPolyLine(GraphicPolyLine)"/>,
    /// <see cref="GraphicsDrawer.DrawText(Point, string, Color)"/> and
    /// <see cref="GraphicsDrawer.RemoveTemporaryGraphicsObjects(System.Collections.IEnumerable)"/>.
    /// </summary>
    public static class TemporaryGeometryOperations
    {
        /// <summary>
        /// Per-kind caps, checked in Validate before any entry is inspected.
        /// </summary>
        public const int MaxLines = 200;
        public const int MaxPolylines = 50;
        public const int MaxPolylinePoints = 200;
        public const int MaxMarkers = 200;
        /// <summary>Lines + polylines + markers in one call.</summary>
        public const int MaxPrimitives = 500;
        /// <summary>
        /// Full length of each marker arm in mm; Draw extends each arm half this value to either
        /// side of the point.
        /// </summary>
        public const double MaxMarkerSize = 2000.0;
        public const int MaxLabelLength = 511;
        public const int MaxGraphicIds = 5000;
        /// <summary>
        /// Accepted lineType strings. Draw maps each one to a GraphicPolyLine.LineType, and any
        /// other value falls through to Solid.
        /// </summary>
        public static readonly string[] LineTypes = new[] { "solid", "dashed", "dotted", "dashdot" };
        /// <summary>
        /// Pixel widths accepted as they stand; Validate refuses any width not in this array.
        /// </summary>
        public static readonly int[] Widths = new[] { 1, 2, 4 };

        /// <summary>Checks the request before a thing is drawn.</summary>
        public static TemporaryGeometrySpec Validate(
            IReadOnlyList<TemporaryLineDto> lines,
            IReadOnlyList<TemporaryPolylineDto> polylines,
            IReadOnlyList<LocationDto> markers,
            double markerSize, int red, int green, int blue, string lineType, int width)
        {
            // Null lists become empty arrays, so the counts below and the loops in Draw need no
            // null checks, and the returned spec carries these arrays.
            lines ??= Array.Empty<TemporaryLineDto>();
            polylines ??= Array.Empty<TemporaryPolylineDto>();
            markers ??= Array.Empty<LocationDto>();
            if (lines.Count + polylines.Count + markers.Count == 0)
                throw new ModelEditValidationException("give at least one of lines, polylines or markers.");
            if (lines.Count > MaxLines || polylines.Count > MaxPolylines || markers.Count > MaxMarkers)
                throw new ModelEditValidationException(
                    $"at most {MaxLines} lines, {MaxPolylines} polylines and {MaxMarkers} markers per call " +
                    $"(got {lines.Count}, {polylines.Count}, {markers.Count}).");

            if (lines.Count + polylines.Count + markers.Count > MaxPrimitives)
                throw new ModelEditValidationException($"at most {MaxPrimitives} lines, polylines and markers in all per call.");
            for (int i = 0; i < lines.Count; i++)
            {
                TemporaryLineDto l = lines[i];
                // Entries are named by index, in the same path form Draw later uses for resolution
                // and failure messages.
                if (l == null) throw new ModelEditValidationException($"lines[{i}] is empty.");
                RefuseUnknownKeys(l.UnknownKeys, $"lines[{i}]", "{from, to, label?}");
                GridSyntax.ValidateLocation(l.From, $"lines[{i}].from");
                GridSyntax.ValidateLocation(l.To, $"lines[{i}].to");
                ValidateLabel(l.Label, $"lines[{i}].label");
            }
            for (int i = 0; i < polylines.Count; i++)
            {
                TemporaryPolylineDto p = polylines[i] ?? throw new ModelEditValidationException($"polylines[{i}] is empty.");
                RefuseUnknownKeys(p.UnknownKeys, $"polylines[{i}]", "{points, closed?, label?}");
                // Two to MaxPolylinePoints points. A closed polyline gets its first point appended
                // in Draw, so it can reach one vertex more than this cap.
                if (p.Points == null || p.Points.Count < 2 || p.Points.Count > MaxPolylinePoints)
                    throw new ModelEditValidationException($"polylines[{i}].points needs 2 to {MaxPolylinePoints} points.");
                for (int j = 0; j < p.Points.Count; j++)
                    GridSyntax.ValidateLocation(p.Points[j], $"polylines[{i}].points[{j}]");
                ValidateLabel(p.Label, $"polylines[{i}].label");
            }
            for (int i = 0; i < markers.Count; i++)
                GridSyntax.ValidateLocation(markers[i], $"markers[{i}]");

            // NaN is tested on its own because every comparison with NaN is false, so a NaN size
            // would slip past both range checks below.
            if (double.IsNaN(markerSize) || double.IsInfinity(markerSize) ||
                markerSize <= 0.0 || markerSize > MaxMarkerSize)
                throw new ModelEditValidationException($"markerSize must be more than 0 and at most {MaxMarkerSize} mm.");
            VisualizationOperations.ValidateColorComponent(red, "red");
            VisualizationOperations.ValidateColorComponent(green, "green");
            VisualizationOperations.ValidateColorComponent(blue, "blue");
            // The string returned here is the one Draw switches on to choose the line type.
            string type = ModelEditValidation.ParseEnum(lineType, LineTypes, "solid", "lineType");
            if (Array.IndexOf(Widths, width) < 0)
                throw new ModelEditValidationException(
                    $"width must be 1, 2 or 4 (pixels; the only widths Tekla documents), got {width}.");
            // The spec holds the caller's lists as given; Draw reads them by index.
            return new TemporaryGeometrySpec(lines, polylines, markers, markerSize, red, green, blue, type, width);
        }

        /// <summary>Checks a clear request before the graphics are removed: a
        /// given list may not be empty or contain 0, and the number must be
        /// bounded.</summary>
        public static List<int> ValidateGraphicIds(IReadOnlyList<int> graphicIds)
        {
            // A missing list passes through as null and is not an error; only a list that was
            // given but empty is refused.
            if (graphicIds == null) return null;
            if (graphicIds.Count == 0)
                throw new ModelEditValidationException(
                    "graphicIds was given as an empty list; omit it, or pass the ids obdedor_draw_temporary_geometry returned.");
            // Draw never hands back 0 as an id because it records a 0 from DrawPolyLine as a
            // failure, so a 0 here cannot match any drawn graphic.
            if (graphicIds.Contains(0))
                throw new ModelEditValidationException(
                    "graphicIds contains 0, which is never a graphic id (ids may be negative); pass the ids exactly as obdedor_draw_temporary_geometry returned them.");
            // Duplicates are dropped before the cap is checked. For example, 6000 entries holding
            // 4000 distinct ids pass, and only the 4000 are returned.
            List<int> ids = graphicIds.Distinct().ToList();
            if (ids.Count > MaxGraphicIds)
                throw new ModelEditValidationException($"at most {MaxGraphicIds} graphicIds per call.");
            return ids;
        }

        /// <summary>
        /// Names every unexpected key in quotes and ends with the expected shape, so the caller can
        /// see both what was wrong and what is allowed.
        /// </summary>
        private static void RefuseUnknownKeys(Dictionary<string, System.Text.Json.JsonElement> unknown, string name, string shape)
        {
            if (unknown != null && unknown.Count > 0)
                throw new ModelEditValidationException(
                    $"{name}: unknown key(s) " + string.Join(", ", unknown.Keys.Select(k => "'" + k + "'")) +
                    ". It is " + shape + ".");
        }

        /// <summary>
        /// A null label is allowed. Length is counted in UTF-16 characters, so 511 is the most a
        /// label can have.
        /// </summary>
        private static void ValidateLabel(string label, string name)
        {
            if (label != null && label.Length > MaxLabelLength)
                throw new ModelEditValidationException($"{name} is {label.Length} characters; at most {MaxLabelLength}.");
        }

        /// <summary>Resolves every location and draws on the global plane.
        /// Anything not drawn, by whatever cause, is reported, not dropped, and
        /// never throws over what was already drawn.</summary>
        public static TemporaryGeometryResultDto Draw(Model model, TemporaryGeometrySpec spec, ILogger logger)
        {
            // Resolving and drawing both run inside GlobalPlane.Run, and its result is what this
            // method returns.
            return GlobalPlane.Run(model, () =>
            {
                // One flat list of every coordinate to resolve, in the order of
                // the lines, then the polylines in point order, then the
                // markers: 2 per line, 1 per point, 1 per marker.
                List<(string Name, LocationDto Location)> locations = new List<(string, LocationDto)>();
                for (int i = 0; i < spec.Lines.Count; i++)
                {
                    locations.Add(($"lines[{i}].from", spec.Lines[i].From));
                    locations.Add(($"lines[{i}].to", spec.Lines[i].To));
                }
                for (int i = 0; i < spec.Polylines.Count; i++)
                    for (int j = 0; j < spec.Polylines[i].Points.Count; j++)
                        locations.Add(($"polylines[{i}].points[{j}]", spec.Polylines[i].Points[j]));
                for (int i = 0; i < spec.Markers.Count; i++)
                    locations.Add(($"markers[{i}]", spec.Markers[i]));

                // Resolve gets only the locations, in flat order. The code below relies on
                // resolved[i] matching locations[i], both to name rejects and to index points.
                List<(PointDto Point, string Error)> resolved =
                    GridOperations.Resolve(model, locations.Select(l => l.Location).ToList());
                List<string> rejected = resolved
                    .Select((r, i) => r.Error == null ? null : locations[i].Name + ": " + r.Error)
                    .OfType<string>().ToList();
                // At most 20 rejects are spelled out, and the rest are counted. For example, 25
                // rejects list 20 and then add "(and 5 more)".
                if (rejected.Count > 0)
                    // Nothing has been drawn yet, so the whole call is refused.
                    throw new ModelEditValidationException(
                        "nothing was drawn. " + string.Join(" ", rejected.Take(20)) +
                        (rejected.Count > 20 ? $" (and {rejected.Count - 20} more)" : ""));

                // p keeps the flat order of locations, and the drawing loops walk it with the
                // cursor k.
                List<Point> p = resolved.Select(r => new Point(r.Point.X, r.Point.Y, r.Point.Z)).ToList();

                GraphicsDrawer drawer = new GraphicsDrawer();
                // The request's 0–255 channel values are scaled to 0–1 here, so 255 becomes 1.0
                // and 128 becomes about 0.502.
                Tekla.Structures.Model.UI.Color color = new Tekla.Structures.Model.UI.Color(
                    spec.Red / 255.0, spec.Green / 255.0, spec.Blue / 255.0);
                GraphicPolyLine.LineType type = spec.LineType switch
                {
                    "dashed" => GraphicPolyLine.LineType.Dashed,
                    "dotted" => GraphicPolyLine.LineType.Dotted,
                    "dashdot" => GraphicPolyLine.LineType.DashDot,
                    _ => GraphicPolyLine.LineType.Solid,
                };
                List<int> ids = new List<int>();
                List<string> failures = new List<string>();
                int requested = 0, labels = 0;

                // Each call counts as requested, even one that fails, so requested equals lines
                // plus polylines plus three per marker. For example, 2 lines, 1 polyline and 3
                // markers give 12.
                void Draw(string name, IEnumerable<Point> vertices)
                {
                    requested++;
                    try
                    {
                        // Each call builds its own PolyLine from a fresh list, with the shared
                        // color, width and line type.
                        GraphicPolyLine line = new GraphicPolyLine(new PolyLine(vertices.ToList()), color, spec.Width, type);
                        int id = drawer.DrawPolyLine(line);
                        // A returned 0 means not drawn.
                        if (id != 0) ids.Add(id);
                        else failures.Add($"{name}: DrawPolyLine returned {id}, taken as not drawn (0).");
                    }
                    catch (Exception e) { failures.Add($"{name}: DrawPolyLine threw: {e.Message}"); }
                }
                // A blank or missing label is skipped silently and is not counted as requested or
                // as a failure.
                void DrawLabel(string name, Point at, string text)
                {
                    if (string.IsNullOrWhiteSpace(text)) return;
                    try
                    {
                        // DrawText returns no id, so a label only raises the labels count and
                        // cannot be cleared by id later.
                        if (drawer.DrawText(at, text, color)) labels++;
                        else failures.Add($"{name}: DrawText returned false.");
                    }
                    catch (Exception e) { failures.Add($"{name}: DrawText threw: {e.Message}"); }
                }

                // k must consume p in exactly the order the locations list was built: line pairs,
                // then polyline points, then markers.
                int k = 0;
                for (int i = 0; i < spec.Lines.Count; i++)
                {
                    // Two points are used per line, and the label goes at their midpoint. For
                    // example, a line from (0,0,0) to (1000,0,0) gets its label at (500,0,0).
                    Point a = p[k++], b = p[k++];
                    Draw($"lines[{i}]", new[] { a, b });
                    DrawLabel($"lines[{i}].label", new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2), spec.Lines[i].Label);
                }
                for (int i = 0; i < spec.Polylines.Count; i++)
                {
                    // GetRange returns a separate list, so appending the closing point below
                    // leaves p and the cursor positions unchanged.
                    List<Point> points = p.GetRange(k, spec.Polylines[i].Points.Count);
                    k += points.Count;
                    // A closed polyline repeats its first vertex at the end, and its label sits at
                    // that first point.
                    if (spec.Polylines[i].Closed) points.Add(points[0]);
                    Draw($"polylines[{i}]", points);
                    DrawLabel($"polylines[{i}].label", points[0], spec.Polylines[i].Label);
                }

                // Three centred segments along X, Y and Z.
                double h = spec.MarkerSize / 2.0;
                for (int i = 0; i < spec.Markers.Count; i++)
                {
                    Point q = p[k++];
                    Draw($"markers[{i}] x", new[] { new Point(q.X - h, q.Y, q.Z), new Point(q.X + h, q.Y, q.Z) });
                    Draw($"markers[{i}] y", new[] { new Point(q.X, q.Y - h, q.Z), new Point(q.X, q.Y + h, q.Z) });
                    Draw($"markers[{i}] z", new[] { new Point(q.X, q.Y, q.Z - h), new Point(q.X, q.Y, q.Z + h) });
                }

                // The counts are logged before the message is built. A nonzero failure count here
                // shows that part of the request was not drawn.
                logger.LogInformation(
                    "obdedor_draw_temporary_geometry -> requested={Requested} drawn={Drawn} labels={Labels} failures={Failures}.",
                    requested, ids.Count, labels, failures.Count);
                // Up to 10 ids are written out in invariant culture, and "..." marks the rest. The
                // full list is still in the result.
                string message = ids.Count == 0
                    ? "Nothing was drawn; see failures."
                    : $"Drew {ids.Count} temporary graphic(s) into every open model view. Remove them with " +
                      "obdedor_visualize_objects(action: clear, graphicIds: [" + string.Join(", ", ids.Take(10).Select(id => id.ToString(CultureInfo.InvariantCulture))) + (ids.Count > 10 ? ", ..." : "") +
                      "]). They are not part of the model and are never saved. Whether a view redraw also removes them is not yet verified.";
                // Labels get a separate note because they are not among the ids and cannot be
                // removed with a clear call.
                if (labels > 0) message += $" {labels} label(s) were drawn in the active view only; they have no id, and a view redraw (obdedor_visualize_objects action=redraw) removes them.";
                // Only the first MaxPolylines (50) failure messages are returned, while requested
                // and drawn keep their full counts.
                return new TemporaryGeometryResultDto(
                    requested, ids.Count, ids, labels, failures.Take(MaxPolylines).ToList(), message);
            });
        }

        /// <summary>
        /// Removes the named temporary graphic objects from every model view. Tekla
        /// has no way to ask which ids are gone, so this does not report what
        /// existed: an id that was not there is not an error.
        /// </summary>
        public static string RemoveGraphics(IReadOnlyList<int> ids, ILogger logger)
        {
            try
            {
                // The ids are boxed into an ArrayList because this GraphicsDrawer call takes a
                // non-generic IEnumerable.
                new GraphicsDrawer().RemoveTemporaryGraphicsObjects(new System.Collections.ArrayList(ids.ToList()));
                // The logged count is the number of ids asked for, not the number Tekla actually
                // removed.
                logger.LogInformation("obdedor_visualize_objects(clear) removed {Count} temporary graphic id(s).", ids.Count);
                return $"Asked Tekla to remove {ids.Count} temporary graphic(s) by id. Tekla does not report which ids existed, so an " +
                       "unknown id is not an error; if a line is still visible, redraw the view (obdedor_visualize_objects action=redraw).";
            }
            catch (Exception e)
            {
                // Logged with its stack before being reported.
                logger.LogWarning(e, "obdedor_visualize_objects(clear): RemoveTemporaryGraphicsObjects threw.");
                // A failure is returned as text, not rethrown, so the caller always gets a message
                // back.
                return "Removing the temporary graphics failed: " + e.Message;
            }
        }
    }

    /// <summary>
    /// A checked draw request, as returned by
    /// <see cref="TemporaryGeometryOperations.Validate"/>.
    /// </summary>
    public sealed record TemporaryGeometrySpec(
        IReadOnlyList<TemporaryLineDto> Lines,
        IReadOnlyList<TemporaryPolylineDto> Polylines,
        IReadOnlyList<LocationDto> Markers,
        double MarkerSize,
        int Red,
        int Green,
        int Blue,
        string LineType,
        int Width);
}

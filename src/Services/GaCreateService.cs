using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Drawing;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One view to draw on a general arrangement drawing: its kind ("plan",
    /// "elevation" or a full model view), the level and grid line it is taken at,
    /// the direction it is seen from, and how far above and below it reaches, in
    /// millimeters.
    /// </summary>
    internal sealed record GaViewSpec(
        string Kind, string Level, string GridLine, string LookFrom, double DepthUp, double DepthDown)
    {
        /// <summary>True for a cross-section view — a plan or an elevation.</summary>
        public bool IsSlice => Kind == "plan" || Kind == "elevation";
    }

    /// <summary>
    /// What was asked for: the views to draw, the part markers to print on each sheet,
    /// how the sheets are split, the kinds of erection details to find and how many
    /// of them to draw at most.
    /// </summary>
    internal sealed record GaRequest(
        IReadOnlyList<GaViewSpec> Views,
        IReadOnlyList<string> Annotate,
        string SplitBy,
        IReadOnlyList<string>? Details = null,
        int MaxDetails = 8)
    {
        /// <summary>The details to find; none when none were asked for.</summary>
        public IReadOnlyList<string> DetailKinds => Details ?? Array.Empty<string>();
    }

    /// <summary>
    /// One part of the split: the value shared by the parts it holds, the level they
    /// sit on when they share one, the name of the grid line nearest them, and the
    /// part numbers it holds.
    /// </summary>
    internal sealed record GaSplitGroup(
        string Value, double? LevelZ, string GridLine, IReadOnlyList<int> Members);

    /// <summary>
    /// One view of a slice: its name, the direction it faces, its own axes and box,
    /// the level it opens onto when it has one, and its cut plane.
    /// </summary>
    internal sealed record GaSliceView(
        string Name, string Facing,
        double[] AxisX, double[] AxisY, double[] Min, double[] Max,
        double? LevelZ, double[] Plane);

    /// <summary>
    /// Finds the erection details to draw on general arrangement sheets and places
    /// the sheet's views again when the details do not fit.
    /// </summary>
    internal static class GaErectionDetails
    {
        /// <summary>
        /// Works out which erection details to draw on each sheet: one structure
        /// read for the whole drawing's parts, the details filtered per sheet by the
        /// parts the sheet shows. A structure that cannot be read leaves every sheet
        /// without detail views, with the reason in its note.
        /// </summary>
        public static List<GaPlan> Plan(Tekla.Structures.Model.Model model, List<GaPlan> sheets, GaRequest request,
            LearnSettings settings, Microsoft.Extensions.Logging.ILogger logger, int graphSeconds)
        {
            // With no detail kinds asked for or no sheets, the sheets come back unchanged and the
            // structure is never read.
            if (request.DetailKinds.Count == 0 || sheets.Count == 0) return sheets;

            StructureGraph? graph;
            GridLocator? grid;
            string source;
            try
            {
                // The structure read reports its progress within the 0 to 30 range of the tool's
                // progress.
                using (ToolProgress.Within(0, 30))
                {
                    // One read covers the parts of every sheet together, and Distinct asks once
                    // for a part shown on several sheets, so the read cost does not grow with the
                    // number of sheets.
                    var wanted = sheets.SelectMany(s => s.Identifiers.Select(i => i.Item1)).Distinct().ToList();
                    (graph, grid, source) = StructureOperations.GraphForParts(model, wanted, settings, logger, graphSeconds);
                }
            }
            catch (Exception ex)
            {
                // A failed read is logged once for the whole drawing rather than once per sheet.
                logger.LogWarning(ex, "{Tool}: the structure could not be read for the detail places.", "obdedor_create_ga_drawing");
                // The exception message goes into the note, so the reason shows on the sheet
                // itself.
                var note = "No detail views: the structure could not be read for the places (" + ex.Message + ").";
                // Every sheet gets an empty detail list, not a missing one, together with the same
                // note. The sheets are still returned, so the drawing is made without details.
                return sheets.Select(s => s with { Details = Array.Empty<ErectionDetailGroup>(), DetailNote = note }).ToList();
            }

            // Each sheet is filtered against the one shared graph and grid, so sheets differ only
            // by the parts they show.
            return sheets.Select(s =>
            {
                // Only details among the parts shown on this sheet are planned for it.
                var onTheSheet = new HashSet<int>(s.Identifiers.Select(i => i.Item1));
                // The found counts are passed out so the note can tell how many detail groups and
                // places exist against how many are drawn under MaxDetails.
                var planned = ErectionDetailRules.Plan(graph, onTheSheet, request.DetailKinds,
                    request.MaxDetails, p => grid.Where(p, 300), p => GaDetailRows.ShownOnSheet(s.Views, s.Extent, p), out var groupsFound, out var placesFound, 4);
                return s with
                {
                    Details = planned,
                    DetailGroupsFound = groupsFound,
                    DetailNote = GaDetailRows.Note(source, groupsFound, planned.Count, request.MaxDetails, placesFound)
                };
            }).ToList();
        }

        /// <summary>
        /// Whether a created row's detail kept its own place rather than being
        /// placed beside its view.
        /// </summary>
        public static bool NotPlaced(GaDetailRowDto row) =>
            row.Created && row.Note?.Contains("own place was kept") == true;

        /// <summary>
        /// Has Tekla arrange the placement's sheet's views again, reporting whatever
        /// could not be done — never failing the call: the placement is already
        /// there, and only the arrangement is messy.
        /// </summary>
        public static string? Arrange(DrawingHandler handler, string? modelPath, ParsedDrawingHandle handle)
        {
            try
            {
                // An "arrange" request with no view ids and no setting changes leaves the choice
                // of placement to Tekla.
                var request = new DrawingViewEditRequest(
                    "arrange", Array.Empty<int>(), null,
                    null, null, null, null, 10,
                    new ViewSettingsChange(null, null, null, null, null, null, null, null, null, null, null, null),
                    Array.Empty<ValidatedDrawingPoint>(), 0, 0, null,
                    null, null, null, false, false, false, null);
                // Any failure here is caught below and returned as text, so the already created
                // placement is kept.
                var r = DrawingViewEditOperations.Edit(handler, modelPath, handle, request, null);
                // The prefix records why the views were moved before Tekla's own message.
                return "Some details could not be placed beside their view, so Tekla placed the views again: " + r.Message;
            }
            catch (Exception ex) { return "Some details could not be placed beside their view and Tekla could not place the views again (" + ex.Message + "): arrange them in Tekla."; }
        }

        /// <summary>
        /// Adds one group's detail view to the open GA: a detail circle at the group's drawn place,
        /// cut at the kind's radius and scale from the first 2D view of the sheet whose restriction
        /// box holds the place (300 mm margin). The row carries the parent and the new view and mark,
        /// and the edit's message and warnings as its note.
        /// </summary>
        public static GaDetailRowDto AddOne(DrawingHandler handler, string? modelPath, ParsedDrawingHandle handle,
            IReadOnlyDictionary<int, string> viewKinds, ErectionDetailGroup group)
        {
            var drawing = handler.GetActiveDrawing();
            if (drawing == null) return GaDetailRows.Row(group, "Not created: the GA is not open in the drawing editor.");
            var place = new Tekla.Structures.Geometry3d.Point(group.Drawn.Point[0], group.Drawn.Point[1], group.Drawn.Point[2]);
            foreach (var kind in viewKinds.Where(k => !string.Equals(k.Value, "3d", StringComparison.OrdinalIgnoreCase)))
            {
                if (DrawingViews.ResolveView(drawing, kind.Key) is not View parent || parent.RestrictionBox is not { } box) continue;
                var at = DrawingViews.GlobalToView(parent, place);
                if (!Inside(at, box, GaDetailRows.BasicViewMarginMm)) continue;
                var request = new DrawingViewEditRequest(
                    "addDetail", Array.Empty<int>(), kind.Key,
                    null, null, null, null, 10,
                    new ViewSettingsChange(ErectionDetailRules.ScaleOf(group.Kind)),
                    new[] { new ValidatedDrawingPoint(at.X, at.Y, DrawingPointValidation.ViewSpace, kind.Key) }, 0, 0,
                    ErectionDetailRules.RadiusOf(group.Kind), null, null, null, false, false, false, null);
                var r = DrawingViewEditOperations.Edit(handler, modelPath, handle, request, null);
                var note = string.Join(" ", new[] { r.Message }.Concat(r.Warnings ?? Array.Empty<string>()));
                return GaDetailRows.Row(group, note) with { ParentViewId = kind.Key, DetailViewId = r.NewViewId, MarkId = r.NewMarkId, Created = r.NewViewId != null };
            }
            return GaDetailRows.Row(group, "Not created: no 2D view of this sheet shows the place; obdedor_edit_drawing_views action=addDetail adds it from another view.");
        }

        /// <summary>Whether a point is within a box widened by a margin on every side.</summary>
        private static bool Inside(Tekla.Structures.Geometry3d.Point p, Tekla.Structures.Geometry3d.AABB box, double margin) =>
            p.X >= box.MinPoint.X - margin && p.X <= box.MaxPoint.X + margin
            && p.Y >= box.MinPoint.Y - margin && p.Y <= box.MaxPoint.Y + margin
            && p.Z >= Math.Min(box.MinPoint.Z, box.MaxPoint.Z) - margin && p.Z <= Math.Max(box.MinPoint.Z, box.MaxPoint.Z) + margin;
    }
}

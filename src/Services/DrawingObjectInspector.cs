/*
 * Looks up objects of one drawing by their drawing ids and describes each requested one. The
 * sheet's objects are scanned once, within an object count and the shared call time budget, to
 * collect the wanted ones. The sheet container is then matched on its own. Each requested id is
 * then formatted in the caller's order and ends up inspected, not found, or not inspected for lack
 * of budget. The result carries a summary and a note when the scan hit its count limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.DrawingInternal;
using DG = Tekla.Structures.Drawing;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Inspection of the objects of a drawing, looked up by their drawing id.
    /// </summary>
    internal static class DrawingObjectInspector
    {
        /// <summary>Objects enumerated when looking them up by id before the search stops.</summary>
        public const int MaxScanned = 20000;

        /// <summary>
        /// Reads the requested objects of a drawing, the sheet among them.
        /// </summary>
        public static InspectObjectsResultDto Inspect(DG.DrawingHandler handler, string modelPath,
            ParsedDrawingHandle? handle, IReadOnlyList<int> ids, InspectRequest request, ILogger logger)
        {
            // The mark returned here is used only in the log lines; messages use drawing.Mark.
            DG.Drawing drawing = DrawingOperations.ResolveDrawingForRead(handler, modelPath, handle, out string mark);
            var clock = Stopwatch.StartNew();
            // A set lets repeated ids count once, so the scan can stop as soon as every distinct
            // id is found.
            var wanted = new HashSet<int>(ids);
            var found = new Dictionary<int, DG.DrawingObject>();
            DG.ContainerView container = drawing.GetSheet();
            int scanned = 0;
            DG.DrawingObjectEnumerator enumerator = container.GetAllObjects();
            enumerator.SelectInstances = false;
            // Stops at the first of: end of objects, all wanted found, MaxScanned objects counted,
            // or the call budget spent; scanned is incremented only when the first two checks
            // pass.
            while (enumerator.MoveNext() && found.Count < wanted.Count && scanned++ < MaxScanned && clock.Elapsed < ObjectInspector.CallBudget)
            {
                DG.DrawingObject current = enumerator.Current;
                if (current == null)
                {
                    continue;
                }

                int? id = Id(current);
                // The first object seen with an id is kept; TrySelect's outcome is ignored and the
                // object is recorded either way.
                if (id is int value && wanted.Contains(value) && !found.ContainsKey(value))
                {
                    DrawingWrites.TrySelect(current, out string _);
                    found[value] = current;
                }
            }

            // The sheet is matched after the scan, so it is found even when the scan stopped
            // early.
            if (wanted.Contains(Id(container) ?? int.MinValue))
            {
                found[Id(container).Value] = container;
            }

            // The formatter's budget check uses the same clock as the scan, so time spent
            // searching counts against formatting too.
            var formatter = new InspectValueFormatter(request.Depth, request.MaxItemsPerCollection,
                () => clock.Elapsed > ObjectInspector.CallBudget, 3000);
            var inspected = new List<InspectedObjectDto>();
            var notFound = new List<string>();
            var notInspected = new List<string>();
            // Walking the caller's list keeps output in request order; a repeated id is inspected
            // again each time.
            foreach (int id in ids)
            {
                if (!found.TryGetValue(id, out DG.DrawingObject obj))
                {
                    notFound.Add($"{id}: no object with this drawing id on {drawing.Mark} (ids change when an assembly drawing is reopened; list them again with obdedor_get_drawing_objects)");
                    continue;
                }

                // Once the budget runs out, every remaining found id goes to notInspected rather
                // than being partly formatted.
                if (formatter.BudgetSpent || clock.Elapsed > ObjectInspector.CallBudget)
                {
                    notInspected.Add($"{id}: node budget or time limit");
                    continue;
                }

                var timer = Stopwatch.StartNew();
                formatter.StartObject();
                List<Dictionary<string, object>> values = null;
                List<Dictionary<string, object>> paths = null;
                // With no paths, all properties are described starting at depth 1; otherwise only
                // the named paths are.
                if (request.Paths == null)
                {
                    values = formatter.DescribeProperties(obj, 1);
                }
                else
                {
                    paths = request.Paths.Select(p => formatter.DescribePath(obj, p)).ToList();
                }

                var skipped = new List<string>();
                // Drawing objects have no report properties here, so a request for them is only
                // noted.
                if (request.ReportProperties != null)
                {
                    skipped.Add("reportProperties are read for model objects only.");
                }

                Type type = obj.GetType();
                inspected.Add(new InspectedObjectDto(id.ToString(System.Globalization.CultureInfo.InvariantCulture), Guid(obj),
                    id, type.Name, InspectValueFormatter.TypeChain(type), timer.ElapsedMilliseconds,
                    values, paths, null, null, formatter.ObjectNodeCount, formatter.Truncated, skipped));
                logger.LogInformation("obdedor_inspect_object: drawing {Drawing} {Type} {Id} inspected, {Nodes} nodes.",
                    mark, type.Name, id, formatter.ObjectNodeCount);
            }

            string summary = $"{inspected.Count} drawing object(s) of {drawing.Mark} inspected"
                + (notFound.Count > 0 ? $", {notFound.Count} not found" : string.Empty)
                + (notInspected.Count > 0 ? $", {notInspected.Count} not inspected" : string.Empty) + ".";
            // Only the count limit adds this note; a scan cut short by time leaves unmatched ids
            // in notFound without one.
            List<string> scanNote = scanned >= MaxScanned
                ? new List<string> { $"Only the first {MaxScanned} objects of the drawing were searched." }
                : new List<string>();
            return new InspectObjectsResultDto(inspected.Count, inspected, notFound, notInspected,
                inspected.Any(o => o.Truncated), scanNote, summary);
        }

        /// <summary>
        /// Null when the identifier can't be read, so such an object never matches a wanted id.
        /// </summary>
        private static int? Id(DG.DatabaseObject obj)
        {
            try
            {
                return obj.GetIdentifier().ID;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Empty for an empty GUID or when the identifier can't be read.
        /// </summary>
        private static string Guid(DG.DatabaseObject obj)
        {
            try
            {
                System.Guid guid = obj.GetIdentifier().GUID;
                return guid == System.Guid.Empty ? string.Empty : guid.ToString("D");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}

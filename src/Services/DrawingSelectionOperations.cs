/*
 * Turns a batch of text identifiers into distinct model object IDs, then selects those objects'
 * drawing instances, or the marks related to them, in the open drawing. ResolveModelObjects runs
 * first and builds the targets that Select consumes. Targets without a model ID go straight into
 * Select's skipped list. Select walks each target's instances on the sheet under one shared time
 * budget, can keep only the instances in a given view, drops repeated drawing objects by ID, and
 * hands everything to the drawing selector in one call. Select and Clear both go through
 * ActiveDrawing, which throws when no drawing is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One identifier of a drawing-selection batch, after resolution against the model:
    /// <c>ModelId</c> set when the object is in the model, null plus the error otherwise.
    /// </summary>
    public sealed record DrawingSelectTarget(string Input, int? ModelId, string? Error);

    /// <summary>
    /// Selects model objects in the open drawing by their model identity.
    ///
    /// DrawingObjectSelector.SelectObjects() only accepts drawing objects, so the drawing
    /// instances of each model object are looked up on the sheet (or the marks related to
    /// them), and those are selected.
    /// </summary>
    public static class DrawingSelectionOperations
    {
        public const int MaxIdentifiers = 2000;

        /// <summary>Kind of drawing object for the selection: the instances themselves.</summary>
        public const string Objects = "objects";

        /// <summary>Kind of drawing object for the selection: the marks related to the instances.</summary>
        public const string Marks = "marks";

        /// <summary>
        /// Time the whole batch may spend enumerating drawing instances; the identifiers
        /// not reached within it are reported as not attempted.
        /// </summary>
        private static readonly TimeSpan ScanBudget = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Input order is kept. A failed identifier keeps its text and the resolver's error, or a
        /// generic message when the resolver gives none. When two inputs resolve to the same
        /// object, for example a numeric ID and another identifier of the same part, only the first
        /// becomes a target.
        /// </summary>
        public static List<DrawingSelectTarget> ResolveModelObjects(Tekla.Structures.Model.Model model, IReadOnlyList<string> identifiers)
        {
            var targets = new List<DrawingSelectTarget>();
            var seen = new HashSet<int>();
            foreach (var input in identifiers)
            {
                Tekla.Structures.Model.ModelObject? mo = ModelEditOperations.Resolve(model, input, out string? error);
                if (mo == null)
                {
                    targets.Add(new DrawingSelectTarget(input, null, error ?? "not found in the model."));
                    continue;
                }
                // A later duplicate is dropped without a skipped entry, so the targets can be
                // fewer than the identifiers.
                if (seen.Add(mo.Identifier.ID))
                    targets.Add(new DrawingSelectTarget(input, mo.Identifier.ID, null));
            }
            return targets;
        }

        /// <summary>
        /// The caller passes in requested, and it is used as given in the counts and the message.
        /// Any kind other than Marks selects the instances themselves.
        /// </summary>
        public static SelectObjectsResultDto Select(DrawingHandler handler, IReadOnlyList<DrawingSelectTarget> targets,
            int requested, string kind, int? viewId, bool extend)
        {
            Drawing drawing = ActiveDrawing(handler);
            ContainerView sheet = drawing.GetSheet();   // every object of the drawing, not only the selected views
            if (viewId.HasValue)
                DrawingViews.ResolveView(drawing, viewId.Value);
            // The skipped list starts with the unresolved targets, each shown as its input and its
            // error.
            var skipped = targets.Where(t => t.ModelId == null).Select(t => $"'{t.Input}': {t.Error}").ToList();

            // This list is passed unchanged to SelectObjects.
            var picked = new ArrayList();
            var pickedIds = new HashSet<int>();
            var views = new HashSet<int>();
            // An object whose ID cannot be read is always added, because its identity cannot be
            // checked. The view set counts the distinct views among the picks for the message and
            // for ViewCount.
            Action<DrawingObject, int?> pick = (obj, view) =>
            {
                int? id = DrawingViews.TryGetId(obj);
                // the same drawing object may come up more than once: the id is the identity
                if (!id.HasValue || pickedIds.Add(id.Value))
                {
                    picked.Add(obj);
                    if (view.HasValue) views.Add(view.Value);
                }
            };

            // This holds the start time of the scan. The elapsed time is checked only before each
            // target, so a target that starts within the budget runs to its end. For example, with
            // 40 targets and the budget exceeded before index 25, notEnumerated is 15.
            var deadline = DateTime.UtcNow;
            int notEnumerated = 0;
            var identified = targets.Where(t => t.ModelId.HasValue).ToList();
            int found = 0;
            for (int t = 0; t < identified.Count; t++)
            {
                if (DateTime.UtcNow - deadline > ScanBudget)
                {
                    notEnumerated = identified.Count - t;
                    break;
                }
                DrawingSelectTarget target = identified[t];
                int shown = 0, inOtherViews = 0, marksFound = 0;
                // This gives every drawing instance of the model object on the whole sheet, in any
                // view.
                DrawingObjectEnumerator instances = sheet.GetModelObjects(new Tekla.Structures.Identifier(target.ModelId!.Value));
                while (instances.MoveNext())
                {
                    DrawingObject? instance = instances.Current;
                    if (instance == null) continue;
                    int? view = DrawingViews.TryGetViewId(instance);
                    // Instances in other views only decide which skipped message is written.
                    if (viewId.HasValue && view != viewId.Value) { inOtherViews++; continue; }
                    shown++;
                    if (kind == Marks)
                        foreach (var mark in RelatedMarks(instance))
                        {
                            marksFound++;
                            // A mark whose own view cannot be read is counted under the view of
                            // its instance.
                            pick(mark, DrawingViews.TryGetViewId(mark) ?? view);
                        }
                    else
                        pick(instance, view);
                }
                if (shown > 0) found++;   // counted by the instances shown, so an object without a mark still counts as found
                // Nothing shown in the requested view but something shown elsewhere produces the
                // "other views" message. Nothing shown anywhere produces the "not on this drawing"
                // message.
                if (shown == 0)
                    skipped.Add(inOtherViews > 0
                        ? $"'{target.Input}': object {(target.ModelId)} is shown on this drawing only in other views than view {viewId}."
                        : $"'{target.Input}': object {target.ModelId} is not shown on the drawing '{DrawingName(drawing)}'.");
                else if (kind == Marks && marksFound == 0)
                    skipped.Add($"'{target.Input}': object {target.ModelId} is shown, but no mark on this drawing labels it (obdedor_part_marks adds one).");
            }

            string drawingName = DrawingName(drawing);
            string kindWord = kind == Marks ? "mark(s)" : "drawing object(s)";
            // This sentence is appended to both the empty result and the success message, so the
            // caller learns which identifiers to send again.
            string notGone = notEnumerated > 0
                ? $" {notEnumerated} identifier(s) were not looked at within {ScanBudget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} s; call again with them (extend=true keeps this selection)." : "";
            // The selector is not called here, so the existing selection in the drawing stays as
            // it was.
            if (picked.Count == 0)
                return new SelectObjectsResultDto(false, requested, 0, skipped,
                    $"Nothing was selected in the drawing '{drawingName}': none of the objects has a {(kind == Marks ? "mark" : "drawing instance")} there" +
                        (viewId.HasValue ? $" in view {viewId.Value}" : "") + $" (see notFound). The selection was left as it was.{notGone}") { Drawing = drawingName };

            // With extend true the picks are added to the current selection. With false they
            // replace it.
            bool selected = handler.GetDrawingObjectSelector().SelectObjects(picked, extend);
            string message = selected
                ? $"Selected {picked.Count} {kindWord} in {views.Count} view(s) of the drawing '{drawingName}' for {found} of {requested} identifier(s)" +
                    (extend ? ", added to the selection." : "; the new selection replaces the old one.") + (skipped.Count > 0 ? $" {skipped.Count} skipped (see notFound)." : "") + notGone
                : $"Tekla did not accept the selection of {picked.Count} {kindWord} in the drawing '{drawingName}' (SelectObjects returned false).";
            // When Tekla rejects the selection, the selected count is reported as 0, whatever was
            // picked.
            return new SelectObjectsResultDto(selected, requested, selected ? picked.Count : 0, skipped, message)
            {
                Drawing = drawingName,
                ViewCount = views.Count,
                NotAttempted = notEnumerated > 0 ? notEnumerated : (int?)null
            };
        }

        public static SelectObjectsResultDto Clear(DrawingHandler handler)
        {
            Drawing drawing = ActiveDrawing(handler);
            // Clearing touches no identifiers, so the requested and selected counts are both 0.
            bool cleared = handler.GetDrawingObjectSelector().UnselectAllObjects();
            string drawingName = DrawingName(drawing);
            return new SelectObjectsResultDto(cleared, 0, 0, Array.Empty<string>(),
                cleared ? $"Cleared the selection in the drawing '{drawingName}'." : $"Tekla did not clear the selection in the drawing '{drawingName}' (UnselectAllObjects returned false).")
                { Drawing = drawingName };
        }

        /// <summary>
        /// Select and Clear both need the open drawing, because only that drawing has a selection.
        /// They throw here instead of returning a result.
        /// </summary>
        private static Drawing ActiveDrawing(DrawingHandler handler)
        {
            return handler.GetActiveDrawing()
                ?? throw new ArgumentException("No drawing is open in the drawing editor, and only the open drawing has a selection. Open it first (obdedor_active_drawing action=open). Nothing was selected.");
        }

        /// <summary>Marks related to a model object's drawing instance.</summary>
        private static IEnumerable<Mark> RelatedMarks(DrawingObject instance)
        {
            // The marks are collected into a list inside the try, so a failure part-way through
            // returns the marks read so far, and the caller's loop never sees the exception.
            var marks = new List<Mark>();
            try
            {
                var related = instance.GetRelatedObjects();
                while (related.MoveNext())
                    if (related.Current is Mark mark) marks.Add(mark);
            }
            catch (Exception) { }
            return marks;
        }

        private static string DrawingName(Drawing drawing)
        {
            // The drawing's mark is preferred and its name is the fallback. A failure while
            // reading either gives "?", so building a message cannot throw here.
            try { return string.IsNullOrEmpty(drawing.Mark) ? drawing.Name : drawing.Mark; }
            catch (Exception) { return "?"; }
        }
    }
}

/*
 * Applies one edit action to the views of one drawing sheet: changing view settings, moving views,
 * turning them in the drawing plane, letting Tekla arrange the sheet, or adding a section or
 * detail view cut from a parent view. Edit resolves the drawing and builds an EditContext, which
 * reads the sheet size and whether the drawing is open, then hands it to the handler for the
 * requested action. The set, move and rotate handlers follow the same order. They resolve and
 * check every requested view before writing anything, return planned rows on a dry run, write each
 * view and record failures by index, commit and save once if anything was written, then read each
 * view back and compare it with what was asked. Warnings gather in the context's shared list and
 * leave through Answer with the rows. AddView picks view settings through a chain of fallbacks,
 * creates the view and its mark, tags both, moves the view beside its parent and judges whether it
 * came out blank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Changes the views on a drawing sheet: their settings, where they sit,
    /// their turn in the drawing plane, Tekla's own arrangement, and new
    /// section and detail views.
    /// </summary>
    internal static class DrawingViewEditOperations
    {
        /// <summary>
        /// Passed as the tool name to every CommitAndSave call in this class.
        /// </summary>
        public const string ToolName = "obdedor_edit_drawing_views";

        /// <summary>
        /// How far, in paper mm, a read-back origin may lie from where it was put.
        /// </summary>
        private const double OriginTolerance = 0.5;

        /// <summary>
        /// Said once a view has been turned.
        /// </summary>
        internal const string RotateAnnotationNote = "Marks, dimensions and texts in a turned view follow Tekla's own rules: the Open API says only that the turn works like the Rotate view command of the drawing editor. Check them with obdedor_snapshot_drawing; a drawing update may place them again.";

        /// <summary>
        /// Takes sectionCandidates when the caller has already ranked section settings per drawing
        /// type; with null, SectionCandidates ranks them itself when a section needs them.
        /// </summary>
        public static DrawingViewEditResultDto Edit(Tekla.Structures.Drawing.DrawingHandler handler, string modelPath, ParsedDrawingHandle? handle, DrawingViewEditRequest request, IReadOnlyDictionary<string, List<DrawingSectionSettings.Candidate>>? sectionCandidates = null)
        {
            // usesSelection is false, so the drawing named by the handle is the one changed, not
            // whichever drawing happens to be open; a dry run passes DryRun so resolving may leave
            // the drawing unopened.
            var drawing = DrawingOperations.ResolveDrawingForModify(handler, modelPath, handle, "changed", out var handleText, dryRun: request.DryRun, usesSelection: false);
            // The context constructor reads the sheet, the open state and the sheet size once for
            // the whole action. On a real run it throws if the drawing is not the active one, so
            // no view is touched on a drawing that is not open.
            var c = new EditContext(handler, drawing, handleText, request) { ModelPath = modelPath, SectionCandidates = sectionCandidates };
            // Action names are matched exactly and case-sensitively. Any other value throws only
            // after the drawing has been resolved and the context built.
            return request.Action switch
            {
                "set" => SetViews(c),
                "move" => MoveViews(c),
                "rotate" => RotateViews(c),
                "arrange" => Arrange(c),
                "addSection" => AddView(c, section: true),
                "addDetail" => AddView(c, section: false),
                _ => throw new ArgumentException($"Unknown action '{request.Action}'."),
            };
        }

        /// <summary>The view with this id; the sheet itself is refused.</summary>
        private static Tekla.Structures.Drawing.ViewBase Resolve(EditContext c, int id, string name)
        {
            // name is the request field the id came from ("viewIds", "relativeTo", "viewId") and
            // appears only in the error message.
            var view = DrawingViews.ResolveView(c.Drawing, id);
            // The sheet is refused so that no action can move, turn or set the whole sheet in
            // place of one view on it.
            if (DrawingViews.IsSheet(view))
                throw new ArgumentException($"{name} {id} is the sheet itself, not a view. Nothing was changed.");
            return view;
        }

        /// <summary>
        /// Whether the view prints. A view that does not print is refused
        /// unless allowHidden is set; the answer names the printing view with
        /// the same label, if there is one.
        /// </summary>
        private static bool? CheckPrints(EditContext c, Tekla.Structures.Drawing.ViewBase view)
        {
            // The verdict has three states. False refuses the view unless AllowHidden is set. Null
            // lets the view through with a warning. True lets it through silently. Every caller
            // runs this in its first loop, before any write, so one refused view aborts the whole
            // request with nothing changed.
            var (prints, why) = DrawingViewOperations.Prints(view, c.Open, c.SheetWidth, c.SheetHeight, c.FramesUnknown);
            if (prints == false && !c.Request.AllowHidden)
            {
                // The same-label twin is looked up only on the refusal path, so the extra pass
                // over all views costs nothing when the view prints.
                var twin = SameLabelPrinting(c, view);
                throw new ArgumentException("View " + DrawingViews.Describe(view) + " does not print (" + why + "): Tekla keeps it in the drawing database (a combined, empty or parked view)."
                    + (twin == null ? string.Empty : " The printed view with the same label is " + DrawingViews.Describe(twin) + ": use its id.")
                    + " Pass allowHidden=true to change it anyway. Nothing was changed.");
            }
            if (prints is null)
                c.Warnings.Add($"Whether view {DrawingViews.Describe(view)} prints could not be told ({why}).");
            return prints;
        }

        private static Tekla.Structures.Drawing.ViewBase? SameLabelPrinting(EditContext c, Tekla.Structures.Drawing.ViewBase view)
        {
            try
            {
                // Builds a row for every view with its id, label, name and print verdict. The
                // refused view itself is forced to printed=false, so it can never be named as its
                // own twin.
                var all = DrawingViews.GetViews(c.Drawing, out _);
                var rows = all.Select(v => (id: DrawingViews.TryGetId(v), label: DrawingViews.TryGetLabel(v),
                    name: DrawingViews.TryGetName(v), printed: v == view || DrawingViews.SameView(v, view)
                        ? (bool?)false : DrawingViewOperations.Prints(v, c.Open, c.SheetWidth, c.SheetHeight, c.FramesUnknown).Prints)).ToList();
                // SameLabelAs returns one twin id (or null) per row, in row order, so the refused
                // view's index in rows selects its answer.
                var twins = DrawingViewPlacement.SameLabelAs(rows);
                // If the refused view's id cannot be read or is not among the rows, me is -1 and
                // no twin is named. Any exception above also yields null, so the refusal is thrown
                // without the hint.
                int me = rows.FindIndex(r => r.id == DrawingViews.TryGetId(view));
                int? twinId = me >= 0 ? twins[me] : null;
                return twinId == null ? null : all.FirstOrDefault(v => DrawingViews.TryGetId(v) == twinId);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Falls back from label to name to view type, so a row always has some readable name when
        /// any of the three can be read.
        /// </summary>
        private static string NameOf(Tekla.Structures.Drawing.ViewBase view)
            => DrawingViews.TryGetLabel(view) ?? DrawingViews.TryGetName(view) ?? DrawingViews.TryGetViewType(view);

        /// <summary>Best-effort: a view that will not report its own place is done to, not failed for.</summary>
        private static DrawingSpacePointDto? TryOrigin(Tekla.Structures.Drawing.ViewBase view)
        {
            // A null origin is allowed by set, rotate and arrange. Move turns it into an error
            // because its shift is computed from the origin.
            try { return DrawingViews.SheetOrigin(view); }
            catch (Exception) { return null; }
        }

        private static double[]? TryFrame(Tekla.Structures.Drawing.ViewBase view)
        {
            try
            {
                // The array order [minX, minY, maxX, maxY] is relied on by ToBox, by AddView's
                // default position and by the DrawingViewLayout calls that take frames.
                var box = DrawingViews.SheetFrame(view);
                return box == null ? null : new[] { box.MinX, box.MinY, box.MaxX, box.MaxY };
            }
            catch (Exception) { return null; }
        }

        private static DrawingBoxDto? ToBox(double[]? box)
            => box == null ? null : new DrawingBoxDto("sheet", null, box[0], box[1], box[2], box[3]);

        /// <summary>
        /// Prints up to three decimals in invariant culture and drops trailing zeros: 20.0 gives
        /// "20", 12.34567 gives "12.346".
        /// </summary>
        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------
        //  set
        // ---------------------------------------------------------------

        private static DrawingViewEditResultDto SetViews(EditContext c)
        {
            // The first phase resolves, checks and applies settings in memory for every view. Only
            // then does the second phase write anything.
            var request = c.Request;
            var views = new List<(Tekla.Structures.Drawing.View view, Tekla.Structures.Drawing.View.ViewAttributes attributes, List<string> changes,
                bool? prints, double? scale, DrawingSpacePointDto? origin)>();
            // A bad id, a view that is not a model view, a refused hidden view, or an unknown enum
            // name in Apply all throw inside this loop, so nothing is written for any view.
            foreach (var id in request.ViewIds)
            {
                var resolved = Resolve(c, id, "viewIds");
                if (resolved is not Tekla.Structures.Drawing.View view)
                    throw new ArgumentException($"viewIds {id} is a {resolved.GetType().Name}, which has no view settings; give the views inside it. Nothing was changed.");
                var prints = CheckPrints(c, view);
                // Apply edits this attributes value. The view takes it only when it is assigned
                // back and Modify runs in the write loop.
                var attributes = view.Attributes;
                var changes = Apply(attributes, request.Settings);
                // The scale and origin captured here become the "before" columns of each row.
                views.Add((view, attributes, changes, prints, DrawingViews.TryGetScale(view), TryOrigin(view)));
            }

            var rows = new List<DrawingViewEditRowDto>();
            // On a dry run, the row's new scale is the requested scale, or the current one when
            // none was asked. Views already matching the request show "nothing: already so".
            if (request.DryRun)
            {
                rows.AddRange(views.Select(v => new DrawingViewEditRowDto(
                    DrawingViews.TryGetId(v.view), NameOf(v.view), true, v.prints, v.scale, request.Settings.Scale ?? v.scale, v.origin, null, null,
                    v.changes.Count == 0 ? new List<string> { "nothing: already so" } : v.changes, null)));
                return Answer(c, rows, false, false, null, null,
                    $"DRY RUN: would change {views.Count(v => v.changes.Count > 0)} of {views.Count} view(s); nothing was changed.");
            }

            // touched holds the indices Modify accepted, and putFailure holds a message per failed
            // index. Views with no changes are neither written nor counted in either.
            var touched = new List<int>();
            var putFailure = new Dictionary<int, string>();
            for (int i = 0; i < views.Count; i++)
            {
                var w = views[i];
                if (w.changes.Count == 0) continue;
                try
                {
                    w.view.Attributes = w.attributes;
                    // A false return or an exception marks only that view as failed; the loop goes
                    // on with the others.
                    if (w.view.Modify()) touched.Add(i);
                    else putFailure[i] = DrawingWrites.DescribeFailure(w.view, "Modify");
                }
                catch (Exception e) { putFailure[i] = "Modify threw: " + e.Message; }
            }
            // The drawing is committed only when at least one Modify succeeded. Otherwise commit
            // stays null and the answer reports neither committed nor saved.
            var commit = touched.Count > 0 ? DrawingWrites.CommitAndSave(c.Handler, c.Drawing, ToolName, request.Save) : null;

            // Each view yields one row, in request order: failed write, nothing to change, read
            // back, or written but unreadable.
            for (int i = 0; i < views.Count; i++)
            {
                var w = views[i];
                if (putFailure.TryGetValue(i, out var failure))
                {
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), false, w.prints, w.scale, null,
                        w.origin, null, null, w.changes, failure));
                }
                else if (w.changes.Count == 0)
                {
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), true, w.prints, w.scale, w.scale,
                        w.origin, w.origin, null, new[] { "nothing: already so" }, null));
                }
                else if (DrawingWrites.TryReadBack(w.view, () => (w.view.Attributes, TryOrigin(w.view), TryFrame(w.view)), out var after, out var note))
                {
                    var differs = Differs(after.Attributes, request.Settings);
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), differs.Count == 0, w.prints,
                        w.scale, after.Attributes.Scale, w.origin, after.Item2, ToBox(after.Item3), w.changes,
                        differs.Count == 0 ? null : "Read back differently: " + string.Join("; ", differs) + "."));
                }
                else
                {
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), false, w.prints, w.scale, null,
                        w.origin, null, null, w.changes, "Modified but not read back (" + note + "); check it in Tekla."));
                }
            }

            // Counts successful rows whose change list is not the single "nothing" entry. Example:
            // three views, one already so, one read back differently, one written as asked; this
            // gives 1 of 3.
            var changed = rows.Count(r => r.Success && r.Changes != null && (r.Changes.Count != 1 || !r.Changes[0].StartsWith("nothing", StringComparison.Ordinal)));
            return Answer(c, rows, commit?.Committed ?? false, commit?.Saved ?? false, null, null,
                $"Changed {changed} of {views.Count} view(s)." + (commit == null ? " Nothing needed a change." : " " + commit.Describe())
                + " A drawing update or arrange may place views again: check with obdedor_get_drawing_views.");
        }

        /// <summary>
        /// Sets only the given attributes and lists what changed; everything
        /// else stays as Tekla has it.
        /// </summary>
        private static List<string> Apply(Tekla.Structures.Drawing.View.ViewAttributes a, ViewSettingsChange s)
        {
            // A null setting leaves that attribute alone. A given one is written and listed only
            // when it differs from the current value, with doubles compared to within 1e-9.
            var changes = new List<string>();

            if (s.Scale is { } scale && Math.Abs(a.Scale - scale) > 1e-9)
            {
                changes.Add($"scale {F(a.Scale)} to {F(scale)}");
                a.Scale = scale;
            }

            // The shortening settings are read as one value, edited, and assigned back only when
            // some part of them changed (cutChanged). An untouched shortening is never written.
            var cut = a.Shortening;
            bool cutChanged = false;
            if (s.CutParts is { } cutParts && cut.CutParts != cutParts) { changes.Add($"shortening.cutParts {cut.CutParts} to {cutParts}"); cut.CutParts = cutParts; cutChanged = true; }
            if (s.CutPartType is { } partType)
            {
                // Enum.Parse is case-sensitive and throws ArgumentException for a name the enum
                // lacks. Because SetViews calls Apply before any write, that aborts the whole
                // request.
                var type = (Tekla.Structures.Drawing.View.ShorteningCutPartType)Enum.Parse(typeof(Tekla.Structures.Drawing.View.ShorteningCutPartType), partType);
                if (cut.CutPartType != type) { changes.Add($"shortening.cutPartType {cut.CutPartType} to {type}"); cut.CutPartType = type; cutChanged = true; }
            }
            if (s.MinimumLength is { } minimum && Math.Abs(cut.MinimumLength - minimum) > 1e-9)
            { changes.Add($"shortening.minimumLength {F(cut.MinimumLength)} to {F(minimum)}"); cut.MinimumLength = minimum; cutChanged = true; }
            if (s.OffsetPaperMm is { } offset && Math.Abs(cut.Offset - offset) > 1e-9)
            { changes.Add($"shortening.offset {F(cut.Offset)} to {F(offset)}"); cut.Offset = offset; cutChanged = true; }
            if (s.CutSkewParts is { } skew && cut.CutSkewParts != skew) { changes.Add($"shortening.cutSkewParts {cut.CutSkewParts} to {skew}"); cut.CutSkewParts = skew; cutChanged = true; }
            if (cutChanged) a.Shortening = cut;

            if (s.FixedPlacing is { } fixedPlacing && a.FixedViewPlacing != fixedPlacing)
            { changes.Add($"placing {(a.FixedViewPlacing ? "fixed" : "free")} to {(fixedPlacing ? "fixed" : "free")}"); a.FixedViewPlacing = fixedPlacing; }
            if (s.Reflected is { } reflected && a.ReflectedView != reflected)
            { changes.Add($"reflected {a.ReflectedView} to {reflected}"); a.ReflectedView = reflected; }
            if (s.Undeformed is { } undeformed && a.UndeformedView != undeformed)
            { changes.Add($"undeformed {a.UndeformedView} to {undeformed}"); a.UndeformedView = undeformed; }
            if (s.NeighbourExtension is { } extension && Math.Abs(a.ViewExtensionForNeighbourParts - extension) > 1e-9)
            { changes.Add($"neighbourExtension {F(a.ViewExtensionForNeighbourParts)} to {F(extension)}"); a.ViewExtensionForNeighbourParts = extension; }
            // The vertical and horizontal label changes are both listed as "label", told apart
            // only by their enum values.
            if (s.LabelVertical is { } vertical)
            {
                var v = (Tekla.Structures.Drawing.View.VerticalLabelPosition)Enum.Parse(typeof(Tekla.Structures.Drawing.View.VerticalLabelPosition), vertical);
                if (a.LabelPositionVertical != v) { changes.Add($"label {a.LabelPositionVertical} to {v}"); a.LabelPositionVertical = v; }
            }
            if (s.LabelHorizontal is { } horizontal)
            {
                var h = (Tekla.Structures.Drawing.View.HorizontalLabelPosition)Enum.Parse(typeof(Tekla.Structures.Drawing.View.HorizontalLabelPosition), horizontal);
                if (a.LabelPositionHorizontal != h) { changes.Add($"label {a.LabelPositionHorizontal} to {h}"); a.LabelPositionHorizontal = h; }
            }

            return changes;
        }

        /// <summary>What the read-back attributes do not show as asked.</summary>
        private static List<string> Differs(Tekla.Structures.Drawing.View.ViewAttributes a, ViewSettingsChange s)
        {
            // Uses a 1e-6 tolerance, looser than Apply's 1e-9, so a number that Tekla stores with
            // slight round-off is not reported as different. Enum settings are compared by name
            // against the request text.
            var differs = new List<string>();
            void Check(bool wrong, string text) { if (wrong) differs.Add(text); }
            Check(s.Scale is { } scale && Math.Abs(a.Scale - scale) > 1e-6, $"scale {F(a.Scale)}");
            Check(s.CutParts is { } cutParts && a.Shortening.CutParts != cutParts, $"shortening.cutParts {a.Shortening.CutParts}");
            Check(s.CutPartType is { } partType && a.Shortening.CutPartType.ToString() != partType, $"shortening.cutPartType {a.Shortening.CutPartType}");
            Check(s.MinimumLength is { } minimum && Math.Abs(a.Shortening.MinimumLength - minimum) > 1e-6, $"shortening.minimumLength {F(a.Shortening.MinimumLength)}");
            Check(s.OffsetPaperMm is { } offset && Math.Abs(a.Shortening.Offset - offset) > 1e-6, $"shortening.offset {F(a.Shortening.Offset)}");
            Check(s.CutSkewParts is { } skew && a.Shortening.CutSkewParts != skew, $"shortening.cutSkewParts {a.Shortening.CutSkewParts}");
            Check(s.FixedPlacing is { } fixedPlacing && a.FixedViewPlacing != fixedPlacing, $"placing {(a.FixedViewPlacing ? "fixed" : "free")}");
            Check(s.Reflected is { } reflected && a.ReflectedView != reflected, $"reflected {a.ReflectedView}");
            Check(s.Undeformed is { } undeformed && a.UndeformedView != undeformed, $"undeformed {a.UndeformedView}");
            Check(s.NeighbourExtension is { } extension && Math.Abs(a.ViewExtensionForNeighbourParts - extension) > 1e-6, $"neighbourExtension {F(a.ViewExtensionForNeighbourParts)}");
            Check(s.LabelVertical is { } vertical && a.LabelPositionVertical.ToString() != vertical, $"label {a.LabelPositionVertical}");
            Check(s.LabelHorizontal is { } horizontal && a.LabelPositionHorizontal.ToString() != horizontal, $"label {a.LabelPositionHorizontal}");
            return differs;
        }

        // ---------------------------------------------------------------
        //  move
        // ---------------------------------------------------------------

        private static DrawingViewEditResultDto MoveViews(EditContext c)
        {
            // As in set, every view is resolved, checked for printing and required to report its
            // origin before any view moves.
            var request = c.Request;
            var views = new List<(Tekla.Structures.Drawing.ViewBase view, bool? prints, DrawingSpacePointDto origin, double[]? frame)>();
            foreach (var id in request.ViewIds)
            {
                var view = Resolve(c, id, "viewIds");
                var prints = CheckPrints(c, view);
                // Unlike the other actions, an unreadable origin aborts here, because every shift
                // is measured from an origin.
                var origin = TryOrigin(view)
                    ?? throw new ArgumentException($"The origin of view {DrawingViews.Describe(view)} could not be read. Nothing was changed.");
                views.Add((view, prints, origin, TryFrame(view)));
            }

            // The shift: to an absolute place, or beside another view.
            IReadOnlyList<(double dx, double dy)> shifts;
            // With at, the shift takes the first view's origin onto (AtX, AtY). For example, an
            // origin of (100, 50) and at = (150, 80) give a shift of (50, 30).
            if (request.HasAt)
            {
                shifts = new[] { (request.AtX!.Value - views[0].origin.X, request.AtY!.Value - views[0].origin.Y) };
            }
            else
            {
                // With relativeTo, the reference view and every moved view must have a paper
                // frame. Place returns one shift per moved frame, in the order given, for the
                // requested side and gap.
                var relative = Resolve(c, request.RelativeTo!.Value, "relativeTo");
                var relativeFrame = TryFrame(relative);
                var nofit = views.Where(v => v.frame == null).Select(t => DrawingViews.Describe(t.view)).ToList();
                // The message tells the two causes of a missing frame apart. In an open drawing
                // the view has a zero frame; in a drawing that is not open, no frames are reported
                // at all.
                if (relativeFrame == null || nofit.Count > 0)
                    throw new ArgumentException("relativeTo needs the paper frames of the views, and " + (relativeFrame == null ? "view " + DrawingViews.Describe(relative) : string.Join(", ", nofit))
                        + " " + (c.Open ? "has a zero frame (a view Tekla does not print)" : "is in a drawing that is not open (only an open drawing reports frames; a real run opens it, or open it with obdedor_active_drawing action=open)")
                        + ". Nothing was changed.");
                shifts = DrawingViewLayout.Place(relativeFrame, views.Select(v => v.frame!).ToList(), request.Side!, request.Gap);
            }

            var rows = new List<DrawingViewEditRowDto>();
            // Where each view lands on the sheet.
            var after = new List<(DrawingSpacePointDto origin, double[]? frame)>();
            // Each target origin and shifted frame is computed before any write. A view that would
            // reach past the sheet edge only gets a warning, not a refusal.
            for (int i = 0; i < views.Count; i++)
            {
                var (dx, dy) = shifts[i];
                var t = views[i];
                var target = new DrawingSpacePointDto("sheet", null, t.origin.X + dx, t.origin.Y + dy);
                var frame = t.frame == null ? null : DrawingViewLayout.Shift(t.frame, dx, dy);
                after.Add((target, frame));
                if (frame != null && DrawingViewLayout.LeavesSheet(frame, c.SheetWidth, c.SheetHeight))
                    c.Warnings.Add("View " + DrawingViews.Describe(t.view) + " would reach past the sheet edge at its new place.");
            }

            // A dry run reports the targets and the shifted frames computed above, without
            // touching the views.
            if (request.DryRun)
            {
                for (int i = 0; i < views.Count; i++)
                {
                    var t = views[i];
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(t.view), NameOf(t.view), true, t.prints,
                        DrawingViews.TryGetScale(t.view), DrawingViews.TryGetScale(t.view), t.origin, after[i].origin, ToBox(after[i].frame),
                        new List<string> { System.FormattableString.Invariant($"moved by {shifts[i].dx:0.#}, {shifts[i].dy:0.#} paper mm") }, null));
                }
                return Answer(c, rows, false, false, null, null, $"DRY RUN: would move {views.Count} view(s); nothing was changed.");
            }

            // A moved model view gets fixed placing, so Tekla keeps it where it
            // was put; fixedPlacing=false sets it free instead.
            bool free = request.Settings.FixedPlacing == false;
            // free is true only when fixedPlacing=false was asked. A null or true request pins the
            // moved model view with fixed placing.
            var failure = new Dictionary<int, string>();
            var changes = new List<List<string>>();
            for (int i = 0; i < views.Count; i++)
            {
                var t = views[i];
                var note = new List<string> { System.FormattableString.Invariant($"moved by {shifts[i].dx:0.#}, {shifts[i].dy:0.#} paper mm") };
                changes.Add(note);
                try
                {
                    var origin = t.view.Origin;
                    // The shift is added to the view's own origin, and Z is kept as it was.
                    t.view.Origin = new Tekla.Structures.Geometry3d.Point(origin.X + shifts[i].dx, origin.Y + shifts[i].dy, origin.Z);
                    // Only a model view carries placing attributes. Other views only have their
                    // origin moved.
                    if (t.view is Tekla.Structures.Drawing.View model)
                    {
                        var attributes = model.Attributes;
                        // Placing is rewritten only when the current state is the opposite of the
                        // wanted one. For example, with no fixedPlacing given, free is false, so a
                        // view whose FixedViewPlacing is false is set to true and notes "placing
                        // free to fixed".
                        if (attributes.FixedViewPlacing == free)
                        {
                            note.Add("placing " + (free ? "fixed to free" : "free to fixed"));
                            attributes.FixedViewPlacing = !free;
                            model.Attributes = attributes;
                        }
                    }
                    if (!t.view.Modify()) failure[i] = DrawingWrites.DescribeFailure(t.view, "Modify");
                }
                catch (Exception e) { failure[i] = "Modify threw: " + e.Message; }
            }
            // Commits when at least one view wrote without failure; when every view failed,
            // nothing is committed.
            var commit = failure.Count < views.Count ? DrawingWrites.CommitAndSave(c.Handler, c.Drawing, ToolName, request.Save) : null;

            for (int i = 0; i < views.Count; i++)
            {
                var t = views[i];
                if (failure.TryGetValue(i, out var fail))
                {
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(t.view), NameOf(t.view), false, t.prints,
                        DrawingViews.TryGetScale(t.view), null, t.origin, null, null, changes[i], fail));
                }
                else if (DrawingWrites.TryReadBack(t.view, () => (origin: TryOrigin(t.view), frame: TryFrame(t.view)), out var after2, out var note))
                {
                    // error is the larger of the X and Y gaps between the read-back origin and the
                    // target. An unreadable origin counts as infinite, so its row fails. Example:
                    // target (150, 80) read back as (150.3, 80.6) gives 0.6 > 0.5, and the row
                    // fails.
                    double error = after2.origin == null ? double.PositiveInfinity
                        : Math.Max(Math.Abs(after2.origin.X - after[i].origin.X), Math.Abs(after2.origin.Y - after[i].origin.Y));
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(t.view), NameOf(t.view), error <= OriginTolerance,
                        t.prints, DrawingViews.TryGetScale(t.view), DrawingViews.TryGetScale(t.view), t.origin, after2.origin, ToBox(after2.frame), changes[i],
                        error <= OriginTolerance ? null : System.FormattableString.Invariant($"The origin read back {error:0.#} paper mm from where it was put: Tekla placed the view itself.")));
                }
                else
                {
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(t.view), NameOf(t.view), false, t.prints, DrawingViews.TryGetScale(t.view), null,
                        t.origin, null, null, changes[i], "Modified but not read back (" + note + "); check it in Tekla."));
                }
            }

            return Answer(c, rows, commit?.Committed ?? false, commit?.Saved ?? false, null, null,
                $"Moved {rows.Count(x => x.Success)} of {views.Count} view(s)." + (commit == null ? string.Empty : " " + commit.Describe()));
        }

        // ---------------------------------------------------------------
        //  rotate
        // ---------------------------------------------------------------

        private static DrawingViewEditResultDto RotateViews(EditContext c)
        {
            // Each view's turn is worked out in the first loop, so a refused or wrong-typed view
            // aborts before any view turns.
            var request = c.Request;
            var views = new List<(Tekla.Structures.Drawing.View view, bool? prints, double degrees, DrawingViewAxesDto? axes, DrawingSpacePointDto? origin, string? line)>();
            foreach (var id in request.ViewIds)
            {
                var resolved = Resolve(c, id, "viewIds");
                // RotateViewOnDrawingPlane exists only on a model view.
                if (resolved is not Tekla.Structures.Drawing.View view)
                    throw new ArgumentException($"viewIds {id} is a {resolved.GetType().Name}: only a model view turns. Nothing was changed.");
                var prints = CheckPrints(c, view);

                string? line = null;
                double degrees;
                // A given angle wins over points, and positive means counterclockwise. With
                // points, both are taken from sheet into view coordinates before TurnToHorizontal
                // works out the turn.
                if (request.Angle is { } given) degrees = given;
                else
                {
                    // The two points are given on paper; the turn lays the
                    // line between them horizontal in the view.
                    var a = DrawingViews.ToViewPoint(c.Drawing, request.Points[0], view);
                    var b = DrawingViews.ToViewPoint(c.Drawing, request.Points[1], view);
                    degrees = DrawingViewLayout.TurnToHorizontal(a.X, a.Y, b.X, b.Y);
                    line = System.FormattableString.Invariant($"the line from ({a.X:0.#}, {a.Y:0.#}) to ({b.X:0.#}, {b.Y:0.#}) in the view lies horizontal after it");
                }
                // The display axes taken here, before the turn, are the base against which the
                // read-back measures how far the view turned.
                views.Add((view, prints, degrees, DrawingViewOperations.TryAxes(view), TryOrigin(view), line));
            }

            var rows = new List<DrawingViewEditRowDto>();
            if (request.DryRun)
            {
                foreach (var w in views)
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), true, w.prints,
                        DrawingViews.TryGetScale(w.view), DrawingViews.TryGetScale(w.view), w.origin, null, ToBox(TryFrame(w.view)),
                        TurnChanges(w.degrees, w.line), null) { TurnedDegrees = w.degrees });
                // Turns under 0.01 degrees count as no turn, here and in the write and row loops
                // alike.
                return Answer(c, rows, false, false, null, null, $"DRY RUN: would turn {views.Count(t => Math.Abs(t.degrees) >= 0.01)} of {views.Count} view(s) in the drawing plane (counterclockwise positive); nothing was changed.");
            }

            var failure = new Dictionary<int, string>();
            bool anyTurned = false;
            for (int i = 0; i < views.Count; i++)
            {
                var w = views[i];
                if (Math.Abs(w.degrees) < 0.01) continue;       // nothing to turn
                try
                {
                    // Each view turns in its own call. A false return or a throw marks only that
                    // view as failed.
                    if (w.view.RotateViewOnDrawingPlane(w.degrees)) anyTurned = true;
                    else failure[i] = DrawingWrites.DescribeFailure(w.view, "RotateViewOnDrawingPlane");
                }
                catch (Exception e) { failure[i] = "RotateViewOnDrawingPlane threw: " + e.Message; }
            }
            // The drawing is committed only when at least one turn was accepted.
            var commit = anyTurned ? DrawingWrites.CommitAndSave(c.Handler, c.Drawing, ToolName, request.Save) : null;

            for (int i = 0; i < views.Count; i++)
            {
                var w = views[i];
                var changes = TurnChanges(w.degrees, w.line);
                if (failure.TryGetValue(i, out var fail))
                {
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), false, w.prints,
                        DrawingViews.TryGetScale(w.view), null, w.origin, null, null, changes, fail));
                }
                else if (Math.Abs(w.degrees) < 0.01)
                {
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), true, w.prints,
                        DrawingViews.TryGetScale(w.view), DrawingViews.TryGetScale(w.view), w.origin, w.origin, ToBox(TryFrame(w.view)),
                        changes, null) { TurnedDegrees = 0 });
                }
                else if (DrawingWrites.TryReadBack(w.view, () => (axes: DrawingViewOperations.TryAxes(w.view), origin: TryOrigin(w.view), frame: TryFrame(w.view)), out var after, out var note))
                {
                    // Vec turns each axis into an array, or null when the axes could not be read.
                    // TurnedDegrees compares the X axis before and after, with the after Y axis
                    // passed as well. RotationVerdict then sorts the result into asked, unknown,
                    // none, opposite or another angle.
                    double? measured = DrawingViewLayout.TurnedDegrees(Vec(w.axes?.X), Vec(after.axes?.X), Vec(after.axes?.Y));
                    var verdict = DrawingViewLayout.RotationVerdict(w.degrees, measured);
                    string? error = verdict switch
                    {
                        "asked" => null,
                        "unknown" => null,
                        "none" => "Tekla accepted the turn, but the display axes read back unturned: check the view with obdedor_snapshot_drawing.",
                        "opposite" => System.FormattableString.Invariant($"Tekla turned the view the other way ({measured:0.#} degrees): call again with angle {-2 * w.degrees:0.###} to turn it as asked."),
                        _ => System.FormattableString.Invariant($"The display axes read back turned {measured:0.#} degrees, not {w.degrees:0.#}: check the view with obdedor_snapshot_drawing."),
                    };
                    changes.Add(measured == null ? "read back: the display axes could not be compared" : System.FormattableString.Invariant($"read back: turned {measured:0.#} degrees"));
                    // An unknown measurement leaves the row successful but adds a warning, since
                    // the turn itself was accepted.
                    if (verdict == "unknown")
                        c.Warnings.Add("How far view " + DrawingViews.Describe(w.view) + " turned could not be read from its display axes; check it with obdedor_snapshot_drawing.");
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), error == null, w.prints,
                        DrawingViews.TryGetScale(w.view), DrawingViews.TryGetScale(w.view), w.origin, after.origin, ToBox(after.frame), changes, error)
                    { TurnedDegrees = measured, DisplayAxesAfter = after.axes });
                }
                else
                {
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(w.view), NameOf(w.view), false, w.prints, DrawingViews.TryGetScale(w.view), null,
                        w.origin, null, null, changes, "Turned but not read back (" + note + "); check it in Tekla."));
                }
            }

            // The note on annotations is added once per call, and only when some view turned.
            if (anyTurned) c.Warnings.Add(RotateAnnotationNote);
            // Counts successful rows whose first change begins with "turned". Views left alone
            // begin with "nothing" and are not counted.
            return Answer(c, rows, commit?.Committed ?? false, commit?.Saved ?? false, null, null,
                $"Turned {rows.Count(x => x.Success && x.Changes is { Count: > 0 } && x.Changes[0].StartsWith("turned", StringComparison.Ordinal))} of {views.Count} view(s) in the drawing plane (counterclockwise positive)."
                + (commit == null ? " Nothing was turned." : " " + commit.Describe()));
        }

        /// <summary>
        /// Maps a possibly missing axis to [X, Y, Z] or null, the form TurnedDegrees takes.
        /// </summary>
        private static double[]? Vec(VectorDto? v) => v == null ? null : new[] { v.X, v.Y, v.Z };

        // ---------------------------------------------------------------
        //  arrange
        // ---------------------------------------------------------------

        private static DrawingViewEditResultDto Arrange(EditContext c)
        {
            // The origin of every view is captured before PlaceViews, so only the views Tekla
            // actually moves are reported afterwards.
            var views = DrawingViews.GetViews(c.Drawing, out _);
            var before = views.Select(v => (view: v, origin: TryOrigin(v))).ToList();

            if (c.Request.DryRun)
            {
                var parked = NoteParked(c, views, "now");
                return Answer(c, Array.Empty<DrawingViewEditRowDto>(), false, false, null, null,
                    $"DRY RUN: would let Tekla place the {views.Count} view(s) on the sheet again (Drawing.PlaceViews); nothing was changed.") with
                    { ParkedViewIds = parked };
            }

            bool placed;
            // PlaceViews works on the whole drawing. A throw or a false return ends the action
            // without a commit.
            try { placed = c.Drawing.PlaceViews(); }
            catch (Exception e) { return Answer(c, Array.Empty<DrawingViewEditRowDto>(), false, false, null, null, "PlaceViews threw: " + e.Message + ". Nothing was committed."); }
            if (!placed)
                return Answer(c, Array.Empty<DrawingViewEditRowDto>(), false, false, null, null, DrawingWrites.DescribeFailure(c.Drawing, "PlaceViews") + " Nothing was committed.");

            // Committed right after a successful PlaceViews, before the views are read again.
            var commit = DrawingWrites.CommitAndSave(c.Handler, c.Drawing, ToolName, c.Request.Save);

            var rows = new List<DrawingViewEditRowDto>();
            foreach (var (view, origin) in before)
            {
                // The view is selected again before its origin is read, and the result of that
                // select is ignored.
                DrawingWrites.TrySelect(view, out _);
                var after = TryOrigin(view);
                // A row is added when the view moved more than the tolerance in X or Y, or when
                // its origin could not be read before or after. Unmoved views get no row, and
                // every row added here is marked successful.
                if (origin == null || after == null || Math.Abs(after.X - origin.X) > OriginTolerance || Math.Abs(after.Y - origin.Y) > OriginTolerance)
                {
                    bool? prints = DrawingViewOperations.Prints(view, c.Open, c.SheetWidth, c.SheetHeight, c.FramesUnknown).Prints;
                    rows.Add(new DrawingViewEditRowDto(DrawingViews.TryGetId(view), NameOf(view), true, prints,
                        DrawingViews.TryGetScale(view), DrawingViews.TryGetScale(view), origin, after, ToBox(TryFrame(view)),
                        new[] { "placed by Tekla" }, null));
                }
            }

            // The parked check runs again after the arrange, since views that stay off the sheet
            // are not placed by it.
            var parkedList = NoteParked(c, views, "after the arrange");
            return Answer(c, rows, commit.Committed, commit.Saved, null, null,
                $"Tekla placed the views again: {rows.Count} of {views.Count} moved. {commit.Describe()}"
                + (parkedList == null ? string.Empty : $" {parkedList.Count} view(s) stay parked off the sheet: see warnings.")) with
                { ParkedViewIds = parkedList };
        }

        /// <summary>
        /// The ids of the views that are parked off the sheet, which Tekla's
        /// arrange does not place, with a warning on them and on views without
        /// a frame; null when none is parked.
        /// </summary>
        private static List<int>? NoteParked(EditContext c, IReadOnlyList<Tekla.Structures.Drawing.ViewBase> views, string when)
        {
            try
            {
                // The sheet is filtered out before ParkedAfterArrange, which splits the remaining
                // views into parked ids and ids with no frame.
                var (parked, unknown) = DrawingViewLayout.ParkedAfterArrange(views
                    .Where(v => !DrawingViews.IsSheet(v))
                    .Select(v => { var (prints, why) = DrawingViewOperations.Prints(v, c.Open, c.SheetWidth, c.SheetHeight, c.FramesUnknown); return (id: DrawingViews.TryGetId(v), prints, why); })
                    .ToList());
                if (unknown.Count > 0)
                    c.Warnings.Add($"{unknown.Count} view(s) have no frame (ids {string.Join(", ", unknown)}): Tekla keeps them in the drawing database and does not print them; there is nothing to place.");
                // Returning null rather than an empty list leaves ParkedViewIds out of the answer
                // when nothing is parked.
                if (parked.Count == 0) return null;
                c.Warnings.Add($"{parked.Count} view(s) are parked off the sheet {when} (prints=false; ids {string.Join(", ", parked)}): Tekla's arrange does not place them. "
                    + "To put one on the sheet, call action=move with viewIds=[id], allowHidden=true and at=[x, y] on the sheet (or relativeTo a printed view and side), then check prints with obdedor_get_drawing_views.");
                return parked;
            }
            catch (Exception e)
            {
                // A failure here only loses the parked list and its warnings; the arrange result
                // still stands.
                c.Warnings.Add("Which views are parked could not be read (" + e.Message + ").");
                return null;
            }
        }

        // ---------------------------------------------------------------
        //  addSection, addDetail
        // ---------------------------------------------------------------

        private static DrawingViewEditResultDto AddView(EditContext c, bool section)
        {
            var request = c.Request;
            string kind = section ? "section" : "detail";
            // The parent must be a printing model view other than a 3D view. Each check throws
            // before anything is created.
            var resolved = Resolve(c, request.ViewId!.Value, "viewId");
            if (resolved is not Tekla.Structures.Drawing.View parent)
                throw new ArgumentException($"viewId {request.ViewId} is a {resolved.GetType().Name}: a {kind} mark goes in a model view. Nothing was changed.");
            if (parent.ViewType == Tekla.Structures.Drawing.View.ViewTypes._3DView)
                throw new ArgumentException($"viewId {request.ViewId} is a 3D view: Tekla makes no {kind} from a 3D view. Give a front, top, end or section view. Nothing was changed.");
            bool? parentPrints = CheckPrints(c, parent);

            // All request points are taken from sheet into parent-view coordinates. For a section,
            // the first and last points end the cut line, and a third point makes the middle of a
            // curved section.
            var lineInView = request.Points.Select(p => DrawingViews.ToViewPoint(c.Drawing, p, parent)).ToList();
            var start = lineInView[0];
            Tekla.Structures.Geometry3d.Point boundary;             // section end, detail boundary
            Tekla.Structures.Geometry3d.Point? middle = null;       // curved section
            Tekla.Structures.Geometry3d.Point? labelPoint = null;   // detail
            if (section)
            {
                boundary = lineInView[lineInView.Count - 1];
                if (lineInView.Count == 3) middle = lineInView[1];
                // The points must be at least 1 apart in view units. RequireApart throws, so
                // nothing is created for a degenerate line.
                RequireApart(start, boundary, "the section line's start and end");
                if (middle != null) { RequireApart(start, middle, "the start and middle point"); RequireApart(middle, boundary, "the middle and end point"); }
            }
            else
            {
                // For a detail, the first point is the centre. With a radius, the boundary lies
                // radius to the right of it, and the label point (if any) is the second point;
                // otherwise the second point is the boundary and the third is the label.
                int point = 1;
                if (request.Radius is { } r) boundary = new Tekla.Structures.Geometry3d.Point(start.X + r, start.Y, start.Z);
                else { boundary = lineInView[1]; point = 2; RequireApart(start, boundary, "the detail centre and boundary point"); }
                labelPoint = lineInView.Count > point ? lineInView[point] : null;
                double detailRadius = Distance(start, boundary);
                // A missing label point sits one radius right of and above the centre. For
                // example, centre (100, 200) with radius 50 gives boundary (150, 200) and label
                // (150, 250).
                if (labelPoint == null)
                    labelPoint = new Tekla.Structures.Geometry3d.Point(start.X + detailRadius, start.Y + detailRadius, start.Z);
            }

            var parentFrame = TryFrame(parent);
            // Position priority: at, else 40 below the middle of the parent's frame for a section
            // or 40 right of it for a detail, else the sheet centre. With parent frame [10, 20,
            // 110, 90], a section goes to (60, -20) and a detail to (150, 55).
            var position = request.HasAt
                ? new Tekla.Structures.Geometry3d.Point(request.AtX!.Value, request.AtY!.Value, 0)
                : parentFrame != null
                    ? (section
                        ? new Tekla.Structures.Geometry3d.Point((parentFrame[0] + parentFrame[2]) / 2, parentFrame[1] - 40, 0)
                        : new Tekla.Structures.Geometry3d.Point(parentFrame[2] + 40, (parentFrame[1] + parentFrame[3]) / 2, 0))
                    : new Tekla.Structures.Geometry3d.Point(c.SheetWidth / 2, c.SheetHeight / 2, 0);

            var changes = new List<string>
            {
                section
                    ? System.FormattableString.Invariant($"{(middle == null ? "section" : "curved section")} from ({start.X:0.#}, {start.Y:0.#}) to ({boundary.X:0.#}, {boundary.Y:0.#}) in the parent view, depth up {request.DepthUp:0.#}, down {request.DepthDown:0.#} model mm")
                    : System.FormattableString.Invariant($"detail circle at ({start.X:0.#}, {start.Y:0.#}) radius {Distance(start, boundary):0.#} model mm in the parent view; it shows the parent view's depth"),
                request.HasAt
                    ? System.FormattableString.Invariant($"new view at ({position.X:0.#}, {position.Y:0.#}) on the sheet")
                    : "new view placed " + (section ? "below" : "right of") + " the parent, else beside it",
            };
            if (request.Settings.Scale is { } scale) changes.Add("scale 1:" + F(scale));
            // The settings are chosen even on a dry run, so the dry run reports which ones would
            // be used and carries their warnings.
            var (attributes, howChosen, blankRisk) = ViewAttributesFor(c, parent, section);
            changes.Add("view settings: " + howChosen);

            // This row describes the parent view and the cut made in it; the created view gets a
            // second row.
            var cutLine = new DrawingViewEditRowDto(DrawingViews.TryGetId(parent), NameOf(parent), true, parentPrints,
                DrawingViews.TryGetScale(parent), DrawingViews.TryGetScale(parent), TryOrigin(parent), null, ToBox(parentFrame),
                changes, null);

            if (request.DryRun)
                return Answer(c, new[] { cutLine }, false, false, null, null, "DRY RUN: would add a " + kind + " view from " + DrawingViews.Describe(parent) + "; nothing was created.")
                    with { ViewSettingsUsed = howChosen };

            // The requested scale overrides whatever settings were chosen, for the new view only,
            // and only on a real run.
            if (request.Settings.Scale is { } wanted)
                attributes.Scale = wanted;

            Tekla.Structures.Drawing.View created;
            Tekla.Structures.Drawing.DrawingObject mark;
            bool made;
            try
            {
                if (section)
                {
                    var markAttributes = new Tekla.Structures.Drawing.SectionMarkBase.SectionMarkAttributes();
                    // "standard" is loaded when no mark settings are named. A failed load is
                    // warned about only when a name was given.
                    LoadMarkSettings(c, () => markAttributes.LoadAttributes(request.MarkSettings ?? "standard"), request.MarkSettings);
                    if (request.MarkName != null) markAttributes.MarkName = request.MarkName;

                    if (middle != null)
                    {
                        // Tekla returns the new view and its mark through the out parameters, and
                        // either may be null after the call.
                        made = Tekla.Structures.Drawing.View.CreateCurvedSectionView(parent, start, middle, boundary, position,
                            request.DepthUp, request.DepthDown, attributes, markAttributes, out created, out var curved);
                        mark = curved;
                    }
                    else
                    {
                        made = Tekla.Structures.Drawing.View.CreateSectionView(parent, start, boundary, position,
                            request.DepthUp, request.DepthDown, attributes, markAttributes, out created, out var straight);
                        mark = straight;
                    }
                }
                else
                {
                    var markAttributes = new Tekla.Structures.Drawing.DetailMark.DetailMarkAttributes();
                    LoadMarkSettings(c, () => markAttributes.LoadAttributes(request.MarkSettings ?? "standard"), request.MarkSettings);
                    if (request.MarkName != null) markAttributes.MarkName = request.MarkName;
                    made = Tekla.Structures.Drawing.View.CreateDetailView(parent, start, boundary, labelPoint!, position,
                        attributes, markAttributes, out created, out var detail);
                    mark = detail;
                }
            }
            catch (Exception e)
            {
                return Answer(c, new[] { cutLine with { Success = false, Error = "Create" + (section ? "Section" : "Detail") + "View threw: " + e.Message } },
                    false, false, null, null, "The " + kind + " view was NOT created: " + e.Message) with { ViewSettingsUsed = howChosen };
            }
            // A false return or a missing view ends the action with the parent row failed and
            // nothing committed.
            if (!made || created == null)
                return Answer(c, new[] { cutLine with { Success = false, Error = "Create" + (section ? "Section" : "Detail") + "View returned false." } },
                    false, false, null, null, "The " + kind + " view was NOT created: Tekla returned false (a line that cuts nothing, or points outside the view).") with { ViewSettingsUsed = howChosen };

            // Both new objects are tagged as made here. OwnViewOfKind skips tagged views, so a
            // view added by this server is never used as the settings source for a later one.
            if (mark != null && !DrawingProvenance.TryTag(mark, out var markNote)) c.Warnings.Add("The MCP_CREATED tag could not be written on the " + kind + " mark (" + markNote + ").");
            if (!DrawingProvenance.TryTag(created, out var viewNote)) c.Warnings.Add("The MCP_CREATED tag could not be written on the " + kind + " view (" + viewNote + ").");

            string? note = null;
            // The new view is moved beside its parent only when no place was given and the
            // parent's frame is known. note then holds the side that is used in the row text.
            if (!request.HasAt && parentFrame != null)
                note = PlaceBesideParent(c, created, parentFrame, section);

            // Committed as soon as the view exists, whether or not placing beside the parent
            // worked.
            var commit = DrawingWrites.CommitAndSave(c.Handler, c.Drawing, ToolName, request.Save);
            var newId = DrawingViews.TryGetId(created);
            var markId = mark == null ? null : DrawingViews.TryGetId(mark);

            bool? blank;
            string why;
            DrawingViewEditRowDto createdRow;
            // After the commit, the new view's scale, origin and frame are read back.
            // NewViewVerdict judges blankness from the open state, the frame and the counts of all
            // parts and unhidden parts.
            if (DrawingWrites.TryReadBack(created, () => (scale: DrawingViews.TryGetScale(created), origin: TryOrigin(created), frame: TryFrame(created)), out var back, out var backNote))
            {
                var prints = DrawingViewOperations.Prints(created, c.Open, c.SheetWidth, c.SheetHeight, c.FramesUnknown).Prints;
                var (parts, printed) = CountParts(created);
                (blank, why) = DrawingViewLayout.NewViewVerdict(c.Open, back.frame, parts, printed);
                createdRow = new DrawingViewEditRowDto(newId, NameOf(created), true, prints, null, back.scale, null, back.origin, ToBox(back.frame),
                    new[] { "created " + kind + " view" + (note == null ? string.Empty : ", placed " + note + " the parent"), "view settings: " + howChosen, "content: " + why }, null);
            }
            else
            {
                blank = null;
                why = "the new view could not be read back (" + backNote + ")";
                createdRow = new DrawingViewEditRowDto(newId, null, true, null, null, null, null, null, null,
                    new[] { "created " + kind + " view", "view settings: " + howChosen }, "Created but not read back (" + backNote + ").");
            }
            // A blank view is not deleted. Its warning goes to the front of the list, ahead of
            // warnings from earlier steps.
            if (blank == true)
                c.Warnings.Insert(0, "The new " + kind + " view looks BLANK: " + why + ". It was kept: delete it in Tekla, then add it again with viewSettings naming " + kind + " view settings "
                    + (section ? "(a_section for assembly drawings, w_section for single-part drawings; obdedor_find_drawing_settings lists the .vi files)." : "(obdedor_find_drawing_settings lists the .vi files)."));
            else if (blank == null)
                c.Warnings.Add("Whether the new " + kind + " view shows anything could not be told (" + why + "): look at it with obdedor_snapshot_drawing.");
            else if (blankRisk && section)
                c.Warnings.Add("The new section view holds " + why + ", but a section made with its parent view settings printed blank in a field session (2026-11-10): look at it with obdedor_snapshot_drawing.");
            if (!section) c.Warnings.Add("A detail view shows the parent view's depth: to see more or less, change the parent or use a section.");

            return Answer(c, new[] { cutLine, createdRow }, commit.Committed, commit.Saved, newId, markId,
                (blank == true ? "WARNING: the new " + kind + " view looks blank (" + why + "). " : string.Empty)
                + $"Added a {kind} view (id {newId?.ToString(CultureInfo.InvariantCulture) ?? "?"}) with its mark (id {markId?.ToString(CultureInfo.InvariantCulture) ?? "?"}) in {DrawingViews.Describe(parent)}, view settings {howChosen}. {commit.Describe()}") with
                { ViewSettingsUsed = howChosen, NewViewBlank = blank };
        }

        /// <summary>A view's parts, and how many of them are not hidden.</summary>
        private static (int? parts, int? printed) CountParts(Tekla.Structures.Drawing.View view)
        {
            try
            {
                int parts = 0, printed = 0;
                var all = view.GetAllObjects(typeof(Tekla.Structures.Drawing.Part));
                // Counting stops at 5000 parts. Objects that are not parts are skipped, and a part
                // whose hidden state cannot be read counts as unhidden.
                while (parts < 5000 && all.MoveNext())
                {
                    if (all.Current is not Tekla.Structures.Drawing.Part part) continue;
                    parts++;
                    bool hidden;
                    try { hidden = part.Hideable.IsHidden; } catch (Exception) { hidden = false; }
                    if (!hidden) printed++;
                }
                return (parts, printed);
            }
            catch (Exception) { return (null, null); }
        }

        /// <summary>
        /// The settings a new section or detail is made with: the ones asked
        /// for, else those of a view of that kind Tekla made on this drawing,
        /// else (for a section) the first learned section settings file that
        /// loads, else the parent's own settings without cut parts, which may
        /// print blank.
        /// </summary>
        private static (Tekla.Structures.Drawing.View.ViewAttributes attributes, string description, bool blankRisk) ViewAttributesFor(EditContext c, Tekla.Structures.Drawing.View parent, bool section)
        {
            string kind = section ? "section" : "detail";
            // A named settings file wins when it loads. When it does not, a warning is added and
            // the chain goes on as though none had been named.
            if (c.Request.ViewSettings is { } named)
            {
                if (TryLoadViewSettings(named) is { } loaded)
                    return (loaded, named + " (viewSettings)", false);
                c.Warnings.Add("The view settings '" + named + "' could not be loaded; the " + kind + " settings were chosen as without viewSettings.");
            }

            // Another view of the kind on this drawing: Tekla made it with
            // settings that fill it.
            if (OwnViewOfKind(c, parent, section) is { } own)
            {
                // Reading the other view's attributes may throw, in which case the chain falls on
                // to the settings files.
                try { return (own.Attributes, "those of " + kind + " view " + DrawingViews.Describe(own) + ", which Tekla made for this drawing", false); }
                catch (Exception) { /* fall on */ }
            }

            // A section also tries the learned section settings files for its
            // drawing type.
            if (section)
            {
                // Candidates are tried in the order SectionCandidates returns, and the first that
                // loads is used.
                foreach (var candidate in SectionCandidates(c))
                {
                    if (TryLoadViewSettings(candidate.Name) is { } loaded)
                        return (loaded, candidate.Name + " (" + candidate.Source + ")", false);
                }
            }

            // The last fallback is the parent's own attributes with CutParts turned off, flagged
            // with blankRisk so AddView can warn.
            var inherited = parent.Attributes;
            var shortening = inherited.Shortening;
            shortening.CutParts = false;
            inherited.Shortening = shortening;
            if (section)
                c.Warnings.Add("No section view settings were found for this drawing (no section view of its own, no settings file naming one that loads): the parent view settings were used, with which a section printed blank in a field session. Pass viewSettings (a_section for assembly drawings, w_section for single-part drawings) if the new view shows nothing.");
            return (inherited, "the parent view settings (" + DrawingViews.Describe(parent) + "), without shortening", true);
        }

        /// <summary>The settings directory's own file of this name, loaded, or null.</summary>
        private static Tekla.Structures.Drawing.View.ViewAttributes? TryLoadViewSettings(string name)
        {
            try
            {
                var attributes = new Tekla.Structures.Drawing.View.ViewAttributes();
                // A false return from LoadAttributes, or a throw, gives null, so the caller moves
                // on to its next fallback.
                return attributes.LoadAttributes(name) ? attributes : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A view of the wanted kind on the drawing, other than the parent,
        /// not made by this server and not known not to print; or null.
        /// </summary>
        private static Tekla.Structures.Drawing.View? OwnViewOfKind(EditContext c, Tekla.Structures.Drawing.View parent, bool section)
        {
            try
            {
                var wanted = section
                    ? Tekla.Structures.Drawing.View.ViewTypes.SectionView
                    : Tekla.Structures.Drawing.View.ViewTypes.DetailView;
                foreach (var other in DrawingViews.GetViews(c.Drawing, out _))
                {
                    // The first view that qualifies is used. A view whose print state is unknown
                    // still qualifies; only one known not to print is skipped.
                    if (other is Tekla.Structures.Drawing.View candidate
                        && !DrawingViews.SameView(candidate, parent)
                        && candidate.ViewType == wanted
                        && !DrawingProvenance.IsTagged(candidate)
                        && DrawingViewOperations.Prints(candidate, c.Open, c.SheetWidth, c.SheetHeight, c.FramesUnknown).Prints != false)
                        return candidate;
                }
            }
            catch (Exception) { /* no settings from a view */ }
            return null;
        }

        /// <summary>
        /// The learned section settings candidates for this drawing's type,
        /// ordered by the names the drawing's own file holds.
        /// </summary>
        private static List<DrawingSectionSettings.Candidate> SectionCandidates(EditContext c)
        {
            try
            {
                // The drawing class picks the type code used as the dictionary key and for
                // ranking. Any other drawing class gets no candidates.
                string? drawingType = c.Drawing switch
                {
                    Tekla.Structures.Drawing.AssemblyDrawing => "ad",
                    Tekla.Structures.Drawing.SinglePartDrawing => "wd",
                    Tekla.Structures.Drawing.CastUnitDrawing => "cud",
                    Tekla.Structures.Drawing.GADrawing => "gd",
                    Tekla.Structures.Drawing.MultiDrawing => "md",
                    _ => null,
                };
                if (drawingType == null)
                    return new List<DrawingSectionSettings.Candidate>();
                // The caller's ranking is used when it has one for this type; otherwise Rank runs
                // with an empty list of files.
                var ranked = c.SectionCandidates != null && c.SectionCandidates.TryGetValue(drawingType, out var preranked)
                    ? preranked
                    : DrawingSectionSettings.Rank(Array.Empty<(string Name, string Source, string Text)>(), drawingType);
                if (ranked.Count == 0) return ranked;

                // When the drawing's own file is found, NamesIn reports which candidate names it
                // holds, and Order uses that to rank the list. Without a file, inDrawing is null.
                string? drawingFile = DrawingSectionSettings.DrawingFileOf(c.ModelPath, DrawingIndex.GetGuid(c.Drawing).ToString(), 2000);
                var inDrawing = drawingFile == null ? null : DrawingFileIndex.NamesIn(drawingFile, ranked.Select(r => r.Name));
                return DrawingSectionSettings.Order(ranked, inDrawing);
            }
            catch (Exception) { return new List<DrawingSectionSettings.Candidate>(); }
        }

        /// <summary>
        /// Loads the mark settings ("standard" when none are named). A named
        /// file that will not load is warned about, and Tekla's defaults stay.
        /// </summary>
        private static void LoadMarkSettings(EditContext c, Func<bool> load, string? settings)
        {
            bool loaded;
            // A throw from the load counts as a failed load, so creation goes on with Tekla's
            // defaults.
            try { loaded = load(); }
            catch (Exception) { loaded = false; }
            if (!loaded && settings != null)
                c.Warnings.Add("The mark settings '" + settings + "' could not be loaded; Tekla's defaults were used.");
        }

        /// <summary>
        /// Moves a new view beside its parent, on a side where it fits, and
        /// pins it there with fixed placing. Returns the side, or null when
        /// the view stays where Tekla put it.
        /// </summary>
        private static string? PlaceBesideParent(EditContext c, Tekla.Structures.Drawing.View created, double[] parentFrame, bool section)
        {
            try
            {
                // The new view is selected before its frame is read. Either failing leaves the
                // view where Tekla created it, with a warning.
                if (!created.Select()) { c.Warnings.Add("The new view's frame could not be read, so Tekla's own place was kept."); return null; }
                var childFrame = TryFrame(created);
                if (childFrame == null) { c.Warnings.Add("The new view's frame could not be read, so Tekla's own place was kept."); return null; }

                // The other views' frames, which the new view must not cover;
                // a view without a frame does not block a place.
                var newId = DrawingViews.TryGetId(created);
                // Frames of all other views, found by id, are the obstacles. A view whose frame
                // cannot be read does not block any place.
                var others = DrawingViews.GetViews(c.Drawing, out _)
                    .Where(v => DrawingViews.TryGetId(v) != newId)
                    .Select(TryFrame).Where(f => f != null).Select(f => f!).ToList();

                // A section goes below first, a detail right of the parent.
                var preference = section
                    ? new[] { "below", "rightOf", "above", "leftOf" }
                    : new[] { "rightOf", "below", "leftOf", "above" };
                // ChooseSide tries the sides in preference order and returns the chosen side with
                // the shift that takes the new view there.
                var (side, dx, dy) = DrawingViewLayout.ChooseSide(parentFrame, childFrame, others, c.SheetWidth, c.SheetHeight, c.Request.Gap, preference);

                var origin = created.Origin;
                created.Origin = new Tekla.Structures.Geometry3d.Point(origin.X + dx, origin.Y + dy, origin.Z);

                // Fixed placing keeps the view where it was put.
                var attributes = created.Attributes;
                // Fixed placing is set in the same Modify as the move, so a later arrange keeps
                // the view where it was put.
                attributes.FixedViewPlacing = true;
                created.Attributes = attributes;
                if (!created.Modify()) { c.Warnings.Add("The new view could not be moved beside its parent (" + DrawingWrites.DescribeFailure(created, "Modify") + ")."); return null; }
                // Side names become words for the row text: "rightOf" gives "right of", while
                // "below" and "above" pass through unchanged.
                string text = side switch { "rightOf" => "right of", "leftOf" => "left of", _ => side };
                return text;
            }
            catch (Exception e)
            {
                c.Warnings.Add("The new view could not be moved beside its parent (" + e.Message + ").");
                return null;
            }
        }

        private static void RequireApart(Tekla.Structures.Geometry3d.Point a, Tekla.Structures.Geometry3d.Point b, string what)
        {
            // The distance is measured in parent-view coordinates, in the X-Y plane only.
            if (Distance(a, b) < 1)
                throw new ArgumentException($"{what} are less than 1 mm apart in the parent view. Nothing was changed.");
        }

        /// <summary>
        /// Plane distance with Z ignored: (0, 0) and (3, 4) are 5 apart.
        /// </summary>
        private static double Distance(Tekla.Structures.Geometry3d.Point a, Tekla.Structures.Geometry3d.Point b)
            => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// An empty warning list is sent as null, so the answer carries warnings only when there
        /// are some.
        /// </summary>
        private static DrawingViewEditResultDto Answer(EditContext c, IReadOnlyList<DrawingViewEditRowDto> rows, bool committed, bool saved,
            int? newViewId, int? newMarkId, string message)
            => new(c.HandleText, c.Drawing.Mark, c.Request.Action, c.Request.DryRun, committed, saved, rows,
                newViewId, newMarkId, c.Warnings.Count == 0 ? null : c.Warnings, message);

        /// <summary>One turning's changes list: the turn, then the line it lays horizontal.</summary>
        internal static List<string> TurnChanges(double angle, string? line)
        {
            // Turns under 0.01 degrees read as "nothing". Otherwise the size and direction are
            // shown, with a positive angle counterclockwise: -12.5 gives "turned 12.5 degrees
            // clockwise".
            var changes = new List<string> { Math.Abs(angle) < 0.01 ? "nothing: the line is already horizontal"
                : System.FormattableString.Invariant($"turned {Math.Abs(angle):0.###} degrees {(angle > 0 ? "counterclockwise" : "clockwise")} in the drawing plane") };
            if (line != null) changes.Add(line);
            return changes;
        }

        /// <summary>What one action run carries: the drawing, and what it said on the way.</summary>
        private sealed class EditContext
        {
            public EditContext(Tekla.Structures.Drawing.DrawingHandler handler, Tekla.Structures.Drawing.Drawing drawing, string handleText, DrawingViewEditRequest request)
            {
                Handler = handler;
                Drawing = drawing;
                HandleText = handleText;
                Request = request;
                // The sheet is read once; its dimensions, with the paper size when one is known,
                // give the width and height used for every print and off-sheet check in the
                // action.
                Sheet = drawing.GetSheet();
                Open = DrawingViewOperations.IsOpen(handler, drawing);
                // Frames count as unknown only in an open drawing where no view reports one. This
                // is passed to each Prints call.
                FramesUnknown = Open && DrawingViews.EveryFrameUnknown(drawing);
                var paper = DrawingViews.PaperSize(drawing);
                var (sheetWidth, sheetHeight) = DrawingViewOperations.SheetDimensions(Sheet, paper == null ? null : new SheetSizeDto(paper.Value.W, paper.Value.H));
                SheetWidth = sheetWidth;
                SheetHeight = sheetHeight;
                // A dry run may go on with a drawing that is not open. A real run throws here,
                // before any handler runs.
                if (!request.DryRun && !Open)
                    throw new InvalidOperationException("The drawing '" + drawing.Mark + "' is not the active drawing after opening it, so its views cannot be changed.");
            }
            public Tekla.Structures.Drawing.DrawingHandler Handler { get; }
            public Tekla.Structures.Drawing.Drawing Drawing { get; }
            public string HandleText { get; }
            public DrawingViewEditRequest Request { get; }
            /// <summary>The model whose drawing files are read for section settings.</summary>
            public string ModelPath { get; init; } = string.Empty;
            /// <summary>The loadable candidates per drawing type, ranked once per call.</summary>
            public IReadOnlyDictionary<string, List<DrawingSectionSettings.Candidate>>? SectionCandidates { get; init; }
            public Tekla.Structures.Drawing.ContainerView Sheet { get; }
            public bool Open { get; }
            public bool FramesUnknown { get; }
            public double SheetWidth { get; }
            public double SheetHeight { get; }
            /// <summary>
            /// The one list every step of an action adds to; Answer returns it with the rows.
            /// </summary>
            public List<string> Warnings { get; } = new();
        }
    }
}

/*
 * Runs two read-and-report probes against the drawing open in Tekla Structures and emits their
 * findings as text lines. The coordinate probe collects sheet, view, selection and timing facts
 * inside the drawing service's Execute, passing one shared line list down to helpers that append
 * to it. If a click was requested, it then hands a PickCheck record to a separate model-service
 * Execute, which compares the picked point with the beam's transformed start point. The commit
 * probe spans two process runs: the first changes selected bolts and writes a JSON state file, and
 * the second, seeing that file, checks and restores them. Try turns a failing property read into
 * "THREW" text so one bad value does not end the report.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Tekla.Structures.Drawing;
using Tekla.Structures.DrawingInternal;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using MDrawing = Tekla.Structures.Drawing.Drawing;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Empirical checks for two open questions about drawing writes:
    ///
    ///   Coordinate model — how a view's origin, frame, bounding box and
    ///        coordinate systems relate to the sheet, and whether a picked point
    ///        agrees with a model start point transformed into the view's
    ///        display coordinate system.
    ///   Commit — whether `DatabaseObject.Modify()` plus
    ///        `DrawingHandler.CommitChanges()` and `SaveActiveDrawing()` keep a
    ///        write across a fresh connection without closing and reopening the
    ///        drawing.
    ///
    /// Everything goes through the existing handler proxies; only the commit
    /// probe (<see cref="CommitFlag"/>) writes to the drawing.
    /// </summary>
    public static class DrawingFoundationProbe
    {
        /// <summary>
        /// RunCoordinates only tests its argument for a case-insensitive "=pick" suffix, so
        /// "--probe-drawing-coordinates=pick" adds the click check and the bare flag does not.
        /// </summary>
        public const string CoordinatesFlag = "--probe-drawing-coordinates";
        public const string CommitFlag = "--probe-drawing-commit";

        /// <summary>What one pick captured, for the later compare against the model.</summary>
        private sealed record PickCheck(
            int PartModelId,
            CoordinateSystem Display,
            global::Tekla.Structures.Geometry3d.Point PickedView);

        /// <summary>
        /// Caps both the selected objects described and the Parts whose marks are listed; the count
        /// line still reports the full selection size.
        /// </summary>
        private const int SelectionCap = 50;
        /// <summary>
        /// Only the SelectInstances=false pass samples type#id strings, and it stops sampling after
        /// this many objects.
        /// </summary>
        private const int UnselectedSampleSize = 20;
        /// <summary>
        /// At most this many selected bolts are changed in the first commit run; further bolts are
        /// ignored.
        /// </summary>
        private const int CommitBoltCap = 20;

        // ------------------------------------------------------------------
        // Coordinate model
        // ------------------------------------------------------------------

        /// <summary>
        /// "{exe} --probe-drawing-coordinates" reports, in one pass over the open
        /// drawing: the sheet and every view with Origin / FrameOrigin / Width /
        /// Height and the view's own bounding box, its coordinate systems,
        /// Convert() to the sheet and the implied scale; a comparison of the
        /// typed and the flat view walks; each selected object's view-space box
        /// and converted sheet box; each selected Part's related marks; and the
        /// flat walk timed with and without SelectInstances.
        ///
        /// On "=pick" it then asks the author to click the START of the selected
        /// part's reference line and compares the picked view point with the
        /// model beam's StartPoint transformed by the view's
        /// DisplayCoordinateSystem. READ-ONLY either way.
        ///
        /// This never constructs a DrawingHandler of its own; it reuses the one
        /// the drawing service holds.
        /// </summary>
        public static int RunCoordinates(TeklaModelService modelService, TeklaDrawingService drawingService, string argument)
        {
            var pick = argument.EndsWith("=pick", StringComparison.OrdinalIgnoreCase);
            try
            {
                // The drawing work finishes before any model work starts; the PickCheck record
                // carries the model id, display coordinate system and picked point across to the
                // model-side compare.
                var (lines, check) = DescribeCoordinates(drawingService, pick);
                // The check is non-null only when "=pick" was given, a Part was selected, its
                // model id was readable and the click landed in a model View.
                if (check != null)
                {
                    lines.AddRange(CompareWithModel(modelService, check));
                }

                return DrawingProbe.Emit(lines, "drawing-coordinates");
            }
            catch (Exception ex)
            {
                // Exceptions not caught inside a section end up here, which discards every
                // collected line and returns exit code 1 instead of emitting the report.
                Console.Error.WriteLine($"Drawing coordinates probe failed: {ex}");
                return 1;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static (List<string> Lines, PickCheck? Check) DescribeCoordinates(TeklaDrawingService drawingService, bool pick) =>
            drawingService.Execute("probe-drawing-coordinates", handler => DescribeCoordinatesCore(handler, pick));

        /// <summary>
        /// Builds the report in numbered sections, sheet first, then views, selection, related
        /// marks, SelectInstances timing and, last, the optional pick. Each section appends to the
        /// same list.
        /// </summary>
        private static (List<string> Lines, PickCheck? Check) DescribeCoordinatesCore(DrawingHandler handler, bool pick)
        {
            var lines = new List<string> { "READ-ONLY. Drawing coordinate model probe (drawing-design \u00a71, probe P-A)." };

            var drawing = handler.GetActiveDrawing();
            // With no active drawing, only the instruction line is returned and no pick is
            // attempted.
            if (drawing == null)
            {
                lines.Add("No drawing is open in the drawing editor. Open one with 2+ views, select a few marks/texts in two views plus one Part, and run this again.");
                return (lines, null);
            }

            var sheet = drawing.GetSheet();
            // Mark and Name are read outside Try, so an exception there aborts the whole probe. A
            // null id from TryGetId interpolates as empty text.
            lines.Add($"1. active drawing: mark='{drawing.Mark}' name='{drawing.Name}' sheetId={DrawingViews.TryGetId(sheet)} sheet.IsSheet={Try(() => sheet.IsSheet.ToString())}");
            lines.Add($"   Layout.SheetSize = {Try(() => F(drawing.Layout.SheetSize.Width) + " x " + F(drawing.Layout.SheetSize.Height))}");
            lines.Add($"   sheet: Origin=({Try(() => P(sheet.Origin))}) FrameOrigin=({Try(() => V(sheet.FrameOrigin))}) " +
                      $"Width={Try(() => F(sheet.Width))} Height={Try(() => F(sheet.Height))} box={Try(() => Box(sheet.GetAxisAlignedBoundingBox()))}");

            lines.Add(string.Empty);
            lines.Add("2. views from sheet.GetAllObjects(new[] { typeof(View), typeof(ContainerView) }):");
            // The returned list is reused by CompareWalks as the typed set to compare against the
            // flat walks.
            var views = DrawingViews.GetViews(drawing, out var viewsTruncated);
            lines.Add($"   {views.Count} view(s){(viewsTruncated ? " (TRUNCATED)" : string.Empty)}");
            foreach (var view in views)
            {
                DescribeView(sheet, view, lines);
            }

            CompareWalks(sheet, views, lines);

            lines.Add(string.Empty);
            var selected = DrawingOperations.ReadSelection(handler);
            // For example, 60 selected objects print "60 object(s) selected, first 50 shown." and
            // only the first 50 are described.
            lines.Add($"3. {selected.Count} object(s) selected{(selected.Count > SelectionCap ? $", first {SelectionCap} shown" : string.Empty)}.");
            foreach (var obj in selected.Take(SelectionCap))
            {
                DescribeSelected(sheet, obj, lines);
            }

            lines.Add(string.Empty);
            lines.Add("4. related marks of each selected Part:");
            // OfType runs before Take, so up to 50 Parts are listed even when they sit beyond the
            // first 50 selected objects.
            foreach (var part in selected.OfType<Tekla.Structures.Drawing.Part>().Take(SelectionCap))
            {
                DescribeRelatedMarks(part, lines);
            }

            lines.Add(string.Empty);
            CompareSelectInstances(sheet, lines);

            PickCheck? check = null;
            if (pick)
            {
                lines.Add(string.Empty);
                // The click prompt comes after every read-only section, so the report is complete
                // even if the pick is cancelled.
                check = PickStart(handler, sheet, selected, lines);
            }

            return (lines, check);
        }

        /// <summary>
        /// Every property read is wrapped in Try, so a view that throws on one property still
        /// reports the rest.
        /// </summary>
        private static void DescribeView(ContainerView sheet, ViewBase view, List<string> lines)
        {
            lines.Add(string.Empty);
            // parentId is the id of the view that GetView returns for this view, or "null" when no
            // id can be read.
            lines.Add($"   --- {DrawingViews.Describe(view)} ({view.GetType().Name}) parentId={Try(() => DrawingViews.TryGetId(view.GetView())?.ToString(CultureInfo.InvariantCulture) ?? "null")} ---");
            lines.Add($"   Origin=({Try(() => P(view.Origin))}) FrameOrigin=({Try(() => V(view.FrameOrigin))}) Width={Try(() => F(view.Width))} Height={Try(() => F(view.Height))}");
            lines.Add($"   own box (paper?) = {Try(() => Box(view.GetAxisAlignedBoundingBox()))}");

            // Scale, coordinate systems and the restriction box exist only on model Views;
            // container views print just the generic lines.
            if (view is Tekla.Structures.Drawing.View model)
            {
                lines.Add(
                    $"   Attributes.Scale={Try(() => F(model.Attributes.Scale))} " +
                    $"Shortening.CutParts={Try(() => model.Attributes.Shortening.CutParts.ToString())}");
                lines.Add(
                    $"   DisplayCoordinateSystem: {Try(() => Cs(model.DisplayCoordinateSystem))}");
                lines.Add(
                    $"   ViewCoordinateSystem:    {Try(() => Cs(model.ViewCoordinateSystem))}");
                lines.Add($"   RestrictionBox: {Try(() => P(model.RestrictionBox.MinPoint) + " .. " + P(model.RestrictionBox.MaxPoint))}");
            }

            // Printing the converted view origin next to Origin shows directly whether Origin is
            // where the view's (0,0,0) lands on the sheet.
            lines.Add($"   Convert(view, sheet, (0,0,0)) = ({Try(() => P(DrawingViews.Convert(view, sheet, new Point(0, 0, 0))))}) vs Origin ({Try(() => P(view.Origin))})");
            // A null scale from TryGetScale prints "n/a" rather than a number.
            lines.Add($"   implied scale = {Try(() => F(ImpliedScale(sheet, view)))} vs Attributes.Scale {Try(() => DrawingViews.TryGetScale(view) is {} scale ? F(scale) : "n/a")}");
        }

        /// <summary>
        /// Converts two view points 1000 apart on X to the sheet and divides 1000 by their sheet
        /// distance. For example, a 50 mm sheet span gives 20, which matches a 1:20 view. Only X
        /// and Y count, and a span under 1e-9 returns NaN, which F prints as "NaN".
        /// </summary>
        private static double ImpliedScale(ContainerView sheet, ViewBase view)
        {
            // How many units of view space one unit of sheet covers,
            // measured from two view points 1000 apart.
            var at0 = DrawingViews.Convert(view, sheet, new Point(0, 0, 0));
            var at1 = DrawingViews.Convert(view, sheet, new Point(1000, 0, 0));
            var span = Math.Sqrt(((at1.X - at0.X) * (at1.X - at0.X)) + ((at1.Y - at0.Y) * (at1.Y - at0.Y)));
            return span < 1e-9 ? double.NaN : 1000.0 / span;
        }

        private static void CompareWalks(ContainerView sheet, IReadOnlyList<ViewBase> typed, List<string> lines)
        {
            // An unfiltered flat pass, so a view the typed walk drops shows up here.
            var unfiltered = new HashSet<int>();
            // Counts every ViewBase row including repeats and id-less views, while the set below
            // keeps only distinct readable ids.
            var unfilteredCount = 0;
            var flatTyped = new HashSet<int>();
            try
            {
                var all = sheet.GetAllObjects();
                while (all.MoveNext())
                {
                    if (all.Current is ViewBase v)
                    {
                        unfilteredCount++;
                        if (DrawingViews.TryGetId(v) is { } id)
                        {
                            unfiltered.Add(id);
                        }
                    }
                }

                // This second typed flat walk is only counted; its set is never diffed against the
                // others.
                var filtered = sheet.GetAllObjects(typeof(Tekla.Structures.Drawing.View));
                while (filtered.MoveNext())
                {
                    if (DrawingViews.TryGetId(filtered.Current) is { } id)
                    {
                        flatTyped.Add(id);
                    }
                }
            }
            catch (Exception ex)
            {
                lines.Add($"   walk comparison THREW {ex.GetType().Name}: {ex.Message}");
                return;
            }

            // Typed views whose id cannot be read are dropped, so this set can be smaller than
            // views.Count. For example, typed {1,2} against flat {1,2,3} prints "only typed=[]
            // only flat=[3]".
            var typedIds = typed.Select(DrawingViews.TryGetId).Where(id => id != null).Select(id => id!.Value).ToHashSet();
            lines.Add(string.Empty);
            lines.Add($"   walks: typed(View,ContainerView)={typedIds.Count} distinct; GetAllObjects(typeof(View))={flatTyped.Count} distinct; " +
                      $"unfiltered flat pass found {unfilteredCount} ViewBase row(s), {unfiltered.Count} distinct. " +
                      (typedIds.SetEquals(unfiltered)
                          ? "SAME set of views."
                          : $"DIFFERENT: only typed=[{string.Join(",", typedIds.Except(unfiltered))}] only flat=[{string.Join(",", unfiltered.Except(typedIds))}]"));
        }

        /// <summary>
        /// Reports the object's view, its view-space box, the converter's sheet box, the naive
        /// Origin-plus-scale box and whether the converted box sits inside the view's paper box.
        /// </summary>
        private static void DescribeSelected(ContainerView sheet, DrawingObject obj, List<string> lines)
        {
            lines.Add(string.Empty);
            lines.Add($"   --- {obj.GetType().Name} id={DrawingViews.TryGetId(obj)} ---");

            // Stays null when GetView throws, which sends the object down the "no box" path below.
            ViewBase? view = null;
            try
            {
                view = obj.GetView();
                lines.Add($"   view: {DrawingViews.Describe(view)}");
            }
            catch (Exception ex)
            {
                lines.Add($"   GetView THREW {ex.GetType().Name}: {ex.Message}");
            }

            // Objects without a bounding box, or without a readable view, are described only by
            // type, id and view.
            if (obj is not IAxisAlignedBoundingBox aabb || view == null)
            {
                lines.Add("   no box (not IAxisAlignedBoundingBox, or no view).");
                return;
            }

            try
            {
                var box = aabb.GetAxisAlignedBoundingBox();
                lines.Add($"   view-space box: {Box(box)}");

                // TryToSheetBox returns null on failure, which prints "FAILED" and also skips the
                // diff and the decisive check.
                var asSheet = DrawingViews.TryToSheetBox(sheet, view, box);
                lines.Add($"   converter sheet box: {(asSheet == null ? "FAILED" : "(" + F(asSheet.MinX) + ", " + F(asSheet.MinY) + ") .. (" + F(asSheet.MaxX) + ", " + F(asSheet.MaxY) + ")")}");

                // The naive candidate, measured instead of asserted: if these two agree,
                // the converter line buys nothing on this kind of view.
                if (DrawingViews.TryGetScale(view) is { } scale and > 0)
                {
                    var origin = view.Origin;
                    var naiveMinX = origin.X + (box.MinPoint.X / scale);
                    var naiveMinY = origin.Y + (box.MinPoint.Y / scale);
                    var naiveMaxX = origin.X + (box.MaxPoint.X / scale);
                    var naiveMaxY = origin.Y + (box.MaxPoint.Y / scale);
                    lines.Add($"   naive Origin + p/scale box: ({F(naiveMinX)}, {F(naiveMinY)}) .. ({F(naiveMaxX)}, {F(naiveMaxY)})" +
                              (asSheet == null ? string.Empty : $"  diff min=({F(asSheet.MinX - naiveMinX)}, {F(asSheet.MinY - naiveMinY)})"));
                }

                // The decisive check on this content:
                // does the converted box land inside the view's own paper box?
                if (asSheet != null && !DrawingViews.IsSheet(view))
                {
                    var paper = view.GetAxisAlignedBoundingBox();
                    // Each edge gets 1 unit of slack. For example, paper MinX 50 and converted
                    // MinX 49.5 still count as inside, while 48.9 does not.
                    var inside = asSheet.MinX >= paper.MinPoint.X - 1 && asSheet.MaxX <= paper.MaxPoint.X + 1 &&
                                 asSheet.MinY >= paper.MinPoint.Y - 1 && asSheet.MaxY <= paper.MaxPoint.Y + 1;
                    lines.Add($"   DECISIVE: converted box {(inside ? "IS" : "is NOT")} inside the view's own paper box {Box(paper)} (1 mm slack).");
                }
            }
            catch (Exception ex)
            {
                lines.Add($"   box THREW {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists the Marks related to one Part and tags any whose owning view differs from the
        /// Part's view. Two null view ids compare equal and are not tagged. A throw anywhere loses
        /// the whole row for that Part.
        /// </summary>
        private static void DescribeRelatedMarks(Tekla.Structures.Drawing.Part part, List<string> lines)
        {
            try
            {
                // GetRelatedObjects, not a second flat walk over the sheet.
                var hostViewId = DrawingViews.TryGetViewId(part);
                var rows = new List<string>();
                var related = part.GetRelatedObjects(new[] { typeof(Mark) });
                while (related.MoveNext())
                {
                    var owning = DrawingViews.TryGetViewId(related.Current);
                    rows.Add($"id={DrawingViews.TryGetId(related.Current)} viewId={owning}{(owning == hostViewId ? string.Empty : " (OTHER VIEW)")}");
                }

                lines.Add($"   Part id={DrawingViews.TryGetId(part)} modelId={Try(() => part.ModelIdentifier.ID.ToString(CultureInfo.InvariantCulture))} viewId={hostViewId}: " +
                          $"{rows.Count} related Mark(s) {string.Join("; ", rows)}");
            }
            catch (Exception ex)
            {
                lines.Add($"   Part related marks THREW {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks the whole sheet twice, false first and then true, and times each pass. The false
        /// pass's time also includes building up to 20 sample strings.
        /// </summary>
        private static void CompareSelectInstances(ContainerView sheet, List<string> lines)
        {
            lines.Add("5. SelectInstances over the whole drawing (unfiltered flat pass):");
            // Both settings, on purpose: the question is whether flipping it is
            // free.
            foreach (var selectInstances in new[] { false, true })
            {
                try
                {
                    var clock = Stopwatch.StartNew();
                    var count = 0;
                    var unselected = new List<string>();
                    var enumerator = sheet.GetAllObjects();
                    // The flag is set before the first MoveNext, so it applies to the entire pass.
                    enumerator.SelectInstances = selectInstances;
                    while (enumerator.MoveNext())
                    {
                        count++;
                        if (!selectInstances && unselected.Count < UnselectedSampleSize)
                        {
                            var current = enumerator.Current;
                            // Type and id are each read through Try, so an object that throws
                            // still yields a sample entry with THREW text in place of its value.
                            unselected.Add($"{Try(() => current.GetType().Name)}#{Try(() => current.GetIdentifier().ID.ToString(CultureInfo.InvariantCulture))}");
                        }
                    }

                    lines.Add($"   SelectInstances={selectInstances}: {count} object(s) in {clock.ElapsedMilliseconds} ms");
                    if (unselected.Count > 0)
                    {
                        lines.Add($"   unselected type#id for the first {unselected.Count}: {string.Join(", ", unselected)}");
                    }
                }
                catch (Exception ex)
                {
                    lines.Add($"   SelectInstances={selectInstances} THREW {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        // ------------------------------------------------------------------
        // Picking compare (one click)
        // ------------------------------------------------------------------

        private static PickCheck? PickStart(DrawingHandler handler, ContainerView sheet, List<DrawingObject> selected, List<string> lines)
        {
            lines.Add("6. pick check (global -> view).");
            // Only the first Part in selection order is used; any other selected Parts are ignored
            // here.
            var part = selected.OfType<Tekla.Structures.Drawing.Part>().FirstOrDefault();
            if (part == null)
            {
                lines.Add("   No drawing Part is selected; select one (a beam) and run with =pick again.");
                return null;
            }

            int modelId;
            try
            {
                // The model id is read before the prompt, so an unreadable id fails without making
                // the operator click.
                modelId = part.ModelIdentifier.ID;
            }
            catch (Exception ex)
            {
                lines.Add($"   The part's ModelIdentifier could not be read ({ex.Message}).");
                return null;
            }

            // The prompt goes to standard error, separate from the report lines being collected.
            Console.Error.WriteLine("Click the START of the selected part's reference line in the drawing (Escape cancels)...");
            try
            {
                // Blocks until the operator clicks. It returns the point in the clicked view's
                // coordinates together with that view.
                handler.GetPicker().PickPoint("Click the START of the selected part's reference line", out var pickedView, out var view);
                lines.Add($"   picked view point ({P(pickedView)}) in {DrawingViews.Describe(view)}");
                lines.Add($"   converted to sheet: ({Try(() => P(DrawingViews.ViewToSheet(sheet, view, pickedView)))})");
                // A click on the sheet or a container view has no DisplayCoordinateSystem, so no
                // comparison record is produced.
                if (view is not Tekla.Structures.Drawing.View)
                {
                    lines.Add("   The click landed outside a model view, so there is no display coordinate system to compare with.");
                    return null;
                }

                return new PickCheck(modelId, ((Tekla.Structures.Drawing.View)view).DisplayCoordinateSystem, pickedView);
            }
            catch (PickerInterruptedException)
            {
                lines.Add("   Cancelled (Escape).");
                return null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<string> CompareWithModel(TeklaModelService modelService, PickCheck check) =>
            modelService.Execute("probe-drawing-coordinates.model", model =>
            {
                var lines = new List<string>();
                // The object lookup and the copy of StartPoint into a new Point both happen inside
                // GlobalPlane.Run; the copy is made only when the object is a Beam.
                var (part, startPoint) = GlobalPlane.Run(model, () =>
                {
                    var part = model.SelectModelObject(new Tekla.Structures.Identifier(check.PartModelId));
                    return (part, part is Tekla.Structures.Model.Beam beam ? new Point(beam.StartPoint) : null);
                });

                // A missing object or a non-beam part leaves startPoint null, and the report names
                // the type found, or "missing".
                if (startPoint == null)
                {
                    lines.Add($"   model object {check.PartModelId} is {part?.GetType().Name ?? "missing"}, not a Beam; no StartPoint to compare.");
                    return lines;
                }

                // The matrix maps global coordinates into the display coordinate system, and only
                // X and Y are compared. For example, transformed (1005, 200) against picked (1000,
                // 198) gives d = (5, 2) and |d| ≈ 5.385.
                var transformed = MatrixFactory.ToCoordinateSystem(check.Display).Transform(startPoint);
                var dx = transformed.X - check.PickedView.X;
                var dy = transformed.Y - check.PickedView.Y;
                lines.Add($"   model StartPoint (global) = ({P(startPoint)}) -> in the view ({P(transformed)})");
                lines.Add($"   VERDICT: picked vs transformed differ by ({F(dx)}, {F(dy)}) view mm, |d| = {F(Math.Sqrt((dx * dx) + (dy * dy)))} " +
                          $"(a few mm means global -> view via DisplayCoordinateSystem is right; a large or scale-sized difference means it is not).");
                return lines;
            });

        // ------------------------------------------------------------------
        // Commit
        // ------------------------------------------------------------------

        private sealed record CommitProbeBolt(int Id, string Original, string Changed);

        /// <summary>
        /// Persisted between the two commit runs. It holds the drawing mark and, per bolt, the
        /// original and changed representation as enum names.
        /// </summary>
        private sealed record CommitProbeState(string DrawingMark, List<CommitProbeBolt> Bolts);

        /// <summary>
        /// The existence of this file alone decides whether a commit run writes or verifies.
        /// </summary>
        private static string CommitStatePath => ServerPaths.ProbeFile("drawing-commit-probe-state.json");

        /// <summary>
        /// Two runs, on purpose, because the question has to be asked across a
        /// fresh connection.
        /// Run 1 changes the selected bolts' representation, <c>Modify()</c>s
        /// them, <c>CommitChanges()</c>s, saves, and writes the state file; it
        /// does NOT close or reopen. The operator runs the probe again (a fresh
        /// process, therefore a fresh TeklaDrawingService), which reads the state
        /// file, reports whether each change survived and what its actual current
        /// value is, then sets it back, commits again, saves again, and deletes
        /// the state file. Bolt representation is cosmetic, isolated to the
        /// drawing and switchable back, which is why this never touches a
        /// dimension.
        /// </summary>
        public static int RunCommit(TeklaDrawingService drawingService)
        {
            try
            {
                return DrawingProbe.Emit(ProbeCommit(drawingService), "drawing-commit");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Drawing commit probe failed: {ex}");
                return 1;
            }
        }

        /// <summary>
        /// A state file left behind by an interrupted earlier run also sends the next run down the
        /// verify path.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<string> ProbeCommit(TeklaDrawingService drawingService) =>
            drawingService.Execute("probe-drawing-commit", handler =>
                File.Exists(CommitStatePath) ? CommitVerify(handler) : CommitWrite(handler));

        /// <summary>
        /// Toggles each selected bolt's representation, calls Modify, then commits and saves once
        /// for all changed bolts. It reads them back in-process and records the changes in the
        /// state file for the second run.
        /// </summary>
        private static List<string> CommitWrite(DrawingHandler handler)
        {
            var lines = new List<string> { "FIRST RUN (no state file): changes the SELECTED bolts' representation, Modify, " +
                      "CommitChanges(\"MCP probe commit\"), SaveActiveDrawing - and does NOT close/reopen. " +
                      "WRITES to the active drawing; use a scratch drawing. Run it again (a fresh exe run) to verify and restore." };

            var drawing = handler.GetActiveDrawing();
            if (drawing == null)
            {
                lines.Add("No drawing is open in the drawing editor. Open one, select one or more bolts, and run this again.");
                return lines;
            }

            var mark = drawing.Mark;
            lines.Add($"active drawing: mark='{mark}' name='{drawing.Name}'");

            var selection = DrawingOperations.ReadSelection(handler);
            // Non-bolt selections are ignored, and only the first 20 bolts are taken.
            var bolts = selection.OfType<Bolt>().Take(CommitBoltCap).ToList();
            if (bolts.Count == 0)
            {
                lines.Add("No Bolt is selected. Select one or more bolts in the drawing editor and run this again.");
                return lines;
            }

            var changed = new List<CommitProbeBolt>();
            foreach (var bolt in bolts)
            {
                // Bolts whose id cannot be read are skipped unchanged, because the second run
                // finds bolts by id.
                if (DrawingViews.TryGetId(bolt) is not { } id)
                {
                    lines.Add("a bolt's id could not be read; skipped.");
                    continue;
                }

                try
                {
                    var original = bolt.Attributes.Representation;
                    // Symbol becomes Solid, and any other value becomes Symbol. Original keeps the
                    // real prior value, so the second run restores that exact value and not simply
                    // the opposite toggle.
                    var target = original == Bolt.Representation.Symbol ? Bolt.Representation.Solid : Bolt.Representation.Symbol;
                    bolt.Attributes.Representation = target;
                    // Only bolts whose Modify returns true are recorded for commit, verification
                    // and restore; for the rest, the failure text from TryQueryReturnValue is
                    // appended.
                    var modified = bolt.Modify();
                    lines.Add($"bolt id={id}: {original} -> {target}, Modify()={modified}" +
                              (modified ? string.Empty : " (" + DrawingWrites.TryQueryReturnValue(bolt) + ")"));
                    if (modified)
                    {
                        changed.Add(new CommitProbeBolt(id, original.ToString(), target.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    lines.Add($"bolt id={id}: THREW {ex.GetType().Name}: {ex.Message}");
                }
            }

            // With nothing modified, no commit, save or state file happens.
            if (changed.Count == 0)
            {
                lines.Add("Nothing was modified, so nothing to commit or verify.");
                return lines;
            }

            // One commit and one save cover every changed bolt.
            var commit = DrawingWrites.CommitAndSave(handler, drawing, "probe commit", save: true);
            lines.Add($"CommitChanges('{commit.CommitMessage}') = {commit.Committed}{(commit.CommitError == null ? string.Empty : " - " + commit.CommitError)}; " +
                      $"SaveActiveDrawing = {commit.Saved}{(commit.SaveError == null ? string.Empty : " - " + commit.SaveError)}");

            foreach (var entry in changed)
            {
                // Each entry's id was read from one of these bolts, so the lookup returns that
                // same in-memory object.
                var bolt = bolts.First(b => DrawingViews.TryGetId(b) == entry.Id);
                // This read-back happens in the same process, so it cannot answer the
                // fresh-connection question; that is what the second run is for.
                var reRead = DrawingWrites.TryReadBack(bolt, () => bolt.Attributes.Representation.ToString(), out var now, out var readError);
                lines.Add($"read back after Select(), same process: bolt id={entry.Id} = {(reRead ? now : "FAILED " + readError)}");
            }

            try
            {
                // The file is written only after the commit. If writing fails, the bolts stay
                // changed and the next run takes this write path again; for example, Symbol→Solid
                // would then be toggled on to Symbol instead of being verified.
                File.WriteAllText(CommitStatePath, JsonSerializer.Serialize(new CommitProbeState(mark, changed)));
                lines.Add(string.Empty);
                lines.Add($"State written to {CommitStatePath}. Do NOT close or reopen the drawing. " +
                          "NOW RUN THIS PROBE AGAIN (a fresh exe run).");
            }
            catch (Exception ex)
            {
                lines.Add($"Could not write {CommitStatePath}: {ex.Message}. Restore the bolts by hand.");
            }

            return lines;
        }

        /// <summary>
        /// Loads the state, insists on the same drawing mark, and finds the recorded bolts by id.
        /// It classifies each one as SURVIVED, REVERTED or NEITHER, restores any not at the
        /// original, then commits, saves and deletes the state file.
        /// </summary>
        private static List<string> CommitVerify(DrawingHandler handler)
        {
            var lines = new List<string> { "SECOND RUN (state file found): checks whether the committed bolt changes survived a fresh connection, then restores them." };

            CommitProbeState state;
            try
            {
                // A null result becomes an exception, so one catch covers both malformed and empty
                // JSON; the file is kept for manual deletion.
                state = JsonSerializer.Deserialize<CommitProbeState>(File.ReadAllText(CommitStatePath))
                        ?? throw new InvalidOperationException("Deserialized to null.");
            }
            catch (Exception ex)
            {
                lines.Add($"Could not read {CommitStatePath}: {ex.Message}. Delete it by hand and start over.");
                return lines;
            }

            var drawing = handler.GetActiveDrawing();
            if (drawing == null)
            {
                // Every early return before bolts are found leaves the state file in place, so the
                // same verification can be retried.
                lines.Add($"No drawing is open. Open the SAME drawing ('{state.DrawingMark}') and run this again. State file left in place.");
                return lines;
            }

            lines.Add($"active drawing: mark='{drawing.Mark}' (first run: '{state.DrawingMark}')");
            // The mark comparison is ordinal and case-sensitive, and a mismatch changes nothing.
            if (!string.Equals(drawing.Mark, state.DrawingMark, StringComparison.Ordinal))
            {
                lines.Add($"This is not the drawing the first run changed. Open '{state.DrawingMark}' and run this again. State file left in place; nothing was done.");
                return lines;
            }

            var wanted = state.Bolts.Select(b => b.Id).ToHashSet();
            var found = new Dictionary<int, Bolt>();
            // One typed flat walk over the sheet collects the wanted bolts; only the first
            // occurrence of each id is kept.
            var enumerator = drawing.GetSheet().GetAllObjects(typeof(Bolt));
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is Bolt bolt && DrawingViews.TryGetId(bolt) is { } id && wanted.Contains(id) && !found.ContainsKey(id))
                {
                    found[id] = bolt;
                }
            }

            // The file is kept here, because deleting it would lose the only record of which bolts
            // need restoring.
            if (found.Count == 0)
            {
                lines.Add($"None of the {state.Bolts.Count} bolt(s) the first run changed were found on this drawing, so nothing can be checked or " +
                          $"restored. State file left in place ({CommitStatePath}): restore the bolts by hand, then delete it.");
                return lines;
            }

            var survived = 0;
            var reverted = 0;
            var restored = 0;
            foreach (var entry in state.Bolts)
            {
                if (!found.TryGetValue(entry.Id, out var bolt))
                {
                    lines.Add($"bolt id={entry.Id}: NOT FOUND on this drawing.");
                    continue;
                }

                string current;
                try
                {
                    current = bolt.Attributes.Representation.ToString();
                }
                catch (Exception ex)
                {
                    lines.Add($"bolt id={entry.Id}: reading THREW {ex.Message}");
                    continue;
                }

                // For example, original Symbol and changed Solid: a current Solid gives SURVIVED,
                // Symbol gives REVERTED, and any other value gives NEITHER.
                var verdict = current == entry.Changed ? "SURVIVED" : current == entry.Original ? "REVERTED" : "NEITHER";
                if (verdict == "SURVIVED") survived++;
                if (verdict == "REVERTED") reverted++;
                lines.Add($"bolt id={entry.Id}: now {current} (original {entry.Original}, set {entry.Changed}) -> {verdict}");

                // NEITHER bolts are restored too, since the test is only against the original. The
                // stored enum name is parsed back into the enum value.
                if (current != entry.Original)
                {
                    try
                    {
                        bolt.Attributes.Representation = (Bolt.Representation)Enum.Parse(typeof(Bolt.Representation), entry.Original);
                        if (bolt.Modify())
                        {
                            // Only a successful Modify counts, and this count alone decides
                            // whether the restore commit below runs.
                            restored++;
                        }
                        else
                        {
                            lines.Add($"   restore Modify failed: {DrawingWrites.DescribeFailure(bolt, "Modify")}");
                        }
                    }
                    catch (Exception ex)
                    {
                        lines.Add($"   restore THREW {ex.Message}");
                    }
                }
            }

            lines.Add(string.Empty);
            // The keep-the-change message needs no reversions and at least one survivor. For
            // example, 2 survived and 1 reverted, or all NEITHER, both produce the second message.
            lines.Add($"VERDICT: {survived} survived, {reverted} reverted of {state.Bolts.Count}. " + (reverted == 0 && survived > 0
                ? "CommitChanges + SaveActiveDrawing alone kept the change: the close/reopen in obdedor_drawing_display action=bolts may have been compensating for the missing commit (known-issues #37)."
                : "The change did not survive without close/reopen even with CommitChanges: keep the close/reopen ceremony."));

            // When every bolt is already back at its original value, restored is 0 and no second
            // commit or save is made.
            if (restored > 0)
            {
                var restoreCommit = DrawingWrites.CommitAndSave(handler, drawing, "probe commit restore", save: true);
                lines.Add($"restore: {restored} bolt(s) set back; {restoreCommit.Describe()}");
            }

            try
            {
                // Once at least one bolt was found, the file is deleted even if some bolts were
                // missing or failed to restore.
                File.Delete(CommitStatePath);
                lines.Add("State file deleted.");
            }
            catch (Exception ex)
            {
                lines.Add($"Could not delete {CommitStatePath}: {ex.Message}. Delete it by hand.");
            }

            return lines;
        }

        // ------------------------------------------------------------------
        // Shared rendering
        // ------------------------------------------------------------------

        private static string Try(Func<string> read)
        {
            try
            {
                return read();
            }
            catch (Exception ex)
            {
                return $"THREW {ex.GetType().Name}: {ex.Message}";
            }
        }

        /// <summary>
        /// Prints up to three decimals with invariant culture and no trailing zeros. For example,
        /// 12.34567 becomes "12.346" and 5.0 becomes "5".
        /// </summary>
        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        private static string P(global::Tekla.Structures.Geometry3d.Point p) => F(p.X) + ", " + F(p.Y) + ", " + F(p.Z);

        private static string V(Vector v) => F(v.X) + ", " + F(v.Y) + ", " + F(v.Z);

        /// <summary>
        /// Prints only the X and Y of the corners, followed by the box's width x height.
        /// </summary>
        private static string Box(RectangleBoundingBox box) =>
            "(" + F(box.MinPoint.X) + ", " + F(box.MinPoint.Y) + ") .. (" + F(box.MaxPoint.X) + ", " + F(box.MaxPoint.Y) + ") " +
            F(box.Width) + " x " + F(box.Height);

        /// <summary>
        /// Prints only the origin and the X and Y axes; no Z axis is shown.
        /// </summary>
        private static string Cs(CoordinateSystem cs) =>
            "origin (" + P(cs.Origin) + ") X (" + V(cs.AxisX) + ") Y (" + V(cs.AxisY) + ")";
    }
}

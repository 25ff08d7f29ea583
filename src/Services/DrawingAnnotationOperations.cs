/*
 * Adds part marks and free text to a Tekla drawing and deletes annotations from it, each by
 * planning, writing, committing and then reading back what the drawing kept. Part marks take calls
 * in order: ResolveModelParts and PlanPartMarks choose the part instances, ReadPartCentres
 * measures their centres in the model, and AddPartMarks projects those centres into each view,
 * inserts the marks, commits and rewrites each mark's row from the read-back. Text placement is
 * split into AddDrawingTextIn, which inserts, and a commit callback that reads the text back.
 * Deletion classifies objects, asks for confirmation where needed, commits and re-scans the sheet
 * to tell which objects are gone. Scans and write loops are bounded by item-and-time budgets, and
 * returned rows by RowCap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Holds no state beyond the constants below. The nested types at the end carry data between
    /// the part-mark calls: a PartMarkPlan from PlanPartMarks, whose ModelIds feed ReadPartCentres,
    /// and both results then feed AddPartMarks.
    /// </summary>
    internal static class DrawingAnnotationOperations
    {
        /// <summary>
        /// Item cap for drawing walks, part-centre reads and post-commit re-scans. It is always
        /// paired with ScanTimeBudget in an ItemTimeBudget, so a scan stops at whichever of the two
        /// limits is reached first.
        /// </summary>
        private const int ScanCap = 20000;
        /// <summary>
        /// At most this many rows go into a result. Past it a row is only counted in rowsOmitted,
        /// and its index equals rows.Count, which later loops treat as "no row".
        /// </summary>
        private const int RowCap = 400;
        /// <summary>
        /// Paper distance between a mark's box centre and its part's centre above which a "near"
        /// mark is re-pinned, and a warning is given if it is still too far. The comparison is
        /// strict: 1000 view units at scale 20 is exactly 50 paper mm, which triggers nothing.
        /// </summary>
        private const double FarFromPartPaperMm = 50d;
        /// <summary>
        /// Item cap for the per-view content preview in CountContents. It is much smaller than
        /// ScanCap because the preview runs once for each view being deleted.
        /// </summary>
        private const int ViewContentsCap = 5000;

        /// <summary>
        /// Time limit paired with ScanCap for every read-only walk.
        /// </summary>
        private static readonly TimeSpan ScanTimeBudget = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Time limit for write loops. The loops pair it with the request's maxMarks or maxObjects
        /// instead of ScanCap.
        /// </summary>
        private static readonly TimeSpan WriteTimeBudget = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Short time limit for CountContents, so that previewing a large view cannot stall a dry
        /// run.
        /// </summary>
        private static readonly TimeSpan ViewContentsTimeBudget = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Gives exactly one ResolvedModelPart per input, in input order. A row has either a model
        /// id or an error, never both. PlanPartMarks later turns every row without an id into an
        /// unresolved entry.
        /// </summary>
        public static List<ResolvedModelPart> ResolveModelParts(
            Tekla.Structures.Model.Model model, IReadOnlyList<string> parts)
        {
            var resolved = new List<ResolvedModelPart>();
            foreach (var item in parts)
            {
                // Resolve accepts whatever the caller passed, such as a model id or GUID text. It
                // returns null with an error message when nothing matches.
                var resolvedObject = ModelEditOperations.Resolve(model, item, out string error);
                if (resolvedObject is null)
                {
                    resolved.Add(new ResolvedModelPart(item, null, error));
                }
                else if (resolvedObject is not Tekla.Structures.Model.Part)
                {
                    // The item resolved, but to something other than a part, such as an assembly.
                    // The row keeps the input with an explanation so the caller can see why it was
                    // dropped.
                    resolved.Add(new ResolvedModelPart(
                        item,
                        null,
                        "it is " + ModelEditOperations.NotAPart(resolvedObject) + "; only parts get part marks."));
                }
                else
                {
                    // Only the numeric model id is kept. The part itself is found again in the
                    // drawing by that id in PlanPartMarks.
                    resolved.Add(new ResolvedModelPart(item, resolvedObject.Identifier.ID, null));
                }
            }
            return resolved;
        }

        /// <summary>
        /// Collects the part instances to mark from one of three sources: the editor selection,
        /// every part on the sheet, or the resolved model ids. It then filters them by view, hidden
        /// state and existing marks, and stops at MaxMarks targets or when the budget runs out.
        /// Nothing is written here. An empty selection returns a plan whose EarlyResult is set and
        /// whose other fields stay at their defaults, so callers must check EarlyResult first.
        /// </summary>
        public static PartMarkPlan PlanPartMarks(
            DrawingHandler handler,
            string? modelPath,
            ParsedDrawingHandle? handle,
            AddPartMarksRequest request,
            IReadOnlyList<ResolvedModelPart> resolvedParts)
        {
            // The final argument is true only for the selection source, which tells the resolver
            // that the drawing must be the one open in the editor.
            var drawing = DrawingOperations.ResolveDrawingForModify(
                handler, modelPath, handle, "changed", out string handleText, request.DryRun,
                request.Source == "selection");

            // Despite its name, this holds the sheet. Both the whole-drawing scan and the per-id
            // lookup search the whole sheet, and the ViewId filter is applied later to each
            // instance.
            var view = drawing.GetSheet();
            if (request.ViewId is not null)
            {
                DrawingViews.ResolveView(drawing, request.ViewId.Value);
            }

            // The runtime class name, such as "AssemblyDrawing", is kept as the drawing kind.
            // IsAssemblyLikeDrawing later compares against exactly these names.
            string drawingKind = drawing.GetType().Name;
            // This is null for drawings that are neither assembly nor cast-unit drawings. In that
            // case ReadPartCentres looks up no main part and no part is treated as main.
            int? assemblyModelId = TryGetAssemblyModelId(drawing);

            // A null resolvedParts is treated as empty. Rows with no model id become unresolved
            // entries, falling back to "not found." when no error was given. The default branch
            // below may append more entries.
            var unresolved = (resolvedParts ?? Array.Empty<ResolvedModelPart>())
                .Where(r => !r.ModelId.HasValue)
                .Select(r => new UnresolvedPartDto(r.Input, r.Error ?? "not found."))
                .ToList();

            // Only the wholeDrawing scan draws on this budget, which is why scanExhausted below
            // also checks the source.
            var budget = new ItemTimeBudget(ScanCap, ScanTimeBudget);
            var found = new List<Part>();
            var seen = new HashSet<int>();
            // Adds each drawing part instance once, keyed by its drawing id. An instance whose id
            // cannot be read is always added, since there is nothing to deduplicate it by.
            void AddPart(Part part)
            {
                int? partId = DrawingViews.TryGetId(part);
                if (!partId.HasValue || seen.Add(partId.Value))
                {
                    found.Add(part);
                }
            }

            switch (request.Source)
            {
                case "selection":
                    // Only Part objects in the selection count. Marks, dimensions or views that
                    // are also selected are ignored.
                    List<DrawingObject> selection = DrawingOperations.ReadSelection(handler);
                    foreach (var part in selection.OfType<Part>())
                    {
                        AddPart(part);
                    }
                    // This early result explains the problem: nothing is selected, or, for
                    // example, 3 objects are selected and none is a part. No plan is built in that
                    // case.
                    if (found.Count == 0)
                    {
                        return new PartMarkPlan
                        {
                            EarlyResult = EmptyMarksResult(handleText, drawing, drawingKind, request, unresolved,
                                selection.Count == 0
                                    ? "Nothing is selected in the drawing editor, so no marks were added. Select parts in the drawing, or pass parts (model ids/GUIDs) or wholeDrawing=true."
                                    : selection.Count.ToString(CultureInfo.InvariantCulture)
                                        + " object(s) are selected, but none is a Part (obdedor_get_drawing_objects selected=true shows their types). Select parts, or pass parts or wholeDrawing=true."),
                        };
                    }
                    break;
                case "wholeDrawing":
                    // Asks the sheet for Part objects only. The loop still checks each item's type
                    // before using it.
                    var whole = view.GetAllObjects(typeof(Part));
                    while (whole.MoveNext())
                    {
                        // When the budget refuses an item the scan stops, and budget.Exhausted
                        // makes the plan carry a ScanTruncatedNote.
                        if (!budget.TryTakeItem())
                        {
                            break;
                        }
                        if (whole.Current is Part part)
                        {
                            AddPart(part);
                        }
                    }
                    break;
                default:
                    // Any Source other than "selection" or "wholeDrawing" uses the resolved model
                    // parts. Entries without a model id were already reported as unresolved and
                    // are skipped.
                    foreach (var resolvedPart in resolvedParts ?? Array.Empty<ResolvedModelPart>())
                    {
                        if (resolvedPart.ModelId is not int modelId)
                        {
                            continue;
                        }
                        int instances = 0;
                        // Returns every drawing instance of one model part on the sheet. A part
                        // shown in three views adds three instances, each with its own view id.
                        var modelObjects = view.GetModelObjects(new Tekla.Structures.Identifier(modelId));
                        while (modelObjects.MoveNext())
                        {
                            if (modelObjects.Current is Part part)
                            {
                                instances++;
                                AddPart(part);
                            }
                        }
                        // A part that resolved in the model but has no instance on this drawing is
                        // reported as unresolved, with its id and the drawing mark.
                        if (instances == 0)
                        {
                            unresolved.Add(new UnresolvedPartDto(resolvedPart.Input,
                                "the part (id " + modelId.ToString(CultureInfo.InvariantCulture)
                                + ") is not shown on the drawing '" + drawing.Mark + "'."));
                        }
                    }
                    break;
            }

            // Only the whole-drawing scan can be cut short. The selection and per-id paths never
            // draw on this budget.
            bool scanExhausted = budget.Exhausted && request.Source == "wholeDrawing";

            int otherView = 0;
            var targets = new List<MarkTarget>();
            var skippedRows = new List<PartMarkRowDto>();
            int skippedHidden = 0;
            int skippedMarked = 0;
            // A separate budget for the per-instance checks below, because each check queries the
            // drawing again (hidden state and related marks).
            var partBudget = new ItemTimeBudget(ScanCap, ScanTimeBudget);
            int notExamined = 0;
            string? budgetNote = null;

            // Instances are examined in the order they were found. When the loop stops early,
            // every instance from the current index onward is counted in notExamined.
            for (int i = 0; i < found.Count; i++)
            {
                // The check happens before looking at instance i. With MaxMarks 10 and 25
                // instances found, if the tenth target is found at i = 12, the loop stops at i =
                // 13 with 12 not examined and the maxMarks reason.
                if (targets.Count >= request.MaxMarks || !partBudget.TryTakeItem())
                {
                    notExamined = found.Count - i;
                    budgetNote = targets.Count < request.MaxMarks
                        ? partBudget.DescribeExceeded("part instances")
                        : "maxMarks (" + request.MaxMarks.ToString(CultureInfo.InvariantCulture) + ") parts to mark were already found";
                    break;
                }
                Part part = found[i];
                // With ViewId given, an instance whose view id cannot be read compares as unequal
                // (null != value), so it is also counted as being in another view.
                int? viewId = DrawingViews.TryGetViewId(part);
                if (request.ViewId is not null && viewId != request.ViewId)
                {
                    otherView++;
                    continue;
                }
                int? partId = DrawingViews.TryGetId(part);
                int? modelId = TryGetModelId(part);

                // Hidden instances are reported as skipped rather than marked, because a mark on a
                // hidden part would not be visible.
                if (IsHidden(part))
                {
                    skippedHidden++;
                    skippedRows.Add(SkippedRow(partId, modelId, viewId, "skippedHidden", null,
                        "Skipped: the part is hidden in this drawing (show it with obdedor_drawing_display action=show first)."));
                    continue;
                }
                // Counts the marks related to this instance in its own view. The result is null
                // when they could not be counted.
                int? existingMarks = CountRelatedMarks(part, viewId);
                // A null count (counting failed) never skips, so a part whose marks cannot be
                // counted is still marked under onlyMissing.
                if (request.OnlyMissing && existingMarks is > 0)
                {
                    skippedMarked++;
                    skippedRows.Add(SkippedRow(partId, modelId, viewId, "skippedAlreadyMarked", existingMarks,
                        "Skipped: the part already has a mark in this view (onlyMissing=true)."));
                    continue;
                }
                // ExistingMarks travels with the target so that AddPartMarks can decide about the
                // main part without counting again.
                targets.Add(new MarkTarget(part, partId, modelId, viewId, existingMarks));
            }

            // This is a full plan, so EarlyResult stays null. Found counts every deduplicated
            // instance, including those that the view filter later dropped.
            return new PartMarkPlan
            {
                Drawing = drawing,
                HandleText = handleText,
                DrawingKind = drawingKind,
                AssemblyModelId = assemblyModelId,
                Targets = targets,
                SkippedRows = skippedRows,
                Unresolved = unresolved,
                Found = found.Count,
                OtherView = otherView,
                SkippedHidden = skippedHidden,
                SkippedMarked = skippedMarked,
                NotExamined = notExamined,
                NotExaminedReason = budgetNote,
                ScanTruncatedNote = scanExhausted
                    ? " INCOMPLETE: the drawing scan stopped (" + budget.DescribeExceeded("drawing parts") + "), so parts past that point were not considered."
                    : null,
            };
        }

        /// <summary>
        /// Measures each part's centre in global model coordinates and, for assembly and cast-unit
        /// drawings, finds the assembly's main part. Failures never throw out of the loop: each id
        /// gets a PartCentre, and a failed one carries zeros and an Error. AddPartMarks uses only
        /// centres whose Error is null.
        /// </summary>
        public static PartMarkModelData ReadPartCentres(
            Tekla.Structures.Model.Model model, IReadOnlyList<int> modelIds, int? assemblyModelId)
        {
            // The whole read runs inside GlobalPlane.Run, whose return value is passed back
            // unchanged. The solid box and reference points below are read within it and treated
            // as global coordinates.
            return GlobalPlane.Run(model, () =>
            {
                var centres = new List<PartCentre>();
                var budget = new ItemTimeBudget(ScanCap, ScanTimeBudget);
                foreach (int modelId in modelIds)
                {
                    // Once the budget refuses, every remaining id still gets a row, with an error,
                    // so that AddPartMarks can give each target a reason.
                    if (!budget.TryTakeItem())
                    {
                        centres.Add(new PartCentre(modelId, 0, 0, 0, string.Empty,
                            "the time budget for reading part centres ran out"));
                        continue;
                    }
                    try
                    {
                        // The part is selected again by id because only the model id crossed over
                        // from the drawing plan. An id that no longer selects a Part becomes an
                        // error row.
                        if (model.SelectModelObject(new Tekla.Structures.Identifier(modelId))
                            is not Tekla.Structures.Model.Part part)
                        {
                            centres.Add(new PartCentre(modelId, 0, 0, 0, string.Empty,
                                "the part could not be read again from the model"));
                            continue;
                        }
                        Tekla.Structures.Model.Solid? solid = part.GetSolid();
                        // Uses the centre of the solid's axis-aligned box. For a minimum of (0, 0,
                        // 0) and a maximum of (6000, 200, 300), the centre is (3000, 100, 150).
                        if (solid is not null && solid.IsValid())
                        {
                            Point min = solid.MinimumPoint;
                            Point max = solid.MaximumPoint;
                            centres.Add(new PartCentre(modelId,
                                (min.X + max.X) / 2,
                                (min.Y + max.Y) / 2,
                                (min.Z + max.Z) / 2,
                                "centre of the part's global solid box", null));
                        }
                        else if (part is Tekla.Structures.Model.Beam beam)
                        {
                            // When the solid is missing or invalid, a beam falls back to the
                            // midpoint of its reference line. From (0, 0, 0) to (4000, 0, 3000)
                            // that gives (2000, 0, 1500).
                            Point start = beam.StartPoint;
                            Point end = beam.EndPoint;
                            centres.Add(new PartCentre(modelId,
                                (start.X + end.X) / 2, (start.Y + end.Y) / 2, (start.Z + end.Z) / 2,
                                "midpoint of the reference line (the solid is invalid)", null));
                        }
                        else
                        {
                            // Parts other than beams have no fallback point, so they get an error
                            // row.
                            centres.Add(new PartCentre(modelId, 0, 0, 0, string.Empty,
                                "the part has no valid solid, so its centre cannot be measured"));
                        }
                    }
                    catch (Exception ex)
                    {
                        centres.Add(new PartCentre(modelId, 0, 0, 0, string.Empty,
                            "reading the part failed: " + ex.Message));
                    }
                }

                // Both stay null when the drawing has no assembly id. In that case no note is
                // added and every part is treated as a possible secondary part.
                int? mainPartId = null;
                string? mainPartNote = null;
                if (assemblyModelId is int assemblyId)
                {
                    try
                    {
                        if (model.SelectModelObject(new Tekla.Structures.Identifier(assemblyId))
                            is Tekla.Structures.Model.Assembly assembly)
                        {
                            // A main part whose id is 0 or negative is treated as unknown, just
                            // like a missing one.
                            Tekla.Structures.Model.ModelObject? main = assembly.GetMainPart();
                            if (main is not null && main.Identifier.ID > 0)
                            {
                                mainPartId = main.Identifier.ID;
                            }
                        }
                        // Covers both an id that does not select an Assembly and an assembly whose
                        // main part is missing. The note becomes a warning in AddPartMarks.
                        if (mainPartId is null)
                        {
                            mainPartNote = "The drawing's assembly (id "
                                + assemblyId.ToString(CultureInfo.InvariantCulture)
                                + ") or its main part could not be read, so the main part is not known and gets a part mark like any other part where it has none.";
                        }
                    }
                    catch (Exception ex)
                    {
                        mainPartNote = "Reading the drawing's assembly (id " + assemblyId.ToString(CultureInfo.InvariantCulture)
                            + ") failed (" + ex.Message + "), so the main part is not known and gets a part mark like any other part where it has none.";
                    }
                }
                return new PartMarkModelData(centres, mainPartId, mainPartNote);
            });
        }

        /// <summary>
        /// Writes one mark per plan target, or describes it on a dry run. It skips a main part that
        /// is already labelled, computes each insertion point from the part's centre plus a paper
        /// offset, inserts and tags the mark, and commits once. It then reads every created mark
        /// back to fill in its id, box, content and distance from the part, and may re-pin and
        /// commit a second time. The plan and modelData must come from PlanPartMarks and
        /// ReadPartCentres for the same request.
        /// </summary>
        public static AddPartMarksResultDto AddPartMarks(
            DrawingHandler handler, PartMarkPlan plan, AddPartMarksRequest request, PartMarkModelData modelData)
        {
            var drawing = plan.Drawing;
            var sheet = drawing.GetSheet();
            var warnings = new List<string>();
            // The note from ReadPartCentres is passed on as the first warning whenever the main
            // part could not be determined.
            if (modelData.MainPartNote is not null)
            {
                warnings.Add(modelData.MainPartNote);
            }
            // Keyed by model id. Centres must hold each id at most once, because ToDictionary
            // throws on a repeated key.
            var centres = modelData.Centres.ToDictionary(c => c.ModelId, c => c);
            int? mainPartId = modelData.MainPartId;

            // View objects resolved once per view, with their paper scale.
            var views = new Dictionary<int, (View? View, double? Scale, string? Error)>();
            var rows = new List<PartMarkRowDto>();
            int rowsOmitted = 0;
            // Rows past RowCap are only counted. A created mark whose row was cut off is therefore
            // inserted but never gets read-back details.
            void KeepRow(PartMarkRowDto row)
            {
                if (rows.Count < RowCap)
                {
                    rows.Add(row);
                }
                else
                {
                    rowsOmitted++;
                }
            }

            (View? View, double? Scale, string? Error) ViewInfo(int? viewId)
            {
                // An instance without a readable view id cannot be placed. The error ends up as
                // the position note for that target.
                if (viewId is not int id)
                {
                    return (null, null, "the part instance's view could not be read");
                }
                // Caches both success and failure per view id, so each view is resolved and
                // selected at most once however many parts it holds.
                if (views.TryGetValue(id, out var cached))
                {
                    return cached;
                }
                try
                {
                    // The id may name a sheet or another non-model view. Such ids are cached as
                    // errors, and their targets get no insertion point.
                    if (DrawingViews.ResolveView(drawing, id) is not View found)
                    {
                        return views[id] = (null, null, "view " + id.ToString(CultureInfo.InvariantCulture) + " is not a model view");
                    }
                    // The view is selected so that its scale and coordinate system come from the
                    // drawing database. If selection fails, that failure is cached for the view.
                    if (!DrawingWrites.TrySelect(found, out string selectError))
                    {
                        return views[id] = (null, null, "the view could not be read from the drawing database: " + selectError);
                    }
                    double? scale = DrawingViews.TryGetScale(found);
                    // A scale of zero, a negative scale or an unreadable one becomes null. Targets
                    // in that view are then placed at the part's centre without the paper offset.
                    return views[id] = (found, scale is > 0 ? scale : null, null);
                }
                catch (Exception ex)
                {
                    return views[id] = (null, null, "view " + id.ToString(CultureInfo.InvariantCulture)
                        + " could not be resolved: " + ex.Message);
                }
            }

            // Starts from the plan's count and is decreased later when a skipped row turns out to
            // belong to the main part.
            int skippedMarked = plan.SkippedMarked;
            int skippedMainPart = 0;
            // Caps the writes at MaxMarks items within WriteTimeBudget. The plan already holds at
            // most MaxMarks targets, so a refusal here leaves notAttempted rows that a later call
            // with onlyMissing can pick up.
            var markBudget = new ItemTimeBudget(request.MaxMarks, WriteTimeBudget);
            // Each entry remembers the index of its row so that the row can be rewritten after the
            // commit. It also keeps the centre, scale and insertion that the distance check and
            // re-pinning need.
            var pendingMarks = new List<(int Row, Mark Mark, bool Tagged, string? TagError, Point? Centre, double? Scale, Point? Insertion)>();
            int dryRunCount = 0;
            int failed = 0;
            int contentReplaced = 0;
            int notAttempted = 0;

            foreach (var target in plan.Targets)
            {
                // Once the budget refuses, every remaining target only gets a notAttempted row.
                // The loop continues so that each target is still reported.
                if (!markBudget.TryTakeItem())
                {
                    notAttempted++;
                    KeepRow(Row(target, "notAttempted", false, null, null,
                        "Not attempted: " + markBudget.DescribeExceeded("maxMarks")
                        + ". Call again (onlyMissing skips what is marked now).",
                        null, null, null));
                    continue;
                }
                var (view, scale, viewError) = ViewInfo(target.ViewId);
                // Null when the main part is unknown, true or false otherwise. The value is copied
                // into each row's MainPart field.
                bool? isMainPart = mainPartId.HasValue ? target.ModelId == mainPartId : null;
                if (isMainPart == true)
                {
                    // A main part is skipped if it already has related marks in its view, or if
                    // any of the view's marks label it. Otherwise it is marked like any other
                    // part, and its message says so.
                    int existingMarks = target.ExistingMarks ?? 0;
                    // Counting the view's marks needs a resolved view. Without one, only the
                    // plan's count decides.
                    int labellingMarks = view is null ? 0 : CountMarksLabelling(view, target);
                    if (existingMarks > 0 || labellingMarks > 0)
                    {
                        skippedMainPart++;
                        KeepRow(Row(target, "skippedMainPart", false, null, isMainPart,
                            "Skipped: main part already labelled by the assembly mark in this view ("
                            + existingMarks.ToString(CultureInfo.InvariantCulture) + " mark(s) related to the part, "
                            + labellingMarks.ToString(CultureInfo.InvariantCulture) + " of the view's marks label it)."));
                        continue;
                    }
                }
                Point? centre = null;
                Point? insertion = null;
                string? positionNote = null;
                // With no view there is nothing to project into, so the view's cached error
                // explains the missing insertion point.
                if (view is null)
                {
                    positionNote = viewError;
                }
                else if (target.ModelId is int modelId
                    && centres.TryGetValue(modelId, out PartCentre? measured)
                    && measured.Error is null)
                {
                    try
                    {
                        // Projects the global centre into the view's coordinates and drops Z,
                        // because marks are placed in the 2D view plane.
                        centre = DrawingViews.GlobalToView(
                            view, new Point(measured.X, measured.Y, measured.Z));
                        centre.Z = 0;
                        if (scale is double scaleValue)
                        {
                            // The offset is given in paper mm and scaled into view units. With an
                            // offset of (10, 5) and scale 20, the mark goes 200 units right of and
                            // 100 units above the part's centre.
                            insertion = new Point(
                                centre.X + request.OffsetXPaperMm * scaleValue,
                                centre.Y + request.OffsetYPaperMm * scaleValue, 0);
                        }
                        else
                        {
                            // Without a scale the offset cannot be converted, so the insertion
                            // point is a copy of the centre and the row says so.
                            insertion = new Point(centre);
                            positionNote = "the view's scale could not be read, so the mark is placed at the part's centre without the paper offset";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed projection leaves both points null, so the mark is inserted
                        // without an insertion point and this note explains why.
                        centre = null;
                        positionNote = "projecting the part's centre into the view failed: " + ex.Message;
                    }
                }
                else
                {
                    // The note names the most specific reason: the centre's own error, a centre
                    // that was never read, or a model id that could not be read.
                    positionNote = target.ModelId is int missingId
                        ? (centres.TryGetValue(missingId, out PartCentre? failedCentre) ? failedCentre.Error : "the part's centre was not read")
                        : "the part's model id could not be read";
                }

                // The DTOs are built before the write so that dry-run, failed and created rows all
                // show the same centre and insertion data.
                var centreDto = view is null || centre is null ? null : DrawingViews.TagPoint(view, centre);
                var insertionDto = view is null || insertion is null ? null : DrawingViews.TagPoint(view, insertion);
                var insertionOnSheetDto = view is null || insertion is null ? null : TrySheetPoint(sheet, view, insertion);
                string mainPartWord = isMainPart == true
                    ? " This is the assembly's main part and no mark labels it in this view."
                    : string.Empty;
                // Without an insertion point the mark is still inserted. The warning and the note
                // both state that placement then comes from the settings.
                if (insertion is null)
                {
                    string withheld = "no insertion point could be computed (" + positionNote
                        + "); Tekla places the mark from the settings, which put marks at the view origin live";
                    warnings.Add("Part " + Describe(target) + ": " + withheld + ".");
                    positionNote = withheld;
                }

                // A dry run counts and describes each target. No mark object is created, and the
                // commit section is skipped later because pendingMarks stays empty.
                if (request.DryRun)
                {
                    dryRunCount++;
                    // For example: "at (1200, 300) in view 17, the part's centre offset by (10, 5)
                    // paper mm, placing near".
                    string? where = insertion is null
                        ? positionNote
                        : "at (" + insertion.X.ToString("0.#", CultureInfo.InvariantCulture) + ", "
                          + insertion.Y.ToString("0.#", CultureInfo.InvariantCulture) + ") in view " + target.ViewId
                          + ", the part's centre offset by (" + request.OffsetXPaperMm.ToString("0.#", CultureInfo.InvariantCulture)
                          + ", " + request.OffsetYPaperMm.ToString("0.#", CultureInfo.InvariantCulture) + ") paper mm, placing " + request.Placing
                          + (positionNote is null ? string.Empty : " (" + positionNote + ")");
                    KeepRow(Row(target, "planned", true, null, isMainPart,
                        "DRY RUN: would add a part mark " + where + "." + mainPartWord,
                        centreDto, insertionDto, insertionOnSheetDto));
                    continue;
                }
                try
                {
                    // Creates the mark on the drawing part instance, not on the model part, so it
                    // belongs to that instance's view.
                    var mark = new Mark(target.Part);
                    // A false return means the named settings file was not found. The target then
                    // counts as failed, and nothing is inserted for it.
                    if (!mark.Attributes.LoadAttributes(request.MarkSettings))
                    {
                        failed++;
                        KeepRow(Row(target, "failed", false, null, isMainPart,
                            "The mark settings '" + request.MarkSettings
                            + "' could not be loaded (LoadAttributes returned false); nothing was inserted. "
                            + "Use a part mark settings name that exists in the model, project, firm or system folder."));
                        continue;
                    }

                    // When the request gives fields or text, the content from the settings is
                    // replaced before insertion.
                    if (request.ReplacesContent)
                    {
                        FillContent(mark.Attributes.Content, request);
                    }
                    // Placing is applied only when both points exist. Otherwise the mark keeps the
                    // placement from its settings.
                    string placingNote = insertion is null || centre is null
                        ? "No insertion point (" + positionNote + ")."
                        : ApplyPlacing(mark, request.Placing, insertion, centre);

                    // A false return from Insert is reported through DescribeFailure, and the mark
                    // is not kept for the commit.
                    if (!mark.Insert())
                    {
                        failed++;
                        KeepRow(Row(target, "failed", false, null, isMainPart,
                            DrawingWrites.DescribeFailure(mark, "Insert"), centreDto, insertionDto, insertionOnSheetDto));
                        continue;
                    }
                    // Only applies when the settings' content was kept, the part is not known to
                    // be the main part, and the drawing is an assembly or cast-unit drawing. The
                    // mark must be selected after insertion for its content to be read. Each
                    // successful Modify is counted for the summary.
                    if (!request.ReplacesContent && isMainPart != true && IsAssemblyLikeDrawing(plan.DrawingKind)
                        && mark.Select() && LabelsAssemblyOnly(mark.Attributes.Content))
                    {
                        // Settings whose content is only the assembly position would label a
                        // secondary part with the assembly's mark; PartPosition is used instead.
                        FillContent(mark.Attributes.Content, request with { Fields = new[] { "PartPosition" }, Text = null });
                        if (mark.Modify())
                        {
                            contentReplaced++;
                        }
                    }
                    // Tagging lets the delete tool find marks created here later. A failed tag
                    // does not stop the mark from being created, and the reason is added to its
                    // row after the commit.
                    bool tagged = DrawingProvenance.TryTag(mark, out string tagError);
                    // rows.Count is read before KeepRow adds the row, so it is the index the row
                    // is about to get. When rows is full, that index lies past the end and the
                    // read-back skips it.
                    pendingMarks.Add((rows.Count, mark, tagged, tagError, centre, scale, insertion));
                    KeepRow(Row(target, "created", true, tagged, isMainPart,
                        "Inserted. " + placingNote + mainPartWord, centreDto, insertionDto, insertionOnSheetDto));
                }
                catch (Exception ex)
                {
                    failed++;
                    KeepRow(Row(target, "failed", false, null, isMainPart, "Insert threw: " + ex.Message,
                        centreDto, insertionDto, insertionOnSheetDto));
                }
            }

            // Skipped rows from the plan are appended after the target rows, so the row indices
            // held in pendingMarks stay valid.
            foreach (var skipped in plan.SkippedRows)
            {
                // A part the plan skipped as already marked is relabelled as the main part when it
                // matches. The counter moves from skippedMarked to skippedMainPart, so the two
                // totals still add up.
                if (mainPartId.HasValue && skipped.ModelId == mainPartId && skipped.Status == "skippedAlreadyMarked")
                {
                    skippedMarked--;
                    skippedMainPart++;
                    KeepRow(skipped with
                    {
                        Status = "skippedMainPart",
                        MainPart = true,
                        Message = "Skipped: main part already labelled by the assembly mark in this view ("
                                   + (skipped.ExistingMarks ?? 0).ToString(CultureInfo.InvariantCulture) + " mark(s) related to the part).",
                    });
                    continue;
                }
                // When the main part is known, every other skipped row gets MainPart set to false.
                // Otherwise the row keeps null.
                KeepRow(mainPartId.HasValue
                    ? skipped with { MainPart = skipped.ModelId == mainPartId }
                    : skipped);
            }

            // Commit and read back: the drawing database is the source of truth, and
            // the rows must say what Tekla kept rather than what was asked for.
            DrawingCommitResult? commit = null;
            bool? selected = null;
            var distinctContent = new HashSet<string>(StringComparer.Ordinal);
            int warnedFarFromPart = 0;
            // Nothing is committed on a dry run or when no mark was inserted. In both cases commit
            // stays null and the summary says nothing about saving.
            if (!request.DryRun && pendingMarks.Count > 0)
            {
                // One commit covers every inserted mark. Only after it does reading back reflect
                // what Tekla actually kept.
                commit = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_part_marks", request.Save);
                int repinned = 0;
                foreach (var pending in pendingMarks)
                {
                    int index = pending.Row;
                    Mark mark = pending.Mark;
                    bool tagged = pending.Tagged;
                    string? tagError = pending.TagError;
                    Point? checkedCentre = pending.Centre;
                    double? scaleValue = pending.Scale;
                    Point? pendingInsertion = pending.Insertion;
                    // The mark was inserted, but its row was cut off by RowCap, so there is no row
                    // to update.
                    if (index >= rows.Count)
                    {
                        continue;
                    }
                    PartMarkRowDto row = rows[index];
                    // The mark's drawing id is read after the commit, so each created row reports
                    // the id the drawing assigned.
                    int? markId = DrawingViews.TryGetId(mark);
                    string taggedNote = tagged
                        ? string.Empty
                        : " The MCP_CREATED tag could not be written (" + tagError + "): obdedor_delete_drawing_objects createdByMcp=true will not find this mark.";
                    // ReadBack runs through TryReadBack. On failure the row keeps its insertion
                    // message and adds the error, and the loop moves on to the next mark.
                    if (DrawingWrites.TryReadBack(mark, () => ReadBack(mark), out var readBack, out string readBackError))
                    {
                        var (box, insertionBack, contentBack) = readBack;
                        var (boxDto, sheetBoxDto) = Boxes(sheet, mark, box);
                        if (contentBack is not null)
                        {
                            distinctContent.Add(contentBack);
                        }
                        double? distance = null;
                        string note = string.Empty;
                        // The distance is measured only when both the projected centre and the
                        // view's scale are known. Otherwise the row's distance stays null.
                        if (checkedCentre is not null && scaleValue is double partScale)
                        {
                            // An unknown box gives no usable centre, so neither the distance nor
                            // the re-pin check is done.
                            if (!DrawingViews.IsUnknownBox(box))
                            {
                                double dx = (box.MinPoint.X + box.MaxPoint.X) / 2 - checkedCentre.X;
                                double dy = (box.MinPoint.Y + box.MaxPoint.Y) / 2 - checkedCentre.Y;
                                // The in-view distance divided by the scale gives paper mm. A box
                                // centre 1200 units right of and 500 units above the part at scale
                                // 20 gives sqrt(1200² + 500²) / 20 = 1300 / 20 = 65 paper mm.
                                distance = Math.Sqrt(dx * dx + dy * dy) / partScale;
                                // Only marks with "near" placing are re-pinned, because "fixed"
                                // and "leader" marks were already pinned at their insertion point.
                                // A successful re-pin replaces both the distance and the box with
                                // the re-measured ones.
                                if (distance > FarFromPartPaperMm && request.Placing == "near"
                                    && pendingInsertion is not null
                                    && TryRepin(mark, pendingInsertion, checkedCentre, partScale, out double pinnedDistance, out RectangleBoundingBox? pinnedBox))
                                {
                                    repinned++;
                                    note = " Tekla placed it " + distance.Value.ToString("0", CultureInfo.InvariantCulture)
                                        + " paper mm from the part, so it was pinned at its insertion point (IsFixed=true): now "
                                        + pinnedDistance.ToString("0", CultureInfo.InvariantCulture) + " paper mm.";
                                    distance = pinnedDistance;
                                    box = pinnedBox!;
                                }
                                // This is checked again after any re-pin. If a pinned mark is
                                // still over the limit, the warning replaces the re-pin note and
                                // the mark is counted in warnedFarFromPart.
                                if (distance > FarFromPartPaperMm)
                                {
                                    warnedFarFromPart++;
                                    note = " WARNING: the mark's box centre lies " + distance.Value.ToString("0", CultureInfo.InvariantCulture)
                                        + " paper mm from the part's centre, so Tekla did not keep it near its part"
                                        + "; move it in Tekla, or call again with placing=fixed.";
                                    warnings.Add("Mark " + markId + " on part " + Describe(row)
                                        + " lies " + distance.Value.ToString("0", CultureInfo.InvariantCulture)
                                        + " paper mm from the part's centre (over " + FarFromPartPaperMm.ToString("0", CultureInfo.InvariantCulture) + ").");
                                }
                            }
                        }
                        (boxDto, sheetBoxDto) = Boxes(sheet, mark, box);
                        // Flags an insertion point that moved by more than 0.5 view units on
                        // either axis between the write and the read-back.
                        string readBackNote = insertionBack is not null && row.InsertionPoint is not null
                            && (Math.Abs(insertionBack.X - row.InsertionPoint.X) > 0.5
                                || Math.Abs(insertionBack.Y - row.InsertionPoint.Y) > 0.5)
                            ? " The insertion point read back as ("
                              + insertionBack.X.ToString("0.#", CultureInfo.InvariantCulture) + ", "
                              + insertionBack.Y.ToString("0.#", CultureInfo.InvariantCulture) + "), not as given."
                            : string.Empty;
                        // The row keeps its original message and gains the read-back facts, so it
                        // reports what the drawing holds rather than what was requested.
                        rows[index] = row with
                        {
                            MarkId = markId,
                            Box = boxDto,
                            SheetBox = sheetBoxDto,
                            DistanceFromPartPaperMm = distance,
                            Content = contentBack,
                            Message = row.Message
                                + " Box and content read back from the drawing database after the commit."
                                + readBackNote + note + taggedNote,
                        };
                    }
                    else
                    {
                        // Even when the read-back fails, the mark id is recorded so that the mark
                        // can be found in Tekla.
                        rows[index] = row with
                        {
                            MarkId = markId,
                            Message = row.Message + " It could not be read back (" + readBackError + "); check it in Tekla." + taggedNote,
                        };
                    }
                }
                // Re-pinning changes marks after the first commit, so a second commit is needed to
                // keep those changes. Its failure is only reported as a warning.
                if (repinned > 0)
                {
                    // The second result is used only in the warning. The result DTO reports the
                    // first commit's Committed and Saved flags.
                    var second = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_part_marks", request.Save);
                    warnings.Add(repinned.ToString(CultureInfo.InvariantCulture) + " mark(s) that Tekla's free-spot search put more than "
                        + FarFromPartPaperMm.ToString("0", CultureInfo.InvariantCulture)
                        + " paper mm from their part were pinned at their insertion point"
                        + (second.Committed ? "." : "; that second commit failed (" + second.CommitError + ")."));
                }
                // Selection is attempted only for real, inserted marks. A throw counts as false,
                // so the summary can tell a failed selection from one that was not requested.
                if (request.SelectCreated)
                {
                    try
                    {
                        selected = handler.GetDrawingObjectSelector().SelectObjects(
                            new ArrayList(pendingMarks.Select(c => c.Mark).ToList()), false);
                    }
                    catch (Exception)
                    {
                        selected = false;
                    }
                }
            }

            // Built from the counters in a fixed order. For example: "5 part mark(s) added (8 part
            // instance(s) found by wholeDrawing; 2 already marked, 1 main part already labelled by
            // the assembly mark, 0 hidden, 0 failed, 0 not attempted)."
            string summary = (request.DryRun ? "DRY RUN: " + dryRunCount + " part mark(s) would be added"
                : pendingMarks.Count.ToString(CultureInfo.InvariantCulture) + " part mark(s) added")
                + " (" + plan.Found.ToString(CultureInfo.InvariantCulture) + " part instance(s) found by " + request.Source;
            if (plan.OtherView > 0)
            {
                summary += ", " + plan.OtherView.ToString(CultureInfo.InvariantCulture) + " in other views than " + request.ViewId + " left out";
            }
            summary += "; " + skippedMarked.ToString(CultureInfo.InvariantCulture) + " already marked, "
                + skippedMainPart.ToString(CultureInfo.InvariantCulture) + " main part already labelled by the assembly mark, "
                + plan.SkippedHidden.ToString(CultureInfo.InvariantCulture) + " hidden, "
                + failed.ToString(CultureInfo.InvariantCulture) + " failed, "
                + notAttempted.ToString(CultureInfo.InvariantCulture) + " not attempted).";
            // Instances the plan stopped short of are named together with the plan's reason
            // (maxMarks reached or budget exceeded).
            if (plan.NotExamined > 0)
            {
                summary += " " + plan.NotExamined.ToString(CultureInfo.InvariantCulture) + " further part instance(s) were not examined ("
                    + plan.NotExaminedReason + "); call again for them (onlyMissing skips what is marked now).";
            }
            if (plan.Unresolved.Count > 0)
            {
                summary += " " + plan.Unresolved.Count.ToString(CultureInfo.InvariantCulture) + " part(s) could not be used (see unresolved).";
            }
            if (plan.ScanTruncatedNote is not null)
            {
                summary += plan.ScanTruncatedNote;
            }
            if (commit is not null)
            {
                summary += " " + commit.Describe();
            }
            if (!request.DryRun && pendingMarks.Count > 0)
            {
                summary += " Each mark was inserted at its part's centre offset by ("
                    + request.OffsetXPaperMm.ToString("0.#", CultureInfo.InvariantCulture) + ", "
                    + request.OffsetYPaperMm.ToString("0.#", CultureInfo.InvariantCulture)
                    + ") paper mm (placing " + request.Placing + "; each row gives insertionPoint and the box read back).";
                // With no readable content there is nothing to report. With one distinct content,
                // it is quoted together with its source. With several, the summary points to the
                // rows.
                summary += distinctContent.Count switch
                {
                    0 => " The content could not be read back.",
                    1 => " Content of every mark: [" + distinctContent.First() + "]"
                         + (request.ReplacesContent ? " (from fields/text)." : " (from markSettings '" + request.MarkSettings + "'; pass fields, e.g. [\"PartPosition\", \"Profile\"], to choose it)."),
                    _ => " The marks' contents differ (see each row's content).",
                };
                if (contentReplaced > 0)
                {
                    summary += " In this " + plan.DrawingKind + " the settings' content was the assembly mark only, so "
                        + contentReplaced.ToString(CultureInfo.InvariantCulture)
                        + " secondary part mark(s) were given PartPosition instead (pass fields to choose the content).";
                }
                if (warnedFarFromPart > 0)
                {
                    summary += " WARNING: " + warnedFarFromPart.ToString(CultureInfo.InvariantCulture) + " mark(s) lie more than "
                        + FarFromPartPaperMm.ToString(CultureInfo.InvariantCulture) + " paper mm from their part (see warnings).";
                }
                summary += " Run obdedor_resolve_mark_overlaps to separate any that overlap.";
                summary += selected == true ? " The new marks are selected in the drawing editor."
                    : selected == false ? " Selecting the new marks failed." : string.Empty;
            }

            // The instance count excludes those filtered out by view. The not-attempted count adds
            // the write-loop refusals to the instances the plan never examined. The truncated flag
            // is set by any of the three ways of stopping early.
            return new AddPartMarksResultDto(
                plan.HandleText, drawing.Mark, request.DryRun, commit?.Committed ?? false, commit?.Saved ?? false, request.Source,
                plan.Found - plan.OtherView, pendingMarks.Count, dryRunCount, skippedMarked, skippedMainPart, plan.SkippedHidden,
                failed, notAttempted + plan.NotExamined,
                plan.ScanTruncatedNote is not null || notAttempted > 0 || plan.NotExamined > 0,
                rowsOmitted, selected, plan.DrawingKind, mainPartId, request.Placing,
                warnings, plan.Unresolved, rows, summary);
        }

        // What a mark's box, insertion point and content read back as after the drawing commit.
        private static (RectangleBoundingBox Box, Point? Insertion, string? Content) ReadBack(Mark mark)
        {
            var box = mark.GetAxisAlignedBoundingBox();
            Point? insertion;
            try
            {
                // A copy of the point is kept, and a throw while reading it becomes null so that
                // the box and content are still returned.
                insertion = mark.InsertionPoint is Point point ? new Point(point) : null;
            }
            catch (Exception)
            {
                insertion = null;
            }
            string? content;
            try
            {
                // Content is read separately so that an unreadable content only blanks that field.
                content = MarkOperations.DescribeContent(mark.Attributes.Content);
            }
            catch (Exception)
            {
                content = null;
            }
            return (box, insertion, content);
        }

        // Pins an un-fixed mark at its insertion point and measures its box centre's
        // distance from the part's centre again, in paper mm.
        private static bool TryRepin(Mark mark, Point insertion, Point centre, double scale, out double distance, out RectangleBoundingBox? box)
        {
            // The out values are set before the try block so that they are defined on every false
            // return.
            distance = 0;
            box = null;
            try
            {
                // Reuses ApplyPlacing with "fixed", which sets IsFixed to true and writes the same
                // insertion point again.
                ApplyPlacing(mark, "fixed", insertion, centre);
                // The mark is selected after Modify so that the box read next is the one the
                // drawing now holds. If either step fails, the caller keeps the original distance.
                if (!mark.Modify() || !mark.Select())
                {
                    return false;
                }
                box = mark.GetAxisAlignedBoundingBox();
                double dx = (box.MinPoint.X + box.MaxPoint.X) / 2 - centre.X;
                double dy = (box.MinPoint.Y + box.MaxPoint.Y) / 2 - centre.Y;
                // Measured the same way as in the read-back: the box centre's distance from the
                // part's centre, divided by the scale to give paper mm.
                distance = Math.Sqrt(dx * dx + dy * dy) / scale;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Writes the insertion point, IsFixed and, for placing=leader, a leader line to
        // the part's centre; returns a note on the placing used.
        private static string ApplyPlacing(Mark mark, string placing, Point insertion, Point centre)
        {
            // A copy of the point is written, so the caller's point object is never shared with
            // the mark.
            mark.InsertionPoint = new Point(insertion);
            // Every placing value other than "near" fixes the mark, "leader" included.
            bool fixedPlacing = placing != "near";
            string attributeNote;
            try
            {
                var placingAttributes = mark.Attributes.PlacingAttributes;
                // With no PlacingAttributes in the settings, IsFixed is left untouched and the
                // note says so. The insertion point written above still applies.
                if (placingAttributes is null)
                {
                    attributeNote = " (the settings carry no PlacingAttributes, so IsFixed could not be set)";
                }
                else
                {
                    placingAttributes.IsFixed = fixedPlacing;
                    attributeNote = string.Empty;
                }
            }
            catch (Exception ex)
            {
                attributeNote = " (PlacingAttributes.IsFixed could not be set: " + ex.Message + ")";
            }
            if (placing == "leader")
            {
                // The leader line ends at the part's centre, and the mark text sits at the
                // insertion point.
                mark.Placing = new LeaderLinePlacing(new Point(centre));
            }
            // "near" and any unrecognised placing value share the last description, matching the
            // fact that only they leave IsFixed false.
            string placingWord = placing switch
            {
                "fixed" => "fixed at the insertion point",
                "leader" => "fixed at the insertion point with a leader line to the part's centre",
                _ => "Tekla searches for a free spot around the insertion point (IsFixed=false)",
            };
            return "Placing: " + placingWord + attributeNote + ".";
        }

        // How many of the view's marks are related to the target's part instance or model part.
        private static int CountMarksLabelling(View view, MarkTarget target)
        {
            // Walks every mark in the view and counts a mark once as soon as one of its related
            // parts matches. Any exception from the walk as a whole gives 0, which makes the
            // main-part check rely on ExistingMarks alone.
            try
            {
                int count = 0;
                var marks = view.GetAllObjects(typeof(Mark));
                while (marks.MoveNext())
                {
                    if (marks.Current is not Mark mark)
                    {
                        continue;
                    }
                    try
                    {
                        // A mark whose related objects cannot be read is skipped by the empty
                        // catch below, and the count goes on.
                        var related = mark.GetRelatedObjects();
                        while (related.MoveNext())
                        {
                            if (related.Current is not Part part)
                            {
                                continue;
                            }
                            // A related part matches either by drawing instance id or by model id.
                            // The second test also catches a mark that labels another instance of
                            // the same model part.
                            if ((target.PartDrawingId.HasValue && DrawingViews.TryGetId(part) == target.PartDrawingId)
                                || (target.ModelId.HasValue && TryGetModelId(part) == target.ModelId))
                            {
                                count++;
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return count;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static int? TryGetAssemblyModelId(Drawing drawing)
        {
            try
            {
                // Only assembly and cast-unit drawings have an assembly-like identifier. All other
                // drawing kinds give null.
                Tekla.Structures.Identifier? identifier = drawing switch
                {
                    AssemblyDrawing assemblyDrawing => assemblyDrawing.AssemblyIdentifier,
                    CastUnitDrawing castUnitDrawing => castUnitDrawing.CastUnitIdentifier,
                    _ => null,
                };
                // Ids of 0 or below are treated as missing.
                return identifier is null || identifier.ID <= 0 ? null : identifier.ID;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Describe(MarkTarget target)
        {
            // Unknown values print as "?". For model id 123 in view 45 with an unreadable drawing
            // id, this gives "123 (drawing id ?, view 45)".
            return (target.ModelId?.ToString(CultureInfo.InvariantCulture) ?? "?")
                + " (drawing id " + (target.PartDrawingId?.ToString(CultureInfo.InvariantCulture) ?? "?")
                + ", view " + (target.ViewId?.ToString(CultureInfo.InvariantCulture) ?? "?") + ")";
        }

        private static string Describe(PartMarkRowDto row)
        {
            // Formats the same way as the MarkTarget overload, but for rows. The far-from-part
            // warning uses it once only the row is at hand.
            return (row.ModelId?.ToString(CultureInfo.InvariantCulture) ?? "?")
                + " (drawing id " + (row.PartDrawingId?.ToString(CultureInfo.InvariantCulture) ?? "?")
                + ", view " + (row.ViewId?.ToString(CultureInfo.InvariantCulture) ?? "?") + ")";
        }

        private static PartMarkRowDto Row(
            MarkTarget target, string status, bool success, bool? tagged, bool? mainPart, string message,
            DrawingSpacePointDto? centre = null, DrawingSpacePointDto? insertion = null, DrawingSpacePointDto? insertionOnSheet = null)
        {
            // Copies the target's ids and existing-mark count into the row. The read-back later
            // fills MarkId, Box, SheetBox, DistanceFromPartPaperMm and Content through with.
            return new PartMarkRowDto(target.PartDrawingId, target.ModelId, target.ViewId, status, success, target.ExistingMarks,
                mainPart, null, centre, insertion, insertionOnSheet, null, null, null, null, tagged, message);
        }

        private static PartMarkRowDto SkippedRow(int? partId, int? modelId, int? viewId, string status, int? existing, string message)
        {
            // Skipped rows always report Success false and carry no tag state, position or
            // main-part flag. AddPartMarks later sets MainPart on them.
            return new PartMarkRowDto(partId, modelId, viewId, status, false, existing,
                null, null, null, null, null, null, null, null, null, null, message);
        }

        private static AddPartMarksResultDto EmptyMarksResult(
            string handleText, Drawing drawing, string kind, AddPartMarksRequest request,
            IReadOnlyList<UnresolvedPartDto> unresolved, string message)
        {
            // Every count is zero and the flags are false. Only the message and the unresolved
            // list tell the caller what happened.
            return new AddPartMarksResultDto(
                handleText, drawing.Mark, request.DryRun, false, false, request.Source, 0, 0, 0, 0, 0, 0, 0, 0, false, 0,
                null, kind, null, request.Placing, Array.Empty<string>(), unresolved, Array.Empty<PartMarkRowDto>(), message);
        }

        private static DrawingSpacePointDto? TrySheetPoint(ContainerView sheet, ViewBase view, Point point)
        {
            try
            {
                // Converts a view point to sheet coordinates. Any failure gives null, so a row
                // simply lacks its sheet point.
                return DrawingViews.SheetPoint(DrawingViews.ViewToSheet(sheet, view, point));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsAssemblyLikeDrawing(string kind)
        {
            // Compares the runtime class names recorded in PlanPartMarks, using exact ordinal
            // matching.
            return string.Equals(kind, "AssemblyDrawing", StringComparison.Ordinal)
                || string.Equals(kind, "CastUnitDrawing", StringComparison.Ordinal);
        }

        private static bool LabelsAssemblyOnly(ContainerElement content)
        {
            try
            {
                // The described content is trimmed, stripped of surrounding brackets and trimmed
                // again, then compared case-insensitively. A description of " [assembly_pos] "
                // counts as assembly-only, while anything with a second element does not.
                return string.Equals(
                    MarkOperations.DescribeContent(content).Trim().Trim('[', ']').Trim(),
                    "ASSEMBLY_POS", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void FillContent(ContainerElement content, AddPartMarksRequest request)
        {
            // The existing content is always cleared. Empty Fields with null Text therefore leave
            // the mark with no content.
            content.Clear();
            var elements = new List<MarkElementSpec>();
            bool first = true;
            // The text, if any, comes first. Every later element is preceded by a separator or a
            // new line, so no separator is ever leading.
            if (request.Text is not null)
            {
                elements.Add(new MarkElementSpec(MarkElementKind.Text, request.Text));
                first = false;
            }
            // With Text "A", Fields [PartPosition, Profile] and NewLineSeparator false, the
            // elements are: Text A, Separator, Field PartPosition, Separator, Field Profile.
            foreach (string field in request.Fields)
            {
                if (!first)
                {
                    elements.Add(new MarkElementSpec(
                        request.NewLineSeparator ? MarkElementKind.NewLine : MarkElementKind.Separator, string.Empty));
                }
                elements.Add(new MarkElementSpec(MarkElementKind.Field, field));
                first = false;
            }
            // MarkOperations.BuildContent turns the specs into content elements, which are added
            // in order.
            foreach (ElementBase element in MarkOperations.BuildContent(new MarkContentSpec(elements, null)))
            {
                content.Add(element);
            }
        }

        private static int? CountRelatedMarks(Part part, int? viewId)
        {
            try
            {
                int count = 0;
                // Asks the part instance for its related marks only.
                var marks = part.GetRelatedObjects(new[] { typeof(Mark) });
                while (marks.MoveNext())
                {
                    if (marks.Current is not Mark mark)
                    {
                        continue;
                    }
                    // With a view id, marks known to be in another view are left out. A mark whose
                    // view cannot be read is still counted.
                    if (viewId.HasValue)
                    {
                        int? markViewId = DrawingViews.TryGetViewId(mark);
                        if (markViewId.HasValue && markViewId != viewId)
                        {
                            continue;
                        }
                    }
                    count++;
                }
                return count;
            }
            catch (Exception)
            {
                // Null means the count is unknown. PlanPartMarks then does not skip the part under
                // onlyMissing.
                return null;
            }
        }

        private static bool IsHidden(Part part)
        {
            try
            {
                // A hidden state that cannot be read is treated as visible, so the part is still
                // considered for a mark.
                return part.Hideable.IsHidden;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int? TryGetModelId(Part part)
        {
            try
            {
                // The model id behind a drawing part instance. Ids of 0 or below, and read
                // failures, give null.
                int id = part.ModelIdentifier.ID;
                return id <= 0 ? null : id;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static (DrawingBoxDto? Box, DrawingBoxDto? SheetBox) Boxes(ContainerView sheet, DrawingObject obj, RectangleBoundingBox box)
        {
            try
            {
                // The box belongs to the object's own view. An object without a view gives no
                // boxes.
                ViewBase? view = obj.GetView();
                if (view is null)
                {
                    return (null, null);
                }
                DrawingBoxDto? viewBox = DrawingViews.TagBox(view, box);
                // On the sheet, view and sheet coordinates coincide, so the same box is returned
                // twice. For other views it is converted to sheet coordinates.
                return (viewBox, DrawingViews.IsSheet(view) ? viewBox : DrawingViews.TryToSheetBox(sheet, view, box));
            }
            catch (Exception)
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Resolves the drawing, builds the pending write and completes it with a commit through
        /// CommitAndSave. Dry-run and failure results are created Done, so they carry no
        /// after-commit step.
        /// </summary>
        public static AddDrawingTextResultDto AddDrawingText(
            DrawingHandler handler, string? modelPath, ParsedDrawingHandle? handle, AddDrawingTextRequest request)
        {
            var drawing = DrawingOperations.ResolveDrawingForModify(
                handler, modelPath, handle, "changed", out string handleText, request.DryRun, false);
            // The commit lambda is handed to Complete. The read-back in AddDrawingTextIn receives
            // that commit's result.
            return AddDrawingTextIn(drawing, handleText, request).Complete(() =>
                DrawingWrites.CommitAndSave(handler, drawing, "obdedor_drawing_text", request.Save));
        }

        /// <summary>
        /// Validates the positions, inserts the text and tags it, and returns either a finished
        /// result (dry run or failure) or a callback that reads the text back after a commit. It
        /// writes no commit itself, so a caller can group several writes under one commit.
        /// </summary>
        internal static PendingDrawingWrite<AddDrawingTextResultDto> AddDrawingTextIn(
            Drawing drawing, string handleText, AddDrawingTextRequest request)
        {
            // Resolves which view the requested position refers to, and the position in that
            // view's coordinates.
            var (view, position) = DrawingViews.Resolve(drawing, request.Position);
            bool onSheet = DrawingViews.IsSheet(view);
            var warnings = new List<string>();

            var sheet = drawing.GetSheet();
            var sheetSize = TryReadSheetSize(drawing);
            var sheetPosition = DrawingViews.ViewToSheet(sheet, view, position);
            // Only positions given in sheet coordinates are refused when off the paper. A view
            // position outside the sheet passes and is only checked against the view's frame.
            if (request.Position.IsSheet)
            {
                RequireOnSheet(sheetPosition, sheetSize, "position");
            }
            bool? insideFrame = null;
            // The frame check applies to view positions only. A failure of the check is ignored,
            // leaving insideFrame null.
            if (!onSheet)
            {
                try
                {
                    var frame = DrawingViews.SheetFrame(view);
                    if (frame is null)
                    {
                        warnings.Add("Whether position lies inside the view's frame was not checked: the view's paper frame has no size (a closed drawing reports a zero box for every view; on an open drawing a zero box is a view Tekla does not print).");
                    }
                    else
                    {
                        // insideFrame false only adds a warning. The text is still placed there.
                        insideFrame = DrawingViews.Contains(frame, sheetPosition);
                        if (insideFrame == false)
                        {
                            warnings.Add("position lies outside view " + DrawingViews.Describe(view)
                                + "'s frame on the sheet (at " + sheetPosition.X.ToString("0.#", CultureInfo.InvariantCulture)
                                + ", " + sheetPosition.Y.ToString("0.#", CultureInfo.InvariantCulture)
                                + " paper mm); the text is still placed there.");
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            Point? leader = null;
            Point? sheetLeader = null;
            if (request.LeaderTo is ValidatedDrawingPoint leaderSpec)
            {
                // The leader end is converted into the same view as the text, so both ends share
                // one coordinate system.
                leader = DrawingViews.ToViewPoint(drawing, leaderSpec, view);
                sheetLeader = DrawingViews.ViewToSheet(sheet, view, leader);
                if (leaderSpec.IsSheet)
                {
                    // As with position, only a leader end given in sheet coordinates is refused
                    // when off the paper.
                    RequireOnSheet(sheetLeader, sheetSize, "leaderTo");
                }
            }

            // Text on the sheet reports no view id.
            int? viewId = onSheet ? null : DrawingViews.TryGetId(view);
            var positionDto = DrawingViews.TagPoint(view, position);
            var sheetPositionDto = DrawingViews.SheetPoint(sheetPosition);
            var leaderDto = leader is null ? null : DrawingViews.TagPoint(view, leader);
            var sheetLeaderDto = sheetLeader is null ? null : DrawingViews.SheetPoint(sheetLeader);

            // A dry run returns the positions and frame check without creating any Tekla objects.
            // The settings are not loaded, so a bad settings name only shows up on a real run.
            if (request.DryRun)
            {
                return PendingDrawingWrite<AddDrawingTextResultDto>.Done(new(
                    handleText, drawing.Mark, true, false, false, true, null, viewId, positionDto, sheetPositionDto,
                    leaderDto, sheetLeaderDto, insideFrame, null, null, null, null, warnings,
                    "DRY RUN: would place the text " + (onSheet ? "on the sheet" : "in " + DrawingViews.Describe(view))
                    + (leader is null ? string.Empty : " with a leader line") + "; nothing was inserted."));
            }

            var attributes = new Tekla.Structures.Drawing.Text.TextAttributes();
            // A settings name that cannot be loaded is not fatal. The text is inserted with
            // Tekla's defaults, and a warning says so.
            if (!attributes.LoadAttributes(request.Settings))
            {
                warnings.Add("The text settings '" + request.Settings
                    + "' could not be loaded (LoadAttributes returned false); Tekla's defaults were used.");
            }
            // Parses the colour by enum name, and the frame below by frame-type name.
            DrawingColors? colorOverride = request.Color is null
                ? null
                : (DrawingColors)Enum.Parse(typeof(DrawingColors), request.Color);
            if (request.Frame is not null)
            {
                // The frame colour comes from the colour override first, then the frame colour in
                // the settings, then black.
                DrawingColors frameColor = colorOverride ?? TryFrameColor(attributes) ?? DrawingColors.Black;
                attributes.Frame = new Frame((FrameTypes)Enum.Parse(typeof(FrameTypes), request.Frame), frameColor);
            }
            if (colorOverride.HasValue)
            {
                // The colour override also sets the font colour, so the frame and the text share
                // it.
                attributes.Font.Color = colorOverride.Value;
            }
            if (request.TextHeightPaperMm is double height)
            {
                attributes.Font.Height = height;
            }
            // The angle is always written, replacing any angle from the settings.
            attributes.Angle = request.AngleDeg;

            // Without leaderTo the text is placed at a point. With it, the leader line runs to the
            // converted leader end.
            PlacingBase placing = leader is null
                ? new PointPlacing()
                : new LeaderLinePlacing(leader);
            var text = new Tekla.Structures.Drawing.Text(view, position, request.Text, placing, attributes);
            bool inserted;
            try
            {
                // A throw and a false return both produce a finished failure result, so nothing is
                // left for the commit to read back.
                inserted = text.Insert();
            }
            catch (Exception ex)
            {
                return PendingDrawingWrite<AddDrawingTextResultDto>.Done(Fail("Insert threw: " + ex.Message));
            }
            if (!inserted)
            {
                return PendingDrawingWrite<AddDrawingTextResultDto>.Done(Fail(DrawingWrites.DescribeFailure(text, "Insert")));
            }
            // A failed tag only adds a warning. The text stays, but the delete tool's createdByMcp
            // filter will not find it.
            bool tagged = DrawingProvenance.TryTag(text, out string tagError);
            if (!tagged)
            {
                warnings.Add("The MCP_CREATED tag could not be written (" + tagError + "): obdedor_delete_drawing_objects createdByMcp=true will not find this text.");
            }
            // The callback receives the commit result. The box and text are therefore read from
            // the drawing after the commit, and the commit's flags go into the result.
            return PendingDrawingWrite<AddDrawingTextResultDto>.AfterCommit(commit =>
            {
                DrawingBoxDto? boxDto = null;
                DrawingBoxDto? sheetBoxDto = null;
                string? contentBack = null;
                // Reads the box and the stored text in one step. When that fails, boxDto,
                // sheetBoxDto and contentBack stay null.
                if (DrawingWrites.TryReadBack(text, () => (Box: text.GetAxisAlignedBoundingBox(), text.TextString),
                        out var readBack, out string error))
                {
                    (boxDto, sheetBoxDto) = Boxes(sheet, text, readBack.Box);
                    contentBack = readBack.TextString;
                    // An ordinal comparison: any difference, including case or whitespace,
                    // produces the warning.
                    if (!string.Equals(contentBack, request.Text, StringComparison.Ordinal))
                    {
                        warnings.Add("The text read back from the drawing database differs from the text given (see textReadBack).");
                    }
                }
                else
                {
                    warnings.Add("The text was inserted but could not be read back (" + error + "); check it in Tekla.");
                }
                return new AddDrawingTextResultDto(
                    handleText, drawing.Mark, false, commit.Committed, commit.Saved, true, DrawingViews.TryGetId(text),
                    viewId, positionDto, sheetPositionDto, leaderDto, sheetLeaderDto, insideFrame, boxDto, sheetBoxDto,
                    contentBack, tagged, warnings,
                    "Text placed " + (onSheet ? "on the sheet" : "in " + DrawingViews.Describe(view))
                    + (leader is null ? string.Empty : " with a leader line") + ". "
                    + commit.Describe() + " Change its wording later with obdedor_drawing_text action=set (select it first).");
            });

            // Shared by both insert failures. It reports no commit, no save and no success, and
            // keeps the computed positions so the caller can see where the text would have gone.
            AddDrawingTextResultDto Fail(string reason) => new(
                handleText, drawing.Mark, false, false, false, false, null, viewId, positionDto, sheetPositionDto,
                leaderDto, sheetLeaderDto, insideFrame, null, null, null, null, warnings,
                "The text was NOT inserted: " + reason);
        }

        // The colour of the frame the text settings carry; null when it cannot be read.
        private static DrawingColors? TryFrameColor(Tekla.Structures.Drawing.Text.TextAttributes attributes)
        {
            try
            {
                // A null frame gives null without throwing, and a throw while reading it also
                // gives null.
                return attributes.Frame?.Color;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static (double Width, double Height)? TryReadSheetSize(Drawing drawing)
        {
            // A null size means the paper size is unknown, which turns off the on-sheet checks.
            return DrawingViews.PaperSize(drawing);
        }

        private static void RequireOnSheet(Point sheetPoint, (double Width, double Height)? size, string name)
        {
            // Without a known paper size nothing is refused.
            if (!size.HasValue)
            {
                return;
            }
            var (width, height) = size.Value;
            // The sheet runs from (0, 0) at the lower-left corner to (width, height). On a 420 x
            // 297 sheet, (430, 10) or (-1, 10) throws, and (420, 297) passes.
            if (sheetPoint.X < 0 || sheetPoint.Y < 0 || sheetPoint.X > width || sheetPoint.Y > height)
            {
                throw new ArgumentException(FormattableString.Invariant(
                    $"refused: {name} ({sheetPoint.X:0.#}, {sheetPoint.Y:0.#}) paper mm is outside the sheet, which is {width:0.#} x {height:0.#} paper mm with its origin at the lower-left corner. Nothing was inserted."));
            }
        }

        // Deletes annotations from a drawing: by id, from the editor's selection, or by
        // scanning the whole sheet.
        public static DeleteDrawingObjectsResultDto DeleteDrawingObjects(
            DrawingHandler handler, string? modelPath, ParsedDrawingHandle? handle, DeleteDrawingObjectsRequest request)
        {
            // The last argument marks the drawing as needing to be the open one only when deleting
            // from the editor selection.
            var drawing = DrawingOperations.ResolveDrawingForModify(
                handler, modelPath, handle, "changed", out string handleText, request.DryRun, request.OnlySelected);
            var sheet = drawing.GetSheet();
            if (request.Ids is not null)
            {
                // An explicit id list takes a separate path with its own classification,
                // confirmation and delete order, and never looks at the selection.
                return DeleteByIds(handler, drawing, sheet, handleText, request);
            }

            var rows = new List<DeletedDrawingObjectDto>();
            int rowsOmitted = 0;
            var matched = new List<(int Row, DrawingObject Object)>();
            int matchedCount = 0;
            int refused = 0;
            var seen = new HashSet<int>();

            // Returns the new row's index, or -1 once RowCap is reached. Later loops skip row
            // updates for -1.
            int AddRow(DeletedDrawingObjectDto row)
            {
                if (rows.Count < RowCap)
                {
                    rows.Add(row);
                    return rows.Count - 1;
                }
                rowsOmitted++;
                return -1;
            }

            // Decides whether one object is deleted. Objects that are never deletable, not
            // allow-listed, of another type or untagged when createdByMcp is set are dropped.
            // listAll is true for the selection path, where every dropped object gets an
            // explaining row. In the whole-sheet scan (listAll false) only matches get rows.
            void Evaluate(DrawingObject obj, bool listAll)
            {
                int? id = DrawingViews.TryGetId(obj);
                // The same object can appear more than once in the walk or the selection. Only its
                // first appearance is evaluated.
                if (id.HasValue && !seen.Add(id.Value))
                {
                    return;
                }
                // The full class chain is classified, so rules on a base type apply to every
                // derived type.
                var types = TypeChain(obj.GetType());
                string type = types[0];
                string safety = DrawingAnnotationValidation.Classify(types);
                if (safety == "never")
                {
                    if (listAll)
                    {
                        refused++;
                        // The refused counter only rises on the selection path. In a whole-sheet
                        // scan, non-annotations are passed over silently.
                        string kind = DrawingAnnotationValidation.ClassifyById(types, obj is ViewBase view && DrawingViews.IsSheet(view));
                        AddRow(new DeletedDrawingObjectDto(id, type, DrawingViews.TryGetViewId(obj), null,
                            "refusedNotAnnotation", false, null,
                            DrawingAnnotationValidation.NotDeletedFromSelectionMessage(type, id, kind)));
                    }
                    return;
                }
                if (safety != "allowed")
                {
                    if (listAll)
                    {
                        string kind = DrawingAnnotationValidation.ClassifyById(types, false);
                        // View marks and dimension segments get the same pointer to deletion by id
                        // that a refused selection gets. Every other type gets the allow-list
                        // text.
                        AddRow(new DeletedDrawingObjectDto(id, type, DrawingViews.TryGetViewId(obj), null,
                            "notAllowListed", false, null,
                            kind is "viewMark" or "segment"
                                ? DrawingAnnotationValidation.NotDeletedFromSelectionMessage(type, id, "viewMark")
                                : "Not deleted: " + type + " is not on the annotation allow-list (" + string.Join(", ", DrawingAnnotationValidation.DeletableTypeNames) + ")."));
                    }
                    return;
                }
                if (!DrawingAnnotationValidation.MatchesTypes(types, request.Types))
                {
                    if (listAll)
                    {
                        AddRow(new DeletedDrawingObjectDto(id, type, DrawingViews.TryGetViewId(obj), null,
                            "skippedType", false, null,
                            "Skipped: " + type + " is not one of types (" + string.Join(", ", request.Types) + ")."));
                    }
                    return;
                }
                bool tagged = DrawingProvenance.IsTagged(obj);
                // With createdByMcp, only objects carrying the tag written at creation are kept.
                if (request.CreatedByMcp && !tagged)
                {
                    if (listAll)
                    {
                        AddRow(new DeletedDrawingObjectDto(id, type, DrawingViews.TryGetViewId(obj), false,
                            "skippedUntagged", false, null,
                            "Skipped: it carries no MCP_CREATED tag (createdByMcp=true); the tag survives a save and reopen (verified live), so this object was not added by this server, or its tag could not be written when it was."));
                    }
                    return;
                }
                // Selects the object first so that its view id and weld link are read from the
                // drawing database. A failed selection is ignored.
                DrawingWrites.TrySelect(obj, out _);
                int? viewId = DrawingViews.TryGetViewId(obj);
                // Refused even though the type passed the allow-list, and counted as refused on
                // both paths.
                if (obj is WeldMark weldMark && IsModelLinked(weldMark))
                {
                    refused++;
                    AddRow(new DeletedDrawingObjectDto(id, type, viewId, tagged, "refusedNotAnnotation", false, null,
                        "Not deleted: a weld mark linked to a model weld comes back when the drawing is updated. Hide it with obdedor_drawing_display action=hide instead."));
                    return;
                }
                matchedCount++;
                // A dry run marks the row wouldDelete. A real run marks it pending, and the delete
                // loop replaces that.
                int row = AddRow(new DeletedDrawingObjectDto(id, type, viewId, tagged,
                    request.DryRun ? "wouldDelete" : "pending", request.DryRun, null,
                    request.DryRun ? "DRY RUN: would be deleted." : "Pending."));
                matched.Add((row, obj));
            }

            var budget = new ItemTimeBudget(ScanCap, ScanTimeBudget);
            // An empty selection returns at once with zero counts and a hint, without scanning the
            // sheet.
            if (request.OnlySelected)
            {
                var selection = DrawingOperations.ReadSelection(handler);
                if (selection.Count == 0)
                {
                    return new DeleteDrawingObjectsResultDto(handleText, drawing.Mark, request.DryRun, false, false, request.Source,
                        0, 0, 0, 0, false, 0, Array.Empty<DeletedDrawingObjectDto>(),
                        "Nothing is selected in the drawing editor, so nothing was deleted. Select the annotations in Tekla first"
                        + (request.CreatedByMcp ? ", or pass onlySelected=false with createdByMcp=true to scan the whole drawing." : "."),
                        null);
                }
                foreach (var obj in selection)
                {
                    Evaluate(obj, true);
                }
            }
            else
            {
                // SelectInstances is turned off for the walk before it starts, as in every sheet
                // walk in this class.
                var objects = sheet.GetAllObjects();
                objects.SelectInstances = false;
                while (objects.MoveNext())
                {
                    // When the budget refuses, the walk stops, and scanNote later marks the result
                    // as incomplete.
                    if (!budget.TryTakeItem())
                    {
                        break;
                    }
                    if (objects.Current is not null)
                    {
                        Evaluate(objects.Current, false);
                    }
                }
            }
            bool scanExhausted = !request.OnlySelected && budget.Exhausted;
            string scanNote = scanExhausted
                ? " INCOMPLETE: the drawing scan stopped (" + budget.DescribeExceeded("drawing objects") + "), so objects past that point were not considered."
                : string.Empty;

            // The maxObjects check runs before any confirmation. With 12 matches and maxObjects
            // 10, a real run throws with "12 object(s) match, more than maxObjects=10.", while a
            // dry run returns that text instead.
            if (matchedCount > request.MaxObjects)
            {
                string refusedByMax = "{0} object(s) match, more than maxObjects={1}.";
                var sample = string.Format(refusedByMax, matchedCount, request.MaxObjects.ToString(CultureInfo.InvariantCulture));
                if (!request.DryRun)
                {
                    throw new ArgumentException("refused: " + sample + " Nothing was deleted. Narrow the selection or types, or raise maxObjects (at most 1000) " +
                        "after a dry run.");
                }
                return Result(dryRun: true, committed: false, saved: false, deleted: 0, failed: 0, truncated: scanExhausted,
                    message: "DRY RUN: " + sample + " A real run with these arguments would be refused." + scanNote);
            }

            if (request.DryRun)
            {
                return Result(true, false, false, 0, 0, scanExhausted,
                    "DRY RUN: " + matchedCount.ToString(CultureInfo.InvariantCulture) + " object(s) would be deleted, "
                    + refused.ToString(CultureInfo.InvariantCulture) + " refused (not annotations); nothing was deleted." + scanNote);
            }
            // Without confirm, no matches is a validation error. With matches, it is a
            // confirmation request, unless ConfirmedByUser.Covers returns true for this kind and
            // count, in which case the deletion proceeds.
            if (!request.Confirm)
            {
                if (matchedCount == 0)
                {
                    throw new ModelEditValidationException(
                        "refused: deleting drawing objects needs confirm=true (or dryRun=true to see what would be deleted first). Nothing was deleted.");
                }
                if (!ConfirmedByUser.Covers("deleteDrawingObjects", matchedCount))
                {
                    // The question groups the matches by class name, such as "3 Mark", and lists
                    // up to eight ids, adding ", ..." when there are more matches.
                    var sample = matched
                        .GroupBy(m => TypeChain(m.Object.GetType())[0])
                        .Select(g => g.Count().ToString(CultureInfo.InvariantCulture) + " " + g.Key)
                        .ToList();
                    var idSample = matched
                        .Select(m => DrawingViews.TryGetId(m.Object))
                        .Where(i => i.HasValue)
                        .Take(8)
                        .Select(i => i!.Value.ToString(CultureInfo.InvariantCulture))
                        .ToList();
                    throw new ConfirmRequiredException(
                        "refused: deleting drawing objects needs confirm=true (or dryRun=true to see what would be deleted first). Nothing was deleted.",
                        "deleteDrawingObjects", matchedCount,
                        "Delete drawing annotations",
                        "Delete " + matchedCount + " annotation(s) from drawing " + drawing.Mark + " (" + request.Source + "): "
                            + ConfirmedByUser.Sample(sample, 8)
                            + (idSample.Count > 0 ? "; ids " + string.Join(", ", idSample) + (matchedCount > idSample.Count ? ", ..." : string.Empty) : string.Empty)
                            + "? It is one Tekla undo step in the drawing editor" + (request.Save ? ", and the drawing is saved afterwards" : string.Empty)
                            + "; a deleted automatic mark can come back on a drawing update.");
                }
            }

            // Caps the deletes at maxObjects within WriteTimeBudget. A refusal marks the remaining
            // rows notAttempted.
            var markBudget = new ItemTimeBudget(request.MaxObjects, WriteTimeBudget);
            var attempted = new List<(int Row, int? Id)>();
            int failed = 0;
            int notAttempted = 0;
            foreach (var (row, obj) in matched)
            {
                // The row can be null when RowCap cut it off. The object is still deleted, but
                // only the counters record it.
                var current = row >= 0 ? rows[row] : null;
                if (!markBudget.TryTakeItem())
                {
                    notAttempted++;
                    if (current is not null)
                    {
                        rows[row] = current with { Action = "notAttempted", Message = "Not attempted: " + markBudget.DescribeExceeded("maxObjects") + ". Call again." };
                    }
                    continue;
                }
                int? id = current?.Id ?? DrawingViews.TryGetId(obj);
                try
                {
                    // Only deletes that returned true wait for the re-scan. A false return or a
                    // throw counts as failed at once.
                    if (obj.Delete())
                    {
                        attempted.Add((row, id));
                    }
                    else
                    {
                        failed++;
                        if (current is not null)
                        {
                            rows[row] = current with { Action = "failed", Message = DrawingWrites.DescribeFailure(obj, "Delete") };
                        }
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    if (current is not null)
                    {
                        rows[row] = current with { Action = "failed", Message = "Delete threw: " + ex.Message };
                    }
                }
            }

            DrawingCommitResult? commit = null;
            int deleted = 0;
            bool rescanTruncated = false;
            // The commit and re-scan happen only when at least one Delete returned true. Otherwise
            // commit stays null, and the message says nothing needed saving.
            if (attempted.Count > 0)
            {
                commit = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_delete_drawing_objects", request.Save);
                // Walks the sheet again after the commit to collect the ids that still exist.
                // rescanTruncated is set when that walk could not see everything.
                var present = PresentIds(sheet, out rescanTruncated);
                foreach (var (row, id) in attempted)
                {
                    // False when the id is still present, null when the id is unknown or the
                    // re-scan was incomplete, true otherwise. A null result still counts as
                    // deleted.
                    bool? gone = id is int attemptedId
                        ? (present.Contains(attemptedId) ? false : rescanTruncated ? (bool?)null : true)
                        : null;
                    if (gone == false)
                    {
                        failed++;
                    }
                    else
                    {
                        deleted++;
                    }
                    if (row >= 0)
                    {
                        var current = rows[row];
                        rows[row] = current with
                        {
                            Action = gone == false ? "failed" : "deleted",
                            Success = gone != false,
                            GoneAfterRescan = gone,
                            Message = gone == true ? "Deleted; a re-scan after the commit no longer finds it."
                                : gone == false ? "Delete returned true, but a re-scan after the commit still finds it on the drawing."
                                : "Deleted; the re-scan could not confirm it (cut short, or some ids unreadable).",
                        };
                    }
                }
            }

            // The message always ends with the note about automatic marks, whatever the counts.
            var message = deleted.ToString(CultureInfo.InvariantCulture) + " object(s) deleted, "
                + failed.ToString(CultureInfo.InvariantCulture) + " failed, "
                + refused.ToString(CultureInfo.InvariantCulture) + " refused (not annotations)"
                + (notAttempted > 0 ? ", " + notAttempted.ToString(CultureInfo.InvariantCulture) + " not attempted (time budget)" : string.Empty)
                + ". " + (commit is null ? "Nothing needed saving." : commit.Describe())
                + (rescanTruncated ? " The re-scan was cut short or could not read every id, so some deletions are unconfirmed (goneAfterRescan=null)." : string.Empty)
                + " A deleted automatic mark can come back when the drawing is updated, if the view's mark settings recreate it."
                + scanNote;
            // Truncated is set when either the original scan or the confirming re-scan was cut
            // short.
            return Result(false, commit?.Committed ?? false, commit?.Saved ?? false, deleted, failed, scanExhausted || rescanTruncated, message);

            // Shared by every return in this path. It passes the current matchedCount, refused and
            // row list, and leaves the not-found count null because this path has none.
            DeleteDrawingObjectsResultDto Result(bool dryRun, bool committed, bool saved,
                int deleted, int failed, bool truncated, string message) =>
                new(handleText, drawing.Mark, dryRun, committed, saved, request.Source, matchedCount, deleted, refused, failed,
                    truncated, rowsOmitted, rows, message, null);
        }

        /// <summary>
        /// Lists the class names from the runtime type up through its bases, stopping before
        /// object. For class C : B : object the chain is ["C", "B"]. Index 0 is always the object's
        /// own class name.
        /// </summary>
        private static List<string> TypeChain(Type? type)
        {
            var chain = new List<string>();
            for (Type? current = type; current is not null && current != typeof(object); current = current.BaseType)
            {
                chain.Add(current.Name);
            }
            return chain;
        }

        // A weld mark linked to a model weld comes back on a drawing update, so deleting
        // it does not stick. Any doubt reads as linked.
        private static bool IsModelLinked(WeldMark weldMark)
        {
            try
            {
                var identifier = weldMark.ModelIdentifier;
                // A link counts only when the identifier exists, is valid and has a positive id.
                return identifier is not null && identifier.IsValid() && identifier.ID > 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the ids of all objects on the sheet. inconclusive is set when the walk hit its
        /// budget, threw, or met an object whose id could not be read, since such an object might
        /// be one that was meant to be deleted.
        /// </summary>
        private static HashSet<int> PresentIds(ContainerView sheet, out bool inconclusive)
        {
            var ids = new HashSet<int>();
            var budget = new ItemTimeBudget(ScanCap, ScanTimeBudget);
            inconclusive = false;
            try
            {
                var objects = sheet.GetAllObjects();
                objects.SelectInstances = false;
                while (objects.MoveNext())
                {
                    if (!budget.TryTakeItem())
                    {
                        inconclusive = true;
                        break;
                    }
                    if (objects.Current is not null && DrawingViews.TryGetId(objects.Current) is int id)
                    {
                        ids.Add(id);
                    }
                    else if (objects.Current is not null)
                    {
                        // An object with an unreadable id could be any of the deleted ids, so
                        // absence from the set no longer proves deletion.
                        inconclusive = true;
                    }
                }
            }
            catch (Exception)
            {
                inconclusive = true;
            }
            return ids;
        }

        // Deletes the requested ids by walking the sheet's objects once; every
        // listed id gets its own row, success or not.
        private static DeleteDrawingObjectsResultDto DeleteByIds(
            DrawingHandler handler, Drawing drawing, ContainerView sheet, string handleText, DeleteDrawingObjectsRequest request)
        {
            // Callers reach this path only when request.Ids is not null.
            IReadOnlyList<int> ids = request.Ids!;
            var wanted = new HashSet<int>(ids);
            int? sheetId = DrawingViews.TryGetId(sheet);
            var found = new Dictionary<int, DrawingObject>();
            var foundViews = new Dictionary<int, View>();
            var foundAnnotations = new Dictionary<int, DrawingObject>();
            var scanBudget = new ItemTimeBudget(ScanCap, ScanTimeBudget);
            // One walk of the sheet gathers the wanted objects, every model view and every section
            // or detail mark, which later serve as candidates for related views and marks. A throw
            // ends the walk with whatever was gathered.
            try
            {
                var objects = sheet.GetAllObjects();
                objects.SelectInstances = false;
                while (objects.MoveNext())
                {
                    if (!scanBudget.TryTakeItem())
                    {
                        break;
                    }
                    if (objects.Current is null || DrawingViews.TryGetId(objects.Current) is not int i)
                    {
                        continue;
                    }
                    // The first object found under an id wins.
                    if (wanted.Contains(i) && !found.ContainsKey(i))
                    {
                        found[i] = objects.Current;
                    }
                    if (objects.Current is View v)
                    {
                        foundViews[i] = v;
                    }
                    else if (objects.Current is SectionMarkBase || objects.Current is DetailMark)
                    {
                        foundAnnotations[i] = objects.Current;
                    }
                }
            }
            catch (Exception)
            {
            }
            bool scanExhausted = scanBudget.Exhausted;
            // Views are also read from the drawing's view list, so a wanted view missed by a
            // truncated walk can still be found. The list's view replaces any view of the same id
            // gathered during the walk.
            foreach (var view in DrawingViews.GetViews(drawing, out _).OfType<View>())
            {
                if (DrawingViews.TryGetId(view) is int viewId)
                {
                    foundViews[viewId] = view;
                    if (wanted.Contains(viewId) && !found.ContainsKey(viewId))
                    {
                        found[viewId] = view;
                    }
                }
            }

            var rows = new List<DeletedDrawingObjectDto>();
            int rowsOmitted = 0;
            // Same contract as AddRow in DeleteDrawingObjects: the index of the kept row, or -1
            // past RowCap.
            int KeepRow(DeletedDrawingObjectDto row)
            {
                if (rows.Count < RowCap)
                {
                    rows.Add(row);
                    return rows.Count - 1;
                }
                rowsOmitted++;
                return -1;
            }

            var markNames = new Dictionary<int, string?>();
            // Mark names are read once per mark id, with a select first, and cached. The cache
            // also keeps null, so a failed read is not retried.
            string? MarkName(int markId, DrawingObject mark)
            {
                if (!markNames.TryGetValue(markId, out string? name))
                {
                    DrawingWrites.TrySelect(mark, out _);
                    name = TryMarkName(mark);
                    markNames[markId] = name;
                }
                return name;
            }

            var matched = new List<IdTarget>();
            int refused = 0;
            int notFound = 0;

            foreach (int id in ids)
            {
                // The sheet's own id is refused before any lookup, with the message for the sheet.
                if (sheetId == id)
                {
                    refused++;
                    KeepRow(new DeletedDrawingObjectDto(id, nameof(ContainerView), null, null,
                        "refusedNotAnnotation", false, null,
                        DrawingAnnotationValidation.NeverByIdMessage(nameof(ContainerView), true)));
                    continue;
                }
                // An id missing from the walk is reported as not found. When the walk was
                // truncated, the message says the id may lie past the point where it stopped.
                if (!found.TryGetValue(id, out DrawingObject? obj))
                {
                    notFound++;
                    KeepRow(new DeletedDrawingObjectDto(id, "?", null, null, "notFound", false, null,
                        DrawingAnnotationValidation.NotFoundByIdMessage(scanExhausted)));
                    continue;
                }
                var chain = TypeChain(obj.GetType());
                string type = chain[0];
                // Classifies the object as never, notAllowListed, view, viewMark, segment or a
                // plain annotation. The branches below handle each.
                string kind = DrawingAnnotationValidation.ClassifyById(chain, obj is ViewBase viewBase && DrawingViews.IsSheet(viewBase));
                int? parentId = DrawingViews.TryGetViewId(obj);
                if (kind == "never")
                {
                    refused++;
                    KeepRow(new DeletedDrawingObjectDto(id, type, parentId, null,
                        "refusedNotAnnotation", false, null,
                        DrawingAnnotationValidation.NeverByIdMessage(type, false)));
                    continue;
                }
                if (kind == "notAllowListed")
                {
                    refused++;
                    KeepRow(new DeletedDrawingObjectDto(id, type, parentId, null,
                        "notAllowListed", false, null,
                        DrawingAnnotationValidation.NotAllowListedByIdMessage(type)));
                    continue;
                }
                DrawingWrites.TrySelect(obj, out _);
                bool tagged = DrawingProvenance.IsTagged(obj);
                // As in Evaluate, a weld mark tied to a model weld is refused.
                if (obj is WeldMark weldMark && IsModelLinked(weldMark))
                {
                    refused++;
                    KeepRow(new DeletedDrawingObjectDto(id, type, parentId, tagged, "refusedNotAnnotation", false, null,
                        "Not deleted: a weld mark linked to a model weld comes back when the drawing is updated. Hide it with obdedor_drawing_display action=hide instead."));
                    continue;
                }
                string action = request.DryRun ? "wouldDelete" : "pending";
                if (kind == "view")
                {
                    var view = (View)obj;
                    string? name = DrawingViews.TryGetName(view);
                    // The view's contents are counted as a preview, so the confirmation and the
                    // row can say what would go with the view.
                    var (byType, contentTruncated) = CountContents(view);
                    string contents = DrawingAnnotationValidation.ContentsSummary(byType, contentTruncated);
                    // Related marks are section or detail marks outside the view itself whose mark
                    // name matches the view's name. The lowest id becomes the row's RelatedId.
                    var related = foundAnnotations
                        .Where(m => DrawingViews.TryGetViewId(m.Value) != id && DrawingAnnotationValidation.NamesMatch(MarkName(m.Key, m.Value), name))
                        .Select(m => m.Key)
                        .OrderBy(m => m)
                        .ToList();
                    int row = KeepRow(new DeletedDrawingObjectDto(id, type, parentId, tagged, action, request.DryRun, null,
                        DrawingAnnotationValidation.ViewMessage(request.DryRun, DrawingViews.Describe(view), contents, related, name, wanted),
                        name, contents, related.Count > 0 ? related[0] : null));
                    var target = new IdTarget(id, obj, kind, type, row);
                    target.Related.AddRange(related);
                    matched.Add(target);
                }
                else if (kind == "viewMark")
                {
                    string? name = MarkName(id, obj);
                    // For a view mark, related views are views other than the mark's own parent
                    // whose names match the mark's name.
                    var related = foundViews
                        .Where(v => v.Key != parentId && DrawingAnnotationValidation.NamesMatch(name, DrawingViews.TryGetName(v.Value)))
                        .Select(v => v.Key)
                        .OrderBy(v => v)
                        .ToList();
                    int row = KeepRow(new DeletedDrawingObjectDto(id, type, parentId, tagged, action, request.DryRun, null,
                        DrawingAnnotationValidation.ViewMarkMessage(request.DryRun, type, name, related, wanted),
                        name, null, related.Count > 0 ? related[0] : null));
                    var target = new IdTarget(id, obj, kind, type, row);
                    target.Related.AddRange(related);
                    matched.Add(target);
                }
                else if (kind == "segment")
                {
                    // A dimension segment reports the set it belongs to, so the row can name that
                    // set.
                    int? setId = TryDimensionSetId(obj);
                    int row = KeepRow(new DeletedDrawingObjectDto(id, type, parentId, tagged, action, request.DryRun, null,
                        DrawingAnnotationValidation.SegmentMessage(request.DryRun, setId),
                        null, null, setId));
                    matched.Add(new IdTarget(id, obj, kind, type, row));
                }
                else
                {
                    int row = KeepRow(new DeletedDrawingObjectDto(id, type, parentId, tagged, action, request.DryRun, null,
                        request.DryRun ? "DRY RUN: would be deleted." : "Pending."));
                    matched.Add(new IdTarget(id, obj, kind, type, row));
                }
            }

            int matchedCount = matched.Count;
            string counts = refused.ToString(CultureInfo.InvariantCulture) + " refused, "
                + notFound.ToString(CultureInfo.InvariantCulture) + " not found";
            string scanNote = scanExhausted
                ? " The drawing walk was cut short, so an id past that point reads as not found."
                : string.Empty;
            // The same maxObjects rule as the selection path: a real run throws, and a dry run
            // returns the refusal text.
            if (matchedCount > request.MaxObjects)
            {
                string refusedByMax = "{0} object(s) match, more than maxObjects={1}.";
                var sample = string.Format(refusedByMax, matchedCount, request.MaxObjects.ToString(CultureInfo.InvariantCulture));
                if (!request.DryRun)
                {
                    throw new ArgumentException("refused: " + sample + " Nothing was deleted. Give fewer ids, or raise maxObjects (at most 1000).");
                }
                return Result(true, false, false, 0, 0, scanExhausted,
                    "DRY RUN: " + sample + " A real run with these arguments would be refused." + scanNote);
            }
            if (request.DryRun)
            {
                return Result(true, false, false, 0, 0, scanExhausted,
                    "DRY RUN: " + matchedCount.ToString(CultureInfo.InvariantCulture) + " object(s) would be deleted, " + counts
                    + "; nothing was deleted." + scanNote);
            }
            // With nothing deletable, the call returns without asking for confirmation, and the
            // counts explain why.
            if (matchedCount == 0)
            {
                return Result(false, false, false, 0, 0, scanExhausted,
                    "Nothing was deleted: none of the given ids can be deleted (" + counts + ")." + scanNote);
            }
            // If any view or view mark is among the matches, a different confirmation kind and
            // wording apply, warning that views take their contents with them.
            bool viewMayGo = matched.Any(t => t.Kind is "view" or "viewMark");
            var confirmKind = DrawingAnnotationValidation.ConfirmKindFor(viewMayGo);
            if (!request.Confirm && !ConfirmedByUser.Covers(confirmKind, matchedCount))
            {
                // The confirmation lists targets in descending DeleteOrder, the reverse of the
                // order in which they are deleted.
                var pending = matched
                    .OrderByDescending(t => DrawingAnnotationValidation.DeleteOrder(t.Kind))
                    .Select(t => DescribeTarget(t, rows))
                    .ToList();
                throw new ConfirmRequiredException(
                    viewMayGo
                    ? "refused: deleting a drawing view (with everything in it) or a section or detail mark needs confirm=true; run dryRun=true first to see what goes with it. Nothing was deleted."
                    : "refused: deleting drawing objects needs confirm=true (or dryRun=true to see what would be deleted first). Nothing was deleted.",
                    confirmKind, matchedCount,
                    viewMayGo ? "Delete drawing views" : "Delete drawing annotations",
                    DrawingAnnotationValidation.ViewsConfirmQuestion(drawing.Mark, matchedCount, pending, request.Save));
            }

            var markBudget = new ItemTimeBudget(request.MaxObjects, WriteTimeBudget);
            var attempted = new List<(IdTarget Target, bool Success, string? Error)>();
            int notAttempted = 0;
            // Deletes in ascending DeleteOrder. Both successes and failures are recorded, so every
            // attempted target gets a result below.
            foreach (var target in matched.OrderBy(t => DrawingAnnotationValidation.DeleteOrder(t.Kind)))
            {
                if (!markBudget.TryTakeItem())
                {
                    notAttempted++;
                    if (target.Row >= 0)
                    {
                        rows[target.Row] = rows[target.Row] with { Action = "notAttempted", Message = "Not attempted: " + markBudget.DescribeExceeded("maxObjects") + ". Call again." };
                    }
                    continue;
                }
                try
                {
                    bool success = target.Obj.Delete();
                    attempted.Add((target, success, success ? null : DrawingWrites.DescribeFailure(target.Obj, "Delete")));
                }
                catch (Exception ex)
                {
                    attempted.Add((target, false, "Delete threw: " + ex.Message));
                }
            }

            DrawingCommitResult? commit = null;
            bool rescanTruncated = false;
            var present = new HashSet<int>();
            // Commits and re-scans only when at least one Delete returned true. Otherwise commit
            // is null and every attempt is judged by its own result.
            if (attempted.Any(a => a.Success))
            {
                commit = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_delete_drawing_objects", request.Save);
                present = PresentIds(sheet, out rescanTruncated);
            }

            int removed = 0;
            int failed = 0;
            foreach (var (target, success, error) in attempted)
            {
                // Null without a commit, false when the id is still present, null when the re-scan
                // was incomplete, true otherwise.
                bool? gone = commit is null ? null : present.Contains(target.Id) ? false : rescanTruncated ? (bool?)null : true;
                // An object that is gone counts as removed even when its own Delete returned
                // false, since it can disappear with a view or set deleted in the same call. A
                // successful Delete that cannot be confirmed also counts.
                if (gone == true || (success && gone is null))
                {
                    removed++;
                }
                else
                {
                    failed++;
                }
                if (target.Row >= 0)
                {
                    var current = rows[target.Row];
                    // Appends the state of each related mark or view after the commit, and gives
                    // the first one's state for the row's RelatedGone.
                    string relatedWord = RelatedAfter(target, commit is not null, present, rescanTruncated, out bool? related);
                    // Kept when gone, or when unconfirmed but Delete returned true. This matches
                    // the counting rule above, so the rows and counters agree.
                    bool kept = gone == true || (gone is null && success);
                    rows[target.Row] = current with
                    {
                        Action = kept ? "deleted" : "failed",
                        Success = kept,
                        GoneAfterRescan = gone,
                        RelatedGone = related,
                        Message = gone == true
                            ? (success ? "Deleted; a re-scan after the commit no longer finds it."
                                       : "Delete returned false, but a re-scan after the commit no longer finds it (it went with a view or set deleted in this call).") + relatedWord
                            : gone == false
                                ? (success ? "Delete returned true, but a re-scan after the commit still finds it on the drawing."
                                           : error ?? "Delete returned false.") + relatedWord
                                : success ? "Deleted; the re-scan could not confirm it (cut short, or some ids unreadable)." + relatedWord
                                          : error ?? "Delete returned false.",
                    };
                }
            }

            string message = removed.ToString(CultureInfo.InvariantCulture) + " object(s) deleted, "
                + failed.ToString(CultureInfo.InvariantCulture) + " failed, "
                + counts + (notAttempted > 0 ? ", " + notAttempted.ToString(CultureInfo.InvariantCulture) + " not attempted (time budget)" : string.Empty)
                + ". " + (commit is null ? "Nothing needed saving." : commit.Describe())
                + (rescanTruncated ? " The re-scan was cut short or could not read every id, so some deletions are unconfirmed (goneAfterRescan=null)." : string.Empty)
                + scanNote;
            return Result(false, commit?.Committed ?? false, commit?.Saved ?? false, removed, failed, scanExhausted || rescanTruncated, message);

            // Like the other path's Result, but it reports the not-found count as well.
            DeleteDrawingObjectsResultDto Result(bool dryRun, bool committed, bool saved, int deleted, int failed, bool truncated, string message) =>
                new(handleText, drawing.Mark, dryRun, committed, saved, request.Source, matchedCount, deleted, refused, failed,
                    truncated, rowsOmitted, rows, message, notFound);
        }

        // For a deleted view or view mark, says whether each related mark or view is
        // still found after the commit; firstGone is the state of the first one.
        private static string RelatedAfter(IdTarget target, bool rescanned, HashSet<int> present, bool rescanTruncated, out bool? firstGone)
        {
            firstGone = null;
            // Only views and view marks carry related ids. Every other kind returns an empty
            // string and a null firstGone.
            if (target.Kind is not ("view" or "viewMark") || target.Related.Count == 0)
            {
                return string.Empty;
            }
            string message = string.Empty;
            for (int i = 0; i < target.Related.Count; i++)
            {
                int relatedId = target.Related[i];
                // Uses the same three-way rule as the targets: null without a re-scan, false when
                // still present, null when the re-scan was incomplete, true otherwise.
                bool? gone = !rescanned ? null : present.Contains(relatedId) ? false : rescanTruncated ? (bool?)null : true;
                if (i == 0)
                {
                    // The first related id is the one stored in the row's RelatedId, so
                    // RelatedGone describes that same object.
                    firstGone = gone;
                }
                message += DrawingAnnotationValidation.RelatedAfterMessage(target.Kind, relatedId, gone);
            }
            return message;
        }

        private static string DescribeTarget(IdTarget target, List<DeletedDrawingObjectDto> rows)
        {
            // The row can be missing when RowCap cut it off. The description then falls back to
            // the type and id alone.
            var row = target.Row >= 0 ? rows[target.Row] : null;
            string idText = target.Id.ToString(CultureInfo.InvariantCulture);
            // For example, "view id 42 'A' with …" when the row has a name and contents, or "Mark
            // id 17" for a plain annotation.
            return target.Kind switch
            {
                "view" => "view id " + idText
                    + (row?.Name is string name ? " '" + name + "'" : string.Empty)
                    + (row?.Contents is string contents ? " with " + contents : string.Empty),
                "viewMark" => target.Type + " id " + idText
                    + (row?.Name is string markName ? " '" + markName + "'" : string.Empty),
                "segment" => "one dimension segment id " + idText
                    + (row?.RelatedId is int setId ? " of set " + setId.ToString(CultureInfo.InvariantCulture) : string.Empty),
                _ => target.Type + " id " + idText,
            };
        }

        // Content counted per type over the first ViewContentsCap objects of the view,
        // under a smaller time budget than a full scan: a preview, not an inventory.
        private static (Dictionary<string, int> ByType, bool Truncated) CountContents(View view)
        {
            // Counts are keyed by the runtime class name, compared ordinally.
            var byType = new Dictionary<string, int>(StringComparer.Ordinal);
            var budget = new ItemTimeBudget(ViewContentsCap, ViewContentsTimeBudget);
            bool truncated = false;
            try
            {
                var objects = view.GetAllObjects();
                objects.SelectInstances = false;
                while (objects.MoveNext())
                {
                    // Reaching the cap or the time limit marks the preview as truncated, so the
                    // summary can say it is partial.
                    if (!budget.TryTakeItem())
                    {
                        truncated = true;
                        break;
                    }
                    if (objects.Current is DrawingObject obj)
                    {
                        string type = obj.GetType().Name;
                        // For example, three Mark objects and one Text give {"Mark": 3, "Text":
                        // 1}.
                        byType[type] = byType.TryGetValue(type, out int n) ? n + 1 : 1;
                    }
                }
            }
            catch (Exception)
            {
                // A throw also marks the preview as truncated, keeping the counts gathered so far.
                truncated = true;
            }
            return (byType, truncated);
        }

        private static string? TryMarkName(DrawingObject mark)
        {
            try
            {
                // Only section and detail marks have a mark name. Other objects, and a throw while
                // reading, give null.
                return mark switch
                {
                    SectionMarkBase sectionMark => sectionMark.Attributes?.MarkName,
                    DetailMark detailMark => detailMark.Attributes?.MarkName,
                    _ => null,
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The id of the dimension set a segment belongs to; null when it cannot be read.
        private static int? TryDimensionSetId(DrawingObject segment)
        {
            try
            {
                // Returns null for objects that are not dimensions, for a dimension without a set,
                // and for any throw.
                return segment is DimensionBase d && d.GetDimensionSet() is DimensionSetBase set
                    ? DrawingViews.TryGetId(set)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One part instance to mark, with its drawing id, model id, view id and related-mark count
        /// as read by PlanPartMarks. Any of these is null when it could not be read.
        /// </summary>
        internal sealed record MarkTarget(Part Part, int? PartDrawingId, int? ModelId, int? ViewId, int? ExistingMarks);

        /// <summary>
        /// Passes the outcome of PlanPartMarks to AddPartMarks. When EarlyResult is set, the other
        /// members keep their defaults and Drawing is left unset.
        /// </summary>
        internal sealed class PartMarkPlan
        {
            public AddPartMarksResultDto? EarlyResult { get; init; }
            public Drawing Drawing { get; init; }
            public string HandleText { get; init; } = string.Empty;
            public string DrawingKind { get; init; } = string.Empty;
            public int? AssemblyModelId { get; init; }
            public List<MarkTarget> Targets { get; init; } = new List<MarkTarget>();
            public List<PartMarkRowDto> SkippedRows { get; init; } = new List<PartMarkRowDto>();
            public List<UnresolvedPartDto> Unresolved { get; init; } = new List<UnresolvedPartDto>();
            public int Found { get; init; }
            public int OtherView { get; init; }
            public int SkippedHidden { get; init; }
            public int SkippedMarked { get; init; }
            public int NotExamined { get; init; }
            public string? NotExaminedReason { get; init; }
            public string? ScanTruncatedNote { get; init; }

            /// <summary>
            /// Computed on each access: the distinct model ids of the targets, ready to pass to
            /// ReadPartCentres. Targets without a model id are left out.
            /// </summary>
            public IReadOnlyList<int> ModelIds =>
                Targets.Where(t => t.ModelId.HasValue).Select(t => t.ModelId!.Value).Distinct().ToList();
        }

        /// <summary>
        /// A part's centre in global coordinates with a description of how it was measured. When
        /// Error is set, the coordinates are zero and Source is empty.
        /// </summary>
        internal sealed record PartCentre(int ModelId, double X, double Y, double Z, string Source, string? Error);

        /// <summary>
        /// Output of ReadPartCentres: the centres, the main part's model id if known, and a note
        /// explaining when it is not.
        /// </summary>
        internal sealed record PartMarkModelData(IReadOnlyList<PartCentre> Centres, int? MainPartId, string? MainPartNote);

        /// <summary>
        /// One id-addressed deletion target: the object, its classification, its class name and the
        /// index of its row, or -1 when the row was cut off.
        /// </summary>
        private sealed class IdTarget(int id, DrawingObject obj, string kind, string type, int row)
        {
            public int Id { get; } = id;
            public DrawingObject Obj { get; } = obj;
            public string Kind { get; } = kind;
            public string Type { get; } = type;
            public int Row { get; } = row;
            /// <summary>
            /// Filled only for views and view marks with the ids of matching marks or views.
            /// RelatedAfter reads it after the commit.
            /// </summary>
            public List<int> Related { get; } = new();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;
using Tekla.Structures;
using Tekla.Structures.Drawing;
using Tekla.Structures.DrawingInternal;
using Tekla.Structures.Geometry3d;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Holds no mutable fields of its own: only constants, static readonly time budgets and two
    /// nested helper types. Per-call state is passed in (handler, model path, handles) or built
    /// inside each method, such as the DrawingIndex context from BeginCall.
    /// </summary>
    internal static class DrawingOperations
    {
        /// <summary>
        /// Returned as the open result's message by OpenedMessage whenever showDrawing is false;
        /// being public, the same wording is readable outside this class.
        /// </summary>
        public const string HiddenOpenNote = "The drawing is open HIDDEN: Tekla shows no drawing, but it is the open one. Close it with obdedor_active_drawing action=close when done; until then obdedor_update_or_issue_drawings, obdedor_create_drawing, obdedor_create_ga_drawing and obdedor_export_drawings_pdf are refused.";
        /// <summary>
        /// Item cap for one GetDrawingObjects walk, paired with DrawingContentScanTimeBudget; the
        /// sheet itself takes one item before the enumerated objects.
        /// </summary>
        private const int DrawingContentScanCap = 20000;
        /// <summary>
        /// Space label for a box whose object has no containing view, so the box cannot be placed
        /// on the sheet or in a view.
        /// </summary>
        private const string UnknownSpace = "unknown";
        /// <summary>
        /// Cap on distinct bolts examined by one bolt-representation pass and by its read-back;
        /// repeated views of the same bolt do not count against it.
        /// </summary>
        private const int BoltRepresentationCap = 5000;
        /// <summary>
        /// Cap on raw bolt instances enumerated, counted before deduplication, so a drawing showing
        /// the same bolts in many views still ends in bounded time.
        /// </summary>
        private const int BoltVisitCap = 50000;
        /// <summary>
        /// The figures in this note must match the thresholds in DimensionReadBudget.Spent, which
        /// is what actually stops the segment reads.
        /// </summary>
        private const string DimensionBudgetNote = "Segments not read: this call spent its dimension budget (2,000 segments or 10 s); page with offset, or filter objectType.";
        /// <summary>
        /// Message of the ConfirmRequiredException thrown by CloseActiveDrawing when a close
        /// without saving is neither confirmed nor covered by a user confirmation.
        /// </summary>
        public const string CloseDiscardRefusal = "refused: save=false closes the drawing WITHOUT saving and discards its unsaved changes; pass confirm=true to do that, or save=true (the default) to keep them. Nothing was closed.";
        /// <summary>
        /// Reported for every Text a hide request reaches; SetDrawingObjectVisibility answers with
        /// it before any Hide call, so a Text is never reported as hidden.
        /// </summary>
        private const string TextNotHideable = "Not hidden: a Text implements IHideable, but live (2026-10-08) HideFromDrawing and HideFromDrawingView + Modify both left IsHidden false (sheet text, view text, after close and reopen too), so Tekla does not hide a Text this way. Delete it with obdedor_delete_drawing_objects (it is an annotation; createdByMcp=true for one this server added), or change its text with obdedor_drawing_text action=set.";
        /// <summary>
        /// Object cap for WalkForVisibilityTargets; it appears, with VisibilityScanTimeBudget, in
        /// the note when the walk stops early.
        /// </summary>
        private const int VisibilityScanCap = 20000;
        /// <summary>
        /// Message of the ConfirmRequiredException thrown by CreateDrawing before it deletes an
        /// existing drawing for a replace.
        /// </summary>
        public const string ReplaceRefusal = "refused: replace=true deletes the existing drawing before creating the new one; pass confirm=true to do that. Nothing was deleted or created.";

        /// <summary>
        /// Lists drawings of the model that pass every given filter, one page at a time. Every
        /// drawing from DrawingIndex.RefreshAll is tested even after the page is full, so matched
        /// ends as the total number of matches and the paging values describe the whole result.
        /// </summary>
        public static FindDrawingsResultDto FindDrawings(
            DrawingHandler handler,
            string modelPath,
            string nameContains,
            string markContains,
            string titleContains,
            string drawingType,
            string upToDateStatus,
            bool? isIssued,
            bool? isFrozen,
            bool? isLocked,
            bool? isReadyForIssue,
            int maxResults,
            int offset = 0)
        {
            // BeginCall gives the per-call context that RefreshAll and later lookups share; its
            // TruncatedReason, when not null, is folded into the result's reason and marks the
            // result truncated even if the page itself was complete.
            var context = DrawingIndex.BeginCall(handler, modelPath);
            var drawings = DrawingIndex.RefreshAll(context);
            var rows = new List<DrawingRowDto>();
            var matched = 0;
            foreach (var pair in drawings)
            {
                if (!Matches(
                    pair.Drawing,
                    nameContains,
                    markContains,
                    titleContains,
                    drawingType,
                    upToDateStatus,
                    isIssued,
                    isFrozen,
                    isLocked,
                    isReadyForIssue))
                {
                    continue;
                }
                matched++;
                // offset and maxResults count matches only. With offset 10 and maxResults 5,
                // matches 1 to 10 are skipped, 11 to 15 become rows, and later matches are only
                // counted; a drawing that fails the filter never uses up the offset.
                if (matched <= offset || rows.Count >= maxResults)
                {
                    continue;
                }
                rows.Add(ToRow(pair.Handle, pair.Drawing));
            }

            // Paging.Slice derives the page's start and next offset from the match total, and its
            // reason is combined with the index's own truncation reason so the caller sees both.
            var page = Paging.Slice(matched, offset, maxResults);
            var reason = Paging.CombineReason(page, context.TruncatedReason);
            return new FindDrawingsResultDto(
                rows,
                matched,
                page.Truncated || context.TruncatedReason != null,
                reason,
                page.Start,
                page.NextOffset);
        }

        /// <summary>
        /// All filters combine with AND. A null or empty string and a null flag switch that filter
        /// off, so a call with no filters matches every drawing. Text filters are case-insensitive
        /// substrings; drawingType and upToDateStatus must equal the whole value, ignoring case.
        /// </summary>
        private static bool Matches(
            Tekla.Structures.Drawing.Drawing drawing,
            string nameContains,
            string markContains,
            string titleContains,
            string drawingType,
            string upToDateStatus,
            bool? isIssued,
            bool? isFrozen,
            bool? isLocked,
            bool? isReadyForIssue)
        {
            if (!string.IsNullOrEmpty(nameContains) && !ContainsIgnoreCase(drawing.Name, nameContains))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(markContains) && !ContainsIgnoreCase(drawing.Mark, markContains))
            {
                return false;
            }
            // The title filter passes when any one of the three title fields contains the text.
            if (!string.IsNullOrEmpty(titleContains) &&
                !ContainsIgnoreCase(drawing.Title1, titleContains) &&
                !ContainsIgnoreCase(drawing.Title2, titleContains) &&
                !ContainsIgnoreCase(drawing.Title3, titleContains))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(drawingType) &&
                !string.Equals(drawing.DrawingTypeStr, drawingType, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The status enum is compared by its name, as ToString gives it, so the caller passes
            // the member name in any letter case.
            if (!string.IsNullOrEmpty(upToDateStatus) &&
                !string.Equals(drawing.UpToDateStatus.ToString(), upToDateStatus, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (isIssued.HasValue && drawing.IsIssued != isIssued.Value)
            {
                return false;
            }
            if (isFrozen.HasValue && drawing.IsFrozen != isFrozen.Value)
            {
                return false;
            }
            if (isLocked.HasValue && drawing.IsLocked != isLocked.Value)
            {
                return false;
            }
            if (isReadyForIssue.HasValue && drawing.IsReadyForIssue != isReadyForIssue.Value)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null source never matches. Callers only use this with a non-empty value, since IndexOf
        /// with an empty value reports a match at 0 for any non-null source.
        /// </summary>
        private static bool ContainsIgnoreCase(string source, string value)
        {
            return source != null && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static DrawingRowDto ToRow(string handle, Tekla.Structures.Drawing.Drawing drawing)
        {
            // An empty GUID is reported as null rather than as a GUID string.
            var guid = DrawingIndex.GetGuid(drawing);
            return new DrawingRowDto(
                handle,
                guid == Guid.Empty ? null : guid.ToString(),
                drawing.Mark,
                drawing.Name,
                drawing.DrawingTypeStr,
                drawing.UpToDateStatus.ToString(),
                drawing.IsIssued,
                drawing.IsFrozen,
                drawing.IsLocked,
                drawing.IsReadyForIssue,
                drawing.Title1,
                drawing.Title2,
                drawing.Title3);
        }

        /// <summary>
        /// Opens the drawing named by handle in the editor, visibly or hidden. Every failure,
        /// including a refusal to switch away from unsaved work, is caught and returned as an
        /// unsuccessful result carrying the exception message, so this method does not throw.
        /// </summary>
        public static DrawingActionResultDto OpenDrawing(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle handle,
            bool showDrawing)
        {
            try
            {
                var context = DrawingIndex.BeginCall(handler, modelPath);
                var drawing = DrawingIndex.Resolve(context, handle);
                // The check must run before Activate: it compares the drawing open now with the
                // target, and once the switch happens the unsaved edits it guards would already be
                // gone.
                DrawingWrites.ThrowIfSwitchLosesWork(handler.GetActiveDrawing(), drawing, "opening");
                var success = DrawingWrites.Activate(handler, drawing, showDrawing);
                return new DrawingActionResultDto(
                    handle.Handle,
                    success,
                    drawing.Mark,
                    success
                        ? OpenedMessage(showDrawing)
                        : "SetActiveDrawing returned false.",
                    false);
            }
            catch (Exception exc)
            {
                return new DrawingActionResultDto(handle.Handle, false, null, exc.Message, false);
            }
        }

        /// <summary>A hidden open shows no drawing in Tekla, yet the drawing holds the editor, so the
        /// result says so; a visible open needs no note.</summary>
        internal static string OpenedMessage(bool showDrawing)
        {
            return showDrawing ? null : HiddenOpenNote;
        }

        /// <summary>
        /// The drawing objects currently selected in the drawing editor (Tekla's own DrawingObjectSelector,
        /// which the object-visibility tool reads). Read-only and needs no drawing id: it describes the active
        /// drawing's selection. Geometry is per object exactly as obdedor_get_drawing_objects gives it.
        /// </summary>
        public static SelectedDrawingObjectsResultDto GetSelectedDrawingObjects(
            DrawingHandler handler,
            string modelPath,
            int maxResults,
            bool includeGeometry = false,
            ParsedDrawingHandle? openHandle = null)
        {
            // The active drawing is read without switching, so this read never moves the editor;
            // with nothing open it returns an empty answer instead of throwing.
            var drawing = handler.GetActiveDrawing();
            if (drawing == null)
            {
                return new SelectedDrawingObjectsResultDto(
                    null,
                    null,
                    0,
                    false,
                    Array.Empty<DrawingObjectDto>(),
                    "No drawing is open in the drawing editor, so there is no selection to read." +
                    " Open one with obdedor_active_drawing action=open.");
            }
            // The handle is built the same way as handles other calls hand out, from the model key
            // and the drawing id, so it can be passed straight back to them.
            var active = DrawingHandles.Format(
                DrawingHandles.ComputeModelKey(modelPath),
                DrawingIndex.GetId(drawing));
            // When the caller names a drawing it must be the open one: both the drawing id and the
            // model key must match, the key ignoring case. A mismatch throws before the selection
            // is read.
            if (openHandle is ParsedDrawingHandle expected &&
                (expected.DrawingId != DrawingIndex.GetId(drawing) ||
                 !string.Equals(
                     expected.ModelKey,
                     DrawingHandles.ComputeModelKey(modelPath),
                     StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    "drawingHandle '" + expected.Handle + "' is not the open drawing (" + active +
                    "); selected=true reads the selection of the open drawing only. Nothing was read.");
            }
            // The sheet lets a geometry read place a view-local box on the sheet
            var sheet = includeGeometry ? drawing.GetSheet() : null;

            // The loop keeps counting after maxResults objects are listed, so selected is the true
            // selection size even when the list is cut.
            var enumerator = handler.GetDrawingObjectSelector().GetSelected();
            var objects = new List<DrawingObjectDto>();
            var selected = 0;
            // One budget is shared by every object in the selection, so the dimension segment
            // limit applies to the call as a whole, not to each object.
            var dimensionBudget = includeGeometry ? new DimensionReadBudget() : null;
            while (enumerator.MoveNext())
            {
                selected++;
                if (objects.Count >= maxResults)
                {
                    continue;
                }
                objects.Add(DescribeDrawingObject(enumerator.Current, sheet, includeGeometry, dimensionBudget));
            }

            // truncated compares the count with the list length. With 12 objects selected and
            // maxResults 10 the message reads "12 object(s) selected. Showing the first 10."
            var truncated = selected > objects.Count;
            var message = selected == 0
                ? "Nothing is selected in the drawing editor."
                : string.Format(
                    "{0} object(s) selected.{1}",
                    selected,
                    truncated ? string.Format(" Showing the first {0}.", objects.Count) : string.Empty);
            return new SelectedDrawingObjectsResultDto(
                active,
                drawing.Mark,
                selected,
                truncated,
                objects,
                message);
        }

        /// <summary>
        /// Lists the objects on one drawing with a per-type tally, optionally filtered by type name
        /// and paged by offset. The walk visits the sheet and then every object GetAllObjects
        /// yields, under an item and time budget; objectType only narrows the listed objects, never
        /// the tally.
        /// </summary>
        public static DrawingObjectsResultDto GetDrawingObjects(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            string objectType,
            int maxResults,
            bool includeGeometry = false,
            int offset = 0)
        {
            string handleText;
            // A drawingHandle reads that drawing; without one the drawing open in the editor is
            // read, and with none open the call throws.
            var drawing = ResolveDrawingForRead(handler, modelPath, handle, out handleText);

            // Tally every object of each type, even when only one type is listed: the counts show
            // what the drawing actually holds
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var objects = new List<DrawingObjectDto>();
            var matched = 0;
            // One item is spent on the sheet itself and one per enumerated object; when
            // TryTakeItem refuses, the walk stops and the result is marked incomplete.
            var budget = new ItemTimeBudget(DrawingContentScanCap, DrawingContentScanTimeBudget);
            var sheet = drawing.GetSheet();
            // A dimension budget is created only when geometry is wanted, so without geometry no
            // dimension segment is ever read.
            var dimensions = includeGeometry ? new DimensionReadBudget() : null;

            void Visit(DrawingObject obj, bool selected)
            {
                // Type names are the runtime class name, for example Text or StraightDimension,
                // and the tally key ignores case like the filter below.
                var type = obj.GetType().Name;
                int seen;
                counts[type] = counts.TryGetValue(type, out seen) ? seen + 1 : 1;

                // A non-matching object has already been tallied, so the type counts describe the
                // whole drawing even when only one type is listed.
                if (objectType != null && !string.Equals(type, objectType, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // offset slices the MATCHING objects (what the caller asked for), so the total stays the
                // match count and a next page is just another call with offset = start + returned
                matched++;
                if (matched <= offset || objects.Count >= maxResults)
                {
                    return;
                }
                // TrySelect runs on each listed object except the sheet, and its error text is
                // discarded, so a failed select never drops the object from the list.
                if (!selected)
                {
                    string ignored;
                    DrawingWrites.TrySelect(obj, out ignored);
                }
                objects.Add(DescribeDrawingObject(obj, sheet, includeGeometry, dimensions));
            }

            // The sheet is visited first and counted as an object of its own type, so it appears
            // in the tally and, when no filter excludes it and offset is 0, as the first row.
            if (budget.TryTakeItem())
            {
                Visit(sheet, true);
                var enumerator = sheet.GetAllObjects();
                // Instance selection is turned off for this walk; WalkForVisibilityTargets turns
                // it on only for its hidden-object walk.
                enumerator.SelectInstances = false;
                while (enumerator.MoveNext())
                {
                    if (!budget.TryTakeItem())
                    {
                        break;
                    }
                    Visit(enumerator.Current, false);
                }
            }

            // When the walk stopped early the page is marked truncated and the message below warns
            // that counts may be short, even if Paging alone found nothing cut.
            var truncated = budget.EverItemBudgetSpent || budget.TimedOut;
            var page = Paging.Slice(matched, offset, maxResults);
            var pageTruncated = truncated || page.Truncated;
            // Types are listed most frequent first, ties in name order ignoring case; with 40
            // Text, 40 Mark and 3 Line objects the order is Mark, Text, Line.
            var byType = counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new DrawingObjectTypeCountDto(kv.Key, kv.Value))
                .ToList();
            // The total is the sum of the tally, so it covers every object walked, including the
            // sheet, whatever objectType was.
            var totalCount = counts.Values.Sum();
            // With a filter, the message sets the match count against the drawing total, for
            // example "5 object(s) of type 'Text' (of 120 total on the drawing)."; without one it
            // gives the total and the number of types.
            var message = objectType != null
                ? string.Format("{0} object(s) of type '{1}' (of {2} total on the drawing).",
                    matched,
                    objectType,
                    totalCount)
                : string.Format("{0} object(s) across {1} type(s).", totalCount, counts.Count);
            // Paging's own message takes precedence; only when it has none and the page is cut is
            // the generic "Showing n from offset" text, with Paging's reason, appended.
            if (page.Message != null)
            {
                message += " " + page.Message;
            }
            else if (page.Truncated)
            {
                message += string.Format(
                    " Showing {0} from offset {1}; {2}.",
                    objects.Count,
                    page.Start,
                    page.Reason);
            }
            if (truncated)
            {
                message += " INCOMPLETE: " + budget.DescribeExceeded("drawing objects") +
                    ", so counts and the list may be missing objects.";
            }
            return new DrawingObjectsResultDto(
                handleText,
                drawing.Mark,
                objectType,
                matched,
                pageTruncated,
                byType,
                objects,
                message,
                page.Start,
                page.NextOffset);
        }

        /// <summary>
        /// The drawing a READ targets: the one named by drawingHandle when given, otherwise the
        /// drawing OPEN in the editor - without opening or switching it (reads must not move the
        /// editor). handleText is the drawing's own handle, which is never null on the open-drawing
        /// path because every open drawing has an id.
        /// </summary>
        internal static Tekla.Structures.Drawing.Drawing ResolveDrawingForRead(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            out string handleText)
        {
            // With a handle the drawing is resolved from the index whether or not it is open, and
            // the caller's handle text is echoed back unchanged.
            if (handle is ParsedDrawingHandle given)
            {
                var context = DrawingIndex.BeginCall(handler, modelPath);
                handleText = given.Handle;
                return DrawingIndex.Resolve(context, given);
            }
            var drawing = handler.GetActiveDrawing() ?? throw new ArgumentException(
                "No drawing is open in the drawing editor. Open one with obdedor_active_drawing" +
                " action=open, or pass a drawingHandle.");
            handleText = DrawingHandles.Format(
                DrawingHandles.ComputeModelKey(modelPath),
                DrawingIndex.GetId(drawing));
            return drawing;
        }

        // Geometry and dimensions are read only when asked for, so a caller that wants no
        // geometry pays nothing for it
        internal static DrawingObjectDto DescribeDrawingObject(
            DrawingObject obj,
            ContainerView sheet,
            bool includeGeometry = false,
            DimensionReadBudget dimensions = null)
        {
            var type = obj.GetType().Name;
            int? id = null;
            string guid = null;
            // The drawing identifier is read first and on its own; a failure leaves id and guid
            // null and the object is still described.
            try
            {
                var identifier = obj.GetIdentifier();
                id = identifier.ID;
                guid = identifier.GUID == Guid.Empty ? null : identifier.GUID.ToString();
            }
            catch (Exception)
            {
                // GetIdentifier should not fail on a live object, but describing beats erroring per object
            }

            // The model link comes from the object's own model identifier where its type carries
            // one; otherwise both parts stay null.
            var (modelId, modelGuid) = ReadModelIdentifier(obj);
            ViewBase view = null;
            try
            {
                view = obj.GetView();
            }
            catch (Exception)
            {
                // Sheet-level objects can have no containing view; that is descriptive information, not an error
            }
            string withMarkType = null;
            IReadOnlyList<int> otherMarkIds = null;
            // A mark without a model identifier of its own is linked through its related model objects
            if (modelId == null && obj is MarkBase)
            {
                var link = ReadMarkLink(obj);
                if (link.ModelId is int linkId)
                {
                    modelId = linkId;
                    modelGuid = link.ModelGuid;
                    withMarkType = link.Type;
                    otherMarkIds = link.Others;
                }
            }
            // The view id is asked for only when the containing view was read; a sheet-level
            // object without a view keeps a null viewId.
            int? viewId;
            if (view != null)
            {
                viewId = DrawingViews.TryGetId(view);
            }
            else
            {
                viewId = null;
            }
            // Box geometry and dimension measurements are read only with includeGeometry, and
            // measurements also need a budget, so a caller passing no budget gets boxes without
            // dimension segments.
            DrawingObjectGeometryDto geometry = includeGeometry ? TryDescribeGeometry(obj, view, sheet) : null;
            DrawingDimensionGeometryDto measurements = includeGeometry && dimensions != null
                ? TryDescribeDimension(obj, view, dimensions)
                : null;
            return new DrawingObjectDto(
                type, id, guid, modelId, modelGuid, geometry, viewId, null,
                withMarkType, otherMarkIds, measurements);
        }

        // The choice among the mark's related model objects is DrawingReadGeometry.ChooseMarkLink's
        private static MarkModelLink ReadMarkLink(DrawingObject mark)
        {
            // Collects type, id and guid of each related model object with a positive id, in
            // enumeration order, for ChooseMarkLink to pick from.
            var related = new List<(string Type, int? Id, string Guid)>();
            try
            {
                var others = mark.GetRelatedObjects();
                // Each relation read is a round trip into Tekla, so the walk is capped at 50 objects
                var walked = 0;
                // walked is compared before it is incremented, so at most 50 related objects are
                // examined, counting ones skipped for being non-model or lacking a valid id.
                while (others.MoveNext() &&
                       (walked++ < 50))
                {
                    if (others.Current is ModelObject model)
                    {
                        var identifier = model.ModelIdentifier;
                        // A related object with no identifier or an id of zero or below cannot
                        // serve as the mark's link, so it is left out.
                        if (identifier == null || identifier.ID <= 0)
                        {
                            continue;
                        }
                        related.Add((
                            model.GetType().Name,
                            identifier.ID,
                            identifier.GUID == Guid.Empty ? null : identifier.GUID.ToString()));
                    }
                }
            }
            catch (Exception)
            {
                // A mark without readable relations keeps its null model id
            }
            // An empty list, including the one left after a failed read, also goes to
            // ChooseMarkLink; the caller only uses the link when it carries a model id.
            return DrawingReadGeometry.ChooseMarkLink(related);
        }

        // A budget caps how many segments one call reads: each enumerated segment is a round trip
        // into Tekla, so a long dimension chain could otherwise hold the call for minutes
        private static DrawingDimensionGeometryDto TryDescribeDimension(
            DrawingObject obj,
            ViewBase view,
            DimensionReadBudget budget)
        {
            try
            {
                // The view scale is needed only to turn the set's distance into runLength; a
                // dimension without a readable view gets none.
                double? scale;
                if (view != null)
                {
                    scale = DrawingViews.TryGetScale(view);
                }
                else
                {
                    scale = null;
                }
                // One segment: cheap, its own line endpoints, no enumeration at all
                if (obj is StraightDimension single)
                {
                    int? singleSetId = null;
                    try
                    {
                        var dimensionSet = single.GetDimensionSet();
                        if (dimensionSet != null)
                        {
                            singleSetId = DrawingViews.TryGetId(dimensionSet);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Spent is checked before reading, so once the call's budget is gone a single
                    // dimension returns only its set id and the budget note.
                    if (budget.Spent)
                    {
                        return new DrawingDimensionGeometryDto(
                            singleSetId, null, null, null, null, null, null,
                            null, DimensionBudgetNote);
                    }
                    // A single segment costs one unit of the shared budget, the same as one
                    // segment of a set.
                    budget.Take();
                    var segment = DescribeSegment(single, view);
                    return new DrawingDimensionGeometryDto(
                        singleSetId, null, segment.UpX, segment.UpY, null, null, null,
                        new[] { segment }, null);
                }
                // Anything that is neither a straight dimension nor a dimension set has no
                // measurements, and the caller gets null.
                if (!(obj is DimensionSetBase set))
                {
                    return null;
                }
                double? overallDistance = null;
                // Only a straight dimension set reports an overall Distance; it is rounded to two
                // decimals and a failed read leaves it null.
                if (set is StraightDimensionSet straight)
                {
                    try
                    {
                        overallDistance = Math.Round(straight.Distance, 2);
                    }
                    catch (Exception)
                    {
                    }
                }
                // runLength is the set's distance divided by the view scale, when the scale is known
                double? runLength;
                // runLength divides the rounded distance by the view scale: a distance of 500 in a
                // view at scale 20 gives 25. A missing or non-positive scale, or no distance,
                // leaves it null.
                if (overallDistance.HasValue)
                {
                    double runLengthValue = overallDistance.GetValueOrDefault();
                    double? runScaled;
                    if (scale.HasValue && scale.GetValueOrDefault() > 0d)
                    {
                        runScaled = Math.Round(runLengthValue / scale.Value, 2);
                    }
                    else
                    {
                        runScaled = null;
                    }
                    runLength = runScaled;
                }
                else
                {
                    runLength = null;
                }
                var setId = DrawingViews.TryGetId(set);
                // A set reached after the budget is spent still reports its id, type and
                // distances, but no segments and no count.
                if (budget.Spent)
                {
                    return new DrawingDimensionGeometryDto(
                        setId, set.GetType().Name, null, null, overallDistance, runLength, null,
                        null, DimensionBudgetNote);
                }
                var segments = new List<DrawingDimensionSegmentDto>();
                // segmentCount counts every segment walked, including ones past the listing limit,
                // and becomes null when the budget stops the walk, because the true total is then
                // unknown.
                int? segmentCount = 0;
                string message = null;
                var segments_enumerator = set.GetObjects();
                while (segments_enumerator.MoveNext())
                {
                    // Past 100 listed segments the rest are only counted, not described, and take
                    // no budget. A set of 130 segments lists 100, reports segmentCount 130 and
                    // says only the first 100 are listed.
                    if (segments.Count >= 100)
                    {
                        segmentCount++;
                        message = string.Format("Only the first {0} segments are listed; segmentCount counts all.", 100);
                        continue;
                    }
                    // When the budget runs out mid-set the segments already read are kept, the
                    // count is cleared and the budget note replaces any listing message.
                    if (budget.Spent)
                    {
                        message = DimensionBudgetNote;
                        segmentCount = null;
                        break;
                    }
                    segmentCount++;
                    budget.Take();
                    var part = segments_enumerator.Current;
                    // Straight segments get endpoints, direction and lengths; any other segment
                    // type is listed by id and type name only.
                    segments.Add(part is StraightDimension straightSegment
                        ? DescribeSegment(straightSegment, view)
                        : new DrawingDimensionSegmentDto(
                            DrawingViews.TryGetId(part),
                            part.GetType().Name,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null));
                }
                // The set's up direction is copied from the first listed segment that reported
                // one; with none, both components stay null.
                var first = segments.FirstOrDefault(seg => seg.UpX.HasValue);
                var upX = first?.UpX;
                double? upY;
                if (first == null)
                {
                    upY = null;
                }
                else
                {
                    upY = first.UpY;
                }
                return new DrawingDimensionGeometryDto(
                    setId, set.GetType().Name, upX, upY, overallDistance, runLength, segmentCount, segments, message);
            }
            catch (Exception exc)
            {
                return new DrawingDimensionGeometryDto(
                    DrawingViews.TryGetId(obj), obj.GetType().Name, null, null, null, null, null,
                    null, "The dimension geometry could not be read: " + exc.Message);
            }
        }

        /// <summary>
        /// Describes one straight segment: endpoints tagged to the view, up direction rounded to
        /// four decimals, Distance rounded to two, and a length worked out by
        /// DrawingReadGeometry.ComputedValue from the view-local endpoint coordinates and the
        /// direction, which may be null.
        /// </summary>
        private static DrawingDimensionSegmentDto DescribeSegment(
            StraightDimension segment,
            ViewBase view)
        {
            var segmentId = DrawingViews.TryGetId(segment);
            try
            {
                var start = segment.StartPoint;
                var end = segment.EndPoint;
                double? upX = null, upY = null;
                double? distance = null;
                // Direction and distance sit in their own try, so a failure there still returns
                // the endpoints and a length computed without a direction.
                try
                {
                    var up = segment.UpDirection;
                    upX = Math.Round(up.X, 4);
                    upY = Math.Round(up.Y, 4);
                    distance = Math.Round(segment.Distance, 2);
                }
                catch (Exception)
                {
                }
                var length = DrawingReadGeometry.ComputedValue(start.X, start.Y, end.X, end.Y, upX, upY);
                return new DrawingDimensionSegmentDto(
                    segmentId,
                    "StraightDimension",
                    view == null ? null : DrawingViews.TagPoint(view, start),
                    view == null ? null : DrawingViews.TagPoint(view, end),
                    upX,
                    upY,
                    distance,
                    length);
            }
            catch (Exception)
            {
                return new DrawingDimensionSegmentDto(segmentId, "StraightDimension", null, null, null, null, null, null);
            }
        }

        /// <summary>
        /// Only model objects, weld marks and level marks carry a model identifier here; every
        /// other type, and any read that throws, gives no link.
        /// </summary>
        private static (int? ModelId, string ModelGuid) ReadModelIdentifier(DrawingObject obj)
        {
            try
            {
                Identifier identifier;
                switch (obj)
                {
                    case ModelObject model:
                        identifier = model.ModelIdentifier;
                        break;
                    case WeldMark weld:
                        identifier = weld.ModelIdentifier;
                        break;
                    case LevelMark level:
                        identifier = level.ModelObjectIdentifier;
                        break;
                    default:
                        identifier = null;
                        break;
                }
                // A WeldMark can carry an invalid identifier; that counts as no model link
                if (identifier == null ||
                    ((obj is WeldMark) && !identifier.IsValid()) ||
                    identifier.ID <= 0)
                {
                    return (null, null);
                }
                // An empty GUID is returned as null next to the id.
                return (identifier.ID, identifier.GUID == Guid.Empty ? null : identifier.GUID.ToString());
            }
            catch (Exception)
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Box geometry for an object that has an axis-aligned bounding box: its view-local box, a tilted
        /// box when the object is rotated, and where possible the box on the sheet. Null when the object has
        /// no box or Tekla refuses to report it.
        /// </summary>
        private static DrawingObjectGeometryDto TryDescribeGeometry(DrawingObject obj, ViewBase view, ContainerView sheet)
        {
            if (!(obj is IAxisAlignedBoundingBox aabbHolder))
            {
                return null;
            }

            try
            {
                // The axis-aligned box is in the coordinates of the object's own view; the space
                // label chosen below says how to read it.
                var aabb = aabbHolder.GetAxisAlignedBoundingBox();
                var local = ToDto(aabb);
                RectangleBoundingBoxDto tilted = null;
                if (obj is IObjectAlignedBoundingBox oabbHolder)
                {
                    var shaped = oabbHolder.GetObjectAlignedBoundingBox();
                    // A tilted box is added only when the object-aligned box has a non-zero angle
                    // to the axis; for an unrotated object it would repeat the local box.
                    if (shaped.AngleToAxis != 0d)
                    {
                        tilted = ToDto(shaped);
                    }
                }

                var viewType = view?.GetType().Name;
                double? scale;
                if (view != null)
                {
                    scale = DrawingViews.TryGetScale(view);
                }
                else
                {
                    scale = null;
                }

                // The view's sheet origin is the offset a caller adds to a view-local point to get a
                // point on the sheet; the sheet itself reports no origin
                DrawingSpacePointDto viewOrigin = null;
                // The origin is read only for views other than the sheet, and a failure leaves it
                // null without dropping the rest of the geometry.
                if (view != null && !DrawingViews.IsSheet(view))
                {
                    try
                    {
                        viewOrigin = DrawingViews.SheetOrigin(view);
                    }
                    catch (Exception)
                    {
                    }
                }
                // A view object is reported in sheet space: its min and max come from its frame on
                // the sheet, while width, height and angle come from its local box.
                if (obj is ViewBase owner)
                {
                    // A view's box is its own frame on the sheet
                    var frame = DrawingViews.SheetFrame(owner);
                    if (frame == null)
                    {
                        // Without a frame the local extent would be reported as if it were a sheet extent
                        return null;
                    }
                    var placed = new RectangleBoundingBoxDto(
                        frame.MinX,
                        frame.MinY,
                        frame.MaxX,
                        frame.MaxY,
                        local.Width,
                        local.Height,
                        local.AngleToAxis);
                    return new DrawingObjectGeometryDto(
                        "sheet",
                        null,
                        placed,
                        tilted,
                        viewType,
                        scale,
                        viewOrigin,
                        null);
                }

                // The sheet is its own space; a view maps its local box onto the sheet when the scale
                // is usable; anything else is a plain pass-through the caller must not mistake for a sheet box
                if (view != null && DrawingViews.IsSheet(view))
                {
                    return new DrawingObjectGeometryDto(
                        "sheet",
                        null,
                        local,
                        tilted,
                        viewType,
                        scale,
                        viewOrigin,
                        null);
                }
                // Without a view the box cannot be placed, so it is labelled unknown and carries
                // no view type, scale or origin.
                if (view == null)
                {
                    return new DrawingObjectGeometryDto(UnknownSpace, null, local, tilted, null, null, null, null);
                }

                // The on-sheet box is attempted only when the caller supplied the sheet, and
                // TryToSheetBox may still give null; the view-local box is returned either way.
                DrawingBoxDto inSheet = sheet == null
                    ? null
                    : DrawingViews.TryToSheetBox(sheet, view, aabb);
                return new DrawingObjectGeometryDto(
                    "view",
                    DrawingViews.TryGetId(view),
                    local,
                    tilted,
                    viewType,
                    scale,
                    viewOrigin,
                    inSheet);
            }
            catch (Exception)
            {
                // Tekla refuses GetAxisAlignedBoundingBox on some objects; no geometry beats
                // failing the whole tool
                return null;
            }
        }

        /// <summary>
        /// Copies Tekla's box into the DTO unchanged, with no rounding or unit conversion.
        /// </summary>
        private static RectangleBoundingBoxDto ToDto(RectangleBoundingBox box)
        {
            return new RectangleBoundingBoxDto(
                box.MinPoint.X,
                box.MinPoint.Y,
                box.MaxPoint.X,
                box.MaxPoint.Y,
                box.Width,
                box.Height,
                box.AngleToAxis);
        }

        /// <summary>
        /// Returns the drawing a write targets, opening it when needed and allowed. With a handle,
        /// a drawing that is not the open one is refused for selection-based changes, opened on a
        /// dry run only when the editor is empty, and otherwise opened after the unsaved-work
        /// check. Without a handle the open drawing is required. A drawing opened into an empty
        /// editor is recorded with NoteOpenedByCall.
        /// </summary>
        internal static Tekla.Structures.Drawing.Drawing ResolveDrawingForModify(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            string verb,
            out string handleText,
            bool dryRun,
            bool usesSelection = false)
        {
            if (handle is ParsedDrawingHandle given)
            {
                var context = DrawingIndex.BeginCall(handler, modelPath);
                var drawing = DrawingIndex.Resolve(context, given);
                handleText = given.Handle;

                // A selection-based change acts on the editor's CURRENT drawing, and only that
                // drawing. A freshly opened drawing has NO selection, so activating would close the
                // editor's drawing and change NOTHING while reporting success. Refuse instead.
                var current = handler.GetActiveDrawing();
                // Drawings are compared by id; no open drawing counts as a different drawing, so
                // an empty editor also takes this branch.
                if (current == null || DrawingIndex.GetId(current) != DrawingIndex.GetId(drawing))
                {
                    if (usesSelection)
                    {
                        throw new ArgumentException(
                            "This call acts on the editor's selection in the ACTIVE drawing, and the drawing '" +
                            drawing.Mark + "' is not the one open in the drawing editor. It never switches the" +
                            " open drawing for a selection-based change (a freshly opened drawing has nothing" +
                            " selected, so it would close yours and change nothing): open it first with" +
                            " obdedor_active_drawing action=open and select the objects, then repeat, or omit" +
                            " drawingHandle to use the drawing that is open. Nothing was done.");
                    }
                    // On a dry run with another drawing already open, the target is returned
                    // without opening it and the open drawing stays as it is.
                    if (dryRun)
                    {
                        // A dry run opens the target only when the editor is free, and notes it as
                        // opened by this call
                        if (current == null && DrawingWrites.Activate(handler, drawing, true))
                        {
                            DrawingWrites.NoteOpenedByCall(drawing);
                        }
                        return drawing;
                    }
                    // Switching the editor's drawing can discard unsaved edits, so a switch away from
                    // a drawing with unsaved work is refused
                    DrawingWrites.ThrowIfSwitchLosesWork(current, drawing, "writing to");
                    // Activate is reached only after the unsaved-work check passes; a false result
                    // throws with the verb, for example "cannot be changed".
                    if (!DrawingWrites.Activate(handler, drawing, true))
                    {
                        throw new ArgumentException(
                            "The drawing '" + drawing.Mark + "' could not be opened in the drawing editor, so" +
                            " it cannot be " + verb + ".");
                    }
                    // Only a drawing THIS call opens is one it may close again afterwards: a drawing that was
                    // already open belongs to the user
                    if (current == null)
                    {
                        DrawingWrites.NoteOpenedByCall(drawing);
                    }
                }
                return drawing;
            }

            var open = handler.GetActiveDrawing();
            if (open == null)
            {
                throw new ArgumentException(
                    "No drawing is open in the drawing editor. Open one with obdedor_active_drawing" +
                    " action=open, or pass a drawingHandle.");
            }
            handleText = DrawingHandles.Format(
                DrawingHandles.ComputeModelKey(modelPath),
                DrawingIndex.GetId(open));
            return open;
        }

        /// <summary>
        /// Closes the drawing currently open in the drawing editor. save=true writes it back first
        /// (DrawingHandler.CloseActiveDrawing(true), the documented save-and-close); save=false closes
        /// it WITHOUT saving, discarding every unsaved change made to it in the editor. Closing a
        /// drawing that is not open is a no-op that reports success (idempotent) - the tool is used
        /// to free the editor before a write that refuses while a drawing is open.
        /// </summary>
        public static ActiveDrawingActionResultDto CloseActiveDrawing(DrawingHandler handler, bool save, bool confirm = true)
        {
            var active = handler.GetActiveDrawing();
            if (active == null)
            {
                return new ActiveDrawingActionResultDto(
                    true,
                    null,
                    null,
                    "No drawing is open in the drawing editor; nothing to close (already closed).");
            }
            // confirm defaults to true, so only a call passing confirm=false and save=false, with
            // no user confirmation covering one "closeDrawingDiscard", is refused with
            // ConfirmRequiredException before anything is closed.
            if (!save && !confirm && !ConfirmedByUser.Covers("closeDrawingDiscard", 1))
            {
                throw new ConfirmRequiredException(
                    CloseDiscardRefusal,
                    "closeDrawingDiscard",
                    1,
                    "Close drawing without saving",
                    "Close the open drawing " + active.Mark + " \"" + active.Name +
                    "\" WITHOUT saving? Every unsaved change made to it in the editor is lost.");
            }
            // The drawing's mark and name are read from the object fetched before closing, so the
            // result can still name it after it is gone.
            var closed = handler.CloseActiveDrawing(save);
            if (closed)
            {
                // The switch guard is told only about a close that succeeded; a failed close
                // leaves its record as it was.
                DrawingSwitchGuard.NoteClosed();
            }
            return new ActiveDrawingActionResultDto(
                closed,
                active.Mark,
                active.Name,
                closed
                    ? (save ? "Drawing saved and closed." : "Drawing closed without saving.")
                    : "CloseActiveDrawing returned false.");
        }

        /// <summary>
        /// Sets the representation of the drawing's bolts, or of the bolts selected in the editor only.
        /// The change is committed as one undo step and saved like the visibility and text tools, and the
        /// representation read back afterwards shows whether the drawing database took it.
        /// </summary>
        public static BoltRepresentationResultDto SetBoltRepresentation(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            string representation,
            bool dryRun,
            bool save,
            bool onlySelected)
        {
            // The representation name is parsed ignoring case before any drawing is resolved or
            // opened; an unknown name throws from Enum.Parse and nothing is touched.
            var wanted = (Tekla.Structures.Drawing.Bolt.Representation)Enum.Parse(
                typeof(Tekla.Structures.Drawing.Bolt.Representation),
                representation,
                true);
            string handleText;
            // onlySelected is passed as the selection flag, so a selection-only change on a
            // drawing that is not the open one is refused rather than opened.
            var drawing = ResolveDrawingForModify(handler, modelPath, handle, "changed", out handleText,
                dryRun, onlySelected);

            // onlySelected narrows the walk to the bolts selected in the editor. The selection is read once
            // up front; the enumeration below never selects, so it cannot be invalidated mid-walk.
            HashSet<int> onlyIds = null;
            if (onlySelected)
            {
                onlyIds = new HashSet<int>();
                // Selected bolts whose identifier cannot be read are left out of the set, so in
                // selection mode they are never changed.
                var selector = handler.GetDrawingObjectSelector().GetSelected();
                while (selector.MoveNext())
                {
                    if (selector.Current is Bolt selectedBolt)
                    {
                        try { onlyIds.Add(selectedBolt.GetIdentifier().ID); } catch (Exception) { }
                    }
                }
            }

            // Tallies are keyed by view id, with 0 for a bolt whose view or view id cannot be
            // read; order keeps views in the order their first bolt was met, which is the order of
            // the result.
            var tallies = new Dictionary<int, BoltViewTally>();
            var order = new List<int>();
            var seen = new HashSet<int>();
            var budget = new ItemTimeBudget(BoltRepresentationCap, BoltRepresentationTimeBudget);
            var visitBudget = new ItemTimeBudget(BoltVisitCap, BoltRepresentationTimeBudget);
            // exceeded records which budget stopped the walk, so the message can say whether
            // distinct bolts or raw visits ran out.
            ItemTimeBudget exceeded = null;
            // changedIds collects the id of every bolt the walk examines, already set or changed,
            // and bounds the read-back when the pass was narrowed or stopped.
            var changedIds = new HashSet<int>();
            var sheetBolts = drawing.GetSheet().GetAllObjects(typeof(Bolt));
            while (sheetBolts.MoveNext())
            {
                // Visits are budgeted too: repeated instances never reach the distinct-bolt budget
                if (!visitBudget.TryTakeItem())
                {
                    exceeded = visitBudget;
                    break;
                }
                if (!(sheetBolts.Current is Bolt bolt))
                {
                    continue;
                }
                var boltId = DrawingViews.TryGetId(bolt);
                // The same bolt can be enumerated once per view showing it; each instance answers the
                // same representation, so a repeated visit is dropped before tallying
                if (boltId.HasValue && !seen.Add(boltId.Value))
                {
                    continue;
                }
                // In selection mode a bolt without a readable id is skipped, since it cannot be
                // matched to the selection.
                if (onlySelected && !(boltId.HasValue && onlyIds.Contains(boltId.Value)))
                {
                    continue;
                }
                // The distinct-bolt budget is taken only after deduplication and the selection
                // filter; a bolt shown in three views costs three visits but one bolt.
                if (!budget.TryTakeItem())
                {
                    exceeded = budget;
                    break;
                }
                if (changedIds != null && boltId.HasValue)
                {
                    changedIds.Add(boltId.Value);
                }
                // The tally names the view each bolt is shown in
                ViewBase view = null;
                try
                {
                    view = ((DrawingObject)bolt).GetView();
                }
                catch (Exception)
                {
                }
                int? viewId;
                if (view != null)
                {
                    viewId = DrawingViews.TryGetId(view);
                }
                else
                {
                    viewId = null;
                }
                // Example: bolts in views 12 and 15 make two tallies; a bolt whose view cannot be
                // read joins the tally under key 0, named "(view could not be read)".
                var viewKey = viewId.GetValueOrDefault();
                BoltViewTally tally;
                if (!tallies.TryGetValue(viewKey, out tally))
                {
                    tally = new BoltViewTally(view == null ? "(view could not be read)" : NameOfView(view), viewId);
                    tallies[viewKey] = tally;
                    order.Add(viewKey);
                }
                tally.Bolts++;
                bool already;
                try
                {
                    // A bolt already at the wanted representation is counted but not modified, so
                    // a rerun after a stop passes over what was done.
                    already = bolt.Attributes.Representation == wanted;
                }
                catch (Exception exc)
                {
                    tally.Fail("Reading the representation threw: " + exc.Message);
                    continue;
                }
                if (already)
                {
                    tally.AlreadySet++;
                    continue;
                }
                // A dry run counts the bolts that would change as Changed without setting
                // anything, so the totals read the same in both modes.
                if (dryRun)
                {
                    tally.Changed++;
                    continue;
                }
                try
                {
                    bolt.Attributes.Representation = wanted;
                    // Modify stores the new representation on this bolt; a false result is
                    // recorded as a failure with Tekla's reason, and the bolt is not counted as
                    // changed.
                    if (((DatabaseObject)bolt).Modify())
                    {
                        tally.Changed++;
                    }
                    else
                    {
                        tally.Fail(DrawingWrites.DescribeFailure(bolt, "Modify"));
                    }
                }
                catch (Exception exc)
                {
                    tally.Fail("Modify threw: " + exc.Message);
                }
            }

            // The totals are sums over the tallies, so boltCount counts distinct bolts examined,
            // not every instance visited.
            var views = order.Select(key => tallies[key].ToDto()).ToList();
            var boltCount = views.Sum(v => v.Bolts);
            var changedCount = views.Sum(v => v.Changed);

            var saved = false;
            var reopened = false;
            int? verified = null;
            BoltReadBack readBack = null;
            DrawingCommitResult commit = null;
            // When the pass was narrowed to the selection or stopped early, the read-back checks only
            // the bolts this call examined
            var bounded = exceeded != null || onlySelected;
            // Nothing is committed or saved on a dry run or when no bolt changed, so a run where
            // every bolt was already set leaves the drawing untouched.
            if (!dryRun && changedCount > 0)
            {
                commit = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_drawing_display bolts", save);
                // saved follows commit.Saved: the read-back runs only after a save.
                saved = commit.Saved;
                if (saved)
                {
                    try
                    {
                        // The read-back uses the drawing active after the commit and save, falling
                        // back to the resolved one when none is active.
                        readBack = CountBoltsSetTo(
                            handler.GetActiveDrawing() ?? drawing, wanted, bounded ? changedIds : null);
                        // A read-back cut short by its own budget gives no verified count at all,
                        // rather than a low number that would look like a failure.
                        verified = readBack.Complete ? readBack.Matching : (int?)null;
                    }
                    catch
                    {
                        verified = null;
                    }
                }
            }

            // Built in three parts: a STOPPED EARLY prefix when a budget ran out, the count
            // sentence for a real or dry run, then, for a real change, the commit, save and
            // read-back outcome. A selection pass over 4 bolts reading back 3 reports "ONLY 3 OF
            // THE 4 bolt(s) this call examined are ...".
            var message = (exceeded != null
                ? "STOPPED EARLY: " + exceeded.DescribeExceeded(
                    exceeded == visitBudget ? "bolts visited" : "bolts") +
                    "; bolts after that point were NOT examined or changed. Run it again (the" +
                    " bolts already changed count as already set) or use onlySelected on a smaller set. "
                : string.Empty)
                + (boltCount == 0
                    ? (onlySelected
                        ? "No bolt is currently selected in the drawing editor, so nothing was changed." +
                            " Select one or more bolts first, or omit onlySelected to change every bolt in the drawing."
                        : "No bolt was found in any view of this drawing, so nothing was changed." +
                            " A view shows bolts only when the parts it shows have them and the view's" +
                            " filter includes them.")
                    : (dryRun
                        ? string.Format("Dry run: {0} of {1} bolt(s) would change to {2}; nothing was modified. ", changedCount, boltCount, representation)
                        : string.Format("{0} of {1} bolt(s) set to {2}. ", changedCount, boltCount, representation))
                    + (!dryRun && changedCount > 0
                        ? (saved
                            ? "The change was committed (one undo step) and the drawing saved. " +
                              (!verified.HasValue
                                ? (readBack != null && !readBack.Complete
                                    ? "The read-back stopped at its own budget, so whether the change" +
                                      " survived is unknown for some bolts; check them in Tekla."
                                    : "The bolts could not be read back, so whether the change survived" +
                                      " is unknown.")
                                : bounded
                                    ? (verified.Value >= changedIds.Count
                                        ? string.Format(
                                            "Read back afterwards: all {0} bolt(s) this call examined are {1}.",
                                            verified.Value,
                                            representation)
                                        : string.Format(
                                            "READ BACK AFTERWARDS, ONLY {0} OF THE {1} bolt(s) this call" +
                                            " examined are {2}{3}: the change ",
                                            verified.Value,
                                            changedIds.Count,
                                            representation,
                                            changedIds.Count - readBack.Found > 0
                                                ? string.Format(" ({0} of them could not be found again by id)",
                                                    changedIds.Count - readBack.Found)
                                                : string.Empty) +
                                        "did NOT reach the drawing database for the rest; check them in Tekla.")
                                    : (verified.Value >= boltCount
                                        ? string.Format("Read back afterwards: all {0} bolt(s) are {1}.",
                                            verified.Value,
                                            representation)
                                        : string.Format(
                                            "READ BACK AFTERWARDS, ONLY {0} OF {1} bolt(s) are {2}: the" +
                                            " change did NOT reach the drawing database for the rest;" +
                                            " check them in Tekla.",
                                            verified.Value,
                                            boltCount,
                                            representation)))
                            : (save
                                ? "The drawing could NOT be saved (" + (commit?.SaveError ?? "SaveActiveDrawing returned false.") + "); save it in Tekla."
                                : "The drawing was NOT saved (save=false)."))
                        : string.Empty));
            // A commit that failed while the save went through is added as a note, not an error,
            // because the changes are stored either way.
            if (commit != null && !commit.Committed)
            {
                // Saved but not committed: the changes form no named undo step, which is not a failure
                message += " Note: " + commit.CommitError + " The changes were still saved as asked;" +
                    " they just form no named undo step.";
            }

            return new BoltRepresentationResultDto(
                handleText,
                drawing.Mark,
                representation,
                dryRun,
                onlySelected,
                saved,
                reopened,
                verified,
                boltCount,
                changedCount,
                views,
                message,
                commit?.Committed ?? false);
        }

        /// <summary>Read-back totals: Matching counts examined bolts set to the target, Found the ids
        /// actually found in the sheet (a selection can hold ids the enumeration no longer yields);
        /// Complete is false when the walk stopped at its own budget, so a short read proves nothing
        /// and callers must say so instead of declaring a failure</summary>
        private sealed record BoltReadBack(int Matching, int Found, bool Complete);

        /// <summary>
        /// What FindExistingDrawing needs to recognise the drawing a create would collide with:
        /// Kind names the drawing type in messages, PositionMark is the fallback match by drawing
        /// mark, SameObject matches the exact model object, SameType limits the search, and SheetOf
        /// reads a drawing's sheet number.
        /// </summary>
        private sealed record ExistingDrawingProbe(
            string Kind,
            string PositionMark,
            Func<Tekla.Structures.Drawing.Drawing, bool> SameObject,
            Func<Tekla.Structures.Drawing.Drawing, bool> SameType,
            Func<Tekla.Structures.Drawing.Drawing, int?> SheetOf);

        /// <summary>
        /// Walks the drawing's bolts again and counts how many are NOW set to the wanted representation.
        /// The walk repeats the change walk's steps: the same budgets, one count per bolt id, and only
        /// the ids in onlyIds when it is given.
        /// </summary>
        private static BoltReadBack CountBoltsSetTo(Tekla.Structures.Drawing.Drawing drawing, Tekla.Structures.Drawing.Bolt.Representation wanted, HashSet<int> onlyIds)
        {
            var matching = 0;
            var found = 0;
            var seen = new HashSet<int>();
            var budget = new ItemTimeBudget(BoltRepresentationCap, BoltRepresentationTimeBudget);
            var visits = new ItemTimeBudget(BoltVisitCap, BoltRepresentationTimeBudget);
            var sheetBolts = drawing.GetSheet().GetAllObjects(typeof(Bolt));
            while (sheetBolts.MoveNext())
            {
                if (!visits.TryTakeItem())
                {
                    // Running out of visits ends the read with Complete false, so the caller
                    // reports the outcome as unknown rather than as a shortfall.
                    return new BoltReadBack(matching, found, false);
                }
                if (!(sheetBolts.Current is Bolt bolt))
                {
                    continue;
                }
                var boltId = DrawingViews.TryGetId(bolt);
                // The same id dedup as the change walk: a bolt shown in several views is counted once
                if (boltId.HasValue && !seen.Add(boltId.Value))
                {
                    continue;
                }
                // With onlyIds given, only those ids count, and bolts without a readable id are
                // skipped.
                if (onlyIds != null && !(boltId.HasValue && onlyIds.Contains(boltId.Value)))
                {
                    continue;
                }
                if (!budget.TryTakeItem())
                {
                    return new BoltReadBack(matching, found, false);
                }
                // found counts bolts actually met by id. If a changed id is no longer enumerated,
                // the walk ends normally with found below onlyIds.Count and the caller reports
                // those bolts as not found again.
                found++;
                if (bolt.Attributes.Representation == wanted)
                {
                    matching++;
                }
                // When onlyIds is given the caller already knows which ids it changed, so stopping once
                // every one is found keeps the verification pass cheap on a big drawing
                if (onlyIds != null && found >= onlyIds.Count)
                {
                    break;
                }
            }
            return new BoltReadBack(matching, found, true);
        }

        /// <summary>
        /// The name a bolt tally shows for a view.
        /// </summary>
        private static string NameOfView(ViewBase view)
        {
            // A view whose name cannot be read is named by its type name instead.
            return DrawingViews.TryGetName(view) ?? view.GetType().Name;
        }

        /// <summary>
        /// The change walk and the read-back both build their two budgets with this time limit,
        /// next to BoltRepresentationCap and BoltVisitCap.
        /// </summary>
        private static readonly TimeSpan BoltRepresentationTimeBudget = TimeSpan.FromSeconds(60.0);
        /// <summary>Per-view result tallies merged into the tool's answer.</summary>
        private sealed class BoltViewTally
        {
            /// <summary>
            /// _view is the display name given at construction, and _viewId is null when the view
            /// had no readable id.
            /// </summary>
            private string _view;
            private int? _viewId;
            public int Bolts;
            public int Changed;
            public int AlreadySet;
            private int _failed;
            private string _firstFailure;

            public BoltViewTally(string view, int? viewId)
            {
                _view = view;
                _viewId = viewId;
            }

            /// <summary>
            /// Every failure is counted but only the first reason is kept, so a view with many
            /// failing bolts still reports one reason.
            /// </summary>
            public void Fail(string reason)
            {
                _failed++;
                if (_firstFailure == null)
                {
                    _firstFailure = reason;
                }
            }

            public DrawingViewBoltsDto ToDto()
            {
                return new DrawingViewBoltsDto(_view, Bolts, Changed, AlreadySet, _failed, _viewId, _firstFailure);
            }
        }

        /// <summary>
        /// Representation names exposed as the allowed values; SetBoltRepresentation parses the
        /// chosen one into Bolt.Representation, ignoring case.
        /// </summary>
        public static readonly string[] BoltRepresentations =
        {
            "Solid", "ExactSolid", "Symbol", "Symbol2", "Symbol3", "DINSymbol", "UserDefined"
        };

        public static readonly string[] DrawingObjectTypes =
        {
            "SINGLE_PART_DRAWING",
            "ASSEMBLY_DRAWING",
            "GA_DRAWING",
            "MULTI_DRAWING",
            "CAST_UNIT_DRAWING"
        };

        // Object-visibility (Hide/Show) support.

        /// <summary>
        /// Time budget for one walk over a drawing's objects; past it the scan stops and reports that it is incomplete.
        /// </summary>
        private static readonly TimeSpan DrawingContentScanTimeBudget = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// Paired with VisibilityScanCap; WalkForVisibilityTargets prints it in whole seconds when
        /// the walk stops.
        /// </summary>
        private static readonly TimeSpan VisibilityScanTimeBudget = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// Upper bound on resolving the listed drawings before the numbering check; past this budget the
        /// remaining drawings count as unresolved and are handled as not checked.
        /// </summary>
        internal static readonly TimeSpan NumberingPrecheckResolveBudget = TimeSpan.FromSeconds(20.0);

        /// <summary>
        /// The per-call work limit for reading dimension segments: 2,000 segments or 10 seconds.
        /// </summary>
        internal sealed class DimensionReadBudget
        {
            /// <summary>
            /// The clock starts when the budget is made, so the 10 seconds run from the start of
            /// the call's listing, not from the first dimension read.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();

            public int SegmentsRead { get; private set; }

            public bool Spent
            {
                // Either limit spends the budget; Take itself never refuses, so callers check
                // Spent before each read.
                get { return SegmentsRead >= 2000 || _clock.Elapsed.TotalSeconds >= 10.0; }
            }

            public void Take()
            {
                SegmentsRead++;
            }
        }
        /// <summary>
        /// Prints the listed drawings to PDF files in one folder, one at a time, after refusing
        /// outright if a drawing is open in the editor. Each drawing is skipped by the numbering
        /// precheck, held back when a drawing turns up open, or printed and then checked on disk;
        /// failures are per drawing and never stop the loop.
        /// </summary>
        public static ExportPdfResultDto ExportDrawingsPdf(
            DrawingHandler handler,
            string modelPath,
            IReadOnlyList<ParsedDrawingHandle> handles,
            string outputFolder,
            PdfExportOptions options = null,
            NumberingPrecheck numbering = null,
            string sourceNote = null)
        {
            var context = DrawingIndex.BeginCall(handler, modelPath);
            var open = handler.GetActiveDrawing();
            if (open != null)
            {
                throw new InvalidOperationException(
                    "A drawing ('" + open.Mark + "') is open in the drawing editor. Save and close it first" +
                    " (obdedor_active_drawing action=close, which saves): PDF printing opens each drawing in the" +
                    " background and closes the editor WITHOUT saving, which would discard unsaved changes.");
            }

            // The folder is made absolute and created if missing before printing starts, so every
            // planned path is compared against the same full folder path.
            var folderFull = Path.GetFullPath(outputFolder);
            Directory.CreateDirectory(folderFull);
            // The print settings are built once and used for every drawing; null options take
            // PdfExportOptions.Default.
            var attributes = BuildPrintAttributes(options ?? PdfExportOptions.Default);

            var items = new List<ExportPdfItemDto>(handles.Count);
            // usedNames is shared across the whole batch and ignores case, so two drawings with
            // the same plot name get distinct files.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var exported = 0;
            var failed = 0;
            var skipped = 0;
            var stopped = 0;
            string openDrawingStop = null;

            foreach (var handle in handles)
            {
                // A drawing the numbering precheck singled out is skipped before printing
                var preSkip = numbering?.SkipFor(handle);
                if (preSkip != null)
                {
                    items.Add(new ExportPdfItemDto(handle.Handle, false, numbering.MarkOf(handle), null, false, preSkip, true));
                    skipped++;
                    continue;
                }
                // The editor is checked before each drawing until a drawing is found open; from
                // then on the same reason is reused and every remaining drawing is skipped and
                // counted as stopped, so none of them is printed.
                if (openDrawingStop == null)
                {
                    openDrawingStop = DescribeOpenDrawingBeforePrint(handler);
                }
                if (openDrawingStop != null)
                {
                    items.Add(new ExportPdfItemDto(handle.Handle, false, null, null, false, openDrawingStop, true));
                    skipped++;
                    stopped++;
                    continue;
                }
                string mark = null;
                string planned = null;
                try
                {
                    var drawing = DrawingIndex.Resolve(context, handle);
                    mark = drawing.Mark;
                    planned = BuildPdfPath(folderFull, drawing, usedNames);
                    // A snapshot of the file before printing shows whether printing actually wrote it
                    var snapshot = OutputPathValidation.Snapshot(planned);
                    var ok = handler.PrintDrawing(drawing, attributes, planned);
                    // PrintDrawing's result alone does not prove a PDF reached disk, so pdfWritten is the evidence
                    var written = OutputPathValidation.DescribeChange(snapshot).Changed;
                    var exportedThis = ok && written;
                    string message = null;
                    if (!ok)
                    {
                        message = written ? "PrintDrawing returned false although the PDF file was written; check the file." : "PrintDrawing returned false (the drawing could not be opened, DPMPrinterCommand.exe was not found, or printing failed).";
                    }
                    else if (!written)
                    {
                        message = "PrintDrawing reported success but the PDF was not created or updated (Tekla does not check the printer command's result). Check the printer settings and the Tekla Structures session log.";
                    }
                    items.Add(new ExportPdfItemDto(handle.Handle, exportedThis, mark, planned, written, message, false));
                    if (exportedThis)
                    {
                        exported++;
                    }
                    else
                    {
                        failed++;
                    }
                }
                catch (Exception exc)
                {
                    items.Add(new ExportPdfItemDto(handle.Handle, false, mark, planned, false, exc.Message, false));
                    failed++;
                }
            }

            string note = null;
            // A stop takes precedence and the note names how many drawings were held back;
            // otherwise the editor is checked once more and a drawing still open after printing
            // gets a warning.
            if (stopped > 0)
            {
                note = string.Format(
                    "Printing stopped early: {0} drawing(s) were not printed because a drawing was open in" +
                    " the drawing editor. ",
                    stopped) +
                    "Save and close it (obdedor_active_drawing action=close, which saves) and call" +
                    " obdedor_export_drawings_pdf again with the skipped handles.";
            }
            else
            {
                try
                {
                    var stillOpen = handler.GetActiveDrawing();
                    if (stillOpen != null)
                    {
                        note = "Warning: drawing '" + stillOpen.Mark +
                               "' is still open in the drawing editor after printing.";
                    }
                }
                catch (Exception)
                {
                }
            }
            // The stop or warning note, the caller's source note and the precheck's note are
            // joined with spaces, empty ones left out; with none at all the result's note is null.
            var combinedNote = string.Join(" ", new[] { note, sourceNote, numbering?.Note(handles) }
                .Where(n => !string.IsNullOrEmpty(n)));

            return new ExportPdfResultDto(
                folderFull,
                items,
                exported,
                failed,
                skipped,
                combinedNote.Length == 0 ? null : combinedNote);
        }

        /// <summary>
        /// Null means printing may go on. Any failure reading the editor is treated as a reason to
        /// stop, with its message included.
        /// </summary>
        private static string DescribeOpenDrawingBeforePrint(DrawingHandler handler)
        {
            Tekla.Structures.Drawing.Drawing open;
            try
            {
                open = handler.GetActiveDrawing();
            }
            catch (Exception exc)
            {
                // Printing stops and says why
                return "Skipped: printing was stopped because the drawing editor's state could not be" +
                    " read (" + exc.Message + "); printing while a drawing is open would close it without" +
                    " saving. Nothing was printed for this drawing.";
            }
            return open == null
                ? null
                : "Skipped: drawing '" + open.Mark + "' is open in the drawing editor, so printing was" +
                    " stopped before this drawing — printing opens each drawing in the background and" +
                    " closes the editor WITHOUT saving, which would discard that drawing's unsaved" +
                    " changes. Save and close it (obdedor_active_drawing action=close, which saves), then" +
                    " print the remaining drawings again.";
        }

        /// <summary>
        /// Plans the PDF path for one drawing. The stem is the sanitized plot file name, else the
        /// sanitized mark, else "drawing_" with the drawing id; a stem already used in this batch
        /// gets " (2)", " (3)" and so on.
        /// </summary>
        private static string BuildPdfPath(
            string folderFull,
            Tekla.Structures.Drawing.Drawing drawing,
            HashSet<string> usedNames)
        {
            var fileStem = OutputPathValidation.SanitizeFileName(drawing.GetPlotFileName(false))
                ?? OutputPathValidation.SanitizeFileName(drawing.Mark)
                ?? "drawing_" + DrawingIndex.GetId(drawing).ToString(CultureInfo.InvariantCulture);

            var candidate = fileStem;
            var suffix = 2;
            // Example: three drawings whose plot names are all B-1 give B-1, B-1 (2) and B-1 (3);
            // the comparison ignores case, so b-1 also counts as taken.
            while (!usedNames.Add(candidate))
            {
                candidate = string.Format("{0} ({1})", fileStem, suffix);
                suffix++;
            }

            var path = Path.GetFullPath(Path.Combine(folderFull, candidate + ".pdf"));
            // The path must both lie under the folder and have the folder itself as its directory,
            // trailing separators ignored, so a stem reaching into a subfolder or a parent is
            // refused with an exception.
            if (!OutputPathValidation.IsUnderFolder(path, folderFull) ||
                !string.Equals(
                    Path.GetFullPath(Path.GetDirectoryName(path) ?? string.Empty).TrimEnd('\\', '/'),
                    Path.GetFullPath(folderFull).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Refusing to print: the computed file name '" + candidate + ".pdf' would resolve outside" +
                    " the output folder.");
            }

            return path;
        }

        /// <summary>
        /// Reads the named user-defined attributes of a drawing, each with its type. Read-only.
        /// </summary>
        public static DrawingUserPropertiesResultDto GetDrawingUserProperties(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            IReadOnlyList<(string Name, string Type)> names)
        {
            string handleText;
            var drawing = ResolveDrawingForRead(handler, modelPath, handle, out handleText);
            // Each name is read with its declared type, and the values keep the order of names.
            var values = names
                .Select(n => ReadDrawingUserProperty(drawing, n.Name, n.Type))
                .ToList();
            var withValue = values.Count(p => p.HasValue);
            // An empty list can mean no names were asked for or none was found in the catalog, and
            // the message covers both.
            var message = values.Count == 0
                ? "No UDA names were given or found in the catalog for a drawing object type."
                : string.Format(
                    "{0} of {1} propert{2} had a stored value.",
                    withValue,
                    values.Count,
                    values.Count == 1 ? "y" : "ies");
            return new DrawingUserPropertiesResultDto(
                handleText,
                drawing.Mark,
                values,
                message,
                DrawingSheetOperations.TryDescribeSheet(drawing));
        }

        private static DrawingUserPropertyValueDto ReadDrawingUserProperty(
            Tekla.Structures.Drawing.Drawing drawing,
            string name,
            string type)
        {
            // Types other than "int" and "double", null included, are read and reported as string.
            switch (type)
            {
                case "int":
                {
                    var value = 0;
                    // found says whether the drawing stores the attribute; a missing one reports a
                    // null value, never the 0 or empty string used to call GetUserProperty.
                    var found = drawing.GetUserProperty(name, ref value);
                    return new DrawingUserPropertyValueDto(name, "int", null, null, found ? value : (int?)null, found);
                }
                case "double":
                {
                    var value = 0d;
                    var found = drawing.GetUserProperty(name, ref value);
                    return new DrawingUserPropertyValueDto(name, "double", null, found ? value : (double?)null, null, found);
                }
                default:
                {
                    var value = string.Empty;
                    var found = drawing.GetUserProperty(name, ref value);
                    return new DrawingUserPropertyValueDto(name, "string", found ? value : null, null, null, found);
                }
            }
        }

        /// <summary>
        /// Sets a drawing's user-defined attributes from a checked write plan, commits and optionally saves,
        /// then closes and reopens the drawing to read the values back.
        /// </summary>
        public static SetDrawingUserPropertiesResultDto SetDrawingUserProperties(
            Tekla.Structures.Drawing.DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            UdaWritePlan plan,
            bool dryRun,
            bool save)
        {
            string handleText;
            // The selection flag is false, so a drawing that is not open may be opened for this
            // write, subject to the unsaved-work check.
            var drawing = ResolveDrawingForModify(handler, modelPath, handle, "changed", out handleText, dryRun, false);
            // The plan's resolutions and notes are returned only when there are any
            IReadOnlyList<UdaResolutionDto> resolutions = plan.Resolved.Count > 0 ? plan.Resolved : null;
            IReadOnlyList<string> unitsNotes = plan.Notes.Count > 0 ? plan.Notes : null;
            // A dry run lists every planned property as a success and returns before any setter
            // runs; nothing is committed or saved.
            if (dryRun)
            {
                var plannedEntries = plan.Properties
                    .Select(p => new SetUserPropertyResultEntryDto(p.Name, true, "DRY RUN: would set.", null))
                    .ToList();

                return new SetDrawingUserPropertiesResultDto(
                    handleText,
                    drawing.Mark,
                    true,
                    true,
                    false,
                    false,
                    false,
                    plannedEntries,
                    null,
                    resolutions,
                    unitsNotes,
                    string.Format(
                        "DRY RUN: would set {0} propert{1}; nothing was modified.",
                        plannedEntries.Count,
                        plannedEntries.Count == 1 ? "y" : "ies"));
            }

            // Per-property Message says what the setter call answered
            var entries = new List<SetUserPropertyResultEntryDto>();
            var anySet = false;
            foreach (var property in plan.Properties)
            {
                try
                {
                    bool ok;
                    // The setter overload follows the planned type; the int and double values are
                    // read as present for their types, and any other type counts as rejected.
                    switch (property.Type)
                    {
                        case "string":
                            ok = drawing.SetUserProperty(property.Name, property.StringValue);
                            break;
                        case "int":
                            ok = drawing.SetUserProperty(property.Name, property.IntValue.Value);
                            break;
                        case "double":
                            ok = drawing.SetUserProperty(property.Name, property.DoubleValue.Value);
                            break;
                        default:
                            ok = false;
                            break;
                    }
                    entries.Add(new SetUserPropertyResultEntryDto(
                        property.Name,
                        ok,
                        ok
                            ? "Set."
                            : "Tekla rejected it: " + DrawingWrites.DescribeFailure(drawing, "SetUserProperty"),
                        null));
                    // anySet decides whether there is anything to commit; a property whose setter
                    // threw leaves it unchanged.
                    anySet = anySet || ok;
                }
                catch (Exception exc)
                {
                    entries.Add(new SetUserPropertyResultEntryDto(
                        property.Name,
                        false,
                        "SetUserProperty threw: " + exc.Message,
                        null));
                }
            }

            // When no setter succeeded nothing is committed or saved, and the per-property entries
            // explain each refusal.
            if (!anySet)
            {
                return new SetDrawingUserPropertiesResultDto(
                    handleText,
                    drawing.Mark,
                    false,
                    false,
                    false,
                    false,
                    false,
                    entries,
                    null,
                    resolutions,
                    unitsNotes,
                    "No properties were set (every SetUserProperty call returned false or threw).");
            }

            var commit = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_drawing_properties", save);
            var committed = commit.Committed;
            var saved = commit.Saved;
            // Close/reopen read-back proves the values survive persistence, not just the session cache
            var reopenVerified = false;
            List<SetUserPropertyResultEntryDto> verifiedEntries = null;
            // Read-back runs only after a requested save that succeeded: the drawing is closed
            // with saving and opened again, so values come from the stored drawing, not the
            // editor's copy. A failure in either step leaves reopenVerified false and no verified
            // entries.
            if (save && saved)
            {
                try
                {
                    reopenVerified =
                        handler.CloseActiveDrawing(true) &&
                        DrawingWrites.Activate(handler, drawing, true);
                }
                catch (Exception)
                {
                    reopenVerified = false;
                }
                if (reopenVerified)
                {
                    var reopenedDrawing = handler.GetActiveDrawing();
                    verifiedEntries = plan.Properties
                        .Select(p =>
                        {
                            if (reopenedDrawing == null)
                            {
                                return new SetUserPropertyResultEntryDto(
                                    p.Name, false, "No active drawing after reopening.", null);
                            }
                            var read = ReadDrawingUserProperty(reopenedDrawing, p.Name, p.Type);
                            // Expected and actual values are both turned into invariant-culture
                            // text and compared exactly; a double set to 2.5 must read back as
                            // "2.5", and a value the reopened drawing lacks never matches.
                            var expected = p.Type == "int" ? p.IntValue?.ToString(CultureInfo.InvariantCulture)
                                : p.Type == "double" ? p.DoubleValue?.ToString(CultureInfo.InvariantCulture)
                                : p.StringValue;
                            var actual = read.Type == "int" ? read.IntValue?.ToString(CultureInfo.InvariantCulture)
                                : read.Type == "double" ? read.DoubleValue?.ToString(CultureInfo.InvariantCulture)
                                : read.StringValue;
                            var match = read.HasValue && string.Equals(actual, expected, StringComparison.Ordinal);
                            return new SetUserPropertyResultEntryDto(
                                p.Name,
                                match,
                                match
                                    ? "Read back after reopen: '" + actual + "'."
                                    : "READ BACK AFTER REOPEN: '" + (actual ?? "(none)") + "', expected '" + expected + "' - the change may not have survived.",
                                null);
                        })
                        .ToList();
                }
            }

            // attempted counts every planned property, so a setter that threw counts against the
            // total as a failure.
            var attempted = entries.Count;
            var setCount = entries.Count(e => e.Success);
            return new SetDrawingUserPropertiesResultDto(
                handleText,
                drawing.Mark,
                false,
                anySet,
                committed,
                saved,
                reopenVerified,
                entries,
                verifiedEntries,
                resolutions,
                unitsNotes,
                string.Format(
                    "Set {0}/{1} propert{2}. CommitChanges returned {3}. ",
                    setCount,
                    attempted,
                    attempted == 1 ? "y" : "ies",
                    committed) +
                (save
                    ? (saved
                        ? (reopenVerified
                            ? "Saved, then closed and reopened to verify - see verifiedAfterReopen."
                            : "Saved, but closing and reopening to verify failed; close and reopen the drawing in Tekla to check it stuck.")
                        : "The properties were written" + (committed ? " and committed" : string.Empty) +
                          ", but the drawing could NOT be saved (" + commit.SaveError + "); save it in Tekla" +
                          " - do not repeat the write.")
                    : "The drawing was NOT saved (save=false)."));
        }

        /// <summary>
        /// Hides or shows drawing objects in the whole drawing or only in their view, commits once,
        /// saves if asked and reads IsHidden back per object. Targets come from explicit ids, from
        /// a walk for hidden objects, or from the editor's selection, and each target gets one
        /// result entry.
        /// </summary>
        public static SetDrawingVisibilityResultDto SetDrawingObjectVisibility(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            bool hidden,
            bool wholeDrawing,
            bool dryRun,
            bool save,
            bool showHidden = false,
            IReadOnlyList<int> ids = null)
        {
            string handleText;
            // The selection flag is always true here, so a drawingHandle naming a drawing that is
            // not open is refused, whichever way the targets are found.
            var drawing = ResolveDrawingForModify(handler, modelPath, handle, "changed", out handleText, dryRun, true);

            var results = new List<DrawingVisibilityChangeDto>();
            // Three ways to find the actual set: an explicit id list (the universal path), showHidden (every
            // hidden object a walk can see), or the current selection. ids and showHidden both walk the sheet
            // enumeration because selection excludes hidden objects, so a hidden object can only be REACHED by
            // id or by the hidden walk.
            List<DrawingObject> candidates;
            string source;
            // When ids are given the walk looks them up even if showHidden is set; source only
            // labels the result.
            if (showHidden || ids != null)
            {
                string walkNote;
                candidates = WalkForVisibilityTargets(drawing, ids, showHidden, results, out walkNote);
                source = showHidden ? "hidden" : "given";
                // The walk has already added a result for each requested id it did not find, so an
                // empty target list still returns those entries with the walk's note.
                if (candidates.Count == 0)
                {
                    return new SetDrawingVisibilityResultDto(
                        handleText,
                        drawing.Mark,
                        hidden,
                        dryRun,
                        false,
                        results,
                        (showHidden ? "No hidden object was found, so nothing was changed. " : "None of the given ids was found on the drawing, so nothing was changed. ") + walkNote,
                        false);
                }
            }
            else
            {
                candidates = ReadSelection(handler);
                source = "selected";
                if (candidates.Count == 0)
                {
                    return new SetDrawingVisibilityResultDto(
                        handleText,
                        drawing.Mark,
                        hidden,
                        dryRun,
                        false,
                        Array.Empty<DrawingVisibilityChangeDto>(),
                        "Nothing is selected in the drawing editor, so nothing was changed." +
                            " Select one or more objects in Tekla first, or give ids or showHidden=true" +
                            " (a hidden object cannot be selected).",
                        false);
                }
            }

            // Each modified object keeps its result slot and its IHideable for the read-back after the commit
            var applied = new List<(int Index, DrawingObject Obj, Tekla.Structures.Drawing.IHideable Hideable)>();
            foreach (var obj in candidates)
            {
                var type = obj.GetType().Name;
                var objId = DrawingViews.TryGetId(obj);
                var viewId = DrawingViews.TryGetViewId(obj);
                // An object that cannot be hidden is reported with a per-type message and is not
                // touched.
                if (!(obj is Tekla.Structures.Drawing.IHideable hideable))
                {
                    results.Add(new DrawingVisibilityChangeDto(type, objId, false, null, DrawingAnnotationValidation.NotHideableMessage(type, objId), viewId));
                    continue;
                }

                // Verified live (2026-10-08): a Text IMPLEMENTS IHideable, yet HideFromDrawing +
                // Modify leaves IsHidden false - no error, the text just stays visible. So do not
                // claim it hidden; direct the caller to the real path.
                if (obj is Text && hidden)
                {
                    results.Add(new DrawingVisibilityChangeDto(type, objId, false, false, TextNotHideable, viewId));
                    continue;
                }

                bool wasHidden;
                try
                {
                    wasHidden = hideable.Hideable.IsHidden;
                }
                catch (Exception exc)
                {
                    results.Add(new DrawingVisibilityChangeDto(type, objId, false, null, "Reading IsHidden threw: " + exc.Message, viewId));
                    continue;
                }

                // An object already at the wanted state counts as a success without any Modify, so
                // repeating a call changes nothing more.
                if (wasHidden == hidden)
                {
                    results.Add(new DrawingVisibilityChangeDto(type, objId, true, wasHidden, "Already at the wanted visibility.", viewId));
                    continue;
                }
                if (dryRun)
                {
                    results.Add(new DrawingVisibilityChangeDto(type, objId, true, wasHidden, "DRY RUN: would change.", viewId));
                    continue;
                }

                try
                {
                    var guts = hideable.Hideable;
                    // hidden with wholeDrawing calls HideFromDrawing, hidden alone
                    // HideFromDrawingView; showing picks ShowInDrawing or ShowInDrawingView the
                    // same way.
                    if (hidden)
                    {
                        if (wholeDrawing)
                        {
                            guts.HideFromDrawing();
                        }
                        else
                        {
                            guts.HideFromDrawingView();
                        }
                    }
                    else if (wholeDrawing)
                    {
                        guts.ShowInDrawing();
                    }
                    else
                    {
                        guts.ShowInDrawingView();
                    }

                    bool modified;
                    string modifyError = null;
                    try
                    {
                        // The hide or show call takes effect only once Modify stores the object; a
                        // false or throwing Modify reports the change as not stored.
                        modified = ((DatabaseObject)obj).Modify();
                        if (!modified)
                        {
                            modifyError = DrawingWrites.DescribeFailure(obj, "Modify");
                        }
                    }
                    catch (Exception exc)
                    {
                        modified = false;
                        modifyError = "Modify threw: " + exc.Message;
                    }
                    if (!modified)
                    {
                        results.Add(new DrawingVisibilityChangeDto(type, objId, false, wasHidden, "Tekla rejected the change: " + modifyError + " It was not stored.", viewId));
                        continue;
                    }
                    // results.Count is read before the Add, so Index is the slot this object's
                    // entry takes and the read-back can replace it in place.
                    applied.Add((results.Count, obj, hideable));
                    results.Add(new DrawingVisibilityChangeDto(type, objId, true, null, "Modified.", viewId));
                }
                catch (Exception exc)
                {
                    results.Add(new DrawingVisibilityChangeDto(type, objId, false, null, "Hide/Show threw: " + exc.Message, viewId));
                }
            }

            // Commit now, while the drawing is still active. One commit per tool call = one undo step.
            DrawingCommitResult commitResult = null;
            // One commit covers every changed object, made while this drawing is still active, so
            // the call forms one undo step.
            if (!dryRun && applied.Count > 0)
            {
                commitResult = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_drawing_display visibility", save);
                // Read IsHidden back after the commit instead of trusting the call: Tekla does not honour
                // visibility on every type and does not say so
                foreach (var item in applied)
                {
                    var slot = results[item.Index];
                    DrawingObject target = item.Obj;
                    Tekla.Structures.Drawing.IHideable hideableObj = item.Hideable;
                    bool nowHidden;
                    string readBackError;
                    if (!DrawingWrites.TryReadBack(target, () => hideableObj.Hideable.IsHidden, out nowHidden, out readBackError))
                    {
                        // A failed read-back keeps the slot's Success and its null HiddenAfter,
                        // replacing only the message.
                        results[item.Index] = slot with
                        {
                            Message = "Modified, but it could not be read back (" + readBackError + "); check it in Tekla."
                        };
                        continue;
                    }
                    // Success is overwritten with the read-back: Modify true but IsHidden
                    // unchanged reports a failure naming both values.
                    var persists = nowHidden == hidden;
                    results[item.Index] = slot with
                    {
                        Success = persists,
                        HiddenAfter = nowHidden,
                        Message = persists
                            ? "Changed; IsHidden read back from the drawing database." +
                              (hidden ? " A hidden object drops out of the drawing selection: to show it again use ids with this id, or showHidden=true." : string.Empty)
                            : string.Format(
                                "Called {0} and Modify succeeded, but IsHidden reads {1} from the drawing database afterwards, not the requested {2}",
                                hidden ? "Hide" : "Show",
                                nowHidden,
                                hidden)
                              + (target is Text ? ": Tekla does not store visibility for a Text (seen live for hiding)." : ".")
                    };
                }
            }

            // The summary counts successful entries against all entries, including not-hideable
            // and not-found ones.
            var changedCount = results.Count(r => r.Success);
            var message = dryRun
                ? string.Format("DRY RUN: {0} of {1} {2} object(s) would change; nothing was modified.", changedCount, results.Count, source)
                : string.Format("{0}/{1} {2} object(s) report the requested visibility, read back from the drawing database after the commit. ", changedCount, results.Count, source) +
                  (commitResult == null ? "Nothing needed saving." : commitResult.Describe());
            return new SetDrawingVisibilityResultDto(
                handleText,
                drawing.Mark,
                hidden,
                dryRun,
                commitResult?.Saved ?? false,
                results,
                message,
                commitResult?.Committed ?? false);
        }

        /// <summary>
        /// Finds the drawing's objects for a show or hide, by walking the sheet's own object enumeration (which
        /// includes hidden objects) rather than taking only what is currently selected. ids, when given, selects
        /// exactly those objects (the universal path); otherwise showHidden selects every IHideable whose
        /// IsHidden is true. Returns the targets and reports which requested ids were not found.
        /// </summary>
        private static List<DrawingObject> WalkForVisibilityTargets(
            Tekla.Structures.Drawing.Drawing drawing,
            IReadOnlyList<int> ids,
            bool showHidden,
            List<DrawingVisibilityChangeDto> results,
            out string note)
        {
            // wanted is null on the hidden walk; duplicate ids in the request collapse into one.
            var wanted = ids == null ? null : new HashSet<int>(ids);
            var targets = new List<DrawingObject>();
            var foundIds = new HashSet<int>();
            // Like the object listing, the walk takes one budget item per enumerated object and
            // stops when refused, keeping what it found so far.
            var budget = new ItemTimeBudget(VisibilityScanCap, VisibilityScanTimeBudget);
            var walked = 0;
            var hiddenFound = 0;
            string stopped = null;
            try
            {
                var enumerator = drawing.GetSheet().GetAllObjects();
                // Instances are selected only on the hidden walk, not when looking up given ids
                enumerator.SelectInstances = wanted == null;
                while (enumerator.MoveNext())
                {
                    if (!budget.TryTakeItem())
                    {
                        stopped = "the walk stopped after " + walked.ToString(CultureInfo.InvariantCulture) + " objects (cap "
                                  + VisibilityScanCap.ToString(CultureInfo.InvariantCulture) + " or "
                                  + VisibilityScanTimeBudget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s)";
                        break;
                    }
                    var obj = enumerator.Current;
                    if (obj == null)
                    {
                        continue;
                    }
                    // walked counts non-null objects only and feeds the notes below.
                    walked++;
                    var objId = DrawingViews.TryGetId(obj);

                    if (wanted != null)
                    {
                        // id path: select by the requested id, stop once every requested id is found.
                        if (!objId.HasValue)
                        {
                            continue;
                        }
                        var value = objId.Value;
                        // Ids not asked for, and a second object with an id already found, are
                        // passed over.
                        if (!wanted.Contains(value) || !foundIds.Add(value))
                        {
                            continue;
                        }
                        string selectError;
                        // Each found object is passed to TrySelect; its error is ignored and the
                        // object is a target either way.
                        DrawingWrites.TrySelect(obj, out selectError);
                        targets.Add(obj);
                        // Once every requested id is found the walk ends, so a short id list on a
                        // large drawing stops early.
                        if (foundIds.Count == wanted.Count)
                        {
                            break;
                        }
                        continue;
                    }

                    // showHidden path: select every object that reports itself hidden.
                    var hideable = obj as Tekla.Structures.Drawing.IHideable;
                    if (hideable == null)
                    {
                        continue;
                    }
                    // Each id is checked once on the hidden walk; an object without a readable id
                    // is checked every time it is met.
                    if (objId.HasValue && !foundIds.Add(objId.Value))
                    {
                        continue;
                    }
                    try
                    {
                        if (hideable.Hideable.IsHidden)
                        {
                            hiddenFound++;
                            targets.Add(obj);
                        }
                    }
                    catch (Exception)
                    {
                        // A type whose IHideable read throws is not a hidden object we can report; skip it.
                    }
                }
            }
            catch (Exception exc)
            {
                stopped = "the walk failed (" + exc.GetType().Name + ": " + exc.Message + ")";
            }
            // Every requested id not found gets its own failed result with type "?", and when the
            // walk stopped early that reason is added, since the id may lie past the stop.
            if (wanted != null)
            {
                foreach (var missing in wanted.Where(id => !foundIds.Contains(id)))
                {
                    results.Add(new DrawingVisibilityChangeDto(
                        "?",
                        missing,
                        false,
                        null,
                        "Not found on the drawing: a drawing object's id can change when the drawing is closed and reopened (seen live for an assembly drawing's marks); read the current ids with obdedor_get_drawing_objects." +
                            (stopped == null ? string.Empty : " " + stopped + "."),
                        null));
                }
                // Example note: "2 of 3 id(s) found in 480 object(s) walked."
                note = foundIds.Count.ToString(CultureInfo.InvariantCulture) + " of " + wanted.Count.ToString(CultureInfo.InvariantCulture) +
                    " id(s) found in " + walked.ToString(CultureInfo.InvariantCulture) + " object(s) walked" + (stopped == null ? "." : "; " + stopped + ".");
            }
            else
            {
                note = hiddenFound.ToString(CultureInfo.InvariantCulture) + " hidden object(s) among " + walked.ToString(CultureInfo.InvariantCulture) +
                    " walked" + (stopped == null ? "." : "; " + stopped + ".") +
                    " (A hidden Part IS enumerated by GetAllObjects, verified live 2026-10-08, so showHidden finds every hidden object of the kinds Tekla can hide.)";
            }
            return targets;
        }

        /// <summary>
        /// Sets the text of the Text objects selected in the drawing editor. TextString is the displayed
        /// text including any formatting codes that are part of the string. Each change is committed and
        /// TextString is read back from the drawing database afterwards.
        /// </summary>
        public static SetDrawingTextResultDto SetDrawingText(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            string text,
            bool dryRun,
            bool save)
        {
            string handleText;
            // As with visibility, this is selection-based, so the target must be the drawing open
            // in the editor.
            var drawing = ResolveDrawingForModify(handler, modelPath, handle, "changed", out handleText, dryRun, true);

            var selection = ReadSelection(handler);
            // Only Text objects in the selection are edited; other selected types are ignored and
            // only counted in the refusal when no Text is selected.
            var selectedTexts = selection.OfType<Tekla.Structures.Drawing.Text>().ToList();
            if (selectedTexts.Count == 0)
            {
                // Say plainly when nothing editable is selected and what IS selected instead.
                var refusal = selection.Count == 0
                    ? "Nothing is selected in the drawing editor, so nothing was changed. Select one or more Text objects in Tekla first."
                    : string.Format(
                        "{0} object(s) are selected, but none is a Text object (obdedor_get_drawing_objects selected=true shows their types) - this tool only edits Text.TextString.",
                        selection.Count);
                return new SetDrawingTextResultDto(
                    handleText,
                    drawing.Mark,
                    dryRun,
                    false,
                    Array.Empty<DrawingTextChangeDto>(),
                    refusal,
                    false);
            }

            var results = new List<DrawingTextChangeDto>();
            // The result slot and the Text of every modified object
            var applied = new List<(int Index, Tekla.Structures.Drawing.Text Text)>();

            foreach (var selected in selectedTexts)
            {
                var objId = DrawingViews.TryGetId(selected);
                var viewId = DrawingViews.TryGetViewId(selected);
                string before;
                try
                {
                    before = selected.TextString;
                }
                catch (Exception exc)
                {
                    results.Add(new DrawingTextChangeDto(objId, false, null, null, "Reading TextString threw: " + exc.Message, viewId));
                    continue;
                }
                // An exact, case-sensitive match needs no Modify, and a dry-run entry reports the
                // requested text as its after value.
                if (string.Equals(before, text, StringComparison.Ordinal))
                {
                    results.Add(new DrawingTextChangeDto(objId, true, before, before, "Already has this text.", viewId));
                    continue;
                }
                if (dryRun)
                {
                    results.Add(new DrawingTextChangeDto(objId, true, before, text, "DRY RUN: would change.", viewId));
                    continue;
                }
                try
                {
                    selected.TextString = text;
                    // Only a Modify that returns true queues the object for commit and read-back;
                    // its after value stays null until the read-back fills it.
                    if (selected.Modify())
                    {
                        applied.Add((results.Count, selected));
                        results.Add(new DrawingTextChangeDto(objId, true, before, null, "Modified.", viewId));
                    }
                    else
                    {
                        results.Add(new DrawingTextChangeDto(objId, false, before, before, "Tekla rejected the change: " + DrawingWrites.DescribeFailure(selected, "Modify"), viewId));
                    }
                }
                catch (Exception exc)
                {
                    results.Add(new DrawingTextChangeDto(objId, false, before, before, "Modify threw: " + exc.Message, viewId));
                }
            }

            DrawingCommitResult commitResult = null;
            if (!dryRun && applied.Count > 0)
            {
                // As with visibility, one commit covers every changed Text.
                commitResult = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_drawing_text", save);
                // Read TextString back after the commit
                foreach (var item in applied)
                {
                    var slot = results[item.Index];
                    var target = item.Text;
                    string readBack;
                    string readBackError;
                    // The lambda reads TextString from the same Text object after the commit; a
                    // failed read keeps Success and replaces only the message.
                    if (!DrawingWrites.TryReadBack(target, () => target.TextString, out readBack, out readBackError))
                    {
                        results[item.Index] = slot with
                        {
                            Message = "Modified, but it could not be read back (" + readBackError + "); check it in Tekla."
                        };
                        continue;
                    }
                    // The read-back must equal the requested text exactly, so any change Tekla
                    // made to the string shows up as a failure with the stored text in After.
                    var matches = string.Equals(readBack, text, StringComparison.Ordinal);
                    results[item.Index] = slot with
                    {
                        Success = matches,
                        After = readBack,
                        Message = matches
                            ? "Changed; text read back from the drawing database."
                            : "Modify succeeded, but the drawing database reads back a different text (see after).",
                    };
                }
            }

            var changedCount = results.Count(r => r.Success);
            var message = dryRun
                ? string.Format("DRY RUN: {0} of {1} selected Text object(s) would change; nothing was modified.", changedCount, results.Count)
                : string.Format("{0}/{1} selected Text object(s) have the requested text, read back from the drawing database after the commit. ", changedCount, results.Count) +
                  (commitResult == null ? "Nothing needed saving." : commitResult.Describe());
            return new SetDrawingTextResultDto(
                handleText,
                drawing.Mark,
                dryRun,
                commitResult?.Saved ?? false,
                results,
                message,
                commitResult?.Committed ?? false);
        }

        /// <summary>
        /// Copies the whole current selection into a list in enumeration order, before any change
        /// is made to it.
        /// </summary>
        internal static List<DrawingObject> ReadSelection(DrawingHandler handler)
        {
            var results = new List<DrawingObject>();
            var enumerator = handler.GetDrawingObjectSelector().GetSelected();
            while (enumerator.MoveNext())
            {
                results.Add(enumerator.Current);
            }
            return results;
        }

        /// <summary>
        /// Saves the open drawing in place; no drawing open is reported as an unsuccessful result,
        /// not as an error.
        /// </summary>
        public static ActiveDrawingActionResultDto SaveActiveDrawing(DrawingHandler handler)
        {
            var active = handler.GetActiveDrawing();
            if (active == null)
            {
                return new ActiveDrawingActionResultDto(
                    false,
                    null,
                    null,
                    "No drawing is open in the drawing editor; nothing to save.");
            }

            var success = handler.SaveActiveDrawing();
            if (success)
            {
                // Only a successful save is reported to the switch guard, by drawing id.
                DrawingSwitchGuard.NoteSaved(DrawingIndex.GetId(active));
            }
            return new ActiveDrawingActionResultDto(
                success,
                active.Mark,
                active.Name,
                success ? "Drawing saved." : "SaveActiveDrawing returned false.");
        }

        /// <summary>
        /// Updates the listed drawings one by one through RunPerDrawing, refusing the whole batch
        /// while a drawing is open in the editor.
        /// </summary>
        public static BulkDrawingActionResultDto UpdateDrawings(
            DrawingHandler handler,
            string modelPath,
            IReadOnlyList<ParsedDrawingHandle> handles,
            bool includeIssuedOrLocked,
            bool dryRun,
            NumberingPrecheck numbering = null)
        {
            // Updating mutates the ACTIVE drawing, and running it while one is open raised an unhandled COM error instead of an honest answer
            // (live, 2026-10-08); say so plainly and say how to proceed.
            var open = handler.GetActiveDrawing();
            if (open != null)
            {
                throw new ArgumentException(
                    "refused: a drawing ('" + open.Mark +
                    "') is open in the drawing editor; drawings cannot be updated while one is open. Save and" +
                    " close it first (obdedor_active_drawing action=close, which saves) and call" +
                    " obdedor_update_or_issue_drawings (action=update) again. No drawing was updated.");
            }

            // includeIssuedOrLocked switches off the protected-state skip; otherwise an issued,
            // locked or frozen drawing is skipped with the reason from DescribeProtectedState.
            return RunPerDrawing(
                handler,
                modelPath,
                handles,
                drawing => includeIssuedOrLocked ? null : DescribeProtectedState(drawing, "update"),
                (context, drawing) => context.Handler.UpdateDrawing(drawing),
                dryRun,
                "updated",
                numbering);
        }

        /// <summary>
        /// Deletes the listed drawings; this path has no dry run and no numbering precheck. The
        /// open drawing is read once before the loop, and that drawing is skipped wherever it
        /// appears in the list.
        /// </summary>
        public static BulkDrawingActionResultDto DeleteDrawings(
            DrawingHandler handler,
            string modelPath,
            IReadOnlyList<ParsedDrawingHandle> handles,
            bool includeIssuedOrLocked)
        {
            var open = handler.GetActiveDrawing();
            // 0 stands for no open drawing; the skip test needs a positive id, so it then never
            // matches.
            var activeId = open == null ? 0 : DrawingIndex.GetId(open);
            var activeMark = open?.Mark;

            return RunPerDrawing(
                handler,
                modelPath,
                handles,
                drawing =>
                {
                    // Deleting an open drawing is rejected anyway; a precise skip reason beats a generic failure
                    if (activeId > 0 && DrawingIndex.GetId(drawing) == activeId)
                    {
                        return "Skipped: the drawing ('" + activeMark + "') is currently open in the drawing editor and cannot be"
                            + " deleted. Close it first (obdedor_active_drawing action=close), then delete it.";
                    }
                    return includeIssuedOrLocked ? null : DescribeProtectedState(drawing, "delete");
                },
                (context, drawing) =>
                {
                    var id = DrawingIndex.GetId(drawing);
                    var deleted = drawing.Delete();
                    if (deleted)
                    {
                        // A deleted drawing is evicted from the call's index only when Delete
                        // succeeded.
                        DrawingIndex.Evict(context, id);
                    }
                    return deleted;
                });
        }

        /// <summary>
        /// Issues the listed drawings, skipping any already issued; locked or frozen state is not
        /// checked here.
        /// </summary>
        public static BulkDrawingActionResultDto IssueDrawings(
            DrawingHandler handler,
            string modelPath,
            IReadOnlyList<ParsedDrawingHandle> handles,
            bool dryRun,
            NumberingPrecheck numbering = null)
        {
            return RunPerDrawing(
                handler,
                modelPath,
                handles,
                drawing => drawing.IsIssued ? "Skipped: the drawing is already issued." : null,
                (context, drawing) => context.Handler.IssueDrawing(drawing),
                dryRun,
                "issued",
                numbering);
        }

        /// <summary>
        /// Unissues the listed drawings, skipping any that are not issued.
        /// </summary>
        public static BulkDrawingActionResultDto UnissueDrawings(
            DrawingHandler handler,
            string modelPath,
            IReadOnlyList<ParsedDrawingHandle> handles,
            bool dryRun)
        {
            return RunPerDrawing(
                handler,
                modelPath,
                handles,
                drawing => drawing.IsIssued ? null : "Skipped: the drawing is not issued.",
                (context, drawing) => context.Handler.UnissueDrawing(drawing),
                dryRun,
                "unissued");
        }

        /// <summary>
        /// Lists which protected states a drawing is in, or null when none. A drawing both issued
        /// and frozen gives "Skipped: the drawing is issued, frozen. Pass
        /// includeIssuedOrLocked=true to update issued/locked/frozen drawings."
        /// </summary>
        private static string DescribeProtectedState(Tekla.Structures.Drawing.Drawing drawing, string verb)
        {
            var states = new List<string>();
            if (drawing.IsIssued)
            {
                states.Add("issued");
            }
            if (drawing.IsLocked)
            {
                states.Add("locked");
            }
            if (drawing.IsFrozen)
            {
                states.Add("frozen");
            }
            if (states.Count == 0)
            {
                return null;
            }
            return "Skipped: the drawing is " + string.Join(", ", states) +
                ". Pass includeIssuedOrLocked=true to " + verb + " issued/locked/frozen drawings.";
        }

        // pastTense names the per-item success state ("updated", "issued", "unissued") so a dry run
        // reads "would be ..." instead of committing to a change that was never made
        private static BulkDrawingActionResultDto RunPerDrawing(
            DrawingHandler handler,
            string modelPath,
            IReadOnlyList<ParsedDrawingHandle> handles,
            Func<Tekla.Structures.Drawing.Drawing, string> skipReason,
            Func<DrawingCallContext, Tekla.Structures.Drawing.Drawing, bool> action,
            bool dryRun = false,
            string pastTense = "changed",
            NumberingPrecheck numbering = null)
        {
            var context = DrawingIndex.BeginCall(handler, modelPath);
            var results = new List<DrawingActionResultDto>(handles.Count);
            var succeeded = 0;
            var failed = 0;
            var skippedCount = 0;

            foreach (var handle in handles)
            {
                string mark = null;
                try
                {
                    // The numbering precheck answers before any resolve or change
                    var preSkip = numbering?.SkipFor(handle);
                    if (preSkip != null)
                    {
                        // A precheck skip uses the mark the precheck recorded, since the drawing
                        // is never resolved.
                        results.Add(new DrawingActionResultDto(handle.Handle, false, numbering.MarkOf(handle), preSkip, true));
                        skippedCount++;
                        continue;
                    }
                    var drawing = DrawingIndex.Resolve(context, handle);
                    mark = drawing.Mark;
                    var skip = skipReason == null ? null : skipReason(drawing);
                    if (skip != null)
                    {
                        results.Add(new DrawingActionResultDto(handle.Handle, false, mark, skip, true));
                        skippedCount++;
                        continue;
                    }
                    if (dryRun)
                    {
                        // A dry run counts as a success and says what would happen, for example
                        // "Dry run: would be issued.".
                        results.Add(new DrawingActionResultDto(handle.Handle, true, mark, "Dry run: would be " + pastTense + ".", false));
                        succeeded++;
                        continue;
                    }
                    // A false from the action becomes a failure with a generic message; exceptions
                    // carry their own.
                    var ok = action(context, drawing);
                    results.Add(new DrawingActionResultDto(handle.Handle, ok, mark, ok ? null : "Operation returned false.", false));
                    if (ok)
                    {
                        succeeded++;
                    }
                    else
                    {
                        failed++;
                    }
                }
                catch (Exception exc)
                {
                    results.Add(new DrawingActionResultDto(handle.Handle, false, mark, exc.Message, false));
                    failed++;
                }
            }

            // The precheck's note for the whole list is attached to the batch result when a
            // precheck was given.
            return new BulkDrawingActionResultDto(results, succeeded, failed, skippedCount, dryRun, numbering?.Note(handles));
        }

        /// <summary>
        /// Resolves the listed drawings within a time budget and asks Tekla which of them are unnumbered,
        /// so a write can skip those. Any failure gives a precheck that is not available.
        /// </summary>
        public static NumberingPrecheck PrecheckNumbering(
            DrawingHandler handler,
            string modelPath,
            IReadOnlyList<ParsedDrawingHandle> handles)
        {
            try
            {
                var context = DrawingIndex.BeginCall(handler, modelPath);
                var clock = Stopwatch.StartNew();
                var drawings = new List<Tekla.Structures.Drawing.Drawing>(handles.Count);
                var marks = new Dictionary<int, string>();
                var unresolved = 0;
                var budgetDropped = 0;
                foreach (var handle in handles)
                {
                    // The time budget is checked before each resolve. If it runs out after 7 of 10
                    // handles, the last 3 are counted both as unresolved and as dropped by the
                    // budget, and never resolved.
                    if (clock.Elapsed > NumberingPrecheckResolveBudget)
                    {
                        // Past the budget the rest count as unresolved and not checked
                        unresolved++;
                        budgetDropped++;
                        continue;
                    }
                    try
                    {
                        var drawing = DrawingIndex.Resolve(context, handle);
                        drawings.Add(drawing);
                        // Marks are keyed by the handle's drawing id, so the precheck can name a
                        // skipped drawing later without resolving it again.
                        marks[handle.DrawingId] = drawing.Mark;
                    }
                    catch (Exception)
                    {
                        // Unresolvable handles surface as per-item failures downstream; counting one
                        // as "not numbered" would skip a drawing the write needs
                        unresolved++;
                    }
                }
                // Tekla is asked only when at least one drawing resolved; otherwise the unnumbered
                // list is empty.
                var unnumberedIds = drawings.Count == 0
                    ? new List<int>()
                    : NumberingPrecheckIds(drawings);
                return NumberingPrecheck.Decide(handles, marks, unnumberedIds, unresolved, budgetDropped);
            }
            catch (Exception exc)
            {
                return NumberingPrecheck.NotAvailable(exc.Message);
            }
        }

        /// <summary>
        /// The batch tools' stand-in for an omitted drawingHandles: every selected Document Manager
        /// row, in list order, capped by the caller's per-call maximum.
        /// </summary>
        public static IReadOnlyList<ParsedDrawingHandle> ReadSelectedDrawings(
            DrawingHandler handler,
            string modelPath,
            int max,
            string tool)
        {
            var context = DrawingIndex.BeginCall(handler, modelPath);
            var handles = new List<ParsedDrawingHandle>();
            var seenIds = new HashSet<int>();
            var unreadable = 0;
            var enumerator = handler.GetDrawingSelector().GetSelected();
            while (enumerator.MoveNext())
            {
                var drawing = enumerator.Current;
                if (drawing == null)
                {
                    continue;
                }
                var id = DrawingIndex.GetId(drawing);
                // A selected row without a positive id cannot become a handle, so it is counted as
                // unreadable.
                if (id <= 0)
                {
                    unreadable++;
                    continue;
                }
                // Duplicates are dropped before the cap check, so a drawing listed twice counts
                // once.
                if (!seenIds.Add(id))
                {
                    continue;
                }
                // The whole call fails as soon as one more distinct drawing than max is met; with
                // max 20 and 21 distinct selected drawings it throws on the 21st and returns
                // nothing.
                if (handles.Count >= max)
                {
                    throw new ArgumentException(string.Format(
                        "drawingHandles was omitted and more than {0} drawings are selected in Document" +
                        " Manager, more than {1} takes per call. Select fewer or pass drawingHandles." +
                        " Nothing was done.",
                        max,
                        tool));
                }
                // Register gives the drawing's handle text, or null when it cannot make one; the
                // text is parsed back into a handle for the batch tools.
                var handleText = DrawingIndex.Register(context, drawing);
                if (handleText != null)
                {
                    handles.Add(DrawingHandles.Parse(handleText));
                }
                else
                {
                    unreadable++;
                }
            }
            // With nothing usable, the message tells an empty selection apart from one whose rows
            // could not be read.
            if (handles.Count == 0)
            {
                throw new ArgumentException(unreadable == 0
                    ? "drawingHandles was omitted and no drawing is selected in Document Manager. Pass" +
                        " drawingHandles (obdedor_find_drawings) or select drawings in the Document Manager list." +
                        " Nothing was done."
                    : string.Format(
                        "drawingHandles was omitted and the {0} drawing(s) selected in Document Manager could" +
                        " not be read (no id or handle). Pass drawingHandles (obdedor_find_drawings). Nothing was" +
                        " done.",
                        unreadable));
            }
            return handles;
        }

        /// <summary>
        /// Turns the identifiers Tekla reports for the unnumbered drawings among those given into
        /// plain ids.
        /// </summary>
        private static List<int> NumberingPrecheckIds(
            List<Tekla.Structures.Drawing.Drawing> drawings)
        {
            // Id VALUES only: NumberingPrecheck collects every returned id and needs no more
            var ids = new List<int>();
            var drawingIdentifiers = Tekla.Structures.Drawing.Drawing.GetIdsOfUnnumberedDrawings(drawings);
            foreach (var identifier in drawingIdentifiers)
            {
                ids.Add(identifier.ID);
            }
            return ids;
        }

        /// <summary>
        /// Creates a single-part drawing of the part with the given settings name, on a chosen
        /// sheet when SheetNumber is set. The probe finds an existing single-part drawing of the
        /// same part id, or else one whose mark matches the position mark.
        /// </summary>
        public static CreateDrawingResultDto CreatePartDrawing(
            DrawingHandler handler,
            string modelPath,
            Tekla.Structures.Identifier partIdentifier,
            string attributes,
            bool openAfterCreate,
            string positionMark = null,
            CreateDrawingOptions options = null)
        {
            // The attributes argument always overrides any Attributes in options, and the factory
            // reads SheetNumber from the merged options.
            var effective = (options ?? CreateDrawingOptions.Default) with { Attributes = attributes };
            return CreateDrawing(
                handler,
                modelPath,
                () => effective.SheetNumber is int existingSheet
                    ? new SinglePartDrawing(partIdentifier, existingSheet, attributes)
                    : new SinglePartDrawing(partIdentifier, attributes),
                openAfterCreate,
                new ExistingDrawingProbe(
                    "single part",
                    positionMark,
                    d => d is SinglePartDrawing sp
                        && sp.PartIdentifier?.ID == partIdentifier.ID,
                    d => d is SinglePartDrawing,
                    d => (d as SinglePartDrawing)?.SheetNumber),
                effective);
        }

        /// <summary>
        /// Creates an assembly drawing the same way, matching existing assembly drawings by
        /// assembly id and then by position mark.
        /// </summary>
        public static CreateDrawingResultDto CreateAssemblyDrawing(
            DrawingHandler handler,
            string modelPath,
            Tekla.Structures.Identifier assemblyIdentifier,
            string attributes,
            bool openAfterCreate,
            string positionMark = null,
            CreateDrawingOptions options = null)
        {
            var effective = (options ?? CreateDrawingOptions.Default) with { Attributes = attributes };
            return CreateDrawing(
                handler,
                modelPath,
                () => effective.SheetNumber is int existingSheet
                    ? new AssemblyDrawing(assemblyIdentifier, existingSheet, attributes)
                    : new AssemblyDrawing(assemblyIdentifier, attributes),
                openAfterCreate,
                new ExistingDrawingProbe(
                    "assembly",
                    positionMark,
                    d => d is AssemblyDrawing ad
                        && ad.AssemblyIdentifier?.ID == assemblyIdentifier.ID,
                    d => d is AssemblyDrawing,
                    d => (d as AssemblyDrawing)?.SheetNumber),
                effective);
        }

        /// <summary>
        /// Creates a cast-unit drawing. castUnitById selects Tekla's creation type: false = by
        /// position mark (cast unit position number), true = by cast unit identifier (model id).
        /// </summary>
        public static CreateDrawingResultDto CreateCastUnitDrawing(
            DrawingHandler handler,
            string modelPath,
            Tekla.Structures.Identifier castUnitIdentifier,
            string attributes,
            bool openAfterCreate,
            bool castUnitById,
            string positionMark = null,
            CreateDrawingOptions options = null)
        {
            var effective = (options ?? CreateDrawingOptions.Default) with { Attributes = attributes };
            // castUnitById chooses Tekla's creation type; the same identifier is passed either
            // way.
            var type = castUnitById
                ? CastUnitDrawing.CastUnitDrawingCreationType.ByCastUnitIdentifier
                : CastUnitDrawing.CastUnitDrawingCreationType.ByCastUnitPositionNumber;
            return CreateDrawing(
                handler,
                modelPath,
                () => effective.SheetNumber is int existingSheet
                    ? new CastUnitDrawing(castUnitIdentifier, type, existingSheet, attributes)
                    : new CastUnitDrawing(castUnitIdentifier, type, attributes),
                openAfterCreate,
                new ExistingDrawingProbe(
                    "cast unit",
                    castUnitById ? null : positionMark,
                    d => d is CastUnitDrawing cu
                        && cu.CastUnitIdentifier?.ID == castUnitIdentifier.ID,
                    d => d is CastUnitDrawing,
                    d => (d as CastUnitDrawing)?.SheetNumber),
                effective);
        }

        // First drawing of the wanted type whose object matches, probed across every listed drawing.
        // sheet narrows the probe to one sheet of that object. When no drawing of the object itself is
        // found, the first drawing whose mark matches the position mark is returned instead.
        private static Tekla.Structures.Drawing.Drawing FindExistingDrawing(
            DrawingHandler handler,
            ExistingDrawingProbe probe,
            int? sheet = null)
        {
            // The first mark match is remembered, but an exact object match found later still
            // wins; the mark match is returned only when no drawing of the object itself is found.
            Tekla.Structures.Drawing.Drawing markMatch = null;
            var drawings = DrawingIndex.ListDrawings(handler);
            while (drawings.MoveNext())
            {
                var drawing = drawings.Current;
                if (drawing == null || !probe.SameType(drawing))
                {
                    continue;
                }
                // With a sheet asked for, drawings on any other sheet are ignored; a drawing whose
                // sheet cannot be read counts as sheet 1.
                if (sheet is int wantedSheet && SheetOf(probe, drawing) != wantedSheet)
                {
                    continue;
                }
                if (probe.SameObject(drawing))
                {
                    return drawing;
                }
                if (markMatch == null && probe.PositionMark != null &&
                    SameMark(drawing.Mark, probe.PositionMark))
                {
                    markMatch = drawing;
                }
            }
            return markMatch;
        }

        /// <summary>
        /// Normalises a drawing's sheet number for comparison: a null, zero, negative or unreadable
        /// value becomes 1.
        /// </summary>
        private static int SheetOf(ExistingDrawingProbe probe, Tekla.Structures.Drawing.Drawing drawing)
        {
            try
            {
                var reported = probe.SheetOf(drawing);
                return reported is int sheetNumber && sheetNumber > 0 ? sheetNumber : 1;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        // Tekla marks a drawing "[position]" or "[position] n" when the same mark already has a
        // drawing (verified live, 2026-10-08); bracket stripping and spacing are tolerated
        private static bool SameMark(string drawingMark, string positionMark)
        {
            // Surrounding brackets and spaces are removed before comparing: "[B-12]" matches B-12
            // exactly, and "B-12 2" matches through the prefix "B-12 ". The comparison is
            // case-sensitive.
            var bare = (drawingMark ?? string.Empty).Trim().TrimStart('[').TrimEnd(']').Trim();
            return string.Equals(bare, positionMark, StringComparison.Ordinal) ||
                   bare.StartsWith(positionMark + " ", StringComparison.Ordinal);
        }

        // A confirmation request passes through to the caller instead of becoming a failed result
        private static bool IsConfirmRequest(Exception ex)
        {
            return ex is ConfirmRequiredException;
        }

        /// <summary>
        /// Creates a drawing from the factory after the checks, optionally deleting an existing one
        /// first, then registers and optionally opens it. Failures before the drawing exists come
        /// back as unsuccessful results carrying deletionNote; a confirmation request is the one
        /// exception that leaves the method.
        /// </summary>
        private static CreateDrawingResultDto CreateDrawing(
            DrawingHandler handler,
            string modelPath,
            Func<Tekla.Structures.Drawing.Drawing> factory,
            bool openAfterCreate,
            ExistingDrawingProbe probe,
            CreateDrawingOptions options)
        {
            DrawingCallContext context;
            Tekla.Structures.Drawing.Drawing created;
            // Stated alongside every outcome so the single result answers "was my old drawing deleted, and did a new
            // one take its place" without the caller inferring from failure text alone.
            string deletionNote = null;
            try
            {
                context = DrawingIndex.BeginCall(handler, modelPath);
                var open = handler.GetActiveDrawing();
                // Creation refuses while any drawing is open, before any lookup or delete happens.
                if (open != null)
                {
                    // Tekla cannot create a new drawing while one is open (live, 2026-10-08); refuse and create nothing.
                    return new CreateDrawingResultDto(
                        false,
                        null,
                        null,
                        null,
                        "A drawing ('" + open.Mark +
                        "') is open in the drawing editor; Tekla cannot create drawings while one is open." +
                        " Save and close it first (obdedor_active_drawing action=close)." +
                        (options.Replace ? " Nothing was deleted." : string.Empty),
                        null,
                        null,
                        null);
                }

                // Replace runs before creation: find the drawing for this object and sheet, refuse
                // it if issued, locked or frozen, ask for confirmation, then delete it and evict
                // it from the call's index.
                if (options.Replace)
                {
                    ToolProgress.Percent(15, "Finding the drawing to replace");
                    // Replace removes the existing drawing for the same object first, so re-running with a different
                    // settings name is a clean retry. The probe is narrowed to the wanted sheet, so replacing one
                    // sheet never deletes a sibling on another sheet.
                    var existing = FindExistingDrawing(handler, probe, options.SheetNumber ?? 1);
                    if (existing != null)
                    {
                        var existingHandle = DrawingIndex.Register(context, existing);
                        var label = "'" + existing.Mark + "' \"" + existing.Name + "\"" +
                            (existingHandle == null ? string.Empty : " (" + existingHandle + ")");
                        var guards = new List<string>();
                        if (existing.IsIssued)
                        {
                            guards.Add("issued");
                        }
                        if (existing.IsLocked)
                        {
                            guards.Add("locked");
                        }
                        if (existing.IsFrozen)
                        {
                            guards.Add("frozen");
                        }
                        // A protected drawing stops the whole call before any confirmation is
                        // asked, and its handle is returned with the refusal.
                        if (guards.Count > 0)
                        {
                            return new CreateDrawingResultDto(
                                false,
                                null,
                                existing.Mark,
                                existing.Name,
                                "refused: the drawing " + label + " is " + string.Join(", ", guards) +
                                ", so it is not replaced. Unlock, unfreeze or unissue it in Tekla, or" +
                                " create another sheet beside it with sheetNumber. Nothing was deleted" +
                                " or created.",
                                null,
                                existingHandle,
                                null);
                        }
                        // The confirm option, or a user confirmation covering one
                        // "deleteDrawings", lets the delete go ahead; otherwise
                        // ConfirmRequiredException leaves the method through the exception filter
                        // below.
                        if (!options.Confirm && !ConfirmedByUser.Covers("deleteDrawings", 1))
                        {
                            throw new ConfirmRequiredException(
                                ReplaceRefusal,
                                "deleteDrawings",
                                1,
                                "Delete drawings",
                                "Permanently delete the " + probe.Kind + " drawing " + label +
                                " and create it again with the settings '" + options.Attributes + "'?" +
                                " Its manual edits are lost; a deleted drawing cannot be restored here.");
                        }
                        ToolProgress.Percent(25, "Deleting " + existing.Mark);
                        // The id is read before Delete, since the index entry is evicted by id
                        // afterwards.
                        var removedId = DrawingIndex.GetId(existing);
                        var deleted = existing.Delete();
                        if (!deleted)
                        {
                            return new CreateDrawingResultDto(
                                false,
                                null,
                                existing.Mark,
                                existing.Name,
                                "The drawing " + label + " could not be deleted (" +
                                    DrawingWrites.DescribeFailure(existing, "Delete") +
                                    "), so it was not replaced. Nothing was created.",
                                null,
                                existingHandle,
                                null);
                        }
                        DrawingIndex.Evict(context, removedId);
                        deletionNote =
                            "Deleted " + label + " to replace it. Tekla does not record which settings file made a drawing," +
                            " so its old settings are not known here (obdedor_drawing_profile lists the view settings names it" +
                            " finds on finished drawings).";
                    }
                    else
                    {
                        // replace found nothing to delete; the create proceeds with this note.
                        deletionNote = "replace=true found no existing drawing of this object" +
                            (options.SheetNumber is int replaceSheet
                                ? string.Format(" and sheet {0}", replaceSheet)
                                : string.Empty) +
                            ", so nothing was deleted.";
                    }
                }

                ToolProgress.Percent(35, "Creating the drawing (Tekla can take 30 s)");
                // The factory builds the drawing object only now, after any old drawing was
                // removed; Insert then creates it in Tekla.
                created = factory();
                if (!created.Insert())
                {
                    // Insert refuses when a drawing already exists for this object; re-read before answering,
                    // and say plainly what was, and was not, removed.
                    if (options.Replace && deletionNote != null && deletionNote.StartsWith("Deleted", StringComparison.Ordinal))
                    {
                        return new CreateDrawingResultDto(
                            false,
                            null,
                            null,
                            null,
                            "Insert returned false AFTER the old drawing was deleted: " +
                                deletionNote + " Create it again (check numbering and the settings name '" +
                                options.Attributes + "' with obdedor_find_drawing_settings).",
                            null,
                            null,
                            deletionNote);
                    }
                    Tekla.Structures.Drawing.Drawing twin = null;
                    try
                    {
                        // This search uses the sheet as given, so with no sheetNumber a matching
                        // drawing on any sheet counts as the twin.
                        twin = FindExistingDrawing(handler, probe, options.SheetNumber);
                    }
                    catch (Exception)
                    {
                        // The refusal itself stays the real answer; a failed re-read adds nothing
                    }
                    if (twin == null)
                    {
                        return new CreateDrawingResultDto(
                            false,
                            null,
                            null,
                            null,
                            "Insert returned false.",
                            null,
                            null,
                            deletionNote);
                    }
                    string twinHandle = null;
                    try
                    {
                        twinHandle = DrawingIndex.Register(context, twin);
                    }
                    catch (Exception)
                    {
                        // The mark and name below still identify it; the handle is a bonus for follow-up calls
                    }
                    // The refusal suggests the next sheet: with no sheetNumber it proposes
                    // sheetNumber=2, with sheetNumber 3 it proposes 4.
                    return new CreateDrawingResultDto(
                        false,
                        null,
                        twin.Mark,
                        twin.Name,
                        "Insert returned false: " + probe.Kind + " drawing '" + twin.Mark +
                            "' already exists for this " +
                            (probe.PositionMark == null ? "object" : "mark (" + probe.PositionMark + ")") +
                            (twinHandle == null ? string.Empty : ", drawingHandle " + twinHandle) +
                            ", and Tekla keeps one drawing per mark and sheet. Pass replace=true to delete it" +
                            " and create it again (asks first), sheetNumber=" + ((options.SheetNumber ?? 1) + 1) +
                            " to make another sheet beside it (to try other settings), or update it" +
                            " (obdedor_update_or_issue_drawings action=update). Nothing was created.",
                        null,
                        twinHandle,
                        null);
                }
            }
            catch (Exception exc) when (!IsConfirmRequest(exc))
            {
                return new CreateDrawingResultDto(false, null, null, null, exc.Message, null, null, deletionNote);
            }

            string handle = null;
            string mark = null;
            string name = null;
            string registerError = null;
            // From here the drawing exists, so a failure to register or read it only adds a note;
            // the result still reports success.
            try
            {
                handle = DrawingIndex.Register(context, created);
                mark = created.Mark;
                name = created.Name;
                if (handle == null)
                {
                    registerError =
                        "The drawing was created but Tekla returned no database ID for it; call" +
                        " obdedor_find_drawings to get its handle.";
                }
            }
            catch (Exception exc)
            {
                registerError = "The drawing was created but reading it back failed: " + exc.Message +
                    " Call obdedor_find_drawings to get its handle.";
            }

            string openError = null;
            // Opening after creation reports its failure in openError without undoing the
            // creation; an ArgumentException, such as a refused switch, gets its own wording.
            if (openAfterCreate)
            {
                ToolProgress.Percent(85, "Opening the drawing");
                try
                {
                    if (!DrawingWrites.Activate(handler, created, true))
                    {
                        openError = "SetActiveDrawing returned false; the drawing was created but not opened.";
                    }
                }
                catch (ArgumentException exc)
                {
                    openError = "The drawing was created but not opened: " + exc.Message;
                }
                catch (Exception exc)
                {
                    openError = "The drawing was created but opening it failed: " + exc.Message;
                }
            }

            ToolProgress.Percent(100, "Drawing created");
            return new CreateDrawingResultDto(true, handle, mark, name, registerError, openError, null, deletionNote);
        }

        /// <summary>
        /// Builds the printer attributes for PDF output. An option left null keeps the
        /// DPMPrinterAttributes default; an unrecognised value falls back to colour, automatic
        /// paper size, automatic orientation or automatic scaling.
        /// </summary>
        internal static DPMPrinterAttributes BuildPrintAttributes(PdfExportOptions options)
        {
            var attributes = new DPMPrinterAttributes
            {
                OutputType = DotPrintOutputType.PDF
            };
            if (options.ColorMode != null)
            {
                attributes.ColorMode = options.ColorMode == "blackAndWhite"
                    ? DotPrintColor.BlackAndWhite
                    : options.ColorMode == "grayscale"
                        ? DotPrintColor.GrayScale
                        : DotPrintColor.Color;
            }
            if (options.PaperSize != null)
            {
                attributes.PaperSize = options.PaperSize switch
                {
                    "A0" => DotPrintPaperSize.A0,
                    "A1" => DotPrintPaperSize.A1,
                    "A2" => DotPrintPaperSize.A2,
                    "A3" => DotPrintPaperSize.A3,
                    "A4" => DotPrintPaperSize.A4,
                    "A5" => DotPrintPaperSize.A5,
                    _ => DotPrintPaperSize.Automatic
                };
            }
            if (options.Orientation != null)
            {
                attributes.Orientation = options.Orientation == "portrait"
                    ? DotPrintOrientationType.Portrait
                    : options.Orientation == "landscape"
                        ? DotPrintOrientationType.Landscape
                        : DotPrintOrientationType.Auto;
            }
            // ScaleFactor is applied only when Scaling is given, whichever scaling was chosen.
            if (options.Scaling != null)
            {
                attributes.ScalingMethod = options.Scaling == "scale"
                    ? DotPrintScalingType.Scale
                    : DotPrintScalingType.Auto;
                if (options.ScaleFactor.HasValue)
                {
                    attributes.ScaleFactor = options.ScaleFactor.Value;
                }
            }
            return attributes;
        }
    }
}

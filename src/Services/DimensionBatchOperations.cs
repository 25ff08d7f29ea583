using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Models;
using TeklaDrawing = Tekla.Structures.Drawing;
using Model = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One dimension of a create_dimension_batch call, on its way through the batch's phases.
    /// </summary>
    /// <remarks>
    /// The phases fill it in one at a time. <c>Open == false</c> means an earlier phase recorded
    /// an <see cref="Error"/> for the item, so the later phases skip it.
    /// </remarks>
    internal sealed class DimensionBatchItem
    {
        /// <param name="index">The item's place in the call, as the caller sent it.</param>
        /// <param name="request">The request exactly as it arrived.</param>
        public DimensionBatchItem(int index, ValidatedDimensionRequest request)
        {
            Index = index;
            Request = request;
        }

        /// <summary>The item's place in the call, as the caller sent it.</summary>
        public int Index { get; }

        /// <summary>
        /// The request to plan or create; its view id is replaced by the chosen view once
        /// <see cref="View"/> is known.
        /// </summary>
        public ValidatedDimensionRequest Request { get; set; }

        /// <summary>
        /// The parts its anchored points are pinned on, read off the model. <c>null</c> when it has
        /// none or the request failed earlier.
        /// </summary>
        public IReadOnlyList<int> Ids { get; set; }

        /// <summary>The view it is dimensioned in.</summary>
        public ChosenView View { get; set; }

        /// <summary>
        /// The anchored points read back in the GLOBAL frame. <c>null</c> for an item without anchors.
        /// </summary>
        public IReadOnlyList<GlobalDrawingAnchor> Anchors { get; set; }

        /// <summary>Why the item will not be dimensioned, or <c>null</c>.</summary>
        public string Error { get; set; }

        /// <summary>Whether the request has anchored points.</summary>
        public bool HasAnchors => Request.Anchors != null;

        /// <summary>Whether the item is still going to be tried.</summary>
        public bool Open => Error == null;
    }

    internal static class DimensionBatchOperations
    {
        /// <summary>
        /// Resolves the parts of every open anchored item. A refused request records its reason
        /// on its own item; anything else fails the whole call.
        /// </summary>
        /// <param name="model">The connected model.</param>
        /// <param name="items">The batch's items. Fills <see cref="DimensionBatchItem.Ids"/>, or <see cref="DimensionBatchItem.Error"/>.</param>
        public static void ResolveAnchorParts(Model model, IReadOnlyList<DimensionBatchItem> items)
        {
            foreach (DimensionBatchItem item in items
                .Where(i => i.Open && i.HasAnchors))
            {
                try
                {
                    item.Ids = DimensionOperations.ResolveAnchorParts(model, item.Request.Anchors);
                }
                catch (Exception ex) when (IsItemRefusal(ex))
                {
                    // The refusal's own message becomes the item's error. Other exceptions,
                    // including a lost remote object, fail the whole batch.
                    item.Error = ex.Message;
                }
            }
        }

        /// <summary>
        /// Chooses the view every open anchored item is dimensioned in, sharing one cache of the
        /// drawing's views across the batch. An item whose view cannot be chosen keeps its own
        /// reason and never spoils another's.
        /// </summary>
        /// <param name="handler">The connected drawing handler.</param>
        /// <param name="modelPath">The connected model's folder, or null.</param>
        /// <param name="handle">The caller's pinned handle, or null.</param>
        /// <param name="items">The batch's items.</param>
        /// <param name="dryRun">True to plan with no writes.</param>
        public static void FindViews(
            TeklaDrawing.DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle? handle,
            IReadOnlyList<DimensionBatchItem> items,
            bool dryRun)
        {
            // The drawing is resolved once here only to search its views; PlanOrCreate resolves it
            // again for writing.
            TeklaDrawing.Drawing active = DrawingOperations.ResolveDrawingForModify(
                handler, modelPath, handle, "dimensioned", out _, dryRun);
            Dictionary<int, Dictionary<int, TeklaDrawing.View>> drawings = new Dictionary<int, Dictionary<int, TeklaDrawing.View>>();
            Stopwatch elapsed = Stopwatch.StartNew();

            foreach (DimensionBatchItem item in items.Where(i => i.Open && i.HasAnchors))
            {
                try
                {
                    item.View = DimensionOperations.FindCommonViewIn(
                        active, item.Ids, item.Request.ViewId, drawings,
                        DimensionOperations.ViewLookupTimeLeft(elapsed.Elapsed));
                    // The chosen view replaces whatever view the caller asked for, so planning and
                    // creating later use the view the parts were found in. For example, a request
                    // with ViewId 0 whose parts all lie in view 17 goes on with ViewId 17.
                    item.Request = item.Request with { ViewId = item.View.ViewId };
                }
                catch (Exception ex) when (IsItemFailure(ex))
                {
                    // Unlike the refusal filters, any exception except a call fault stays with
                    // this item, so one view that cannot be found does not stop the others.
                    item.Error = Describe(ex);
                }
            }
        }

        /// <summary>
        /// Reads every open anchored item's points back in the GLOBAL frame. A refusal belongs to
        /// the one item it describes; any other fault fails the whole call.
        /// </summary>
        /// <param name="model">The connected model.</param>
        /// <param name="items">The batch's items.</param>
        /// <returns>True once the reads ran.</returns>
        public static bool ReadAnchorPoints(Model model, IReadOnlyList<DimensionBatchItem> items)
        {
            // Every read runs inside one GlobalPlane.Run, so all items are read in the GLOBAL
            // frame. A fault that is not a refusal escapes the loop and fails the whole call.
            return GlobalPlane.Run(model, () =>
            {
                foreach (DimensionBatchItem item in items.Where(i => i.Open && i.HasAnchors))
                {
                    try
                    {
                        item.Anchors = DimensionOperations.ReadAnchorPointsInGlobal(model, item.Request, item.Ids, item.View);
                    }
                    catch (Exception ex) when (IsItemRefusal(ex))
                    {
                        // This item's anchored points are refused, the rest of the batch is not.
                        item.Error = ex.Message;
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Plans or creates every open item in the drawing and commits all writes at once, so the
        /// call is one Tekla undo step. An item that refused keeps its reason; a fault after earlier
        /// items were inserted stops the call and names what was already inserted.
        /// </summary>
        /// <param name="handler">The connected drawing handler.</param>
        /// <param name="modelPath">The connected model's folder, or null.</param>
        /// <param name="handle">The caller's pinned handle, or null.</param>
        public static TeklaMcpServer.Models.DimensionBatchResultDto PlanOrCreate(
            TeklaDrawing.DrawingHandler handler, string modelPath, ParsedDrawingHandle? handle,
            IReadOnlyList<DimensionBatchItem> items, bool dryRun, bool save, string workPlaneWarning)
        {
            TeklaDrawing.Drawing drawing = DrawingOperations.ResolveDrawingForModify(
                handler, modelPath, handle, "dimensioned", out string drawingMessage, dryRun);

            // One slot per item, kept at the item's own position so InsertedBefore can map a slot
            // back to items[j].Index. A slot stays null for an item that never reached its write.
            PendingDrawingWrite<CreateDimensionResultDto>[] writes = new PendingDrawingWrite<CreateDimensionResultDto>[items.Count];
            DrawingCommitResult commit;
            for (int i = 0; i < items.Count; i++)
            {
                DimensionBatchItem item = items[i];
                if (!item.Open)
                {
                    continue;
                }
                try
                {
                    writes[i] = DimensionOperations.PlanOrCreateIn(
                        drawing, drawingMessage, item.Request, item.Anchors, item.Ids?[0], dryRun, workPlaneWarning);
                }
                catch (Exception ex) when (IsItemFailure(ex))
                {
                    item.Error = Describe(ex);
                }
                catch (Exception ex)
                    when (StopsAfterInserts(ex, InsertedBefore(writes, i).Count))
                {
                    throw InsertedThenStopped(
                        ex, drawing, InsertedBefore(writes, i).Select(j => items[j].Index).ToList(), item.Index, "dimension(s)");
                }
            }

            // A single commit for every write makes the call one Tekla undo step. With no write
            // needing a commit, including a dry run or an all-refused batch, nothing is committed
            // and commit stays null.
            commit = writes.Any(w => w != null && w.NeedsCommit)
                ? DrawingWrites.CommitAndSave(handler, drawing, "obdedor_create_dimension", save)
                : null;

            List<DimensionBatchRowDto> rows = new List<DimensionBatchRowDto>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                DimensionBatchItem item = items[i];
                PendingDrawingWrite<CreateDimensionResultDto> write = writes[i];
                if (write == null)
                {
                    // Refused before its session: its own words, no dimension, no `created` key.
                    rows.Add(new DimensionBatchRowDto(item.Index, false, item.Request.Kind, item.View?.ViewId, null, null, null, null, null, item.Error));
                    continue;
                }

                CreateDimensionResultDto result;
                try
                {
                    // Completing reads the created objects back after the commit, so a failure
                    // here leaves the dimension in the drawing; the row says so and sets
                    // created=true.
                    result = write.Complete(commit);
                }
                catch (Exception ex) when (IsItemFailure(ex))
                {
                    rows.Add(new DimensionBatchRowDto(item.Index, false, item.Request.Kind, item.View?.ViewId, null, null, null, null, null,
                        "Created, but reading it back failed: " + Describe(ex), true));
                    continue;
                }
                catch (Exception ex)
                    when (StopsAfterInserts(ex, InsertedBefore(writes, writes.Length).Count))
                {
                    throw InsertedThenStopped(
                        ex, drawing, InsertedBefore(writes, writes.Length).Select(j => items[j].Index).ToList(), item.Index, "dimension(s)", commit);
                }
                rows.Add(Row(item.Index, result, dryRun, write.NeedsCommit));
            }

            int succeeded = rows.Count(r => r.Success);
            int failed = rows.Count - succeeded;
            // The work plane warning only matters to anchored items, so it is dropped when no item
            // has anchors.
            string[] warnings = workPlaneWarning != null && !items.All(i => !i.HasAnchors)
                ? new[] { workPlaneWarning }
                : null;

            return new TeklaMcpServer.Models.DimensionBatchResultDto(
                drawingMessage,
                drawing.Mark,
                dryRun,
                failed == 0,
                items.Count,
                succeeded,
                failed,
                commit?.Committed ?? false,
                commit?.Saved ?? false,
                rows,
                warnings,
                Message(drawing.Mark, dryRun, items.Count, succeeded, failed, commit, rows.Where(r => r.Created == true).Select(r => r.Index).ToList()));
        }

        internal static TeklaMcpServer.Models.DimensionBatchRowDto Row(
            int index, TeklaMcpServer.Models.CreateDimensionResultDto result, bool dryRun, bool inserted = false)
        {
            // A multi-object result reports the ids of its objects that have one; otherwise the
            // single dimension set id stands for the row, and with neither the row has no ids.
            IReadOnlyList<int> ids = result.Objects is { Count: > 0 } insertedArcs
                ? insertedArcs.Where(o => o.Id != null).Select(o => o.Id!.Value).ToList()
                : result.DimensionSetId is int id ? new List<int> { id } : null;
            // Objects that are all without an id leave an empty list here.
            if (ids is { Count: 0 })
            {
                // An empty id list is reported as none.
                ids = null;
            }
            return new TeklaMcpServer.Models.DimensionBatchRowDto(
                index,
                result.Success,
                result.Kind,
                result.ViewId,
                ids,
                dryRun ? result.Points : null,
                result.ComputedValue,
                result.DistanceHonoured,
                result.Warnings is { Count: > 0 } ? result.Warnings : null,
                result.Success ? null : result.Message,
                inserted && !result.Success ? true : null);
        }

        internal static string Message(
            string mark, bool dryRun, int items, int succeeded, int failed, DrawingCommitResult commit,
            IReadOnlyList<int> createdButFailed)
        {
            // Invariant culture keeps counts free of locale digit grouping, such as "3 of 5".
            string counted = succeeded.ToString(CultureInfo.InvariantCulture) + " of " + items.ToString(CultureInfo.InvariantCulture);
            string failures = failed == 0 ? string.Empty : " " + failed.ToString(CultureInfo.InvariantCulture)
                + " failed: see each row error.";

            if (dryRun)
            {
                return "DRY RUN: nothing was created. " + counted + " dimension(s) could be planned in drawing '" + mark + "'." + failures
                    + " Each row lists its points in view and sheet space: check them, then repeat with dryRun=false.";
            }

            if (commit != null)
            {
                return "Created " + counted + " dimension(s) in drawing '" + mark + "'." + failures
                    + CreatedButFailedSentence(createdButFailed, "dimension objects")
                    + " " + commit.Describe()
                    + " One Tekla undo step for the call; every object is tagged MCP_CREATED (obdedor_delete_drawing_objects createdByMcp=true removes them).";
            }

            // Reached when nothing needed a commit: every item failed or none was inserted.
            return "No dimension was created in drawing '" + mark + "'; nothing was committed." + failures;
        }

        internal static string CreatedButFailedSentence(IReadOnlyList<int> indexes, string what)
        {
            // Null or empty adds no sentence, so the message is unchanged when every failed row
            // created nothing.
            if (indexes == null || indexes.Count <= 0)
            {
                return string.Empty;
            }

            string which = string.Join(", ", indexes.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            return " Failed item(s) " + which + " still inserted " + what + " (partly created, or not read back;"
                + " row created=true): they are in the drawing and in this commit, so do not send them again;"
                + " check them in Tekla and delete what is wrong.";
        }

        /// <summary>
        /// A refusal the caller's request earned (an ArgumentException that is not a lost remote
        /// object), recorded against one item instead of failing the whole call.
        /// </summary>
        internal static bool IsItemRefusal(Exception ex)
            => ex is ArgumentException && !TeklaRuntimeDiagnostics.IsStaleRemoteObject(ex);

        /// <summary>
        /// Whether a failure belongs to one item. A lost Tekla connection, a failed work plane
        /// restore and running out of memory are faults of the call, not of an item.
        /// </summary>
        internal static bool IsItemFailure(Exception ex)
            => !TeklaRuntimeDiagnostics.IsStaleRemoteObject(ex)
               && ex is not WorkPlaneRestoreException
               && ex is not OutOfMemoryException;

        internal static string Describe(Exception ex)
            => ex is ArgumentException ? ex.Message : TeklaRuntimeDiagnostics.Message(ex);

        /// <summary>
        /// The positions of the writes before <paramref name="upTo"/> that still need a commit,
        /// in item order.
        /// </summary>
        internal static List<int> InsertedBefore<T>(PendingDrawingWrite<T>[] writes, int upTo) where T : class
        {
            List<int> inserted = new List<int>();
            for (int i = 0; i < upTo && i < writes.Length; i++)
            {
                PendingDrawingWrite<T> plan = writes[i];
                if (plan is { NeedsCommit: true })
                {
                    inserted.Add(i);
                }
            }
            return inserted;
        }

        /// <summary>
        /// Whether a fault of the call stops a batch that has already inserted something, so the
        /// caller must be told what is already in the drawing instead of retrying and inserting it
        /// a second time.
        /// </summary>
        internal static bool StopsAfterInserts(Exception ex, int insertedCount)
            => insertedCount > 0 && !IsItemFailure(ex) && ex is not OutOfMemoryException;

        /// <summary>
        /// An exception that names what was inserted before the call stopped and keeps the
        /// original as its cause.
        /// </summary>
        internal static Exception InsertedThenStopped(
            Exception ex, Tekla.Structures.Drawing.Drawing drawing, IReadOnlyList<int> inserted, int stoppedAt, string what,
            DrawingCommitResult commit = null)
        {
            string name = null;
            try
            {
                name = drawing.Mark;
                // Unless a commit was saved, the drawing is noted as holding committed-but-unsaved
                // or uncommitted changes. This is the case both with no commit at all and with a
                // commit that was not saved.
                if (commit is not { Saved: true })
                {
                    // The note goes through DrawingIndex.GetId, which touches the faulted drawing
                    // and can throw too; the catch below covers that.
                    DrawingSwitchGuard.NoteCommitted(DrawingIndex.GetId(drawing), false);
                }
            }
            catch (Exception)
            {
                // The drawing is part of what just faulted: there is nothing to name it by.
            }
            return new InvalidOperationException(
                InsertedThenStoppedMessage(
                    name, inserted, stoppedAt, what, TeklaRuntimeDiagnostics.Unwrap(ex).Message,
                    commit != null, commit?.Saved ?? false),
                ex);
        }

        internal static string InsertedThenStoppedMessage(
            string mark, IReadOnlyList<int> inserted, int stoppedAt, string what, string reason, bool committed = false,
            bool saved = false)
        {
            string which = string.Join(", ", inserted.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            // With no commit, the inserted items may or may not survive; after a commit they are
            // in the drawing, and only the save state still differs.
            string made = !committed
                ? "were NOT committed or saved, so Tekla may keep or drop them"
                : saved
                    ? "were committed and saved, but not all of them were read back"
                    : "were committed but NOT saved (save=false), and not all of them were read back";
            return "The batch stopped at item " + stoppedAt.ToString(CultureInfo.InvariantCulture) + " (" + reason + "). Item(s) "
                + which + " were already inserted as " + what + " in drawing '" + (mark ?? "?") + "' (tagged MCP_CREATED) and "
                + made + ". Before sending them again, look at the drawing (obdedor_get_drawing_objects); obdedor_delete_drawing_objects"
                + " createdByMcp=true removes what is there.";
        }
    }

    /// <summary>
    /// The view a dimension was built for, read once: its display plane and scale.
    /// </summary>
    /// <param name="ViewId">The drawing view's id.</param>
    /// <param name="Description">The view's description, for messages.</param>
    /// <param name="Display">The view's display coordinate system: origin, then X axis, then Y axis.</param>
    /// <param name="Scale">The view's scale, or null when it could not be read.</param>
    internal sealed record ChosenView(int ViewId, string Description, double[] Display, double? Scale)
    {
        /// <summary>The view's display coordinate system, rebuilt from <see cref="Display"/>.</summary>
        public CoordinateSystem ToCoordinateSystem()
            => new CoordinateSystem(
                new Point(Display[0], Display[1], Display[2]),
                new Vector(Display[3], Display[4], Display[5]),
                new Vector(Display[6], Display[7], Display[8]));

        public static ChosenView From(TeklaDrawing.View view)
        {
            // Selecting the view first proves it can still be read; only then is its display
            // coordinate system read.
            if (!DrawingWrites.TrySelect(view, out string refusal))
            {
                // A view that cannot be read back has no coordinate system to work with.
                throw new ArgumentException(
                    "The view " + DrawingViews.Describe(view) + " could not be read from the drawing database (" + refusal
                    + "), so its coordinate system is unknown. Nothing was done.");
            }

            return new ChosenView(
                DrawingViews.TryGetId(view) ?? 0,
                DrawingViews.Describe(view),
                Flatten(view.DisplayCoordinateSystem),
                DrawingViews.TryGetScale(view));
        }

        /// <summary>
        /// A coordinate system as nine doubles: origin, then the X axis, then the Y axis.
        /// </summary>
        public static double[] Flatten(CoordinateSystem cs)
            => new[]
            {
                cs.Origin.X, cs.Origin.Y, cs.Origin.Z,
                cs.AxisX.X, cs.AxisX.Y, cs.AxisX.Z,
                cs.AxisY.X, cs.AxisY.Y, cs.AxisY.Z
            };
    }

    /// <summary>
    /// An anchored point read back from the model and expressed in GLOBAL, with the anchor it came from.
    /// </summary>
    internal sealed record GlobalDrawingAnchor(string Source, double X, double Y, double Z);
}

/*
 * Inserts several drawing texts or graphic objects on one resolved drawing in a single call.
 * AddTexts and AddGraphics each pass Run a planning delegate and a row mapper. Run plans every
 * request, commits and saves once if any plan needs a commit, then completes each pending write
 * against that commit result and turns it into a row. A failure of one item becomes a failed row,
 * while a failure that stops the batch after inserts throws an error naming the items already
 * inserted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Drawing;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Inserts several drawing texts, or several graphic objects, in ONE call: one drawing
/// resolution, one commit, one save and one pass over the committed drawing at the end, instead
/// of one call per text.
/// </summary>
internal static class DrawingTextBatchOperations
{
    /// <summary>
    /// Passed to CommitAndSave as the tool name of the single commit.
    /// </summary>
    public const string ToolName = "obdedor_drawing_text";

    public static DrawingTextBatchResultDto AddTexts(
        DrawingHandler? handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        IReadOnlyList<AddDrawingTextRequest> requests,
        bool dryRun,
        bool save)
    {
        // The action "add" makes Noun and Message speak of texts; TextRow maps each completed text
        // result.
        return Run(handler, modelPath, handle, "add", requests, dryRun, save,
            (drawing, handleText, request) => DrawingAnnotationOperations.AddDrawingTextIn(drawing, handleText, request),
            TextRow);
    }

    public static DrawingTextBatchResultDto AddGraphics(
        DrawingHandler? handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        IReadOnlyList<AddGraphicRequest> requests,
        bool dryRun,
        bool save)
    {
        // Any action other than "add" reads as graphic objects in Noun and Message.
        return Run(handler, modelPath, handle, "addGraphic", requests, dryRun, save,
            (drawing, handleText, request) => DrawingGraphicOperations.AddGraphicIn(drawing, handleText, request),
            GraphicRow);
    }

    private static DrawingTextBatchResultDto Run<TRequest, TResult>(
        DrawingHandler? handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        string action,
        IReadOnlyList<TRequest> requests,
        bool dryRun,
        bool save,
        Func<Drawing, string?, TRequest, PendingDrawingWrite<TResult>> plan,
        Func<int, TResult, bool, DrawingTextBatchRowDto> row)
        where TResult : class
    {
        // The handle text comes back through drawingHandle and is handed to every plan and to the
        // result.
        var drawing = DrawingOperations.ResolveDrawingForModify(handler, modelPath, handle, "changed", out var drawingHandle, dryRun);

        // PHASE 1: every item is planned first. A request that cannot be inserted fails its row
        // and nothing else; a failure that leaves already-inserted items behind stops the batch
        // naming them (see DimensionBatchOperations).
        var pending = new PendingDrawingWrite<TResult>?[requests.Count];
        var itemFailures = new string?[requests.Count];
        for (var i = 0; i < requests.Count; i++)
        {
            try
            {
                pending[i] = plan(drawing, drawingHandle, requests[i]);
            }
            catch (Exception ex) when (DimensionBatchOperations.IsItemFailure(ex))
            {
                itemFailures[i] = DimensionBatchOperations.Describe(ex);
            }
            catch (Exception ex) when (DimensionBatchOperations.StopsAfterInserts(ex, DimensionBatchOperations.InsertedBefore(pending, i).Count))
            {
                throw DimensionBatchOperations.InsertedThenStopped(ex, drawing, DimensionBatchOperations.InsertedBefore(pending, i), i, Noun(action));
            }
        }

        // PHASE 2: one commit and one save, exactly as the single-item operations do.
        var inserted = pending.Any(w => w is not null && w.NeedsCommit);
        var commit = inserted ? DrawingWrites.CommitAndSave(handler, drawing, ToolName, save) : null;

        // PHASE 3: each row is read back from the COMMITTED drawing, once for the whole call.
        var rows = new List<DrawingTextBatchRowDto>(requests.Count);
        for (var i = 0; i < requests.Count; i++)
        {
            var write = pending[i];
            if (write is null)
            {
                rows.Add(new DrawingTextBatchRowDto(i, false, null, null, null, null, null, itemFailures[i]));
                continue;
            }

            try
            {
                var rowResult = row(i, write.Complete(commit), dryRun);
                // A write that needed the commit but whose row reports failure is marked Created,
                // because its object exists in the drawing; Message lists these indexes.
                rows.Add(write.NeedsCommit && !rowResult.Success ? rowResult with { Created = true } : rowResult);
            }
            catch (Exception ex) when (DimensionBatchOperations.IsItemFailure(ex))
            {
                rows.Add(new DrawingTextBatchRowDto(i, false, null, null, null, null, null, $"Inserted, but reading it back failed: {DimensionBatchOperations.Describe(ex)}", Created: true));
            }
            catch (Exception ex) when (DimensionBatchOperations.StopsAfterInserts(ex, DimensionBatchOperations.InsertedBefore(pending, pending.Length).Count))
            {
                throw DimensionBatchOperations.InsertedThenStopped(ex, drawing, DimensionBatchOperations.InsertedBefore(pending, pending.Length), i, Noun(action), commit);
            }
        }

        var succeeded = rows.Count(r => r.Success);
        var failed = rows.Count - succeeded;
        // Rows 2 and 5 failing after their objects were created give [2, 5].
        var createdButFailed = rows.Where(r => r.Created == true).Select(r => r.Index).ToList();

        return new DrawingTextBatchResultDto(
            drawingHandle, drawing.Mark, action, dryRun,
            Success: failed == 0,
            Items: rows.Count, Succeeded: succeeded, Failed: failed,
            Committed: commit?.Committed ?? false,
            Saved: commit?.Saved ?? false,
            Rows: rows,
            Message: Message(drawing.Mark, action, dryRun, rows.Count, succeeded, failed, commit, createdButFailed));
    }

    private static string Noun(string action) => action == "add" ? "text(s)" : "graphic object(s)";

    internal static DrawingTextBatchRowDto TextRow(int index, AddDrawingTextResultDto r, bool dryRun)
    {
        // Only a dry run lists points: the position and the leader end when each is non-null. A
        // position alone gives one point, and an empty list becomes null.
        var points = dryRun
            ? new[] { r.PositionOnSheet, r.LeaderToOnSheet }.Where(p => p is not null).Select(p => p!).ToList()
            : null;
        return new DrawingTextBatchRowDto(
            index, r.Success, r.TextId, r.ViewId, null,
            points is { Count: > 0 } ? points : null,
            r.Warnings is { Count: > 0 } ? r.Warnings : null,
            r.Success ? null : r.Message);
    }

    internal static DrawingTextBatchRowDto GraphicRow(int index, AddGraphicResultDto r, bool dryRun)
    {
        // Graphic rows also carry the shape, and include their sheet points only on a dry run.
        return new DrawingTextBatchRowDto(
            index, r.Success, r.ObjectId, r.ViewId, r.Shape,
            dryRun ? r.PointsOnSheet : null,
            r.Warnings is { Count: > 0 } ? r.Warnings : null,
            r.Success ? null : r.Message);
    }

    /// <summary>
    /// Counts use the invariant culture so the numbers read the same under any locale; 3 of 5
    /// succeeding gives "3 of 5 text(s)" followed by " 2 failed: see each row error."
    /// </summary>
    internal static string Message(string mark, string action, bool dryRun, int items, int succeeded, int failed, DrawingCommitResult? commit, IReadOnlyList<int> createdButFailed)
    {
        var noun = Noun(action);
        var done = $"{succeeded.ToString(CultureInfo.InvariantCulture)} of {items.ToString(CultureInfo.InvariantCulture)} {noun}";
        var failures = failed == 0
            ? string.Empty
            : $" {failed.ToString(CultureInfo.InvariantCulture)} failed: see each row error.";

        if (dryRun)
        {
            return $"DRY RUN: nothing was inserted. {done} could be placed in drawing '{mark}'.{failures} Each row lists its points on the sheet (paper mm): check them, then repeat with dryRun=false.";
        }

        // commit is non-null only when some write needed a commit, so this branch reports the
        // insert and the commit outcome.
        if (commit is not null)
        {
            return $"Inserted {done} in drawing '{mark}'.{failures}{DimensionBatchOperations.CreatedButFailedSentence(createdButFailed, "their objects")} {commit.Describe()} One Tekla undo step for the call; every object is tagged MCP_CREATED (obdedor_delete_drawing_objects createdByMcp=true removes them).";
        }

        // Reached when nothing was committed, for example when every row failed during planning.
        return $"Nothing was inserted in drawing '{mark}'; nothing was committed.{failures}";
    }
}

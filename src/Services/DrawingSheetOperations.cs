using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Drawing;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Reads and changes the sheet size of a drawing, optionally placing its views again on the
/// resized sheet.
/// </summary>
internal static class DrawingSheetOperations
{
    public const string ToolName = "obdedor_drawing_properties";

    public static SetSheetSizeResultDto Set(
        DrawingHandler? handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        SheetSizeRequest request,
        bool dryRun,
        bool save,
        bool placeViews,
        bool includeIssued)
    {
        // The drawing is resolved before any refusal check, so a dry run is refused for an issued,
        // locked or frozen drawing just as a real run is.
        var drawing = DrawingOperations.ResolveDrawingForModify(handler, modelPath, handle, "resized", out var drawingHandle, dryRun);
        var mark = drawing.Mark;

        var warnings = new List<string>();

        var refusals = new List<string>();
        if (drawing.IsIssued && !includeIssued)
        {
            refusals.Add("issued");
        }
        if (drawing.IsLocked)
        {
            refusals.Add("locked");
        }
        if (drawing.IsFrozen)
        {
            refusals.Add("frozen");
        }
        // Every reason is gathered before throwing, so one refusal names them all; includeIssued
        // lifts only the issued reason, never locked or frozen.
        if (refusals.Count > 0)
        {
            throw new ArgumentException(
                $"refused: the drawing '{mark}' is {string.Join(", ", refusals)}. " +
                (refusals.SequenceEqual(["issued"])
                    ? "A new sheet size alters what was sent out: pass includeIssued=true to change it anyway (it stays issued)."
                    : "Unlock or unfreeze it in Tekla first.") +
                " Nothing was changed.");
        }

        var (currentWidth, currentHeight) = SheetOf(drawing);
        var currentDescription = Describe(currentWidth, currentHeight);

        // The views that currently PRINT on the sheet: these set the minimum size and are what
        // placeViews would lay out. A view whose frame cannot be read (not open in the editor)
        // contributes nothing to the fit; fit refuses when there is nothing to fit, rather than
        // falling back to the current size.
        var printed = PrintedFrames(drawing, currentWidth, currentHeight, out var unknown);

        string? requestedText = null;
        var target = request;
        if (request.Fit)
        {
            if (printed.Count == 0)
            {
                throw new ArgumentException(
                    $"refused: fit needs the frames of the views on the sheet, and none could be read for '{mark}' " +
                    (unknown > 0
                        ? "(the drawing is not open in the editor, so its views report no frame). Open it with obdedor_active_drawing action=open, or "
                        : "(no view prints on it). ") +
                    "give a size such as A3. Nothing was changed.");
            }

            var chosen = SheetSizes.ChooseFit(printed.Select(f => f.Box), request.Portrait, out var fitWidth, out var fitHeight);
            // The margin text is fixed at 10 mm; the size actually chosen comes from
            // SheetSizes.ChooseFit.
            requestedText = SheetSizes.Format(fitWidth, fitHeight) + FormattableString.Invariant($" (the views plus {10d:0} mm each side)");
            target = chosen ?? throw new ArgumentException(
                $"refused: the views of '{mark}' need {requestedText}, more than A0. Give a size such as " +
                FormattableString.Invariant($"{Math.Ceiling(fitWidth):0}x{Math.Ceiling(fitHeight):0}") +
                ", or move or rescale views first. Nothing was changed.");

            if (unknown > 0)
            {
                warnings.Add($"{unknown} view(s) reported no frame and were not counted by fit.");
            }
            warnings.Add("fit counts the view frames only, not the title block or tables; placeViews=true lets Tekla lay the views out around them.");
        }

        var targetDescription = Describe(target.Width, target.Height, target.Name);
        // Only views that print on the current sheet are checked, so a view already parked outside
        // never counts as protruding.
        var protruding = printed.Where(f => SheetSizes.Outside(f.Box, target.Width, target.Height)).Select(f => f.Label).ToList();

        // A dry run reports Changed: true even when the sheet already has the target size; only
        // its message says that nothing would change.
        if (dryRun)
        {
            string dryMessage;
            if (SheetSizes.Same(currentWidth, currentHeight, target.Width, target.Height))
            {
                dryMessage = $"DRY RUN: the sheet is already {currentDescription}; nothing would change.";
            }
            else
            {
                dryMessage = $"DRY RUN: would change the sheet from {currentDescription} to {targetDescription}" +
                    (placeViews ? " and place the views again." : ".") +
                    (!placeViews && protruding.Count > 0 ? $" {protruding.Count} view(s) would reach beyond it: pass placeViews=true." : string.Empty);
            }

            return new SetSheetSizeResultDto(
                drawingHandle, mark, Success: true, DryRun: true,
                request.Describe(), currentDescription, targetDescription, requestedText,
                ReadBack: null, Confirmed: null, Committed: null, Saved: null,
                PlacedViews: false, protruding.Count > 0 ? protruding : null,
                dryMessage, warnings.Count > 0 ? warnings : null);
        }

        // Same size with placeViews still goes on, so a caller can place the views again without
        // changing the size.
        if (SheetSizes.Same(currentWidth, currentHeight, target.Width, target.Height) && !placeViews)
        {
            return new SetSheetSizeResultDto(
                drawingHandle, mark, Success: true, DryRun: false,
                request.Describe(), currentDescription, targetDescription, requestedText,
                ReadBack: currentDescription, Confirmed: true, Committed: null, Saved: null,
                PlacedViews: false, null,
                $"The sheet is already {currentDescription}; nothing was changed.",
                warnings.Count > 0 ? warnings : null);
        }

        // Set the size first, then place the views once on the resized sheet.
        drawing.Layout.SheetSize = new Size(target.Width, target.Height);
        // On a failed Modify nothing is committed or saved, and the views are not placed.
        if (!drawing.Modify())
        {
            return new SetSheetSizeResultDto(
                drawingHandle, mark, Success: false, DryRun: false,
                request.Describe(), currentDescription, targetDescription, requestedText,
                ReadBack: null, Confirmed: false, Committed: null, Saved: null,
                PlacedViews: false, null,
                $"{DrawingWrites.DescribeFailure(drawing, "Modify")} The sheet size is not confirmed as changed.",
                warnings.Count > 0 ? warnings : null);
        }

        (double Width, double Height)? placedSheet = null;
        // The live sheet is read between the resize and PlaceViews, so a size change made by
        // PlaceViews can be told apart from a resize that did not take.
        if (placeViews && DrawingWrites.TrySelect(drawing, out _))
        {
            placedSheet = SheetOf(drawing);
        }

        bool viewsPlaced = false;
        if (placeViews)
        {
            try
            {
                viewsPlaced = drawing.PlaceViews();
                if (!viewsPlaced)
                {
                    warnings.Add("PlaceViews returned false: the views kept their places.");
                }
            }
            catch (Exception ex)
            {
                // A failure to place the views is reported rather than failing the resize (the
                // size itself is already written and modified).
                warnings.Add($"PlaceViews threw: {ex.Message} The views kept their places.");
            }
        }

        // Commit and save run even when PlaceViews failed or threw, because the new size is
        // already written to the drawing.
        var commit = DrawingWrites.CommitAndSave(handler, drawing, ToolName, save);

        // Re-read the drawing to confirm the sheet size after the commit.
        string? actualAfter = null;
        bool? confirmed = null;
        if (DrawingWrites.TrySelect(drawing, out var reReadError))
        {
            var (afterWidth, afterHeight) = SheetOf(drawing);
            actualAfter = Describe(afterWidth, afterHeight);
            // Same compares the read-back size with the target, not with the size sent to Modify.
            confirmed = SheetSizes.Same(afterWidth, afterHeight, target.Width, target.Height);
            // The sheet read back at the requested size right after the resize: a different size
            // now was chosen by PlaceViews, so the resize itself counts as confirmed.
            if (!confirmed.Value && placedSheet is { } live && SheetSizes.Same(live.Width, live.Height, target.Width, target.Height))
            {
                confirmed = true;
                warnings.Add(
                    $"The sheet read {Describe(live.Width, live.Height)} after the resize; PlaceViews then changed it to {actualAfter} (the layout chooses the sheet size).");
            }
            // The declared size is recorded so a caller can see what the drawing holds.
            if (!confirmed.Value)
            {
                try
                {
                    var declared = drawing.Layout.SheetSize;
                    warnings.Add($"Drawing.Layout.SheetSize reads {SheetSizes.Format(declared.Width, declared.Height)}.");
                }
                catch (Exception)
                {
                    // Declared size not readable: not reported further; the live bounds above
                    // are what confirmed is judged against.
                }
            }
        }
        else
        {
            warnings.Add($"Could not re-read the drawing to confirm: {reReadError}");
        }

        // Views that printed on the sheet before the change and reach beyond the new sheet.
        var printedBefore = new HashSet<string>(printed.Select(f => f.Label), StringComparer.Ordinal);
        // keepParked reads every view, and the printedBefore filter keeps only views that printed
        // before the change, so a view parked earlier is never reported.
        var protruding2 = PrintedFrames(drawing, target.Width, target.Height, out _, keepParked: true)
            .Where(f => printedBefore.Contains(f.Label) && SheetSizes.Outside(f.Box, target.Width, target.Height))
            .Select(f => f.Label)
            .ToList();

        // An unread size (null) does not block success; only a size read back different from the
        // target, or a failed commit, does.
        var saveVerified = confirmed != false && commit.Committed;
        var message =
            (confirmed == true
                ? $"Sheet changed from {currentDescription} to {actualAfter}."
                : confirmed == false
                    ? $"NOT confirmed: the sheet reads back {actualAfter}, not {targetDescription}."
                    : $"Sheet set to {targetDescription}; not read back.") +
            (viewsPlaced ? " The views were placed again." : string.Empty) +
            " " + commit.Describe() +
            (protruding2.Count > 0
                ? $" {protruding2.Count} view(s) reach beyond the sheet" + (placeViews ? "." : ": call again with placeViews=true.")
                : string.Empty);

        return new SetSheetSizeResultDto(
            drawingHandle, mark, Success: saveVerified, DryRun: false,
            request.Describe(), currentDescription, targetDescription, requestedText,
            actualAfter, confirmed, commit.Committed, commit.SaveRequested ? commit.Saved : null,
            viewsPlaced, protruding2.Count > 0 ? protruding2 : null,
            message,
            warnings.Count > 0 ? warnings : null);
    }

    public static string? TryDescribeSheet(Drawing drawing)
    {
        try
        {
            var (width, height) = SheetOf(drawing);
            // A zero or negative dimension gives null, so an unread sheet is never described as
            // 0x0.
            return width > 0 && height > 0 ? Describe(width, height) : null;
        }
        catch (Exception)
        {
            // The sheet could not be read: no description is given.
            return null;
        }
    }

    private static (double Width, double Height) SheetOf(Drawing drawing)
    {
        var sheet = drawing.GetSheet();
        return (sheet.Width, sheet.Height);
    }

    /// <summary>
    /// The sheet described by its name and its dimensions; a size without a name of its own
    /// (one that reads as width x height) is described by its dimensions only.
    /// </summary>
    private static string Describe(double width, double height, string? name = null)
    {
        var standard = name ?? DrawingViewPlacement.SheetName(width, height);
        // A name from SheetName that contains 'x' is taken to be dimensions, so the size is not
        // printed twice.
        return standard.Contains('x') ? SheetSizes.Format(width, height) : $"{standard} {SheetSizes.Format(width, height)}";
    }

    /// <summary>
    /// Label and paper-mm box of each view on the drawing whose frame can be read. The sheet
    /// itself is skipped, and a view parked outside the sheet (DrawingViewPlacement) is left out
    /// unless <paramref name="keepParked"/> is set.
    /// </summary>
    private static List<(string Label, double[] Box)> PrintedFrames(Drawing drawing, double sheetWidth, double sheetHeight, out int unknown, bool keepParked = false)
    {
        unknown = 0;
        var frames = new List<(string Label, double[] Box)>();
        var total = 0;
        var unreadable = 0;
        foreach (var view in DrawingViews.GetViews(drawing, out _))
        {
            if (DrawingViews.IsSheet(view))
            {
                continue;
            }

            DrawingBoxDto? frame;
            try
            {
                frame = DrawingViews.SheetFrame(view);
            }
            catch (Exception)
            {
                frame = null;
            }

            // The sheet view is not counted in total, so an all-unreadable result is not hidden by
            // the sheet.
            total++;
            if (frame is null)
            {
                unreadable++;
                continue;
            }

            var box = new[] { frame.MinX, frame.MinY, frame.MaxX, frame.MaxY };
            if (!keepParked && DrawingViewPlacement.BoxIsOutside(box, sheetWidth, sheetHeight))
            {
                continue;
            }

            frames.Add((DrawingViews.TryGetLabel(view) ?? DrawingViews.TryGetName(view) ?? view.GetType().Name, box));
        }
        // The unreadable frames are reported only when no frame at all could be read.
        unknown = unreadable == total ? unreadable : 0;
        return frames;
    }
}

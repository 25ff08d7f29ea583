using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.DrawingInternal;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Models;
using PropertyElementType =
    Tekla.Structures.Drawing.PropertyElement.PropertyElementType;

namespace TeklaMcpServer.Services;

/// <summary>
/// Operations over existing marks: changing what a part mark displays, and clearing overlaps
/// between part marks. Both change Mark contents/position, so both are write paths: a change is
/// committed (and saved when asked) unless dryRun, and after the commit each change is read back
/// via <see cref="DrawingWrites.TryReadBack"/>.
/// </summary>
internal static class MarkOperations
{
    /// <summary>
    /// This cap is shared by the selection limit and the whole-drawing scan.
    /// </summary>
    private const int WholeDrawingMarkCap = 300;

    // How far (in drawing units) a read-back box may lie from the box recorded right after the move
    // and still count as the move having been stored.
    private const double ReadBackTolerance = 0.5;

    /// <summary>
    /// Replace the content (grade, profile, size, ... - see <see cref="MarkFieldCatalog"/>) every
    /// selected part mark's own layout shows, read back from the drawing database after the change.
    /// </summary>
    /// <remarks>
    /// Selected objects that aren't a <see cref="Mark"/> are ignored; every selected Mark that doesn't
    /// label a <see cref="Part"/> (<c>DescribeNonPartMark</c>) is reported as having produced no change,
    /// naming the labelled object's type. Field names are validated against
    /// <see cref="MarkFieldCatalog"/> for the whole call before any change is made.
    /// </remarks>
    public static SetMarkContentResultDto SetMarkContent(
        DrawingHandler handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        MarkContentSpec spec,
        bool dryRun,
        bool save)
    {
        Drawing drawing = DrawingOperations.ResolveDrawingForModify(handler, modelPath, handle, "changed", out string source, dryRun, true);

        // Only part-mark catalog entries are accepted. Matching ignores case, as
        // ResolvePartMarkField does through ToUpperInvariant, so a name that passes here also
        // resolves there.
        HashSet<string> validFields = MarkFieldCatalog.Definitions
            .Where(d => d.MarkKind == "PartMarkPropertyElementTypes")
            .Select(d => d.Field)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> unknownFields = spec.Elements
            .Where(e => e.Kind == MarkElementKind.Field && !validFields.Contains(e.Value))
            .Select(e => e.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Validating every field name up front means an unknown name aborts the whole call before
        // any mark is touched, instead of failing mark by mark.
        if (unknownFields.Count > 0)
        {
            return new SetMarkContentResultDto(
                source,
                drawing.Mark,
                dryRun,
                Saved: false,
                Results: Array.Empty<MarkContentChangeDto>(),
                Message: "Unknown field name(s) for a part mark: " + string.Join(", ", unknownFields) +
                         ". Use obdedor_describe_mark_fields to see valid names. Nothing was changed.");
        }

        List<DrawingObject> selection = DrawingOperations.ReadSelection(handler);
        List<Mark> marks = selection.OfType<Mark>().ToList();
        if (marks.Count == 0)
        {
            string message = selection.Count == 0
                ? "Nothing is selected in the drawing editor, so nothing was changed. Select one or more part marks in Tekla first."
                : $"{selection.Count} object(s) are selected, but none is a Mark (obdedor_get_drawing_objects selected=true shows their " +
                  "types) - this tool only edits Mark content, and only for part marks.";
            return new SetMarkContentResultDto(source, drawing.Mark, dryRun, Saved: false, Results: Array.Empty<MarkContentChangeDto>(), message);
        }

        string specDescription = spec.Describe() + (spec.Font == null ? string.Empty : $" (font: {spec.Font.Describe()})");
        var changes = new List<MarkContentChangeDto>();
        bool anyModified = false;
        var modifiedMarks = new List<(int Index, Mark Mark, List<ContentToken> RequestedTokens)>();

        foreach (Mark mark in marks)
        {
            int? id = DrawingViews.TryGetId(mark);
            int? viewId = DrawingViews.TryGetViewId(mark);
            string? nonPartReason = DescribeNonPartMark(mark);
            if (nonPartReason != null)
            {
                changes.Add(new(id, false, specDescription, nonPartReason, viewId));
                continue;
            }

            if (dryRun)
            {
                changes.Add(new(id, true, specDescription, "DRY RUN: would replace this mark's content with these fields.", viewId));
                continue;
            }

            try
            {
                // A fresh container is built for each mark, so no two marks share element objects.
                // Building it inside the try also means a font colour that Enum.Parse rejects
                // becomes a "Threw" row for that mark.
                ContainerElement newContent = BuildContent(spec);
                List<ContentToken> requestedTokens = Tokens(newContent);
                mark.Attributes.Content = newContent;
                if (mark.Modify())
                {
                    anyModified = true;
                    // changes.Count is taken before the Add, so it is the index of the row added
                    // on the next line. The read-back loop rewrites that row in place.
                    modifiedMarks.Add((changes.Count, mark, requestedTokens));
                    changes.Add(new(id, true, specDescription, "Changed.", viewId));
                }
                else
                {
                    changes.Add(new(id, false, specDescription, "Tekla rejected the change: " + DrawingWrites.DescribeFailure(mark, "Modify"), viewId));
                }
            }
            catch (Exception ex)
            {
                changes.Add(new(id, false, specDescription, "Threw: " + ex.Message, viewId));
            }
        }

        // Nothing is committed in a dry run or when every Modify failed. In a dry run
        // modifiedMarks stays empty, so the read-back loop below does nothing.
        DrawingCommitResult? commit = !dryRun && anyModified
            ? DrawingWrites.CommitAndSave(handler, drawing, "obdedor_part_marks", save)
            : null;

        foreach (var (index, mark, requestedTokens) in modifiedMarks)
        {
            MarkContentChangeDto current = changes[index];
            if (!DrawingWrites.TryReadBack(mark, () => Tokens(mark.Attributes.Content), out List<ContentToken>? fromModel, out string problem))
            {
                changes[index] = current with { Message = $"Changed, but the content could not be read back ({problem}); check it in Tekla." };
                continue;
            }
            // Modify() returning true only means the change wasn't rejected, so the content is re-read from the drawing database:
            // a different element sequence or text means the change was not stored; differing field names are only flagged.
            if (fromModel.Count != requestedTokens.Count ||
                fromModel.Zip(requestedTokens, (a, e) => a.Kind != e.Kind).Any(differs => differs) ||
                fromModel.Zip(requestedTokens, (a, e) => e.Kind == "text" && a.Text != e.Text).Any(differs => differs))
            {
                changes[index] = current with
                {
                    Success = false,
                    Message =
                        "Modify returned true, but the content read back from the drawing database is [" +
                        DescribeTokens(fromModel) + "], not the [" + DescribeTokens(requestedTokens) +
                        "] requested: the change was not stored.",
                };
                continue;
            }

            // Requested fields with an empty name are not compared, and names are compared
            // ignoring case.
            if (fromModel.Zip(requestedTokens, (a, e) => e.Kind == "field" && e.Text.Length > 0 && !string.Equals(a.Text, e.Text, StringComparison.OrdinalIgnoreCase)).Any(differs => differs))
            {
                changes[index] = current with
                {
                    Message =
                        "Changed, but the content read back [" + DescribeTokens(fromModel) +
                        "] names other fields than those sent [" + DescribeTokens(requestedTokens) +
                        "]; check the mark in Tekla.",
                };
                continue;
            }

            if (spec.Font != null)
            {
                // The font is read from the content read back by TryReadBack on line 134 after the
                // commit.
                string? mismatch = FontMismatch(mark.Attributes.Content, spec.Font);
                if (mismatch != null)
                {
                    changes[index] = current with { Message = $"Changed; the element sequence read back matches, but {mismatch}; check the mark in Tekla." };
                    continue;
                }
            }

            changes[index] = current with { Message = "Changed; the content read back from the drawing database matches." };
        }

        // In a dry run, Success means "would change", so this counts part marks only, never the
        // non-part rows.
        int changedCount = changes.Count(r => r.Success);
        string endMessage = dryRun
            ? $"DRY RUN: {changedCount} of {changes.Count} selected Mark object(s) would change; nothing was modified."
            : $"{changedCount}/{changes.Count} selected Mark object(s) changed. " +
              (commit == null ? "Nothing needed saving." : commit.Describe());
        return new SetMarkContentResultDto(source, drawing.Mark, dryRun, commit?.Saved ?? false, changes, endMessage, Committed: commit?.Committed ?? false);
    }

    /// <summary>A compact rendering of content tokens, e.g. for an error message, joined with ", " (fields and unknown elements by name, text quoted, newlines and spaces by kind).</summary>
    private static string DescribeTokens(IEnumerable<ContentToken> tokens) =>
        string.Join(", ", tokens.Select(t => t.Kind is "field" or "other" ? t.Text : (t.Kind == "text" ? "\"" + t.Text + "\"" : t.Kind)));

    internal static string DescribeContent(ContainerElement content) =>
        DescribeTokens(Tokens(content));

    private sealed record ContentToken(string Kind, string Text);

    // Extracts just the content each element carries - NOT FontAttributes - so a font-only change (the same elements,
    // only Height/Bold/Color differ) is distinguishable from no change at all by a pure field/text/newline comparison.
    private static List<ContentToken> Tokens(ContainerElement content)
    {
        var result = new List<ContentToken>();
        // Elements are tokenised in order. A type not listed here is kept as "other" with its type
        // name, so it still counts toward the length and kind comparison.
        foreach (object? element in content)
        {
            result.Add(element switch
            {
                PropertyElement property => new ContentToken("field", property.Name ?? string.Empty),
                TextElement text => new ContentToken("text", text.Value ?? string.Empty),
                NewLineElement => new ContentToken("newline", string.Empty),
                SpaceElement => new ContentToken("space", string.Empty),
                _ => new ContentToken("other", element.GetType().Name),
            });
        }
        return result;
    }

    internal static ContainerElement BuildContent(MarkContentSpec spec)
    {
        var container = new ContainerElement();
        foreach (MarkElementSpec element in spec.Elements)
        {
            switch (element.Kind)
            {
                case MarkElementKind.Field:
                    var propertyElement = new PropertyElement(ResolvePartMarkField(element.Value));
                    if (spec.Font != null)
                    {
                        propertyElement.Font = BuildFont(spec.Font);
                    }
                    container.Add(propertyElement);
                    break;
                case MarkElementKind.Text:
                    container.Add(spec.Font == null ? new TextElement(element.Value) : new TextElement(element.Value, BuildFont(spec.Font)));
                    break;
                case MarkElementKind.NewLine:
                    container.Add(new NewLineElement());
                    break;
                default:
                    container.Add(new SpaceElement());
                    break;
            }
        }
        return container;
    }

    private static FontAttributes BuildFont(MarkFontSpec font)
    {
        var attributes = new FontAttributes();
        if (font.Name != null) attributes.Name = font.Name;
        if (font.Height.HasValue) attributes.Height = font.Height.Value;
        // Enum.Parse is case-sensitive and throws for a name that is not a DrawingColors member.
        if (font.Color != null) attributes.Color = (DrawingColors)Enum.Parse(typeof(DrawingColors), font.Color);
        if (font.Bold.HasValue) attributes.Bold = font.Bold.Value;
        if (font.Italic.HasValue) attributes.Italic = font.Italic.Value;
        return attributes;
    }

    // Returns a description of the first font difference found (name/height/bold/italic/color) or null if every set attribute
    // reads back as requested.
    private static string? FontMismatch(ContainerElement content, MarkFontSpec font)
    {
        foreach (object? element in content)
        {
            FontAttributes? actual = element switch
            {
                PropertyElement property => property.Font,
                TextElement text => text.Font,
                _ => null,
            };
            // Elements that carry no font, such as newlines, spaces or a null Font, are skipped,
            // so only elements that carry a font are checked.
            if (actual == null) continue;

            if (font.Name != null && !string.Equals(actual.Name, font.Name, StringComparison.OrdinalIgnoreCase))
                return $"a font name reads back as '{actual.Name}', not '{font.Name}'";
            // Heights within 0.01 of the requested value count as equal, which allows for rounding
            // when the value is stored.
            if (font.Height.HasValue && Math.Abs(actual.Height - font.Height.Value) > 0.01)
                return FormattableString.Invariant($"a font height reads back as {actual.Height:0.##}, not {font.Height.Value:0.##}");
            if (font.Bold.HasValue && actual.Bold != font.Bold.Value)
                return "the bold setting reads back differently";
            if (font.Italic.HasValue && actual.Italic != font.Italic.Value)
                return "the italic setting reads back differently";
            // Colour is compared by exact enum name, so the spec's spelling must match the case of
            // the enum member.
            if (font.Color != null && actual.Color.ToString() != font.Color)
                return $"a font colour reads back as {actual.Color}, not {font.Color}";
        }
        return null;
    }

    /// <summary>
    /// <c>null</c> if this mark's related objects include a <see cref="Part"/> (a part mark labels a part);
    /// otherwise a human-readable reason naming the first labelled type found, or saying why the
    /// labelled objects could not be read. A mark that labels both a part and something else is
    /// treated as a part mark.
    /// </summary>
    internal static string? DescribeNonPartMark(Mark mark)
    {
        try
        {
            string? firstNonPartType = null;
            DrawingObjectEnumerator related = mark.GetRelatedObjects();
            while (related.MoveNext())
            {
                // A Part anywhere among the related objects makes this a part mark, even if other
                // types appear first.
                if (related.Current is Part)
                    return null;
                firstNonPartType ??= related.Current.GetType().Name;
            }

            // A mark with no readable related objects is not treated as a part mark.
            return firstNonPartType == null
                ? "not a part mark (it labels no object that could be read)"
                : $"not a part mark (it labels a {firstNonPartType}); this tool only edits part marks.";
        }
        catch (Exception ex)
        {
            // Any failure while enumerating excludes the mark instead of failing the call.
            return "not treated as a part mark: what it labels could not be read (" + ex.Message + ").";
        }
    }

    internal static PropertyElementType ResolvePartMarkField(string field) => field.ToUpperInvariant() switch
    {
        "ASSEMBLYPOSITION" => PropertyElementType.PartMarkPropertyElementTypes.AssemblyPosition(),
        "CAMBER" => PropertyElementType.PartMarkPropertyElementTypes.Camber(),
        "CENTERTOCENTERDISTANCE" => PropertyElementType.PartMarkPropertyElementTypes.CenterToCenterDistance(),
        "CLASS" => PropertyElementType.PartMarkPropertyElementTypes.Class(),
        "FACEDIRECTION" => PropertyElementType.PartMarkPropertyElementTypes.FaceDirection(),
        "FINISH" => PropertyElementType.PartMarkPropertyElementTypes.Finish(),
        "FITTINGSNSFS" => PropertyElementType.PartMarkPropertyElementTypes.FittingsNsFs(),
        "GAGEOFOUTSTANDINGLEG" => PropertyElementType.PartMarkPropertyElementTypes.GageOfOutstandingLeg(),
        "LENGTH" => PropertyElementType.PartMarkPropertyElementTypes.Length(),
        "MATERIAL" => PropertyElementType.PartMarkPropertyElementTypes.Material(),
        "NAME" => PropertyElementType.PartMarkPropertyElementTypes.Name(),
        "PARTPOSITION" => PropertyElementType.PartMarkPropertyElementTypes.PartPosition(),
        "PROFILE" => PropertyElementType.PartMarkPropertyElementTypes.Profile(),
        "ROTATIONANGLE" => PropertyElementType.PartMarkPropertyElementTypes.RotationAngle(),
        "SIZE" => PropertyElementType.PartMarkPropertyElementTypes.Size(),
        _ => throw new ArgumentException("Unknown part mark field '" + field + "'."),
    };

    /// <summary>
    /// Move part marks apart, per drawing view, so none overlaps any other.
    /// </summary>
    /// <remarks>
    /// Overlap is checked in X and Y on each mark's own axis-aligned bounding box
    /// (<c>Mark.GetAxisAlignedBoundingBox()</c>). Marks in different views are never compared and
    /// never moved relative to each other, since their box coordinates are local to their own view.
    ///
    /// For each overlapping pair (j before k in iteration order), k is moved away from j's centre
    /// along whichever axis needs the smaller shift (X on a tie), by exactly that overlap amount,
    /// via <c>MoveObjectRelative</c>; the move is stored with <c>Modify()</c> and, after the commit,
    /// read back from the drawing database.
    ///
    /// <paramref name="scanWholeDrawing"/> switches from "marks currently selected" to "every part mark
    /// in the drawing" (up to a fixed cap and time budget). Marks that are not part marks are left out.
    /// </remarks>
    public static ResolveMarkOverlapsResultDto ResolveMarkOverlaps(
        DrawingHandler handler,
        string? modelPath,
        ParsedDrawingHandle? handle,
        bool dryRun,
        bool save,
        bool scanWholeDrawing)
    {
        // A mark must be selected only when working from the selection. A whole-drawing scan needs
        // no selection.
        Drawing drawing = DrawingOperations.ResolveDrawingForModify(handler, modelPath, handle, "changed", out string source, dryRun, usesSelection: !scanWholeDrawing);

        List<Mark> candidateMarks;
        bool scanTruncated = false;
        int skippedNonPartMarks = 0;
        if (scanWholeDrawing)
        {
            candidateMarks = FindAllMarks(drawing, out scanTruncated, out skippedNonPartMarks);
        }
        else
        {
            List<DrawingObject> selection = DrawingOperations.ReadSelection(handler);
            List<Mark> allSelectedMarks = selection.OfType<Mark>().ToList();
            // The cap counts every selected Mark before non-part marks are filtered out. This
            // keeps the quadratic pair loop bounded by the raw selection size.
            if (allSelectedMarks.Count > WholeDrawingMarkCap)
                throw new ArgumentException(
                    $"refused: {allSelectedMarks.Count} marks are selected; at most {WholeDrawingMarkCap} can be checked in one call " +
                    "(the pairwise comparison grows quadratically). Select fewer marks, or work through the drawing in parts.");
            candidateMarks = allSelectedMarks.Where(m => DescribeNonPartMark(m) == null).ToList();
            skippedNonPartMarks = allSelectedMarks.Count - candidateMarks.Count;
        }

        string skipNote = skippedNonPartMarks > 0
            ? $" {skippedNonPartMarks} mark(s) that are not part marks (bolt, reinforcement, ... marks) were left out."
            : string.Empty;
        skipNote += " Only marks in the same view are compared (a mark's box coordinates are local to its own view).";

        // With fewer than two marks no pair exists, so Checked and Overlapping are reported as 0
        // without reading any views or boxes.
        if (candidateMarks.Count < 2)
        {
            string message = scanWholeDrawing
                ? candidateMarks.Count == 0
                    ? "No part marks were found in the drawing, so nothing was checked."
                    : "Only one part mark was found in the drawing; there is nothing to check overlap against."
                : candidateMarks.Count == 0
                    ? "Nothing is selected in the drawing editor, so nothing was checked. Select two or more part marks in Tekla first, or pass scanWholeDrawing=true."
                    : "Only one Mark is selected; there is nothing to check overlap against. Select two or more marks, or pass scanWholeDrawing=true.";
            return new ResolveMarkOverlapsResultDto(source, drawing.Mark, dryRun, Saved: false, PairsChecked: 0, OverlapsFound: 0, Results: Array.Empty<MarkOverlapMoveDto>(), Message: message + skipNote, ScanWholeDrawing: scanWholeDrawing, MarksConsidered: candidateMarks.Count, Truncated: scanTruncated);
        }

        var items = new List<MarkItem>();
        int skippedViewlessMarks = 0;
        foreach (Mark mark in candidateMarks)
        {
            int? id = null;
            try
            {
                id = DatabaseObjectExtensions.GetIdentifier(mark).ID;
            }
            catch (Exception)
            {
                // An unreadable id is reported as null.
            }

            int viewId;
            try
            {
                // A mark whose view can't be read is left out of the overlap check rather than failing the whole call.
                viewId = DatabaseObjectExtensions.GetIdentifier(mark.GetView()).ID;
            }
            catch (Exception)
            {
                skippedViewlessMarks++;
                continue;
            }

            try
            {
                // A mark skipped here is not counted in any note; it only lowers MarksConsidered.
                items.Add(new MarkItem(mark, id, mark.GetAxisAlignedBoundingBox(), viewId));
            }
            catch (Exception)
            {
                // A mark that can't report its own bounding box is skipped rather than failing the whole call.
            }
        }
        if (skippedViewlessMarks > 0)
        {
            skipNote += $" {skippedViewlessMarks} mark(s) were left out because the view they belong to could not be read.";
        }

        var moves = new List<MarkOverlapMoveDto>();
        int pairsChecked = 0;
        int pairsOverlapping = 0;
        bool anyMoved = false;
        // Indexes into `items` of the entries moved this pass, each with the rows of `moves` it produced.
        var movedRows = new Dictionary<int, List<int>>();

        for (int outer = 0; outer < items.Count; outer++)
        {
            for (int inner = outer + 1; inner < items.Count; inner++)
            {
                // Both entries are re-read from items on every iteration, so boxes changed by
                // earlier moves are used.
                MarkItem markJ = items[outer];
                MarkItem markK = items[inner];

                // Box coordinates are local to each view, so comparing marks across views would
                // give meaningless overlaps.
                if (markJ.ViewId != markK.ViewId)
                    continue; // never compared, never moved relative to each other (different local coordinate spaces - see doc comment).

                pairsChecked++;

                // Overlap is the intersection width; a negative or zero value means the boxes are
                // apart. For example, j spanning X 0..10 and k spanning X 8..20 gives min(10,20) -
                // max(0,8) = 2.
                double overlapX = Math.Min(markJ.Box.MaxPoint.X, markK.Box.MaxPoint.X) - Math.Max(markJ.Box.MinPoint.X, markK.Box.MinPoint.X);
                double overlapY = Math.Min(markJ.Box.MaxPoint.Y, markK.Box.MaxPoint.Y) - Math.Max(markJ.Box.MinPoint.Y, markK.Box.MinPoint.Y);

                // Boxes that only touch (overlap exactly 0) count as disjoint.
                if (overlapX <= 0 || overlapY <= 0)
                    continue; // disjoint in X or Y - no collision to clear.

                pairsOverlapping++;

                double dx = 0;
                double dy = 0;
                // The pair is separated along the axis with the smaller overlap, and X wins a tie.
                // For example, overlapX 3 and overlapY 5 move k by 3 in X only, which is just
                // enough to make the boxes touch.
                if (overlapX <= overlapY)
                {
                    double centerKX = (markK.Box.MinPoint.X + markK.Box.MaxPoint.X) / 2;
                    double centerJX = (markJ.Box.MinPoint.X + markJ.Box.MaxPoint.X) / 2;
                    // When the centres are equal, k moves in the positive direction. The shift is
                    // exactly the overlap, so afterwards the edges touch (overlap 0), which line
                    // 458 no longer treats as a collision.
                    dx = centerKX >= centerJX ? overlapX : -overlapX;
                }
                else
                {
                    double centerKY = (markK.Box.MinPoint.Y + markK.Box.MaxPoint.Y) / 2;
                    double centerJY = (markJ.Box.MinPoint.Y + markJ.Box.MaxPoint.Y) / 2;
                    dy = centerKY >= centerJY ? overlapY : -overlapY;
                }

                if (dryRun)
                {
                    moves.Add(new MarkOverlapMoveDto(markK.Id, markJ.Id, Success: true, MoveX: dx, MoveY: dy, Message: FormattableString.Invariant($"DRY RUN: would move mark id={markK.Id} by ({dx:F1}, {dy:F1}) to clear mark id={markJ.Id} (overlap {overlapX:F1} x {overlapY:F1})."), ViewId: markJ.ViewId));
                    continue;
                }

                // The pre-move corner is recorded so that rows for failed moves report the box
                // that is still in place.
                double beforeMinX = markK.Box.MinPoint.X;
                double beforeMinY = markK.Box.MinPoint.Y;
                try
                {
                    var translation = new Vector(dx, dy, 0);
                    if (!markK.Mark.MoveObjectRelative(translation))
                    {
                        // BoxMinXReadBack holds the unchanged pre-move corner here, because
                        // nothing was moved.
                        moves.Add(new MarkOverlapMoveDto(markK.Id, markJ.Id, Success: false, MoveX: dx, MoveY: dy, Message: DrawingWrites.DescribeFailure(markK.Mark, "MoveObjectRelative"), BoxMinXReadBack: beforeMinX, BoxMinYReadBack: beforeMinY, ViewId: markJ.ViewId));
                        continue;
                    }

                    // The move is only stored once Modify() succeeds.
                    if (!markK.Mark.Modify())
                    {
                        moves.Add(new MarkOverlapMoveDto(markK.Id, markJ.Id, Success: false, MoveX: dx, MoveY: dy, Message: "MoveObjectRelative succeeded but " + DrawingWrites.DescribeFailure(markK.Mark, "Modify") + " The move was not stored.", BoxMinXReadBack: beforeMinX, BoxMinYReadBack: beforeMinY, ViewId: markJ.ViewId));
                        continue;
                    }

                    anyMoved = true;
                    RectangleBoundingBox newBoundingBox = markK.Mark.GetAxisAlignedBoundingBox();
                    // Later pairs must see k where it now sits, so the stored box is replaced with
                    // the one read right after the move. A mark moved here is later compared again
                    // with the box it has after this move, both as k and, on its own outer pass,
                    // as j.
                    items[inner] = markK with { Box = newBoundingBox };
                    if (!movedRows.TryGetValue(inner, out var rows))
                    {
                        rows = new List<int>();
                        movedRows[inner] = rows;
                    }
                    rows.Add(moves.Count);

                    moves.Add(new MarkOverlapMoveDto(
                        markK.Id,
                        markJ.Id,
                        Success: true,
                        MoveX: dx,
                        MoveY: dy,
                        Message: FormattableString.Invariant($"Moved mark id={markK.Id} by ({dx:F1}, {dy:F1}) to clear mark id={markJ.Id}."),
                        BoxMinXReadBack: beforeMinX,
                        BoxMinYReadBack: beforeMinY,
                        BoxMinXAfterImmediate: newBoundingBox.MinPoint.X,
                        BoxMinYAfterImmediate: newBoundingBox.MinPoint.Y,
                        ViewId: markJ.ViewId));
                }
                catch (Exception ex)
                {
                    moves.Add(new MarkOverlapMoveDto(markK.Id, markJ.Id, Success: false, MoveX: dx, MoveY: dy, Message: "Threw: " + ex.Message, BoxMinXReadBack: beforeMinX, BoxMinYReadBack: beforeMinY, ViewId: markJ.ViewId));
                }
            }
        }

        // A single DrawingHandler-scoped commit persists every move above (one drawing per handler per
        // call - `ResolveMarkOverlaps` resolves exactly one drawing).
        DrawingCommitResult? commit = null;
        int readBackFailureCount = 0;
        if (!dryRun && anyMoved)
        {
            // Read-back happens only after the commit, so it reflects what the drawing database
            // stored rather than the in-memory objects.
            commit = DrawingWrites.CommitAndSave(handler, drawing, "obdedor_resolve_mark_overlaps", save);
            readBackFailureCount = ReadBackMoves(items, movedRows, moves);
        }

        string endMessage = dryRun
            ? $"DRY RUN: checked {pairsChecked} pair(s), {pairsOverlapping} overlapping; nothing was moved."
            : $"Checked {pairsChecked} pair(s), {pairsOverlapping} overlapping, {moves.Count(r => r.Success)} move(s) applied and read back " +
              $"from the drawing database after the commit. " +
              (readBackFailureCount > 0
                  ? $"{readBackFailureCount} moved mark(s) did NOT read back at the moved position (success=false rows). "
                  : string.Empty) +
              (commit == null ? "Nothing needed saving." : commit.Describe());
        endMessage += skipNote;

        // MarksConsidered counts only marks whose view and box were read, not all candidates.
        return new ResolveMarkOverlapsResultDto(source, drawing.Mark, dryRun, Saved: commit?.Saved ?? false, PairsChecked: pairsChecked, OverlapsFound: pairsOverlapping, Results: moves, Message: endMessage, ScanWholeDrawing: scanWholeDrawing, MarksConsidered: items.Count, Truncated: scanTruncated, Committed: commit?.Committed ?? false);
    }

    // Re-reads the box of each moved mark from the drawing database after the commit and compares it with the box recorded
    // right after its move. Every row of a mark whose read-back box lies further than ReadBackTolerance from that box is
    // reported as success=false. Returns the number of moved marks that did not read back at the moved position.
    private static int ReadBackMoves(
        List<MarkItem> items,
        Dictionary<int, List<int>> movedRows,
        List<MarkOverlapMoveDto> results)
    {
        int failures = 0;
        foreach (KeyValuePair<int, List<int>> entry in movedRows)
        {
            MarkItem item = items[entry.Key];
            // items[entry.Key].Box holds the box taken right after this mark's last move, because
            // line 504 overwrites it on every move. That box is the one the committed state should
            // match.
            RectangleBoundingBox expected = item.Box;
            bool readBackOk = DrawingWrites.TryReadBack(
                item.Mark,
                () => item.Mark.GetAxisAlignedBoundingBox(),
                out RectangleBoundingBox fromDb,
                out string problem);
            // Only MinPoint is compared, within ReadBackTolerance. For example, a recorded
            // MinPoint.X of 12.0 and a read-back of 12.4 counts as stored; a read-back of 12.6
            // does not.
            bool moveLanded = readBackOk &&
                Math.Abs(fromDb.MinPoint.X - expected.MinPoint.X) <= ReadBackTolerance &&
                Math.Abs(fromDb.MinPoint.Y - expected.MinPoint.Y) <= ReadBackTolerance;
            // A mark that could not be read back is not counted as a failure. Its rows keep
            // Success and get a "check it in Tekla" note instead.
            if (readBackOk && !moveLanded)
                failures++;
            foreach (int resultIndex in entry.Value)
            {
                MarkOverlapMoveDto move = results[resultIndex];
                results[resultIndex] = readBackOk
                    ? moveLanded
                        ? move with { BoxMinXReadBack = fromDb.MinPoint.X, BoxMinYReadBack = fromDb.MinPoint.Y }
                        : move with
                        {
                            Success = false,
                            BoxMinXReadBack = fromDb.MinPoint.X,
                            BoxMinYReadBack = fromDb.MinPoint.Y,
                            Message = move.Message + FormattableString.Invariant($" BUT the drawing database reads its box back at ({fromDb.MinPoint.X:F1}, {fromDb.MinPoint.Y:F1}), not the moved ({expected.MinPoint.X:F1}, {expected.MinPoint.Y:F1}): the move was not stored."),
                        }
                    : move with { Message = move.Message + $" Could not read it back from the drawing database ({problem}); check it in Tekla." };
            }
        }
        return failures;
    }

    private sealed record MarkItem(Mark Mark, int? Id, RectangleBoundingBox Box, int ViewId);

    // Wall-clock cap on a whole-drawing mark scan.
    private static readonly TimeSpan WholeDrawingScanTimeBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Every part <see cref="Mark"/> in the drawing (<c>Drawing.GetSheet().GetAllObjects(typeof(Mark))</c>),
    /// up to <see cref="WholeDrawingMarkCap"/> marks and within <see cref="WholeDrawingScanTimeBudget"/>;
    /// <paramref name="truncated"/> tells whether either limit cut the scan short.
    /// </summary>
    private static List<Mark> FindAllMarks(
        Drawing drawing,
        out bool truncated,
        out int skippedNonPartMarks)
    {
        var marks = new List<Mark>();
        var seenIds = new HashSet<int>();
        DateTime scanTimeLimit = DateTime.UtcNow + WholeDrawingScanTimeBudget;
        truncated = false;
        skippedNonPartMarks = 0;

        DrawingObjectEnumerator enumerator = drawing.GetSheet().GetAllObjects(typeof(Mark));
        while (enumerator.MoveNext())
        {
            // The time budget is checked before each enumerated object, so a slow
            // DescribeNonPartMark call can end the scan partway through.
            if (DateTime.UtcNow > scanTimeLimit)
            {
                truncated = true;
                break;
            }

            if (enumerator.Current is not Mark mark)
                continue;

            int? id = null;
            try
            {
                id = DatabaseObjectExtensions.GetIdentifier(mark).ID;
            }
            catch (Exception)
            {
                // A mark whose id can't be read is not deduplicated.
            }
            // A mark whose id could not be read is never treated as a duplicate and may appear
            // more than once.
            if (id.HasValue && !seenIds.Add(id.Value))
                continue; // skip a mark already seen.

            if (DescribeNonPartMark(mark) != null)
            {
                skippedNonPartMarks++;
                continue;
            }

            // The cap is checked only after deduplication and the part-mark filter, so it limits
            // part marks kept. Reaching it with further marks still left marks the scan as
            // truncated.
            if (marks.Count >= WholeDrawingMarkCap)
            {
                truncated = true;
                break;
            }

            marks.Add(mark);
        }
        return marks;
    }
}

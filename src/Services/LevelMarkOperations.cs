/*
 * Places level marks on parts in a drawing. Part references or the parts selected in the drawing
 * editor become targets, and each target gets one view. Each part's solid is then measured for a
 * global top or bottom Z. PlanOrCreate moves that point into the view, shifts it by a paper offset
 * and either reports the plan or inserts, tags, commits and reads back each mark. Most per-part
 * problems become failed rows, not exceptions. Targets and points are joined through ModelId, so
 * the point list must hold each ModelId only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Holds the X/Y midpoint of one part's solid bounding box and the chosen top or bottom Z, in
/// global coordinates. When Error is set, the coordinates are zero and must not be used.
/// </summary>
internal sealed record LevelPoint(
    int ModelId,
    double X,
    double Y,
    double Z,
    string Error);

internal static class LevelMarkOperations
{
    /// <summary>
    /// Passed to CommitAndSave when marks are committed.
    /// </summary>
    public const string ToolName = "obdedor_add_level_marks";

    /// <summary>
    /// Wall-clock limit for the placement loop in PlanOrCreate. Targets reached after it ends
    /// become failed rows, and the result is flagged as timed out.
    /// </summary>
    private static readonly TimeSpan InsertBudget = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Together with LookupCap, this limits how many distinct parts ReadLevelPoints reads, both by
    /// count and by time, through ItemTimeBudget. Once TryTakeItem refuses, each remaining id gets
    /// an error point instead of being read.
    /// </summary>
    private static readonly TimeSpan LookupBudget = TimeSpan.FromSeconds(30);
    private const int LookupCap = 20000;

    // ---------------------------------------------------------------------
    // parts=： 解析成 LevelMarkTarget
    // ---------------------------------------------------------------------

    public static IReadOnlyList<LevelMarkTarget> ResolveParts(
        Tekla.Structures.Model.Model model,
        IReadOnlyList<string> parts)
    {
        // Each given string yields exactly one target, in input order, error rows included, so the
        // output lines up with the input. ViewId stays null here; FindTargets fills it in.
        var targets = new List<LevelMarkTarget>();
        foreach (var given in parts)
        {
            var resolved = ModelEditOperations.Resolve(model, given, out var error);
            if (resolved is null)
            {
                targets.Add(new LevelMarkTarget(given, null, null, error));
                continue;
            }

            // Objects that resolve but are not model parts keep their ID for reporting but carry
            // an error, so later steps skip them.
            if (resolved is not Tekla.Structures.Model.Part)
            {
                targets.Add(new LevelMarkTarget(
                    given,
                    resolved.Identifier.ID,
                    null,
                    "It is " + ModelEditOperations.NotAPart(resolved) + "; level marks go on parts."));
                continue;
            }

            targets.Add(new LevelMarkTarget(given, resolved.Identifier.ID, null, null));
        }

        return targets;
    }

    /// <summary>
    /// parts= 没给时，改用用户在图纸里点选中的部件。
    /// </summary>
    public static IReadOnlyList<LevelMarkTarget> FindTargets(
        Tekla.Structures.Drawing.DrawingHandler handler,
        string modelPath,
        ParsedDrawingHandle? handle,
        IReadOnlyList<LevelMarkTarget>? resolved,
        int? viewId,
        bool dryRun)
    {
        // With explicit parts, every valid id must share one view found by FindCommonView. Error
        // rows pass through unchanged, and only valid rows get that view id.
        if (resolved is not null)
        {
            // Duplicate ids are collapsed only for the view search. Duplicate targets stay in the
            // list and each gets its own row later.
            var sharedModelIds = resolved
                .Where((r) => r.Error is null)
                .Select((r) => r.ModelId!.Value)
                .Distinct()
                .ToList();
            // If no target is valid, nothing in the drawing is touched and the error rows are
            // returned as they are.
            if (sharedModelIds.Count == 0)
            {
                return resolved;
            }

            var view = DimensionOperations.FindCommonView(
                handler, modelPath, handle, sharedModelIds, viewId, dryRun, "given level marks");
            return resolved
                .Select((r) => r.Error is not null ? r : r with { ViewId = view.ViewId })
                .ToList();
        }

        // Without parts, the drawing is resolved with usesSelection so its editor selection can be
        // read. The drawing object itself is discarded here.
        DrawingOperations.ResolveDrawingForModify(
            handler, modelPath, handle, "given level marks", out _, dryRun,
            usesSelection: true);

        var targets = new List<LevelMarkTarget>();
        var seen = new HashSet<(int Part, int View)>();
        foreach (var part in DrawingOperations.ReadSelection(handler).OfType<Tekla.Structures.Drawing.Part>())
        {
            int? partId;
            try
            {
                // Reading ModelIdentifier can throw for some drawing parts; those are skipped
                // rather than failing the whole selection.
                partId = part.ModelIdentifier.ID;
            }
            catch (Exception)
            {
                continue;
            }

            var containingView = DrawingViews.TryGetViewId(part);
            // Skips parts with no known containing view and parts without a positive model id.
            if (containingView is null || partId is null or <= 0)
            {
                continue;
            }

            if (viewId is not null && containingView != viewId)
            {
                continue;
            }

            // A part selected in the same view twice counts once. The same part in two different
            // views yields two targets, one per view.
            if (!seen.Add((partId.Value, containingView.Value)))
            {
                continue;
            }

            targets.Add(new LevelMarkTarget(
                "selected drawing part",
                partId,
                containingView,
                null));
        }

        // Both checks throw before anything is placed, so a refused call leaves the drawing
        // unchanged.
        if (targets.Count == 0)
        {
            throw new ArgumentException(
                "parts was omitted and no drawing Part is selected in the drawing editor" +
                (viewId is null ? string.Empty : " in view " + viewId.Value.ToString(CultureInfo.InvariantCulture)) +
                ". Select the parts in the drawing (not marks or dimensions), or pass parts explicitly. Nothing was done.");
        }

        // Selections over 100 parts are refused outright rather than truncated; for example, 101
        // selected parts place nothing at all.
        if (targets.Count > 100)
        {
            throw new ArgumentException(
                $"{targets.Count} drawing parts are selected; at most 100 level marks are placed in one " +
                "call. Refusing to mark an arbitrary subset: narrow the selection, or pass parts in batches. Nothing was done.");
        }

        return targets;
    }

    // ---------------------------------------------------------------------
    // 标高点： 每个 ModelId 对应 Part 的 min.Z 或 max.Z。
    // 这里的 Z 是 Part 坐标，即 global 全局坐标；不会换算 active UCS 的局部 Z。
    // ---------------------------------------------------------------------

    public static IReadOnlyList<LevelPoint> ReadLevelPoints(
        Tekla.Structures.Model.Model model,
        IReadOnlyList<int> modelIds,
        string at)
    {
        // The reads run inside GlobalPlane.Run, so the solid points come back in global
        // coordinates.
        return GlobalPlane.Run(model, () =>
        {
            var results = new List<LevelPoint>();
            var budget = new ItemTimeBudget(LookupCap, LookupBudget);
            // Distinct keeps one point per model id, which PlanOrCreate relies on because
            // ToDictionary there throws on a duplicate key.
            foreach (var modelId in modelIds.Distinct())
            {
                if (!budget.TryTakeItem())
                {
                    results.Add(new LevelPoint(modelId, 0, 0, 0, "Not read: the time budget ran out."));
                    continue;
                }

                try
                {
                    var part = model.SelectModelObject(new Tekla.Structures.Identifier(modelId)) as Tekla.Structures.Model.Part;
                    if (part is null)
                    {
                        results.Add(new LevelPoint(
                            modelId, 0, 0, 0,
                            "The part could not be read again from the model."));
                        continue;
                    }

                    var solid = part.GetSolid();
                    if (solid is null || !solid.IsValid())
                    {
                        results.Add(new LevelPoint(
                            modelId, 0, 0, 0,
                            "The part has no valid solid, so its top/bottom cannot be measured."));
                        continue;
                    }

                    var min = solid.MinimumPoint;
                    var max = solid.MaximumPoint;
                    // Any value other than "bottom" takes the top. Example: min (0,0,3000) and max
                    // (200,400,3500) with at="top" give X 100, Y 200, Z 3500.
                    var z = at == "bottom" ? min.Z : max.Z;
                    results.Add(new LevelPoint(
                        modelId,
                        (min.X + max.X) / 2.0,
                        (min.Y + max.Y) / 2.0,
                        z,
                        null));
                }
                catch (Exception e)
                {
                    // One failing part becomes an error point and does not stop the others from
                    // being read.
                    results.Add(new LevelPoint(
                        modelId, 0, 0, 0,
                        "Reading the part failed: " + e.Message));
                }
            }

            return results;
        });
    }

    // ---------------------------------------------------------------------
    // 落点 → 标注 → commit/save
    // ---------------------------------------------------------------------

    public static AddLevelMarksResultDto PlanOrCreate(
        Tekla.Structures.Drawing.DrawingHandler handler,
        string modelPath,
        ParsedDrawingHandle? handle,
        ValidatedLevelMarkRequest request,
        IReadOnlyList<LevelMarkTarget> targets,
        IReadOnlyList<LevelPoint> points,
        bool dryRun,
        bool save,
        string? workPlaneWarning)
    {
        // If no target has a model id, a view and no error, the call returns all rows as failed
        // without resolving or opening the drawing.
        if (targets.All((t) => t.Error is not null || t.ModelId is null || t.ViewId is null))
        {
            var failed = targets
                .Select((t) => Failed(t, t.Error ?? "No view for this part."))
                .ToList();
            return new AddLevelMarksResultDto(
                handle?.Handle ?? string.Empty,
                null,
                dryRun,
                request.At,
                failed.Count, 0, failed.Count, false, failed, false, false, null,
                "None of the " + failed.Count.ToString(CultureInfo.InvariantCulture) +
                " given part(s) can get a level mark (see each row's error), so the drawing was not opened and nothing was placed.");
        }

        // Selection is only relevant when the request gave no explicit parts.
        var drawing = DrawingOperations.ResolveDrawingForModify(
            handler, modelPath, handle, "given level marks",
            out var drawingText, dryRun,
            usesSelection: request.Parts is null);
        var sheet = drawing.GetSheet();
        var warnings = new List<string>();

        if (workPlaneWarning is not null)
        {
            warnings.Add(workPlaneWarning);
        }

        // Keyed by ModelId; this throws if the point list repeats an id.
        var byPart = points.ToDictionary((p) => p.ModelId);
        // Each view id is resolved once. A failed resolution is cached as null, so its warning is
        // added only once while every target in that view still fails.
        var viewCache = new Dictionary<int, Tekla.Structures.Drawing.View?>();
        var plannedViews = new HashSet<int>();
        var duration = Stopwatch.StartNew();
        var timedOut = false;

        var rows = new List<LevelMarkRowDto>();
        var created = new List<(int RowIndex, Tekla.Structures.Drawing.LevelMark Mark, Tekla.Structures.Drawing.View View)>();

        foreach (var target in targets)
        {
            if (target.Error is not null || target.ModelId is null || target.ViewId is null)
            {
                rows.Add(Failed(target, target.Error ?? "No view for this part."));
                continue;
            }

            // Checked before each target, so time already spent on earlier inserts counts. The
            // current insert is never cut off midway.
            if (duration.Elapsed > InsertBudget)
            {
                timedOut = true;
                rows.Add(Failed(target, "Not placed: the 60 s budget for one call ran out. Call again for the rest."));
                continue;
            }

            // When the lookup misses, point is null, so the fallback message is used.
            if (!byPart.TryGetValue(target.ModelId.Value, out var point) || point.Error is not null)
            {
                rows.Add(Failed(target, point?.Error ?? "The part's level point was not read."));
                continue;
            }

            if (!viewCache.TryGetValue(target.ViewId.Value, out var view))
            {
                try
                {
                    view = DrawingViews.ResolveView(drawing, target.ViewId.Value) as Tekla.Structures.Drawing.View;
                }
                catch (ArgumentException e)
                {
                    view = null;
                    warnings.Add(e.Message);
                }

                viewCache[target.ViewId.Value] = view;
            }

            if (view is null)
            {
                rows.Add(Failed(target,
                    "View " + target.ViewId.Value.ToString(CultureInfo.InvariantCulture) +
                    " is not a model view of this drawing (any more)."));
                continue;
            }

            // The scale is needed to turn the paper-mm offsets into view units below.
            var viewScale = DrawingViews.TryGetScale(view);
            if (viewScale is null || viewScale.Value <= 0)
            {
                rows.Add(Failed(target,
                    "The scale of " + DrawingViews.Describe(view) +
                    " could not be read, so the paper offset cannot be placed."));
                continue;
            }

            Tekla.Structures.Geometry3d.Point basePoint;
            try
            {
                if (!DrawingWrites.TrySelect(view, out var selectError))
                {
                    rows.Add(Failed(target, "The view could not be read from the drawing database: " + selectError));
                    continue;
                }

                basePoint = DrawingViews.GlobalToView(view, new Tekla.Structures.Geometry3d.Point(point.X, point.Y, point.Z));
            }
            catch (Exception e)
            {
                rows.Add(Failed(target, "Converting the level point into the view failed: " + e.Message));
                continue;
            }

            // Example: an X offset of 10 paper mm at view scale 50 moves the insertion point 500
            // view units from the base point. Z is kept unchanged.
            var inserted = new Tekla.Structures.Geometry3d.Point(
                basePoint.X + request.OffsetXPaperMm * viewScale.Value,
                basePoint.Y + request.OffsetYPaperMm * viewScale.Value,
                basePoint.Z);
            // Plan views only add a warning; the mark is still placed.
            WarnIfPlan(view, target.ViewId.Value, plannedViews, warnings);

            // Sheet positions are informative only. A failed conversion leaves them null and the
            // row still goes ahead.
            var basePointAsBuilt = TrySheet(sheet, view, basePoint);
            var insertedAsBuilt = TrySheet(sheet, view, inserted);

            // The row starts as a success carrying the global Z as its level. Later failures copy
            // it with Success false, so the computed points stay in the output.
            var row = new LevelMarkRowDto(
                target.Given,
                target.ModelId,
                target.ViewId,
                true,
                null,
                point.Z,
                DrawingViews.TagPoint(view, basePoint),
                basePointAsBuilt,
                DrawingViews.TagPoint(view, inserted),
                insertedAsBuilt,
                null,
                null,
                null,
                null,
                null,
                null);
            // A dry run stops here and does not check that the part is still drawn in the view.
            if (dryRun)
            {
                rows.Add(row);
                continue;
            }

            Tekla.Structures.Drawing.ModelObject? part;
            try
            {
                part = DimensionOperations.FindInView(view, target.ModelId.Value);
            }
            catch (Exception e)
            {
                rows.Add(row with { Success = false, Error = "Finding the part in the view failed: " + e.Message });
                continue;
            }

            if (part is null)
            {
                rows.Add(row with
                {
                    Success = false,
                    Error = "The part is no longer drawn in " + DrawingViews.Describe(view) + ".",
                });
                continue;
            }

            try
            {
                // Attributes are loaded from the named settings first; Prefix and Postfix override
                // them only when the request supplies them.
                var settings = new Tekla.Structures.Drawing.LevelMark.LevelMarkAttributes(request.Settings);
                if (request.Prefix is not null)
                {
                    settings.Prefix = request.Prefix;
                }

                if (request.Postfix is not null)
                {
                    settings.Postfix = request.Postfix;
                }

                // Subtypes with a leader line anchor it at a copy of the base point. Other
                // subtypes use point placing.
                Tekla.Structures.Drawing.PlacingBase placing = DrawingCreationValidation.HasLeaderLine(request.SubType)
                    ? new Tekla.Structures.Drawing.LeaderLinePlacing(new Tekla.Structures.Geometry3d.Point(basePoint))
                    : new Tekla.Structures.Drawing.PointPlacing();

                // SubType is parsed by name from the request string. An unknown name throws, and
                // the catch below turns that into a failed row.
                var mark = new Tekla.Structures.Drawing.LevelMark(view, inserted, basePoint, placing, part, settings)
                {
                    SubType = (Tekla.Structures.Drawing.LevelMark.LevelMarkType)
                        Enum.Parse(typeof(Tekla.Structures.Drawing.LevelMark.LevelMarkType), request.SubType),
                };
                if (!mark.Insert())
                {
                    rows.Add(row with { Success = false, Error = DrawingWrites.DescribeFailure(mark, "Insert") });
                    continue;
                }

                // Tagging failure does not undo the insert; it is reported in the row and counted
                // in a warning later.
                var tagged = DrawingProvenance.TryTag(mark, out var tagError);
                rows.Add(row with
                {
                    LevelMarkId = DrawingViews.TryGetId(mark),
                    Tagged = tagged,
                    TagError = tagError,
                });
                // Records the index of the row just added so it can be updated after commit.
                created.Add((rows.Count - 1, mark, view));
            }
            catch (Exception e)
            {
                rows.Add(row with { Success = false, Error = "Inserting the level mark threw: " + e.Message });
            }
        }

        var placed = rows.Count((r) => r.Success);
        // In a dry run nothing is committed or saved, so both flags are false.
        if (dryRun)
        {
            return new AddLevelMarksResultDto(
                drawingText, drawing.Mark, true, request.At, rows.Count, placed, rows.Count - placed,
                timedOut, rows, false, false,
                warnings.Count == 0 ? null : warnings,
                "DRY RUN: nothing was placed. " +
                placed.ToString(CultureInfo.InvariantCulture) + " of " + rows.Count.ToString(CultureInfo.InvariantCulture) +
                " level mark(s) could be placed; each row gives the base point (where the mark points) and insertion point in view space (model mm) and on the sheet (paper mm), and levelMm, the global Z the mark should read.");
        }

        DrawingCommitResult? commit = null;
        // Commit and save happen only when at least one mark was inserted. Bounding boxes are read
        // only after the commit.
        if (created.Count > 0)
        {
            commit = DrawingWrites.CommitAndSave(handler, drawing, ToolName, save);
            foreach (var (rowIndex, mark, view) in created)
            {
                if (!DrawingWrites.TryReadBack(mark, () => mark.GetAxisAlignedBoundingBox(), out var box, out var readError))
                {
                    rows[rowIndex] = rows[rowIndex] with { ReadBackError = readError };
                    continue;
                }

                rows[rowIndex] = rows[rowIndex] with
                {
                    BoxView = DrawingViews.TagBox(view, box),
                    BoxSheet = DrawingViews.TryToSheetBox(sheet, view, box),
                };
            }
        }

        // Only rows where tagging was tried and failed count. Rows that were never tagged carry
        // null and are skipped.
        var unverified = rows.Count(r => r.Tagged == false);
        if (unverified > 0)
        {
            warnings.Add(unverified.ToString(CultureInfo.InvariantCulture) +
                " level mark(s) could not be given the MCP_CREATED provenance tag; they were created anyway.");
        }

        placed = rows.Count((r) => r.Success);
        return new AddLevelMarksResultDto(
            drawingText, drawing.Mark, false, request.At, rows.Count, placed, rows.Count - placed,
            timedOut, rows, commit?.Committed ?? false, commit?.Saved ?? false,
            warnings.Count == 0 ? null : warnings,
            "Placed " + placed.ToString(CultureInfo.InvariantCulture) + " of " + rows.Count.ToString(CultureInfo.InvariantCulture) +
            " level mark(s)." +
            (commit is null ? " Nothing was inserted, so nothing was committed." : " " + commit.Describe()) +
            " Each mark reads levelMm relative to the model origin (or your project base point, if one is set).");
    }

    /// <summary>
    /// Builds a failed row with every geometry and read-back field null.
    /// </summary>
    private static LevelMarkRowDto Failed(LevelMarkTarget target, string error)
    {
        return new LevelMarkRowDto(
            target.Given,
            target.ModelId,
            target.ViewId,
            false,
            error,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Returns null on any conversion error, so a row keeps its view-space data even without a
    /// sheet position.
    /// </summary>
    private static DrawingSpacePointDto? TrySheet(
        Tekla.Structures.Drawing.ContainerView sheet,
        Tekla.Structures.Drawing.ViewBase view,
        Tekla.Structures.Geometry3d.Point point)
    {
        try
        {
            return DrawingViews.SheetPoint(DrawingViews.ViewToSheet(sheet, view, point));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds at most one warning per view id, using the shared warned set. Any exception is
    /// swallowed because the check is advisory.
    /// </summary>
    private static void WarnIfPlan(
        Tekla.Structures.Drawing.View view,
        int viewId,
        HashSet<int> warned,
        List<string> warnings)
    {
        try
        {
            var display = view.DisplayCoordinateSystem;
            // The normal of the view's display plane is AxisX cross AxisY. For axes (1,0,0) and
            // (0,1,0) it is (0,0,1), a plan; for an elevation with (1,0,0) and (0,0,1) it is
            // (0,-1,0), not a plan.
            var normal = display.AxisX.Cross(display.AxisY);
            var estimatedLength = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
            // The length guard avoids dividing by zero for degenerate axes. The 0.99 threshold
            // treats views within about 8 degrees of the Z axis as plans.
            var isPlan = estimatedLength > 1e-9 && Math.Abs(normal.Z / estimatedLength) > 0.99;
            if (isPlan && warned.Add(viewId))
            {
                warnings.Add(DrawingViews.Describe(view) +
                    " is a plan (it looks along global Z): a level mark there is usually meaningless. Place level marks in elevations and sections.");
            }
        }
        catch (Exception)
        {
        }
    }
}

/*
 * Exposes one MCP tool that creates general arrangement drawings from model objects, either as one
 * drawing or as one drawing per phase, level or grid line. CreateGaDrawing validates and parses
 * the arguments into a GaRequest. ExecuteCreateGaDrawing plans the sheets through the model
 * service, can replace them with plans that carry erection details, and hands them to CreateOne or
 * CreateSplit. CreateOne inserts the drawing, then annotates it and adds detail views; each of
 * those opens the drawing and closes it in a finally block only if it opened it. One Stopwatch
 * started before planning bounds the whole call at 120 seconds, and split runs skip sheets whose
 * names already exist so that a repeated call continues the work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Tools;

[McpServerToolType]
public sealed class GaDrawingTools
{
    /// <summary>
    /// Kind key given to ConfirmedByUser.Covers and to ConfirmRequiredException, so that a user's
    /// confirmation of a sheet count is matched to this tool's split creation.
    /// </summary>
    private const string SheetsKind = "gaSheets";
    /// <summary>
    /// Drawing service, used for every drawing-side step: checking for an open drawing, listing
    /// existing GA names, inserting, annotating, adding details and closing.
    /// </summary>
    private readonly TeklaDrawingService fzz;
    /// <summary>
    /// Model service, used for model-side reads: sheet planning, detail graphing, part centres for
    /// marks and the settings-file lookup.
    /// </summary>
    private readonly TeklaModelService gaa;
    /// <summary>
    /// Gate whose Run wraps the whole creation in ExecuteCreateGaDrawing.
    /// </summary>
    private readonly TeklaGate gab;
    /// <summary>
    /// User-questions service, passed only to ConfirmQuestion.Run around the tool body.
    /// </summary>
    private readonly UserQuestions gac;
    /// <summary>
    /// Connection library settings, used only to build the execution-standard advice appended to a
    /// successful single drawing.
    /// </summary>
    private readonly ConnectionLibrarySettings gad;
    /// <summary>
    /// Learn settings, passed through to GaErectionDetails.Plan.
    /// </summary>
    private readonly LearnSettings gae;
    private readonly ILogger<GaDrawingTools> gaf;

    public GaDrawingTools(TeklaDrawingService drawingService, TeklaModelService modelService, TeklaGate gate,
        UserQuestions questions, ConnectionLibrarySettings librarySettings, LearnSettings learnSettings,
        ILogger<GaDrawingTools> logger)
    {
        fzz = drawingService;
        gaa = modelService;
        gab = gate;
        gac = questions;
        gad = librarySettings;
        gae = learnSettings;
        gaf = logger;
    }

    [ToolSearchTerms(
        "make a GA drawing, general arrangement drawing of the selected frame, create a drawing with front and top views, " +
        "drawing of selected members, new GA drawing, plan and elevation drawing of these parts, erection drawing, " +
        "plan at a level with view depth, elevation on a grid line, one GA per phase, erection drawings per level, " +
        "assembly marks and grid dimensions on a GA, details of column bases, splices and bracing on an erection drawing")]
    [McpServerTool(
        Name = "obdedor_create_ga_drawing",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false)]
    [Description("Creates a GA (general arrangement) drawing with views of model parts, assemblies or " +
        "components (GUIDs or IDs), or of the objects selected in the model. views: front, top, end, 3d, " +
        "oriented like the basic views of the first object, or by the global axes (orientation=global: top " +
        "looks down -Z with X right, front looks along Y, end along -X; for a frame whose first object is " +
        "sloped), or by the object given in orientation. The views are arranged, then the drawing is saved " +
        "and closed; each view row gives viewId, scale, sheet position (paper mm) and displayAxes. One " +
        "drawing per call; refused while a drawing is open in the editor. Success means the drawing exists: " +
        "do not call again (a duplicate). Marks are right only when numbering is up to date (numberingUpToDate). " +
        "Use dryRun first. Details: tekla://knowledge/drawing-tools.")]
    public object CreateGaDrawing(
        [Description("The new drawing name.")] string name,
        [Description("Parts, assemblies or components (GUIDs or IDs). Omit for the objects selected in the model.")] IReadOnlyList<string>? objects = null,
        [Description("Views: front, top, end, 3d (default front and top), or slices showing all in their box: {kind: plan, level, depthUp, depthDown} or {kind: elevation, gridLine, lookFrom (x, -x, y, -y), depthUp, depthDown}, mm (plan 500 up, 1000 down; elevation 1000). Several per sheet.")] JsonElement? views = null,
        [Description("Saved GA drawing settings name.")] string settings = "standard",
        [Description("Open the new drawing in the editor afterwards.")] bool openAfterCreate = false,
        [Description("firstObject (default), global, or the GUID or ID of the object whose basic views orient the drawing.")] string? orientation = null,
        [Description("Adds assemblyMarks (main parts), levelMarks (grid levels in elevations) and gridDimensions (between grid lines).")] IReadOnlyList<string>? annotate = null,
        [Description("phase, level or gridLine: one GA per value, named name - value, with its own objects; a plan or elevation without level or gridLine takes the value. Repeat the call to continue one that ran out of time.")] string? splitBy = null,
        [Description("Adds detail views where an erection drawing needs them: bases, splices, nodes (over 4 members), bracing (X crossings), levelChanges, or all. Places that look alike share one detail, the others listed as typical.")] IReadOnlyList<string>? details = null,
        [Description("Most detail views per sheet, default 8.")] int? maxDetails = null,
        [Description("Needed for more than 5 sheets.")] bool confirm = false,
        [Description("Only report what would be created.")] bool dryRun = false)
    {
        // The body runs inside two wrappers: ConfirmQuestion.Run, which gets gac, and
        // OutputToolRunner.Run. Both receive the same tool name.
        return ConfirmQuestion.Run(gac, gaf, "obdedor_create_ga_drawing", () =>
            OutputToolRunner.Run(gaf, "obdedor_create_ga_drawing", () =>
        {
            // All argument checks and parsing run before any Tekla call, so a bad argument fails
            // without reading the model or touching drawings.
            string checkedName = DrawingCreationValidation.ValidateGaName(name);
            string? splitPart = GaSpecs.ParseSplitBy(splitBy);
            // confirm only matters for the more-than-5-sheets check in CreateSplit, which a single
            // drawing never reaches. Passing it without splitBy is therefore refused, not ignored.
            if (confirm && splitPart == null)
            {
                throw new ArgumentException(
                    "confirm applies only with splitBy (more than 5 sheets ask first); one GA drawing needs no confirm. Nothing was created.");
            }
            (IReadOnlyList<string> detailKinds, int detailMax) = GaSpecs.ParseDetails(details, maxDetails);
            // The split part is passed to view parsing because, per the description, a plan or
            // elevation without its own level or grid line takes the split value.
            var request = new GaRequest(
                GaSpecs.ParseViews(views, splitPart),
                GaSpecs.ParseAnnotate(annotate),
                splitPart,
                detailKinds,
                detailMax);
            // Accepts at most 60000 identifiers. When objects is omitted, the planning step works
            // on the objects selected in the model, as the parameter description states.
            List<string>? checkedObjects = DrawingCreationValidation.NormalizeOptionalIdentifiers(
                objects,
                nameof(objects),
                60000,
                "the objects selected in the Tekla model");
            string checkedSettings = ModelEditValidation.RequireText(settings, nameof(settings));
            string checkedOrientation = DrawingCreationValidation.ValidateGaOrientation(orientation);
            // The result is typed as object because the split path returns
            // CreateGaDrawingsResultDto and the single path returns CreateGaDrawingResultDto.
            object result = ExecuteCreateGaDrawing(checkedObjects, request, checkedName, checkedSettings,
                openAfterCreate, dryRun, checkedOrientation, confirm);
            // Advice is appended only to a successful single-drawing result. Split results and
            // failures pass through unchanged.
            if (result is CreateGaDrawingResultDto single && single.Success)
            {
                string? advice = ExecutionStandardAdvice.For(gaa, gad);
                if (advice != null)
                {
                    return single with { Message = single.Message + " " + advice };
                }
            }
            return result;
        }));
    }

    private object ExecuteCreateGaDrawing(List<string>? objects, GaRequest request, string name,
        string settings, bool openAfterCreate, bool dryRun, string? orientation, bool confirm)
    {
        // Started before planning, so model planning, detail graphing, inserting and annotating
        // all count against the 120-second budget that AddDetails and CreateSplit check.
        var clock = Stopwatch.StartNew();
        return gab.Run<object>(() =>
        {
            var sheets = gaa.Execute("obdedor_create_ga_drawing.plan",
                model =>
                {
                    // A dry run skips the macro check, so a preview still works while a macro is
                    // running.
                    if (!dryRun)
                    {
                        MacroGuard.ThrowIfMacroRunning();
                    }
                    return GaDrawingOperations.PlanSheets(model, objects, request, orientation);
                });
            // Which split sheets already exist: a dry run lists them, a real run adds only the missing ones.
            HashSet<string>? existing = request.SplitBy == null ? null
                : fzz.Execute("obdedor_create_ga_drawing.existing", GaDrawingOperations.ExistingGaNames);
            if (request.DetailKinds.Count > 0)
            {
                List<int> todo = Enumerable.Range(0, sheets.Count)
                    .Where(i => existing == null || !existing.Contains(
                        GaSpecs.SheetName(name, sheets[i].SplitValue ?? string.Empty)))
                    .ToList();
                if (todo.Count > 0)
                {
                    // The graph budget is derived from the seconds left of the 120. For example,
                    // if 20 s went on planning, 100 is passed in.
                    int graphSeconds = GaDetailRows.GraphBudget(120d - clock.Elapsed.TotalSeconds);
                    List<GaPlan> graphed = gaa.Execute("obdedor_create_ga_drawing.details",
                        model => GaErectionDetails.Plan(model, todo.Select(i => sheets[i]).ToList(),
                            request, gae, gaf, graphSeconds));
                    // Graphed plans are written back to their original sheet indexes. The loop is
                    // bounded by both counts, so if fewer plans come back, the remaining sheets
                    // keep their plans without details.
                    for (int k = 0; k < todo.Count && k < graphed.Count; k++)
                    {
                        sheets[todo[k]] = graphed[k];
                    }
                }
            }
            if (request.SplitBy != null)
            {
                return CreateSplit(sheets, existing, name, settings, openAfterCreate, dryRun, confirm,
                    request, clock);
            }
            // The single path uses only the first planned sheet. Its progress range of 30 to 100
            // matches the range the split path divides among its sheets.
            return CreateOne(sheets[0], name, settings, openAfterCreate, dryRun, request.Annotate, 30, 100, clock, false);
        });
    }

    /// <summary>
    /// Previews or inserts one drawing. After a successful insert it annotates the drawing and then
    /// adds detail views, each only when a drawing handle exists and at least one view succeeded.
    /// Details get the upper half of the given progress range.
    /// </summary>
    private CreateGaDrawingResultDto CreateOne(GaPlan plan, string name, string settings,
        bool openAfterCreate, bool dryRun, IReadOnlyList<string> annotate, int progressFrom,
        int progressTo, Stopwatch clock, bool split)
    {
        if (dryRun)
        {
            // The mark of any drawing open in the editor is passed to DryRun, so the preview can
            // report what a real run would run into.
            string? open = fzz.Execute("obdedor_create_ga_drawing.open_drawing", GaDrawingOperations.OpenDrawingMark);
            return GaDetailRows.WithDetailNote(
                GaDrawingOperations.DryRun(plan, name, open) with
                {
                    Orientation = plan.Orientation,
                    SplitValue = plan.SplitValue,
                    Annotations = DryAnnotations(plan, annotate),
                    Details = GaDetailRows.DryRows(plan.Details),
                },
                plan.DetailNote);
        }

        // The plan's orientation and split value are stamped onto the insert result, so every row
        // reports them whether or not the insert succeeded.
        CreateGaDrawingResultDto created = fzz.Execute("obdedor_create_ga_drawing",
            handler => GaDrawingOperations.Create(handler, plan, name, settings, openAfterCreate)) with
        {
            Orientation = plan.Orientation,
            SplitValue = plan.SplitValue,
        };
        // A failed GADrawing.Insert with no handle gets an explanation based on the settings name.
        // It returns at once, since there is no drawing to annotate or detail.
        if (!created.Success && created.DrawingHandle == null &&
            created.Message.StartsWith("GADrawing.Insert", StringComparison.Ordinal))
        {
            return created with
            {
                Message = created.Message + ExplainFailedInsert(settings),
            };
        }
        // Annotating needs the handle to reopen the drawing and at least one successful view to
        // place anything in.
        if (annotate.Count > 0 && created.DrawingHandle != null &&
            created.Views.Any(v => v.Success))
        {
            created = created with { Annotations = Annotate(plan, created, annotate) };
        }
        // Details start at the midpoint of this drawing's progress range. For example, with 30 to
        // 100 they report from 65 to 100.
        if ((plan.Details?.Count ?? 0) > 0 && created.DrawingHandle != null &&
            created.Views.Any(v => v.Success))
        {
            (List<GaDetailRowDto> rows, List<string> warnings) = AddDetails(plan, created,
                progressFrom + (progressTo - progressFrom) / 2, progressTo, clock, split);
            // Detail warnings are appended after any existing ones. When there are none, Warnings
            // is left as it was, possibly null.
            created = created with
            {
                Details = rows,
                Warnings = warnings.Count == 0
                    ? created.Warnings
                    : (created.Warnings ?? Array.Empty<string>()).Concat(warnings).ToList(),
            };
        }
        return GaDetailRows.WithDetailNote(created, plan.DetailNote);
    }

    /// <summary>
    /// Adds one detail view per planned group, inside a drawing opened for the purpose. It returns
    /// one row per group, in order, plus warnings from rearranging and closing.
    /// </summary>
    private (List<GaDetailRowDto>, List<string>) AddDetails(GaPlan plan,
        CreateGaDrawingResultDto created, int progressFrom, int progressTo, Stopwatch clock,
        bool split)
    {
        // Non-null here because CreateOne calls this only when the plan has at least one detail
        // group.
        IReadOnlyList<ErectionDetailGroup> groups = plan.Details!;
        ParsedDrawingHandle handle = DrawingHandles.Parse(created.DrawingHandle);
        // Maps each successful view's id to its kind, so each detail can be related to the GA
        // views it belongs to.
        Dictionary<int, string> viewKinds = created.Views
            .Where(v => v.Success && v.ViewId != null)
            .ToDictionary(v => v.ViewId!.Value, v => v.Kind);
        // Records whether this call opened the drawing, so the finally block closes it only then
        // and leaves a drawing it did not open alone.
        bool openedHere;
        try
        {
            openedHere = fzz.Execute("obdedor_create_ga_drawing.details_open",
                handler => GaDrawingAnnotations.Open(handler, plan.ModelPath, handle));
        }
        catch (Exception ex)
        {
            gaf.LogWarning(ex, "{Tool}: the new GA could not be opened to add details.", "obdedor_create_ga_drawing");
            // If the drawing cannot be opened, every group gets a row carrying the error, and no
            // warnings are returned.
            return (groups.Select(g => GaDetailRows.Row(g,
                "No detail view: the new drawing could not be opened (" + ex.Message + ").")).ToList(), new List<string>());
        }

        var rows = new List<GaDetailRowDto>();
        var warnings = new List<string>();
        // Per-sheet clock for the 90-second detail budget, separate from the call-wide 120-second
        // clock.
        var detailClock = Stopwatch.StartNew();
        try
        {
            for (int i = 0; i < groups.Count; i++)
            {
                // Once the whole call passes 120 s, this group and all later groups get
                // not-reached rows and the loop stops. For example, with 3 groups and the budget
                // gone at i = 1, groups 1 and 2 are marked.
                if (clock.Elapsed.TotalSeconds > 120d)
                {
                    rows.AddRange(
                        groups.Skip(i).Select(g => GaDetailRows.Row(g,
                            GaDetailRows.NotReachedNote(120, split)) with
                            {NotReached = true}));
                    break;
                }
                // The per-sheet limit is not checked for the first group, so each sheet tries at
                // least one detail unless the call-wide budget has already run out.
                if (i > 0 && detailClock.Elapsed.TotalSeconds > 90d)
                {
                    rows.AddRange(
                        groups.Skip(i).Select(g => GaDetailRows.Row(g,
                            $"Not reached: the time budget of {90} s for the " +
                            $"details of one sheet ran out; obdedor_edit_drawing_views action=addDetail " +
                            $"adds it.") with {NotReached = true}));
                    break;
                }
                // Uses integer arithmetic. For example, with a range of 65 to 100 and 4 groups, i
                // = 2 gives 65 + 35 * 2 / 4 = 65 + 17 = 82.
                ToolProgress.Percent(
                    progressFrom + (progressTo - progressFrom) * i / groups.Count,
                    $"detail {i + 1} of {groups.Count}: {groups[i].Drawn.Label}");
                ErectionDetailGroup group = groups[i];
                // Each detail is a separate Execute call, so a failure stops the loop at that
                // group and the catch below accounts for the rest.
                rows.Add(fzz.Execute("obdedor_create_ga_drawing.detail",
                    handler => GaErectionDetails.AddOne(handler, plan.ModelPath, handle, viewKinds, group)));
            }
            // Rearranging runs only when at least one row reports a detail that was not placed.
            // Its message is kept as a warning.
            if (rows.Any(GaErectionDetails.NotPlaced))
            {
                warnings.Add(fzz.Execute("obdedor_create_ga_drawing.details_arrange",
                    handler => GaErectionDetails.Arrange(handler, plan.ModelPath, handle)));
            }
        }
        catch (Exception ex)
        {
            gaf.LogWarning(ex, "{Tool}: adding details to the new GA stopped.", "obdedor_create_ga_drawing");
            // Rows so far match the first groups one to one, so Skip(rows.Count) selects exactly
            // the groups that were not handled.
            rows.AddRange(groups.Skip(rows.Count).Select(g => GaDetailRows.Row(g,
                "Not made: adding details stopped (" + ex.Message + ").")));
        }
        finally
        {
            // Closes only a drawing this method opened. A non-null message from closing becomes a
            // warning and is not thrown.
            if (openedHere)
            {
                string? closed = fzz.Execute("obdedor_create_ga_drawing.details_close",
                    static handler => GaDrawingAnnotations.Close(handler));
                if (closed != null)
                {
                    warnings.Add(closed);
                }
            }
        }
        return (rows, warnings);
    }

    /// <summary>
    /// existing is non-null on this path, because ExecuteCreateGaDrawing always fetches existing
    /// names when splitBy is set.
    /// </summary>
    private CreateGaDrawingsResultDto CreateSplit(List<GaPlan> sheets,
        HashSet<string>? existing, string name, string settings, bool openAfterCreate, bool dryRun,
        bool confirm, GaRequest request, Stopwatch clock)
    {
        // Sheets that exist already are skipped, so repeating the call continues instead of creating duplicates.
        List<GaPlan> todo = sheets
            .Where(s => !existing!.Contains(
                GaSpecs.SheetName(name, s.SplitValue ?? string.Empty))).ToList();
        // Skipped names are reported so the caller sees which sheets a repeated call left alone.
        List<string> skipped = sheets.Except(todo)
            .Select(s => GaSpecs.SheetName(name, s.SplitValue ?? string.Empty)).ToList();
        List<string> names = todo.Select(s => GaSpecs.SheetName(name, s.SplitValue ?? string.Empty)).ToList();
        // Warnings come from the first planned sheet only. With no sheets, the list is empty.
        List<string> warnings = sheets.Count == 0 ? new List<string>() : new List<string>(sheets[0].Warnings);
        string splitBy = request.SplitBy!;

        // The preview covers only the sheets still to make and repeats the more-than-5 rule, so a
        // dry run shows whether a real run would ask first. The second flag is true here and false
        // in the real run's result.
        if (dryRun)
        {
            string? open = fzz.Execute("obdedor_create_ga_drawing.open_drawing", GaDrawingOperations.OpenDrawingMark);
            List<CreateGaDrawingResultDto> preview = todo.Select((s, i) => GaDetailRows.WithDetailNote(
                    GaDrawingOperations.DryRun(s, names[i], open) with
                    {
                        Orientation = s.Orientation,
                        SplitValue = s.SplitValue,
                        Annotations = DryAnnotations(s, request.Annotate),
                        Details = GaDetailRows.DryRows(s.Details),
                    }, s.DetailNote))
                .ToList();
            return new CreateGaDrawingsResultDto(true, true, splitBy, sheets.Count, preview,
                NullIfEmpty(skipped), null, NullIfEmpty(warnings),
                "DRY RUN: nothing was created. " +
                todo.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " GA drawing(s) would be made, one per " + splitBy +
                (skipped.Count == 0 ? string.Empty
                    : "; " + skipped.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                      " exist already and would be skipped") +
                (todo.Count > 5 ? $". More than {5} sheets: a real run asks first (or confirm=true)." : "."));
        }

        // The open-editor check runs only when there is something to create. A repeated call that
        // finds every sheet already made therefore succeeds even with a drawing open.
        if (todo.Count > 0)
        {
            string? comboOpen = fzz.Execute("obdedor_create_ga_drawing.open_drawing", GaDrawingOperations.OpenDrawingMark);
            if (comboOpen != null)
            {
                throw new ArgumentException(
                    $"A drawing ('{comboOpen}') is open in the drawing editor; Tekla cannot create drawings while one is open. " +
                    "Save and close it first (obdedor_active_drawing action=save, then action=close). Nothing was created.");
            }
        }
        // More than 5 sheets needs confirm=true or an earlier user confirmation that covers this
        // count under SheetsKind. The exception carries the kind, the count, a title and a
        // question listing sample names.
        if (todo.Count > 5 && !confirm &&
            !ConfirmedByUser.Covers(SheetsKind, todo.Count))
        {
            throw new ConfirmRequiredException(
                $"refused: {todo.Count} GA drawings is more than {5}; pass confirm=true to create them (or dryRun=true to " +
                "preview). Nothing was created.",
                SheetsKind, todo.Count, "Create GA drawings",
                $"Create {todo.Count} GA drawing(s), one per {splitBy}? Names: {ConfirmedByUser.Sample(names, 6)}.");
        }

        var created = new List<CreateGaDrawingResultDto>();
        var untouched = new List<string>();
        for (int i = 0; i < todo.Count; i++)
        {
            // The check is skipped for the first sheet, so each call makes at least one sheet.
            // Remaining names go to untouched, and the message tells the caller to repeat the
            // call.
            if (i > 0 && clock.Elapsed.TotalSeconds > 120d)
            {
                untouched.AddRange(names.Skip(i));
                break;
            }
            // For example, with 4 sheets, i = 1 reports 30 + 70 * 1 / 4 = 47, and that sheet's own
            // range is 47 to 65.
            ToolProgress.Percent(30 + 70 * i / todo.Count, $"GA {i + 1} of {todo.Count}: {names[i]}");
            // Open only the last sheet.
            created.Add(CreateOne(todo[i], names[i], settings, openAfterCreate && i == todo.Count - 1,
                false, request.Annotate, 30 + 70 * i / todo.Count, 30 + 70 * (i + 1) / todo.Count,
                clock, true));
        }
        ToolProgress.Percent(100, "GA drawings done");

        // Counts only sheets whose insert succeeded. Sheets made with failed annotations or
        // details still count.
        int made = created.Count(r => r.Success);
        string conclusion = "Created " + made.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " of " + todo.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " GA drawing(s), one per " + splitBy +
            (skipped.Count == 0 ? string.Empty :
                "; " + skipped.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " existed already and were skipped") +
            (untouched.Count == 0 ? "." :
                $". The time budget of {120} s ran out: " +
                untouched.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " not created yet; " +
                "call again with the SAME arguments to continue (made sheets are skipped by name).") +
            " Each drawing row has its drawingHandle.";
        // The call succeeds when at least one sheet was made, or when there was nothing left to
        // make because all sheets existed.
        return new CreateGaDrawingsResultDto(made > 0 || todo.Count == 0, false, splitBy, sheets.Count,
            created, NullIfEmpty(skipped), NullIfEmpty(untouched), NullIfEmpty(warnings), conclusion);
    }

    /// <summary>
    /// Empty lists become null, so the result omits those fields instead of sending empty arrays.
    /// </summary>
    private static List<string>? NullIfEmpty(List<string> list) => list.Count == 0 ? null : list;

    /// <summary>
    /// Builds preview rows from the plan alone, so nothing is opened. View ids are the plan's view
    /// indexes, which lets plan.Views[v.ViewId] find each view's name. Returns null when nothing
    /// was asked for or the plan has no annotation data.
    /// </summary>
    private static IReadOnlyList<GaAnnotationRowDto>? DryAnnotations(
        GaPlan plan, IReadOnlyList<string> annotate)
    {
        if (annotate.Count == 0 || plan.Annotation == null)
        {
            return null;
        }
        var rows = new List<GaAnnotationRowDto>();
        var view = plan.Views
            .Select((v, i) => new GaViewFacts(i, v.Kind, v.ViewCs, v.Slice))
            .ToList();
        (List<GaDimensionJob> dims, List<GaLevelJob> levels) =
            GaSpecs.PlanAnnotations(view, plan.Annotation,
                annotate.Contains("gridDimensions"), annotate.Contains("levelMarks"));
        foreach (GaViewFacts v in view)
        {
            // Jobs are grouped per view into at most one row per kind. For example, a view with
            // two dimension jobs gives one gridDimensions row with count 2: labels within a job
            // are joined by " | " and the jobs by "; ".
            List<GaDimensionJob> d = dims.Where(j => j.ViewId == v.ViewId).ToList();
            List<GaLevelJob> l = levels.Where(j => j.ViewId == v.ViewId).ToList();
            if (d.Count > 0)
            {
                rows.Add(new GaAnnotationRowDto("gridDimensions", null, d.Count, 0,
                    "would add in " + plan.Views[v.ViewId].Name + ": " +
                    string.Join("; ", d.Select(j => string.Join(" | ", j.Points.Select(p => p.Label))))));
            }
            if (l.Count > 0)
            {
                rows.Add(new GaAnnotationRowDto("levelMarks", null, l.Count, 0,
                    "would add in " + plan.Views[v.ViewId].Name + ": levels " +
                    string.Join(", ", l.Select(j => j.Label))));
            }
        }
        // The count is capped at 300, the same cap AssemblyMarks applies when marks are actually
        // added.
        if (annotate.Contains("assemblyMarks"))
        {
            rows.Add(new GaAnnotationRowDto("assemblyMarks", null,
                Math.Min(plan.Annotation.MainPartIds.Count, 300), 0,
                "would mark the " + plan.Annotation.MainPartIds.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " main part(s) that have no mark yet in each view"));
        }
        return rows;
    }

    /// <summary>
    /// The real counterpart of DryAnnotations. It plans jobs from the views that were created,
    /// opens the drawing, adds dimensions and levels in one Execute call, explains kinds that were
    /// asked for but got no jobs, adds assembly marks, and closes in finally. If opening fails, one
    /// annotate row carries the error.
    /// </summary>
    private List<GaAnnotationRowDto> Annotate(GaPlan plan, CreateGaDrawingResultDto created,
        IReadOnlyList<string> annotate)
    {
        var rows = new List<GaAnnotationRowDto>();
        ParsedDrawingHandle handle = DrawingHandles.Parse(created.DrawingHandle);
        GaAnnotationData data = plan.Annotation!;
        List<GaViewFacts> view = GaDrawingAnnotations.Facts(plan, created.Views);
        bool dims = annotate.Contains("gridDimensions");
        bool lvls = annotate.Contains("levelMarks");
        (List<GaDimensionJob> dimJobs, List<GaLevelJob> lvlJobs) =
            GaSpecs.PlanAnnotations(view, data, dims, lvls);

        bool openedHere;
        try
        {
            openedHere = fzz.Execute("obdedor_create_ga_drawing.annotate_open",
                handler => GaDrawingAnnotations.Open(handler, plan.ModelPath, handle));
        }
        catch (Exception ex)
        {
            gaf.LogWarning(ex, "{Tool}: the new GA could not be opened to annotate it.", "obdedor_create_ga_drawing");
            return new List<GaAnnotationRowDto> { new("annotate", null, 0, 0,
                "Not annotated: " + ex.Message) };
        }
        try
        {
            // Dimensions and level marks share a single drawing call, made only when there is at
            // least one job of either kind.
            if (dimJobs.Count + lvlJobs.Count > 0)
            {
                rows.AddRange(fzz.Execute("obdedor_create_ga_drawing.annotate",
                    handler => GaDrawingAnnotations.DimensionsAndLevels(handler, plan.ModelPath, handle,
                        dimJobs, lvlJobs)));
            }
            // When a kind was asked for but no job was planned, a row says why instead of leaving
            // the kind silently absent.
            if (dims && dimJobs.Count == 0)
            {
                rows.Add(new GaAnnotationRowDto("gridDimensions", null, 0, 0,
                    "No plan or elevation view crosses two grid lines square to it."));
            }
            if (lvls && lvlJobs.Count == 0)
            {
                rows.Add(new GaAnnotationRowDto("levelMarks", null, 0, 0,
                    "No elevation, front or end view has a grid level within the parts that a part reaches."));
            }
            if (annotate.Contains("assemblyMarks"))
            {
                rows.Add(AssemblyMarks(plan.ModelPath, handle, data.MainPartIds));
            }
        }
        catch (Exception ex)
        {
            gaf.LogWarning(ex, "{Tool}: annotating the new GA stopped.", "obdedor_create_ga_drawing");
            rows.Add(new GaAnnotationRowDto("annotate", null, 0, 0, "Annotating stopped: " + ex.Message));
        }
        finally
        {
            if (openedHere)
            {
                string? closed = fzz.Execute("obdedor_create_ga_drawing.annotate_close",
                    static handler => GaDrawingAnnotations.Close(handler));
                if (closed != null)
                {
                    rows.Add(new GaAnnotationRowDto("annotate", null, 0, 0, closed));
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// Marks at most the first 300 main parts. Marking alternates between services: the marks are
    /// planned on the drawing, part centres are read from the model, then the marks are added on
    /// the drawing. An early result from planning skips the last two steps. The row reports
    /// created, failed, already marked and not attempted counts.
    /// </summary>
    private GaAnnotationRowDto AssemblyMarks(string modelPath, ParsedDrawingHandle handle,
        IReadOnlyList<int> mainPartIds)
    {
        if (mainPartIds.Count == 0)
        {
            return new GaAnnotationRowDto("assemblyMarks", null, 0, 0,
                "None of the objects is the main part of an assembly.");
        }
        List<int> asked = mainPartIds.Take(300).ToList();
        AddPartMarksRequest request = GaDrawingAnnotations.AssemblyMarkRequest(asked);
        // Each id serves as its own identifier text, since the ids come straight from the plan and
        // need no lookup.
        var resolved = asked.Select(id => new ResolvedModelPart(
            id.ToString(System.Globalization.CultureInfo.InvariantCulture), id, null)).ToList();
        DrawingAnnotationOperations.PartMarkPlan target = fzz.Execute("obdedor_create_ga_drawing.marks_plan",
            handler => DrawingAnnotationOperations.PlanPartMarks(handler, modelPath, handle,
                request, resolved));
        AddPartMarksResultDto? result = target.EarlyResult;
        if (result == null)
        {
            DrawingAnnotationOperations.PartMarkModelData placement = gaa.Execute("obdedor_create_ga_drawing.marks_centres",
                model => DrawingAnnotationOperations.ReadPartCentres(model, target.ModelIds,
                    target.AssemblyModelId));
            result = fzz.Execute("obdedor_create_ga_drawing.marks",
                handler => DrawingAnnotationOperations.AddPartMarks(handler, target, request, placement));
        }
        // For example, 350 main parts gives 300 asked and 50 left out, and the row names the tool
        // that adds the rest.
        int leftOut = mainPartIds.Count - asked.Count;
        return new GaAnnotationRowDto("assemblyMarks", null, result.Created, result.Failed,
            result.SkippedAlreadyMarked.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " already marked, " +
            result.NotAttempted.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " not attempted" + (leftOut > 0
                ? $"; {leftOut.ToString(System.Globalization.CultureInfo.InvariantCulture)} main " +
                $"parts over 300 left out (obdedor_part_marks adds them)"
                : string.Empty));
    }

    /// <summary>
    /// Explains a failed insert from the settings name. For "standard", in any case, no lookup is
    /// made. Otherwise it searches for settings files with exactly that name: finding none suggests
    /// "standard", and finding some lists their folders and extensions.
    /// </summary>
    private string ExplainFailedInsert(string settings)
    {
        if (string.Equals(settings, "standard", StringComparison.OrdinalIgnoreCase))
        {
            return " The settings are 'standard', so check that the model is not read-only and that a GA " +
                "drawing can be created in Tekla by hand.";
        }

        try
        {
            IReadOnlyList<DrawingSettingsFileDto> same = gaa.Execute("obdedor_create_ga_drawing.settings",
                model => DrawingSettingsOperations.WithExactName(model, settings));
            return same.Count == 0
                ? $" Likely cause: no saved drawing settings file named '{settings}' was found in the model, project, " +
                  "firm or system folders (obdedor_find_drawing_settings lists what is there); try settings=\"standard\"."
                : $" A settings file named '{settings}' exists ({string.Join(", ", same.Select(m => $"{m.Scope} folder, ." + m.Extension))}); " +
                  "settings saved for another drawing type cannot be used for a GA drawing.";
        }
        catch (Exception ex)
        {
            // A failed lookup is logged at debug level and yields an empty string, so the original
            // insert message is returned unchanged.
            gaf.LogDebug(ex, "obdedor_create_ga_drawing: the settings could not be checked while explaining a failed insert.");
            return string.Empty;
        }
    }
}

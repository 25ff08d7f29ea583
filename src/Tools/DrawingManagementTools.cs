/*
 * Serves the drawing tools of an MCP server for the open Tekla Structures model. Each public tool
 * method checks and normalizes its arguments, refuses parameters that do not apply, and passes the
 * work to a private Execute* method inside OutputToolRunner.Run; the tools that change drawings
 * are also wrapped in ConfirmQuestion.Run. Most Execute* methods run under _gate.Run and split the
 * job into separate calls on the model connection (_modelService) and the drawing connection
 * (_drawingService), usually reading the model path first and handing it to the drawing operation.
 * Deletes, replace=true and bulk changes of more than five drawings are refused unless confirmed.
 * Assembly and cast unit creation first checks the main part and may change it, recording that
 * change so the undo plan can reverse it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Tools
{
    #pragma warning disable MEAI001

    /// <summary>
    /// Tools for the drawings in the open model: listing and changing them (find,
    /// open/close the drawing editor, bulk update/issue/unissue/delete), making
    /// them (obdedor_create_drawing), exporting to PDF and browsing their saved
    /// settings.
    /// </summary>
    [McpServerToolType]
    public sealed class DrawingManagementTools
    {
        /// <summary>
        /// Drawing-side connection: every drawing read or change goes through its Execute, with an
        /// operation name and a handler.
        /// </summary>
        private TeklaDrawingService _drawingService;
        /// <summary>
        /// Model-side connection, used for the model path, numbering, object lookups, main part
        /// changes and settings files, each in its own Execute call.
        /// </summary>
        private TeklaModelService _modelService;
        /// <summary>
        /// Most Execute* methods wrap their model and drawing calls in one _gate.Run; ExecuteClose,
        /// ExecuteSave and ExecuteFindDrawingSettings do not.
        /// </summary>
        private TeklaGate _gate;
        /// <summary>
        /// Its CanAsk decides whether a missing confirm is refused here or left to a question, and
        /// it asks the main part question in CreateAssemblyChecked.
        /// </summary>
        private UserQuestions _questions;
        private ILogger<DrawingManagementTools> _logger;
        /// <summary>
        /// Read only by WithStandardAdvice, which passes it with _modelService to
        /// ExecutionStandardAdvice.For.
        /// </summary>
        private ConnectionLibrarySettings _librarySettings;
        /// <summary>
        /// Passed to DirectCallHistory.RecordNested when a main part change is recorded as a nested
        /// call.
        /// </summary>
        private System.IServiceProvider _services;

        /// <summary>
        /// Stores the injected services; the constructor does no work of its own and makes no calls
        /// to Tekla.
        /// </summary>
        public DrawingManagementTools(TeklaDrawingService drawingService, TeklaModelService modelService,
            TeklaGate gate, UserQuestions questions, ILogger<DrawingManagementTools> logger,
            ConnectionLibrarySettings librarySettings, System.IServiceProvider services)
        {
            // Each dependency is kept as given; nothing here checks for null.
            _drawingService = drawingService;
            _modelService = modelService;
            _gate = gate;
            _questions = questions;
            _logger = logger;
            _librarySettings = librarySettings;
            _services = services;
        }

        /// <summary>
        /// Handle cap for update, issue, unissue and delete, passed to DrawingHandles.ParseList; it
        /// is also the upper clamp for the maxResults of obdedor_find_drawing_settings.
        /// </summary>
        private const int MaxHandlesPerBulkCall = 200;
        /// <summary>
        /// Handle cap for PDF export, both for given handles and for the Document Manager selection
        /// read in ExecuteExportPdf.
        /// </summary>
        private const int MaxHandlesPerPdfExport = 50;
        /// <summary>
        /// Upper clamp for maxResults in the find and drawing-object tools; for example,
        /// maxResults=5000 becomes 1000, and 0 or a negative value becomes 1.
        /// </summary>
        private const int MaxFindResults = 1000;

        /// <summary>Up to this many drawings a bulk change runs without a second call; more need confirm=true unless the client can ask.</summary>
        private const int MaxBulkWithoutConfirm = 5;

        /// <summary>Same value, as interpolated text for the refusal messages.</summary>
        private const string MaxBulkWithoutConfirmText = "5";

        /// <summary>
        /// Shared parameter and description texts, put together at compile time so the tool
        /// descriptions and the refusal messages quote the same limits.
        /// </summary>
        private const string DryRunDescription = "List what would happen to each drawing (and what would be skipped, with the reason) and change nothing; the active drawing is never switched.";
        private const string ConfirmDescription = "Required when more than " + MaxBulkWithoutConfirmText + " drawings are given and dryRun is false, unless the client can ask.";

        /// <summary>
        /// Appended to the descriptions of the bulk tools, so each tells the client where handles
        /// come from and when a handle counts as stale.
        /// </summary>
        private const string HandleNote = "Handles come from obdedor_find_drawings or obdedor_create_drawing and belong to the open model; a handle whose drawing was deleted, renamed or is of another model is refused as stale: call obdedor_find_drawings again.";
        private const string HandlesParamDescription = "Drawing handles from obdedor_find_drawings or obdedor_create_drawing, up to 200 per call.";
        /// <summary>
        /// Shared by the drawing-object tool description; it explains the geometry that
        /// includeGeometry adds.
        /// </summary>
        private const string GeometryNote = "includeGeometry adds boxes (corners, width, height, angle) for marks, texts, symbols and views, and for dimensions their segments with points and computedValueMm; coordinateSpace view is model mm in that view (sheetAxisAligned: the same box in paper mm), sheet is paper mm. A mark gives the modelId it labels.";

        /// <summary>The tool that gets, opens, closes or saves the drawing in the editor.</summary>
        public const string ActiveToolName = "obdedor_active_drawing";

        /// <summary>
        /// Used both as the commit message of the real main part change and in the arguments
        /// recorded for it, so the recorded call matches what was run.
        /// </summary>
        private const string SetMainCommitMessage = "MCP: set main part before an assembly drawing";

        /// <summary>
        /// Clamps maxResults to 1-1000 and offset to at least 0 before the search. With
        /// orphans=true every other filter is refused, except drawingType and maxResults; for
        /// example, nameContains="B" with offset=10 throws "nameContains, offset do not apply to
        /// orphans=true ..." and nothing is read.
        /// </summary>
        [ToolSearchTerms("list drawings, list all drawings in the model, get drawings, show every drawing, drawing list, delete drawings with no parts, clean up orphan drawings, drawings whose assembly was deleted, remove drawings that have no model objects, drawing cleanup")]
        [McpServerTool(Name = "obdedor_find_drawings", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Finds drawings in the open model by optional filters (all given must match); with none it lists every drawing (GA, assembly, single-part, cast unit, multi). Rows carry the drawingHandle the other drawing tools take; handles belong to the open model and survive server restarts. The scan stops after 50,000 drawings or 60 s (truncated, truncatedReason; totalMatched is then a lower bound). Rows are paged (maxResults, offset/nextOffset). orphans=true lists instead the drawings whose model objects no longer exist, to delete with obdedor_delete_drawings: only when NONE of the objects it points at exists, or it points at none; one whose objects cannot be read never is; only drawingType and maxResults apply; orphanCount counts all, issued and locked ones are flagged. A drawing kept on purpose for a removed part looks the same: review before deleting.")]
        public object FindDrawings(
            [Description("Text the drawing name contains, any case.")]
            string? nameContains = null,
            [Description("Text the drawing mark contains, any case.")]
            string? markContains = null,
            [Description("Text Title1, Title2 or Title3 contains, any case.")]
            string? titleContains = null,
            [Description("G (GA), W (single part), A (assembly), M (multi) or C (cast unit).")]
            string? drawingType = null,
            [Description("Up-to-date status, e.g. DrawingIsUpToDate, PartsWereModified, OriginalPartDeleted, AllPartsDeleted.")]
            string? upToDateStatus = null,
            [Description("Issued state.")]
            bool? isIssued = null,
            [Description("Frozen state.")]
            bool? isFrozen = null,
            [Description("Locked state.")]
            bool? isLocked = null,
            [Description("Ready-for-issue state.")]
            bool? isReadyForIssue = null,
            [Description("Rows per page, 1-1000; totalMatched counts all.")]
            int maxResults = 200,
            [Description("Objects to skip, in ID order: pass the previous nextOffset.")]
            int offset = 0,
            [Description("true: list orphan drawings instead (only drawingType and maxResults apply).")]
            bool orphans = false)
            => OutputToolRunner.Run<object>(_logger, "obdedor_find_drawings", () =>
            {
                // Orphan mode is checked first, so the normal filters are never applied together
                // with it.
                if (orphans)
                {
                    var ignored = new List<string>();
                    // Each pair is a parameter name and whether the caller gave it; offset counts
                    // as given only when it is not 0, because 0 is its default.
                    foreach (var (name, given) in new[]
                    {
                        ("nameContains", nameContains != null), ("markContains", markContains != null), ("titleContains", titleContains != null),
                        ("upToDateStatus", upToDateStatus != null), ("isIssued", isIssued.HasValue), ("isFrozen", isFrozen.HasValue),
                        ("isLocked", isLocked.HasValue), ("isReadyForIssue", isReadyForIssue.HasValue), ("offset", offset != 0),
                    })
                    {
                        if (given) ignored.Add(name);
                    }
                    // Picks "does" for one name and "do" for several, then refuses the whole call
                    // before any model or drawing access.
                    if (ignored.Count > 0)
                        throw new ModelEditValidationException(string.Join(", ", ignored) + (ignored.Count == 1 ? " does" : " do") +
                            " not apply to orphans=true (only drawingType and maxResults do). Nothing was done.");
                    // drawingType goes through OptionalText and maxResults gets the same 1-1000
                    // clamp as the normal search.
                    return ExecuteFindOrphans(ModelEditValidation.OptionalText(drawingType), Math.Max(1, Math.Min(MaxFindResults, maxResults)));
                }
                // Normal search: the filters pass through unchanged, and a negative offset is
                // raised to 0 so paging starts at the first row.
                return ExecuteFind(nameContains, markContains, titleContains, drawingType, upToDateStatus,
                    isIssued, isFrozen, isLocked, isReadyForIssue, Math.Max(1, Math.Min(MaxFindResults, maxResults)), Math.Max(0, offset));
            });

        /// <summary>
        /// Two modes. selected=true reads the editor selection and refuses objectType and a
        /// non-zero offset. Otherwise it lists the objects of one drawing, paged by offset. In both
        /// modes maxResults is clamped to 1-1000, and a blank drawingHandle becomes null, which
        /// means the drawing open in the editor.
        /// </summary>
        [ToolSearchTerms("what is on this drawing, list drawing content, marks and dimensions on a drawing, views in a drawing, count objects on a drawing, what does this drawing contain, what is selected in the drawing editor, selected drawing objects, current drawing selection, which marks or dimensions are selected in a drawing")]
        [McpServerTool(Name = "obdedor_get_drawing_objects", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Lists what is ON a drawing (views, marks, dimensions, texts, parts, bolts, welds...), nested views included, each once. countsByType covers every type even when objectType filters the list; entries give type, id (the ids of obdedor_delete_drawing_objects and obdedor_drawing_display), a guid inside the drawing (no tool takes it), viewId and, for a model-linked object, modelId and modelGuid (often null: prefer modelId). The scan stops at 20,000 objects or 30 s (truncated; counts may then be incomplete). The drawing need not be open. For the views themselves: obdedor_get_drawing_views. Paged (offset/nextOffset). selected=true lists instead the objects selected in the drawing editor (only the open drawing has a selection; objectType and offset do not apply). resolveModelObjects also reads type, name, profile, material and assembly mark. " + GeometryNote + " Read-only.")]
        public object GetDrawingObjects(
            [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")]
            string? drawingHandle = null,
            [Description("Only this type, any case: Bolt, Mark, StraightDimension, Text, View... Omit for all.")]
            string? objectType = null,
            [Description("Objects per page, 1-1000; matchedCount counts all.")]
            int maxResults = 200,
            [Description("Add box geometry where there is one.")]
            bool includeGeometry = false,
            [Description("Also read each linked model object.")]
            bool resolveModelObjects = false,
            [Description("Objects to skip, in ID order: pass the previous nextOffset.")]
            int offset = 0,
            [Description("true: list the objects selected in the drawing editor instead.")]
            bool selected = false)
            => OutputToolRunner.Run<object>(_logger, "obdedor_get_drawing_objects", () =>
            {
                if (selected)
                {
                    // Collects every parameter that selection mode cannot honour, so one refusal
                    // names them all.
                    var notApplying = new List<string>();
                    if (!string.IsNullOrWhiteSpace(objectType)) notApplying.Add("objectType");
                    if (offset != 0) notApplying.Add("offset");
                    if (notApplying.Count > 0)
                        throw new ModelEditValidationException(string.Join(", ", notApplying) + (notApplying.Count == 1 ? " does" : " do") +
                            " not apply to selected=true (the selection is read from the open drawing). Nothing was done.");
                    // Even in selection mode a given handle is parsed, so a bad handle is refused
                    // here, and the parsed handle is passed on as openHandle.
                    var selectedHandle = string.IsNullOrWhiteSpace(drawingHandle) ? (ParsedDrawingHandle?)null : DrawingHandles.Parse(drawingHandle);
                    return ExecuteGetSelectedDrawingObjects(Math.Max(1, Math.Min(MaxFindResults, maxResults)), includeGeometry, resolveModelObjects, selectedHandle);
                }
                // Whitespace-only handles count as omitted; anything else must parse, and
                // DrawingHandles.Parse decides what a bad handle does.
                var handle = string.IsNullOrWhiteSpace(drawingHandle) ? (ParsedDrawingHandle?)null : DrawingHandles.Parse(drawingHandle);
                return ExecuteGetDrawingObjects(handle, ModelEditValidation.OptionalText(objectType),
                    Math.Max(1, Math.Min(MaxFindResults, maxResults)), includeGeometry, resolveModelObjects, Math.Max(0, offset));
            });

        /// <summary>Get, open, close or save, depending on action.</summary>
        [ToolSearchTerms("which drawing is open, get the active drawing, current drawing in the editor, open a drawing, show a drawing in the editor, close the drawing, close without saving, save the open drawing, save the drawing")]
        [McpServerTool(Name = ActiveToolName, ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description("Gets, opens, closes or saves the drawing in the Tekla Structures drawing editor. action=get only reads: the open drawing with the drawingHandle the other drawing tools take, or {open: false} when none is open. action=open makes drawingHandle the active drawing (showDrawing=false opens it hidden, faster). action=close closes the open one, saved unless save=false, which DISCARDS its unsaved changes and needs confirm. action=save saves it. With none open, close answers success and save success=false.")]
        public object ActiveDrawing(
            [Description("get, open, close or save.")]
            string action,
            [Description("open: the drawing handle (required).")]
            string? drawingHandle = null,
            [Description("open: false opens the drawing hidden.")]
            bool? showDrawing = null,
            [Description("close: save before closing. false discards unsaved changes and needs confirm=true.")]
            bool? save = null,
            [Description("close: required with save=false unless the client can ask.")]
            bool? confirm = null)
            => ConfirmQuestion.Run(_questions, _logger, ActiveToolName, () => OutputToolRunner.Run<object>(_logger, ActiveToolName, () =>
            {
                // Case and surrounding spaces are ignored, and a null action becomes empty, which
                // then fails the action check below with a refusal.
                var normalizedAction = (action ?? string.Empty).Trim().ToLowerInvariant();
                // Each triple is a parameter name, whether it was given, and whether it applies to
                // the action; a name is kept when it is given but does not apply. For example,
                // action=get with save=false yields ["save"].
                var ignored = new[] { ("drawingHandle", drawingHandle != null, normalizedAction == "open"),
                                      ("showDrawing", showDrawing.HasValue, normalizedAction == "open"),
                                      ("save", save.HasValue, normalizedAction == "close"),
                                      ("confirm", confirm.HasValue, normalizedAction == "close") }
                    .Where(p => p.Item2 && !p.Item3).Select(p => p.Item1).ToList();
                // The action is checked before the ignored list, so an unknown action is reported
                // first even when ignored parameters were also given.
                if (normalizedAction != "get" && normalizedAction != "open" && normalizedAction != "close" && normalizedAction != "save")
                    throw new ModelEditValidationException("action must be get, open, close or save (got '" + action + "'). Nothing was done.");
                // Refuses before any Tekla call; for example, action=save with drawingHandle gives
                // "drawingHandle does not apply to action=save. Nothing was done."
                if (ignored.Count > 0)
                    throw new ModelEditValidationException(string.Join(", ", ignored) + (ignored.Count == 1 ? " does" : " do") + " not apply to action=" + normalizedAction + ". Nothing was done.");
                switch (normalizedAction)
                {
                    case "get":
                        // ExecuteGetActive returns null when no drawing is open, and that null
                        // becomes the {open: false} answer with a hint on how to open one.
                        return (object?)ExecuteGetActive()
                            ?? new NoActiveDrawingDto(false, "No drawing is open in the drawing editor. Open one with obdedor_active_drawing action=open (handles from obdedor_find_drawings).");
                    case "open":
                        // Only open needs a handle; showDrawing defaults to true, so the drawing
                        // is shown unless the caller passes false.
                        if (string.IsNullOrWhiteSpace(drawingHandle))
                            throw new ModelEditValidationException("action=open needs drawingHandle (from obdedor_find_drawings). Nothing was opened.");
                        return ExecuteOpen(DrawingHandles.Parse(drawingHandle!), showDrawing ?? true);
                    case "save":
                        return ExecuteSave();
                    // Close: saving is the default. Only save=false without confirm on a client
                    // that cannot ask is refused here; when the client can ask, both flags go on
                    // to ExecuteClose as given.
                    default:
                        var saveFirst = save ?? true;
                        var confirmed = confirm ?? false;
                        if (!saveFirst && !confirmed && !_questions.CanAsk)
                            throw new ModelEditValidationException("refused: save=false closes the drawing WITHOUT saving and discards its unsaved changes; pass confirm=true to do that, or save=true (the default) to keep them. Nothing was closed.");
                        return ExecuteClose(saveFirst, confirmed);
                }
            }));

        /// <summary>
        /// Under _gate, reads the model path on the model connection, then asks the drawing service
        /// for the open drawing of that model; a null result means none is open.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private DrawingDto? ExecuteGetActive()
        {
            return _gate.Run(() =>
            {
                var modelPath = GetModelPath("obdedor_active_drawing.get");
                return _drawingService.GetActiveDrawing(modelPath);
            });
        }

        /// <summary>
        /// Order of steps: parse the action, refuse includeIssuedOrLocked outside update, parse and
        /// cap the handles at 200, build labels for the confirmation question, apply the bulk
        /// confirm rule, then run. For example, 6 handles without confirm or dryRun are refused
        /// unless ConfirmedByUser already covers 6 drawings for that verb.
        /// </summary>
        [ToolSearchTerms("update drawings, refresh drawings from the model, press Update on the drawing list, issue drawings, unissue drawings, issue a drawing for construction, withdraw an issued drawing, bulk update drawings")]
        [McpServerTool(Name = "obdedor_update_or_issue_drawings", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Updates, issues or unissues drawings in bulk, as on the drawing list. action=update refreshes each drawing from the model; refused while a drawing is open in the editor; drawings not numbered up to date are skipped (obdedor_run_numbering first); issued, locked and frozen drawings are skipped unless includeIssuedOrLocked. action=issue skips issued ones, unissue those not issued. Skips come back per drawing with the reason. More than " + MaxBulkWithoutConfirmText + " drawings need confirm (not a dry run). Deleting is obdedor_delete_drawings. " + HandleNote)]
        public BulkDrawingActionResultDto UpdateOrIssueDrawings(
            [Description("update, issue or unissue.")]
            string action,
            [Description(HandlesParamDescription)]
            IReadOnlyList<string> drawingHandles,
            [Description(DryRunDescription)]
            bool dryRun = false,
            [Description(ConfirmDescription)]
            bool confirm = false,
            [Description("action=update: also update issued, locked and frozen drawings.")]
            bool includeIssuedOrLocked = false)
            => ConfirmQuestion.Run(_questions, _logger, "obdedor_update_or_issue_drawings", () => OutputToolRunner.Run(_logger, "obdedor_update_or_issue_drawings", () =>
            {
                // ParseLifecycleAction throws for null or unknown text, so action is known to be
                // non-null when it is trimmed in the message below.
                var kind = ParseLifecycleAction(action);
                if (kind != BulkKind.Update && includeIssuedOrLocked)
                    throw new ArgumentException("includeIssuedOrLocked applies only to action=update; action=" + action.Trim().ToLowerInvariant() + " has its own skip rules. Nothing was changed.");
                var parsed = DrawingHandles.ParseList(drawingHandles, MaxHandlesPerBulkCall);
                var labels = parsed.Select(p => DrawingLabels.Describe(p.Handle)).ToList();
                // The verb is the enum name in lower case ("update", "issue" or "unissue"); it
                // also becomes part of the confirmation key.
                RequireBulkConfirm(kind.ToString().ToLowerInvariant(), labels, parsed.Count, includeIssuedOrLocked, dryRun, confirm);
                return ExecuteBulk("obdedor_update_or_issue_drawings", parsed, kind, includeIssuedOrLocked, dryRun);
            }));

        /// <summary>
        /// Maps the trimmed, lower-cased action to a BulkKind; "delete" is not accepted here and
        /// gets a pointer to obdedor_delete_drawings.
        /// </summary>
        private static BulkKind ParseLifecycleAction(string action)
        {
            switch ((action ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "update": return BulkKind.Update;
                case "issue": return BulkKind.Issue;
                case "unissue": return BulkKind.Unissue;
                default: throw new ArgumentException(
                    "action must be update, issue or unissue (got '" + action + "'). Deleting is obdedor_delete_drawings.");
            }
        }

        /// <summary>
        /// The main part answer is created once per tool call, outside the body passed to
        /// ConfirmQuestion.Run, so if that body runs more than once, a recorded answer is reused
        /// and the main part question is not asked again. The part kind goes straight to
        /// ExecuteCreatePart; assembly and cast unit go through CreateAssemblyChecked. Both results
        /// go through WithStandardAdvice.
        /// </summary>
        [ToolSearchTerms("create a part drawing, drawing of a beam, single part drawing, create an assembly drawing, assembly drawing for a part, create a cast unit drawing, precast drawing, make a drawing of a model object, workshop drawing, second sheet of a drawing, try other drawing settings, recreate a drawing with other settings, replace a drawing")]
        [McpServerTool(Name = "obdedor_create_drawing", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Creates a drawing of a model object. kind=part: single-part drawing of partGuid. kind=assembly or castUnit: of assemblyGuid, or of the assembly of partGuid; castUnitById (castUnit only) follows the cast unit by id. attributes: saved drawing settings (obdedor_find_drawing_settings). Assembly and cast unit drawings need numbering up to date; a failed create names the likely cause. Tekla keeps one drawing per mark and sheet: sheetNumber makes another sheet beside an existing drawing (to compare settings), replace=true deletes the existing drawing of that sheet first (the confirm of obdedor_delete_drawings; issued, locked or frozen ones are refused). Fails while a drawing is open in the editor. Parameters that do not apply to the kind are refused.")]
        public CreateDrawingResultDto CreateDrawing(
            [Description("part, assembly or castUnit.")]
            string kind,
            [Description("GUID or ID of a part: kind=part, or the assembly of it.")]
            string? partGuid = null,
            [Description("GUID or ID of the assembly or cast unit (not kind=part).")]
            string? assemblyGuid = null,
            [Description("Saved drawing settings name.")]
            string attributes = "standard",
            [Description("Open the new drawing in the editor.")]
            bool openAfterCreate = false,
            [Description("castUnit: follow the cast unit by id, not by position.")]
            bool? castUnitById = null,
            [Description("Sheet number, 1 or more (2 makes a second sheet of the mark).")]
            int? sheetNumber = null,
            [Description("Delete the existing drawing of this object and sheet first.")]
            bool replace = false,
            [Description("replace: required unless the client can ask.")]
            bool confirm = false)
        {
            MainPartAnswer mainPart = new MainPartAnswer();
            return ConfirmQuestion.Run(_questions, _logger, "obdedor_create_drawing", () => OutputToolRunner.Run(_logger, "obdedor_create_drawing", () =>
            {
                // Case, underscores, hyphens and spaces are ignored, so "Cast_Unit", "cast-unit"
                // and "cast unit" all become "castunit".
                var normalized = (kind ?? string.Empty).Trim().ToLowerInvariant().Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
                if (normalized != "part" && normalized != "assembly" && normalized != "castunit")
                    throw new ArgumentException("kind must be part, assembly or castUnit (got '" + kind + "').");
                RequireText(attributes, "attributes");
                // sheetNumber, when given, must be 1 to 999; 0 or 1000 is refused before anything
                // is read.
                if (sheetNumber.HasValue && (sheetNumber.Value < 1 || sheetNumber.Value > 999))
                    throw new ArgumentException($"sheetNumber must be 1 to 999 (got {sheetNumber}). Nothing was created.");
                // confirm is only meaningful for replace; confirm=true with replace=false is
                // refused rather than ignored.
                if (confirm && !replace)
                    throw new ArgumentException("confirm applies only to replace=true. Nothing was created.");
                // With replace=true and no confirm, only a client that can ask gets past this
                // point; otherwise nothing is deleted or created.
                if (replace && !confirm && !_questions.CanAsk)
                    throw new ModelEditValidationException("refused: replace=true deletes the existing drawing before creating the new one; pass confirm=true to do that. Nothing was deleted or created.");
                // The sheet, replace, confirm and settings name travel together to the replace
                // pre-check and to the drawing operation.
                var options = new CreateDrawingOptions(sheetNumber, replace, confirm, attributes);
                // Reports 5% progress before the first model read.
                ToolProgress.Percent(5, "Reading the model object");
                // Part drawings take only partGuid: assemblyGuid and castUnitById are refused, so
                // a caller does not get a part drawing while thinking an assembly was used.
                if (normalized == "part")
                {
                    if (!string.IsNullOrWhiteSpace(assemblyGuid))
                        throw new ArgumentException("assemblyGuid does not apply to kind=part; give the part in partGuid, or use kind=assembly. Nothing was created.");
                    if (castUnitById.HasValue)
                        throw new ArgumentException("castUnitById applies only to kind=castUnit. Nothing was created.");
                    RequireText(partGuid, nameof(partGuid));
                    return WithStandardAdvice(ExecuteCreatePart(partGuid, attributes, openAfterCreate, options));
                }
                // For assembly and cast unit either GUID is enough (RequireAssemblyOrPart);
                // castUnitById defaults to false when omitted.
                if (normalized == "assembly" && castUnitById.HasValue)
                    throw new ArgumentException("castUnitById applies only to kind=castUnit. Nothing was created.");
                RequireAssemblyOrPart(assemblyGuid, partGuid);
                var castUnit = normalized == "castunit";
                return WithStandardAdvice(CreateAssemblyChecked(assemblyGuid, partGuid, attributes, openAfterCreate,
                    castUnit, castUnitById ?? false, options, mainPart));
            }));
        }

        /// <summary>
        /// Creates an assembly or cast unit drawing, first checking its main
        /// part. When the check finds an issue and the client can ask, the user
        /// is asked once: a declined, timed-out or dismissed question creates
        /// nothing; setMain changes the main part first, and when the numbering
        /// then reads out of date the call ends without a drawing. Any other
        /// answer, or a client that cannot ask, creates the drawing with the
        /// warning in its message and changes nothing. The outcome travels in
        /// the result's Assembly, MainPartChange or Message.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private CreateDrawingResultDto CreateAssemblyChecked(string? assemblyGuid, string? partGuid, string attributes, bool openAfterCreate, bool castUnit,
            bool castUnitById, CreateDrawingOptions options, MainPartAnswer answer)
        {
            // The label only changes the wording of the question and the messages.
            var assemblyLabel = castUnit ? "cast unit" : "assembly";
            // A read failure here is only logged: the create reports the problem itself.
            MainPartIssue? issue = null;
            // A failed read leaves issue null, so the drawing is still created without the main
            // part check.
            try
            {
                AssemblyMainPartFacts? facts = ExecuteReadMainPartFacts(assemblyGuid, partGuid);
                // No facts means nothing to decide; otherwise AssemblyMainPart.Decide returns the
                // issue, or null when it finds none.
                issue = facts == null ? null : AssemblyMainPart.Decide(facts);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "{Operation}: the main part check could not read the assembly; creating without it.", "obdedor_create_drawing");
            }

            // Holds the warning that is appended to the create's message when the drawing is made
            // as-is despite an issue.
            string? readOnlyNote = null;
            if (issue != null)
            {
                // Asks only when no answer has been recorded yet and the client can ask; with no
                // client question, Choice stays null and the drawing is created as-is with the
                // note.
                if (answer.Choice == null && _questions.CanAsk)
                {
                    var (pickValues, pickLabels) = AssemblyMainPart.Choices(issue);
                    var choice = _questions.AskChoiceAsync(AssemblyMainPart.Question(issue, assemblyLabel),
                        pickValues, pickLabels, "Main part", "asIs").GetAwaiter().GetResult();
                    // An accepted answer stores the picked value; Unavailable leaves Choice null,
                    // which later falls through to the as-is path; any other outcome (declined,
                    // timed out, dismissed) becomes cancel.
                    if (choice.Outcome == QuestionOutcome.Accepted)
                        answer.Choice = choice.Value;
                    else if (choice.Outcome != QuestionOutcome.Unavailable)
                    {
                        answer.Choice = "cancel";
                        // A time-out is checked before Declined, so a timed-out question is
                        // reported as a time-out whatever its outcome value is.
                        answer.Why = choice.TimedOut ? "the question timed out"
                            : choice.Outcome == QuestionOutcome.Declined ? "the user declined"
                            : "the question was dismissed";
                    }
                }

                // Cancel returns before any write, with the assembly line and the reason from
                // AssemblyMainPart.Reason.
                if (answer.Choice == "cancel")
                {
                    return new CreateDrawingResultDto(false, null, null, null,
                        "Not created: " + (answer.Why ?? "the user chose to cancel") + " at the main part question. " + AssemblyMainPart.Reason(issue) + " Nothing was changed.", null)
                    { Assembly = AssemblyMainPart.Line(issue) };
                }

                if (answer.Choice == "setMain")
                {
                    // Runs the change and the numbering read in one model call; the tuple gives
                    // the result, the up-to-date flag and any refusal text.
                    var changeAttempt = ExecuteSetMainPartFirst(issue.Main.Guid, issue.Candidate.Guid);
                    var changed = changeAttempt.Result;
                    var outdatedAfterCommit = changeAttempt.Outdated;
                    var whyNot = changeAttempt.Why;
                    // The change counts as failed on a refusal, a missing result, no succeeded
                    // item, or a read-back of exactly false; a null ReadBack does not stop the
                    // create.
                    if (whyNot != null || changed == null || changed.Summary.Succeeded < 1 || changed.MainPartChange?.ReadBack == false)
                    {
                        // The change did not hold: the drawing is not created either.
                        return new CreateDrawingResultDto(false, null, null, null,
                            "Not created: the main part could not be changed (" + (whyNot ?? changed?.Message ?? "no answer") + "). Nothing was created.", null)
                        { Assembly = AssemblyMainPart.Line(issue), MainPartChange = changed?.MainPartChange };
                    }

                    // The change is recorded as a nested obdedor_add_to_assembly call so the undo
                    // plan can reverse it; undoId is null when nothing was recorded, and the text
                    // then leaves out the undo hint.
                    var undoId = DirectCallHistory.RecordNested(_services, "obdedor_add_to_assembly",
                        SetMainArguments(issue.Main.Guid, issue.Candidate.Guid), changed,
                        ToolCallContext.Current?.Server?.ClientInfo is { } client ? (client.Name + " " + client.Version).Trim() : null);
                    // Called only after the change has succeeded and been recorded, just before
                    // the answer keeps the change for the result.
                    StructureGraphCache.NoteWriteCall();
                    answer.Change = changed.MainPartChange;
                    // For example: "main part <candidate>, changed from <old main>
                    // (obdedor_undo_plan runId=<id> puts it back)"; the undo part is dropped when
                    // undoId is null.
                    answer.ChangeLine = "main part " + AssemblyMainPart.Describe(issue.Candidate) + ", changed from " + AssemblyMainPart.Describe(issue.Main)
                        + (undoId == null ? string.Empty : " (obdedor_undo_plan runId=" + undoId + " puts it back)");

                    // Outdated holds the answer of IsNumberingUpToDate, so false here means the
                    // numbering is now out of date; null (no MainPartChange) goes on to the
                    // create.
                    if (outdatedAfterCommit == false)
                    {
                        // Tekla refuses the drawing while the numbering is outdated: the user said yes
                        // to the choice only, so the next step is theirs, asked as one.
                        return new CreateDrawingResultDto(false, null, null, null,
                            "Made " + AssemblyMainPart.Describe(issue.Candidate) + " the main part (was " + AssemblyMainPart.Describe(issue.Main) + "), committed" + (undoId == null ? string.Empty : "; obdedor_undo_plan runId=" + undoId + " puts it back") + ". "
                            + "The " + assemblyLabel + " numbering is now out of date, so Tekla cannot make its drawing yet: "
                            + "with the user's yes run obdedor_run_numbering (the assembly mark may change), then call obdedor_create_drawing again. "
                            + "Nothing was created.", null)
                        { Assembly = answer.ChangeLine, MainPartChange = answer.Change };
                    }
                }
                else
                {
                    // Proceed as-is: the warning travels next to the create.
                    readOnlyNote = AssemblyMainPart.Note(issue);
                }
            }

            // Reached when there was no issue, when the user kept the main part, or after a
            // successful change whose numbering is up to date or was not read.
            var created = ExecuteCreateAssembly("obdedor_create_drawing", assemblyGuid, partGuid, attributes, openAfterCreate, castUnit, castUnitById, options);
            // After a change, the result carries the change line and the read-back instead of the
            // issue line.
            if (answer.Change != null)
                return created with { Assembly = answer.ChangeLine, MainPartChange = answer.Change };
            // Without a change, the issue line is attached, and the as-is warning is added to the
            // create's message with a space, or stands alone when that message is empty.
            if (issue != null)
                return created with { Assembly = AssemblyMainPart.Line(issue), Message = readOnlyNote == null ? created.Message : string.IsNullOrEmpty(created.Message) ? readOnlyNote : created.Message + " " + readOnlyNote };
            return created;
        }

        /// <summary>
        /// The obdedor_add_to_assembly arguments recorded for the main part change:
        /// the current main part, the chosen part as the only one in parts,
        /// setMain and a commit with its message.
        /// </summary>
        private static IReadOnlyDictionary<string, System.Text.Json.JsonElement> SetMainArguments(string mainGuid, string candidateGuid)
        {
            // Mirrors what ExecuteSetMainPartFirst runs: the old main part, the chosen part as the
            // only entry in parts, setMain, no dry run, and a commit with SetMainCommitMessage.
            var arguments = new System.Text.Json.Nodes.JsonObject
            {
                ["mainPart"] = mainGuid,
                ["parts"] = new System.Text.Json.Nodes.JsonArray(candidateGuid),
                ["setMain"] = true,
                ["dryRun"] = false,
                ["commit"] = true,
                ["commitMessage"] = SetMainCommitMessage,
            };
            // The JSON text is parsed into a JsonDocument so the values become JsonElement, the
            // type the call history takes.
            using var document = System.Text.Json.JsonDocument.Parse(arguments.ToJsonString());
            // Clone copies each element out of the document, which the using statement disposes on
            // return; keys compare case-sensitively.
            return document.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal);
        }

        /// <summary>
        /// Reads the facts on the model connection, by assembly or by part, under its own operation
        /// name; null means there was nothing to decide.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private AssemblyMainPartFacts? ExecuteReadMainPartFacts(string? assemblyGuid, string? partGuid)
            => _modelService.Execute("obdedor_create_drawing.mainPart", model => AssemblyOperations.ReadMainPartFacts(model, assemblyGuid, partGuid));

        /// <summary>
        /// Makes the chosen part the main part with a commit, as an
        /// add-to-assembly call with setMain does, then reads whether the
        /// assembly's numbering is up to date. A refusal comes back as the
        /// reason.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private (TeklaMcpServer.Models.AddToAssemblyResultDto? Result, bool? Outdated, string? Why) ExecuteSetMainPartFirst(string mainGuid, string candidateGuid)
        {
            // Only ModelEditValidationException becomes the Why text with no result; any other
            // exception leaves this method.
            try
            {
                return _modelService.Execute("obdedor_create_drawing.setMain", model =>
                {
                    // Confirm which model answered before writing.
                    InstanceGuard.CheckBeforeModelWrite(() => { var info = model.GetInfo(); return (info?.ModelName, info?.ModelPath); });
                    var result = AssemblyOperations.SetMainPart(model, mainGuid, new List<string> { candidateGuid }, false, true,
                        SetMainCommitMessage, _logger);
                    // The numbering is read only when a MainPartChange came back, and for the
                    // assembly it names; otherwise the flag is null.
                    var outdated = result.MainPartChange is { } change
                        ? AssemblyOperations.IsNumberingUpToDate(model, change.AssemblyGuid)
                        : (bool?)null;
                    return (result, outdated, (string?)null);
                });
            }
            catch (ModelEditValidationException ex)
            {
                return (null, null, ex.Message);
            }
        }

        /// <summary>
        /// Adds the standard advice, when there is one, to a successful
        /// create's Message.
        /// </summary>
        private CreateDrawingResultDto WithStandardAdvice(CreateDrawingResultDto created)
        {
            // Failed creates are returned unchanged, so advice is only ever added to a success.
            if (!created.Success) return created;
            // No advice leaves the result as it is; advice is appended with a space, or becomes
            // the whole message when the message is empty.
            var advice = ExecutionStandardAdvice.For(_modelService, _librarySettings);
            if (advice == null) return created;
            return created with { Message = string.IsNullOrEmpty(created.Message) ? advice : created.Message + " " + advice };
        }

        /// <summary>
        /// Unlike the bulk update tool, deleting needs confirmation for any count, even one
        /// drawing, and has no dry run. Without confirm, ConfirmRequiredException carries the key
        /// "deleteDrawings", the count, a title and a question that lists up to 6 drawing labels
        /// and says whether issued, locked and frozen drawings are included.
        /// </summary>
        [McpServerTool(Name = "obdedor_delete_drawings", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Deletes each given drawing permanently; needs confirm (or the user yes when the client can ask). The drawing open in the editor is never deleted (skipped: close it first), and issued, locked and frozen ones are skipped unless includeIssuedOrLocked. Each handle is checked against the drawing database (same mark, name and model) just before deleting. " + HandleNote)]
        public BulkDrawingActionResultDto DeleteDrawings(
            [Description(HandlesParamDescription)]
            IReadOnlyList<string> drawingHandles,
            [Description("Required unless the client can ask.")]
            bool confirm = false,
            [Description("Also delete issued, locked and frozen drawings.")]
            bool includeIssuedOrLocked = false)
            => ConfirmQuestion.Run(_questions, _logger, "obdedor_delete_drawings", () => OutputToolRunner.Run(_logger, "obdedor_delete_drawings", () =>
            {
                // Handles are parsed and capped at 200 before the confirm check, so the question
                // counts only valid handles.
                var parsed = DrawingHandles.ParseList(drawingHandles, MaxHandlesPerBulkCall);
                if (!confirm && !ConfirmedByUser.Covers("deleteDrawings", parsed.Count))
                    throw new ConfirmRequiredException(
                        "refused: pass confirm=true to actually delete the listed drawings. Nothing was deleted.",
                        "deleteDrawings", parsed.Count, "Delete drawings",
                        $"Permanently delete {parsed.Count} drawing(s)? Drawings: {ConfirmedByUser.Sample(ConfirmLabels(parsed), 6)}."
                        + (includeIssuedOrLocked ? " Issued, locked and frozen drawings are included." : " Issued, locked and frozen drawings are skipped.")
                        + " The drawing open in the editor is never deleted. A deleted drawing cannot be restored here.");
                // Always run with dryRun false; the delete branch of ExecuteBulk skips the
                // numbering pre-check.
                return ExecuteBulk("obdedor_delete_drawings", parsed, BulkKind.Delete, includeIssuedOrLocked, false);
            }));

        /// <summary>
        /// One readable label per parsed handle, in the same order, for confirmation questions.
        /// </summary>
        internal static IReadOnlyList<string> ConfirmLabels(IReadOnlyList<ParsedDrawingHandle> parsed)
            => parsed.Select(p => DrawingLabels.Describe(p.Handle)).ToList();

        /// <summary>
        /// Refuses only when all of these hold: not a dry run, no confirm, more than 5 drawings,
        /// and no covering answer under the key "bulkDrawings" plus the verb. For example, 5
        /// drawings pass; 6 drawings to update raise a question starting "Update 6 drawing(s)?",
        /// with up to 6 labels and a warning that manual layout changes can be lost.
        /// </summary>
        private static void RequireBulkConfirm(string verb, IReadOnlyList<string> labels, int count, bool includeIssuedOrLocked, bool dryRun, bool confirm)
        {
            if (!dryRun && !confirm && count > MaxBulkWithoutConfirm && !ConfirmedByUser.Covers("bulkDrawings" + verb, count))
                throw new ConfirmRequiredException(
                    $"refused: {count} drawings is more than {MaxBulkWithoutConfirm}; pass confirm=true to {verb} them (or dryRun=true to preview). Nothing was changed.",
                    "bulkDrawings" + verb, count, "Drawings: " + verb,
                    $"{char.ToUpperInvariant(verb[0])}{verb.Substring(1)} {count} drawing(s)? Drawings: {ConfirmedByUser.Sample(labels, 6)}. "
                    + (verb == "update"
                        ? (includeIssuedOrLocked ? "Issued, locked and frozen drawings are included. " : "Issued, locked and frozen drawings are skipped. ") + "Each drawing is rebuilt from the model; manual layout changes can be lost."
                        : verb == "issue" ? "Issuing marks each drawing as issued (already-issued ones are skipped)."
                        : "Unissuing withdraws the issued state of each drawing (drawings that are not issued are skipped)."));
        }

        // ----- drawing settings and PDF export --------------------------------

        [ToolSearchTerms("saved drawing properties, drawing settings files, what attribute files exist for drawings, assembly drawing properties saved settings, find a drawing template by name")]
        [McpServerTool(Name = "obdedor_find_drawing_settings", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Finds the SAVED DRAWING PROPERTIES this environment has - the named settings of the drawing properties dialog list, which the create-drawing tools load through their attributes parameter. Searches the model attributes folder and the project, firm and system folders, by file NAME, and reports whatever extension each file has (the extension says which drawing type the settings belong to, and settings for one type cannot be used for another). Pass the name WITHOUT the extension as attributes. Use this before creating drawings with named settings, and after a create fails, to see whether the name exists at all. details=true reads each file (sheet, scales, views, weld and part marks); compare=[names] shows only keys that differ. Reads files only.")]
        public DrawingSettingsResultDto FindDrawingSettings(
            [Description("Only settings whose file name contains this text, e.g. beam. Omit to list everything found (capped).")]
            string? nameContains = null,
            [Description("How many files to return, 1-200. Default 200.")]
            int maxResults = 200,
            [Description("Also read each drawing settings file (up to 40).")]
            bool details = false,
            [Description("2-6 names (beam or beam.ad): only the keys that differ. Not with nameContains.")]
            IReadOnlyList<string>? compare = null)
            => OutputToolRunner.Run(_logger, "obdedor_find_drawing_settings", () =>
            {
                // compare and nameContains cannot be combined, because compare already names the
                // files.
                if (compare != null && !string.IsNullOrWhiteSpace(nameContains))
                    throw new ArgumentException("compare names the files itself, so nameContains does not apply. Nothing was read.");
                // ValidateCompareNames checks the list before any file is read; null compare
                // leaves comparison off.
                var compareNames = compare == null ? null : Learn.DrawingSettingsDetails.ValidateCompareNames(compare);
                return ExecuteFindDrawingSettings(ModelEditValidation.OptionalText(nameContains),
                    Math.Max(1, Math.Min(MaxHandlesPerBulkCall, maxResults)), details || compareNames != null, compareNames);
            });

        /// <summary>
        /// Checks arguments in order: print options first, then handles (up to 50), then the output
        /// folder, which must be absolute and pass the UNC policy. An omitted folder stays null
        /// here and becomes the PlotFiles folder later; omitted handles stay null and are later
        /// read from the Document Manager selection.
        /// </summary>
        [McpServerTool(Name = "obdedor_export_drawings_pdf", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = true)]
        [Description("Exports drawings to PDF: prints each to outputFolder as its plot file name .pdf (invalid characters replaced, duplicates numbered, same-name files replaced). Refused while a drawing is open in the editor (printing closes it without saving), checked again before each drawing: the rest are then skipped, as are drawings not numbered up to date. A drawing succeeds only if its PDF was written during the call. Print options omitted keep the Tekla defaults. Up to 50 drawings; every other tool waits until it ends. Details: tekla://knowledge/drawing-tools.")]
        public ExportPdfResultDto ExportDrawingsPdf(
            [Description("Drawing handles from obdedor_find_drawings or obdedor_create_drawing, up to 50. Omit for the drawings selected in Document Manager.")]
            IReadOnlyList<string>? drawingHandles = null,
            [Description("Absolute output folder, created if missing. Omit for PlotFiles in the model folder.")]
            string? outputFolder = null,
            [Description("color, blackAndWhite or grayscale.")]
            string? colorMode = null,
            [Description("auto, A0, A1, A2, A3, A4 or A5 (no custom size).")]
            string? paperSize = null,
            [Description("auto, portrait or landscape.")]
            string? orientation = null,
            [Description("fit (to the paper) or scale (with scaleFactor).")]
            string? scaling = null,
            [Description("Scale factor above 0, at most 100 (0.5 is half size); implies scaling=scale.")]
            double? scaleFactor = null)
            => OutputToolRunner.Run(_logger, "obdedor_export_drawings_pdf", () =>
            {
                var options = PdfExportOptions.Parse(colorMode, paperSize, orientation, scaling, scaleFactor);
                var given = drawingHandles == null ? null : DrawingHandles.ParseList(drawingHandles, MaxHandlesPerPdfExport);
                var resolvedFolder = string.IsNullOrWhiteSpace(outputFolder)
                    ? null : OutputPathValidation.RequireAbsolute(outputFolder, nameof(outputFolder));
                if (resolvedFolder != null) OutputPathPolicy.RequireUncAllowed(resolvedFolder, nameof(outputFolder));
                return ExecuteExportPdf(given, resolvedFolder, options);
            });

        #region Model and drawing work, one model connection each

        /// <summary>
        /// Null, empty and whitespace-only values all count as missing; the exception names the
        /// parameter.
        /// </summary>
        private static void RequireText(string value, string paramName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException(paramName + " is required.", paramName);
        }

        /// <summary>
        /// Needs at least one of the two GUIDs; when both are given, which one wins is up to
        /// ResolveAssemblyIdentifier.
        /// </summary>
        private static void RequireAssemblyOrPart(string? assemblyGuid, string? partGuid)
        {
            if (string.IsNullOrWhiteSpace(assemblyGuid) && string.IsNullOrWhiteSpace(partGuid))
                throw new ArgumentException("Either assemblyGuid or partGuid must be provided.");
        }

        /// <summary>
        /// One short model call that returns the model path; the drawing operations take it to make
        /// sure they act on the same model.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetModelPath(string operation)
        {
            return _modelService.Execute(operation + ".model_path", ModelOutputOperations.GetModelPath);
        }

        /// <summary>
        /// Asks numbering for the whole model, not for one assembly; the model argument of the
        /// callback is not used.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsNumberingUpToDate(string operation)
        {
            return _modelService.Execute(operation + ".numbering", _ => Operation.IsNumberingUpToDateAll());
        }

        /// <summary>
        /// Under one _gate.Run: the model path first, then one drawing call that filters, pages and
        /// returns the rows.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private FindDrawingsResultDto ExecuteFind(string? nameContains, string? markContains, string? titleContains,
            string? drawingType, string? upToDateStatus, bool? isIssued, bool? isFrozen, bool? isLocked, bool? isReadyForIssue, int maxResults, int offset)
        {
            return _gate.Run(() =>
            {
                var modelPath = GetModelPath("obdedor_find_drawings");
                return _drawingService.Execute("obdedor_find_drawings", handler =>
                    DrawingOperations.FindDrawings(handler, modelPath, nameContains, markContains, titleContains,
                        drawingType, upToDateStatus, isIssued, isFrozen, isLocked, isReadyForIssue, maxResults, offset));
            });
        }

        /// <summary>
        /// Three steps under one _gate.Run: collect drawings and the model object IDs they point at
        /// on the drawing connection, check which of those IDs exist on the model connection, and
        /// combine both into the capped result.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private OrphanDrawingsResultDto ExecuteFindOrphans(string? drawingType, int maxResults)
        {
            return _gate.Run(() =>
            {
                var modelPath = GetModelPath("obdedor_find_drawings");
                var collected = _drawingService.Execute("obdedor_find_drawings.orphans",
                    handler => OrphanDrawingOperations.Collect(handler, modelPath, drawingType));
                // A deferred LINQ sequence, enumerated only inside the existence check.
                var referenced = collected.Drawings.SelectMany(d => d.ObjectIds);
                var existence = _modelService.Execute("obdedor_find_drawings.model_objects",
                    model => OrphanDrawingOperations.Existing(model, referenced));
                return OrphanDrawingOperations.Combine(collected, existence, maxResults);
            });
        }

        /// <summary>openHandle, when given, is passed on to the operation; the tool itself never opens a drawing here.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private SelectedDrawingObjectsResultDto ExecuteGetSelectedDrawingObjects(int maxResults, bool includeGeometry, bool resolveModelObjects,
            ParsedDrawingHandle? openHandle = null)
        {
            // Under one _gate.Run the model path is read and then the selection; model objects are
            // resolved only when asked for.
            return _gate.Run(() =>
            {
                var modelPath = GetModelPath("obdedor_get_drawing_objects");
                // The selection is read first and on its own: it belongs to the open drawing.
                var result = _drawingService.Execute("obdedor_get_drawing_objects",
                    handler => DrawingOperations.GetSelectedDrawingObjects(handler, modelPath, maxResults, includeGeometry, openHandle));
                // Without resolving, the drawing result is returned as read, with no extra model
                // call.
                if (!resolveModelObjects) return result;
                var (objects, note) = ResolveModelObjects("obdedor_get_drawing_objects", result.Objects);
                // The note starts with a space, so it joins the drawing message directly.
                return result with { Objects = objects, Message = result.Message + note };
            });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private DrawingObjectsResultDto ExecuteGetDrawingObjects(ParsedDrawingHandle? handle, string? objectType, int maxResults,
            bool includeGeometry, bool resolveModelObjects, int offset)
        {
            // Same shape as the selection read: model path, one drawing call for the listed page,
            // then an optional model lookup for the listed rows only.
            return _gate.Run(() =>
            {
                var modelPath = GetModelPath("obdedor_get_drawing_objects");
                // The drawing and the linked model objects are read in separate calls.
                var result = _drawingService.Execute("obdedor_get_drawing_objects",
                    handler => DrawingOperations.GetDrawingObjects(handler, modelPath, handle, objectType, maxResults, includeGeometry, offset));
                if (!resolveModelObjects) return result;
                var (objects, note) = ResolveModelObjects("obdedor_get_drawing_objects", result.Objects);
                return result with { Objects = objects, Message = result.Message + note };
            });
        }

        /// <summary>
        /// Reads the model object behind each distinct modelId of the listed
        /// objects and attaches it; the note says how many were read and
        /// whether the read stopped at its budget.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private (IReadOnlyList<DrawingObjectDto> Objects, string Note) ResolveModelObjects(string operation, IReadOnlyList<DrawingObjectDto> objects)
        {
            var ids = objects.Where(o => o.ModelId.HasValue).Select(o => o.ModelId!.Value).Distinct().ToList();
            if (ids.Count == 0)
                return (objects, " No listed object is linked to a model object, so there was nothing to resolve.");
            var (found, budgetHit) = _modelService.Execute(operation + ".model_objects", model =>
            {
                // The lookup reports through its out parameter whether it stopped at its budget;
                // that flag travels out in the tuple.
                var read = DrawingModelLookup.Read(model, ids, out var hit);
                return (read, hit);
            });
            var resolved = objects
                .Select(o => o.ModelId is int id && found.TryGetValue(id, out var modelObject) ? o with { ModelObject = modelObject } : o)
                .ToList();
            var note = $" Model objects read for {found.Count} of {ids.Count} distinct modelId(s)."
                + (budgetHit ? " The model read hit its budget, so the remaining rows have no modelObject." : string.Empty);
            return (resolved, note);
        }

        /// <summary>
        /// Opens the drawing of the handle in the editor.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private DrawingActionResultDto ExecuteOpen(ParsedDrawingHandle handle, bool showDrawing)
        {
            // Under _gate: model path first, then the drawing call that opens the drawing for that
            // handle, shown or hidden.
            return _gate.Run(() =>
            {
                var modelPath = GetModelPath("obdedor_active_drawing.open");
                return _drawingService.Execute("obdedor_active_drawing.open", handler => DrawingOperations.OpenDrawing(handler, modelPath, handle, showDrawing));
            });
        }

        /// <summary>
        /// One drawing call without _gate.Run and without the model path; save and confirm are
        /// passed through unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ActiveDrawingActionResultDto ExecuteClose(bool save, bool confirm)
            => _drawingService.Execute("obdedor_active_drawing.close", handler => DrawingOperations.CloseActiveDrawing(handler, save, confirm));

        /// <summary>
        /// A single drawing call that saves the open drawing, again without _gate.Run.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ActiveDrawingActionResultDto ExecuteSave()
            => _drawingService.Execute("obdedor_active_drawing.save", DrawingOperations.SaveActiveDrawing);

        /// <summary>
        /// Runs a bulk action: for update and issue first a numbering pre-check
        /// on its own drawing call, then the action itself.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private BulkDrawingActionResultDto ExecuteBulk(string operation, IReadOnlyList<ParsedDrawingHandle> handles, BulkKind kind,
            bool includeIssuedOrLocked, bool dryRun)
        {
            // Under one _gate.Run: model path, an optional numbering pre-check, refusals, and then
            // one drawing call for the whole list.
            return _gate.Run(() =>
            {
                var modelPath = GetModelPath(operation);
                // The numbering pre-check: when no handle points at a drawing that is numbered up to
                // date, the tool refuses once with the reason instead of repeating it per drawing.
                var checkNumbering = kind == BulkKind.Update || kind == BulkKind.Issue;
                NumberingPrecheck? precheck = checkNumbering
                    ? _drawingService.Execute(operation + ".numbering_precheck", handler => DrawingOperations.PrecheckNumbering(handler, modelPath, handles))
                    : null;
                // When none of the handles is numbered up to date, the call is refused once with
                // all of them; a dry run goes on so each drawing reports its own skip.
                if (precheck != null && !dryRun && precheck.AllUnnumbered(handles))
                    throw new ArgumentException(precheck.RefusalAll(handles, "obdedor_update_or_issue_drawings", kind == BulkKind.Issue ? "issued" : "updated"));
                // When the pre-check could not settle every drawing, update asks the model's
                // numbering once before regenerating anything.
                if (kind == BulkKind.Update
                    && (precheck != null && !precheck.Available || precheck != null && precheck.TimedOut > 0 && !dryRun)
                    && !IsNumberingUpToDate(operation))
                    throw new ArgumentException("refused: the model's numbering is not up to date, so updating drawings now would regenerate them with stale position marks. Run numbering (obdedor_run_numbering: dryRun first, it lists any existing mark that would change and, in notNumbered, the objects it would leave without a mark; or Drawings & reports > Numbering in Tekla) and call obdedor_update_or_issue_drawings (action=update) again. If a run leaves it not up to date, its notNumbered lists the objects in the way. No drawing was updated.");
                // Dispatches on kind in one drawing call; delete ignores dryRun and the pre-check,
                // and unissue gets no pre-check.
                return _drawingService.Execute(operation, handler => kind switch
                {
                    BulkKind.Update => DrawingOperations.UpdateDrawings(handler, modelPath, handles, includeIssuedOrLocked, dryRun, precheck),
                    BulkKind.Delete => DrawingOperations.DeleteDrawings(handler, modelPath, handles, includeIssuedOrLocked),
                    BulkKind.Issue => DrawingOperations.IssueDrawings(handler, modelPath, handles, dryRun, precheck),
                    BulkKind.Unissue => DrawingOperations.UnissueDrawings(handler, modelPath, handles, dryRun),
                    _ => throw new ArgumentOutOfRangeException(nameof(kind)),
                });
            });
        }

        /// <summary>
        /// The refusal for replace=true, or null when replace is off or the
        /// check finds nothing against it: reads the numbering of numberingOf
        /// and whether a settings file of the given name exists, on this model
        /// connection.
        /// </summary>
        private static string? ReplacePrecheck(Tekla.Structures.Model.Model model, CreateDrawingOptions options, string kind, Tekla.Structures.Identifier? numberingOf)
        {
            // Without replace there is nothing to check. With replace, numbering and the settings
            // name are read here, so a replace that could not create is refused before the
            // existing drawing is deleted.
            if (!options.Replace) return null;
            bool? numbered = null;
            // Part drawings pass null, so numbered stays null; a failed lookup or a missing object
            // also leaves it null.
            if (numberingOf != null)
            {
                try
                {
                    // The position marks are an assembly property: numbering is asked of the assembly, not of a part in it.
                    numbered = model.SelectModelObject(numberingOf) is { } assembly ? Operation.IsNumberingUpToDate(assembly) : (bool?)null;
                }
                catch (System.Exception) { }
            }
            // A name that cannot be read leaves the check to the create.
            bool? settingExists = null;
            // Settings names that NeedsSettingsCheck passes are looked up trimmed; a failed lookup
            // leaves settingExists null rather than false.
            if (CreateDrawingOptions.NeedsSettingsCheck(options.Attributes))
            {
                try { settingExists = DrawingSettingsOperations.WithExactName(model, options.Attributes.Trim()).Count > 0; }
                catch (System.Exception) { settingExists = null; }
            }
            // The three readings (numbering, settings name, settings found) decide the refusal
            // text, or null when nothing speaks against the replace.
            return CreateDrawingOptions.ReplacePrecheckRefusal(kind, numbered, options.Attributes, settingExists);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private CreateDrawingResultDto ExecuteCreatePart(string partGuid, string attributes, bool openAfterCreate, CreateDrawingOptions options)
        {
            return _gate.Run(() =>
            {
                // One model call gathers the model path, the resolved part, its position mark and
                // the replace refusal, so the drawing connection is opened only when there is no
                // refusal.
                var (modelPath, identifier, mark, refusal) = _modelService.Execute("obdedor_create_drawing.resolve", model =>
                {
                    var resolved = ModelOutputOperations.ResolvePartIdentifier(model, partGuid);
                    return (ModelOutputOperations.GetModelPath(model), resolved, ModelOutputOperations.TryGetPositionMark(model, resolved, true),
                        ReplacePrecheck(model, options, "single part", null));
                });
                // A replace refusal throws before any drawing call, so the existing drawing is not
                // touched.
                if (refusal != null) throw new ArgumentException(refusal);
                return _drawingService.Execute("obdedor_create_drawing", handler =>
                    DrawingOperations.CreatePartDrawing(handler, modelPath, identifier, attributes, openAfterCreate, mark, options));
            });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private CreateDrawingResultDto ExecuteCreateAssembly(string operation, string? assemblyGuid, string? partGuid, string attributes, bool openAfterCreate, bool castUnit, bool castUnitById, CreateDrawingOptions options)
        {
            return _gate.Run(() =>
            {
                // Like the part path, but the type name is read only for cast units, and the
                // replace pre-check gets the resolved assembly so it can read its numbering.
                var (modelPath, identifier, typeName, mark, refusal) = _modelService.Execute(operation + ".resolve", model =>
                {
                    var resolved = ModelOutputOperations.ResolveAssemblyIdentifier(model, assemblyGuid, partGuid);
                    return (ModelOutputOperations.GetModelPath(model), resolved, castUnit ? ModelOutputOperations.TryGetAssemblyTypeName(model, resolved) : null,
                        ModelOutputOperations.TryGetPositionMark(model, resolved, false),
                        ReplacePrecheck(model, options, castUnit ? "cast unit" : "assembly", resolved));
                });
                // A cast unit drawing needs an assembly type name containing PRECAST or IN_SITU; a
                // null type name skips this check. A type name containing STEEL is reported as
                // steel, TIMBER as timber, and any other as "a <type> assembly".
                if (castUnit && typeName != null && !typeName.Contains("PRECAST") && !typeName.Contains("IN_SITU"))
                {
                    var kind = typeName.Contains("STEEL") ? "steel" : typeName.Contains("TIMBER") ? "timber" : "a " + typeName + " assembly";
                    throw new ArgumentException("this part is " + kind + " (assembly type " + typeName + "), not part of a cast unit, so Tekla cannot make a cast unit drawing of it: use kind=assembly for an assembly drawing, or kind=part for a single-part drawing. Nothing was created.");
                }
                // The replace refusal is checked after the cast unit type check, so a wrong type
                // is reported first.
                if (refusal != null) throw new ArgumentException(refusal);
                var created = _drawingService.Execute(operation, handler =>
                    castUnit ? DrawingOperations.CreateCastUnitDrawing(handler, modelPath, identifier, attributes, openAfterCreate, castUnitById, mark, options)
                             : DrawingOperations.CreateAssemblyDrawing(handler, modelPath, identifier, attributes, openAfterCreate, mark, options));
                // The cause is looked up only for a failed create that has no mark and did not
                // report a deletion ("Deleted..." in Replaced, compared ordinally); other failures
                // keep their own message.
                if (!created.Success && created.Mark == null && !(created.Replaced?.StartsWith("Deleted", System.StringComparison.Ordinal) ?? false))
                    return created with { Message = ExplainFailedCreate(operation, attributes, created.Message) };
                return created;
            });
        }

        /// <summary>
        /// Adds the likely cause to a failed create's message: numbering that
        /// is not up to date, or the settings name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string ExplainFailedCreate(string operation, string attributes, string? original)
        {
            // Each check that fails to run is only logged, so the hint is built from whatever
            // could be read.
            var findings = new List<string>();
            try
            {
                // First finding: whole-model numbering not up to date.
                if (!IsNumberingUpToDate(operation))
                    findings.Add("the model's numbering is NOT up to date, and Tekla will not create assembly or cast unit drawings until it is - run obdedor_run_numbering and try again (this is the usual cause)");
            }
            catch (System.Exception exception) { _logger.LogDebug(exception, "{Operation}: numbering could not be checked while explaining a failed create.", operation); }
            // The settings name is checked only when it is not "standard", in any case; an
            // existing file adds a finding that lists each scope and extension found.
            if (!string.Equals(attributes, "standard", System.StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var files = _modelService.Execute(operation + ".settings", model => DrawingSettingsOperations.WithExactName(model, attributes));
                    findings.Add(files.Count == 0
                        ? "no saved drawing settings file named '" + attributes + "' was found in the model, project, firm or system folders (obdedor_find_drawing_settings lists what is there); try attributes=\"standard\""
                        : "a settings file named '" + attributes + "' does exist (" + string.Join(", ", files.Select(m => m.Scope + " folder, ." + m.Extension)) + "), so the name is not the problem - but settings saved for one drawing type cannot be used for another");
                }
                catch (System.Exception exception) { _logger.LogDebug(exception, "{Operation}: drawing settings could not be checked while explaining a failed create.", operation); }
            }
            // With no finding, the hint points to the remaining causes; otherwise the findings are
            // joined with "; also, ". The original message defaults to "Insert returned false."
            // when it is null.
            var hint = findings.Count == 0
                ? " Numbering is up to date and the settings name resolves, so check that the part really belongs to an assembly and that the model is not read-only."
                : " Likely cause: " + string.Join("; also, ", findings) + ".";
            return (original ?? "Insert returned false.") + hint;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ExportPdfResultDto ExecuteExportPdf(IReadOnlyList<ParsedDrawingHandle>? given, string? outputFolder, PdfExportOptions options)
        {
            return _gate.Run(() =>
            {
                // Under one _gate.Run: model path, folder, handles, numbering pre-check, then one
                // export call.
                var modelPath = GetModelPath("obdedor_export_drawings_pdf");
                // With no folder given, the PDFs go to PlotFiles under the model folder, made into
                // a full path.
                var resolvedFolder = outputFolder ?? System.IO.Path.GetFullPath(System.IO.Path.Combine(modelPath, "PlotFiles"));
                // Omitted handles are read from the Document Manager selection, capped at 50 like
                // the given ones; sourceNote then says how many were selected.
                var handles = given ?? _drawingService.Execute("obdedor_export_drawings_pdf.selection",
                    handler => DrawingOperations.ReadSelectedDrawings(handler, modelPath, MaxHandlesPerPdfExport, "obdedor_export_drawings_pdf"));
                var sourceNote = given == null ? $"Drawings: the {handles.Count} selected in Document Manager." : null;
                // One numbering check per call: when no drawing is numbered up to date, the call
                // refuses with their names; the check goes on to the export.
                var precheck = _drawingService.Execute("obdedor_export_drawings_pdf.numbering_precheck",
                    handler => DrawingOperations.PrecheckNumbering(handler, modelPath, handles));
                // Refuses the whole export when none of the drawings is numbered up to date;
                // otherwise the pre-check goes on to the export, which skips drawings one by one.
                if (precheck.AllUnnumbered(handles))
                    throw new ArgumentException(precheck.RefusalAll(handles, "obdedor_export_drawings_pdf", "printed"));
                return _drawingService.Execute("obdedor_export_drawings_pdf",
                    handler => DrawingOperations.ExportDrawingsPdf(handler, modelPath, handles, resolvedFolder, options, precheck, sourceNote));
            });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private DrawingSettingsResultDto ExecuteFindDrawingSettings(string? nameContains, int maxResults, bool details, IReadOnlyList<string>? compare)
        {
            // One model call returns the listing and, only when details are wanted, the folders to
            // read; with compare the listing is uncapped (int.MaxValue), so every named file can
            // be found.
            var (result, folders) = _modelService.Execute("obdedor_find_drawing_settings", model => (
                DrawingSettingsOperations.List(model, nameContains, compare == null ? maxResults : int.MaxValue),
                details ? DrawingSettingsOperations.Folders(model) : null));
            // No folders means details were not asked for: the plain listing is returned.
            if (folders == null) return result;
            var read = Learn.DrawingSettingsDetails.Build(folders, nameContains, compare);
            // The message says either how many files were compared and how many keys differ or
            // match, or how many files were read in detail.
            var message = result.Message + (read.Comparison is { } c
                ? $" Compared {c.Files.Count} file(s): {c.Differing} key(s) differ, {c.Same} are the same."
                : $" Details of {read.Details.Count} file(s).");
            // With compare, only the named files stay in the list, matched by name or name plus
            // extension, any case; for example, compare ["beam", "column.ad"] keeps beam.ad and
            // column.ad.
            var listed = compare == null ? result.Files
                : result.Files.Where(f => compare.Any(n => string.Equals(n, f.Name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, f.Name + "." + f.Extension, StringComparison.OrdinalIgnoreCase))).ToList();
            return result with
            {
                Files = listed,
                // Comparing shows every named file; the listing cap then does not apply.
                Truncated = compare == null && result.Truncated,
                Message = message,
                Details = read.Details,
                Comparison = read.Comparison,
                Notes = read.Notes.Count > 0 ? read.Notes : null,
            };
        }

        #endregion

        /// <summary>
        /// Holds the main part answer and the change made for one CreateDrawing call; it is shared
        /// with CreateAssemblyChecked by reference.
        /// </summary>
        private sealed class MainPartAnswer
        {
            /// <summary>The answer to the main part question: setMain, cancel, another choice, or null (never asked).</summary>
            public string? Choice { get; set; }
            /// <summary>Why the question turned into cancel: timed out, declined, dismissed.</summary>
            public string? Why { get; set; }
            /// <summary>Set when the change was made and its read-back followed: travels with the created drawing.</summary>
            public MainPartChangeDto? Change { get; set; }
            /// <summary>
            /// The summary line of a successful change, set together with Change; it replaces the
            /// issue line in the result.
            /// </summary>
            public string? ChangeLine { get; set; }
        }

        /// <summary>
        /// The lower-cased names of Update, Issue and Unissue are the verbs used in the
        /// confirmation keys and messages.
        /// </summary>
        private enum BulkKind { Update, Delete, Issue, Unissue }

    }
}

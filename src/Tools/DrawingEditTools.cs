/*
 * Exposes two MCP tools that change how a Tekla drawing is displayed: one chooses between hiding
 * objects, showing them and setting bolt representation by an action string, and the other spreads
 * out overlapping part marks. Each public tool checks its arguments inside OutputToolRunner.Run
 * and then calls a private Execute method. That method enters the shared gate, looks up the model
 * path through the model service, and runs a DrawingOperations or MarkOperations call through the
 * drawing service. Argument errors are thrown as ModelEditValidationException before the gate is
 * entered. The injected services are shared by all three execute paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using Task = System.Threading.Tasks.Task;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Drawing display tools: hiding and showing drawing objects, changing how bolts are drawn,
    /// and spreading out overlapping part marks.
    /// </summary>
    [McpServerToolType]
    public sealed class DrawingEditTools
    {
        /// <summary>The tool's name, also used to scope its client-facing failures.</summary>
        public const string DisplayToolName = "obdedor_drawing_display";

        /// <summary>
        /// All four dependencies are set once by the constructor; drawingService runs the
        /// drawing-side operation, while modelService is used here only to resolve the model path.
        /// </summary>
        private readonly TeklaDrawingService drawingService;
        private readonly TeklaModelService modelService;
        private readonly TeklaGate gate;
        private readonly ILogger<DrawingEditTools> logger;

        public DrawingEditTools(
            TeklaDrawingService drawingService,
            TeklaModelService modelService,
            TeklaGate gate,
            ILogger<DrawingEditTools> logger)
        {
            this.drawingService = drawingService;
            this.modelService = modelService;
            this.gate = gate;
            this.logger = logger;
        }

        /// <summary>
        /// One drawing display tool for hiding objects, showing them again and changing how
        /// bolts are drawn.
        /// </summary>
        [ToolSearchTerms("hide a mark or dimension in a drawing, show a hidden object in a drawing, toggle visibility of selected drawing objects, unhide a dimension, show every hidden object again, change bolt representation in a drawing, show bolts as symbols, bolt symbol type in every view, draw bolts as solid or symbol, bolt display in drawing views, change selected bolts only")]
        [McpServerTool(Name = DisplayToolName, ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description("Hides or shows drawing objects, or sets how bolts are drawn. " +
                     "action=hide or show acts on objects that support it (marks, dimensions, graphic " +
                     "objects, model-linked Part/Bolt/Weld; a plain View does not): by default those " +
                     "SELECTED in the drawing editor, or ids (drawing-object ids from obdedor_get_drawing_objects " +
                     "or an earlier result), or with show showHidden=true, which finds and shows every " +
                     "hidden object (a hidden object drops out of the selection). A Text is refused per row " +
                     "(Tekla does not hide it): delete it with obdedor_delete_drawing_objects. wholeDrawing " +
                     "(default true) acts everywhere, false only in the own view. action=bolts sets how " +
                     "bolts are DRAWN, solid or a symbol style (representation; bolt type 3 in the dialog is Symbol3), for " +
                     "every bolt in every view or with onlySelected only the selected ones; rows per view " +
                     "(viewId) give found, changed and already set; at most 5,000 bolts changed, 50,000 " +
                     "visited or 60 s per call, so run it again for the rest. One undo step, saved unless " +
                     "save=false; values are read back from the drawing and a change Tekla does not store " +
                     "is success=false with its reason. Review with dryRun=true first (counts only). A " +
                     "drawingHandle of another drawing is opened for bolts (one not up to date is refused; " +
                     "refused with onlySelected) and refused for hide and show: open it with " +
                     "obdedor_active_drawing action=open. Object ids can change when a drawing is closed and " +
                     "reopened. Details: tekla://knowledge/drawing-tools.")]
        public object DrawingDisplay(
            [Description("hide, show or bolts.")] string action,
            [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string drawingHandle = null,
            [Description("bolts: Solid, ExactSolid, Symbol, Symbol2, Symbol3, DINSymbol or UserDefined (required).")] string representation = null,
            [Description("bolts: true changes only the bolts selected in the drawing editor.")] bool? onlySelected = null,
            [Description("hide, show: false affects only the own view of the object. Default true.")] bool? wholeDrawing = null,
            [Description("hide, show: 1-500 drawing-object ids to act on instead of the selection; an id not on the drawing is a failed row.")] IReadOnlyList<int> ids = null,
            [Description("show: true shows EVERY hidden object in the open drawing (not with ids).")] bool? showHidden = null,
            [Description("Only report what would change.")] bool dryRun = false,
            [Description("Save the drawing after changing it. Default true.")] bool save = true)
        {
            // Argument checks run inside the runner lambda as well, so the validation exceptions
            // thrown below pass through the same runner, under DisplayToolName, as failures from
            // the drawing operation itself.
            return OutputToolRunner.Run<object>(logger, DisplayToolName, () =>
            {
                // Null becomes empty, and spaces and case are removed, so " Hide " becomes "hide".
                // An empty or unknown action is rejected by the action check that follows.
                var act = (action ?? string.Empty).Trim().ToLowerInvariant();
                bool isVisibility = act == "hide" || act == "show";
                // Pairs each parameter that was actually supplied with whether it belongs to this
                // action, and keeps only the names that were supplied but do not fit. For example,
                // action=bolts with wholeDrawing=false and ids=[5] yields ["wholeDrawing", "ids"].
                // A representation of only whitespace counts as not supplied, and showHidden fits
                // show but not hide.
                var misplaced = new[]
                {
                    (Name: "representation", Given: !string.IsNullOrWhiteSpace(representation), Fits: act == "bolts"),
                    (Name: "onlySelected", Given: onlySelected.HasValue, Fits: act == "bolts"),
                    (Name: "wholeDrawing", Given: wholeDrawing.HasValue, Fits: isVisibility),
                    (Name: "ids", Given: ids != null, Fits: isVisibility),
                    (Name: "showHidden", Given: showHidden.HasValue, Fits: act == "show"),
                }.Where(p => p.Given && !p.Fits).Select(p => p.Name).ToList();
                // This check runs before the misplaced list is reported, so an unknown action
                // reports itself rather than calling every supplied parameter misplaced.
                if (!isVisibility && act != "bolts")
                {
                    throw new ModelEditValidationException(
                        "action must be hide, show or bolts (got '" + action + "'). Nothing was done.");
                }
                if (misplaced.Count > 0)
                {
                    // With two names this reads "wholeDrawing, ids do not apply to action=bolts.
                    // Nothing was done."; with one name it uses "does".
                    throw new ModelEditValidationException(
                        string.Join(", ", misplaced) + " " + (misplaced.Count == 1 ? "does" : "do") + " not apply to action=" + act + ". Nothing was done.");
                }

                // A missing or blank handle stays null and means the drawing open in the editor.
                // Otherwise the handle is parsed here, before the gate is entered.
                var handle = string.IsNullOrWhiteSpace(drawingHandle) ? (ParsedDrawingHandle?)null : DrawingHandles.Parse(drawingHandle);
                if (isVisibility)
                {
                    // Both null and false leave showHidden off. With action=hide the misplaced
                    // check has already refused any showHidden value.
                    bool showHiddenAll = showHidden == true;
                    // Returns null when ids is omitted, so the operation falls back to the
                    // selection or to showHidden.
                    var targetIds = ValidateVisibilityTargets(ids, showHiddenAll);
                    // An omitted wholeDrawing defaults to true, so the change applies everywhere
                    // and not only in the object's own view.
                    return ExecuteSetDrawingObjectVisibility(
                        handle, hidden: act == "hide", wholeDrawing: wholeDrawing ?? true,
                        dryRun, save, showHiddenAll, targetIds);
                }

                // The empty default marks a representation that was not given, so the length check
                // below can require one for action=bolts.
                var normalized = ModelEditValidation.ParseEnum(representation, DrawingOperations.BoltRepresentations, string.Empty, "representation");
                if (normalized.Length == 0)
                {
                    throw new ModelEditValidationException(
                        "action=bolts needs representation: one of " + string.Join(", ", DrawingOperations.BoltRepresentations) + " (bolt type 3 is Symbol3). Nothing was done.");
                }
                // An omitted onlySelected is treated as false, so by default every bolt in every
                // view is considered.
                return ExecuteSetBoltRepresentation(handle, normalized, dryRun, save, onlySelected == true);
            });
        }

        /// <summary>
        /// Checks the visibility targets and reduces ids to the distinct, positive list the batch
        /// operation works on, so a bad call changes nothing. Returns null when no ids are given
        /// (the drawing selection or showHidden is used instead).
        /// </summary>
        internal static List<int> ValidateVisibilityTargets(IReadOnlyList<int> ids, bool showHidden)
        {
            // This conflict is checked first, so the combination is refused even when the ids
            // themselves would be valid.
            if (showHidden && ids != null)
                throw new ModelEditValidationException("Give ids OR showHidden=true, not both. Nothing was done.");
            // Null is the normal case for selection-based or showHidden calls, and the operation
            // receives null.
            if (ids == null)
                return null;
            // An empty list is refused rather than treated as "use the selection", which keeps an
            // explicit ids argument from silently widening to the selection.
            if (ids.Count == 0)
                throw new ModelEditValidationException("ids is empty: omit it to use the drawing selection, or list at least one drawing-object id. Nothing was done.");
            // Duplicates are removed before the limit is applied, so 600 entries holding 450
            // distinct ids pass, and [7, 7, 7] becomes [7].
            var distinct = ids.Distinct().ToList();
            if (distinct.Count > 500)
                throw new ModelEditValidationException($"{distinct.Count} ids exceed the limit of 500 per call. Nothing was done.");
            // This check runs after the limit, so a list that is both too long and contains
            // non-positive values reports the limit.
            if (distinct.Any(i => i <= 0))
                throw new ModelEditValidationException("ids must be positive drawing-object ids (as obdedor_get_drawing_objects reports them). Nothing was done.");
            return distinct;
        }

        /// <summary>Spreads out part-mark headers that overlap within a view by nudging the later one apart.</summary>
        [ToolSearchTerms("fix overlapping marks, spread out marks, mark collision, marks too close together, nudge marks apart, marks on top of each other")]
        [McpServerTool(Name = "obdedor_resolve_mark_overlaps", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Checks every pair of PART marks IN THE SAME VIEW for a bounding-box overlap and nudges the later one apart along the axis needing the smaller move (rows report viewId). " +
                     "By default only the SELECTED marks; scanWholeDrawing=true checks every part mark in the active drawing, so nothing has to be selected. " +
                     "One Tekla undo step, saved unless save=false; each moved mark box is re-read from the drawing (boxMinXReadBack/boxMinYReadBack) and a move that did not stick is success=false. " +
                     "One pass, not a solver: a cluster of 3 or more marks may still overlap, so call again. " +
                     "Only the axis-aligned box is used (rotated marks are approximate). Needs 2 or more marks; at most 300 (a larger selection is refused, a larger scan is truncated). " +
                     "Review with dryRun=true first. Without scanWholeDrawing, a drawingHandle that is not the open drawing is refused (open it with obdedor_active_drawing action=open).")]
        public ResolveMarkOverlapsResultDto ResolveMarkOverlaps(
            [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string drawingHandle = null,
            [Description("If true, only report which pairs overlap and the proposed move; nothing is modified.")] bool dryRun = false,
            [Description("Save the drawing after changing it. Default true.")] bool save = true,
            [Description("Check every part mark in the active drawing instead of just the current selection. Default false.")] bool scanWholeDrawing = false)
        {
            // The tool name is passed as a literal that matches the McpServerTool name on this
            // method.
            return OutputToolRunner.Run(logger, "obdedor_resolve_mark_overlaps", () =>
            {
                // Uses the same handle rule as the display tool: blank means the open drawing, and
                // anything else is parsed before the gate.
                var handle = string.IsNullOrWhiteSpace(drawingHandle) ? (ParsedDrawingHandle?)null : DrawingHandles.Parse(drawingHandle);
                return ExecuteResolveMarkOverlaps(handle, dryRun, save, scanWholeDrawing);
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetModelPath(string operation)
        {
            // The call is labelled with the caller's operation name plus ".model_path", for
            // example "obdedor_drawing_display.bolts.model_path".
            return modelService.Execute<string>(operation + ".model_path", ModelOutputOperations.GetModelPath);
        }

        /// <summary>
        /// Runs through the gate so the model path lookup and the drawing change cannot overlap
        /// other Tekla calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BoltRepresentationResultDto ExecuteSetBoltRepresentation(
            ParsedDrawingHandle? handle, string representation, bool dryRun, bool save, bool onlySelected)
        {
            return gate.Run(() =>
            {
                // The model path is read inside the gate, before the drawing call, and captured by
                // the handler lambda, so both steps happen under the same gate entry.
                string modelPath = GetModelPath("obdedor_drawing_display.bolts");
                return drawingService.Execute(
                    "obdedor_drawing_display.bolts",
                    handler => DrawingOperations.SetBoltRepresentation(
                        handler, modelPath, handle, representation, dryRun, save, onlySelected));
            });
        }

        /// <summary>
        /// Follows the same gate pattern as the bolt path. ids is either null, meaning use the
        /// selection or showHidden, or the distinct positive list from ValidateVisibilityTargets.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SetDrawingVisibilityResultDto ExecuteSetDrawingObjectVisibility(
            ParsedDrawingHandle? handle, bool hidden, bool wholeDrawing, bool dryRun, bool save,
            bool showHidden, List<int> ids)
        {
            return gate.Run(() =>
            {
                // The path lookup is labelled with the visibility operation name, so its calls can
                // be told apart from those of the bolt path.
                string modelPath = GetModelPath("obdedor_drawing_display.visibility");
                return drawingService.Execute(
                    "obdedor_drawing_display.visibility",
                    handler => DrawingOperations.SetDrawingObjectVisibility(
                        handler, modelPath, handle, hidden, wholeDrawing, dryRun, save, showHidden, ids));
            });
        }

        /// <summary>
        /// Follows the same gate pattern for mark overlaps. scanWholeDrawing is passed through
        /// unchanged, and the overlap detection and mark moves are left to
        /// MarkOperations.ResolveMarkOverlaps.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ResolveMarkOverlapsResultDto ExecuteResolveMarkOverlaps(
            ParsedDrawingHandle? handle, bool dryRun, bool save, bool scanWholeDrawing)
        {
            return gate.Run(() =>
            {
                // The model path is resolved under the gate first and then captured for the
                // MarkOperations call that runs through the drawing service.
                string modelPath = GetModelPath("obdedor_resolve_mark_overlaps");
                return drawingService.Execute(
                    "obdedor_resolve_mark_overlaps",
                    handler => MarkOperations.ResolveMarkOverlaps(
                        handler, modelPath, handle, dryRun, save, scanWholeDrawing));
            });
        }
    }
}

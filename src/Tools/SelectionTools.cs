/*
 * Exposes two MCP tools: one reads model objects filtered by type, part name and/or position mark,
 * and the other sets or clears the selection, either in the model view or in the drawing open in
 * the editor. Each public method validates its arguments inside OutputToolRunner.Run and then
 * calls a NoInlining Run* method that talks to the services. The argument checks for selection
 * live in two internal static helpers that touch no service. Drawing selection first resolves
 * identifiers to model objects through the model service, then selects through the drawing
 * service, with both steps inside one TeklaGate.Run call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Model object queries and selection changes: obdedor_get_objects (read) and obdedor_select_objects
    /// (model selection, or a drawing's selection with inDrawing). Status:
    /// tekla://knowledge/modelling-tools.
    /// </summary>
    [McpServerToolType]
    public sealed class SelectionTools
    {
        private readonly TeklaModelService _modelService;
        private readonly TeklaDrawingService _drawingService;
        /// <summary>
        /// Used only by RunSelectInDrawing, to hold the model-side resolution and the drawing-side
        /// selection within one Run.
        /// </summary>
        private readonly TeklaGate _gate;
        private readonly ILogger<SelectionTools> _logger;

        public SelectionTools(TeklaModelService modelService, TeklaDrawingService drawingService, TeklaGate gate, ILogger<SelectionTools> logger)
        {
            _modelService = modelService;
            _drawingService = drawingService;
            _gate = gate;
            _logger = logger;
        }

        /// <summary>
        /// Read-only: it returns object summaries and leaves the selection untouched.
        /// </summary>
        [McpServerTool(Name = "obdedor_get_objects", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("Gets model objects by Open API type, by part name, by position mark, or any combination (give at least one). typeName: BEAM, POLYBEAM, CONTOUR_PLATE, PART, ASSEMBLY, BOLT_GROUP, WELD, SINGLE_REBAR, REBAR_GROUP, REBAR_MESH, CONNECTION, DETAIL, SEAM, COMPONENT (any component), FITTING, CUTPLANE, BOOLEANPART; Open API class names work too (BOLT_ARRAY, POLYGON_WELD, BENT_PLATE, ...), any case. name: matches the Name of parts and components (an assembly only with typeName ASSEMBLY), case-insensitive, containing the text unless exactMatch=true. mark: matches the position mark after numbering (ASSEMBLY_POS or PART_POS, 'A26'); without typeName it searches parts (every part of assembly A26 matches 'A26'; typeName ASSEMBLY returns the assembly itself). A name that matched several names returns namesMatched (name: count). With several filters, only objects matching all of them are returned. Objects are summaries ordered by object ID, at most maxResults per page; truncated=true means MORE matched: call again with offset=nextOffset. An object inserted but not yet committed may be missing (commit first with obdedor_commit_changes). Details: tekla://knowledge/modelling-tools.")]
        [ToolSearchTerms("find parts by name, list all beams, get objects of a type, find objects named, search the model for plates, list every column or weld or bolt group, find parts whose name contains, find a part by its position mark, which part is A26, find assembly mark, piece mark B12")]
        public GetObjectsResultDto GetObjects(
            [Description("The Tekla object type name, e.g. BEAM, CONTOUR_PLATE or BOLT_ARRAY. Omit to not filter on type.")] string typeName = null,
            [Description("Part name to search for. Omit to not filter on name.")] string name = null,
            [Description("With name and/or mark: true requires an exact match; otherwise values containing the text match. A value with ? (one character) or * (any run) is matched as a pattern against the whole name or mark ('B*'). Default false.")] bool exactMatch = false,
            [Description("Maximum number of objects per page, 1-1000 (clamped). truncated=true in the result when more matched.")] int maxResults = 200,
            [Description("Position mark to search for (ASSEMBLY_POS or PART_POS), e.g. 'A26'. Needs numbering to be up to date. Omit to not filter on mark.")] string mark = null,
            [Description("Objects to skip, in ID order: pass the previous nextOffset.")] int offset = 0)
        {
            return OutputToolRunner.Run(_logger, "obdedor_get_objects", () =>
            {
                // The three filters are normalized the same way; a null result means "no filter on
                // this field" in the checks below.
                string normalizedType = ModelEditValidation.OptionalText(typeName);
                string normalizedName = ModelEditValidation.OptionalText(name);
                string normalizedMark = ModelEditValidation.OptionalText(mark);
                // With all three filters absent the call is refused rather than listing the whole
                // model.
                if (normalizedType == null && normalizedName == null && normalizedMark == null)
                {
                    throw new ArgumentException("give typeName, name, mark or a combination; with none there is nothing to filter on (the whole model is not listed).");
                }

                // exactMatch has nothing to act on with typeName alone. For example, typeName=BEAM
                // with exactMatch=true is refused.
                if (normalizedName == null && normalizedMark == null && exactMatch)
                {
                    throw new ArgumentException("exactMatch applies only together with name or mark.");
                }

                // maxResults is passed on unchanged, while a negative offset such as -5 becomes 0.
                return RunGetObjects(normalizedType, normalizedName, exactMatch, normalizedMark, maxResults, offset < 0 ? 0 : offset);
            });
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private GetObjectsResultDto RunGetObjects(string typeName, string name, bool exactMatch, string mark, int maxResults, int offset)
        {
            // The service takes mark after maxResults, a different order from this method's
            // parameters.
            return _modelService.GetObjects(typeName, name, exactMatch, maxResults, mark, offset);
        }

        [McpServerTool(Name = "obdedor_select_objects", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false), Description("Selects the given objects (by GUID or Tekla object ID) in the Tekla Structures model view, highlighting them for the user. Duplicate identifiers are collapsed first; maximum 20,000 distinct identifiers per call (each one costs a round trip to Tekla). An identifier that is malformed or not in the model is skipped and listed in notFound with the reason; the rest are still selected. The new selection replaces the old one. clear=true (and no guids) empties the selection. inDrawing selects in the drawing open in the editor instead: objects (their instances in every view, or viewId) or marks (the marks labelling them, e.g. for obdedor_part_marks setContent); at most 2,000; changes no content.")]
        [ToolSearchTerms("select parts in the drawing, highlight these parts in the open drawing, select the marks of these parts in a drawing, select beams in the drawing editor, clear the drawing selection")]
        public SelectObjectsResultDto SelectObjects(
            [Description("GUIDs or Tekla object IDs (as returned by other obdedor_* tools) of the objects to select. Maximum 20,000 distinct; duplicates are collapsed before that cap is applied. Omit only with clear=true.")] IReadOnlyList<string> guids = null,
            [Description("true: clear the selection (nothing selected). Give no guids with it. Default false.")] bool clear = false,
            [Description("objects or marks: select in the open drawing, not the model.")] string inDrawing = null,
            [Description("inDrawing: only this view (id from obdedor_get_drawing_views).")] int? viewId = null,
            [Description("inDrawing: add to the drawing selection. Default false.")] bool extend = false)
        {
            // The general guids/clear check runs first, then the drawing check. So clear=true with
            // guids is always refused with the general message, even when inDrawing is set.
            return OutputToolRunner.Run(_logger, "obdedor_select_objects", () =>
            {
                string problem = CheckSelectArguments(guids, clear);
                if (problem != null)
                {
                    throw new ArgumentException(problem);
                }

                // A null kind means the model view is the target. Otherwise kind is "objects" or
                // "marks" and the drawing path is taken.
                string kind = CheckDrawingArguments(inDrawing, viewId, extend, clear, guids);
                if (kind != null)
                {
                    if (clear)
                    {
                        // No identifiers are needed here, because CheckSelectArguments has already
                        // refused guids when clear is set.
                        return RunClearDrawingSelection();
                    }

                    // The drawing path is capped at 2,000. CheckDrawingArguments has already
                    // refused more distinct identifiers than that, so the cap here does not cut
                    // anything silently.
                    List<string> identifiers = ModelEditValidation.NormalizeGuids(guids, 2000);
                    return RunSelectInDrawing(identifiers, kind, viewId, extend);
                }

                if (clear)
                {
                    // Clearing the model selection needs no identifiers and goes straight to the
                    // model service.
                    return RunClearSelection();
                }

                // The model path allows ten times the drawing cap, 20,000 distinct identifiers.
                List<string> normalized = ModelEditValidation.NormalizeGuids(guids, 20000);
                return RunSelectObjects(normalized);
            });
        }

        // The select_objects argument check as a pure function: null when the arguments are
        // usable, otherwise the reason they are not.
        internal static string CheckSelectArguments(IReadOnlyList<string> guids, bool clear)
        {
            // With clear=true, guids=null or an empty list is accepted, while guids=["A1"] is
            // refused so that clearing and selecting are never mixed.
            if (clear)
            {
                return guids != null && guids.Count > 0
                    ? "clear=true empties the selection and takes no guids; to select other objects instead, pass only guids (a new selection replaces the old one)."
                    : null;
            }

            // Without clear, guids must hold at least one entry. Null and [] both produce the
            // message that points to clear=true.
            return guids is null || guids.Count == 0
                ? "guids must contain at least one GUID or Tekla object ID. To clear the selection, pass clear=true (and no guids)."
                : null;
        }

        // null: model selection; otherwise "objects" or "marks". Misuse throws ArgumentException.
        internal static string CheckDrawingArguments(string inDrawing, int? viewId, bool extend, bool clear, IReadOnlyList<string> guids)
        {
            // Blank or missing inDrawing yields null, and case is ignored, so "Marks" is accepted
            // as "marks".
            string kind = ModelEditValidation.OptionalText(inDrawing)?.ToLowerInvariant();
            if (kind is null)
            {
                // viewId or extend without inDrawing is refused rather than ignored, so the caller
                // learns the model path does not use them.
                if (viewId.HasValue || extend)
                {
                    throw new ArgumentException("viewId and extend apply only with inDrawing (objects or marks). Nothing was selected.");
                }

                return null;
            }

            if (kind != "objects" && kind != "marks")
            {
                throw new ArgumentException($"inDrawing must be objects or marks (got '{inDrawing}'). Nothing was selected.");
            }

            // Clearing a drawing empties the whole selection, so a view limit or extend has no
            // meaning with it.
            if (clear && (viewId.HasValue || extend))
            {
                throw new ArgumentException("clear=true with inDrawing empties the whole drawing selection; viewId and extend do not apply. Nothing was selected.");
            }

            // Distinct identifiers are counted case-insensitively, so "a1" and "A1" count once.
            // For example, 2,001 distinct identifiers are refused here, before any model or
            // drawing work. The count is skipped when clearing, since no guids are taken then.
            if (!clear && guids != null && guids.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 2000)
            {
                throw new ArgumentException(string.Format("inDrawing takes at most {0:N0} identifiers per call; split the list (extend=true keeps the earlier selection). Nothing was selected.", 2000));
            }

            return kind;
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SelectObjectsResultDto RunSelectInDrawing(IReadOnlyList<string> identifiers, string kind, int? viewId, bool extend)
        {
            // Both services are called inside this one gate run, so the model lookup and the
            // drawing selection happen as a single step.
            return _gate.Run(() =>
            {
                // Identifiers are resolved to model objects first, because the drawing side
                // selects the objects' instances or their marks, not raw identifiers.
                var targets = _modelService.Execute(
                    "obdedor_select_objects.resolve",
                    model => DrawingSelectionOperations.ResolveModelObjects(model, identifiers));
                // The requested identifier count is passed alongside the resolved targets.
                return _drawingService.Execute(
                    "obdedor_select_objects.drawing",
                    handler => DrawingSelectionOperations.Select(handler, targets, identifiers.Count, kind, viewId, extend));
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SelectObjectsResultDto RunClearDrawingSelection()
        {
            // Clearing the drawing selection uses only the drawing service; with no model lookup
            // it runs without the gate. The operation is passed as a method group that receives
            // the handler.
            return _drawingService.Execute<SelectObjectsResultDto>(
                "obdedor_select_objects.clear_drawing",
                DrawingSelectionOperations.Clear);
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SelectObjectsResultDto RunSelectObjects(IReadOnlyList<string> guids)
        {
            // Skipping and reporting malformed or unknown identifiers in notFound is left to the
            // model service.
            return _modelService.SelectObjectsInModel(guids);
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SelectObjectsResultDto RunClearSelection()
        {
            return _modelService.ClearSelectionInModel();
        }
    }
}

/*
 * Holds the services shared by every part of DrawingAnnotationTools, together with the
 * obdedor_part_marks tool. PartMarks chooses between two actions, and each branch first rejects
 * parameters that belong to the other. setContent rewrites the selected marks from a parsed
 * MarkContentSpec; add fills in defaults and validates a request. ExecuteAddPartMarks works inside
 * the gate in a fixed order: read the model path, resolve any listed parts in the model, then make
 * one drawing call. That call plans, may stop early, reads part centres from the model and adds
 * the marks. GetModelPath is the model-path helper that every tool helper calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

[McpServerToolType]
public sealed partial class DrawingAnnotationTools
{
    /// <summary>
    /// These constants serve both as MCP tool names and as operation names passed to the services.
    /// TextToolName is also used by the text tool.
    /// </summary>
    public const string MarksToolName = "obdedor_part_marks";
    public const string TextToolName = "obdedor_drawing_text";

    /// <summary>
    /// These fields are set once in the constructor. Every Execute helper reaches Tekla through the
    /// drawing and model services and runs inside gate.Run.
    /// </summary>
    private TeklaDrawingService drawingService;
    private TeklaModelService modelService;
    private TeklaGate gate;
    /// <summary>
    /// Read by the delete tool, both for its confirmation wrapper and for its CanAsk check.
    /// </summary>
    private UserQuestions questions;
    private ILogger<DrawingAnnotationTools> logger;

    public DrawingAnnotationTools(
        TeklaDrawingService drawingService,
        TeklaModelService modelService,
        TeklaGate gate,
        UserQuestions questions,
        ILogger<DrawingAnnotationTools> logger)
    {
        this.drawingService = drawingService;
        this.modelService = modelService;
        this.gate = gate;
        this.questions = questions;
        this.logger = logger;
    }

    /// <summary>
    /// Destructive, non-idempotent and not read-only cover both actions, since add creates marks
    /// and setContent rewrites existing ones.
    /// </summary>
    [McpServerTool(
        Destructive = true,
        Name = MarksToolName,
        OpenWorld = false,
        Idempotent = false,
        ReadOnly = false)]
    [ToolSearchTerms(
        "add part marks to a drawing, mark the parts that have no mark, missing part marks, " +
        "label beams on a GA, insert a mark on the selected parts, part mark with profile and " +
        "length, create marks, change what a mark shows, edit part mark fields, set mark " +
        "content, choose mark fields, part mark profile material position label")]
    [Description(
        "Adds part marks or sets their content in the drawing open in the editor. action=add " +
        "(default; drawingHandle: that drawing, then opened) adds marks, by default only to " +
        "part instances with no mark in their view yet (onlyMissing); 'mark every unmarked " +
        "part' is wholeDrawing=true. Which parts: omit parts for the Parts selected in the " +
        "drawing editor, parts = model GUIDs or Tekla IDs (every view they appear in), or " +
        "wholeDrawing=true; viewId limits to one view. Each mark gets an insertion point next " +
        "to its part (offsetX/YPaperMm); placing: near (Tekla searches around it), fixed, or " +
        "leader. In an assembly or cast unit drawing the MAIN part is skipped where the " +
        "assembly mark labels it. Content comes from markSettings unless fields/text are " +
        "given; each row reports the content read back. Hidden parts are skipped; marks are " +
        "tagged MCP_CREATED (obdedor_delete_drawing_objects createdByMcp=true undoes them). At " +
        "most maxMarks and 60 s per call (the rest is notAttempted); then " +
        "obdedor_resolve_mark_overlaps. action=setContent replaces what the SELECTED part marks " +
        "show: fields (with separator) or elements (fields, literal text, line breaks) and " +
        "font; field names from obdedor_describe_mark_fields; a selected non-part mark is a " +
        "failed row; never switches drawings. One Tekla undo step, saved unless save=false. " +
        "Review with dryRun=true first. Details: tekla://knowledge/drawing-tools.")]
    public object PartMarks(
        [Description("add (default) or setContent.")] string? action = null,
        [Description(
            "add: model parts to mark, GUIDs or Tekla object ids, up to 300. Omit to use the " +
            "Parts selected in the drawing editor. An empty list is refused.")] IReadOnlyList<string>? parts = null,
        [Description(
            "add: mark every part on the drawing instead of a selection or list. Default " +
            "false; not with parts.")] bool? wholeDrawing = null,
        [Description(
            "add: only parts in this view (id from obdedor_get_drawing_views). Omit for every view.")] int? viewId = null,
        [Description("add: skip part instances that already have a mark in their view. Default true.")] bool? onlyMissing = null,
        [Description("add: part mark settings (attributes file) name to load. Default \"standard\".")] string? markSettings = null,
        [Description(
            "Part mark field names from obdedor_describe_mark_fields (part mark group), e.g. " +
            "[\"PartPosition\", \"Profile\", \"Length\"]. add: omit to keep the settings " +
            "file's content. setContent: replaces the whole content (this or elements).")]
        IReadOnlyList<string>? fields = null,
        [Description(
            "Between the fields (and add's text line): \"newline\" (add's default), " +
            "\"space\" or \"none\" (setContent's default).")] string? separator = null,
        [Description(
            "add: optional literal first line of the mark, e.g. \"NEW\" (at most 200 " +
            "characters).")] string? text = null,
        [Description(
            "add: \"near\" (default; Tekla looks for a free spot around the insertion point), " +
            "\"fixed\" (exactly there) or \"leader\" (fixed, with a leader line to the part's " +
            "centre).")] string? placing = null,
        [Description(
            "add: insertion point offset from the part's centre along the view's X, PAPER mm " +
            "(times the view scale), -200 to 200. Default 5.")] double? offsetXPaperMm = null,
        [Description("add: the same along the view's Y, paper mm. Default 5.")] double? offsetYPaperMm = null,
        [Description("add: most marks to add in this call, 1-300. Default 100.")] int? maxMarks = null,
        [Description(
            "add: select the new marks in the drawing editor afterwards (for " +
            "obdedor_resolve_mark_overlaps or action=setContent next). Default false.")] bool? selectCreated = null,
        [Description(
            "setContent, instead of fields, in display order: each item exactly one of " +
            "{\"field\": \"Profile\"}, {\"text\": \"L=\"}, {\"newline\": true}, " +
            "{\"space\": true}. Up to 40; not with separator.")] IReadOnlyList<MarkElementDto>? elements = null,
        [Description(
            "setContent: optional font for the field and text elements: {name, height (paper " +
            "mm), color, bold, italic}.")] MarkFontDto? font = null,
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string? drawingHandle = null,
        [Description("If true, only report (add: which parts would get a mark and where); nothing is changed.")] bool dryRun = false,
        [Description("Save the drawing afterwards. Default true.")] bool save = true)
    {
        return OutputToolRunner.Run<object>(logger, MarksToolName, () =>
        {
            // Uses the same normalisation as the text tool: null means add, and setcontent,
            // set_content and content select the content branch.
            string actionText = (action ?? "add").Trim().ToLowerInvariant();
            ParsedDrawingHandle? handle = string.IsNullOrWhiteSpace(drawingHandle)
                ? null
                : DrawingHandles.Parse(drawingHandle);

            if (actionText == "setcontent" || actionText == "set_content" || actionText == "content")
            {
                // Every add-only parameter is checked here. Because they are nullable, any
                // explicit value counts, even one equal to the add default: maxMarks=100 or
                // wholeDrawing=false is still refused for setContent.
                var stray = new List<string>();
                foreach ((string name, bool given) in new (string, bool)[]
                {
                    ("parts", parts != null), ("wholeDrawing", wholeDrawing.HasValue),
                    ("viewId", viewId.HasValue), ("onlyMissing", onlyMissing.HasValue),
                    ("markSettings", markSettings != null), ("text", text != null),
                    ("placing", placing != null), ("offsetXPaperMm", offsetXPaperMm.HasValue),
                    ("offsetYPaperMm", offsetYPaperMm.HasValue), ("maxMarks", maxMarks.HasValue),
                    ("selectCreated", selectCreated.HasValue),
                })
                {
                    if (given)
                    {
                        stray.Add(name);
                    }
                }

                if (stray.Count > 0)
                {
                    throw new ModelEditValidationException(
                        string.Join(", ", stray) + (stray.Count == 1 ? " does" : " do") +
                        " not apply to action=setContent (it changes the SELECTED marks). Nothing was changed.");
                }

                // fields, elements, separator and font are shared or setContent-only, so they are
                // not in the stray list. separator gets no default here, while add defaults it to
                // newline.
                MarkContentSpec spec = MarkContentValidation.Parse(fields, elements, separator, font);
                // The handle, spec, dryRun and save go to ExecuteSetMarkContent, which is defined
                // with the text tool's helpers.
                return ExecuteSetMarkContent(handle, spec, dryRun, save);
            }

            // Any other action text is refused, and the message quotes the raw value.
            if (actionText != "add")
            {
                throw new ModelEditValidationException(
                    "action must be add or setContent (got '" + action + "'). Nothing was changed.");
            }

            // This is the reverse check for add. Only the two setContent-only parameters are
            // refused, since fields and separator apply to both actions.
            if (elements != null || font != null)
            {
                throw new ModelEditValidationException(
                    "elements and font apply to action=setContent; add takes fields, separator " +
                    "and text. Nothing was changed.");
            }

            // The add defaults are filled in here, so the validator always receives concrete
            // values. parts and viewId stay nullable, meaning the editor selection and every view.
            AddPartMarksRequest request = DrawingAnnotationValidation.ValidateAddPartMarks(
                parts,
                wholeDrawing ?? false,
                viewId,
                onlyMissing ?? true,
                markSettings ?? "standard",
                fields,
                separator ?? "newline",
                text,
                placing ?? "near",
                offsetXPaperMm ?? 5d,
                offsetYPaperMm ?? 5d,
                maxMarks ?? 100,
                selectCreated ?? false,
                dryRun,
                save);

            // dryRun and save travel inside the request here, unlike setContent, which passes them
            // separately.
            return ExecuteAddPartMarks(handle, request);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetModelPath(string operation)
    {
        // The operation name gets a .model_path suffix, for example obdedor_part_marks.model_path.
        // The read goes through the model service, not the drawing service.
        return modelService.Execute(operation + ".model_path", ModelOutputOperations.GetModelPath);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<ResolvedModelPart> ResolveModelParts(IReadOnlyList<string> parts)
    {
        // Listed GUIDs or ids are resolved in the model under one fixed operation name, before any
        // drawing work starts.
        return modelService.Execute(
            "obdedor_part_marks.resolve_parts",
            model => DrawingAnnotationOperations.ResolveModelParts(model, parts));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private AddPartMarksResultDto ExecuteAddPartMarks(ParsedDrawingHandle? handle, AddPartMarksRequest request)
    {
        // All of these steps run inside a single gate.Run: the model path, part resolution, the
        // drawing call, and the part-centre read nested in it.
        return gate.Run(() =>
        {
            string modelPath = GetModelPath(MarksToolName);
            // Parts is null when the selection or wholeDrawing is used. In that case no model
            // lookup happens and the plan gets null.
            List<ResolvedModelPart>? resolved = request.Parts == null
                ? null
                : ResolveModelParts(request.Parts);

            // Plan and add are one drawing call: a drawing the plan opened stays open for the add.
            return drawingService.Execute(MarksToolName, handler =>
            {
                // The plan receives the resolved parts, or null, together with the handle and the
                // request.
                DrawingAnnotationOperations.PartMarkPlan plan =
                    DrawingAnnotationOperations.PlanPartMarks(handler, modelPath, handle, request, resolved);

                // A non-null EarlyResult ends the call without reading part centres or adding any
                // mark.
                if (plan.EarlyResult != null)
                {
                    return plan.EarlyResult;
                }

                // Part centres come from the model service while the drawing call is still
                // running, for the plan's ModelIds and AssemblyModelId.
                DrawingAnnotationOperations.PartMarkModelData modelData = modelService.Execute(
                    "obdedor_part_marks.part_centres",
                    model => DrawingAnnotationOperations.ReadPartCentres(model, plan.ModelIds, plan.AssemblyModelId));

                // The add step combines the plan, the original request and the part centres read
                // above.
                return DrawingAnnotationOperations.AddPartMarks(handler, plan, request, modelData);
            });
        });
    }
}

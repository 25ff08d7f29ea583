/*
 * Handles one MCP tool with three actions on drawing text and graphics: add places text notes, set
 * rewrites the selected Text objects, and addGraphic draws shapes. DrawingText lower-cases the
 * action, parses an optional drawing handle, and rejects any parameter that belongs to a different
 * action. It then either validates a single request or builds a batch from items. Each Execute
 * helper runs inside the shared gate, reads the model path first, and then calls one operations
 * class through drawingService.Execute under its own operation name. ExecuteSetMarkContent sits
 * here but is called by the part-marks tool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using AddGraphicRequest = TeklaMcpServer.Services.AddGraphicRequest;

namespace TeklaMcpServer.Tools;

public sealed partial class DrawingAnnotationTools
{
    [McpServerTool(
        Destructive = true,
        Name = TextToolName,
        OpenWorld = false,
        Idempotent = false,
        ReadOnly = false)]
    [ToolSearchTerms(
        "add a note to a drawing, put text on the drawing sheet, general note above the title block, " +
        "text with a leader line, text with a frame, annotate a drawing, write a remark on a drawing, " +
        "hold cloud note, edit a note on a drawing, change text on a drawing, rewrite a drawing " +
        "annotation, set the content of a text box in a drawing, draw a line on a drawing, revision " +
        "cloud, add a circle or rectangle to a drawing, hatch an area, insert a symbol, sketch on the " +
        "sheet")]
    [Description(
        "Adds or changes text notes on the drawing open in the editor. action=add (default) places a " +
        "new one (drawingHandle: that drawing, then opened), e.g. ALL WELDS 6 FW U.N.O. on the sheet, " +
        "or a note with a leader line into a view. position is a tagged point: " +
        "{x, y, space: sheet} (paper mm, origin lower-left; the text belongs to the sheet) or " +
        "{x, y, space: view, viewId} (model mm in that view; ids from obdedor_get_drawing_views). " +
        "leaderTo (either space) adds a leader line ending there. A sheet point outside the sheet is " +
        "refused; a view point outside its frame is placed with a warning. frame, color and " +
        "textHeightPaperMm override the settings file. Tagged MCP_CREATED (obdedor_delete_drawing_objects " +
        "createdByMcp=true removes it); the result gives the points in both spaces and the read-back. " +
        "action=set replaces the text of every SELECTED Text object (not a Mark: obdedor_part_marks " +
        "action=setContent); a selected non-Text is reported; it never switches drawings. " +
        "action=addGraphic adds a shape through the given points, tagged the same way. add and " +
        "addGraphic take up to 100 in items. One Tekla undo step, saved unless save=false. Review " +
        "with dryRun=true first.")]
    public object DrawingText(
        [Description(
            "add: the text to place; set: the new text (at most 1000 characters).")] string? text = null,
        [Description("add (default), set or addGraphic.")] string? action = null,
        [Description(
            "add (required): {x, y, space: sheet} (paper mm) or " +
            "{x, y, space: view, viewId} (model mm in that view).")] DrawingPointDto? position = null,
        [Description(
            "add: optional leader line end, a point like position; converted into the view of " +
            "position.")] DrawingPointDto? leaderTo = null,
        [Description(
            "add: frame around the text: None, Rectangular, Line, Round, Circle, Diamond, Hexagon, " +
            "Triangle, Sharpened. Omit for the settings file.")] string? frame = null,
        [Description(
            "add, addGraphic: colour: Black, Red, Green, Blue, Cyan, Yellow, Magenta, Gray30, " +
            "Gray50, Gray70, Gray90, NewLine1-6, Invisible. Omit to keep the settings.")] string? color = null,
        [Description(
            "add: text height in PAPER millimetres (2.5-5 is usual), up to 100. Omit to keep the " +
            "settings.")] double? textHeightPaperMm = null,
        [Description("add: text angle in degrees, -360 to 360. Default 0.")] double? angleDeg = null,
        [Description("add: text settings (attributes file) name to load first. Default standard.")] string? settings = null,
        [Description(
            "addGraphic: line, polyline, arc (start, end, centre), circle (centre, a point on it), " +
            "rectangle (two corners), polygon, cloud or symbol.")] string? shape = null,
        [Description(
            "addGraphic: the shape points, each like position; all go into the first point " +
            "view or sheet.")] IReadOnlyList<DrawingPointDto>? points = null,
        [Description(
            "addGraphic: SolidLine, DashedLine, SlashedLine, DashDot, DottedLine, DashDoubleDot " +
            "or SlashDash.")] string? lineType = null,
        [Description(
            "addGraphic: hatch pattern name filling a circle, rectangle, polygon or cloud.")] string? fill = null,
        [Description(
            "addGraphic symbol: file:index, e.g. xsteel:4; textHeightPaperMm and angleDeg size " +
            "and turn it.")] string? symbol = null,
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string? drawingHandle = null,
        [Description(
            "If true, only report (add: resolve and convert the points); nothing is changed.")] bool dryRun = false,
        [Description("Save the drawing afterwards. Default true.")] bool save = true,
        [Description(
            "add, addGraphic: batch form, max 100: items with the single form fields; a field " +
            "left out takes this call value. Failed items are reported, the rest made.")]
        JsonElement? items = null)
    {
        // The return type is object because the branches return different result types: single
        // add, single graphic, batch, and set results.
        return OutputToolRunner.Run<object>(logger, TextToolName, () =>
        {
            // A null action means add. Trimming and lower-casing make " AddGraphic " equal
            // "addgraphic", so every comparison below uses lower-case literals.
            string actionText = (action ?? "add").Trim().ToLowerInvariant();
            // A blank handle means the drawing open in the editor. A non-blank one is parsed
            // before any of the action checks below run.
            ParsedDrawingHandle? handle = string.IsNullOrWhiteSpace(drawingHandle)
                ? null
                : DrawingHandles.Parse(drawingHandle);
            // Graphic-only parameters are gathered before the action is known, and the list is
            // used only after the addGraphic branch. Any non-null value counts as given, so an
            // empty points list is reported as well.
            var strayGraphic = new List<string>();
            foreach ((string name, bool given) in new (string, bool)[]
            {
                ("shape", shape != null), ("points", points != null), ("lineType", lineType != null),
                ("fill", fill != null), ("symbol", symbol != null),
            })
            {
                if (given)
                {
                    strayGraphic.Add(name);
                }
            }

            // Three spellings are accepted for the graphic action. After lower-casing, addGraphic,
            // add_graphic and graphic all land here.
            if (actionText == "addgraphic" || actionText == "add_graphic" || actionText == "graphic")
            {
                // Only text-specific parameters are stray here. color, textHeightPaperMm and
                // angleDeg are left out of this list because the graphic request uses them too.
                var stray = new List<string>();
                foreach ((string name, bool given) in new (string, bool)[]
                {
                    ("text", text != null), ("position", position != null), ("leaderTo", leaderTo != null),
                    ("frame", frame != null), ("settings", settings != null),
                })
                {
                    if (given)
                    {
                        stray.Add(name);
                    }
                }

                if (stray.Count > 0)
                {
                    // The verb follows the count: text alone gives "text does not apply", while
                    // text and frame give "text, frame do not apply".
                    throw new ModelEditValidationException(
                        string.Join(", ", stray) + (stray.Count == 1 ? " does" : " do") +
                        " not apply to action=addGraphic (it takes shape and points). Nothing was changed.");
                }

                // With items, the single-call values are packed into a DrawingGraphicItemDto and
                // handed to BuildGraphics together with the items. The single-form validation
                // below is then skipped.
                if (items.HasValue)
                {
                    IReadOnlyList<AddGraphicRequest> graphicItems = DrawingBatchSpecs.BuildGraphics(
                        items, new DrawingGraphicItemDto(
                            shape, points, color, lineType, fill, symbol, textHeightPaperMm, angleDeg),
                        dryRun, save);
                    // The batch goes to ExecuteAddGraphics, which returns a batch result rather
                    // than a single graphic result.
                    return ExecuteAddGraphics(handle, graphicItems, dryRun, save);
                }

                // angleDeg reaches the graphic validator still nullable; only the single add path
                // further down defaults it to 0.
                AddGraphicRequest graphicRequest = DrawingGraphicValidation.Validate(
                    shape, points, color, lineType, fill, symbol, textHeightPaperMm, angleDeg, dryRun, save);
                return ExecuteAddGraphic(handle, graphicRequest);
            }

            // This check is reached by set, add and any unknown action, and it runs before the
            // action name is validated. So action=foo with shape given is refused here as "shape
            // applies to action=addGraphic only", not as an unknown action.
            if (strayGraphic.Count > 0)
            {
                throw new ModelEditValidationException(
                    string.Join(", ", strayGraphic) + (strayGraphic.Count == 1 ? " applies" : " apply") +
                    " to action=addGraphic only. Nothing was changed.");
            }

            if (actionText == "set")
            {
                // set takes one text for all selected objects, so a batch is refused before the
                // stray check.
                if (items.HasValue)
                {
                    throw new ModelEditValidationException(
                        "items applies to action=add and addGraphic; action=set rewrites every " +
                        "SELECTED Text object with one text. Nothing was changed.");
                }

                // Unlike the addGraphic list, color counts as stray here; after this list and the
                // earlier checks, only text, drawingHandle, dryRun and save are left for set. A
                // nullable number counts as given whenever it has a value, so angleDeg=0 is still
                // refused.
                var stray = new List<string>();
                foreach ((string name, bool given) in new (string, bool)[]
                {
                    ("position", position != null), ("leaderTo", leaderTo != null),
                    ("frame", frame != null), ("color", color != null),
                    ("textHeightPaperMm", textHeightPaperMm.HasValue), ("angleDeg", angleDeg.HasValue),
                    ("settings", settings != null),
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
                        " not apply to action=set (it rewrites the selected Text objects in place). " +
                        "Nothing was changed.");
                }

                // Only null is refused. An empty string passes this check and goes to the set
                // operation unchanged.
                if (text == null)
                {
                    throw new ModelEditValidationException(
                        "text is required for action=set: the new text of the selected Text objects. " +
                        "Nothing was changed.");
                }

                return ExecuteSetDrawingText(handle, text, dryRun, save);
            }

            // Everything not matched above is refused, and the message quotes the raw action as
            // passed rather than the normalised text. A null action never reaches this point,
            // because it became add.
            if (actionText != "add")
            {
                throw new ModelEditValidationException(
                    "action must be add, set or addGraphic (got '" + action + "'). Nothing was changed.");
            }

            // The batch defaults carry angleDeg and settings still nullable. This differs from the
            // single path, which fills them in itself.
            if (items.HasValue)
            {
                IReadOnlyList<AddDrawingTextRequest> textItems = DrawingBatchSpecs.BuildTexts(
                    items, new DrawingTextItemDto(
                        text, position, leaderTo, frame, color, textHeightPaperMm, angleDeg, settings),
                    dryRun, save);
                return ExecuteAddDrawingTexts(handle, textItems, dryRun, save);
            }

            // The single add fills in angleDeg 0 and settings "standard" before validation, so the
            // validator always gets values for them.
            AddDrawingTextRequest request = DrawingAnnotationValidation.ValidateAddDrawingText(
                text,
                position,
                leaderTo,
                frame,
                color,
                textHeightPaperMm,
                angleDeg ?? 0,
                settings ?? "standard",
                dryRun,
                save);

            return ExecuteAddDrawingText(handle, request);
        });
    }

    /// <summary>
    /// Each helper from here to the end has the same shape: inside gate.Run the model path is read
    /// first, then drawingService.Execute runs the operation with the handler, that path and the
    /// parsed handle. Single add uses TextToolName, so its model path is read under
    /// obdedor_drawing_text.model_path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private AddDrawingTextResultDto ExecuteAddDrawingText(ParsedDrawingHandle? handle, AddDrawingTextRequest request)
    {
        return gate.Run(() =>
        {
            string modelPath = GetModelPath(TextToolName);
            return drawingService.Execute(
                TextToolName,
                handler => DrawingAnnotationOperations.AddDrawingText(handler, modelPath, handle, request));
        });
    }

    /// <summary>
    /// The graphic helpers use the operation name obdedor_drawing_text.graphic for both calls,
    /// which gives obdedor_drawing_text.graphic.model_path for the path read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private AddGraphicResultDto ExecuteAddGraphic(ParsedDrawingHandle? handle, AddGraphicRequest request)
    {
        return gate.Run(() =>
        {
            string modelPath = GetModelPath("obdedor_drawing_text.graphic");
            return drawingService.Execute(
                "obdedor_drawing_text.graphic",
                handler => DrawingGraphicOperations.AddGraphic(handler, modelPath, handle, request));
        });
    }

    /// <summary>
    /// The batch operation receives dryRun and save as separate arguments next to the requests.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private DrawingTextBatchResultDto ExecuteAddDrawingTexts(
        ParsedDrawingHandle? handle,
        IReadOnlyList<AddDrawingTextRequest> requests,
        bool dryRun,
        bool save)
    {
        return gate.Run(() =>
        {
            string modelPath = GetModelPath(TextToolName);
            return drawingService.Execute(
                TextToolName,
                handler => DrawingTextBatchOperations.AddTexts(handler, modelPath, handle, requests, dryRun, save));
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private DrawingTextBatchResultDto ExecuteAddGraphics(
        ParsedDrawingHandle? handle,
        IReadOnlyList<AddGraphicRequest> requests,
        bool dryRun,
        bool save)
    {
        return gate.Run(() =>
        {
            string modelPath = GetModelPath("obdedor_drawing_text.graphic");
            return drawingService.Execute(
                "obdedor_drawing_text.graphic",
                handler => DrawingTextBatchOperations.AddGraphics(handler, modelPath, handle, requests, dryRun, save));
        });
    }

    /// <summary>
    /// This helper is called from the PartMarks setContent branch. Its operation names use the
    /// obdedor_part_marks prefix even though it sits with the text helpers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SetMarkContentResultDto ExecuteSetMarkContent(
        ParsedDrawingHandle? handle,
        MarkContentSpec spec,
        bool dryRun,
        bool save)
    {
        return gate.Run(() =>
        {
            string modelPath = GetModelPath("obdedor_part_marks.content");
            return drawingService.Execute(
                "obdedor_part_marks.content",
                handler => MarkOperations.SetMarkContent(handler, modelPath, handle, spec, dryRun, save));
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private SetDrawingTextResultDto ExecuteSetDrawingText(
        ParsedDrawingHandle? handle,
        string text,
        bool dryRun,
        bool save)
    {
        return gate.Run(() =>
        {
            string modelPath = GetModelPath("obdedor_drawing_text.set");
            // set runs under obdedor_drawing_text.set and passes the raw text, dryRun and save
            // straight to DrawingOperations.SetDrawingText without a request object.
            return drawingService.Execute(
                "obdedor_drawing_text.set",
                handler => DrawingOperations.SetDrawingText(handler, modelPath, handle, text, dryRun, save));
        });
    }
}

/*
 * Exposes an MCP tool that deletes annotation objects from a Tekla drawing. DeleteDrawingObjects
 * validates every argument except drawingHandle, parses the handle on its own, and refuses an
 * unconfirmed real run when no question can be put to the user. ExecuteDeleteDrawingObjects then
 * does the work inside the shared gate in two ordered steps. First the model path is read through
 * the model service. Then the drawing service runs
 * DrawingAnnotationOperations.DeleteDrawingObjects with the handler, that path, the handle and the
 * validated request.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using DeleteDrawingObjectsRequest = TeklaMcpServer.Services.DeleteDrawingObjectsRequest;

namespace TeklaMcpServer.Tools;

public sealed partial class DrawingAnnotationTools
{
    /// <summary>
    /// Destructive, non-idempotent and not read-only tell the MCP client that the call removes data
    /// and that repeating it is not guaranteed to give the same result. ToolSearchTerms and
    /// Description carry the search phrases and the usage text for this tool.
    /// </summary>
    [McpServerTool(
        Destructive = true,
        Name = "obdedor_delete_drawing_objects",
        OpenWorld = false,
        Idempotent = false,
        ReadOnly = false)]
    [ToolSearchTerms(
        "delete marks from a drawing, remove the annotations you added, undo the marks you just " +
        "added, delete duplicate dimensions, remove a note from a drawing, clear texts on a drawing, " +
        "delete drawing objects, delete a section view, remove a blank view from a drawing, delete a " +
        "section mark or detail mark, delete one dimension set by id")]
    [Description(
        "Deletes ANNOTATIONS from the drawing open in the editor (or drawingHandle, then opened): " +
        "marks, mark sets, texts, symbols, level marks, editor-drawn weld marks, dimension sets and " +
        "graphic objects; by ids also a view with everything in it, a section or detail mark, or one " +
        "dimension segment. Parts, bolts, welds, the sheet and model-linked weld marks are NEVER " +
        "deleted (refusedNotAnnotation). Which objects: ids; or onlySelected=true (default), the " +
        "editor selection; createdByMcp=true keeps only objects this server created (tagged " +
        "MCP_CREATED), and with onlySelected=false scans the whole drawing for them: the way to undo " +
        "what was added; types restricts further (onlySelected=false with types clears those types " +
        "drawing-wide). confirm=true is required unless dryRun=true (a dry run names what goes with a " +
        "view and its mark); more matches than maxObjects is refused. One Tekla undo step, saved " +
        "unless save=false, then a re-scan confirms each is gone (goneAfterRescan). A deleted " +
        "automatic mark can come back on a drawing update. Review with dryRun=true first. With " +
        "onlySelected, a drawingHandle that is not the open drawing is refused. The tag may not " +
        "survive a reopen, so createdByMcp can miss objects the server did create.")]
    public DeleteDrawingObjectsResultDto DeleteDrawingObjects(
        [Description("Act on the objects selected in the drawing editor. Default true. false scans the whole drawing and then needs createdByMcp=true or types.")] bool onlySelected = true,
        [Description("Only objects this server created (the MCP_CREATED tag). Default false.")] bool createdByMcp = false,
        [Description("Only these annotation types: Mark, MarkSet, Text, Symbol, LevelMark, WeldMark, StraightDimensionSet, AngleDimension, RadiusDimension, Line, Polyline, Polygon, Cloud, Rectangle, Circle, Arc, or the groups Dimension and GraphicObject. Omit for all.")] IReadOnlyList<string>? types = null,
        [Description("Must be true to delete anything (not needed for dryRun).")] bool confirm = false,
        [Description("Refuse when more objects than this match, 1-1000. Default 200.")] int maxObjects = 200,
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string? drawingHandle = null,
        [Description("If true, only list what would be deleted; nothing is deleted.")] bool dryRun = false,
        [Description("Save the drawing afterwards. Default true.")] bool save = true,
        [Description("Drawing-object ids to delete (1-500, from obdedor_get_drawing_objects or obdedor_get_drawing_views), instead of the selection; not with types or createdByMcp.")] IReadOnlyList<int>? ids = null)
    {
        // The confirmation wrapper receives the same questions service that the CanAsk check below
        // consults. Inside it, OutputToolRunner.Run wraps validation and execution together under
        // one tool name, so argument errors and execution errors both surface through the same
        // runner.
        return ConfirmQuestion.Run(questions, logger, "obdedor_delete_drawing_objects", () => OutputToolRunner.Run(
            logger, "obdedor_delete_drawing_objects", () =>
        {
            // Validation runs before any gate or drawing access, so a bad argument fails without
            // touching Tekla. confirm, dryRun and save are all handed to the validator, but
            // drawingHandle is not.
            DeleteDrawingObjectsRequest request =
                DrawingAnnotationValidation.ValidateDeleteDrawingObjects(
                    onlySelected, createdByMcp, types, confirm, maxObjects, dryRun, save, ids);

            // A null, empty or whitespace-only handle becomes null, which stands for the drawing
            // open in the editor; any other text goes to DrawingHandles.Parse.
            ParsedDrawingHandle? handle = string.IsNullOrWhiteSpace(drawingHandle)
                ? null
                : DrawingHandles.Parse(drawingHandle);

            // The refusal needs all three conditions: a real run, no confirm and no way to ask.
            // For example, dryRun=false, confirm=false and CanAsk=true pass this check, and the
            // call continues to execution even though confirm is false.
            if (!dryRun && !confirm && !questions.CanAsk)
            {
                throw new ModelEditValidationException(
                    "refused: deleting drawing objects needs confirm=true (or dryRun=true to see " +
                    "what would be deleted first). Nothing was deleted.");
            }

            return ExecuteDeleteDrawingObjects(handle, request);
        }));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private DeleteDrawingObjectsResultDto ExecuteDeleteDrawingObjects(
        ParsedDrawingHandle? handle,
        DeleteDrawingObjectsRequest request)
    {
        return gate.Run(() =>
        {
            // The model path is read before the drawing call, under the operation name
            // obdedor_delete_drawing_objects.model_path, because GetModelPath appends the suffix.
            string modelPath = GetModelPath("obdedor_delete_drawing_objects");
            return drawingService.Execute(
                "obdedor_delete_drawing_objects",
                handler => DrawingAnnotationOperations.DeleteDrawingObjects(
                    handler, modelPath, handle, request));
        });
    }
}

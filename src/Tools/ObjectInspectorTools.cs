/*
 * Exposes a read-only MCP tool that reports the properties of model objects or drawing objects.
 * Inside OutputToolRunner.Run, a non-null drawingObjectIds selects the drawing path. That path
 * refuses guids, checks the ids, validates the request without guids or user properties, parses
 * any drawing handle, and then runs under the gate. There it reads the model path through the
 * model service before handing it to the drawing inspector. Without drawing ids it refuses a stray
 * drawingHandle and inspects model objects through the model service alone.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using ModelContextProtocol.Server;

namespace TeklaMcpServer.Tools;

[McpServerToolType]
public sealed class ObjectInspectorTools
{
    private TeklaModelService modelService;

    private TeklaDrawingService drawingService;

    /// <summary>
    /// Used only by the drawing path. One gate.Run wraps both the model-path read and the drawing
    /// inspection.
    /// </summary>
    private TeklaGate gate;

    private ILogger<ObjectInspectorTools> logger;

    public ObjectInspectorTools(TeklaModelService modelService, TeklaDrawingService drawingService, TeklaGate gate, ILogger<ObjectInspectorTools> logger)
    {
        this.modelService = modelService;
        this.drawingService = drawingService;
        this.gate = gate;
        this.logger = logger;
    }

    [ToolSearchTerms("inspect object, dump all properties of a part, what does Tekla store for this beam, show every field of a bolt group, weld all properties, object property tree, hidden property, read any property of a model object, reflect object, which properties can I change, API property values, what is HoleType, show Position of a beam")]
    [McpServerTool(Name = "obdedor_inspect_object", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Inspects objects (read-only): lists the PUBLIC PROPERTIES of live model objects (Beam, ContourPlate, BoltArray, Weld, Fitting, ...) as Tekla stores them, by reflection, including ones no other tool returns, so you can see what exists before changing it with obdedor_set_object_properties. Per object: id, GUID, type, and the property tree or, with paths, only those paths. Each property is {name, type, settable (true only with a public setter), value}, or {name, type, error} when its getter threw (never fails the call). Enums give {enumType, name, value (the NUMBER)}; points and vectors are {x, y, z} in GLOBAL mm. A value that is another model object (a weld's MainObject) is only a reference {type, id, guid, reference: true}: inspect it by its own GUID. A few getters that make remote calls are not read ({skipped: reason}). Output is cut at 3000 nodes for the WHOLE call (the rest in notInspected) or 30 s. Up to 20 objects (GUIDs or ids; more is refused). DRAWING objects (marks, texts, dimensions, views, drawing parts and bolts) by drawingObjectIds from obdedor_get_drawing_objects (ids are only good within the session that listed them); report properties and UDAs are model-only. Details: tekla://knowledge/api-tools.")]
    public InspectObjectsResultDto InspectObject([Description("GUIDs or IDs of model objects (max 20). Omit to use the current Tekla selection; an empty list is refused.")] IReadOnlyList<string>? guids = null, [Description("Optional property paths to read instead of the whole tree (max 30), e.g. 'Position', 'Profile.ProfileString', 'StartPointOffset.Dx', 'Contour.ContourPoints'. Dot-separated names only; no [index] and no ().")] IReadOnlyList<string>? paths = null, [Description("Levels of nested objects to expand, 1-4. Level 1 lists the object's own properties; nested objects beyond it show {type, truncated}. With paths, the depth counts from each path's value.")] int depth = 2, [Description("Optional report property names (max 50), e.g. 'WEIGHT', 'PROFILE_TYPE', read with GetReportProperty.")] IReadOnlyList<string>? reportProperties = null, [Description("Also list the object's user-defined properties (UDAs) with their stored types.")] bool includeUserProperties = true, [Description("Items listed per collection, 1-200; count always shows the real size.")] int maxItemsPerCollection = 20, [Description("Drawing-object ids (max 20) from obdedor_get_drawing_objects, instead of guids: inspects marks, texts, dimensions, views, drawing parts and bolts.")] IReadOnlyList<int>? drawingObjectIds = null, [Description("From obdedor_find_drawings; omit for the drawing open in the editor. Only with drawingObjectIds.")] string? drawingHandle = null)
    {
        return OutputToolRunner.Run(this.logger, "obdedor_inspect_object", delegate
        {
            // A non-null list selects the drawing path even when it is empty. The empty case is
            // refused just below.
            if (drawingObjectIds != null)
            {
                if (guids != null)
                {
                    throw new System.ArgumentException("Give guids (model objects) or drawingObjectIds (drawing objects), not both.");
                }
                // Duplicates are refused by comparing the distinct count with the full count: [5,
                // 5] has one distinct id out of two.
                if (drawingObjectIds.Count == 0 || drawingObjectIds.Count > 20 || drawingObjectIds.Distinct().Count() != drawingObjectIds.Count)
                {
                    // With the limit filled in, the message reads "drawingObjectIds: 1-20 distinct
                    // ids."
                    throw new System.ArgumentException(string.Format("drawingObjectIds: 1-{0} distinct ids.", 20));
                }
                // guids is passed as null because drawing ids replace it. includeUserProperties is
                // forced false whatever the caller passed. reportProperties, paths, depth and the
                // collection limit go through unchanged.
                TeklaMcpServer.Services.InspectRequest request = TeklaMcpServer.Services.ObjectInspectorValidation.Validate(null, paths, depth, reportProperties, includeUserProperties: false, maxItemsPerCollection);
                // A null, empty or all-space handle counts as omitted. Any other text is parsed
                // with DrawingHandles.Parse.
                TeklaMcpServer.Services.ParsedDrawingHandle? handle = (string.IsNullOrWhiteSpace(drawingHandle) ? null : new TeklaMcpServer.Services.ParsedDrawingHandle?(TeklaMcpServer.Services.DrawingHandles.Parse(drawingHandle)));
                return ExecuteInspectDrawing(handle, drawingObjectIds.ToList(), request);
            }
            // A handle is refused when drawing ids are absent, even if guids is also absent.
            if (!string.IsNullOrWhiteSpace(drawingHandle))
            {
                throw new System.ArgumentException("drawingHandle is only used with drawingObjectIds.");
            }
            TeklaMcpServer.Services.InspectRequest request2 = TeklaMcpServer.Services.ObjectInspectorValidation.Validate(guids, paths, depth, reportProperties, includeUserProperties, maxItemsPerCollection);
            return ExecuteInspect(request2);
        });
    }

    /// <summary>
    /// The model path is read first because DrawingObjectInspector.Inspect takes it as an argument.
    /// The lambda captures it, so the two calls must stay in this order.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private InspectObjectsResultDto ExecuteInspectDrawing(System.Nullable<TeklaMcpServer.Services.ParsedDrawingHandle> handle, List<int> ids, TeklaMcpServer.Services.InspectRequest request)
    {
        return this.gate.Run(delegate
        {
            string modelPath = this.modelService.Execute("obdedor_inspect_object.model_path", (Tekla.Structures.Model.Model model) => TeklaMcpServer.Services.ModelOutputOperations.GetModelPath(model));
            return this.drawingService.Execute("obdedor_inspect_object", (Tekla.Structures.Drawing.DrawingHandler handler) => TeklaMcpServer.Services.DrawingObjectInspector.Inspect(handler, modelPath, handle, ids, request, this.logger));
        });
    }

    /// <summary>
    /// Passes the validated request, which holds guids or null for the selection, to
    /// ObjectInspector.Inspect inside modelService.Execute.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private InspectObjectsResultDto ExecuteInspect(TeklaMcpServer.Services.InspectRequest request)
    {
        return this.modelService.Execute("obdedor_inspect_object", (Tekla.Structures.Model.Model model) => TeklaMcpServer.Services.ObjectInspector.Inspect(model, request, this.logger));
    }
}

/*
 * Exposes two MCP tools that hand a location or object choice to the user. Each public tool method
 * does its argument handling inside the lambda given to OutputToolRunner.Run, then calls a private
 * Execute method. That method runs PointPickOperations through TeklaModelService or
 * TeklaDrawingService under the same tool name. The model tool returns a point only. The drawing
 * tool can instead pick an object, optionally limited to a checked list of type names. Apart from
 * the injected services and logger, nothing is kept between calls.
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

namespace TeklaMcpServer.Tools;

/// <summary>
/// Put the human in the loop for a spatial decision: clicking a point in the model cannot be scripted.
/// Both tools BLOCK until the user clicks or presses Escape; Tekla has no timeout for that wait, so do
/// not call them when a click is unlikely (report back to the caller instead of hanging the server).
/// </summary>
[McpServerToolType]
public sealed class PointPickTools
{
    /// <summary>
    /// Used whenever ModelEditValidation.OptionalText returns null for the caller's prompt.
    /// </summary>
    private const string DefaultPrompt = "Click a point.";
    /// <summary>
    /// Bounds the objectTypes list length. The list is rejected before its names are examined.
    /// </summary>
    private const int MaxObjectTypes = 20;
    private readonly TeklaModelService _modelService;
    private readonly TeklaDrawingService _drawingService;
    private readonly ILogger<PointPickTools> _logger;

    public PointPickTools(TeklaModelService modelService, TeklaDrawingService drawingService, ILogger<PointPickTools> logger)
    {
        _modelService = modelService;
        _drawingService = drawingService;
        _logger = logger;
    }

    /// <summary>
    /// Idempotent is false because each call waits for a fresh click, so two calls can return
    /// different points.
    /// </summary>
    [McpServerTool(Name = "obdedor_pick_point_in_model", ReadOnly = true, Destructive = false, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms("click a point in tekla, pick a point interactively, ask the user to click a location, interactive point selection in the model, human picks a point")]
    [Description(
        "Asks the user to click a point in the Tekla MODEL view and returns the 3D point (global coordinates). " +
        "BLOCKS until the user clicks or presses Escape, however long that takes, and holds the Tekla connection " +
        "meanwhile, so every other tool call queues behind it; there is no timeout (Tekla cannot abort its own " +
        "wait from here). Use it when only a human looking at the model can judge the location. cancelled=true " +
        "means Escape: a normal outcome, not an error.")]
    public PickPointResultDto PickPointInModel(
        [Description("Shown to the user while they pick, e.g. Click where the new column should go.")]
        string? prompt = null)
    {
        // The prompt is normalized inside the runner lambda, so the whole call, including argument
        // handling, runs under OutputToolRunner.Run.
        return OutputToolRunner.Run(_logger, "obdedor_pick_point_in_model", () => ExecutePickPointInModel(NormalizePrompt(prompt)));
    }

    [McpServerTool(Name = "obdedor_pick_point_in_drawing", ReadOnly = true, Destructive = false, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms("click a point in a drawing, pick a point interactively in a drawing, ask the user to click a location on a drawing, human picks a point on a drawing, click the part I mean in the drawing, pick an object in a drawing, which beam did I click")]
    [Description(
        "Asks the user to click a point in the active Tekla DRAWING and returns it ready for other drawing tools: " +
        "point is tagged {space: view, viewId} (model mm in the view it landed in) or {space: sheet} (paper mm), " +
        "sheetPoint is the same point on the sheet, plus viewId, viewName and viewScale. pickObject=true asks " +
        "for an OBJECT click instead and also returns pickedObject (type, drawing id, viewId, and modelId for a " +
        "Part/Bolt/Weld, which model tools accept); objectTypes limits what can be picked. BLOCKS until the user " +
        "clicks or presses Escape, however long that takes, and holds the Tekla connection meanwhile, so every " +
        "other tool call queues behind it; there is no timeout. Needs a drawing open. cancelled=true means " +
        "Escape: a normal outcome, not an error.")]
    public PickPointResultDto PickPointInDrawing(
        [Description("Shown to the user while they pick, e.g. Click where the dimension should start.")]
        string? prompt = null,
        [Description("true: the user clicks an object (part, mark, ...) and pickedObject describes it. Default false (a point).")]
        bool pickObject = false,
        [Description("Only with pickObject: object type names the user may pick, e.g. Part or Mark. Omit for any.")]
        IReadOnlyList<string>? objectTypes = null)
    {
        return OutputToolRunner.Run(_logger, "obdedor_pick_point_in_drawing", () => {
            // Validation runs before the drawing service is reached. A rejected list throws inside
            // the runner before any pick starts, which matches the "Nothing was picked" wording of
            // the error.
            IReadOnlyList<string>? types = ValidateObjectTypes(objectTypes, pickObject);
            return ExecutePickPointInDrawing(NormalizePrompt(prompt), pickObject, types);
        });
    }

    private static string NormalizePrompt(string? prompt) => ModelEditValidation.OptionalText(prompt) ?? DefaultPrompt;

    /// <summary>
    /// Validate only explicit values. An omitted or empty list means any type; blank names and names
    /// that are not plain type names are rejected.
    /// </summary>
    private static IReadOnlyList<string>? ValidateObjectTypes(IReadOnlyList<string>? objectTypes, bool pickObject)
    {
        // This test comes before the pickObject check. An empty list with pickObject=false is
        // therefore accepted rather than rejected.
        if (objectTypes is null || objectTypes.Count == 0)
        {
            return null;
        }

        if (!pickObject)
        {
            throw new ArgumentException("objectTypes only applies with pickObject=true (it limits which objects the user can click). Nothing was picked.");
        }

        // The count is checked before any name is trimmed or tested.
        if (objectTypes.Count > MaxObjectTypes)
        {
            throw new ArgumentException($"objectTypes has {objectTypes.Count} names; at most {MaxObjectTypes} are allowed.");
        }

        // Null entries become empty strings, so they are reported as bad below rather than
        // throwing. The returned names are the trimmed ones.
        List<string> names = objectTypes.Select(type => (type ?? string.Empty).Trim()).ToList();
        // A valid name has 1 to 64 characters, only letters or digits, and starts with a letter.
        // For example, " Mark " trims to "Mark" and passes, while "2D" and "Drawing.Part" fail.
        // Every failing name is collected so one error lists them all.
        List<string> bad = names.Where(name => name.Length == 0 || name.Length > 64 || !name.All(char.IsLetterOrDigit) || char.IsLetter(name[0]) == false).ToList();
        if (bad.Count > 0)
        {
            throw new ArgumentException("objectTypes: " + string.Join(", ", bad.Select(name => $"'{name}'")) + " is not a type name. Give plain names such as Part, Mark or Text.");
        }

        return names;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private PickPointResultDto ExecutePickPointInModel(string prompt)
    {
        // TeklaModelService.Execute supplies the model that PointPickOperations picks in. The wait
        // for the click happens inside this call.
        return _modelService.Execute("obdedor_pick_point_in_model", model =>
            PointPickOperations.PickPointInModel(model, prompt));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private PickPointResultDto ExecutePickPointInDrawing(string prompt, bool pickObject, IReadOnlyList<string>? objectTypes)
    {
        // A null objectTypes reaches PointPickOperations when the caller omitted the list or left
        // it empty.
        return _drawingService.Execute("obdedor_pick_point_in_drawing", handler =>
            PointPickOperations.PickPointInDrawing(handler, prompt, pickObject, objectTypes));
    }
}

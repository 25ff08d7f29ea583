using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;
using TeklaStructuresModel = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Edits the properties of a drawing itself (obdedor_drawing_properties): name, title lines,
/// drawing UDAs such as "Checked By" and the sheet size. Names and titles are set
/// for many drawings at once without opening them.
/// </summary>
[McpServerToolType]
public sealed class DrawingPropertyTools
{
    /// <summary>
    /// The tool's name, in one place so the descriptions below name it correctly.
    /// </summary>
    public const string ToolName = "obdedor_drawing_properties";

    private readonly TeklaDrawingService drawingService;
    private readonly TeklaModelService modelService;
    private readonly TeklaGate gate;
    private readonly UdaCatalog udaCatalog;
    private readonly UserQuestions questions;
    private readonly ILogger<DrawingPropertyTools> logger;

    /// <summary>
    /// Creates the service.
    /// </summary>
    /// <param name="drawingService">The open drawing and its set operations done in the Tekla UI thread.</param>
    /// <param name="modelService">The open model and its set operations done in the Tekla UI thread.</param>
    /// <param name="gate">Limits model and drawing connections and freezes the editor while reading or editing.</param>
    /// <param name="udaCatalog">The model UDA catalog, for checking the proposed property names.</param>
    /// <param name="questions">The optional connection back to the client, used to ask for confirmation once.</param>
    /// <param name="logger">A logger.</param>
    public DrawingPropertyTools(
        TeklaDrawingService drawingService,
        TeklaModelService modelService,
        TeklaGate gate,
        UdaCatalog udaCatalog,
        UserQuestions questions,
        ILogger<DrawingPropertyTools> logger)
    {
        this.drawingService = drawingService;
        this.modelService = modelService;
        this.gate = gate;
        this.udaCatalog = udaCatalog;
        this.questions = questions;
        this.logger = logger;
    }

    /// <summary>
    /// Reads or edits the properties of a drawing, not of the parts it shows. action=get reads
    /// drawing UDAs and the sheet size; action=set does one thing per call: renames and retitles
    /// many drawings at once without opening them (drawings), writes drawing UDAs (properties)
    /// or changes the sheet size (sheetSize).
    /// </summary>
    /// <param name="action">get or set.</param>
    /// <param name="names">Exact drawing UDA names to read for action=get. Omit for every drawing
    /// UDA in the catalog.</param>
    /// <param name="drawingHandle">The drawing, from obdedor_find_drawings. Omit for the drawing open
    /// in the editor. Opened when needed.</param>
    /// <param name="drawings">Rows to rename and retitle for action=set with drawings (1 to 50),
    /// each with its handle from obdedor_find_drawings. A field left out keeps its value, an empty
    /// title is cleared.</param>
    /// <param name="properties">Drawing UDAs [{name, value}] for action=set with properties,
    /// checked against the model UDA catalog like obdedor_set_user_properties, or [{query, value}]
    /// with dryRun=true to find the name by its description.</param>
    /// <param name="allowUndefined">action=set properties: If true, a name the model UDA catalog
    /// does not define is written anyway, with the explicit type given, and NOT checked against
    /// that catalog. Default false.</param>
    /// <param name="sheetSize">action=set with sheetSize: A4, A3, A2, A1, A0, WIDTHxHEIGHT in mm
    /// (500x350) or fit (the smallest ISO sheet holding the frames of the views that are printed,
    /// plus 10 mm).</param>
    /// <param name="portrait">action=set with sheetSize: portrait instead of landscape.</param>
    /// <param name="placeViews">action=set with sheetSize: place the views again.</param>
    /// <param name="includeIssued">action=set with drawings or sheetSize: change a drawing that
    /// is issued too. Default false; it stays issued.</param>
    /// <param name="confirm">action=set with drawings: required for more than five rows unless
    /// the client can ask.</param>
    /// <param name="dryRun">set only: report what would change and write nothing.</param>
    /// <param name="save">action=set with properties or sheetSize: Save the drawing afterwards.
    /// Default true. Does not apply to drawings.</param>
    [McpServerTool(
        Name = ToolName,
        ReadOnly = false,
        Destructive = true,
        Idempotent = true,
        OpenWorld = false)]
    [ToolSearchTerms(
        "rename drawings, change the drawing name, set drawing title, fill the title block, Title1 Title2 Title3 of a drawing, bulk rename drawings, set drawing titles for many drawings, drawing properties name and title, read a drawing's own user defined attribute, drawing UDA, mark a drawing as checked, checked by field on a drawing, custom drawing property, drawing status field, change the sheet size, A3 or A2 sheet, drawing layout size, fit the sheet to the views")]
    [Description(
        "Reads or changes properties of a drawing itself, not of the parts it shows. action=get reads UDAs stored on the drawing (names from obdedor_find_udas with objectType GA_DRAWING, ASSEMBLY_DRAWING, SINGLE_PART_DRAWING, CAST_UNIT_DRAWING or MULTI_DRAWING; omit names for every drawing UDA in the catalog) and its sheet size; it only reads and never opens a drawing. action=set does ONE of: drawings (rows renaming and retitling up to 50 drawings without opening them; a field left out is kept, an empty title is cleared, the mark cannot change; more than 5 rows need confirm), properties (drawing UDAs checked against the model UDA catalog like obdedor_set_user_properties; then saved, closed, reopened and read back) or sheetSize (A4 to A0, landscape unless portrait, WIDTHxHEIGHT in mm, or fit: the smallest ISO sheet holding the frames of the views that print plus 10 mm; placeViews lets Tekla lay the views out again). properties and sheetSize act on drawingHandle (opened when needed) or the open drawing. Locked and frozen drawings are skipped, issued ones unless includeIssued. Changes are read back. Review with dryRun first.")]
    public object DrawingProperties(
        [Description("get or set.")] string action,
        [Description("get: exact UDA names. Omit for every drawing UDA in the catalog.")] IReadOnlyList<string>? names = null,
        [Description("From obdedor_find_drawings; omit for the drawing open in the editor.")] string? drawingHandle = null,
        [Description("set: rows {handle, name, title1, title2, title3}, 1-50, handle from obdedor_find_drawings. Unknown keys are refused.")] IReadOnlyList<DrawingPropertyChangeDto>? drawings = null,
        [Description("set: drawing UDAs [{name, value}], or [{query, value}] with dryRun=true to find the name by description.")] IReadOnlyList<UdaPropertyInputDto>? properties = null,
        [Description("set properties: If true, a name the model UDA catalog does not define is written anyway, with the explicit type given, and NOT checked.")] bool? allowUndefined = null,
        [Description("set: A4, A3, A2, A1, A0, WIDTHxHEIGHT in mm (500x350) or fit.")] string? sheetSize = null,
        [Description("sheetSize A4..A0 or fit: portrait instead of landscape.")] bool? portrait = null,
        [Description("sheetSize: place the views again (Drawing.PlaceViews).")] bool? placeViews = null,
        [Description("set drawings or sheetSize: change issued drawings too (they stay issued).")] bool? includeIssued = null,
        [Description("set drawings: required for more than 5 rows unless the client can ask.")] bool? confirm = null,
        [Description("Only report what would change.")] bool dryRun = false,
        [Description("set properties or sheetSize: save the drawing afterwards.")] bool? save = null) =>
        ConfirmQuestion.Run(questions, logger, ToolName, () =>
            OutputToolRunner.Run<object>(logger, ToolName, () =>
            {
                // The action is trimmed and lowered before the check, so " Set " and "GET" pass; a
                // null action becomes an empty string and is refused here, before any Tekla call.
                var actionName = (action ?? string.Empty).Trim().ToLowerInvariant();
                if (actionName != "get" && actionName != "set")
                {
                    throw new ModelEditValidationException(
                        $"action must be get or set (got '{action}'). Nothing was changed.");
                }

                // A blank or whitespace handle means the drawing open in the editor; a given
                // handle is parsed up front, so a malformed one fails before the gate is taken.
                var handle = string.IsNullOrWhiteSpace(drawingHandle)
                    ? (ParsedDrawingHandle?)null
                    : DrawingHandles.Parse(drawingHandle!);
                if (actionName == "get")
                {
                    // action=get only reads, so every set-only parameter is refused instead of
                    // ignored. dryRun counts as given only when true, since it is a plain bool
                    // defaulting to false.
                    RefuseGiven("action=get", ("drawings", drawings is not null),
                        ("properties", properties is not null), ("allowUndefined", allowUndefined is not null),
                        ("sheetSize", sheetSize is not null), ("portrait", portrait is not null),
                        ("placeViews", placeViews is not null), ("includeIssued", includeIssued is not null),
                        ("confirm", confirm is not null), ("dryRun", dryRun),
                        ("save", save is not null));
                    return ExecuteGet(handle, names);
                }

                // names only serves get; passing it with set is refused so a caller does not
                // believe it narrowed the write.
                RefuseGiven("action=set", ("names", names is not null));
                // Exactly one of drawings, properties or sheetSize must be present. An empty list
                // still counts as present here, so [] picks that branch and is left to its own
                // validation.
                var applyTargets = (drawings is not null ? 1 : 0)
                                   + (properties is not null ? 1 : 0)
                                   + (sheetSize is not null ? 1 : 0);
                if (applyTargets != 1)
                {
                    throw new ModelEditValidationException(
                        $"{(applyTargets == 0 ? "action=set needs one of drawings, properties or sheetSize." : "action=set takes ONE of drawings, properties or sheetSize per call; call it once for each.")} Nothing was changed.");
                }

                // Each row carries its own handle, so drawingHandle is refused rather than guessed
                // at; save is refused because names are written without opening the drawings.
                if (drawings is not null)
                {
                    RefuseGiven("set drawings (each row names its drawing)",
                        ("drawingHandle", handle is not null), ("allowUndefined", allowUndefined is not null),
                        ("portrait", portrait is not null), ("placeViews", placeViews is not null),
                        ("save", save is not null));
                    var requests = DrawingPropertyValidation.Validate(drawings);
                    // Validation and the confirm rule run before the gate, so a refused batch
                    // never connects to Tekla. The exact row limit lives in RequireConfirm.
                    DrawingPropertyValidation.RequireConfirm(requests, dryRun, confirm.GetValueOrDefault());
                    return ExecuteSetNames(requests, dryRun, includeIssued.GetValueOrDefault());
                }

                if (properties is not null)
                {
                    RefuseGiven("set properties", ("portrait", portrait is not null),
                        ("placeViews", placeViews is not null), ("includeIssued", includeIssued is not null),
                        ("confirm", confirm is not null));
                    var writes = PropertyExtValidation.ValidateUdaProperties(properties, dryRun);
                    // save defaults to true when omitted; allowUndefined defaults to false, so
                    // undefined names are refused unless asked for.
                    return ExecuteSetUdas(handle, writes, allowUndefined.GetValueOrDefault(), dryRun,
                        save.GetValueOrDefault(true));
                }

                // Reaching here means sheetSize is the one target left, so it is not null.
                // portrait is passed through unresolved for SheetSizes.Parse to apply.
                RefuseGiven("set sheetSize", ("allowUndefined", allowUndefined is not null),
                    ("confirm", confirm is not null));
                var size = SheetSizes.Parse(sheetSize, portrait);
                return ExecuteSetSheet(handle, size, dryRun, save.GetValueOrDefault(true), placeViews.GetValueOrDefault(),
                    includeIssued.GetValueOrDefault());
            }));

    /// <summary>
    /// Fails when a parameter that this action of this tool does not use was given, so a caller's plan
    /// carried over from another tool is not silently ignored.
    /// </summary>
    private static void RefuseGiven(string where, params (string Name, bool Given)[] parameters)
    {
        // All misplaced parameters are gathered before throwing, so one error lists every one of
        // them, e.g. "portrait, save do not apply to ...".
        var misplaced = parameters.Where(p => p.Given).Select(p => p.Name).ToList();
        if (misplaced.Count > 0)
        {
            throw new ModelEditValidationException(
                $"{string.Join(", ", misplaced)} {(misplaced.Count == 1 ? "does" : "do")} not apply to " +
                $"{where}. Nothing was changed.");
        }
    }

    /// <summary>
    /// Kept out of line, like the other Execute methods, so the Tekla types they touch are loaded
    /// only when the method runs rather than when the calling lambda is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private DrawingUserPropertiesResultDto ExecuteGet(ParsedDrawingHandle? handle, IReadOnlyList<string>? names) =>
        gate.Run(() =>
        {
            // The catalog and model path are read first in the model connection, then used in a
            // separate drawing connection; both run inside one gate.Run so the editor stays frozen
            // between them.
            var (modelPath, typedNames) = modelService.Execute(
                "obdedor_drawing_properties.get",
                model =>
                {
                    // The catalog view is only ensured here, not forced to reload.
                    var view = UdaCatalogOperations.Ensure(model, udaCatalog, false, logger, false);
                    return (ModelOutputOperations.GetModelPath(model), ResolveDrawingUdaNames(view, names));
                });
            return drawingService.Execute(
                "obdedor_drawing_properties.get",
                handler => DrawingOperations.GetDrawingUserProperties(handler, modelPath, handle, typedNames));
        });

    /// <summary>
    /// Reads every defined drawing UDA's value, or only the named ones. A name the catalog does not
    /// know is read as a string.
    /// </summary>
    private static List<(string Name, string DataType)> ResolveDrawingUdaNames(
        UdaCatalogView view, IReadOnlyList<string>? names)
    {
        // An empty names list behaves like an omitted one and reads every drawing UDA.
        if (names is not null && names.Count > 0)
        {
            return names.Select(n =>
            {
                var name = n.Trim();
                // Names are trimmed but not deduplicated, so a repeated name is read twice. A name
                // the catalog lacks falls back to "string" rather than failing.
                return (name, view.Find(name)?.DataType ?? "string");
            }).ToList();
        }

        // Only definitions that apply to at least one drawing object type are kept, so part and
        // assembly UDAs are left out.
        return view.Definitions
            .Where(d => DrawingOperations.DrawingObjectTypes.Any(d.AppliesTo))
            .Select(d => (d.Name, d.DataType))
            .ToList();
    }

    /// <summary>
    /// Renames and retitles the given drawings without opening them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SetDrawingPropertiesResultDto ExecuteSetNames(
        IReadOnlyList<DrawingPropertyRequest> requests, bool dryRun, bool includeIssued) =>
        gate.Run(() =>
        {
            // Only the model path is needed from the model; the drawings are changed through the
            // drawing handler without being opened.
            var modelPath = modelService.Execute(
                "obdedor_drawing_properties.model_path", ModelOutputOperations.GetModelPath);
            return drawingService.Execute(
                ToolName,
                handler => DrawingPropertyOperations.Set(
                    handler, modelPath, requests, dryRun, includeIssued));
        });

    /// <summary>
    /// Plans the proposed drawing UDAs against the model UDA catalog, then writes them onto the
    /// drawing itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SetDrawingUserPropertiesResultDto ExecuteSetUdas(
        ParsedDrawingHandle? handle, List<UdaWriteRequest> requests, bool allowUndefined, bool dryRun, bool save) =>
        gate.Run(() =>
        {
            // The UDA plan, with types and catalog checks, is made from the model before the
            // drawing handler is touched, so a rejected name stops the call before any drawing is
            // opened or written.
            var (modelPath, plan) = modelService.Execute(
                "obdedor_drawing_properties.uda_plan",
                model => (ModelOutputOperations.GetModelPath(model),
                    PropertyExtOperations.PlanUdaWrites(model, requests, allowUndefined, udaCatalog, logger)));
            return drawingService.Execute(
                ToolName,
                handler => DrawingOperations.SetDrawingUserProperties(
                    handler, modelPath, handle, plan, dryRun, save));
        });

    /// <summary>
    /// Out of line like the other Execute methods. placeViews and includeIssued default to false in
    /// the caller when omitted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SetSheetSizeResultDto ExecuteSetSheet(
        ParsedDrawingHandle? handle, SheetSizeRequest size, bool dryRun, bool save,
        bool placeViews, bool includeIssued) =>
        gate.Run(() =>
        {
            var modelPath = modelService.Execute(
                "obdedor_drawing_properties.model_path", ModelOutputOperations.GetModelPath);
            return drawingService.Execute(
                ToolName,
                handler => DrawingSheetOperations.Set(
                    handler, modelPath, handle, size, dryRun, save, placeViews, includeIssued));
        });
}

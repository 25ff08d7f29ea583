/*
 * Exposes two MCP tools that work on Tekla model views. ManageModelViews runs inside
 * ConfirmQuestion.Run and then OutputToolRunner.Run. It lowercases the action and takes one of two
 * branches. The delete branch refuses create-only parameters, checks the names and refuses a real
 * delete that has no confirmation and no way to ask. The create branch refuses names, validates
 * the request, checks that any named view filter exists and then creates the view. FitWorkArea
 * normalizes scope and mode and checks margin, names and guids before one ExecuteFit call. The
 * constructor sets the three fields, and every Tekla call goes through modelService.Execute.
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
public sealed class ModelViewTools
{
    /// <summary>
    /// Every Tekla call in this class runs through this service's Execute, with a tool name and a
    /// lambda that receives the model.
    /// </summary>
    private TeklaModelService modelService;

    /// <summary>
    /// Passed to ConfirmQuestion.Run. Its CanAsk decides whether a delete without confirm is
    /// refused at once.
    /// </summary>
    private UserQuestions questions;

    private ILogger<ModelViewTools> logger;

    /// <summary>
    /// Label for the modelService.Execute calls in create, delete and the filter lookup. The
    /// attribute and the runner calls repeat the same literal, so a rename must change all of them.
    /// </summary>
    public const string ToolName = "obdedor_manage_model_views";

    public ModelViewTools(TeklaModelService modelService, UserQuestions questions, ILogger<ModelViewTools> logger)
    {
        this.modelService = modelService;
        this.questions = questions;
        this.logger = logger;
    }

    [ToolSearchTerms("create a view, new model view, plan view at a level, floor plan view, elevation view along a grid line, section view through a joint, view around the selected parts, 3d view of these parts, show me what was built, look at the connection from the side, open a view of the selection, create a section view, view of grid line A, delete a view, remove model views, close and delete the view I made, clean up the views, get rid of the temporary views")]
    [McpServerTool(Name = "obdedor_manage_model_views", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Creates or deletes Tekla MODEL views (windows onto the model; the model itself is never changed). action=create (default): kind 'plan' (horizontal, at a level), 'elevation' (along a vertical grid line), 'section' (through a point, with a normal), 'around' (framed on given or selected objects) or '3d' (the whole model, global axes); depthUp is the thickness shown toward the viewer, depthDown behind the plane. The view is re-read by name and the result says what it covers, from the STORED depths. A name in use is refused unless replace=true, which DELETES the old view first. Filter, representation and object visibility not given are copied from the user's open view (settingsFrom). Orthogonal projection only. action=delete: names (1-20 exact names, see obdedor_get_views); needs confirm=true (a deleted view cannot be restored); a name matching no view or several is a failed row, and the views are re-read after. Parameters of the other action are refused. Details: tekla://knowledge/modelling-tools.")]
    public object ManageModelViews([Description("create (default) or delete.")] string? action = null, [Description("create (required): plan | elevation | section | around | 3d.")] string? kind = null, [Description("create (required): the new view's name, 1-60 characters, no control characters.")] string? name = null, [Description("delete (required): 1-20 exact view names, as obdedor_get_views lists them.")] IReadOnlyList<string>? names = null, [Description("plan only (required): a grid level label such as \"+4000\" (looked up in the model's grid levels first) or an absolute Z in mm.")] string? level = null, [Description("elevation only (required): a vertical grid line label such as \"A\" or \"3\"; an unknown label is refused with the list of labels.")] string? gridLine = null, [Description("elevation only: \"+x\" | \"-x\" | \"+y\" | \"-y\", the side the view is seen from; must face the grid line. Default: the plane's own normal.")] string? lookFrom = null, [Description("section only (required): the point the plane passes through, in any location form (coordinates, grid reference, member frame).")] LocationDto? through = null, [Description("section only (required): {x, y, z}, the direction pointing TOWARD the viewer; the view looks along its opposite. Not (0,0,0).")] VectorDto? normal = null, [Description("around only: GUIDs or IDs of the objects to frame; omitted = the objects selected in Tekla; an empty list is refused. Assemblies count as their parts.")] IReadOnlyList<string>? guids = null, [Description("around only: front | top | plan | end | 3d. Default 3d. front looks from -y, end from +x, top/plan from +z (global axes).")] string? direction = null, [Description("around only: mm added around the objects' global bounding box. Default 500.")] double? margin = null, [Description("plan, elevation, section: mm shown toward the viewer from the view plane (above a plan). Default 500.")] double? depthUp = null, [Description("plan, elevation, section: mm shown behind the view plane (below a plan). Default 500.")] double? depthDown = null, [Description("Optional Tekla view representation name (View.CurrentRepresentation); read back and warned about if it differs.")] string? representation = null, [Description("Optional view filter name from obdedor_list_filters(kind=view); an unknown name is refused.")] string? filter = null, [Description("create: if true, an existing view of the same name is DELETED (not undoable) and recreated. Default false.")] bool? replace = null, [Description("create: open the view in Tekla after creating it. Default true.")] bool? show = null, [Description("delete (required for a real delete): a deleted view cannot be restored.")] bool confirm = false, [Description("If true, only plan and report (create: the view; delete: which names match). Default false: views are not model data.")] bool dryRun = false)
    {
        return ConfirmQuestion.Run<object>(this.questions, this.logger, "obdedor_manage_model_views", delegate
        {
            return OutputToolRunner.Run<object>(this.logger, "obdedor_manage_model_views", delegate
            {
                // A null action means create. Case and surrounding spaces are ignored, so " Delete
                // " selects delete. An all-space action trims to "" and falls through to the error
                // below.
                string text = (action ?? "create").Trim().ToLowerInvariant();
                // Assigned only on the create path. The delete branch returns before using it.
                TeklaMcpServer.Services.ValidatedModelView validatedModelView;
                if (text == "delete")
                {
                    // Collects the names of the create-only parameters the caller supplied. The
                    // nullable numbers count by HasValue, so margin=0 is still reported:
                    // kind="plan" with margin=0 gives "kind, margin". confirm and dryRun are
                    // absent because they belong to delete.
                    var list0 = (from p in new (string, bool)[]
                    {
                        ("kind", kind != null),
                        ("name", name != null),
                        ("level", level != null),
                        ("gridLine", gridLine != null),
                        ("lookFrom", lookFrom != null),
                        ("through", through != null),
                        ("normal", normal != null),
                        ("guids", guids != null),
                        ("direction", direction != null),
                        ("margin", margin.HasValue),
                        ("depthUp", depthUp.HasValue),
                        ("depthDown", depthDown.HasValue),
                        ("representation", representation != null),
                        ("filter", filter != null),
                        ("replace", replace.HasValue),
                        ("show", show.HasValue)
                    }
                    where p.Item2
                    select p.Item1).ToList();
                    if (list0.Count > 0)
                    {
                        // The verb agrees with the count: one name gives "does", two or more give
                        // "do". This is thrown before any Tekla call, so nothing has been touched
                        // yet.
                        throw new System.ArgumentException(string.Join(", ", list0) + " " + ((list0.Count != 1) ? "do" : "does") + " not apply to action=delete (give names). Nothing was deleted.");
                    }
                    var list = TeklaMcpServer.Services.ModelViewValidation.ValidateDeleteNames(names, true);
                    // Refused only when all three hold: this is a real run, confirm is false, and
                    // questions.CanAsk is false. If asking is possible, the call goes on to
                    // ExecuteDelete with confirm still false.
                    if (!dryRun && !confirm && !this.questions.CanAsk)
                    {
                        throw new TeklaMcpServer.Services.ModelEditValidationException(TeklaMcpServer.Services.ModelViewValidation.DeleteRefusal(list));
                    }
                    return ExecuteDelete(list, confirm, dryRun);
                }
                // Any other value, including an empty or all-space action, ends here.
                if (text != "create")
                {
                    throw new System.ArgumentException("action must be create or delete (got '" + action + "'). Nothing was changed.");
                }
                // names is the only delete parameter refused on create. confirm is accepted and
                // ignored.
                if (names != null)
                {
                    throw new System.ArgumentException("names does not apply to action=create (the new view's name is name; names lists the views action=delete deletes).");
                }
                // An omitted replace becomes false and an omitted show becomes true before
                // validation.
                validatedModelView = TeklaMcpServer.Services.ModelViewValidation.Validate(kind, name, level, gridLine, lookFrom, through, normal, guids, direction, margin, depthUp, depthDown, representation, filter, replace.GetValueOrDefault(), show.GetValueOrDefault(true), dryRun);
                // The filter check costs an extra Tekla call, so it runs only after the local
                // validation passes and only when a filter was given.
                if (validatedModelView.Filter != null)
                {
                    CheckViewFilter(validatedModelView.Filter);
                }
                return ExecuteCreate(validatedModelView);
            });
        });
    }

    /// <summary>
    /// Reads the candidate filter folders from the model, lists the view filters there and looks
    /// for the exact name, ignoring case, so "steel" matches "STEEL". If nothing matches it throws
    /// ModelEditValidationException, and the create never starts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckViewFilter(string filter)
    {
        if (!TeklaMcpServer.Services.SelectionFilterOperations.ListViewFilters(this.modelService.Execute(ToolName, (Tekla.Structures.Model.Model model) => TeklaMcpServer.Services.SelectionFilterOperations.GetCandidateFolders(model, this.logger)), filter, false, this.logger, false).Filters.Any((TeklaMcpServer.Models.FilterListItemDto f) => string.Equals(f.Name, filter, System.StringComparison.OrdinalIgnoreCase)))
        {
            throw new TeklaMcpServer.Services.ModelEditValidationException("No view filter named '" + filter + "' was found (obdedor_list_filters(kind=view) lists the names; give the name without the .VObjGrp extension).");
        }
    }

    /// <summary>
    /// Hands the validated request to ModelViewOperations.Create inside modelService.Execute and
    /// returns the resulting DTO unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private TeklaMcpServer.Models.CreateModelViewResultDto ExecuteCreate(TeklaMcpServer.Services.ValidatedModelView request)
    {
        return this.modelService.Execute(ToolName, (Tekla.Structures.Model.Model model) => TeklaMcpServer.Services.ModelViewOperations.Create(model, request, this.logger));
    }

    /// <summary>
    /// The model argument is unused. Delete gets only the checked names, confirm and dryRun, but it
    /// still runs inside modelService.Execute.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private TeklaMcpServer.Models.DeleteModelViewsResultDto ExecuteDelete(List<string> list, bool confirm, bool dryRun)
    {
        return this.modelService.Execute(ToolName, (Tekla.Structures.Model.Model _) => TeklaMcpServer.Services.ModelViewOperations.Delete(list, confirm, this.logger, dryRun));
    }

    /// <summary>
    /// Unlike ManageModelViews, this tool is wrapped only by OutputToolRunner.Run, with no
    /// ConfirmQuestion.Run around it.
    /// </summary>
    [ToolSearchTerms("fit work area to the model, fit work area to entire model, parts missing from the view, model looks incomplete, only part of the model is shown, show the whole model, enlarge the view's work area, zoom out to everything, view box too small")]
    [McpServerTool(Name = "obdedor_fit_work_area", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Sets the WORK AREA and, for 3D views, the VIEW DEPTH of model views so they hold the whole model (or given objects): Tekla draws nothing outside a view work area or beyond its view depth and never enlarges either by itself (live: a reopened carport model showed 3 of 11 frames; a 3D view with depth up 15000 hid every part above 15 m; nothing was lost). The API version of Tekla Fit work area to entire model, plus the depth. Views: names (any view), else scope visible (default, every open view), active or all. mode fit (default) sets both to the parts plus margin (may shrink them); grow only enlarges. A plan, elevation or section keeps its depth (its slice). The extent comes from every part reference points (beam ends, plate contour points), so margin (default 1000 mm) covers profile sizes. Each view is re-read and reports its box, depth and the parts not shown whole before and after. Changes views only, never the model; not an undo step. The server also grows open views after tools that add or move parts (viewsAdjusted in their result; setting views.autoFitWorkArea). obdedor_get_views reports each open view work area, depth and hidden-part count.")]
    public FitWorkAreaResultDto FitWorkArea([Description("Exact view names (1-20) as obdedor_get_views lists them; omitted = scope.")] IReadOnlyList<string>? names = null, [Description("visible (default: every open view) | active | all. Ignored when names is given.")] string scope = "visible", [Description("fit (default: the parts plus margin) | grow (only enlarge).")] string mode = "fit", [Description("mm added around the parts on every side and to the depth, 0-100000. Default 1000.")] double margin = 1000.0, [Description("Fit to these objects (GUIDs or IDs; assemblies count as their parts) instead of the whole model. Omitted = whole model.")] IReadOnlyList<string>? guids = null, [Description("If true, only report what would change. Default false: a work area is a view setting, not model data.")] bool dryRun = false)
    {
        return OutputToolRunner.Run(this.logger, "obdedor_fit_work_area", delegate
        {
            // A null scope means visible, and case and spaces are ignored. Any other value throws
            // inside the ternary before mode is read.
            string text = (scope ?? "visible").Trim().ToLowerInvariant();
            string text2 = ((text == "visible" || text == "active" || text == "all") ? true : false) ? text : throw new System.ArgumentException("scope '" + scope + "' is not one of visible, active, all.");
            // Normalized the same way as scope: null means fit, and only fit and grow pass.
            string text3 = (mode ?? "fit").Trim().ToLowerInvariant();
            string text4 = ((text3 == "fit" || text3 == "grow") ? true : false) ? text3 : throw new System.ArgumentException("mode '" + mode + "' is not one of fit, grow.");
            // The NaN test is needed because every comparison with NaN is false, so NaN would pass
            // the range test. Positive infinity fails the upper bound.
            if (double.IsNaN(margin) || margin < 0.0 || margin > 100000.0)
            {
                throw new System.ArgumentException("margin must be between 0 and 100000 mm.");
            }
            // These nested checks accept names that are null or that hold 1-20 non-blank entries.
            // An empty list, more than 20 entries, or any blank entry such as ["", "A"] skips to
            // the single throw at the end.
            if (names == null || names.Count != 0)
            {
                if (names == null || names.Count <= 20)
                {
                    IReadOnlyList<string> readOnlyList = names;
                    if (readOnlyList == null || !readOnlyList.Any(string.IsNullOrWhiteSpace))
                    {
                        // guids is checked only after names pass. null means the whole model, but
                        // an empty list is refused.
                        if (guids != null && guids.Count == 0)
                        {
                            throw new System.ArgumentException("guids is an empty list; omit it to fit to the whole model.");
                        }
                        return ExecuteFit(names, text2, text4, margin, guids, dryRun);
                    }
                }
            }
            // Reached only by the three names failures, which share one message.
            throw new System.ArgumentException("names: give 1-20 non-empty view names, or omit it to use scope.");
        });
    }

    /// <summary>
    /// Receives the normalized scope and mode, not the caller's raw strings, and passes everything
    /// to ViewWorkAreaOperations.Fit inside modelService.Execute.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private FitWorkAreaResultDto ExecuteFit(IReadOnlyList<string>? names, string scope, string mode, double margin, IReadOnlyList<string>? guids, bool dryRun)
    {
        return this.modelService.Execute("obdedor_fit_work_area", (Tekla.Structures.Model.Model model) => TeklaMcpServer.Services.ViewWorkAreaOperations.Fit(model, names, scope, mode, margin, guids, dryRun, this.logger));
    }
}

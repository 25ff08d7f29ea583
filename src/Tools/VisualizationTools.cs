/*
 * Exposes three MCP tools that change only how the model looks in its views. VisualizeObjects
 * normalizes an action word, refuses parameters that belong to other actions, validates the rest,
 * and then calls one private Run method. Each Run method hands _modelService.Execute a label and a
 * lambda that calls VisualizationOperations or TemporaryGeometryOperations with the model.
 * DrawTemporaryGeometry validates its input into a spec before it reaches the model service, and
 * the graphicIds it returns are what the clear action accepts. Every tool body runs inside
 * OutputToolRunner.Run under its tool name, so the ArgumentExceptions thrown here are raised
 * inside that delegate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>Presentation of model objects: temporary colours and visibility.</summary>
[McpServerToolType]
public sealed class VisualizationTools
{
    /// <summary>
    /// Used by every Run method; each action reaches the model only through its Execute call.
    /// </summary>
    private readonly TeklaModelService _modelService;
    private readonly Microsoft.Extensions.Logging.ILogger<VisualizationTools> _logger;

    /// <summary>
    /// A const so it can be used as a Description attribute argument, which C# requires to be a
    /// compile-time constant; the same text describes the guids parameter.
    /// </summary>
    const string GuidsDescription =
        "GUIDs or IDs (max 50000). Omit to use the current Tekla selection; an empty "
        + "list is refused.";
    /// <summary>
    /// Joined with the prefix "color, visibility: " inside an attribute, which is why it must be a
    /// const and not a runtime string.
    /// </summary>
    const string IncludeChildrenDescription =
        "Default true: an assembly expands to its main part, secondaries and sub-assemblies "
        + "(up to 20 levels) with their welds and reinforcements, a part to itself plus its "
        + "welds and reinforcements (cap 100,000 objects). False: only the main part / the "
        + "part itself.";

    /// <summary>
    /// Both dependencies come from the caller and are only stored; nothing else runs here.
    /// </summary>
    public VisualizationTools(
        TeklaModelService modelService,
        Microsoft.Extensions.Logging.ILogger<VisualizationTools> logger)
    {
        _modelService = modelService;
        _logger = logger;
    }

    /// <summary>Stable name of the combined presentation tool.</summary>
    public const string VisualizeToolName = "obdedor_visualize_objects";

    /// <summary>temporarily colours or hides objects in the model views (the model is not changed)</summary>
    [McpServerTool(Name = VisualizeToolName, ReadOnly = false, Destructive = false,
        Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms(
        "color the selected beams red, highlight parts in a colour, hide objects, make parts "
        + "transparent, show only these parts, isolate objects in the view, zoom to a part, "
        + "zoom to one object, zoom in on this beam, fit the view to an object, show me this "
        + "part in the view, label parts with their profile, show names in the view, "
        + "clear the colours, reset the view colours, redraw the view")]
    [Description(
        "Changes how objects LOOK in the model views, never the model; action picks what, and "
        + "parameters of another action are refused. color: a temporary colour (red, green, "
        + "blue 0-255). visibility: hidden (default), transparent, semitransparent, semivisible "
        + "or visible. showOnly: hide everything except the targets (expanded to their "
        + "assembly, parts, welds and reinforcements); if re-showing them fails the view is "
        + "restored and the result says so. zoom: fit a model view (viewName, else the active view; the result names it) "
        + "to the solid geometry of the targets; assemblies resolve to their parts, objects "
        + "without geometry are counted as skipped, and nothing to zoom to is an error. label: a "
        + "temporary text at the centre of gravity of each object, default black; a failed one "
        + "is skipped and reported. clear: removes temporary colours and visibility changes, and "
        + "the graphics of graphicIds; not labels. redraw: redraws the views of scope, removing "
        + "all of these. color, visibility and showOnly are temporary "
        + "(not saved) and return counts. color and visibility over many objects are "
        + "time-boxed (about 45 s a call): batch says how many targets are done; call again "
        + "with the same arguments to continue. The selection is never changed. Details: "
        + "tekla://knowledge/visualization.")]
    public object VisualizeObjects(
        [Description("color, visibility, showOnly, zoom, label, clear or redraw.")] string action,
        [Description(GuidsDescription)] IReadOnlyList<string>? guids = null,
        [Description("color, label: red 0-255 (default 0).")] int? red = null,
        [Description("color, label: green 0-255 (default 0).")] int? green = null,
        [Description("color, label: blue 0-255 (default 0).")] int? blue = null,
        [Description("visibility: hidden (default), transparent, semitransparent, "
            + "semivisible or visible.")] string? mode = null,
        [Description("color, visibility: " + IncludeChildrenDescription)] bool? includeChildren = null,
        [Description("zoom: the name of an OPEN model view "
            + "(obdedor_get_views); omitted = the active view.")] string? viewName = null,
        [Description("label: name (default), profile, material, class, "
            + "finish, position, weight, phase, guid or reportProperty.")] string? label = null,
        [Description("label=reportProperty: its name.")] string? reportPropertyName = null,
        [Description("clear: ids from obdedor_draw_temporary_geometry "
            + "(max 5000).")] IReadOnlyList<int>? graphicIds = null,
        [Description("redraw: active (default) or visible.")] string? scope = null)
    {
        // Everything below runs inside the delegate, so validation errors are thrown from within
        // OutputToolRunner.Run and not from VisualizeObjects directly.
        return OutputToolRunner.Run<object>(_logger, VisualizeToolName, () =>
        {
            // A null action becomes an empty string and is refused by the check below. Case,
            // underscores, hyphens and spaces are dropped, so " Show_Only " and "show-only" both
            // become "showonly", and "COLOR" becomes "color".
            var normalized = (action ?? string.Empty)
                .Trim().ToLowerInvariant()
                .Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
            // Only two spelling aliases are mapped; "Colour" becomes "colour" and then "color".
            // Any other value passes through unchanged and is checked next.
            normalized = normalized switch
            {
                "colour" => "color",
                "labels" => "label",
                _ => normalized,
            };
            // These seven lowercase forms are the only actions accepted. "showOnly" matches
            // "showonly" only because of the lower-casing above.
            if (normalized is not
                ("color" or "label" or "clear" or "visibility" or "showonly" or "zoom" or "redraw"))
            {
                // The message quotes the caller's raw action text, not the normalized form, so the
                // caller sees what they actually sent.
                throw new ArgumentException(
                    $"action must be color, visibility, showOnly, zoom, label, clear or "
                        + $"redraw (got '{action}'). Nothing was changed.");
            }
            // Each action rejects the parameters that it would otherwise silently ignore,
            // so a misaddressed call fails loudly instead of doing the wrong thing.
            var misrouted = new (string Name, bool Given, string[] Accepted)[]
            {
                ("guids", guids != null, new[] { "color", "visibility", "showonly", "zoom", "label" }),
                ("red", red != null, new[] { "color", "label" }),
                ("green", green != null, new[] { "color", "label" }),
                ("blue", blue != null, new[] { "color", "label" }),
                ("mode", mode != null, new[] { "visibility" }),
                ("includeChildren", includeChildren != null, new[] { "color", "visibility" }),
                ("viewName", viewName != null, new[] { "zoom" }),
                ("label", label != null, new[] { "label" }),
                ("reportPropertyName", reportPropertyName != null, new[] { "label" }),
                ("graphicIds", graphicIds != null, new[] { "clear" }),
                ("scope", scope != null, new[] { "redraw" }),
            }.Where(p => p.Given && !p.Accepted.Contains(normalized)).Select(p => p.Name).ToList();
            // Every misplaced parameter is named at once; mode and scope sent with action=color
            // give "mode, scope do not apply to action=color". A parameter counts as given
            // whenever it is non-null, so an explicit red=0 with zoom is refused too. action
            // cannot be null here, because a null action normalizes to empty and was refused
            // above, so Trim cannot throw.
            if (misrouted.Count > 0)
            {
                throw new ArgumentException(
                    $"{string.Join(", ", misrouted)} {(misrouted.Count == 1 ? "does" : "do")} "
                        + $"not apply to action={action.Trim()}. Nothing was changed.");
            }
            // Each action has its own target rules, so the guids check happens inside its
            // branch: clear and redraw take no target list, and checking it first would
            // make them demand one.
            switch (normalized)
            {
                // The misrouted check has already refused guids for clear, so only graphicIds is
                // read. The ids are validated before any model call.
                case "clear":
                    return RunClearTemporaryVisuals(
                        TemporaryGeometryOperations.ValidateGraphicIds(graphicIds));
                // scope is validated before the model is touched. The returned value, not the raw
                // argument, is what RunRedrawViews gets.
                case "redraw":
                    return RunRedrawViews(VisualizationOperations.ValidateRedrawScope(scope));
            }
            // Reached only for color, label, visibility, showonly and zoom, since clear and redraw
            // returned above. Their guids are normalized once here, before the second switch.
            var normalizedGuids = VisualizationOperations.NormalizeOptionalGuids(guids);
            switch (normalized)
            {
                case "color":
                case "label":
                    // An omitted component counts as 0, so color with only red=255 paints (255, 0,
                    // 0). Each component is checked before the branch for color or label is
                    // chosen.
                    VisualizationOperations.ValidateColorComponent(red ?? 0, "red");
                    VisualizationOperations.ValidateColorComponent(green ?? 0, "green");
                    VisualizationOperations.ValidateColorComponent(blue ?? 0, "blue");
                    // color and label share the colour checks; only label goes on to validate a
                    // label kind.
                    if (normalized == "color")
                    {
                        return RunColorObjects(
                            normalizedGuids, red ?? 0, green ?? 0, blue ?? 0,
                            includeChildren ?? true);
                    }
                    // An omitted label kind is validated as "name". The validated kind is then
                    // passed on, so the report property name can be checked against it.
                    var labelKind = VisualizationOperations.ValidateLabelKind(label ?? "name");
                    var reportPropertyKey = VisualizationOperations.ValidateReportPropertyName(
                        labelKind, reportPropertyName);
                    // Omitted colour components are 0, so a label with no colour given is drawn
                    // with (0, 0, 0).
                    return RunDrawLabels(
                        normalizedGuids, labelKind, reportPropertyKey,
                        red ?? 0, green ?? 0, blue ?? 0);
                // An omitted mode is validated as "hidden", and an omitted includeChildren counts
                // as true, the same default that color uses.
                case "visibility":
                    return RunSetObjectsVisibility(
                        normalizedGuids,
                        VisualizationOperations.ValidateVisibilityMode(mode ?? "hidden"),
                        includeChildren ?? true);
                // Takes only the targets, because mode, includeChildren and the colour parameters
                // were all refused for showonly above.
                case "showonly":
                    return RunShowOnlyObjects(normalizedGuids);
                // Only zoom can reach this branch, since every other action was handled or refused
                // earlier. A blank viewName becomes null, and a name such as "  3D  " is trimmed
                // to "3D".
                default:
                    return RunZoomToObjects(
                        normalizedGuids, string.IsNullOrWhiteSpace(viewName) ? null : viewName.Trim());
            }
        });
    }

    /// <summary>colours the objects (or assemblies) temporarily</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private VisualizationColorResultDto RunColorObjects(
        List<string> normalizedGuids, int red, int green, int blue, bool includeChildren)
    {
        // Each Run method follows the same pattern: a label naming the tool and action, plus a
        // lambda that receives the model from Execute and calls one operation with the already
        // validated arguments.
        return _modelService.Execute<VisualizationColorResultDto>(
            "obdedor_visualize_objects(color)",
            model => VisualizationOperations.ColorObjects(
                model, normalizedGuids, red, green, blue, includeChildren, _logger));
    }

    /// <summary>hides or shows the objects (or assemblies) temporarily</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private VisualizationVisibilityResultDto RunSetObjectsVisibility(
        List<string> normalizedGuids, string mode, bool includeChildren)
    {
        // The mode string here is the value returned by ValidateVisibilityMode, not the caller's
        // raw text.
        return _modelService.Execute<VisualizationVisibilityResultDto>(
            "obdedor_visualize_objects(visibility)",
            model => VisualizationOperations.SetObjectsVisibility(
                model, normalizedGuids, mode, includeChildren, _logger));
    }

    /// <summary>hides everything except the targets; restores the view if it fails</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private VisualizationShowOnlyResultDto RunShowOnlyObjects(List<string> normalizedGuids)
    {
        // No colour, mode or children flag is passed; the operation gets only the target list.
        return _modelService.Execute<VisualizationShowOnlyResultDto>(
            "obdedor_visualize_objects(showOnly)",
            model => VisualizationOperations.ShowOnlyObjects(model, normalizedGuids, _logger));
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private VisualizationZoomResultDto RunZoomToObjects(List<string> normalizedGuids, string? viewName)
    {
        // A null viewName is passed on unchanged; the operation decides which view to use when no
        // name is given.
        return _modelService.Execute<VisualizationZoomResultDto>(
            "obdedor_visualize_objects(zoom)",
            model => VisualizationOperations.ZoomToObjects(model, normalizedGuids, viewName, _logger));
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private VisualizationClearResultDto RunClearTemporaryVisuals(List<int>? graphicIds)
    {
        // Temporary visuals are cleared on every call, and graphics are removed only when
        // graphicIds was given.
        return _modelService.Execute<VisualizationClearResultDto>(
            "obdedor_visualize_objects(clear)",
            model =>
            {
                // Runs first, so its result is the base that the graphics fields are added to.
                var result = VisualizationOperations.ClearTemporaryVisuals(model, _logger);
                // A null graphicIds returns the clear result as it is. Otherwise the with
                // expression copies that record, setting GraphicIds and the message from
                // RemoveGraphics.
                return graphicIds == null
                    ? result
                    : result with
                    {
                        GraphicIds = graphicIds,
                        GraphicsMessage = TemporaryGeometryOperations.RemoveGraphics(graphicIds, _logger),
                    };
            });
    }

    /// <summary>
    /// scope arrives already validated by ValidateRedrawScope.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private VisualizationRedrawResultDto RunRedrawViews(string scope) =>
        _modelService.Execute<VisualizationRedrawResultDto>(
            "obdedor_visualize_objects(redraw)",
            model => VisualizationOperations.RedrawViews(model, scope, _logger));

    /// <summary>
    /// label here is the validated label kind, and reportPropertyName is the key returned by
    /// ValidateReportPropertyName, which may be null.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private VisualizationLabelResultDto RunDrawLabels(
        List<string> normalizedGuids, string label, string? reportPropertyName, int red, int green, int blue) =>
        _modelService.Execute<VisualizationLabelResultDto>(
            "obdedor_visualize_objects(label)",
            model => VisualizationOperations.DrawLabels(
                model, normalizedGuids, label, reportPropertyName, red, green, blue, _logger));

    /// <summary>draws temporary lines, point markers and polylines into the model views</summary>
    [McpServerTool(Name = "obdedor_draw_temporary_geometry",
        ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms(
        "show a line in the model, draw the work point, visualise a plane or axis, show me "
        + "where the point is, preview the plate outline before building, draw a temporary "
        + "cross or marker, sketch geometry in the model view")]
    [Description(
        "Draws TEMPORARY lines, polylines (closed = an outline) and point markers (a small 3D "
        + "cross) into every open model view, so the user can SEE what you are reasoning about: "
        + "a work point, an axis, a planned plate outline, the positions of a dry run. Points "
        + "take every location form: {x, y, z}, {grid: A/1, z or level} or "
        + "{frame: {part, from, along, up, side}}. Nothing is added to the model and nothing is "
        + "saved; every point is resolved before anything is drawn, and nothing is drawn if one "
        + "fails. Returns graphicIds: pass them to obdedor_visualize_objects action=clear (graphicIds) "
        + "to remove the graphics. Optional labels are drawn in the active view only and are removed by a view redraw. Global mm.")]
    public TemporaryGeometryResultDto DrawTemporaryGeometry(
        [Description("Straight lines: [{from, to, label?}], max 200. from and to take any "
            + "location form ({x, y, z}, {grid, z | level} or {frame: {...}}).")]
        IReadOnlyList<TemporaryLineDto>? lines = null,
        [Description("Polylines: [{points: [2 to 200 locations], closed?: bool, label?}], max 50. "
            + "closed joins the last point to the first.")]
        IReadOnlyList<TemporaryPolylineDto>? polylines = null,
        [Description("Points to mark with a small 3D cross: [location, ...], max 200.")]
        IReadOnlyList<LocationDto>? markers = null,
        [Description("Size of each marker cross, mm. Default 100, max 2000.")]
        double markerSize = 100,
        [Description("Red component, 0-255. Default 255.")] int red = 255,
        [Description("Green component, 0-255. Default 0.")] int green = 0,
        [Description("Blue component, 0-255. Default 0.")] int blue = 0,
        [Description("solid (default), dashed, dotted or dashdot.")] string lineType = "solid",
        [Description("Line width in pixels: 1, 2 (default) or 4.")] int width = 2) =>
        OutputToolRunner.Run(_logger, "obdedor_draw_temporary_geometry", () =>
        {
            // Every list, size, colour, line type and width is checked here, before Execute, so
            // invalid input is thrown before the model service is called.
            var spec = TemporaryGeometryOperations.Validate(
                lines, polylines, markers, markerSize, red, green, blue, lineType, width);
            // Only the validated spec is passed on; the raw parameters are not used after
            // Validate.
            return RunDrawTemporaryGeometry(spec);
        });

    /// <summary>
    /// NoInlining keeps this method its own call frame, separate from the tool method, like every
    /// other Execute wrapper in this class.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private TemporaryGeometryResultDto RunDrawTemporaryGeometry(TemporaryGeometrySpec spec) =>
        _modelService.Execute<TemporaryGeometryResultDto>(
            "obdedor_draw_temporary_geometry",
            model => TemporaryGeometryOperations.Draw(model, spec, _logger));

    /// <summary>Displays a short message in the Tekla Structures status bar.</summary>
    [McpServerTool(Name = "obdedor_display_prompt",
        ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Displays a short message in the Tekla Structures status bar, useful for signalling progress of a multi-step operation to the user.")]
    public bool DisplayPrompt(
        [Description("The message to display.")] string message) =>
        OutputToolRunner.Run(_logger, "obdedor_display_prompt", () => _modelService.DisplayPrompt(message));
}

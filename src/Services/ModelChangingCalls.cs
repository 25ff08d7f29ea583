using System.Text.Json;
using ModelContextProtocol.Server;
using TeklaMcpServer.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Decides, from the <b>server's own</b> knowledge of each tool, whether a call could change the model.
/// </summary>
/// <remarks>
/// A tool whose protocol annotations mark it read-only, a tool listed in <see cref="LeaveModelUnchanged"/> and a
/// tool of a <see cref="DrawingGroups"/> group never change the model. Where the judgement is per call rather than
/// per tool, the decision reads only the arguments that decide: the action, a dry-run flag, a plan's mode or drawing,
/// or a script's permission to write. Anything else counts as a possible change.
/// </remarks>
public static class ModelChangingCalls
{
    /// <summary>The dispatcher that runs another tool by name.</summary>
    public const string CallToolName = "obdedor_call_tool";

    /// <summary>The plan tool: runs a whole sequence, which may end in a write batch.</summary>
    public const string PlanToolName = "obdedor_run_plan";

    /// <summary>
    /// True when a call to <paramref name="tool"/> with <paramref name="arguments"/> could change the model.
    /// An unknown tool counts as a possible change.
    /// </summary>
    public static bool MayChangeModel(
        McpServerTool? tool, string? ownerGroup, IDictionary<string, JsonElement>? arguments)
    {
        // An unresolved tool cannot be judged, so it counts as a possible change.
        if (tool is null) return true;

        var name = tool.ProtocolTool.Name;
        var readOnly = tool.ProtocolTool.Annotations?.ReadOnlyHint ?? false;
        // Any one of the three is enough to call the tool read-only, whatever its arguments.
        if (readOnly || LeaveModelUnchanged.Contains(name)
            || ownerGroup is not null && DrawingGroups.Contains(ownerGroup))
            return false;

        // A missing or non-string action skips this check, so such a call falls through and
        // usually counts as a change.
        if (LeaveModelUnchangedActions.TryGetValue(name, out var readActions)
            && arguments is not null
            && arguments.TryGetValue("action", out var action) && action.ValueKind == JsonValueKind.String
            && readActions.Contains((action.GetString() ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase))
            return false;

        // An explicit or default dryRun of true exempts any tool, not only the plan tool.
        if (EffectiveBool(tool, arguments, "dryRun") ?? false)
            return false;

        // No mode at all reads as a dry run here, so a plan call without a mode counts as
        // read-only.
        if (name == PlanToolName && IsPlanDryRun(EffectiveString(tool, arguments, "mode")))
            return false;

        if (name == PlanToolName && IsDrawingPlan(arguments))
            return false;

        // A script changes the model only when writes are allowed; a missing or unreadable flag
        // counts as no writes.
        if (name == "obdedor_run_script")
            return EffectiveBool(tool, arguments, "allowWrites") ?? false;

        return true;
    }

    public static readonly IReadOnlyCollection<string> LeaveModelUnchanged = new HashSet<string>(StringComparer.Ordinal)
    {
        // Tools that never change the model, whether or not their annotations say so.
        "obdedor_select_objects", "obdedor_select_assemblies_or_main_parts", "obdedor_select_by_filter_name", "obdedor_filter_objects",
        "obdedor_advanced_filter", "obdedor_find_bolt_groups", "obdedor_visualize_objects",
        "obdedor_apply_view_filter", "obdedor_draw_temporary_geometry", "obdedor_fit_work_area", "obdedor_manage_model_views",
        "obdedor_display_prompt", "obdedor_commit_changes", "obdedor_bind_instance", "obdedor_export", "obdedor_memory",
        "obdedor_design_profile", "obdedor_drawing_profile",
        "obdedor_project_standards",
        // Writers of the server's own files rather than the model. Exact names only.
        "obdedor_save_connection", "obdedor_edit_connection", "obdedor_save_tool", "obdedor_delete_saved_tool", "obdedor_office_catalog",
    };

    /// <summary>
    /// The mixed tools whose answer depends on the <b>action</b> asked for: the actions listed here leave the model
    /// unchanged. Literal rather than a wildcard, so a new action counts as a write until it is listed.
    /// </summary>
    /// <remarks>
    /// Custom components: export only reads. Location breakdown: get only reads. Numbering: settings, series and
    /// history only read. Connection plugins: the listed actions work on the plugin's own files.
    /// A call that names no action counts as a possible change.
    /// </remarks>
    public static readonly IReadOnlyDictionary<string, string[]> LeaveModelUnchangedActions =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["obdedor_custom_component"] = ["export"],
            ["obdedor_location_breakdown"] = ["get"],
            ["obdedor_run_numbering"] = ["settings", "series", "history"],
            ["obdedor_connection_plugin"] = ["create", "update", "get", "list", "rename", "delete", "importExample",
                "build", "install", "uninstall", "status", "duplicate", "revisions", "revision", "diff", "restore",
                "kinds", "catalog", "check"],
        };

    /// <summary>
    /// Tool groups whose calls work on drawings rather than on the model.
    /// </summary>
    public static readonly IReadOnlyCollection<string> DrawingGroups = new HashSet<string>(StringComparer.Ordinal)
    {
        "drawings", "drawingedit",
    };

    /// <summary>
    /// Unwraps a call to <see cref="CallToolName"/> into the name of the tool it runs and that tool's own arguments.
    /// Any other call is returned as it is. <c>DescribeOnly</c> is true when the call only describes a tool and so
    /// runs nothing.
    /// </summary>
    public static (string? CalledName, IDictionary<string, JsonElement>? Arguments, bool DescribeOnly) Target(
        string calledName, IDictionary<string, JsonElement>? arguments)
    {
        if (calledName != CallToolName || arguments is null)
            return (calledName, arguments, false);

        // describe names a tool and says what it would do, writing nothing at all.
        if (arguments.TryGetValue("describe", out var describe) && describe.ValueKind == JsonValueKind.True)
            return (null, null, true);

        // The arguments may arrive as an object or as a string holding one.
        var name = arguments.TryGetValue("tool", out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()?.Trim()
            : null;
        IDictionary<string, JsonElement>? inner = null;
        var hasArguments = arguments.TryGetValue("arguments", out var wrapped);
        // A string holding an object is decoded first, so both forms reach the object branch
        // below.
        if (hasArguments && wrapped.ValueKind == JsonValueKind.String
            && ToolArgumentAliases.TryReadObjectString(wrapped, out var decoded))
            wrapped = decoded;
        if (hasArguments && wrapped.ValueKind == JsonValueKind.Object)
        {
            var present = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in wrapped.EnumerateObject())
                present[property.Name] = property.Value;
            inner = present;
        }

        // A missing name, or one that names the dispatcher itself, yields null so nesting is never
        // followed.
        return (string.IsNullOrEmpty(name) || name == CallToolName ? null : name, inner, false);
    }

    /// <summary>
    /// The arguments as the tool itself would read them, after its argument aliases are applied, so the decision
    /// reads the same values the call then receives. Falls back to the arguments as given when they cannot be applied.
    /// </summary>
    public static IDictionary<string, JsonElement>? CoercedForDecisions(
        McpServerTool? tool, IDictionary<string, JsonElement>? arguments)
    {
        if (tool is null || arguments is null || arguments.Count == 0)
            return arguments;
        try
        {
            // Aliases are applied to a copy; the caller's dictionary is never altered.
            var working = new Dictionary<string, JsonElement>(arguments, StringComparer.Ordinal);
            var outcome = ToolArgumentAliases.Apply(
                tool.ProtocolTool.Name, tool.ProtocolTool.InputSchema, working);
            // A refusal or an empty result falls back to the raw arguments rather than to nothing.
            return outcome.Refusal is null && outcome.All.Count > 0 ? working : arguments;
        }
        catch (Exception)
        {
            return arguments;
        }
    }

    /// <summary>True when a call to <see cref="PlanToolName"/> only checks: the mode is a dry run, or no mode is
    /// given. Anything unrecognised is held like a write.</summary>
    public static bool IsPlanDryRun(string? mode)
    {
        var m = (mode ?? string.Empty).Trim().ToLowerInvariant();
        // The empty string is included on purpose: a blank mode is a dry run.
        return m is "dryrun" or "dry-run" or "dry" or "";
    }

    /// <summary>True for a plan that names a drawing, which works on that drawing rather than on the model.</summary>
    public static bool IsDrawingPlan(IDictionary<string, JsonElement>? arguments)
    {
        // A blank drawing name does not count, so such a plan is still judged as a model plan.
        return arguments is not null
               && arguments.TryGetValue("drawing", out var drawing)
               && drawing.ValueKind == JsonValueKind.String
               && !string.IsNullOrWhiteSpace(drawing.GetString());
    }

    /// <summary>
    /// The string value a call gives <paramref name="parameter"/>, or the schema's default when the call leaves it
    /// out. A given value that is not a string reads as <c>"?"</c>; a given null reads as null.
    /// </summary>
    internal static string? EffectiveString(
        McpServerTool tool, IDictionary<string, JsonElement>? arguments, string parameter)
    {
        if (arguments is not null && arguments.TryGetValue(parameter, out var given))
        {
            return given.ValueKind switch
            {
                JsonValueKind.String => given.GetString(),
                JsonValueKind.Null => null,
                _ => "?",
            };
        }

        try
        {
            var schema = tool.ProtocolTool.InputSchema;
            if (schema.ValueKind == JsonValueKind.Object
                && schema.TryGetProperty("properties", out var properties)
                && properties.ValueKind == JsonValueKind.Object
                && properties.TryGetProperty(parameter, out var declared)
                && declared.ValueKind == JsonValueKind.Object
                && declared.TryGetProperty("default", out var fallback)
                && fallback.ValueKind == JsonValueKind.String)
            {
                return fallback.GetString();
            }
        }
        catch (Exception)
        {
            // A schema that cannot be read has no default.
        }

        return null;
    }

    /// <summary>
    /// The flag value a call gives <paramref name="parameter"/> (a boolean, or the text <c>true</c>/<c>false</c>), or
    /// the schema's default when the call leaves it out; null when neither says.
    /// </summary>
    internal static bool? EffectiveBool(
        McpServerTool tool, IDictionary<string, JsonElement>? arguments, string parameter)
    {
        if (arguments is not null && arguments.TryGetValue(parameter, out var given))
        {
            switch (given.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.String:
                    if (string.Equals(given.GetString()?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (string.Equals(given.GetString()?.Trim(), "false", StringComparison.OrdinalIgnoreCase))
                        return false;
                    break;
            }

            // A given value that is neither boolean nor the two words stops here: the schema
            // default is not consulted.
            return null;
        }

        try
        {
            var schema = tool.ProtocolTool.InputSchema;
            if (schema.ValueKind == JsonValueKind.Object
                && schema.TryGetProperty("properties", out var properties)
                && properties.ValueKind == JsonValueKind.Object
                && properties.TryGetProperty(parameter, out var declared)
                && declared.ValueKind == JsonValueKind.Object
                && declared.TryGetProperty("default", out var fallback))
            {
                // A non-boolean default counts as unspecified.
                return fallback.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
        }
        catch (Exception)
        {
            // A schema that cannot be read has no default.
        }

        return null;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using Tekla.Structures.Model;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// After a tool that changes the model has run, grows the view work areas around the
/// objects it created or changed, so the views show them. Switched by
/// <see cref="ViewAutoFitSettings"/>.
/// </summary>
public sealed class ViewAutoFit
{
    private readonly TeklaModelService _modelService;
    private readonly ViewAutoFitSettings _settings;
    private readonly SavedToolRegistry _savedTools;
    private readonly ILogger<ViewAutoFit> _logger;

    /// <summary>The display-only field the grown views are reported under.</summary>
    public const string ResultField = "viewsAdjusted";

    public ViewAutoFit(
        TeklaModelService modelService,
        ViewAutoFitSettings settings,
        SavedToolRegistry savedTools,
        ILogger<ViewAutoFit> logger)
    {
        _modelService = modelService;
        _settings = settings;
        _savedTools = savedTools;
        _logger = logger;
    }

    /// <summary>
    /// The object ids <paramref name="toolName"/> just created or changed, to grow the
    /// views around: the answer's own ids plus those a run script recorded as created
    /// or changed, see
    /// <see cref="ViewAutoFitTargets.Of(string,JsonObject?,IEnumerable{string}?)"/>.
    /// </summary>
    public static List<string> TargetsOf(string toolName, JsonObject? answer)
    {
        // Created ids come before changed ids, keeping the order the script worked in.
        var record = answer is null ? null : PlanHistory.ScriptRecordOf(answer);
        var recorded = record is null
            ? null
            : record.Created
              .Concat(record.Changes.Select(c => c.Object))
              .ToList();

        return ViewAutoFitTargets.Of(toolName, answer, recorded);
    }

    /// <summary>
    /// Grows the views' work areas so the objects <paramref name="toolName"/> just created
    /// or changed all get drawn. Given <paramref name="targets"/>, grows around those;
    /// otherwise works them out from the result.
    /// </summary>
    public CallToolResult After(
        string toolName,
        IDictionary<string, JsonElement>? arguments,
        CallToolResult result,
        IEnumerable<string>? targets = null)
    {
        // Nothing is grown when switched off, for a tool that does not change the model,
        // after an error, or for a dry run.
        if (!_settings.Enabled
            || toolName is null
            || (!BuildingTools.Contains(toolName) && !_savedTools.RunsWritingTool(toolName, arguments))
            || result.IsError == true
            || IsDryRun(arguments))
        {
            return result;
        }

        try
        {
            // Caller-given targets are only cleaned of blanks and case-duplicates, not checked
            // against the answer's summary.
            var ids = targets is null
                ? TargetsOf(toolName, PlanDispatch.FirstObject(result))
                : targets.Where(t => !string.IsNullOrWhiteSpace(t))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            if (ids.Count == 0)
            {
                _logger.LogDebug(
                    "No view grown after {Tool}: the call made or changed no object.", toolName);
                return result;
            }

            // An empty list from Grow means no view changed, so the result is returned unmarked.
            var grown = Grow(ids);
            return grown.Count == 0
                ? result
                : ToolArgumentAliases.AnnotateField(result, ResultField, grown);
        }
        catch (Exception ex)
        {
            // A view problem is never worth failing the edit the tool already made and reported.
            _logger.LogWarning(
                ex,
                "Growing the view work areas after {Tool} failed; the tool's own result is unaffected.",
                toolName);
            return result;
        }
    }

    /// <summary>
    /// Kept out of line so the Tekla-bound call stays in its own method frame.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private List<string> Grow(IReadOnlyCollection<string> ids)
    {
        return _modelService.Execute(
            "view_autofit",
            model => ViewWorkAreaOperations.AutoGrow(model, _settings.Margin, ids, _logger));
    }

    private static bool IsDryRun(IDictionary<string, JsonElement>? arguments)
    {
        return arguments is not null
               && arguments.TryGetValue("dryRun", out var flag)
               && flag.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// The tools that change the model, after which the views are grown around the
    /// objects they created or changed.
    /// </summary>
    public static readonly IReadOnlyCollection<string> BuildingTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "obdedor_create_parts",
        "obdedor_copy_objects",
        "obdedor_move_objects",
        "obdedor_modify_parts",
        "obdedor_modify_part_handles",
        "obdedor_split_members",
        "obdedor_combine_members",
        "obdedor_apply_connection",
        "obdedor_insert_component",
        "obdedor_modify_component",
        "obdedor_build_end_plate_connection",
        "obdedor_build_beam_to_beam_connection",
        "obdedor_build_fin_plate_connection",
        "obdedor_build_plate_connection",
        "obdedor_build_splice_connection",
        "obdedor_build_gusset_connection",
        "obdedor_build_base_plate_connection",
        "obdedor_build_cap_plate_connection",
        "obdedor_add_stiffeners",
        "obdedor_set_object_properties",
        "obdedor_run_script",
    };
}

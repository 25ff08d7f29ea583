using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Settings for <see cref="ViewAutoFit"/>: whether it runs, and the margin it leaves around the objects.
/// </summary>
public sealed record ViewAutoFitSettings(bool Enabled, double Margin)
{
    /// <summary>Environment variable that switches the view fitting on or off.</summary>
    public const string ModeVariable = "TEKLA_MCP_VIEWS_AUTOFIT";
}

/// <summary>
/// Works out which objects a tool call just put in the model, for <see cref="ViewAutoFit"/>.
/// </summary>
public static class ViewAutoFitTargets
{
    /// <summary>The sandboxed-script tool: its targets live in its change record, not the top level.</summary>
    public const string ScriptTool = "obdedor_run_script";

    /// <summary>
    /// The objects to grow the views around, in the order the model made them.
    ///
    /// The top-level object ids of the answer (not for the script tool), plus the ids the
    /// caller passes as <paramref name="recorded"/>. Nothing is taken from an answer whose
    /// summary says the run changed nothing. Duplicates are dropped, whatever their case.
    /// </summary>
    public static List<string> Of(string tool, JsonObject? answer, IEnumerable<string>? recorded)
    {
        // Script-tool ids come only from the recorded list, since its top-level answer does not
        // hold its targets.
        var ids = new List<string>();

        // A dry run or a run with no succeeded steps made nothing to grow the views around.
        if (answer is not null && !NothingChanged(answer) && tool != ScriptTool)
        {
            ids.AddRange(PlanSteps.Ids(answer));
        }

        // The script's own record holds what a sandboxed script created or changed.
        if (recorded is not null && (answer is null || !NothingChanged(answer)))
        {
            ids.AddRange(recorded.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()));
        }

        // First occurrence wins, so the creation order survives and "a1" and "A1" count once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return ids.Where(seen.Add).ToList();
    }

    /// <summary>
    /// True when the answer is the envelope of a run that changed nothing: a dry run, or a
    /// failed dispatch whose summary observed no succeeded steps.
    /// </summary>
    public static bool NothingChanged(JsonObject answer)
    {
        // Without a summary there is no sign of a no-op, so the answer is taken as having changed
        // something.
        if (Property(answer, "summary") is not JsonObject summary)
        {
            return false;
        }

        if (Property(summary, "dryRun") is JsonValue dry && dry.TryGetValue<bool>(out var isDry) && isDry)
        {
            return true;
        }

        // A succeeded count that is missing or not an int is not read as zero.
        return Property(summary, "succeeded") is JsonValue val
               && val.TryGetValue<int>(out var succeeded) && succeeded == 0;
    }

    /// <summary>An object's member by name, whatever its case.</summary>
    private static JsonNode? Property(JsonObject obj, string key)
    {
        // Returns null when no member matches; with several case variants the first one in the
        // object wins.
        return obj.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    }
}

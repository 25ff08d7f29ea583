using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol.Server;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Hints Claude Code loads the listed tools ahead of its own tool search and exempts them from
/// deferral, so the grouped surface can be used without first finding the bridge by search.
/// </summary>
public static class ToolLoadHints
{
    /// <summary>Claude Code's hint. Exempts a listed entry from deferral, for any client that honours it.</summary>
    public const string AlwaysLoadKey = "anthropic/alwaysLoad";

    /// <summary>
    /// Marking <i>every</i> tool always-load makes things worse: the client no longer searches for
    /// the rare ones it needs. These are the grouped surface and the tools nearly every session
    /// starts with. <c>obdedor_tool_groups</c> is listed so the manifest arrives with the first
    /// <c>tools/list</c>.
    /// </summary>
    public static readonly IReadOnlyList<string> AlwaysLoad =
    [
        "obdedor_find_tools", "obdedor_call_tool", "obdedor_tool_groups",
        "obdedor_memory", "obdedor_find_attributes", "obdedor_run_plan",
        "obdedor_get_connection_status", "obdedor_get_selected_objects", "obdedor_describe_structure"
    ];

    /// <summary>Marks the always-load tools; returns how many were marked.</summary>
    public static int Apply(IEnumerable<McpServerTool> tools)
    {
        // Only an explicit "false" turns the hint off; an unset variable leaves it on.
        if (string.Equals(EnvVars.Get("TEKLA_MCP_ALWAYS_LOAD")?.Trim(), "false", StringComparison.OrdinalIgnoreCase))
        {
            // Turning the hint off leaves every tool's Meta untouched.
            return 0;
        }

        int marked = 0;
        try
        {
            foreach (var tool in tools)
            {
                // Name matching is ordinal, so a tool whose name differs only in case is not
                // marked.
                if (!AlwaysLoad.Contains(tool.ProtocolTool.Name, StringComparer.Ordinal))
                {
                    continue;
                }

                // Existing Meta entries are kept; only the always-load key is added or
                // overwritten.
                var meta = tool.ProtocolTool.Meta ?? new JsonObject();
                meta[AlwaysLoadKey] = true;
                tool.ProtocolTool.Meta = meta;
                marked++;
            }
        }
        catch
        {
            // The hint is an advisory flag — a failure here must not cost the client its tool list.
        }

        // After a failure part-way through, the count still covers the tools marked before it.
        return marked;
    }
}

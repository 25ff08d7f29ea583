/*
 * Exposes one MCP tool that turns an action word into a call on the injected ToolGroupRegistry:
 * describe the groups, enable some, disable some, or reset. The action is normalised first, and
 * enable and disable only reach the registry after Require has checked that a non-empty group list
 * was passed. Every branch returns the registry's ToolGroupStateDto, and all of the work,
 * including any ArgumentException thrown for a bad action or missing groups, runs inside the
 * lambda handed to OutputToolRunner.Run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    // Explicit control over the tool groups: lists them and, in dynamic mode, loads or
    // unloads them for the session. Failures go through OutputToolRunner like the other
    // tools.
    [McpServerToolType]
    public sealed class ToolCatalogTools
    {
        /// <summary>
        /// Session group state lives in the registry; this class keeps nothing but the two injected
        /// references.
        /// </summary>
        private readonly ToolGroupRegistry _registry;
        private readonly ILogger<ToolCatalogTools> _logger;

        public ToolCatalogTools(ToolGroupRegistry registry, ILogger<ToolCatalogTools> logger)
        {
            _registry = registry;
            _logger = logger;
        }

        /// <summary>
        /// The Name is what clients call, and the Description is the text clients read to pick
        /// actions and group names, so group names passed to enable and disable are expected to
        /// match the ones listed there.
        /// </summary>
        [McpServerTool(
            Name = "obdedor_tool_groups",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description(
            "Lists the tool groups and, in dynamic mode, loads or unloads them for the session. "
            + "Definitions are re-sent on every request, so load only what you need "
            + "(all tools: ~410 KB, a group 18-77 KB with the always-on tools). "
            + "action='list' (default) shows each group, its tools and what is advertised; "
            + "'enable'/'disable' take groups=[...]; 'reset' returns to the startup groups. "
            + "Groups: connection (status, model info, joints, the connection library, standards, fin plate and plate builders, profiles, knowledge), "
            + "builders (base plate, cap plate, gusset, splices; lists every builder), "
            + "selection, queries (takeoff, clash, audit, structure, sketches), properties (UDAs, run numbering, phases, geometry, project properties), "
            + "views, visualization, filters, editing (create, modify incl. numbering series, split, undo a plan run), grids, details (bolts, welds, fittings and cuts, chamfers, end plate builders), "
            + "fabrication (welds, copes, stiffeners, surface treatments), components (incl. custom components), macros, drawings, drawingedit (views, marks, texts, dimensions), api (Open API, inspect, generic writes, scripts), outputs (IFC, NC, plate DXF, reports), savedtools, learn (design profile, drawing practice), plugins (connection plug-ins written for Tekla, the office catalog of materials and shapes, the shared office library). "
            + "Always there: obdedor_memory, obdedor_client_features, obdedor_run_plan, obdedor_report_gap, obdedor_find_tools, obdedor_find_attributes, obdedor_call_tool and this tool. "
            + "Re-read the tool list after a change if the client is not notified. "
            + "Static mode: only 'list'.")]
        public ToolGroupStateDto ManageToolGroups(
            [Description("list (default), enable, disable, or reset.")]
            string action = "list",
            [Description("Group names for enable/disable, e.g. [\"drawings\", \"outputs\"]. Ignored by list and reset.")]
            IReadOnlyList<string>? groups = null)
        {
            // Require and the unknown-action throw run inside this lambda, so their
            // ArgumentExceptions are raised within the Run call rather than before it.
            return OutputToolRunner.Run(
                _logger,
                "obdedor_tool_groups",
                () =>
                {
                    // Null becomes an empty string, which lists just like the default; for example
                    // " Enable " becomes "enable".
                    var verb = (action ?? string.Empty).Trim().ToLowerInvariant();
                    // The fallback message quotes the raw action as the caller sent it, not the
                    // trimmed, lowercased verb.
                    return verb switch
                    {
                        "" or "list" => _registry.Describe(),
                        "enable" => _registry.Enable(Require(groups, verb)),
                        "disable" => _registry.Disable(Require(groups, verb)),
                        "reset" => _registry.Reset(),
                        _ => throw new ArgumentException("Unknown action '" + action + "'. Expected 'list', 'enable', 'disable' or 'reset'."),
                    };
                });
        }

        /// <summary>
        /// Shared guard for enable and disable; the list is passed on unchanged, so duplicate or
        /// unknown group names are not checked here.
        /// </summary>
        private static IReadOnlyList<string> Require(IReadOnlyList<string>? groups, string action)
        {
            if (groups == null || groups.Count == 0)
            {
                // The message names the action that failed and points the caller at list to find
                // valid group names.
                throw new ArgumentException("action='" + action + "' needs groups=[...]; call action='list' first to see the group names.");
            }

            return groups;
        }
    }
}

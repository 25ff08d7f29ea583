/*
 * Exposes one MCP tool that finds bolt groups by their settings and then counts, lists or selects
 * them. All twenty-one arguments are checked together by BoltSearch.Validate inside
 * OutputToolRunner.Run and turned into one BoltSearchRequest. Only a valid request reaches
 * Execute, which runs BoltSearchOperations.Find against the model through the shared
 * TeklaModelService. The tool name is a public constant, so the attribute, the runner and the
 * service call all use the same string.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;


namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// <c>obdedor_find_bolt_groups</c>: find bolt groups by size, standard or tolerance in the whole model.
    /// Counts and reports the find, or selects what it found in Tekla so the next obdedor_modify_bolt_groups
    /// works on it. Read-only apart from the selection.
    /// </summary>
    [McpServerToolType]
    public sealed class BoltSearchTools
    {
        /// <summary>
        /// All model access by this tool goes through this service.
        /// </summary>
        private readonly TeklaModelService _modelService;
        private readonly ILogger<BoltSearchTools> _logger;

        /// <summary>
        /// The attribute, the runner and the service call below all use this one constant, so
        /// renaming the tool here changes all three together.
        /// </summary>
        public const string ToolName = "obdedor_find_bolt_groups";

        /// <summary>
        /// Dependencies arrive through the constructor and are kept unchanged; no null check is
        /// made.
        /// </summary>
        public BoltSearchTools(TeklaModelService modelService, ILogger<BoltSearchTools> logger)
        {
            _modelService = modelService;
            _logger = logger;
        }

        /// <summary>
        /// ReadOnly=false because action=select replaces the Tekla selection, while
        /// Destructive=false declares that no model object is changed.
        /// </summary>
        [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("select bolts with tolerance 2 mm, find bolt groups by size, how many M20 bolts, bolts by standard, slotted holes, count bolt groups by tolerance, which bolts are site bolts, list workshop bolts, select all M16 bolts, holes only bolt groups, bolt groups bolting a column, bolt statistics")]
        [Description(
            "Finds bolt groups by their settings over the WHOLE model (no 1,000 cap), the Tekla selection " +
            "(scope=selection), a saved selection filter (filterName) or given guids, and counts, lists " +
            "or selects them. Filters (all AND-ed): boltSize, boltStandard, tolerance or toleranceMin/" +
            "toleranceMax, boltType, minBolts/maxBolts, holeType, boltsIncluded, partName/partProfile. " +
            "action=count (default): totals and a histogram by groupBy, e.g. \"tolerance 0: 24, 2: 24, " +
            "4: 928 groups\". action=list: compact rows (id, guid, standard, size, bolts, tolerance, type, hole type, the parts bolted, " +
            "grid place; no bolt positions), paged by limit and offset (nextOffset says when more follow). " +
            "action=select: selects EVERY match in Tekla, replacing the selection (none matched leaves it; " +
            "over 50,000 or a scan cut short is refused). Read-only apart from select. Stops at " +
            "timeBudgetSeconds: scanComplete=false then, and the counts cover only the groups checked. For one group's layout " +
            "use obdedor_get_bolt_groups; to change the found groups, obdedor_modify_bolt_groups (it takes the selection). Details: tekla://knowledge/bolt-and-weld-tools.")]
        public FindBoltGroupsResultDto FindBoltGroups(
            [Description("count (default: totals and a histogram), list (compact rows, paged) or select (select every match in Tekla).")] string action = "count",
            [Description("Bolt diameter(s), mm: 20, \"M20\" or a list \"16, 20\".")] string boltSize = null,
            [Description("Bolt standard, e.g. 4014-8.8 (case-insensitive).")] string boltStandard = null,
            [Description("exact (default) or contains, for boltStandard.")] string boltStandardMatch = null,
            [Description("Hole tolerance, mm, exact (within 0.001).")] double? tolerance = null,
            [Description("Lowest hole tolerance, mm (inclusive).")] double? toleranceMin = null,
            [Description("Highest hole tolerance, mm (inclusive).")] double? toleranceMax = null,
            [Description("site or workshop.")] string boltType = null,
            [Description("Fewest bolts in a group.")] int? minBolts = null,
            [Description("Most bolts in a group.")] int? maxBolts = null,
            [Description("standard (round), slotted (a slot length > 0), oversized, tapped or none.")] string holeType = null,
            [Description("true = groups with bolts, false = holes only.")] bool? boltsIncluded = null,
            [Description("Text any bolted part's name contains (case-insensitive).")] string partName = null,
            [Description("Text any bolted part's profile contains, e.g. HEA300 (case-insensitive).")] string partProfile = null,
            [Description("count only: fields to group by, any of tolerance, size, standard, type, count, holeType. Default [standard, size, tolerance].")] IReadOnlyList<string> groupBy = null,
            [Description("model (default, every bolt group) or selection (the bolt groups among the selected objects).")] string scope = null,
            [Description("Name of a saved selection filter (obdedor_list_filters); its bolt groups are searched.")] string filterName = null,
            [Description("GUIDs or IDs of bolt groups to search (max 5,000). Omit for the whole model.")] IReadOnlyList<string> guids = null,
            [Description("list only: first match to return (0-based).")] int offset = 0,
            [Description("list only: rows per page, 1-1000.")] int limit = 200,
            [Description("Stop scanning after this many seconds, 5-300.")] int timeBudgetSeconds = 60)
        {
            // Validation runs inside the runner, so a rejected argument is reported the same way
            // as a failure during the scan.
            return OutputToolRunner.Run(_logger, ToolName, () =>
            {
                // Arguments are passed in a different order from the method signature, with scope,
                // filterName and guids moved up after action. Several neighbours share a type
                // (toleranceMin/toleranceMax, minBolts/maxBolts, partName/partProfile), so a
                // swapped position would still compile; keep both sides matched when changing
                // either one.
                BoltSearchRequest request = BoltSearch.Validate(action, scope, filterName, guids, boltSize, boltStandard, boltStandardMatch,
                    tolerance, toleranceMin, toleranceMax, boltType, minBolts, maxBolts, holeType, boltsIncluded, partName, partProfile,
                    groupBy, offset, limit, timeBudgetSeconds);
                // Only a request that passed validation reaches the model.
                return Execute(request);
            });
        }

        /// <summary>
        /// Marked NoInlining, so this call stays in its own frame and is never merged into the tool
        /// method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private FindBoltGroupsResultDto Execute(BoltSearchRequest request)
        {
            // Find receives the logger along with the request, and the action inside the request
            // decides whether it counts, lists or selects.
            return _modelService.Execute(ToolName, model => BoltSearchOperations.Find(model, request, _logger));
        }
    }
}

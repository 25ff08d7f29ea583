/*
 * Validates the arguments of two read-only structure tools and hands them to the model service,
 * which runs the structure operations against the open model. StructureValidation turns the graph
 * tool's mode, member ids, depth, size cap and paging into one checked query object and also
 * checks the describe tool's size cap. Each tool method first checks its own arguments, then
 * builds a shared scope request from guids, selection, phases, filter, gridBox, part limit, time
 * budget and refresh. Only then does it pass both to a separate Execute method that runs
 * StructureOperations inside modelService.Execute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Argument checks for the structure tools; every check throws ArgumentException with a message
    /// that names the argument and the accepted values.
    /// </summary>
    internal static class StructureValidation
    {
        /// <summary>
        /// Fallback answer size for the describe tool when maxChars is omitted; the graph query
        /// uses its own fallback of 60000 in Query.
        /// </summary>
        public const int DefaultDescribeMaxChars = 40000;

        /// <summary>
        /// Canonical mode spellings; Query matches input against these case-insensitively and then
        /// uses the spelling from this array. A mode added here also needs a case in Query's
        /// switch, or it falls to the default branch and gets the rules for mode all.
        /// </summary>
        public static readonly string[] Modes = { "all", "neighbours", "path", "supports", "affectedBy" };

        /// <summary>
        /// Resolves each optional argument to a concrete value, checks that the ids match the mode
        /// and that every number is in range, and throws on the first rule broken. For example,
        /// mode " Path " with from and to set and everything else omitted gives path, depth 1,
        /// maxChars 60000, offset 0, limit 500.
        /// </summary>
        public static StructureGraphQueryRequest Query(string mode, string member, string from, string to, int? depth, bool includeDetails, bool includeRecipes = false, int? maxChars = null, int? offset = null, int? limit = null)
        {
        // A null mode counts as "all"; input is trimmed before matching, and anything that matches
        // no entry throws at once through the ?? throw.
        string resolvedMode = Modes.FirstOrDefault(
            candidate => string.Equals(candidate, (mode ?? "all").Trim(), StringComparison.OrdinalIgnoreCase)) ??
            throw new ArgumentException("mode '" + mode + "' is not known; use one of: " + string.Join(", ", Modes) + ".");
        // Each id is checked and trimmed by Guid below; null means the argument was not given, and
        // the switch relies on that.
        string memberId = Guid(member, "member");
        string fromId = Guid(from, "from");
        string toId = Guid(to, "to");
        // Each mode takes exactly its own id arguments, and a stray id is refused rather than
        // ignored.
        switch (resolvedMode)
        {
        case "neighbours":
        case "supports":
        case "affectedBy":
            if (memberId == null) throw new ArgumentException("mode " + resolvedMode + " needs member (the GUID or ID of the member to start from).");
            if (fromId != null || toId != null) throw new ArgumentException("from and to are for mode path; mode " + resolvedMode + " takes member.");
            break;
        case "path":
            if (fromId == null || toId == null) throw new ArgumentException("mode path needs from and to (the GUIDs or IDs of the two members).");
            if (memberId != null) throw new ArgumentException("member is for neighbours, supports and affectedBy; mode path takes from and to.");
            break;
        // resolvedMode is always one of Modes, so this branch is reached only for "all".
        default:
            if (memberId != null || fromId != null || toId != null) throw new ArgumentException("mode all takes no member, from or to; give mode neighbours, path, supports or affectedBy to ask about one member.");
            break;
        }
        // Any explicit depth outside neighbours is refused, even the value 1 that the default
        // would give.
        if (depth.HasValue && resolvedMode != "neighbours") throw new ArgumentException("depth is for mode neighbours only.");
        // The range check runs after defaulting, so the default of 1 always passes it.
        int resolvedDepth = depth ?? 1;
        if (resolvedDepth < 1 || resolvedDepth > 6) throw new ArgumentException("depth must be from 1 to 6.");
        // Same 2000 to 400000 bounds as DescribeMaxChars, but with a larger default.
        int resolvedMaxChars = maxChars ?? 60000;
        if (resolvedMaxChars < 2000 || resolvedMaxChars > 400000) throw new ArgumentException("maxChars must be from 2000 to 400000.");
        // Paging applies only to mode all; the other modes are bounded by maxChars alone.
        if ((offset.HasValue || limit.HasValue) && resolvedMode != "all") throw new ArgumentException("offset and limit page mode all; mode " + resolvedMode + " answers one member's chain or neighbourhood (maxChars bounds it).");
        if (offset.HasValue && offset.Value < 0) throw new ArgumentException("offset must be 0 or more (the first node of the page, nodes in id order).");
        // The limit is range-checked even when omitted, so the default of 500 must stay within 1
        // to 5000.
        int pageLimit = limit ?? 500;
        if (pageLimit < 1 || pageLimit > 5000) throw new ArgumentException("limit must be from 1 to 5000 nodes per page.");
        // Offset falls back to 0 here, so the request always carries concrete numbers.
        return new StructureGraphQueryRequest(resolvedMode, memberId, fromId, toId, resolvedDepth, includeDetails, includeRecipes, resolvedMaxChars, offset ?? 0, pageLimit);
        }
        /// <summary>
        /// Returns maxChars, or 40000 when it is null, and throws when the result lies outside 2000
        /// to 400000.
        /// </summary>
        public static int DescribeMaxChars(int? maxChars)
        {
            int resolvedMaxChars = maxChars ?? DefaultDescribeMaxChars;
            if (resolvedMaxChars < 2000 || resolvedMaxChars > 400000)
                throw new ArgumentException("maxChars must be from 2000 to 400000.");
            return resolvedMaxChars;
        }

        /// <summary>
        /// Returns null for a missing value, or the trimmed value when ModelEditValidation accepts
        /// it as an identifier. The error message quotes the untrimmed input under the given
        /// argument name.
        /// </summary>
        internal static string Guid(string value, string name)
        {
            if (value == null) return null;
            string trimmed = value.Trim();
            if (!ModelEditValidation.IsWellFormedIdentifier(trimmed))
                throw new ArgumentException(name + " '" + value + "' is neither a GUID nor a Tekla object ID.");
            return trimmed;
        }
    }

    /// <summary>
    /// Read derived structure back from the model: an engineer's description of it, and its
    /// joint graph as JSON Graph Format.
    /// </summary>
    [McpServerToolType]
    public sealed class StructureTools
    {
        /// <summary>
        /// Runs the structure operations against the open model under the tool's name.
        /// </summary>
        private readonly TeklaModelService modelService;
        /// <summary>
        /// Gives the part limit and time budget that Request uses as fallbacks and bounds, and is
        /// also passed into the request.
        /// </summary>
        private readonly LearnSettings settings;
        private readonly ILogger<StructureTools> logger;

        /// <summary>
        /// A constant, because attribute arguments must be compile-time constants; both tools'
        /// refresh parameters share this text.
        /// </summary>
        private const string RefreshText =
            "Reread the model instead of reusing this scope's graph from the last 5 minutes (a write tool clears it, and so does a change committed in Tekla unless calls.watchModelChanges is off).";
        private const string ScopeNote =
            " Scope as obdedor_design_profile(action=learn): the whole model by default, or ONE of guids, selection=true, phases, filter (a saved selection filter) or gridBox. ";

        public StructureTools(TeklaModelService modelService, LearnSettings settings, ILogger<StructureTools> logger)
        {
            this.modelService = modelService;
            this.settings = settings;
            this.logger = logger;
        }

        /// <summary>
        /// Checks maxChars before the scope, so a bad size cap is reported before the guid list is
        /// normalized or the scope is built.
        /// </summary>
        [McpServerTool(Name = "obdedor_describe_structure", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("describe the structure, what is this model, explain the building, structural system, how is it framed, stability system, braced bays, portal frames, grid and levels, member lines, which connections are used, what looks unfinished, overview of the model, summarise the steel structure, engineer's description")]
        [Description("Describes the steel structure the way an engineer would, in at most 2,000 characters (text) plus the facts it was written from (structure): the grid and bays, the levels and beam spans, each member line in words, the framing per plan direction, the stability system per direction (braced bays, possible moment frames, else 'none found'), the connection types in use with counts, trusses told per truss, and what looks unfinished (member ends with nothing joining them, free beam ends, column bases with no detail), each with ids. Concrete parts and bracing passing other members are counted apart, never unfinished. Roles: column, beam, primary/secondary beam, purlin, rafter, crane girder, brace, fly brace and truss members (top chord, bottom chord, truss vertical, truss diagonal, truss end post). CALL THIS FIRST in a session about an existing model. Scope as obdedor_design_profile(action=learn): the whole model by default, or ONE of guids, selection=true, phases, filter (a saved selection filter) or gridBox. Refuses above learn.maxParts; stops at timeBudgetSeconds and says what was cut. Read-only. Details: tekla://knowledge/structure-tools.")]
        public DescribeStructureResultDto DescribeStructure(
            [Description("Describe only these parts (GUIDs or IDs). Omit for the whole model.")] IReadOnlyList<string> guids = null,
            [Description("Describe the parts selected in Tekla instead of the whole model.")] bool selection = false,
            [Description("Describe the parts in these phase numbers.")] IReadOnlyList<int> phases = null,
            [Description("Describe the parts a saved Tekla selection filter selects, by name.")] string filter = null,
            [Description("Describe the parts that meet a box: {from: \"A/1\", to: \"F/8\", levels?: {from, to}} or {min: {x,y,z}, max: {x,y,z}} in global mm. from/to also take \"B+3000/3\" and \"x 83000, y 31000\".")] LearnGridBoxDto gridBox = null,
            [Description("Refuse when the scope has more parts than this (default and maximum: learn.maxParts, 50000).")] int? maxParts = null,
            [Description("Stop reading after this many seconds (default learn.timeBudgetSeconds, 120); the answer then says what was cut.")] int? timeBudgetSeconds = null,
            [Description(RefreshText)] bool refresh = false,
            [Description("Largest answer in characters, 2000-400000 (default 40000): the facts' longest lists are cut beyond it, and the message says what was left out.")] int? maxChars = null)
        {
            // Validation runs inside the lambda given to OutputToolRunner.Run, so argument errors
            // pass through the same runner as failures in the model work.
            return OutputToolRunner.Run(logger, "obdedor_describe_structure", () =>
            {
                int resolvedMaxChars = StructureValidation.DescribeMaxChars(maxChars);
                var request = Request(guids, selection, phases, filter, gridBox, maxParts, timeBudgetSeconds, refresh);
                return ExecuteDescribe(request, resolvedMaxChars);
            });
        }

        /// <summary>
        /// The whole graph query is checked first, then the scope is built, so a mode or paging
        /// error is reported before any scope work.
        /// </summary>
        [McpServerTool(Name = "obdedor_get_structure_graph", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("structure graph, what carries this beam, load path, what supports this member, what bears on this column, what is affected if I move this, what connects to what, neighbours of a member, path between two members, members connected to this, which beams frame into this column")]
        [Description("Gets the structure as a graph (JSON Graph Format shape: graph.nodes keyed by Tekla id, graph.edges with source, target, relation). Nodes: members (role, profile, material, length, level, nearest grid intersection, assembly mark, label), the detail parts of analysed joints and 'foundation'. Edges are joints (recipe text with includeRecipes) with relation bearsOn (source bears on target), spliced, withinTruss, sharedBase (twin columns on one base) or connected (an ambiguous pair, never guessed). mode: all (paged: offset and limit over the nodes, totals and nextOffset stated), neighbours (member, depth 1-6), path (from, to), supports (member: what carries it, down to the foundation), affectedBy (member: everything that bears on it, transitively). Scope as obdedor_design_profile(action=learn): the whole model by default, or ONE of guids, selection=true, phases, filter (a saved selection filter) or gridBox. Read-only. Details: tekla://knowledge/structure-tools.")]
        public StructureGraphResultDto GetStructureGraph(
            [Description("all, neighbours, path, supports or affectedBy. Default all.")] string mode = "all",
            [Description("neighbours, supports, affectedBy: the member to start from (GUID or ID); a detail part stands for the member it is fixed to.")] string member = null,
            [Description("path: the first member (GUID or ID).")] string from = null,
            [Description("path: the second member (GUID or ID).")] string to = null,
            [Description("neighbours: how many joints away, 1-6 (default 1).")] int? depth = null,
            [Description("Include the detail parts of analysed joints as nodes (fixedTo edges). Default true.")] bool includeDetails = true,
            [Description("Put each analysed joint's recipe text on its edge (long; the recipe signature is never sent). Default false.")] bool includeRecipes = false,
            [Description("Largest answer in characters, 2000-400000 (default 60000): whole steps, edges and nodes beyond it are left out and said, with how to get them.")] int? maxChars = null,
            [Description("mode all: the first node of the page (0-based, nodes in id order; default 0). The answer gives nextOffset.")] int? offset = null,
            [Description("mode all: nodes per page, 1-5000 (default 500); maxChars may end a page earlier.")] int? limit = null,
            [Description("Build the graph from these parts only (GUIDs or IDs). Omit for the whole model.")] IReadOnlyList<string> guids = null,
            [Description("Build the graph from the parts selected in Tekla.")] bool selection = false,
            [Description("Build the graph from the parts in these phase numbers.")] IReadOnlyList<int> phases = null,
            [Description("Build the graph from the parts a saved Tekla selection filter selects, by name.")] string filter = null,
            [Description("Build the graph from the parts that meet a box: {from: \"A/1\", to: \"F/8\", levels?} or {min, max} in global mm.")] LearnGridBoxDto gridBox = null,
            [Description("Refuse when the scope has more parts than this (default and maximum: learn.maxParts).")] int? maxParts = null,
            [Description("Stop reading after this many seconds (default learn.timeBudgetSeconds).")] int? timeBudgetSeconds = null,
            [Description(RefreshText)] bool refresh = false)
        {
            return OutputToolRunner.Run(logger, "obdedor_get_structure_graph", () =>
            {
                var query = StructureValidation.Query(mode, member, from, to, depth, includeDetails, includeRecipes, maxChars, offset, limit);
                var request = Request(guids, selection, phases, filter, gridBox, maxParts, timeBudgetSeconds, refresh);
                return ExecuteGraph(request, query);
            });
        }

        /// <summary>
        /// Builds the scope request shared by both tools. Guids are normalized with
        /// settings.MaxParts as their cap only when given; a null list stays null, so selection,
        /// phases, filter or gridBox can choose the scope. maxParts falls back to settings.MaxParts
        /// and may not exceed it. timeBudgetSeconds falls back to the settings value and is bounded
        /// by 1 to 1800.
        /// </summary>
        private StructureRequest Request(IReadOnlyList<string> guids, bool selection, IReadOnlyList<int> phases, string filter, LearnGridBoxDto gridBox, int? maxParts, int? timeBudgetSeconds, bool refresh)
        {
            return new StructureRequest(
                LearnScopeArguments.FromTool(guids == null ? null : ModelEditValidation.NormalizeGuidsOrSelection(guids, settings.MaxParts), selection, phases, filter, gridBox),
                DesignLearnValidation.Range(maxParts, settings.MaxParts, 1, settings.MaxParts, "maxParts"),
                DesignLearnValidation.Range(timeBudgetSeconds, settings.TimeBudgetSeconds, 1, 1800, "timeBudgetSeconds"),
                settings, refresh);
        }

        /// <summary>
        /// A separate, non-inlined method that runs StructureOperations.Describe through
        /// modelService.Execute with the checked request and size cap.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DescribeStructureResultDto ExecuteDescribe(StructureRequest request, int maxChars) =>
            modelService.Execute("obdedor_describe_structure", model => StructureOperations.Describe(model, request, logger, maxChars));

        /// <summary>
        /// A separate, non-inlined method that runs StructureOperations.Graph through
        /// modelService.Execute with the scope and the checked query.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private StructureGraphResultDto ExecuteGraph(StructureRequest request, StructureGraphQueryRequest query) =>
            modelService.Execute("obdedor_get_structure_graph", model => StructureOperations.Graph(model, request, query, logger));
    }
}

/*
 * Exposes five MCP tools for saved Tekla filters, structured object queries and resolving objects
 * to their assemblies or main parts. Each public tool method normalizes and validates its
 * arguments inside OutputToolRunner.Run, then hands the clean values to a private NoInlining Run*
 * method. That method reaches the model through TeklaModelService.Execute, delegates the real work
 * to SelectionFilterOperations and logs a one-line summary of the result. ListFilters is the one
 * exception: only the candidate folder lookup runs inside Execute, and the folder scan follows
 * outside it. The class keeps no state beyond the injected service and logger.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Saved Tekla filters, structured queries and assembly/main-part resolution:
    ///   - obdedor_list_filters            lists the saved selection (*.SObjGrp) or view (*.VObjGrp)
    ///                                 filter names;
    ///   - obdedor_select_by_filter_name   selects/lists the model objects matching a named selection
    ///                                 filter;
    ///   - obdedor_apply_view_filter       applies a named view filter to the active or visible views;
    ///   - obdedor_select_assemblies_or_main_parts
    ///                                 resolves each object's assembly (optionally the top-level
    ///                                 one) or that assembly's main part, optionally selecting them;
    ///   - obdedor_advanced_filter         finds (and optionally selects) objects with a structured
    ///                                 field/operator/value query.
    /// </summary>
    [McpServerToolType]
    public sealed class SelectionFilterTools
    {
        /// <summary>
        /// Each Run* method reaches the model only through this service's Execute. It passes the
        /// tool name as a label and a delegate that receives the model and returns the result.
        /// </summary>
        private readonly TeklaModelService _modelService;
        /// <summary>
        /// Passed on to SelectionFilterOperations for listing, filter-name selection and view
        /// filters, but not for assembly resolution or the advanced filter; there it is only used
        /// for the summary log line.
        /// </summary>
        private readonly ILogger<SelectionFilterTools> _logger;

        private const string SelectInModelNote = "A result with zero matches never changes the current model selection -- Select() is only called when there is at least one object to select.";

        public SelectionFilterTools(TeklaModelService modelService, ILogger<SelectionFilterTools> logger)
        {
            _modelService = modelService;
            _logger = logger;
        }

        /// <summary>
        /// Public so other code can refer to the name. Here the same constant feeds the tool
        /// attribute, the runner label and the Execute label, so the three cannot drift apart.
        /// </summary>
        public const string ListFiltersToolName = "obdedor_list_filters";

        /// <summary>
        /// The only tool in this class marked ReadOnly. The others are ReadOnly=false because they
        /// can change the model selection or a view's filter.
        /// </summary>
        [McpServerTool(Name = ListFiltersToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("Lists the saved Tekla filter names: kind=selection (default; *.SObjGrp, to use with obdedor_select_by_filter_name, obdedor_find_bolt_groups filterName and the scope of the learn and structure tools) or kind=view (*.VObjGrp, to use with obdedor_apply_view_filter). Searches the model's attributes folder and the XS_PROJECT, XS_FIRM and XS_SYSTEM folders (top level only; cached ~30 s); always includes 'standard'. At most 2,000 names (totalFound, truncated); warning names a folder that could not be read or a scan that stopped early. Details: tekla://knowledge/filters.")]
        [ToolSearchTerms("list selection filters, saved selection filters, list view filters, which filters exist, filter names, SObjGrp, VObjGrp")]
        public ListFiltersResultDto ListFilters(
            [Description("selection (default) or view.")] string kind = "selection",
            [Description("Optional case-insensitive substring of the filter name; only names containing it are returned.")] string nameContains = null,
            [Description("If true, includes each entry's SourceFolders (every folder it was found in).")] bool includeSourceFolders = false)
        {
            // Validation runs inside the delegate, so a bad kind is raised under the same runner
            // and tool name as the work itself.
            return OutputToolRunner.Run(_logger, ListFiltersToolName, () =>
            {
                // Null becomes empty, and the value is trimmed and lower-cased. For example " VIEW
                // " becomes "view" and is accepted, while null or "" becomes "" and fails the
                // check below.
                string normalizedKind = (kind ?? string.Empty).Trim().ToLowerInvariant();
                if (normalizedKind != "selection"
                    && normalizedKind != "view")
                {
                    // The message quotes the raw argument rather than the normalized one, so the
                    // caller sees exactly what they sent.
                    throw new ArgumentException(
                        $"kind must be selection or view (got '{kind}').");
                }

                // Only a boolean goes on: "view" gives true and "selection" gives false.
                return RunListFilters(normalizedKind == "view", nameContains, includeSourceFolders);
            });
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ListFiltersResultDto RunListFilters(bool view, string nameContains, bool includeSourceFolders)
        {
            // Only the candidate folders need the model; the folder scan itself runs after this.
            var candidateFolders = _modelService.Execute(
                ListFiltersToolName,
                model => SelectionFilterOperations.GetCandidateFolders(model, _logger));

            // Both listings receive the same folder list and differ only in which saved-filter
            // kind they collect.
            var result = view
                ? SelectionFilterOperations.ListViewFilters(candidateFolders, nameContains, includeSourceFolders, _logger)
                : SelectionFilterOperations.ListSelectionFilters(candidateFolders, nameContains, includeSourceFolders, _logger);

            // Filters.Count is what is returned and TotalFound is what the scan found. A line such
            // as 2000/2350 therefore shows a truncated listing.
            _logger.LogInformation(
                "obdedor_list_filters ({Kind}) -> {Count}/{Total} name(s) from {Folders} folder(s).",
                view ? "view" : "selection",
                result.Filters.Count, result.TotalFound, result.ScannedFolders.Count);

            return result;
        }

        /// <summary>
        /// Idempotent but not read-only: running it again with the same filter reselects the same
        /// matches, but it can replace the user's current model selection.
        /// </summary>
        [McpServerTool(Name = "obdedor_select_by_filter_name", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false), Description("Selects/lists model objects matching an existing named Tekla selection filter (ModelObjectSelector.GetObjectsByFilterName), the same filters obdedor_list_filters lists. If filterName is not present in that listing, Tekla does not error -- it simply matches nothing (or, rarely, something unexpected) -- so this call still runs and reports whatever matched, but does NOT select/highlight it even if selectInModel=true; the result carries a Warning explaining why. The listing check itself is subject to a ~30s disk-scan cache, so a filter saved in Tekla moments ago can still be reported as unknown (and therefore not selected) for up to that long. The list is paged (maxResults per page, ordered by object ID); truncated=true means more matched: call again with offset=nextOffset. A result with zero matches never changes the current model selection -- Select() is only called when there is at least one object to select.")]
        public SelectByFilterNameResultDto SelectByFilterName(
            [Description("Name of an existing selection filter, without the .SObjGrp extension (e.g. 'MyFilter'; a trailing .SObjGrp is stripped if given).")] string filterName,
            [Description("If true (default) and at least one object matched, selects EVERY match in the model view (not only the returned page; selectedCount says how many), up to 100,000 matches, above which it is refused.")] bool selectInModel = true,
            [Description("Maximum object summaries per page (does not limit totalMatched, which counts every match). Clamped to 1-1000.")] int maxResults = 200,
            [Description("Objects to skip, in ID order: pass the previous nextOffset.")] int offset = 0)
        {
            return OutputToolRunner.Run(_logger, "obdedor_select_by_filter_name", () =>
            {
                // Fails before any model access when the filter name is missing; the normalized
                // name is what reaches the operation and the log.
                string normalizedName = SelectionFilterValidation.RequireText(filterName, nameof(filterName));
                // Keeps the page size within 1..1000: 0 becomes 1 and 5000 becomes 1000.
                int normalizedMaxResults = SelectionFilterValidation.ClampInt(maxResults, 1, 1000);
                // A negative offset is clamped to 0. Any non-negative offset passes through, even
                // one beyond the match count.
                return RunSelectByFilterName(normalizedName, selectInModel, normalizedMaxResults, SelectionFilterValidation.ClampInt(offset, 0, int.MaxValue));
            });
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SelectByFilterNameResultDto RunSelectByFilterName(string filterName, bool selectInModel, int maxResults, int offset)
        {
            // The same string as the tool attribute's Name, repeated here as a literal for the
            // Execute label.
            const string Tool = "obdedor_select_by_filter_name";
            // Matching, paging and the optional Select() all happen inside one Execute call
            // because each of them needs the model.
            return _modelService.Execute(Tool, model =>
            {
                // Offset comes last in the operation's argument list, after the logger, unlike the
                // order of this method's own parameters.
                var result = SelectionFilterOperations.SelectByFilterName(model, filterName, selectInModel, maxResults, _logger, offset);
                // Logs TotalMatched, the full match count, not the size of the returned page.
                _logger.LogInformation(
                    "obdedor_select_by_filter_name({FilterName}) -> {Matched} matched (truncated={Truncated}), selected={Selected}.",
                    filterName, result.TotalMatched, result.Truncated, result.Selected);
                return result;
            });
        }

        /// <summary>
        /// Idempotent because reapplying the same filter to the same views leaves them unchanged.
        /// Not read-only because View.Modify() alters the views.
        /// </summary>
        [McpServerTool(Name = "obdedor_apply_view_filter", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false), Description("Applies an existing named Tekla view filter (View.ViewFilter + View.Modify()) to the active view (default) or every currently visible view. Verifies filterName exists in the obdedor_list_filters(kind=view) listing first and refuses with close-match suggestions if not (unlike obdedor_select_by_filter_name, which lets Tekla's own no-op-on-unknown-name behavior through with a warning -- a view filter set to an unknown name has no useful effect to report, so this is refused up front instead). That existence check is normally served from a ~30s disk-scan cache, but if filterName isn't found there this call bypasses the cache once and re-scans disk before refusing, so a filter saved in Tekla moments ago is still usable immediately rather than only after the cache expires. Also refuses (rather than silently doing nothing) when scope='active' has no active view, or scope='visible' has no visible views.")]
        public ApplyViewFilterResultDto ApplyViewFilter(
            [Description("Name of an existing view filter, without the .VObjGrp extension (e.g. 'MyViewFilter'; a trailing .VObjGrp is stripped if given).")] string filterName,
            [Description("Which views to apply the filter to: 'active' (default, the current MDI child view) or 'visible' (every currently visible view).")] string scope = "active")
        {
            return OutputToolRunner.Run(_logger, "obdedor_apply_view_filter", () =>
            {
                // The name is required before the scope is parsed, so a missing name is reported
                // first.
                string normalizedName = SelectionFilterValidation.RequireText(filterName, nameof(filterName));
                // A missing scope falls back to "active". Any value outside ViewFilterScopeValues
                // is refused here rather than inside Execute.
                string normalizedScope = SelectionFilterValidation.ParseEnum(
                    scope, SelectionFilterValidation.ViewFilterScopeValues, "active", nameof(scope));
                // The name is checked together with the .VObjGrp extension before any model work,
                // so an unusable name never reaches Execute.
                SelectionFilterValidation.ValidateViewFilterNameLength(normalizedName, ".VObjGrp");
                return RunApplyViewFilter(normalizedName, normalizedScope);
            });
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ApplyViewFilterResultDto RunApplyViewFilter(string filterName, string scope)
        {
            const string Tool = "obdedor_apply_view_filter";
            return _modelService.Execute(Tool, model =>
            {
                // The existence check against the view filter listing, and its one uncached
                // re-scan, happen inside this operation call.
                var result = SelectionFilterOperations.ApplyViewFilter(model, filterName, scope, _logger);
                // Modified versus total views: 2/3 means one of the three targeted views was not
                // modified.
                _logger.LogInformation(
                    "obdedor_apply_view_filter({FilterName}, {Scope}) -> {Modified}/{Total} view(s) modified.",
                    filterName, scope, result.ViewsModified, result.Views.Count);
                return result;
            });
        }

        /// <summary>
        /// De-duplication and per-object issue reporting happen in the operation; this layer only
        /// shapes the arguments.
        /// </summary>
        [McpServerTool(Name = "obdedor_select_assemblies_or_main_parts", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false), Description("Resolves the assembly (mode='assembly', default) or that assembly's main object (mode='main_part') for each given object, and optionally selects the results. With topLevel=true (default), climbs Assembly.GetAssembly() to the outermost assembly for hierarchical/nested assemblies; with topLevel=false, uses each object's immediate assembly. Results are de-duplicated by resolved object identity (so several parts in the same assembly collapse to one entry). An object with no assembly, or whose assembly lookup fails, is reported per-object in Issues rather than failing the whole call. A result with zero matches never changes the current model selection -- Select() is only called when there is at least one object to select.")]
        public SelectAssembliesResultDto SelectAssembliesOrMainParts(
            [Description("GUIDs or IDs of the objects to resolve. Omit to use the current Tekla selection; an empty list is refused.")] System.Collections.Generic.IReadOnlyList<string> guids = null,
            [Description("'assembly' (default): return each object's assembly. 'main_part': return that assembly's main object instead.")] string mode = "assembly",
            [Description("If true (default), climbs to the top-level assembly for nested/hierarchical assemblies. If false, uses the immediate assembly.")] bool topLevel = true,
            [Description("If true (default) and at least one object was resolved, selects/highlights the results in the Tekla model view.")] bool selectInModel = true)
        {
            return OutputToolRunner.Run(_logger, "obdedor_select_assemblies_or_main_parts", () =>
            {
                // A missing mode falls back to "assembly"; anything outside ModeValues is refused.
                string normalizedMode = SelectionFilterValidation.ParseEnum(
                    mode, SelectionFilterValidation.ModeValues, "assembly", nameof(mode));

                // Null means "use the current Tekla selection", which is why a null guids list
                // stays null instead of becoming an empty list.
                System.Collections.Generic.IReadOnlyList<string> normalized = null;
                if (guids != null)
                {
                    // For example, ["  ", ""] normalizes to an empty list and is refused just
                    // below, while guids=null skips this block entirely.
                    var list = SelectionFilterValidation.NormalizeGuids(guids);
                    // An explicit list that trims/de-duplicates to nothing is a mistake, not a
                    // shorthand for "current selection".
                    if (list.Count == 0)
                    {
                        throw new ArgumentException(
                            "guids was given but contained no usable GUIDs after trimming/de-duplication; omit guids entirely (or pass null) to use the current model selection instead.");
                    }
                    normalized = list;
                }

                // A null normalized list tells the operation to read the current model selection.
                return RunSelectAssembliesOrMainParts(normalized, normalizedMode, topLevel, selectInModel);
            });
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SelectAssembliesResultDto RunSelectAssembliesOrMainParts(
            System.Collections.Generic.IReadOnlyList<string> guids,
            string mode,
            bool topLevel,
            bool selectInModel)
        {
            const string Tool = "obdedor_select_assemblies_or_main_parts";
            return _modelService.Execute(Tool, model =>
            {
                // No logger is passed here. Per-object problems come back in result.Issues instead
                // and are counted in the log line.
                var result = SelectionFilterOperations.SelectAssembliesOrMainParts(model, guids, mode, topLevel, selectInModel);
                _logger.LogInformation(
                    "obdedor_select_assemblies_or_main_parts({Mode}, topLevel={TopLevel}) -> {Matched} resolved, {Issues} issue(s), selected={Selected}.",
                    mode, topLevel, result.TotalMatched, result.Issues.Count, result.Selected);
                return result;
            });
        }

        /// <summary>
        /// The description promises that later pages reuse the first scan. Offset and maxResults
        /// are therefore all the caller changes between pages.
        /// </summary>
        [McpServerTool(Name = "obdedor_advanced_filter", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false), Description("Finds (and optionally selects) model objects with a structured query run by Tekla's own Filtering engine: groups of field/operator/value conditions, each group AND-ed or OR-ed (group.logic), the groups combined by combineGroups. Fields: name, profile, material, finish (string), class, phase (numeric), uda:<NAME> (a UDA's internal name) and report:<TEMPLATE_ATTRIBUTE> (find the exact name first with obdedor_find_attributes; a UDA name with obdedor_find_udas); uda: and report: are string or numeric by operator. String operators: equals, notEquals, contains, notContains, startsWith, notStartsWith, endsWith, notEndsWith. Numeric: eq, ne, lt, le, gt, ge (value a number). objectType PART (default) matches every part; BEAM, POLYBEAM, CONTOUR_PLATE (alias PLATE) narrow it; ASSEMBLY supports only name, uda: and report: (assembly phase: report:ASSEMBLY.PHASE). An unknown or unsupported field or operator is refused (bolt groups by size or standard: obdedor_find_bolt_groups). Scans the whole model, any size (totalMatched); later pages reuse that scan. The list is paged (maxResults per page, ordered by object ID); truncated=true means more matched: call again with offset=nextOffset. Details: tekla://knowledge/filters.")]
        public AdvancedFilterResultDto AdvancedFilter(
            [Description("Groups of conditions, each { logic: \"AND\"|\"OR\" (default AND), conditions: [{ field, operator, value }] }; value is a string or a number. Example, class > 5 AND (name contains \"BEAM\" OR profile equals \"HEA200\"): [ { \"logic\": \"AND\", \"conditions\": [ { \"field\": \"class\", \"operator\": \"gt\", \"value\": 5 } ] }, { \"logic\": \"OR\", \"conditions\": [ { \"field\": \"name\", \"operator\": \"contains\", \"value\": \"BEAM\" }, { \"field\": \"profile\", \"operator\": \"equals\", \"value\": \"HEA200\" } ] } ].")] System.Collections.Generic.IReadOnlyList<AdvancedFilterGroupDto> groups,
            [Description("Object type to scan: BEAM, POLYBEAM, CONTOUR_PLATE, PLATE, PART (default), or ASSEMBLY.")] string objectType = null,
            [Description("How the groups themselves are combined: 'AND' (default) or 'OR'.")] string combineGroups = "AND",
            [Description("If true, selects EVERY match in the model view (not only the returned page; selectedCount says how many), up to 100,000 matches, above which it is refused.")] bool selectInModel = false,
            [Description("Maximum object summaries per page (does not limit totalMatched, which counts the full scan). Clamped to 1-1000.")] int maxResults = 200,
            [Description("Objects to skip, in ID order: pass the previous nextOffset.")] int offset = 0)
        {
            return OutputToolRunner.Run(_logger, "obdedor_advanced_filter", () =>
            {
                // Object type, fields, operators, group logic and combineGroups are all checked
                // here, before the model is touched. An unknown field or operator fails the call
                // outright. The returned NormalizedQuery carries the resolved object type used in
                // the log.
                var normalized = SelectionFilterValidation.ValidateAdvancedFilterQuery(objectType, groups, combineGroups);
                // Same clamp as for filter-name selection: a page holds 1..1000 summaries.
                int normalizedMaxResults = SelectionFilterValidation.ClampInt(maxResults, 1, 1000);
                // A negative offset becomes 0.
                return RunAdvancedFilter(normalized, selectInModel, normalizedMaxResults, SelectionFilterValidation.ClampInt(offset, 0, int.MaxValue));
            });
        }

        // A method boundary before the SDK-bound work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AdvancedFilterResultDto RunAdvancedFilter(SelectionFilterValidation.NormalizedQuery query, bool selectInModel, int maxResults, int offset)
        {
            const string Tool = "obdedor_advanced_filter";
            return _modelService.Execute(Tool, model =>
            {
                // One Execute call covers the scan, the paging and the optional Select() of every
                // match.
                var result = SelectionFilterOperations.RunAdvancedFilter(model, query, selectInModel, maxResults, offset);
                // Matched versus scanned: 12/4000 means twelve of the 4000 scanned objects
                // satisfied the query.
                _logger.LogInformation(
                    "obdedor_advanced_filter({ObjectType}) -> {Matched} matched / {Scanned} scanned (truncated={Truncated}), selected={Selected}.",
                    query.ObjectType, result.TotalMatched, result.ObjectsScanned, result.Truncated, result.Selected);
                return result;
            });
        }
    }
}

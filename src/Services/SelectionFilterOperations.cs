/*
 * Runs the Tekla side of the filter tools: listing saved selection and view filter files,
 * selecting model objects through a saved filter name or a generated filter expression, applying a
 * view filter to model views, and resolving objects to their assemblies or main parts. Both object
 * scans follow one path. When nothing is to be selected in the model, a page is first tried from
 * earlier results. Otherwise every match is read under ScanCap and ScanTimeBudget, the requested
 * page is cut in memory, and the whole list is kept under a key built from the tool name, the
 * model and the query. Scans run inside WithAutoFetch, and bad input or a Tekla rejection surfaces
 * as an ArgumentException with a readable message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Filtering.Categories;
using TeklaMcpServer.Models;
using TfsModel = Tekla.Structures.Model;
using TfsFiltering = Tekla.Structures.Filtering;
using TfsUi = Tekla.Structures.Model.UI;
using TfsDatabaseTypes = Tekla.Structures.TeklaStructuresDatabaseTypeEnum;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Holds no mutable state of its own; its only fields are the two scan limits, which every scan
    /// loop and TruncatedReason share.
    /// </summary>
    public static class SelectionFilterOperations
    {
        #region Constants/regex

        /// <summary>
        /// Wall-clock limit for one enumeration loop. It is checked before each MoveNext, so a
        /// single slow MoveNext can still run past it.
        /// </summary>
        public static readonly TimeSpan ScanTimeBudget = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Most objects one scan reads from the enumerator. In RunAdvancedFilter this counts
        /// objects read, not objects kept after the type check, so it also bounds the time spent on
        /// objects that check drops.
        /// </summary>
        public const int ScanCap = 5000000;

        #endregion
        #region Named filters

        /// <summary>
        /// Resolves the folders searched for filter files. A model whose path can't be read still
        /// gets whatever folders TeklaAttributeFolders finds with a null model path.
        /// </summary>
        public static IReadOnlyList<string> GetCandidateFolders(TfsModel.Model model, ILogger logger)
        {
            var modelPath = GetModelPathSafe(model, logger);
            return TeklaAttributeFolders.GetCandidateFolders(modelPath, logger);
        }

        /// <summary>
        /// The two listing methods differ only in the extension passed to the shared scan: .SObjGrp
        /// for selection filters, .VObjGrp for view filters.
        /// </summary>
        public static ListFiltersResultDto ListSelectionFilters(
            IReadOnlyList<string> candidateFolders,
            string? nameContains,
            bool includeSourceFolders,
            ILogger logger,
            bool forceRescan = false
        ) => TeklaAttributeFolders.ScanFilters(
            candidateFolders, ".SObjGrp", nameContains, includeSourceFolders, logger, forceRescan
        );

        public static ListFiltersResultDto ListViewFilters(
            IReadOnlyList<string> candidateFolders,
            string? nameContains,
            bool includeSourceFolders,
            ILogger logger,
            bool forceRescan = false
        ) => TeklaAttributeFolders.ScanFilters(
            candidateFolders, ".VObjGrp", nameContains, includeSourceFolders, logger, forceRescan
        );

        // `forceRescan: true` bypasses the cached filter list and scans the attribute folders again.
        internal static ListFiltersResultDto ListSelectionFilters(TfsModel.Model model, ILogger logger , bool forceRescan = false) => ListSelectionFilters(GetCandidateFolders(model, logger), nameContains: null, includeSourceFolders: false, logger, forceRescan: forceRescan);
        /// <summary>
        /// Model-based shortcut used by ApplyViewFilter. It passes no name filter and asks for no
        /// source folders, because only the names are needed for the lookup.
        /// </summary>
        private static ListFiltersResultDto ListViewFilters(TfsModel.Model model, ILogger logger , bool forceRescan = false) => ListViewFilters(GetCandidateFolders(model, logger), nameContains: null, includeSourceFolders: false, logger, forceRescan: forceRescan);

        /// <summary>
        /// Any exception from GetInfo is logged at debug level and turned into null, so listing
        /// filters does not fail just because the model path can't be read.
        /// </summary>
        private static string? GetModelPathSafe(TfsModel.Model model, ILogger logger)
        {
            try
            {
                return model.GetInfo()?.ModelPath;
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Model.GetInfo().ModelPath threw; scanning without the model attributes folder.");
                return null;
            }
        }

        /// <summary>
        /// Runs a saved selection filter by name and returns one page of the matching objects. An
        /// unknown name still runs, but it never selects in the model and the result carries a
        /// warning. Three sources are tried in order: a kept scan, an id page, and then a full scan
        /// whose result is kept for later pages.
        /// </summary>
        public static SelectByFilterNameResultDto SelectByFilterName(
            TfsModel.Model model,
            string filterName,
            bool selectInModel,
            int maxResults,
            ILogger logger,
            int offset = 0)
        {
            // Callers may pass the file name with its .SObjGrp extension. The stripped name is
            // what Tekla receives and what the listing is compared against, ignoring case.
            var normalizedName = SelectionFilterValidation.StripKnownExtension(filterName, ".SObjGrp");
            bool isKnownFilter = ListSelectionFilters(model, logger).Filters
                .Any(f => string.Equals(f.Name, normalizedName, StringComparison.OrdinalIgnoreCase));

            // Selection happens only when the caller asked for it and the name was found among the
            // listed filters.
            bool effectiveSelectInModel = selectInModel && isKnownFilter;

            string? warning = isKnownFilter ? null : $"Filter '{normalizedName}' was not found by obdedor_list_filters. Tekla's behaviour for an unknown filter name is not guaranteed by this server (it may match nothing, or something unexpected) -- this call still ran and reports whatever GetObjectsByFilterName returned, but did NOT select/highlight the result in the model view even though selectInModel={(selectInModel ? "true" : "false")}. Re-run once the exact name is confirmed against obdedor_list_filters to select.";

            // The name is upper-cased for the key, so 'Beams' and 'BEAMS' share one kept scan,
            // matching the case-insensitive lookup above.
            var key = KeptScans.KeyFor("obdedor_select_by_filter_name", ModelKey.Of(model), new[] { normalizedName.ToUpperInvariant() });
            // Kept pages and id pages are used only when nothing is to be selected. A selection
            // always comes from the full scan below, which selects every match.
            if (!effectiveSelectInModel
                && ModelObjectPaging.TryKeptPage(model, key, offset, maxResults,
                    out var kept, out var keptSlice, out var keptScan, out var keptMessage))
                return new SelectByFilterNameResultDto(kept, keptScan.Ids.Count,
                    keptSlice.Truncated || keptScan.StopReason != null,
                    Paging.CombineReason(keptSlice, keptScan.StopReason), false, warning,
                    keptSlice.Start, keptSlice.NextOffset, 0, keptMessage);
            // Captured before any scan starts, then handed to both TryIdPage and KeepScan.
            var began = ResumableRuns.Take();
            // A local function, so TryIdPage and the full scan obtain the enumerator the same way.
            // Any Tekla exception becomes an ArgumentException that names the filter and keeps the
            // original message in its text.
            TfsModel.ModelObjectEnumerator IterateFilter()
            {
                try
                {
                    return model.GetModelObjectSelector().GetObjectsByFilterName(normalizedName);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException($"Tekla rejected filter name '{normalizedName}': {ex.Message}");
                }
            }
            // When this path yields a page, the window message and the id-page message are joined
            // with a space, or the non-null one is used alone.
            if (!effectiveSelectInModel
                && ModelObjectPaging.TryIdPage(model, IterateFilter, null, key, began, offset, maxResults,
                    out var windowObjects, out var window, out var windowMessage))
                return new SelectByFilterNameResultDto(windowObjects, window.Total, window.Truncated, window.Reason,
                    false, warning, window.Start, window.NextOffset, 0,
                    window.Message == null ? windowMessage
                        : windowMessage == null ? window.Message : window.Message + " " + windowMessage);

            // Full scan: reads every match up to the limits, then pages the result in memory.
            return WithAutoFetch(() =>
            {
                TfsModel.ModelObjectEnumerator enumerator = IterateFilter();

                var objects = new List<TfsModel.ModelObject>();
                int scanned = 0;
                var stopwatch = Stopwatch.StartNew();
                // Stops at the first of three events: ScanCap objects read, the time budget spent,
                // or the enumerator running dry.
                while (scanned < ScanCap && stopwatch.Elapsed < ScanTimeBudget && enumerator.MoveNext())
                {
                    scanned++;
                    objects.Add(enumerator.Current);
                }
                // Must run straight after the loop, before anything else touches the enumerator,
                // because it probes the enumerator with one more MoveNext.
                var truncatedReason = TruncatedReason(scanned, stopwatch, enumerator);
                int total = objects.Count;
                // Checked on the whole count before paging, so an oversized selection is refused
                // outright instead of selecting a partial set.
                if (effectiveSelectInModel && Paging.SelectionTooLarge(total))
                    throw new ArgumentException(Paging.SelectionRefusal(total));
                // Slices the full list by offset and maxResults. The slice carries the start, the
                // next offset, the truncation flag and the message used in the response.
                var pageObjects = ModelObjectPaging.Page(objects, offset, maxResults, out var slice);
                // The whole list is kept, not just the page, so a later request for the next
                // offset can be served by TryKeptPage without scanning again.
                ModelObjectPaging.KeepScan(key, began, objects, scanned, truncatedReason, slice);
                int selected;
                bool needsPer;
                // Selection covers all scanned objects, not only the returned page. With 12
                // matches and maxResults 5, all 12 are selected while 5 are returned.
                selected = effectiveSelectInModel ? ModelObjectPaging.SelectAll(objects, out needsPer) : 0;
                // Reported as applied only when at least one object was actually selected.
                var selectionApplied = effectiveSelectInModel && selected > 0;
                return new SelectByFilterNameResultDto(pageObjects, total,
                    slice.Truncated || truncatedReason != null, Paging.CombineReason(slice, truncatedReason),
                    selectionApplied, warning, slice.Start, slice.NextOffset, selected, slice.Message);
            });
        }

        /// <summary>
        /// Sets a saved view filter on the active view, or on every visible view when scope is
        /// 'visible'. Any other scope value means the active view.
        /// </summary>
        public static ApplyViewFilterResultDto ApplyViewFilter(TfsModel.Model model, string filterName, string scope, ILogger logger)
        {
            // Callers may include the .VObjGrp extension; the stripped name is what gets looked up
            // and written to each view.
            var normalizedName = SelectionFilterValidation.StripKnownExtension(filterName, ".VObjGrp");

            var viewFilters = ListViewFilters(model, logger);
            bool known = viewFilters.Filters.Any(f => string.Equals(f.Name, normalizedName, StringComparison.OrdinalIgnoreCase));
            if (!known)
            {
                // Scan the filter directories again before refusing, so a refusal reflects the
                // directories' current contents rather than a stale cached list.
                viewFilters = ListViewFilters(model, logger, forceRescan: true);
                known = viewFilters.Filters.Any(f => string.Equals(f.Name, normalizedName, StringComparison.OrdinalIgnoreCase));
            }
            // The refusal lists up to ten close matches, or else the first ten known names with
            // the total count, so the caller can correct the name.
            if (!known)
            {
                var allNames = viewFilters.Filters.Select(f => f.Name).ToList();
                var close = FindCloseMatches(normalizedName, allNames);
                // Example: for 'BEAM' against 'BEAMS' and 'COLUMNS', only 'BEAMS' qualifies
                // (substring), giving 'Closest matches: BEAMS.'
                string suggestion = close.Count > 0
                    ? $"Closest matches: {string.Join(", ", close)}."
                    : $"Known view filters (first {Math.Min(10, allNames.Count)} of {allNames.Count}): {string.Join(", ", allNames.Take(10))}.";
                throw new ArgumentException($"View filter '{normalizedName}' was not found by obdedor_list_filters(kind=view). {suggestion}");
            }

            List<TfsUi.View> targetViews;
            // Compared ignoring case, so 'Visible' also targets all visible views.
            if (string.Equals(scope, "visible", StringComparison.OrdinalIgnoreCase))
            {
                TfsUi.ModelViewEnumerator enumerator = TfsUi.ViewHandler.GetVisibleViews();
                targetViews = new List<TfsUi.View>();
                while (enumerator.MoveNext())
                    targetViews.Add(enumerator.Current);
            }
            else
            {
                var active = TfsUi.ViewHandler.GetActiveView();
                targetViews = active != null ? new List<TfsUi.View> { active } : new List<TfsUi.View>();
            }

            // An empty target list is an error rather than a silent no-op, with a message matched
            // to the scope.
            if (targetViews.Count == 0)
            {
                throw new ArgumentException(string.Equals(scope, "visible", StringComparison.OrdinalIgnoreCase)
                    ? "No views are currently visible in Tekla (ViewHandler.GetVisibleViews() returned none); there is nothing to apply the filter to."
                    : "No active view in Tekla (ViewHandler.GetActiveView() returned null); there is nothing to apply the filter to. Open/activate a model view first, or call again with scope='visible'.");
            }

            var results = new List<ViewFilterModifyResultDto>();
            int modified = 0;
            foreach (var view in targetViews)
            {
                string identifier;
                // The GUID is used only for reporting. If reading it throws, the view is still
                // processed with an empty identifier.
                try { identifier = view.Identifier.GUID.ToString(); }
                catch { identifier = string.Empty; }

                // Each view is handled on its own. A false Modify or an exception is recorded for
                // that view and the loop moves on, so one failing view doesn't stop the rest.
                try
                {
                    view.ViewFilter = normalizedName;
                    bool ok = view.Modify();
                    if (ok) modified++;
                    results.Add(new ViewFilterModifyResultDto(identifier, view.Name, ok, ok ? null : "View.Modify() returned false."));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "obdedor_apply_view_filter: View.Modify() threw for view '{ViewName}'.", view.Name);
                    results.Add(new ViewFilterModifyResultDto(identifier, view.Name, false, ex.Message));
                }
            }

            // modified counts only the views where Modify returned true; results holds one entry
            // per target view.
            return new ApplyViewFilterResultDto(normalizedName, scope, results, modified);
        }

        /// <summary>
        /// A name qualifies when either string contains the other, or when the edit distance is at
        /// most 2, all ignoring case. Queries shorter than three characters get no suggestions.
        /// Names keep their listed order, and at most maxResults are returned.
        /// </summary>
        private static List<string> FindCloseMatches(string query, IReadOnlyList<string> names, int maxResults = 10)
        {
            if (query.Length < 3)
                return new List<string>();

            return names
                .Where(n => n.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                         || query.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0
                         || LevenshteinDistance(n, query) <= 2)
                .Take(maxResults)
                .ToList();
        }

        /// <summary>
        /// Edit distance over upper-cased copies, so case differences cost nothing. dp[i, j] is the
        /// fewest edits that turn the first i characters of a into the first j of b. Examples:
        /// 'BEAM' to 'BEAMS' is 1 (one insertion); 'BEAM' to 'COLUMN' is 5.
        /// </summary>
        internal static int LevenshteinDistance(string a, string b)
        {
            a = a.ToUpperInvariant();
            b = b.ToUpperInvariant();

            var dp = new int[a.Length + 1, b.Length + 1];
            // First column and first row: turning a prefix into an empty string, or the reverse,
            // takes as many edits as the prefix is long.
            for (int i = 0; i <= a.Length; i++) dp[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) dp[0, j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    // Takes the cheapest of a deletion, an insertion, or a substitution; the
                    // substitution costs nothing when the two characters match.
                    dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + cost);
                }
            }

            return dp[a.Length, b.Length];
        }

        #endregion
        #region Selection resolution (assembly/part selection tools)

        // When `selectInModel` is true, the resolved object set -- after the `topLevel` climb and the `mode`
        // reduction -- is pushed into Tekla's model view as a new selection via `ModelObjectSelector.Select`,
        // so the model view highlights whatever was acted on.
        public static SelectAssembliesResultDto SelectAssembliesOrMainParts(TfsModel.Model model, IReadOnlyList<string>? guids, string mode, bool topLevel, bool selectInModel)
        {
            // For each guid: resolve the object, find its assembly, optionally climb to the top,
            // optionally reduce to the main part, then deduplicate. Every failure is added to
            // issues and the loop continues, so one bad guid never stops the batch.
            return WithAutoFetch(() =>
            {
                List<string> effectiveGuids;
                if (guids is not null)
                {
                    // Reuses the caller's list when it is already a List<string>, otherwise copies
                    // it with ToList.
                    effectiveGuids = guids as List<string> ?? guids.ToList();
                }
                else
                {
                    // Uses the selection currently in the Tekla model view, capped so that an oversized
                    // selection is refused rather than piling up an unbounded result.
                    effectiveGuids = new List<string>();
                    var selectedEnumerator = new TfsUi.ModelObjectSelector().GetSelectedObjects();
                    // Reads at most 10,001 objects, because one past the limit is enough to know
                    // the selection is too large without reading all of it. Example: 10,000
                    // selected objects pass; 10,001 are refused below.
                    while (effectiveGuids.Count <= 10000 && selectedEnumerator.MoveNext())
                    {
                        effectiveGuids.Add(selectedEnumerator.Current.Identifier.GUID.ToString());
                    }
                    if (effectiveGuids.Count == 0)
                        throw new ArgumentException("No guids were given, and nothing is currently selected in the Tekla model view.");
                    if (effectiveGuids.Count > 10000)
                        throw new ArgumentException($"The current selection has more than {10000} objects; narrow the selection " +
                            "first, or pass explicit guids in smaller batches.");
                }

                var resolved = new List<ObjectSummaryDto>();
                var issues = new List<AssemblyResolutionIssueDto>();
                var seenIds = new HashSet<int>();
                // Only the deduplicated resolved outputs (mode + topLevel already applied) are pushed
                // into the selection; unresolved guids never reach the model view.
                var toSelect = new ArrayList();

                foreach (var guid in effectiveGuids)
                {
                    // When Resolve returns null, the message it leaves in resolveError is recorded
                    // as the issue for this guid.
                    var modelObject = ModelEditOperations.Resolve(model, guid, out var resolveError);
                    if (modelObject is null)
                    {
                        issues.Add(new AssemblyResolutionIssueDto(guid, resolveError!));
                        continue;
                    }

                    // `guid` can point at either a part or an assembly directly. An assembly is taken as is;
                    // anything else is asked for the assembly it belongs to.
                    TfsModel.Assembly? assembly;
                    try
                    {
                        assembly = (modelObject as TfsModel.Assembly)
                            ?? (modelObject as TfsModel.IAssemblable)?.GetAssembly();
                    }
                    catch (Exception ex)
                    {
                        issues.Add(new AssemblyResolutionIssueDto(guid, $"GetAssembly() threw: {ex.Message}"));
                        continue;
                    }

                    if (assembly is null)
                    {
                        // The message distinguishes an assemblable object that has no assembly
                        // from an object type that can't have one at all.
                        var reason = modelObject is TfsModel.IAssemblable
                            ? "No assembly found for this object."
                            : $"Object type {modelObject.GetType().Name} cannot belong to an assembly (does not implement IAssemblable).";
                        issues.Add(new AssemblyResolutionIssueDto(guid, reason));
                        continue;
                    }

                    // With topLevel false, the directly owning assembly is used. With topLevel
                    // true, the climb below replaces it with the outermost one.
                    if (topLevel)
                    {
                        // Keeps climbing until an assembly reports no parent, or itself, as its parent.
                        // `seenAssemblyIds` guards against a climb that loops back to an assembly already
                        // visited, which would otherwise never end.
                        var seenAssemblyIds = new HashSet<int> { assembly.Identifier.ID };
                        bool climbCycled = false;
                        while (true)
                        {
                            TfsModel.Assembly? parent;
                            try { parent = assembly.GetAssembly(); }
                            catch (Exception ex)
                            {
                                issues.Add(new AssemblyResolutionIssueDto(guid, $"Climbing to the top-level assembly threw: {ex.Message}"));
                                // A throwing climb also sets climbCycled, so this guid is skipped
                                // rather than reported from a partial climb.
                                climbCycled = true;
                                break;
                            }
                            // Example: part, then sub-assembly 7, then assembly 3, whose
                            // GetAssembly returns null or 3 itself; the loop stops with assembly
                            // 3.
                            if (parent is null || parent.Identifier.ID == assembly.Identifier.ID)
                                break;
                            if (!seenAssemblyIds.Add(parent.Identifier.ID))
                            {
                                issues.Add(new AssemblyResolutionIssueDto(guid, $"Climbing to the top-level assembly detected a cycle " +
                                    $"(GetAssembly() looped back to an assembly already seen on this climb); skipped rather than risk an infinite loop."));
                                climbCycled = true;
                                break;
                            }
                            assembly = parent;
                        }
                        if (climbCycled)
                            continue;
                    }

                    TfsModel.ModelObject output;
                    // 'main_part' in any case yields the assembly's main object; any other mode
                    // value yields the assembly itself.
                    if (string.Equals(mode, "main_part", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var mainObject = assembly.GetMainObject();
                            if (mainObject is null)
                            {
                                issues.Add(new AssemblyResolutionIssueDto(guid, "Assembly has no main object (GetMainObject() returned null)."));
                                continue;
                            }
                            output = mainObject;
                        }
                        catch (Exception ex)
                        {
                            issues.Add(new AssemblyResolutionIssueDto(guid, $"GetMainObject() threw: {ex.Message}"));
                            continue;
                        }
                    }
                    else
                    {
                        output = assembly;
                    }

                    // Deduplicates by model object ID, so two parts of the same assembly produce
                    // one entry. The first guid that reaches an object fixes its place in the
                    // order.
                    if (seenIds.Add(output.Identifier.ID))
                    {
                        resolved.Add(ObjectSummaries.From(output));
                        if (selectInModel) toSelect.Add(output);
                    }
                }

                bool selectionApplied = false;
                // Select is called at most once, with every deduplicated output, and only when
                // there is something to select; otherwise selectionApplied stays false.
                if (selectInModel && toSelect.Count > 0)
                    selectionApplied = new TfsUi.ModelObjectSelector().Select(toSelect);

                return new SelectAssembliesResultDto(resolved, resolved.Count, issues, selectionApplied);
            });
        }

        #endregion
        #region Advanced filter (expression builder tool)

        /// <summary>
        /// Builds a Tekla filter expression from the normalized query, scans the model with it and
        /// returns one page. It follows the same kept-scan and full-scan flow as SelectByFilterName
        /// but has no id-page step. The result also reports how many objects were read, which can
        /// exceed the total when the type check drops some.
        /// </summary>
        public static AdvancedFilterResultDto RunAdvancedFilter(TfsModel.Model model, SelectionFilterValidation.NormalizedQuery query, bool selectInModel, int maxResults, int offset = 0)
        {
            // QueryKey gives two queries that can only produce the same result the same kept scan.
            var key = KeptScans.KeyFor("obdedor_advanced_filter", ModelKey.Of(model), QueryKey(query));
            if (!selectInModel
                && ModelObjectPaging.TryKeptPage(model, key, offset, maxResults,
                    out var kept, out var keptSlice, out var keptScan, out var keptMessage))
                return new AdvancedFilterResultDto(kept, keptScan.Ids.Count, keptScan.Scanned,
                    keptSlice.Truncated || keptScan.StopReason != null,
                    Paging.CombineReason(keptSlice, keptScan.StopReason), false,
                    keptSlice.Start, keptSlice.NextOffset, 0, keptMessage);
            var began = ResumableRuns.Take();
            return WithAutoFetch(() =>
            {
                var expression = BuildQueryExpression(query);

                TfsModel.ModelObjectEnumerator enumerator;
                try
                {
                    // Any exception while starting the query is rethrown as an ArgumentException
                    // carrying Tekla's message.
                    enumerator = TeklaFilterFile.GetObjectsByFilterSafely(model.GetModelObjectSelector(), expression);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Tekla rejected the generated filter expression: " + ex.Message);
                }

                // When the object type has an entry in TeklaObjectTypes.Map, each object read is
                // also checked against that type. Without an entry, every object the filter
                // returns is kept.
                if (!TeklaObjectTypes.Map.TryGetValue(query.ObjectType, out var objectTypeValue))
                    objectTypeValue = null;

                var objects = new List<TfsModel.ModelObject>();
                int scanned = 0;
                var stopwatch = Stopwatch.StartNew();

                while (scanned < ScanCap && stopwatch.Elapsed < ScanTimeBudget && enumerator.MoveNext())
                {
                    scanned++;
                    var current = enumerator.Current;
                    if (objectTypeValue == null || objectTypeValue.IsInstanceOfType(current))
                        objects.Add(current);
                }

                var truncatedReason = TruncatedReason(scanned, stopwatch, enumerator);
                int total = objects.Count;
                if (selectInModel && Paging.SelectionTooLarge(total))
                    throw new ArgumentException(Paging.SelectionRefusal(total));
                var pageObjects = ModelObjectPaging.Page(objects, offset, maxResults, out var slice);
                ModelObjectPaging.KeepScan(key, began, objects, scanned, truncatedReason, slice);
                int selected;
                bool needsPer;
                selected = selectInModel ? ModelObjectPaging.SelectAll(objects, out needsPer) : 0;
                return new AdvancedFilterResultDto(pageObjects, total, scanned,
                    slice.Truncated || truncatedReason != null, Paging.CombineReason(slice, truncatedReason),
                    selectInModel && selected > 0, slice.Start, slice.NextOffset, selected, slice.Message);
            });
        }

        // The query identity that can actually produce a different result: object type, the AND/OR
        // combination, every group's combination, and every condition down to its resolved kind.
        internal static IEnumerable<string> QueryKey(SelectionFilterValidation.NormalizedQuery query)
        {
            // The object type is upper-cased, so 'beam' and 'BEAM' map to the same key.
            yield return query.ObjectType.ToUpperInvariant();
            yield return query.CombineOr ? "OR" : "AND";
            foreach (var group in query.Groups)
            {
                // Group markers open and close around each group's conditions, so moving a
                // condition into another group produces a different key.
                yield return group.Or ? "(OR" : "(AND";
                foreach (var c in group.Conditions)
                    yield return string.Join("\u001e", c.Field, c.Operator, c.Value,
                        c.IsNumeric ? "n" : "s",
                        c.IsUda ? "u" : c.IsReport ? "r" : "f",
                        c.AttributeName);
                yield return ")";
            }
        }

        /// <summary>
        /// Result shape: the object-type test AND the combined groups. Groups are joined with OR
        /// when CombineOr is set, and each group joins its own conditions with its own operator.
        /// Example: groups (A or B) and (C) combined with AND become TYPE = PART AND ((A OR B) AND
        /// C).
        /// </summary>
        private static TfsFiltering.FilterExpression BuildQueryExpression(SelectionFilterValidation.NormalizedQuery query)
        {
            var groupExpressions = query.Groups
                .Select(g => BuildGroupExpression(query.ObjectType, g))
                .ToList();

            var combined = Wrap(groupExpressions, query.CombineOr);

            var objectTypeExpression = BuildObjectTypeExpression(query.ObjectType);

            return Wrap(
                new TfsFiltering.FilterExpression[] { objectTypeExpression, combined },
                or: false);
        }

        private static TfsFiltering.BinaryFilterExpression BuildObjectTypeExpression(string objectType)
        {
            // Only ASSEMBLY, ignoring case, maps to the assembly type; every other value filters
            // for parts.
            var value = string.Equals(objectType, "ASSEMBLY", StringComparison.OrdinalIgnoreCase)
                ? TfsDatabaseTypes.ASSEMBLY
                : TfsDatabaseTypes.PART;

            return new TfsFiltering.BinaryFilterExpression(
                new ObjectFilterExpressions.Type(),
                TfsFiltering.NumericOperatorType.IS_EQUAL,
                new TfsFiltering.NumericConstantFilterExpression(value));
        }

        private static TfsFiltering.FilterExpression BuildGroupExpression(string objectType, SelectionFilterValidation.NormalizedGroup group)
        {
            var conditionExpressions = group.Conditions
                .Select(c => BuildConditionExpression(objectType, c))
                .ToList<TfsFiltering.FilterExpression>();

            return Wrap(conditionExpressions, group.Or);
        }

        /// <summary>
        /// Joins items into one collection expression, where every item but the last carries the
        /// operator linking it to the next. A single item is returned as is, and an empty list
        /// gives an empty collection. Example: three items with or=true become A OR, B OR, C.
        /// </summary>
        private static TfsFiltering.FilterExpression Wrap(IReadOnlyList<TfsFiltering.FilterExpression> items, bool or)
        {
            if (items.Count == 1) return items[0];

            var collection = new TfsFiltering.BinaryFilterExpressionCollection();
            var op = or ? TfsFiltering.BinaryFilterOperatorType.BOOLEAN_OR : TfsFiltering.BinaryFilterOperatorType.BOOLEAN_AND;
            for (int i = 0; i < items.Count; i++)
            {
                if (i < items.Count - 1)
                    collection.Add(new TfsFiltering.BinaryFilterExpressionItem(items[i], op));
                else
                    collection.Add(new TfsFiltering.BinaryFilterExpressionItem(items[i]));
            }

            return collection;
        }

        private static TfsFiltering.BinaryFilterExpression BuildConditionExpression(string objectType, SelectionFilterValidation.NormalizedCondition condition)
        {
            // Decides whether name and custom fields use assembly or part attribute expressions.
            var isAssembly = string.Equals(objectType, "ASSEMBLY", StringComparison.OrdinalIgnoreCase);

            if (condition.IsNumeric)
            {
                // Named fields are matched first, so 'class' and 'phase' use their part
                // expressions even when the condition is also marked UDA or report, and for either
                // object type.
                TfsFiltering.NumericFilterExpression left = condition.Field.ToLowerInvariant() switch
                {
                    "class" => new PartFilterExpressions.Class(),
                    "phase" => new PartFilterExpressions.Phase(),
                    _ when condition.IsUda => isAssembly
                        ? new AssemblyFilterExpressions.CustomNumber(condition.AttributeName)
                        : new PartFilterExpressions.CustomNumber(condition.AttributeName),
                    _ when condition.IsReport => new TemplateFilterExpressions.CustomNumber(condition.AttributeName),
                    _ => throw new ArgumentException($"Unsupported numeric field '{condition.Field}'."),
                };

                // Parsed with the invariant culture, so '2.5' means two and a half on any machine.
                // A non-numeric value throws FormatException here.
                var number = double.Parse(condition.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                return new TfsFiltering.BinaryFilterExpression(
                    left,
                    NumericOperatorFor(condition.Operator),
                    new TfsFiltering.NumericConstantFilterExpression(number, System.Globalization.CultureInfo.InvariantCulture));
            }

            // For string fields, name follows the object type, while profile, material and finish
            // always use part expressions.
            TfsFiltering.StringFilterExpression stringLeft = condition.Field.ToLowerInvariant() switch
            {
                "name" => isAssembly ? new AssemblyFilterExpressions.Name() : new PartFilterExpressions.Name(),
                "profile" => new PartFilterExpressions.Profile(),
                "material" => new PartFilterExpressions.Material(),
                "finish" => new PartFilterExpressions.Finish(),
                _ when condition.IsUda => isAssembly
                    ? new AssemblyFilterExpressions.CustomString(condition.AttributeName)
                    : new PartFilterExpressions.CustomString(condition.AttributeName),
                _ when condition.IsReport => new TemplateFilterExpressions.CustomString(condition.AttributeName),
                _ => throw new ArgumentException($"Unsupported string field '{condition.Field}'."),
            };

            return new TfsFiltering.BinaryFilterExpression(
                stringLeft,
                StringOperatorFor(condition.Operator),
                new TfsFiltering.StringConstantFilterExpression(condition.Value));
        }

        /// <summary>
        /// Operator names are compared ignoring case, and any name not listed throws
        /// ArgumentException.
        /// </summary>
        private static TfsFiltering.StringOperatorType StringOperatorFor(string op) => op.ToLowerInvariant() switch
        {
            "equals" => TfsFiltering.StringOperatorType.IS_EQUAL,
            "notequals" => TfsFiltering.StringOperatorType.IS_NOT_EQUAL,
            "contains" => TfsFiltering.StringOperatorType.CONTAINS,
            "notcontains" => TfsFiltering.StringOperatorType.NOT_CONTAINS,
            "startswith" => TfsFiltering.StringOperatorType.STARTS_WITH,
            "notstartswith" => TfsFiltering.StringOperatorType.NOT_STARTS_WITH,
            "endswith" => TfsFiltering.StringOperatorType.ENDS_WITH,
            "notendswith" => TfsFiltering.StringOperatorType.NOT_ENDS_WITH,
            _ => throw new ArgumentException($"Unknown string operator '{op}'."),
        };

        /// <summary>
        /// Short numeric operator names, compared ignoring case. Any other name throws
        /// ArgumentException.
        /// </summary>
        private static TfsFiltering.NumericOperatorType NumericOperatorFor(string op) => op.ToLowerInvariant() switch
        {
            "eq" => TfsFiltering.NumericOperatorType.IS_EQUAL,
            "ne" => TfsFiltering.NumericOperatorType.IS_NOT_EQUAL,
            "lt" => TfsFiltering.NumericOperatorType.SMALLER_THAN,
            "le" => TfsFiltering.NumericOperatorType.SMALLER_OR_EQUAL,
            "gt" => TfsFiltering.NumericOperatorType.GREATER_THAN,
            "ge" => TfsFiltering.NumericOperatorType.GREATER_OR_EQUAL,
            _ => throw new ArgumentException($"Unknown numeric operator '{op}'."),
        };

        /// <summary>
        /// Returns null when the scan ended on its own, or 'object cap' or 'time budget' when more
        /// objects remained. Each check costs one extra MoveNext, which is why it runs once, after
        /// the loop. Example: a filter yielding exactly 5,000,000 objects stops at the cap, the
        /// probe finds nothing, and the result counts as complete.
        /// </summary>
        private static string? TruncatedReason(int scanned, Stopwatch stopwatch, TfsModel.ModelObjectEnumerator enumerator)
        {
            if (scanned >= ScanCap)
            {
                // Only reported truncated if the enumerator actually still had more to give, rather than being coincidentally at the cap afterwards.
                return enumerator.MoveNext() ? $"object cap" : null;
            }
            // Time is checked only once the cap has not been hit, and counts only if the probe
            // finds another object.
            if (stopwatch.Elapsed >= ScanTimeBudget && enumerator.MoveNext())
                return "time budget";
            return null;
        }

        #endregion

        // Runs a model scan inside the auto-fetch scope, so related objects are fetched up front
        // instead of through per-property round-trips.
        private static T WithAutoFetch<T>(Func<T> scan)
        {
            // The using block ends the auto-fetch scope whether scan returns or throws.
            using (ModelAutoFetch.On()) return scan();
        }
    }
}

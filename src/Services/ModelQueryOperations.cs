using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Filtering;
using Tekla.Structures.Filtering.Categories;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    // The model-wide read operations behind obdedor_list_object_types, obdedor_filter_objects, obdedor_get_selection_summary,
    // obdedor_get_quantity_takeoff and the bulk obdedor_get_properties call: what is in this model, which objects match a
    // criterion, what the current selection holds and what it weighs.
    //
    // Model-wide enumeration is walked once per pass: counting, matching and (for filter) collecting the matches as it goes,
    // bounded by ScanCap and ScanTimeBudget.
    public static class ModelQueryOperations
    {
        // Hard ceiling on enumerated objects. A complex model can hold millions of objects; the cap keeps a filter or
        // selection over one from running unbounded. Scans that hit it report Truncated with the reason.
        public const int ScanCap = 5_000_000;

        // GetPropertiesBulk limit: a GUID names exactly one object, so the batch is bounded by the caller's list, not by
        // a model scan, while the response stays bounded.
        public const int BulkGuidCap = 1000;

        // obdedor_filter_objects maxResults bounds and default.
        public const int MaxResultsMin = 1;
        public const int MaxResultsMax = 1000;
        public const int MaxResultsDefault = 200;
        // obdedor_get_selection_summary sampleSize bounds and default.
        public const int SampleSizeMin = 1;
        public const int SampleSizeMax = 200;
        public const int SampleSizeDefault = 20;

        // Number of parts whose weights the selection summary reads in one batch.
        private const int WeightBatch = 10000;

        // Wall-clock budget for scanning loops: a complex model can hold up to ScanCap objects, which is far too slow for
        // a single unbounded walk. Every loop below stops when its budget runs out and reports Truncated with the reason;
        // the count caps stay as they are.
        public static readonly TimeSpan ScanTimeBudget = TimeSpan.FromSeconds(60);

        // obdedor_get_quantity_takeoff bounds and defaults. maxGroups caps the number of aggregated groups returned after the
        // scan; a model with more distinct group combinations reports Truncated=true on the takeoff itself.
        public const int MaxGroupsMin = 1;
        public const int MaxGroupsMax = 5000;
        public const int MaxGroupsDefault = 500;

        // Separator between the field values of a takeoff group key.
        private const string GroupKeySeparator = "\u001F";

        // Default quantity report properties the bulk reader returns when the caller names none.
        private static readonly string[] DefaultQuantityReportProperties = { "WEIGHT", "LENGTH", "AREA", "VOLUME" };

        // GroupBy default for the takeoff: profile × material is the familiar steel takeoff grain.
        private static readonly string[] DefaultGroupByFields = { "profile", "material" };

        // The groupBy fields the takeoff accepts.
        public static IEnumerable<string> KnownGroupByFields { get; } = new[] { "profile", "material", "class", "name", "finish", "assemblyPosition", "partPosition" };

        // Position groupBy fields map to the Tekla report properties that hold the part's numbering marks.
        private static readonly Dictionary<string, string> PositionGroupByFields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["assemblyPosition"] = "ASSEMBLY_POS",
            ["partPosition"] = "PART_POS",
        };

        // The Tekla object type names accepted by obdedor_filter_objects' objectType filter, taken from the one registry
        // (TeklaObjectTypeNames.Known). The enumerator resolves objectType through TeklaObjectTypes.Map; ResolveTypeFilter
        // throws on an unknown type.
        public static IEnumerable<string> KnownObjectTypes => TeklaObjectTypeNames.Known;

        /// <summary>
        /// Clamps into [min, max]. For example, ClampInt(0, 1, 1000) gives 1 and ClampInt(5000, 1,
        /// 1000) gives 1000.
        /// </summary>
        public static int ClampInt(int value, int min, int max) => value < min ? min : (value > max ? max : value);

        // Assemble the composed filter from the raw tool parameters. A whitespace-only objectType means "not supplied".
        public static PartCriteria BuildCriteria(string objectType, string name, string nameOperator,
            string profile, string profileOperator, string material, string materialOperator,
            string partClass, string classOperator, string finish, string finishOperator)
        {
            return new PartCriteria(
                ObjectType: string.IsNullOrWhiteSpace(objectType) ? null : objectType,
                Name: new Criterion(name, NormalizeOperator(nameOperator)),
                Profile: new Criterion(profile, NormalizeOperator(profileOperator)),
                Material: new Criterion(material, NormalizeOperator(materialOperator)),
                Class: new Criterion(partClass, NormalizeOperator(classOperator)),
                Finish: new Criterion(finish, NormalizeOperator(finishOperator)));
        }

        // Unknown object type names redirect to a tool that counts them. Property criteria apply to part types only;
        // a bolt group with property criteria is redirected to obdedor_find_bolt_groups.
        public static void ValidateFilterObjectType(PartCriteria criteria)
        {
            string typeName = criteria.ObjectType;
            // An empty objectType means every part, so there is nothing to check.
            if (string.IsNullOrEmpty(typeName)) return;
            if (!TeklaObjectTypeNames.Known.Contains(typeName))
                throw new ArgumentException($"Unknown object type '{typeName}'. {TeklaObjectTypeNames.Redirect(typeName)}" +
                    $"Known types: {string.Join(", ", TeklaObjectTypeNames.Known)}");
            // This is checked before the generic part-type rule so that a bolt group gets its
            // specific redirect message.
            if (criteria.HasAnyPropertyCriterion && string.Equals(typeName.Trim(), "BOLT_GROUP", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Property criteria (name/profile/material/class/finish) apply to parts only; a bolt group has none of " +
                    "them. To find bolt groups by size, standard, tolerance, site/workshop, bolt count, hole type or the parts they bolt " +
                    "(partName, partProfile), and to count, list or select them over the whole model, use obdedor_find_bolt_groups.");
            if (criteria.HasAnyPropertyCriterion && !TeklaObjectTypeNames.PartTypes.Contains(typeName))
                throw new ArgumentException($"Property criteria (name/profile/material/class/finish) apply to parts only: " +
                    $"{string.Join(", ", TeklaObjectTypeNames.PartTypes)}. '{typeName}' is not a part type — drop the property criteria, or " +
                    $"use objectType=PART (or a specific part type).");
        }

        // obdedor_get_quantity_takeoff's objectType handling: part types only — the report properties a takeoff aggregates
        // (WEIGHT/LENGTH/AREA/VOLUME) belong to parts. Unknown types redirect via TeklaObjectTypeNames.Redirect.
        public static void ValidateTakeoffObjectType(PartCriteria criteria)
        {
            string typeName = criteria.ObjectType;
            if (string.IsNullOrEmpty(typeName)) return;
            if (!TeklaObjectTypeNames.Known.Contains(typeName))
                throw new ArgumentException($"Unknown object type '{typeName}'. {TeklaObjectTypeNames.Redirect(typeName)}" +
                    $"Known types: {string.Join(", ", TeklaObjectTypeNames.Known)}");
            // The takeoff rejects any non-part type, even without property criteria, because it
            // only totals part quantities.
            if (!TeklaObjectTypeNames.PartTypes.Contains(typeName))
                throw new ArgumentException($"obdedor_get_quantity_takeoff only aggregates parts; objectType must be one of: " +
                    $"{string.Join(", ", TeklaObjectTypeNames.PartTypes)}. Got '{typeName}'.");
        }

        private static string NormalizeOperator(string op)
        {
            // A null operator means equals. Matching ignores case and surrounding spaces, and the
            // result is one of the four canonical names that the filter code switches on.
            switch ((op ?? "equals").Trim().ToLowerInvariant())
            {
                case "equals":
                case "eq":
                case "==":
                case "=":
                    return "equals";
                case "ne":
                case "notequal":
                case "notequals":
                case "!=":
                    return "notequals";
                case "contains":
                    return "contains";
                case "startswith":
                case "starts_with":
                case "starts-with":
                    return "startswith";
                default:
                    throw new ArgumentException($"Unknown operator '{op}'. Use one of: equals, contains, startsWith, notEquals.");
            }
        }

        public static FilterResultDto FilterObjects(Model model, PartCriteria criteria, bool selectInModel, int maxResults, int offset = 0)
        {
            // A follow-up page is served from the previous scan's kept match list with no walk at all. selectInModel always
            // re-scans so the current selection matches the reported matchCount.
            string key = KeptScans.KeyFor("obdedor_filter_objects", ModelKey.Of(model), new[] { criteria.ToString() });
            Type typeFilter = ResolveTypeFilter(criteria);
            // The same type test is handed to the paging helpers so kept or identifier pages apply
            // objectType exactly as the scan does.
            Func<ModelObject, bool> typeMatch = typeFilter == null ? (Func<ModelObject, bool>)null : typeFilter.IsInstanceOfType;
            List<ObjectSummaryDto> keptPage;
            PageSlice keptSlice;
            KeptScans.Scan keptScan;
            string note;
            // A kept page is served only when nothing is to be selected. Otherwise the selection
            // would be made from a stale list. The returned total and scanned values come from the
            // kept scan, not from this call.
            if (!selectInModel && ModelObjectPaging.TryKeptPage(model, key, offset, maxResults, out keptPage, out keptSlice, out keptScan, out note, typeMatch))
                return new FilterResultDto(keptPage, keptScan.Ids.Count, keptScan.Scanned, keptSlice.Truncated || keptScan.StopReason != null,
                    Paging.CombineReason(keptSlice, keptScan.StopReason), keptSlice.Start, keptSlice.NextOffset, 0, note);

            // Criteria-free passes without selection take the identifier page route over a type search; when it declines,
            // the full scan below runs.
            ResumableRuns.Stamp began = ResumableRuns.Take();
            List<ObjectSummaryDto> twinNamed;
            PageSlice twinSlice;
            string twinNote;
            // This shortcut applies only when no property criteria are set. When there is no
            // objectType, it lists Part, matching what BuildEnumerator would walk.
            if (!selectInModel && !criteria.HasAnyPropertyCriterion &&
                ModelObjectPaging.TryIdPage(model, () => model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeFilter ?? typeof(Part) }), typeMatch, key, began, offset, maxResults,
                    out twinNamed, out twinSlice, out twinNote))
                return new FilterResultDto(twinNamed, twinSlice.Total, twinSlice.Total, twinSlice.Truncated, twinSlice.Reason, twinSlice.Start, twinSlice.NextOffset, 0,
                    twinSlice.Message == null ? twinNote : (twinNote == null ? twinSlice.Message : twinSlice.Message + " " + twinNote));

            return WithAutoFetch(() => ScanAndPage(model, criteria, selectInModel, maxResults, offset, key, began));
        }

        // The scan-and-page tail of FilterObjects: walks once, keeps the matches for follow-up pages and, when asked,
        // selects every match in the model.
        private static FilterResultDto ScanAndPage(Model model, PartCriteria criteria, bool selectInModel, int maxResults, int offset, string key, ResumableRuns.Stamp began)
        {
            (ModelObjectEnumerator enumerator, Type typeFilter) = BuildEnumerator(model, criteria);
            var collected = new List<ModelObject>();
            (int scanned, _, bool truncated, string stopReason) = Scan(enumerator, typeFilter, criteria, collected.Add);
            // The size check runs before the scan is kept and before anything is selected. A
            // refused selection leaves the model selection untouched and keeps no scan for paging.
            if (selectInModel && Paging.SelectionTooLarge(collected.Count))
                throw new ArgumentException(Paging.SelectionRefusal(collected.Count));
            PageSlice slice;
            List<ObjectSummaryDto> page = ModelObjectPaging.Page(collected, offset, maxResults, out slice);
            ModelObjectPaging.KeepScan(key, began, collected, scanned, stopReason, slice);

            // Select ALL matches the scan walked in one pass, not just the page — otherwise a maxResults cap would leave
            // matches beyond the cap deselected while the summary reports them all; if the walk stopped early the partial
            // set is still selected and reported as not exhaustive.
            int selected = selectInModel ? ModelObjectPaging.SelectAll(collected, out _) : 0;

            // Truncated is set if either the walk stopped early or the page does not reach the end
            // of the matches.
            return new FilterResultDto(page, collected.Count, scanned, truncated || slice.Truncated, Paging.CombineReason(slice, stopReason), slice.Start, slice.NextOffset, selected, slice.Message);
        }

        // Runs a model-wide scan with automatic fetching switched on for its duration.
        internal static T WithAutoFetch<T>(Func<T> scan)
        {
            // The scope ends when the scan returns, so everything that needs fetched data,
            // including the weight reads, must happen inside the delegate.
            using (ModelAutoFetch.On())
                return scan();
        }

        // Scope notice text for the takeoff response. A selection of one or two parts leads with an explicit warning that
        // the totals are not the model's.
        public static string ScopeNoticeText(string normalizedScope, int partCount)
        {
            // The count is formatted with the invariant culture so the notice reads the same on
            // any system locale.
            string noun = partCount == 1 ? "1 part" : partCount.ToString(CultureInfo.InvariantCulture) + " parts";
            switch (normalizedScope)
            {
                case "all":
                    return "scope: all - " + noun + " in the whole model.";
                // Only a selection of one or two parts gets the warning. Zero parts gets the
                // ordinary selected notice.
                case "selected" when partCount <= 2:
                    return "ONLY " + noun + " " + (partCount == 1 ? "is" : "are") + " selected, so these totals are NOT the model's: " +
                           "scope: selected - " + noun + " (the Tekla selection); use scope=all for the whole model.";
                case "selected":
                    return "scope: selected - " + noun + " (the Tekla selection); use scope=all for the whole model.";
                default:
                    return "scope: filter - " + noun + " matching the criteria; use scope=all for the whole model.";
            }
        }

        // obdedor_get_quantity_takeoff: totals WEIGHT/LENGTH/AREA/VOLUME of the parts in scope (the selection, the whole
        // model, or the filter criteria) and aggregates them into groups by the requested fields, largest groups first.
        public static QuantityTakeoffDto GetQuantityTakeoff(Model model, string scope, PartCriteria criteria, IReadOnlyList<string> groupBy, int maxGroups)
        {
            var fields = new List<string>();
            // An empty or null groupBy falls back to profile × material. Each field is mapped to
            // its canonical spelling, whatever case was given, and repeats are dropped. For
            // example, "Profile, profile" yields one field.
            foreach (string requested in (groupBy == null || groupBy.Count == 0) ? DefaultGroupByFields : groupBy)
            {
                string trimmed = (requested ?? string.Empty).Trim();
                string field = KnownGroupByFields.FirstOrDefault(k => string.Equals(k, trimmed, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"Unknown groupBy field '{trimmed}'. Use one or more of: {string.Join(", ", KnownGroupByFields)}.");
                if (!fields.Contains(field))
                    fields.Add(field);
            }
            List<string> markProperties = fields.Where(PositionGroupByFields.ContainsKey).Select(f => PositionGroupByFields[f]).ToList();
            // Passing null instead of an empty list tells the rest of the method that no mark
            // properties are needed, which skips the numbering check and the mark reads.
            ArrayList markPropertyList = markProperties.Count > 0 ? new ArrayList(markProperties) : null;

            string normalizedScope = scope.Trim().ToLowerInvariant();
            if (normalizedScope != "selected" && normalizedScope != "all" && normalizedScope != "filter")
                throw new ArgumentException($"Unknown scope '{normalizedScope}'. Use one of: selected, all, filter.");

            return WithAutoFetch(() =>
            {
                ModelObjectEnumerator enumerator;
                Type typeFilter = null;
                PartCriteria scanCriteria = PartCriteria.None;
                switch (normalizedScope)
                {
                    case "selected":
                        // The selection scope ignores the criteria and the object type. Non-parts
                        // in the selection are walked but dropped below, so they count as scanned
                        // but not as parts.
                        enumerator = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                        break;
                    case "all":
                        enumerator = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(Part) });
                        break;
                    default:
                        (enumerator, typeFilter) = BuildEnumerator(model, criteria);
                        scanCriteria = criteria;
                        break;
                }

                var notes = new List<string>();
                if (markPropertyList != null)
                {
                    try
                    {
                        // The check runs only when grouping by a position mark. A failure to read
                        // the numbering state becomes a note rather than failing the takeoff.
                        if (!Operation.IsNumberingUpToDateAll())
                            notes.Add("Numbering is NOT up to date, so the position marks used for grouping may be stale or missing: run obdedor_run_numbering first and take the quantities again.");
                    }
                    catch (Exception ex)
                    {
                        notes.Add("Whether numbering is up to date could not be read (" + ex.Message + "); position marks are only reliable after numbering.");
                    }
                }

                int unnumbered = 0;
                var groups = new Dictionary<string, GroupAccumulator>();
                int partCount = 0;
                double totalWeight = 0.0;
                double totalLength = 0.0;
                double totalArea = 0.0;
                double totalVolume = 0.0;
                int partsWithUnread = 0;
                var unreadCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                var collected = new List<Part>();
                (int scanned, _, bool truncated, string stopReason) = Scan(enumerator, typeFilter, scanCriteria, obj =>
                {
                    // Only Part instances are collected, so a filter on a non-part type yields no
                    // parts.
                    if (obj is Part found)
                        collected.Add(found);
                });

                var ids = collected.Select(p => p.Identifier).ToList();
                // Each property is read as one list aligned by index with collected, so weights[i]
                // belongs to collected[i].
                var weights = DesignLearnOperations.Doubles(model, collected, ids, "WEIGHT");
                var lengths = DesignLearnOperations.Doubles(model, collected, ids, "LENGTH");
                var areas = DesignLearnOperations.Doubles(model, collected, ids, "AREA");
                var volumes = DesignLearnOperations.Doubles(model, collected, ids, "VOLUME");
                var marks = markProperties.Select(m => DesignLearnOperations.Strings(model, collected, ids, m)).ToList();

                for (int i = 0; i < collected.Count; i++)
                {
                    Part part = collected[i];
                    bool anyUnread = false;
                    // A property counts as unread when it is missing, NaN or infinite. A part with
                    // several unread properties adds one to partsWithUnread but one to each
                    // property's count.
                    foreach ((string property, double? value) in new[] { ("WEIGHT", weights[i]), ("LENGTH", lengths[i]), ("AREA", areas[i]), ("VOLUME", volumes[i]) })
                    {
                        if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
                            continue;
                        anyUnread = true;
                        unreadCounts[property] = unreadCounts.TryGetValue(property, out int n) ? n + 1 : 1;
                    }
                    if (anyUnread)
                        partsWithUnread++;

                    double weight = Finite(weights[i]);
                    double length = Finite(lengths[i]);
                    double area = Finite(areas[i]);
                    double volume = Finite(volumes[i]);
                    partCount++;
                    totalWeight += weight;
                    totalLength += length;
                    totalArea += area;
                    totalVolume += volume;

                    Hashtable markValues = null;
                    if (marks.Count > 0)
                    {
                        var values = new Hashtable();
                        for (int m = 0; m < markProperties.Count; m++)
                            values[markProperties[m]] = marks[m][i];
                        // A part missing any requested mark counts once as unnumbered. It is still
                        // grouped, under an empty value for that mark.
                        if (markProperties.Any(m => string.IsNullOrWhiteSpace(values[m] as string)))
                            unnumbered++;
                        markValues = values;
                    }

                    string key = BuildGroupKey(part, fields, markValues, out Dictionary<string, string> groupValues);
                    if (!groups.TryGetValue(key, out GroupAccumulator group))
                    {
                        group = new GroupAccumulator(groupValues);
                        groups[key] = group;
                    }
                    group.Add(weight, length, area, volume);
                }

                // Groups are ordered by part count, not by weight. Ties keep no defined order.
                List<GroupAccumulator> ordered = groups.Values.OrderByDescending(g => g.Count).ToList();
                int groupCount = ordered.Count;
                // groupCount is the number of groups before maxGroups is applied. For example, 620
                // groups with maxGroups 500 return 500 groups with truncated set, while the totals
                // still cover every part.
                bool groupsTruncated = groupCount > maxGroups;
                List<QuantityGroupDto> groupDtos = ordered.Take(maxGroups).Select(g => g.ToDto()).ToList();
                string unreadNote = partsWithUnread == 0 ? null
                    : $"{partsWithUnread} of {partCount} part(s) had report properties that could not be read, counted as 0, so the totals " +
                      "are understated: " + string.Join(", ", unreadCounts.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                          .Select(kv => kv.Key + " missing on " + kv.Value.ToString(CultureInfo.InvariantCulture))) + ".";
                if (unnumbered > 0)
                    notes.Add($"{unnumbered} of {partCount} part(s) had no {string.Join("/", markProperties)} and are grouped under an " +
                        "empty mark: they are not numbered yet (run obdedor_run_numbering).");

                // The totals are rounded to 3 decimals only here. The per-part values are summed
                // at full precision.
                return new QuantityTakeoffDto(ScopeNoticeText(normalizedScope, partCount), groupDtos, groupCount, groupsTruncated, scanned, truncated, stopReason,
                    partCount, Math.Round(totalWeight, 3), Math.Round(totalLength, 3), Math.Round(totalArea, 3), Math.Round(totalVolume, 3),
                    partsWithUnread, unreadNote, notes.Count > 0 ? notes : null);
            });
        }

        // obdedor_get_selection_summary: object types, count and total WEIGHT of the current selection plus a bounded sample,
        // in one call. Truncated is set when the enumeration stops early on ScanCap or ScanTimeBudget, or when the part
        // weights could not all be read within the budget, with Reason naming which bound stopped it.
        public static SelectionSummaryDto GetSelectionSummary(Model model, int sampleSize)
        {
            return WithAutoFetch(() =>
            {
                ModelObjectEnumerator enumerator = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                var typeCounts = new Dictionary<string, int>();
                var sample = new List<ObjectSummaryDto>();
                int count = 0;
                double totalWeight = 0.0;
                int scanned = 0;
                var budget = Stopwatch.StartNew();
                var parts = new List<ModelObject>();
                while (scanned < ScanCap && budget.Elapsed < ScanTimeBudget && enumerator.MoveNext())
                {
                    scanned++;
                    ModelObject obj = enumerator.Current;
                    count++;
                    string typeName = obj.GetType().Name;
                    typeCounts[typeName] = typeCounts.TryGetValue(typeName, out int n) ? n + 1 : 1;
                    if (obj is Part)
                    {
                        parts.Add(obj);
                    }
                    else
                    {
                        // Non-parts are weighed one at a time during the walk. Parts are collected
                        // and weighed in batches afterwards.
                        double weight = 0.0;
                        if (obj.GetReportProperty("WEIGHT", ref weight))
                            totalWeight += weight;
                    }
                    // The sample holds the first sampleSize objects in enumeration order, of any
                    // type.
                    if (sample.Count < sampleSize)
                        sample.Add(ObjectSummaries.From(obj));
                }

                string stopReason = null;
                // Reaching ScanCap alone is not a truncation: one more MoveNext tells whether
                // anything was left. When the selection held exactly ScanCap objects, no reason is
                // reported. The probed object is never counted, which is fine because the
                // enumerator is dropped right after.
                if (scanned >= ScanCap) stopReason = enumerator.MoveNext() ? "object cap" : null;
                else if (budget.Elapsed >= ScanTimeBudget && enumerator.MoveNext()) stopReason = "time budget";

                // Part weights are read in batches after the walk; the budget may leave later batches unread.
                int weighed = 0;
                for (int start = 0; start < parts.Count; start += WeightBatch)
                {
                    // The first batch is always weighed, even when the walk used up the whole
                    // budget. A large selection therefore reports at least WeightBatch part
                    // weights instead of none. Only the later batches give way to the budget.
                    if (start > 0 && budget.Elapsed >= ScanTimeBudget)
                        break;
                    // The last batch is shorter. For example, 25,000 parts give batches of 10,000,
                    // 10,000 and 5,000.
                    List<ModelObject> batch = parts.GetRange(start, Math.Min(WeightBatch, parts.Count - start));
                    foreach (double? partWeight in DesignLearnOperations.Doubles(model, batch, batch.Select(p => p.Identifier).ToList(), "WEIGHT"))
                        totalWeight += Finite(partWeight);
                    weighed += batch.Count;
                }
                // The counts and type breakdown stay complete even when weighing stops early. Only
                // the weight is partial, and it is appended to any walk stop reason. Example:
                // 25,000 parts with two batches read gives "covers 20000 of 25000 parts".
                if (weighed < parts.Count)
                {
                    string weightNote = string.Format(CultureInfo.InvariantCulture,
                        "time budget: the weight covers {0} of {1} parts (the counts are complete); select fewer objects for the full weight",
                        weighed, parts.Count);
                    stopReason = stopReason == null ? weightNote : stopReason + "; " + weightNote;
                }

                List<TypeCountDto> types = typeCounts.OrderByDescending(kv => kv.Value).Select(kv => new TypeCountDto(kv.Key, kv.Value)).ToList();
                return new SelectionSummaryDto(count, types, Math.Round(totalWeight, 3), sample, stopReason != null, stopReason);
            });
        }

        private static (ModelObjectEnumerator enumerator, Type typeFilter) BuildEnumerator(Model model, PartCriteria criteria)
        {
            Type typeFilter = ResolveTypeFilter(criteria);
            ModelObjectSelector selector = model.GetModelObjectSelector();

            BinaryFilterExpressionCollection serverFilter = BuildServerFilter(criteria);
            if (serverFilter != null)
                return (TeklaFilterFile.GetObjectsByFilterSafely(selector, serverFilter), typeFilter);

            // With no property criteria, the walk covers the requested type, or every part when no
            // type was given.
            return (selector.GetAllObjectsWithType(new[] { typeFilter ?? typeof(Part) }), typeFilter);
        }

        private static Type ResolveTypeFilter(PartCriteria criteria)
        {
            // A null result means any type. The scan then relies on the enumerator's own type.
            if (string.IsNullOrEmpty(criteria.ObjectType)) return null;
            if (!TeklaObjectTypes.Map.TryGetValue(criteria.ObjectType, out Type resolved))
                throw new ArgumentException($"Unknown object type '{criteria.ObjectType}'. {TeklaObjectTypeNames.Redirect(criteria.ObjectType)}" +
                    $"Known types: {string.Join(", ", TeklaObjectTypeNames.Known)}");
            return resolved;
        }

        // Translate the property criteria into a Tekla filter expression collection, the same queries the Filter Palette
        // evaluates. Returns null when no property criteria were given.
        private static BinaryFilterExpressionCollection BuildServerFilter(PartCriteria criteria)
        {
            var expressions = new List<BinaryFilterExpression>();
            AddStringExpression(expressions, new PartFilterExpressions.Name(), criteria.Name);
            AddStringExpression(expressions, new PartFilterExpressions.Profile(), criteria.Profile);
            AddStringExpression(expressions, new PartFilterExpressions.Material(), criteria.Material);
            AddStringExpression(expressions, new PartFilterExpressions.Finish(), criteria.Finish);
            AddNumericClassExpression(expressions, criteria.Class);

            if (expressions.Count == 0) return null;

            var collection = new BinaryFilterExpressionCollection();
            for (int i = 0; i < expressions.Count; i++)
            {
                // Every item but the last carries AND to join it to the next one. The last item
                // carries no operator, so n criteria give n-1 ANDs.
                bool last = i == expressions.Count - 1;
                collection.Add(last
                    ? new BinaryFilterExpressionItem(expressions[i])
                    : new BinaryFilterExpressionItem(expressions[i], BinaryFilterOperatorType.BOOLEAN_AND));
            }
            return collection;
        }

        private static void AddStringExpression(List<BinaryFilterExpression> expressions, StringFilterExpression field, Criterion criterion)
        {
            if (!criterion.HasValue) return;
            StringOperatorType op;
            switch (criterion.Operator)
            {
                case "contains":
                    op = StringOperatorType.CONTAINS;
                    break;
                case "startswith":
                    op = StringOperatorType.STARTS_WITH;
                    break;
                case "notequals":
                    op = StringOperatorType.IS_NOT_EQUAL;
                    break;
                default:
                    op = StringOperatorType.IS_EQUAL;
                    break;
            }
            // An unknown operator falls back to equals here. NormalizeOperator already rejects
            // anything else.
            expressions.Add(new BinaryFilterExpression(field, op, new StringConstantFilterExpression(criterion.Value)));
        }

        // The Class filter expression is numeric (parts classes are typically single digits); a non-numeric class value
        // is left to the managed-side comparison rather than the server expression.
        private static void AddNumericClassExpression(List<BinaryFilterExpression> expressions, Criterion criterion)
        {
            if (!criterion.HasValue) return;
            // Only equals and notEquals have a numeric form. Contains and startsWith on class,
            // like a class that does not parse as a number, add no server expression and are
            // matched by the managed comparison alone.
            if (criterion.Operator != "equals" && criterion.Operator != "notequals") return;
            if (!double.TryParse(criterion.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double classNumber)) return;
            NumericOperatorType op = criterion.Operator == "notequals" ? NumericOperatorType.IS_NOT_EQUAL : NumericOperatorType.IS_EQUAL;
            expressions.Add(new BinaryFilterExpression(new PartFilterExpressions.Class(), op, new NumericConstantFilterExpression(classNumber)));
        }

        private static (int scanned, int matchCount, bool truncated, string stopReason) Scan(
            ModelObjectEnumerator enumerator, Type typeFilter, PartCriteria criteria, Action<ModelObject> onMatch)
        {
            int scanned = 0;
            int matchCount = 0;
            var budget = Stopwatch.StartNew();
            while (scanned < ScanCap && budget.Elapsed < ScanTimeBudget && enumerator.MoveNext())
            {
                scanned++;
                ModelObject obj = enumerator.Current;
                if (typeFilter != null && !typeFilter.IsInstanceOfType(obj)) continue;
                // A non-part with any property criterion never matches, because the cast yields
                // null. Without criteria, every object that passes the type filter matches.
                if (!MatchesPartCriteria(obj as Part, criteria)) continue;
                matchCount++;
                onMatch(obj);
            }

            string stopReason = null;
            // Same end-of-walk probe as the selection summary. The cap counts as a stop only if
            // another object follows. The budget counts only if the walk ran out of time with
            // objects still left, not when it finished at the same moment the clock ran out.
            if (scanned >= ScanCap) stopReason = enumerator.MoveNext() ? "object cap" : null;
            else if (budget.Elapsed >= ScanTimeBudget && enumerator.MoveNext()) stopReason = "time budget";
            return (scanned, matchCount, stopReason != null, stopReason);
        }

        // Managed-side criteria evaluation, applied to every scanned object after any server filter.
        private static bool MatchesPartCriteria(Part part, PartCriteria criteria)
        {
            if (!criteria.HasAnyPropertyCriterion) return true;
            if (part == null) return false;

            // The managed comparison runs for every criterion even after a server filter. The
            // server expression only narrows the walk. The result therefore always follows these
            // case-insensitive rules, including class values the server expression skipped.
            return StringMatches(part.Name, criteria.Name)
                && StringMatches(part.Profile?.ProfileString, criteria.Profile)
                && StringMatches(part.Material?.MaterialString, criteria.Material)
                && StringMatches(part.Class, criteria.Class)
                && StringMatches(part.Finish, criteria.Finish);
        }

        private static bool StringMatches(string actual, Criterion criterion)
        {
            if (!criterion.HasValue) return true;
            // A missing property is compared as empty. A notEquals criterion therefore matches
            // parts that have no value at all, and equals or startsWith on them fails unless the
            // criterion is itself empty.
            string value = actual ?? string.Empty;
            switch (criterion.Operator)
            {
                case "contains":
                    // Both comparisons ignore case. An empty criterion value never reaches here
                    // because HasValue returns early.
                    return value.IndexOf(criterion.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                case "startswith":
                    return value.StartsWith(criterion.Value, StringComparison.OrdinalIgnoreCase);
                case "notequals":
                    return !string.Equals(value, criterion.Value, StringComparison.OrdinalIgnoreCase);
                default:
                    return string.Equals(value, criterion.Value, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string BuildGroupKey(Part part, IReadOnlyList<string> fields, Hashtable marks, out Dictionary<string, string> values)
        {
            // The values keep field order, which is the order the DTO label lists them in.
            values = new Dictionary<string, string>();
            var keyParts = new string[fields.Count];
            for (int i = 0; i < fields.Count; i++)
            {
                string field = fields[i];
                string v;
                switch (field)
                {
                    case "profile":
                        v = part.Profile?.ProfileString ?? string.Empty;
                        break;
                    case "material":
                        v = part.Material?.MaterialString ?? string.Empty;
                        break;
                    case "class":
                        v = part.Class ?? string.Empty;
                        break;
                    case "name":
                        v = part.Name ?? string.Empty;
                        break;
                    case "finish":
                        v = part.Finish ?? string.Empty;
                        break;
                    case "assemblyPosition":
                        v = marks?["ASSEMBLY_POS"] as string ?? string.Empty;
                        break;
                    case "partPosition":
                        v = marks?["PART_POS"] as string ?? string.Empty;
                        break;
                    default:
                        v = string.Empty;
                        break;
                }
                values[field] = v;
                keyParts[i] = v;
            }
            // The unit separator keeps keys of different value combinations apart even when a
            // value contains spaces or slashes. For example, profile "A" with material "B C"
            // cannot collide with profile "A B" and material "C". The readable " / " label is
            // built separately in ToDto.
            return string.Join(GroupKeySeparator, keyParts);
        }

        // Guard a never-expected non-finite report value: 0 keeps the sums meaningful if one ever leaks through.
        private static double Finite(double? value) => value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value.Value : 0.0;

        // obdedor_get_properties(objectGuids): batch per-object report property reads. Each GUID resolves through
        // ModelEditOperations' resolver; GUIDs that do not resolve are listed as unresolved, and names an object could not
        // answer are listed as unread per row. Bolt groups fill unread names from their own settings where they can.
        public static BulkPropertiesResultDto GetPropertiesBulk(Model model, IReadOnlyList<string> guids, IReadOnlyList<string> reportPropertyNames)
        {
            // Both limits are checked before any GUID is resolved, so a rejected call reads
            // nothing.
            if (guids == null || guids.Count == 0)
                throw new ArgumentException("guids must contain at least one GUID.");
            if (guids.Count > BulkGuidCap)
                throw new ArgumentException($"Too many GUIDs ({guids.Count}); the maximum is {BulkGuidCap} per call.");

            IReadOnlyList<string> names = (reportPropertyNames == null || reportPropertyNames.Count == 0)
                ? DefaultQuantityReportProperties : reportPropertyNames;
            // One name list shared by every object of the call.
            var namesArrayList = new ArrayList(names.ToArray());
            var rows = new List<BulkPropertyRowDto>();
            var unresolved = new List<string>();
            int withUnread = 0;
            int boltGroupsFilled = 0;
            var unreadUnion = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string guid in guids)
            {
                // An unresolved GUID is reported exactly as the caller gave it. A resolved row
                // carries the object's own GUID string.
                ModelObject obj = ModelEditOperations.Resolve(model, guid, out _);
                if (obj == null)
                {
                    unresolved.Add(guid);
                    continue;
                }
                Dictionary<string, object> r = ReadReportProperties(obj, names, namesArrayList, out List<string> unread);
                // A bolt group the report could not answer is filled from the bolt group's own properties before the row
                // is emitted.
                List<string> boltApiFields = null;
                // The bolt group fallback runs only for names the report left unread. Those that
                // FillFromApi answers are expected to drop out of unread.
                if (obj is BoltGroup boltGroup && unread.Count > 0)
                {
                    List<string> filled = BoltSearchOperations.FillFromApi(boltGroup, r, unread);
                    if (filled.Count > 0)
                    {
                        boltApiFields = filled;
                        boltGroupsFilled++;
                        // FillFromApi adds values to r. This rebuilds r in the caller's name order
                        // with duplicates dropped, keeping only names that now have a value. Names
                        // still in unread stay absent.
                        r = names.Distinct(StringComparer.Ordinal).Where(r.ContainsKey).ToDictionary(n => n, n => r[n], StringComparer.Ordinal);
                    }
                }
                if (unread.Count > 0)
                {
                    withUnread++;
                    foreach (string n in unread) unreadUnion.Add(n);
                }
                rows.Add(new BulkPropertyRowDto(
                    obj.Identifier.GUID.ToString(),
                    obj.Identifier.ID,
                    obj.GetType().Name,
                    r,
                    unread.Count > 0 ? unread : null,
                    boltApiFields));
            }
            string note = withUnread == 0 ? null
                : $"{withUnread} of {rows.Count} object(s) did not return {string.Join(", ", unreadUnion)} as a number or text (see unread " +
                  "per row): not a report property of that object type, misspelt, or empty.";
            if (boltGroupsFilled > 0)
                note = (note == null ? string.Empty : note + " ") +
                    $"{boltGroupsFilled} bolt group(s) answered names Tekla's report did not return from the bolt group's own settings (listed in " +
                    "apiFields per row: tolerance, size, standard, site/workshop, bolt count); to count or select bolt groups by them use obdedor_find_bolt_groups.";
            return new BulkPropertiesResultDto(rows, unresolved, note);
        }

        // Shared report property reader. Each name is tried as a double first (rounded to 3 decimals unless exact), then
        // as an integer, then as a string; an empty or whitespace string counts only for an exact read whose caller accepts
        // an empty value for that name. Names the object cannot answer are absent from the result and listed in unread.
        internal static Dictionary<string, object> ReadReportProperties(
            ModelObject obj, IReadOnlyList<string> names, ArrayList namesArrayList, out List<string> unread, bool exact = false, Func<string, bool> emptyIsValue = null)
        {
            var found = new Dictionary<string, object>(StringComparer.Ordinal);

            var doubleValues = new Hashtable();
            obj.GetDoubleReportProperties(namesArrayList, ref doubleValues);
            foreach (string name in names)
            {
                // A name the report did not answer has no entry in the Hashtable, so the lookup
                // yields null and fails the double test.
                object value = doubleValues[name];
                if (value is double d)
                    found[name] = exact ? d : Math.Round(d, 3);
            }

            // Doubles are tried first, so an integer-valued property that also answers as a double
            // comes back as a double. Distinct stops a name the caller repeated from being asked
            // for twice in the integer and string passes.
            List<string> pending = names.Where(n => !found.ContainsKey(n)).Distinct(StringComparer.Ordinal).ToList();
            if (pending.Count > 0)
            {
                var integerValues = new Hashtable();
                obj.GetIntegerReportProperties(new ArrayList(pending), ref integerValues);
                foreach (string name in pending)
                {
                    if (integerValues[name] is int integerValue)
                        found[name] = integerValue;
                }
                pending = pending.Where(n => !found.ContainsKey(n)).ToList();
            }

            if (pending.Count > 0)
            {
                var stringValues = new Hashtable();
                obj.GetStringReportProperties(new ArrayList(pending), ref stringValues);
                foreach (string name in pending)
                {
                    if (!(stringValues[name] is string s))
                        continue;
                    // A blank string counts as unread, so a name that is empty on this object
                    // lands in unread rather than as "". Blank counts as a value only in exact
                    // mode, and only for names emptyIsValue accepts.
                    if (!string.IsNullOrWhiteSpace(s) || (exact && emptyIsValue != null && emptyIsValue(name)))
                        found[name] = s;
                }
            }

            unread = new List<string>();
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            // Output follows the caller's order. A duplicated name appears once in values and at
            // most once in unread.
            foreach (string name in names)
            {
                if (found.TryGetValue(name, out object value))
                    values[name] = value;
                else if (!unread.Contains(name))
                    unread.Add(name);
            }
            return values;
        }

        // A single string criterion: the value and its normalized operator; an empty value means no criterion.
        public sealed record Criterion(string Value, string Operator)
        {
            /// <summary>
            /// Null and "" both mean the criterion is not set. A whitespace-only value still counts
            /// as a criterion.
            /// </summary>
            public bool HasValue => !string.IsNullOrEmpty(Value);
        }

        // The composed filter: an optional object type plus the part property criteria.
        public sealed record PartCriteria(string ObjectType, Criterion Name, Criterion Profile, Criterion Material, Criterion Class, Criterion Finish)
        {
            /// <summary>
            /// The criteria used for the all and selected scopes: no type and no property
            /// criterion, so every scanned object matches.
            /// </summary>
            public static readonly PartCriteria None = new PartCriteria(null,
                new Criterion(null, "equals"), new Criterion(null, "equals"), new Criterion(null, "equals"),
                new Criterion(null, "equals"), new Criterion(null, "equals"));

            public bool HasAnyPropertyCriterion => Name.HasValue || Profile.HasValue || Material.HasValue || Class.HasValue || Finish.HasValue;
        }

        // Running totals of one takeoff group.
        private sealed class GroupAccumulator
        {
            private readonly IReadOnlyDictionary<string, string> _groupValues;
            private double _weight;
            private double _length;
            private double _area;
            private double _volume;

            public GroupAccumulator(IReadOnlyDictionary<string, string> groupValues)
            {
                _groupValues = groupValues;
            }

            public int Count { get; private set; }

            public void Add(double weight, double length, double area, double volume)
            {
                // Count is the number of parts in the group and drives the largest-first order.
                Count++;
                _weight += weight;
                _length += length;
                _area += area;
                _volume += volume;
            }

            public QuantityGroupDto ToDto()
            {
                return new QuantityGroupDto(string.Join(" / ", _groupValues.Select(kv => kv.Key + "=" + kv.Value)), _groupValues, Count,
                    Math.Round(_weight, 3), Math.Round(_length, 3), Math.Round(_area, 3), Math.Round(_volume, 3));
            }
        }
    }
}

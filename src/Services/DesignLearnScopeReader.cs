using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Filtering;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Resolves a obdedor_learn_design scope to parts: grid-line or coordinate boxes, phases, the model selection,
    /// saved selection filters, a GUID list, or the whole model. It also counts what a scope holds.
    /// A filter name is checked against the saved filter catalogues, and the filter's hits are narrowed to parts.
    /// </summary>
    internal static class DesignLearnScopeReader
    {
        /// <summary>
        /// Half-width of the open Z range a grid box gets when no levels are named; a Z bound this
        /// large or larger is reported as "any" in the box note.
        /// </summary>
        private const double UnboundedZ = 1e7;

        /// <summary>
        /// Resolves a <paramref name="scope"/> to its parts. The whole scope is counted first, so a scope larger than
        /// <paramref name="maxParts"/> or an empty one is rejected with a message before any part is learned.
        /// </summary>
        /// <param name="input">The pass that resolves the scope; notes about the scope's members are added to it.</param>
        public static List<Part> ResolveParts(Model model, LearnScope scope, int maxParts, LearnInput input, ILogger logger)
        {
            var collected = Collect(model, scope, maxParts, input, logger);
            var parts = collected.Item1;
            var total = collected.Item2;
            if (total > maxParts)
            {
                throw new LearnScopeTooLargeException(scope.TooLargeMessage(total, maxParts), total, maxParts);
            }
            if (total == 0)
            {
                throw new LearnScopeEmptyException(
                    scope.Kind == "selection"
                        ? "selection=true but no parts are selected in the Tekla model view. Select the parts to learn from, or omit selection to learn the whole model."
                        : scope.Kind == "phases"
                        ? Capital(scope.Describe()) + " hold(s) no parts. obdedor_list_phases lists the model's phases; obdedor_get_object_properties numbering=true shows a part's phase. Nothing was learned."
                        : scope.Kind == "filter"
                        ? Capital(scope.Describe()) + " selects no parts (a filter that selects assemblies or other objects only gives nothing to learn). Nothing was learned."
                        : scope.Kind == "gridBox"
                        ? "No part meets " + scope.Describe() + ". obdedor_get_grids lists the grid lines and levels. Nothing was learned."
                        : "The scope holds no parts. Nothing was learned.");
            }
            return parts;
        }

        /// <param name="keepAtMost">
        /// How many parts to keep; the returned count covers the whole scope even when fewer are kept.
        /// </param>
        private static Tuple<List<Part>, int> Collect(Model model, LearnScope scope, int keepAtMost, LearnInput input, ILogger logger)
        {
            var selector = model.GetModelObjectSelector();
            switch (scope.Kind)
            {
                case "guids":
                    return ResolveGuids(model, scope.GuidList, input);
                case "selection":
                    return Fetch(() => new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects(), keepAtMost);
                case "gridBox":
                    return InBox(model, scope.Box, keepAtMost, input);
                case "filter":
                    {
                        string name = RequireKnownFilter(model, scope.FilterName, logger);
                        return Fetch(() => selector.GetObjectsByFilterName(name), keepAtMost);
                    }
                case "phases":
                    {
                        var filter = PhaseFilter(scope.PhaseNumbers);
                        // This counts every object the phase filter yields, without checking
                        // whether each is a Part. Fetch dedups by ID and keeps only parts, so its
                        // total can come out smaller than this count.
                        int counted = CountIds(() => TeklaFilterFile.GetObjectsByFilterSafely(selector, filter));
                        // Not fetched when it does not fit: the caller rejects such a scope, so only the count is needed.
                        return counted <= keepAtMost
                            ? Fetch(() => TeklaFilterFile.GetObjectsByFilterSafely(selector, filter), keepAtMost)
                            : new Tuple<List<Part>, int>(new List<Part>(), counted);
                    }
                default:
                    {
                        // This count runs without auto-fetch, as in CountIds, so an oversized
                        // whole model is rejected without reading each part.
                        int counted = CountIds(() => selector.GetAllObjectsWithType(new[] { typeof(Part) }));
                        // Not fetched when it does not fit, for the same reason as phases above.
                        return counted <= keepAtMost
                            ? Fetch(() => selector.GetAllObjectsWithType(new[] { typeof(Part) }), keepAtMost)
                            : new Tuple<List<Part>, int>(new List<Part>(), counted);
                    }
            }
        }

        /// <summary>
        /// Each GUID resolved against the model. A GUID the model cannot resolve throws; an object that is not a part
        /// is counted and left out.
        /// </summary>
        private static Tuple<List<Part>, int> ResolveGuids(Model model, IReadOnlyList<string> guids, LearnInput input)
        {
            var parts = new List<Part>();
            ModelQueryOperations.WithAutoFetch(() =>
            {
                var seen = new HashSet<int>();
                int skipped = 0;
                foreach (string guid in guids)
                {
                    // A member the model cannot supply throws here rather than learning short.
                    var found = ModelEditOperations.Resolve(model, guid, out string problem)
                        ?? throw new ModelEditValidationException(guid + ": " + problem + " Nothing was learned.");
                    // Duplicate GUIDs that resolve to the same part are kept once, so the returned
                    // count is the number of distinct parts.
                    if (found is Part resolved)
                    {
                        if (seen.Add(resolved.Identifier.ID))
                        {
                            parts.Add(resolved);
                        }
                        continue;
                    }
                    // Resolved but not a part: a bolt, a weld or a component. Counted, not thrown.
                    skipped++;
                }
                if (skipped > 0)
                {
                    input?.Note("members", $"{skipped} of the given objects are not parts and were left out (bolts, welds and components are found through the parts).");
                }
                // The lambda's result is unused. WithAutoFetch is needed here only for its fetch
                // setting while the GUIDs are resolved.
                return 0;
            });
            // The total is the distinct kept count, so a GUID scope is never truncated. Only
            // ResolveParts compares it against maxParts.
            return new Tuple<List<Part>, int>(parts, parts.Count);
        }

        private static Tuple<List<Part>, int> Fetch(Func<ModelObjectEnumerator> create, int keepAtMost)
        {
            return ModelQueryOperations.WithAutoFetch(() =>
            {
                var kept = new List<Part>();
                // A part the enumeration yields more than once is counted once.
                var seen = new HashSet<int>();
                int total = 0;
                var enumerator = create();
                while (enumerator.MoveNext())
                {
                    // Objects that are not parts are skipped and never added to total, so a filter
                    // that hits only assemblies gives 0 and counts as empty.
                    if (!(enumerator.Current is Part part) || !seen.Add(part.Identifier.ID))
                    {
                        continue;
                    }
                    total++;
                    // Enumeration continues after the keep limit is reached, so total stays exact.
                    // With keepAtMost 0, only the count is produced.
                    if (kept.Count < keepAtMost)
                    {
                        kept.Add(part);
                    }
                }
                return new Tuple<List<Part>, int>(kept, total);
            });
        }

        /// <summary>
        /// The number of objects an enumeration yields, walked with auto-fetch off and SelectInstances off:
        /// a count retains nothing, so the per-object reads are needless work.
        /// </summary>
        internal static int CountIds(Func<ModelObjectEnumerator> create)
        {
            using (ModelAutoFetch.Off())
            {
                var enumerator = create();
                // SelectInstances off means the enumerator does not read each object's data.
                // Current is then a bare object whose Identifier is still usable.
                enumerator.SelectInstances = false;
                int total = 0;
                while (enumerator.MoveNext())
                {
                    total++;
                }
                return total;
            }
        }

        /// <summary>
        /// The identifiers an enumeration yields, walked the same way as <see cref="CountIds"/>.
        /// </summary>
        internal static HashSet<int> Ids(Func<ModelObjectEnumerator> create)
        {
            using (ModelAutoFetch.Off())
            {
                var found = new HashSet<int>();
                var enumerator = create();
                enumerator.SelectInstances = false;
                while (enumerator.MoveNext())
                {
                    // A null Current is skipped rather than dereferenced.
                    if (enumerator.Current != null)
                    {
                        found.Add(enumerator.Current.Identifier.ID);
                    }
                }
                return found;
            }
        }

        /// <summary>
        /// A filter for parts in any of a set of phase numbers: object type equal to part, AND-ed with one phase clause
        /// per number OR-ed together.
        /// </summary>
        internal static FilterExpression PhaseFilter(IReadOnlyList<int> phases)
        {
            var typeIsPart = new BinaryFilterExpression(new Tekla.Structures.Filtering.Categories.ObjectFilterExpressions.Type(), NumericOperatorType.IS_EQUAL, new NumericConstantFilterExpression(TeklaStructuresDatabaseTypeEnum.PART));
            var anyPhase = phases.Select(p => (FilterExpression)new BinaryFilterExpression(new Tekla.Structures.Filtering.Categories.PartFilterExpressions.Phase(), NumericOperatorType.IS_EQUAL, new NumericConstantFilterExpression(p, System.Globalization.CultureInfo.InvariantCulture))).ToList();
            // For example, phases {1, 3} give Type = PART AND (Phase = 1 OR Phase = 3).
            return Wrap(new[] { typeIsPart, Wrap(anyPhase, or: true) }, or: false);
        }

        private static FilterExpression Wrap(IReadOnlyList<FilterExpression> items, bool or)
        {
            // A single clause is returned unwrapped, so a phase list of one gives type AND phase
            // with no nested collection.
            if (items.Count == 1)
            {
                return items[0];
            }
            var collection = new BinaryFilterExpressionCollection();
            var joiner = or ? BinaryFilterOperatorType.BOOLEAN_OR : BinaryFilterOperatorType.BOOLEAN_AND;
            for (int i = 0; i < items.Count; i++)
            {
                // Every item except the last carries the joiner. The last item is given none
                // because nothing follows it.
                collection.Add(i < items.Count - 1
                    ? new BinaryFilterExpressionItem(items[i], joiner)
                    : new BinaryFilterExpressionItem(items[i]));
            }
            return collection;
        }

        /// <summary>
        /// Each phase's part count, one filter walk apiece. A phase whose walk failed counts as -1, so
        /// a caller can tell a phase that holds nothing from one it could not read.
        /// </summary>
        public static List<LearnPhaseCount> PhaseCounts(Model model)
        {
            var selector = model.GetModelObjectSelector();
            var counts = new List<LearnPhaseCount>();
            foreach (var phase in PropertyExtOperations.ListPhases(model).Phases)
            {
                int count;
                try
                {
                    var filter = PhaseFilter(new[] { phase.Number });
                    count = CountIds(() => TeklaFilterFile.GetObjectsByFilterSafely(selector, filter));
                }
                catch
                {
                    // The catch is bare, so any failure for one phase yields -1 and the remaining
                    // phases are still counted.
                    count = -1;
                }
                counts.Add(new LearnPhaseCount(phase.Number, phase.Name, count));
            }
            return counts;
        }

        /// <summary>Every saved selection filter's name, from the candidate filter folders.</summary>
        public static List<string> FilterNames(Model model, ILogger logger, bool forceRescan = false) =>
            SelectionFilterOperations.ListSelectionFilters(SelectionFilterOperations.GetCandidateFolders(model, logger), null, false, logger, forceRescan)
                .Filters.Select(f => f.Name).ToList();

        /// <summary>
        /// The saved filter named <paramref name="name"/>, found from the filter folders' catalogue files.
        /// </summary>
        /// <remarks>
        /// Resolved before <c>GetObjectsByFilterName</c> is asked for it, so a name that is not saved is reported with
        /// close or available names instead of coming back empty. A miss is retried once with a forced rescan.
        /// </remarks>
        private static string RequireKnownFilter(Model model, string name, ILogger logger)
        {
            var known = FilterNames(model, logger, false);
            var found = known.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                // The forced rescan runs only on a miss. A hit on the cached catalogue returns
                // without rescanning.
                known = FilterNames(model, logger, true);
                found = known.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            }
            if (found != null)
            {
                // The catalogue's own spelling is returned, so a name that differs only in case is
                // passed to Tekla exactly as saved.
                return found;
            }

            // A substring match in either direction is tried first, for names of 3 or more
            // characters. Shorter names go straight to edit distance.
            var close = known.Where(n => name.Length >= 3
                && (n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                .Take(10).ToList();
            if (close.Count == 0)
            {
                // The distance allowed is max(2, length/3): for example, 2 for "BEAMS" and 4 for a
                // 12-character name.
                close = known.Select(n => new { Name = n, Distance = Edits(n.ToLowerInvariant(), name.ToLowerInvariant()) })
                    .Where(x => x.Distance <= Math.Max(2, name.Length / 3))
                    .OrderBy(x => x.Distance).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(8).Select(x => x.Name).ToList();
            }

            throw new ModelEditValidationException(
                $"No saved selection filter is named '{name}'. " +
                (close.Count > 0 ? "Close: " + string.Join(", ", close) + ". "
                 : known.Count > 0 ? $"Saved filters (first {Math.Min(15, known.Count)} of {known.Count}): {string.Join(", ", known.Take(15))}. "
                 : "The filter folders hold none. ") +
                "obdedor_list_filters lists them. Nothing was learned.");
        }

        /// <summary>Levenshtein distance, ordinal: a misspelled filter name is found by how few letters apart it is.</summary>
        private static int Edits(string a, string b)
        {
            // Only two rows are kept, with previous holding row i-1. After the final swap,
            // previous holds the last row, which is why the result comes from previous.
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
            {
                previous[j] = j;
            }
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // The three terms are insertion from the left, deletion from above, and
                    // substitution or match on the diagonal. For example, "beam" versus "bean"
                    // gives 1.
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                var swap = previous;
                previous = current;
                current = swap;
            }
            return previous[b.Length];
        }

        /// <summary>
        /// Parts whose approximate box meets the scope box. Tekla's by-bounding-box query is
        /// approximate, so a grid box is queried 2 m wider in plan and the hits are then narrowed by their
        /// reference points and section size.
        /// </summary>
        private static Tuple<List<Part>, int> InBox(Model model, LearnGridBox box, int keepAtMost, LearnInput input)
        {
            var corners = ResolveBox(model, box);
            var min = corners.Item1;
            var max = corners.Item2;
            bool grid = box.IsGridForm;
            // The plan margin applies to grid boxes only. A plain coordinate box is queried
            // exactly as given.
            double marginMm = grid ? 2000 : 0;
            var queryMin = new[] { min[0] - marginMm, min[1] - marginMm, min[2] };
            var queryMax = new[] { max[0] + marginMm, max[1] + marginMm, max[2] };
            // All hits are kept (int.MaxValue) because the narrowing below has to see every
            // candidate. The keepAtMost limit is applied only after narrowing.
            var grown = Fetch(() => model.GetModelObjectSelector().GetObjectsByBoundingBox(
                new Point(queryMin[0], queryMin[1], queryMin[2]),
                new Point(queryMax[0], queryMax[1], queryMax[2])), int.MaxValue).Item1;

            // Height and Width read by report property name. A missing or non-positive one is skipped by ApproximateBox.
            var identifiers = grown.Select(p => p.Identifier).ToList();
            // heights and widths are indexed like grown, so position i in all three lists refers
            // to the same part.
            var heights = DesignLearnOperations.Doubles(model, grown, identifiers, "HEIGHT");
            var widths = DesignLearnOperations.Doubles(model, grown, identifiers, "WIDTH");

            // A grid box also grows by a plan margin that depends on the section of the columns standing in its plan.
            double halfColumn = 0;
            // Only columns with both ends inside the unwidened plan (with 1 mm tolerance) size the
            // margin. A column outside the box cannot widen it.
            if (grid)
            {
                var cap = new List<double>();
                for (int i = 0; i < grown.Count; i++)
                {
                    if (grown[i] is Beam beam && beam.Type == Beam.BeamTypeEnum.COLUMN
                        && InPlan(beam.StartPoint, min, max) && InPlan(beam.EndPoint, min, max))
                    {
                        // A column with neither size read contributes 0 to the list PlanMargin
                        // sees.
                        cap.Add(Math.Max(heights[i] ?? 0, widths[i] ?? 0));
                    }
                }
                halfColumn = LearnGridBox.PlanMargin(cap);
            }

            // The parts are narrowed against the box grown by halfColumn, not by the 2000 mm query
            // margin. The query margin only has to be at least as wide as this.
            var fetchMin = new[] { min[0] - halfColumn, min[1] - halfColumn, min[2] };
            var fetchMax = new[] { max[0] + halfColumn, max[1] + halfColumn, max[2] };
            var kept = new List<Part>();
            int total = 0;
            int excluded = 0;
            for (int i = 0; i < grown.Count; i++)
            {
                var approx = ApproximateBox(grown[i], heights[i], widths[i]);
                // A part whose approximate box is null is kept. Only a readable box that misses
                // the scope box excludes a part.
                if (approx != null && !Overlaps(approx.Item1, approx.Item2, fetchMin, fetchMax))
                {
                    excluded++;
                    continue;
                }
                total++;
                if (kept.Count < keepAtMost)
                {
                    kept.Add(grown[i]);
                }
            }
            // Placeholder {8} holds the grid explanation and is empty for a plain box. The 1000
            // passed as {1} is a fixed figure in the message, not a computed value.
            input?.Note("members", string.Format(CultureInfo.InvariantCulture,
                "Box scope: global X {0:0} to {1:0}, Y {2:0} to {3:0}, Z {4} to {5} mm{8}; {6} part(s) meet it ({7} more that Tekla's approximate box query returned lie outside it by their reference points and section size). A part on the box's edge is learned whole.",
                fetchMin[0], fetchMax[0], fetchMin[1], fetchMax[1],
                Math.Abs(fetchMin[2]) >= UnboundedZ ? "any" : fetchMin[2].ToString("0", CultureInfo.InvariantCulture),
                Math.Abs(fetchMax[2]) >= UnboundedZ ? "any" : fetchMax[2].ToString("0", CultureInfo.InvariantCulture),
                total, excluded,
                grid ? string.Format(CultureInfo.InvariantCulture,
                    " (the grid box grown by {0:0} mm in plan, {1:0} mm plus half the largest column section in it, so base plates, anchor rods and stiffeners at its edge come along)",
                    halfColumn, 1000d) : string.Empty));
            return new Tuple<List<Part>, int>(kept, total);
        }

        private static bool InPlan(Point p, double[] min, double[] max) =>
            p.X >= min[0] - 1 && p.X <= max[0] + 1 && p.Y >= min[1] - 1 && p.Y <= max[1] + 1;

        /// <summary>
        /// A part's reference-point box grown by its section size: beams and poly beams by the larger of Height and
        /// Width, contour plates by Width. Null for other part types, a missing size, or a part that cannot be read.
        /// </summary>
        private static Tuple<double[], double[]> ApproximateBox(ModelObject part, double? height, double? width)
        {
            try
            {
                List<Point> contour;
                double clearance;
                if (part is Beam beam)
                {
                    contour = new List<Point> { beam.StartPoint, beam.EndPoint };
                    // For a beam the clearance is the full section size, not half, so the box errs
                    // on the wide side.
                    clearance = Math.Max(height ?? 0, width ?? 0);
                }
                else if (part is ContourPlate plate)
                {
                    contour = plate.Contour?.ContourPoints?.OfType<Point>().ToList() ?? new List<Point>();
                    clearance = width ?? 0;
                }
                else if (part is PolyBeam poly)
                {
                    contour = poly.Contour?.ContourPoints?.OfType<Point>().ToList() ?? new List<Point>();
                    clearance = Math.Max(height ?? 0, width ?? 0);
                }
                else
                {
                    return null;
                }
                // With no points or no positive size the box is unknown, and null makes InBox keep
                // the part.
                if (contour.Count == 0 || clearance <= 0 || double.IsNaN(clearance))
                {
                    return null;
                }
                return new Tuple<double[], double[]>(
                    new[] { contour.Min(p => p.X) - clearance, contour.Min(p => p.Y) - clearance, contour.Min(p => p.Z) - clearance },
                    new[] { contour.Max(p => p.X) + clearance, contour.Max(p => p.Y) + clearance, contour.Max(p => p.Z) + clearance });
            }
            catch
            {
                return null;
            }
        }

        internal static bool Overlaps(double[] aMin, double[] aMax, double[] bMin, double[] bMax)
        {
            return aMin[0] <= bMax[0] && aMax[0] >= bMin[0] && aMin[1] <= bMax[1] && aMax[1] >= bMin[1] && aMin[2] <= bMax[2] && aMax[2] >= bMin[2];
        }

        /// <summary>
        /// The scope's part, bolt group, weld and component counts for obdedor_learn_lessons, with none retained. Also lists
        /// the phases with their part counts, the selection's size and the model's saved selection filters.
        /// </summary>
        public static LearnScopeCount Count(Model model, LearnScope scope, int countLimit, ILogger logger)
        {
            var (path, name) = DesignLearnOperations.Identity(model);
            var selector = model.GetModelObjectSelector();
            var notes = new List<string>();

            int parts, bolts, welds, components;
            // An unscoped count walks each object type over the whole model, with no part limit
            // and no notes.
            if (!scope.IsScoped)
            {
                parts = CountIds(() => selector.GetAllObjectsWithType(new[] { typeof(Part) }));
                bolts = CountIds(() => selector.GetAllObjectsWithType(new[] { typeof(BoltGroup) }));
                welds = CountIds(() => selector.GetAllObjectsWithType(new[] { typeof(BaseWeld) }));
                components = CountIds(() => selector.GetAllObjectsWithType(new[] { typeof(BaseComponent) }));
            }
            else
            {
                HashSet<int> scopeIds;
                if (scope.Kind == "phases")
                {
                    var phaseFilter = PhaseFilter(scope.PhaseNumbers);
                    scopeIds = Ids(() => TeklaFilterFile.GetObjectsByFilterSafely(selector, phaseFilter));
                    // The phase IDs come from the same filter as the part count, so bolts, welds
                    // and components are counted against every part in the phases.
                    parts = scopeIds.Count;
                }
                else
                {
                    // Kept to countLimit: the part count stays exact, but only the first countLimit parts are held,
                    // so bolts, welds and components are counted for those parts only.
                    var collected = Collect(model, scope, countLimit, null, logger);
                    var scoped = collected.Item1;
                    int counted = collected.Item2;
                    scopeIds = new HashSet<int>(scoped.Select(p => p.Identifier.ID));
                    parts = counted;
                    if (counted > scoped.Count)
                    {
                        notes.Add($"Bolt groups, welds and components were counted for the first {scoped.Count:N0} parts only.");
                    }
                }
                // A scratch LearnInput collects bolts and welds only so they can be counted. The
                // () => false callbacks never stop the read.
                var scopedInputs = new LearnInput();
                DesignLearnOperations.ReadBolts(model, scopedInputs, scopeIds, () => false, null);
                DesignLearnOperations.ReadWelds(model, scopedInputs, scopeIds, () => false);
                bolts = scopedInputs.Bolts.Count;
                welds = scopedInputs.Welds.Count;
                components = CountComponents(model, scopeIds);
            }

            List<LearnPhaseCount> phases;
            try
            {
                phases = PhaseCounts(model);
            }
            catch (Exception ex) when (!(ex is ArgumentException))
            {
                phases = new List<LearnPhaseCount>();
                notes.Add("The phases could not be read: " + ex.Message);
            }

            int selection;
            try
            {
                // A keep limit of 0 retains no parts, and Item2 is the distinct count of selected
                // parts.
                selection = Fetch(() => new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects(), 0).Item2;
            }
            catch (Exception ex) when (!(ex is ArgumentException))
            {
                // A model whose selection cannot be read does not stop the count.
                selection = 0;
                notes.Add("The selection could not be read: " + ex.Message);
            }

            List<string> filters;
            try
            {
                filters = FilterNames(model, logger, false);
            }
            catch (Exception ex) when (!(ex is ArgumentException))
            {
                filters = new List<string>();
                notes.Add("The saved selection filters could not be listed: " + ex.Message);
            }

            return new LearnScopeCount(
                DesignLearnOperations.StripDb1(path),
                name, parts, bolts, welds, components, phases, selection,
                filters, notes);
        }

        /// <summary>Components whose main or other inputs are parts in the scope.</summary>
        private static int CountComponents(Model model, HashSet<int> scope)
        {
            int total = 0;
            foreach (var comp in DesignLearnOperations.All<BaseComponent>(model))
            {
                try
                {
                    var (main, inputs) = DesignLearnOperations.Inputs(comp);
                    // A component is counted once if its main input or any other input is a part
                    // in the scope.
                    if ((main.HasValue && scope.Contains(main.Value))
                        || inputs.Any(scope.Contains))
                    {
                        total++;
                    }
                }
                catch
                {
                    // Skipped: a component whose inputs cannot be read.
                }
            }
            return total;
        }

        /// <summary>
        /// An empty description is returned unchanged rather than indexed.
        /// </summary>
        private static string Capital(string s) =>
            s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// The lower and upper corners a box scope keeps parts to, as <c>double[3]</c> X, Y, Z. A plain box is returned as
        /// given; a grid box is resolved from its grid-line cells, with Z open (±1e7) unless levels are named.
        /// </summary>
        public static ValueTuple<double[], double[]> ResolveBox(Model model, LearnGridBox box)
        {
            if (box.IsPlain)
            {
                return new ValueTuple<double[], double[]>(box.Min, box.Max);
            }
            var from = PlaceReference.Parse(box.FromGrid, "gridBox.from");
            var to = PlaceReference.Parse(box.ToGrid, "gridBox.to");
            string fromTag = from.Text;
            List<LocationDto> candidates;
            // If either end is given as coordinates, only the two given points form the box, with
            // no cross corners.
            if (from.IsCoordinates || to.IsCoordinates)
            {
                candidates = new List<LocationDto>(2);
                candidates.Add(new LocationDto(null, null, 0, from.Text, null, null, null, null, null));
                candidates.Add(new LocationDto(null, null, 0, to.Text, null, null, null, null, null));
            }
            else
            {
                // For example, from A/1 to C/4 gives the corners A/1, A/4, C/1 and C/4, so the box
                // spans whichever way the grids run.
                string a = from.First.Text, aN = from.Second.Text, b = to.First.Text, bN = to.Second.Text;
                fromTag = a + "/" + aN;
                candidates = new List<LocationDto>(4);
                candidates.Add(new LocationDto(null, null, 0, fromTag, null, null, null, null, null));
                candidates.Add(new LocationDto(null, null, 0, a + "/" + bN, null, null, null, null, null));
                candidates.Add(new LocationDto(null, null, 0, b + "/" + aN, null, null, null, null, null));
                candidates.Add(new LocationDto(null, null, 0, b + "/" + bN, null, null, null, null, null));
            }

            int grids = candidates.Count;
            // A level that is not a plain elevation is resolved by name, at the first grid cell.
            var levelIndex = new List<ValueTuple<int, string>>();
            foreach (string level in new[] { box.LevelFrom, box.LevelTo })
            {
                // Levels that parse as elevations need no lookup. Only named levels add
                // candidates, which are placed after the grid cells.
                if (level != null && !LearnGridBox.AsZ(level).HasValue)
                {
                    levelIndex.Add(new ValueTuple<int, string>(candidates.Count, level));
                    candidates.Add(new LocationDto(null, null, null, fromTag, level, null, null, null, null));
                }
            }

            var resolved = GridOperations.Resolve(model, candidates);
            // Errors are deduplicated, so the same bad grid name used in two corners is reported
            // once.
            var errors = resolved.Where(r => r.Item2 != null)
                .Select(r => r.Item2)
                .Distinct(StringComparer.Ordinal).ToList();
            if (errors.Count > 0)
            {
                throw new ModelEditValidationException("gridBox: " + string.Join(" ", errors) + " Nothing was learned.");
            }
            // Only the first grids entries are cells. The level lookups that follow them do not
            // affect X and Y.
            var cells = resolved.Take(grids).Select(r => r.Item1).ToList();
            double minZ = -UnboundedZ, maxZ = UnboundedZ;
            // The Z range stays open when LevelFrom is null. When LevelFrom is given, LevelTo is
            // read as well.
            if (box.LevelFrom != null)
            {
                double LevelZ(string level)
                {
                    if (LearnGridBox.AsZ(level) is double plain)
                    {
                        return plain;
                    }
                    int index = levelIndex.First(l => l.Item2 == level).Item1;
                    return resolved[index].Item1.Z;
                }
                double aZ = LevelZ(box.LevelFrom), bZ = LevelZ(box.LevelTo);
                // Levels given in either order produce the same range.
                minZ = Math.Min(aZ, bZ); maxZ = Math.Max(aZ, bZ);
            }
            return new ValueTuple<double[], double[]>(
                new[] { cells.Min(c => c.X), cells.Min(c => c.Y), minZ },
                new[] { cells.Max(c => c.X), cells.Max(c => c.Y), maxZ });
        }
    }
}

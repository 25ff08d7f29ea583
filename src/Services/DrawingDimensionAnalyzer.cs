using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the numbers a caller copies off a drawing: runs of dimension values and the callouts of parts ("Plate C 300 x 150 x 15
    /// steel", "8 M20 shear connectors"). It checks that each chain adds up and matches its runs against the members' dimensions and the
    /// callouts' sizes. It also works out which of a chain's points are bolt lines, and asks where the numbers do not decide.
    /// </summary>
    internal static class DrawingDimensionAnalyzer
    {
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

        // Every number that could name a distance on the sheet. The lookbehind stops a note's "M20" or "2x25" counting twice, since those
        // words are read apart from the dimensions below.
        private static readonly Regex Number = new Regex(
            @"(?<![A-Za-z\d.,])\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant, RegexTimeout);

        // A part callout's size: "300 x 150 x 15", or "100 x 50" for a member whose third dimension is not in the callout.
        private static readonly Regex SizeTriple = new Regex(
            @"(\d+(?:[.,]\d+)?)\s*[xX×*]\s*(\d+(?:[.,]\d+)?)(?:\s*[xX×*]\s*(\d+(?:[.,]\d+)?))?", RegexOptions.CultureInvariant, RegexTimeout);

        private static readonly Regex BoltSize = new Regex(@"\bM\s?(\d+)\b", RegexOptions.CultureInvariant, RegexTimeout);

        private static readonly string[] ViewWords =
        {
            "front", "side", "top", "plan", "section", "end", "elevation", "detail", "bottom"
        };

        public const int MaxChains = 20;
        public const int MaxValues = 30;
        public const int MaxCallouts = 20;
        public const int MaxCalloutLength = 200;
        private const double MaxPlateThickness = 40;
        public const string NoReading = "none";

        // The most bolt-line readings a chain is scored on; beyond that the chain asks instead.
        private const int MaxBoltLineReadings = 20000;

        public static void Validate(IReadOnlyList<DimensionChainInputDto> chains, IReadOnlyList<string> callouts)
        {
            if ((chains == null || chains.Count == 0) && (callouts == null || callouts.Count == 0))
            {
                throw new ModelEditValidationException("give at least one dimension chain or callout.");
            }

            if ((chains != null && chains.Count > MaxChains) || (callouts != null && callouts.Count > MaxCallouts))
            {
                throw new ModelEditValidationException($"at most {MaxChains} chains and {MaxCallouts} callouts per call.");
            }

            for (int index = 0; callouts != null && index < callouts.Count; index++)
            {
                string callout = callouts[index];
                if (callout != null && callout.Length > MaxCalloutLength)
                {
                    throw new ModelEditValidationException($"callouts[{index}] is {callout.Length} characters; a callout is at most {MaxCalloutLength}. Give each callout exactly as printed on the drawing, one per entry.");
                }
            }

            for (int chainIndex = 0; chains != null && chainIndex < chains.Count; chainIndex++)
            {
                // A null chain is refused here so Analyze can index chains without null checks.
                DimensionChainInputDto chain = chains[chainIndex] ?? throw new ModelEditValidationException($"chains[{chainIndex}] is empty.");

                Dictionary<string, System.Text.Json.JsonElement> unknown = chain.UnknownKeys;
                if (unknown != null && unknown.Count > 0)
                {
                    throw new ModelEditValidationException($"chains[{chainIndex}]: unknown key(s) {string.Join(", ", unknown.Keys.Select(k => "'" + k + "'"))}. A chain is {{values, name?, total?, boltLines?}}.");
                }

                if (chain.Values == null || chain.Values.Count == 0 || chain.Values.Count > MaxValues)
                {
                    throw new ModelEditValidationException($"chains[{chainIndex}].values needs 1 to {MaxValues} numbers, in order as printed.");
                }

                // Zero or negative values are refused, since positions must rise along the chain
                // for runs and symmetry to hold.
                if (chain.Values.Any(v => double.IsNaN(v) || double.IsInfinity(v) || v <= 0))
                {
                    throw new ModelEditValidationException($"chains[{chainIndex}].values must all be positive millimetres.");
                }

                if (chain.Total.HasValue && (double.IsNaN(chain.Total.Value) || double.IsInfinity(chain.Total.Value) || chain.Total.Value <= 0))
                {
                    throw new ModelEditValidationException($"chains[{chainIndex}].total must be a positive number.");
                }

                // Zero is allowed and means no bolt count, which skips bolt-line reading.
                if (chain.BoltLines.HasValue && (chain.BoltLines.Value < 0 || chain.BoltLines.Value > MaxValues))
                {
                    throw new ModelEditValidationException($"chains[{chainIndex}].boltLines must be between 0 and {MaxValues}.");
                }
            }
        }

        /// <summary>
        /// Reads each callout and chain against the members' dimensions and the callouts' part sizes, and asks about a chain whose sum is
        /// no size given anywhere.
        /// </summary>
        public static DrawingDimensionsResultDto Analyze(
            IReadOnlyList<DimensionChainInputDto> chains,
            IReadOnlyList<string> callouts,
            IReadOnlyList<DimensionReference> members)
        {
            List<string> questions = new List<string>();

            List<CalloutResultDto> calloutResults = callouts.Select(c => ReadCallout(c, members)).ToList();

            // The members' dimensions, then the sizes of every callout that reads as something.
            List<DimensionReference> references = new List<DimensionReference>(members);
            // Callouts that read as nothing add no sizes, so a stray number in a note cannot
            // become a reference.
            foreach (CalloutResultDto callout in calloutResults.Where(c => c.Reading != null))
            {
                references.AddRange(SizeOf(callout.Text).Select(v => new DimensionReference($"'{callout.Text}'", v, false)));
            }

            List<DimensionChainResultDto> chainResults = new List<DimensionChainResultDto>();
            for (int index = 0; index < chains.Count; index++)
            {
                chainResults.Add(ReadChain(chains[index], chains[index].Name ?? $"chain {index + 1}", references, members, questions));
            }

            // Every size a chain's sum may stand for: the references and the totals given with the chains.
            List<double> setSizes = references.Select(r => r.Value).Concat(chains.Where(c => c.Total.HasValue).Select(c => c.Total.Value)).ToList();
            foreach (DimensionChainResultDto chain in chainResults.Where(c => c.Values.Count > 1))
            {
                // A chain whose every value is a known size is a stack of parts.
                if (chain.Values.All(v => references.Any(r => Close(v, r.Value))))
                {
                    continue;
                }

                // Values of plate thickness or less are plates side by side, which the chain notes itself.
                if (chain.Values.All(v => v <= MaxPlateThickness))
                {
                    continue;
                }

                // A sum that is no given size, and that no other chain shares, is asked about.
                if (references.Count > 0
                    && !setSizes.Any(t => Close(chain.Sum, t))
                    && chainResults.All(o => o == chain || !Close(o.Sum, chain.Sum)))
                {
                    questions.Add($"'{chain.Name}' adds up to {F(chain.Sum)}, which is no plate size or member dimension given: check its numbers, or list the plate it measures as a callout.");
                }
            }

            return new DrawingDimensionsResultDto(
                references.Select(r => r.Label + ": " + F(r.Value)).Distinct().ToList(),
                chainResults,
                calloutResults,
                questions,
                (questions.Count == 0 ? "The numbers are consistent. " : "Some numbers do not fit together: ask the user the questions before building. ")
                + "Use each chain's boltLines as the bolt row/column positions, measured from that chain's START (its first value's end). Matches say what a run of numbers measures; a symmetric chain's middle value is a spacing centred on the centre line. Show the user this reading next to the drawing before building anything.");
        }

        private static DimensionChainResultDto ReadChain(
            DimensionChainInputDto input,
            string name,
            IReadOnlyList<DimensionReference> references,
            IReadOnlyList<DimensionReference> members,
            List<string> questions)
        {
            IReadOnlyList<double> values = input.Values;

            // What runs of consecutive values match, longest runs first in the result.
            List<(int Size, string Note)> runSums = new List<(int Size, string Note)>();

            // The chain's points that an exact member dimension starts or ends at.
            HashSet<int> features = new HashSet<int>();

            List<double> positions = new List<double> { 0 };
            foreach (double v in values)
            {
                positions.Add(positions[positions.Count - 1] + v);
            }

            double sum = positions[positions.Count - 1];
            List<string> notes = new List<string>();

            string total;
            if (input.Total == null)
            {
                total = $"no total given; the values add up to {F(sum)}";
            }
            else if (Tight(sum, input.Total.Value))
            {
                total = $"ok: {string.Join(" + ", values.Select(F))} = {F(sum)} = the total {F(input.Total.Value)}";
            }
            else
            {
                total = $"MISMATCH: the values add up to {F(sum)} but the total is {F(input.Total.Value)} (difference {F(input.Total.Value - sum)})";
                // The loose tolerance is used here so a sum that lands near a known size suggests
                // the total measures something else.
                List<string> stated = references.Where(r => Close(sum, r.Value)).Select(r => r.Label).ToList();
                questions.Add(stated.Count > 0
                    ? $"'{name}': {string.Join(" + ", values.Select(F))} = {F(sum)}, which is {string.Join(" / ", stated)} - so this chain does not span the {F(input.Total.Value)}; the {F(input.Total.Value)} is probably a separate overall dimension (e.g. the plate). Is that right?"
                    : $"'{name}': {string.Join(" + ", values.Select(F))} = {F(sum)}, not the total {F(input.Total.Value)}. A number is misread or missing (difference {F(input.Total.Value - sum)}), or the total belongs to another dimension line; read it again.");
            }

            // This second question is raised only when the chain agrees with its own total (or has
            // none) yet is merely close, not tight, to a callout size: a near-miss that the first
            // mismatch check cannot catch.
            if (values.Count > 1 && (!input.Total.HasValue || Tight(sum, input.Total.Value))
                && !references.Any(r => Tight(sum, r.Value)))
            {
                List<DimensionReference> stated = references.Where(r => !r.Locates && Close(sum, r.Value)).ToList();
                if (stated.Count > 0)
                {
                    questions.Add($"'{name}': the chain totals {F(sum)} but the callout {string.Join(" / ", stated.Select(r => r.Label).Distinct())} says {F(stated[0].Value)} (difference {F(stated[0].Value - sum)}): is a value misread, or does the chain not run to the plate's edges? Which is the plate dimension, {F(sum)} or {F(stated[0].Value)}?");
                }
            }

            for (int from = 0; from < positions.Count; from++)
            {
                for (int to = from + 1; to < positions.Count; to++)
                {
                    double run = positions[to] - positions[from];
                    foreach (DimensionReference reference in references.Where(r => Close(run, r.Value)))
                    {
                        bool exact = Tight(run, reference.Value);
                        string equals = exact ? "=" : "≈";
                        string equation = to - from == 1
                            ? $"{F(run)} {equals} {reference.Label}"
                            : $"{string.Join("+", values.Skip(from).Take(to - from).Select(F))} = {F(run)} {equals} {reference.Label}";
                        runSums.Add((to - from, equation + $" (from {F(positions[from])} to {F(positions[to])})"));

                        // Only a point that lines up exactly with a member's own dimension is a feature.
                        if (exact && reference.Locates && members.Contains(reference))
                        {
                            features.Add(from);
                            features.Add(to);
                        }
                    }
                }
            }

            // A chain symmetric about its own centre, with an odd number of values: the middle value is a spacing the drawing prints once
            // (e.g. a gauge of 150, centred on the centre line), not a distance to count as a bolt line.
            bool symmetric = values.Count >= 2
                && Enumerable.Range(0, values.Count / 2).All(k => Close(values[k], values[values.Count - 1 - k]));
            if (symmetric && values.Count % 2 == 1 && values.Count >= 3)
            {
                double middle = values[values.Count / 2];
                notes.Add($"Symmetric: the middle {F(middle)} is a spacing centred on the centre line (e.g. a bolt gauge of {F(middle)}, bolts {F(middle / 2)} either side of the centre line); the outer values run from those lines outwards.");

                // If the whole chain's total matches a member's own dimension, the outer pieces are measured to that member, not to a plate.
                List<DimensionReference> stated = references.Where(r => r.Locates ? Close(sum, r.Value) : Tight(sum, r.Value)).ToList();
                if (stated.Count > 0)
                {
                    notes.Add($"The whole chain ({F(sum)}) {(stated.All(r => Tight(sum, r.Value)) ? "equals" : "is about")} {string.Join(" / ", stated.Select(r => r.Label + " (" + F(r.Value) + ")"))}: the outer values are measured to {(stated.Any(r => r.Locates) ? "that member's edges, not to a plate's edges." : "that plate's edges.")}");
                }
            }

            // A chain where every value is a known size is a stack of parts laid side by side, not a run of distances to read as bolt lines.
            List<double>? boltLines = null;
            // This test is tight while the check in Analyze uses the loose tolerance, so a chain
            // can skip the Analyze question and still get no stack note here.
            if (values.Count > 1 && values.All(v => references.Any(r => Tight(v, r.Value))))
            {
                notes.Add($"Every value is a known size, so this is a stack of parts side by side: {string.Join(", ", values.Select(v => $"{F(v)} ({references.First(r => Tight(v, r.Value)).Label})"))}.");
            }
            else if (values.Count > 1)
            {
                if (values.All(v => v <= MaxPlateThickness))
                {
                    notes.Add($"Every value is {F(MaxPlateThickness)} mm or less: most likely plate thicknesses side by side (a stack {F(sum)} thick, e.g. an end plate against a side plate), not distances to read as bolt or edge positions.");
                }
            }

            // Every dimensioned point between the chain's ends is a bolt line or an edge.
            List<int> interior = Enumerable.Range(1, Math.Max(0, positions.Count - 2)).ToList();

            if (input.BoltLines is int wanted && wanted > 0)
            {
                // The interior points no member dimension explains are the first candidates for bolt lines.
                List<int> nonFeatures = interior.Where(k => !features.Contains(k)).ToList();
                // When the points no member dimension explains are exactly as many as the bolts,
                // they are the bolt lines without scoring.
                if (nonFeatures.Count == wanted)
                {
                    boltLines = nonFeatures.Select(k => R(positions[k])).ToList();
                    List<string> unmarked = interior.Except(nonFeatures).Select(k => F(positions[k])).ToList();
                    notes.Add($"Bolt lines at {string.Join(", ", boltLines.Select(F))} from the chain's start" + (unmarked.Count > 0 ? $"; {string.Join(", ", unmarked)} mark member faces, not bolts." : "."));
                }
                else if (interior.Count == wanted)
                {
                    boltLines = interior.Select(k => R(positions[k])).ToList();
                    notes.Add($"Bolt lines at {string.Join(", ", boltLines.Select(F))} from the chain's start (every interior point).");
                }
                else
                {
                    // The readings are scored, and one is taken only when it alone scores best; otherwise the user is asked.
                    List<int> pool = nonFeatures.Count >= wanted ? nonFeatures : interior;
                    List<int>? chosen = null;
                    List<List<int>> candidates = new List<List<int>>();
                    // With a pool no larger than the bolt count there is nothing to choose
                    // between, so the chain goes straight to the answer lookup or a question.
                    if (pool.Count > wanted)
                    {
                        (chosen, candidates) = ChooseBoltLines(positions, pool, wanted, references);
                    }

                    List<string> unmarked = interior.Where(k => features.Contains(k)).Select(k => F(positions[k])).ToList();
                    if (chosen != null)
                    {
                        boltLines = chosen.Select(k => R(positions[k])).ToList();
                        notes.Add($"Bolt lines at {string.Join(", ", boltLines.Select(F))} from the chain's start: {Reason(positions, chosen)}." + (unmarked.Count > 0 ? $" {string.Join(", ", unmarked)} mark member faces." : string.Empty) + Unexplained(positions, pool.Except(chosen).ToList(), references));
                    }
                    else if (BoltLinesAnswer(name, values, wanted, candidates, positions) is (var answer, var source))
                    {
                        boltLines = answer;
                        notes.Add($"Bolt lines at {string.Join(", ", boltLines.Select(F))} from the chain's start: {source}." + (unmarked.Count > 0 ? $" {string.Join(", ", unmarked)} mark member faces." : string.Empty));
                    }
                    else
                    {
                        questions.Add($"'{name}': the drawing shows {wanted} bolt line(s) but the chain has {interior.Count} interior points " +
                            $"({string.Join(", ", interior.Select(k => F(positions[k])))}); " + (unmarked.Count > 0 ? $"{string.Join(", ", unmarked)} mark member faces, " : "none of them is a member face, ") +
                            (interior.Count < wanted ? "so the chain has fewer points than bolt lines: is a value missing, or is the bolt count wrong?" : candidates.Count > 1 ? $"and several readings fit equally well (e.g. {string.Join(" or ", candidates.Take(3).Select(r => string.Join("/", r.Select(k => F(positions[k])))))}). " : "and no symmetric or directly dimensioned set of points stands out. ") +
                            "Which points are the bolts?");
                    }
                }
            }
            else if (interior.Count > 0 && !values.All(v => v <= MaxPlateThickness))
            {
                notes.Add($"Interior points (bolt lines or edges) at {string.Join(", ", interior.Select(k => F(positions[k])))} from the chain's start; give boltLines to have them told apart.");
            }

            return new DimensionChainResultDto(name, values, positions.Select(R).ToList(), R(sum), total, symmetric, runSums.OrderByDescending(m => m.Size).Select(m => m.Note).Distinct().Take(12).ToList(), boltLines, notes);
        }

        /// <summary>The key a bolt-line answer is kept under: the view word in the chain's name, the chain's values and the bolt count.</summary>
        internal static string BoltLinesKey(string name, IReadOnlyList<double> values, int wanted)
        {
            string lower = (name ?? string.Empty).ToLowerInvariant();
            // A name with no view word falls back to "view", so unnamed chains with the same
            // values and bolt count share one stored answer.
            string? view = ViewWords.FirstOrDefault(w => Regex.IsMatch(lower, @"\b" + w + @"\b", RegexOptions.CultureInvariant, RegexTimeout)) ?? "view";
            return view + "|" + string.Join(" ", values.Select(F)) + "|" + wanted.ToString(CultureInfo.InvariantCulture);
        }

        private static string Option(List<double> positions, List<int> reading) => string.Join("/", reading.Select(k => F(positions[k])));

        /// <summary>
        /// The reading the user already chose among a chain's equally good readings, if any; otherwise the choice is recorded as a pending
        /// question with the readings as its options.
        /// </summary>
        private static (List<double>? Answer, string Source)? BoltLinesAnswer(string name, IReadOnlyList<double> values, int wanted, List<List<int>> readings, List<double> positions)
        {
            // Only a tie between two or more readings is worth remembering; with one or none there
            // is nothing for the user to pick.
            DecisionScope? scope = readings.Count >= 2 ? DecisionScope.For("boltLines") : null;
            if (scope == null)
            {
                return null;
            }

            string key = BoltLinesKey(name, values, wanted);
            List<string> options = readings.Select(r => Option(positions, r)).ToList();
            DecisionRecord? entry;
            string? answer = scope.Answer(key, out entry);

            // The stored answer is matched against the options by their printed text, so it only
            // applies while the chain gives the same positions in the same format.
            int index = answer == null ? -1 : options.IndexOf(answer);
            if (index >= 0)
            {
                return (readings[index].Select(k => R(positions[k])).ToList(), entry != null ? DecisionMemory.UsedText(entry) : "the reading the user chose");
            }

            // A pending question is added when nothing is recorded yet, or when a recorded answer
            // names no current option; an explicit "none" answer is left alone so the user is not
            // asked again.
            if (answer == null || (answer != NoReading && entry != null))
            {
                scope.AddPending(key, $"{name} ({string.Join(" ", values.Select(F))}, {wanted.ToString(CultureInfo.InvariantCulture)} bolt line(s))", 1, options);
            }

            return null;
        }

        /// <summary>
        /// Scores every way to take the wanted number of bolt lines out of the pool: symmetric about the chain's centre counts most, then
        /// consecutive points, then leaving only points a member dimension explains. A reading is chosen when it alone scores best (and at
        /// least 2); otherwise the best readings, up to three, are returned as candidates.
        /// </summary>
        private static (List<int>? Chosen, List<List<int>> Candidates) ChooseBoltLines(List<double> positions, List<int> pool, int wanted, IReadOnlyList<DimensionReference> references)
        {
            // The count of readings is estimated before any subset is built, so a pool like 30
            // points choose 10 never gets enumerated; returning no candidates then sends the chain
            // to a plain question instead of a pending choice.
            if (Binomial(pool.Count, wanted) > MaxBoltLineReadings)
            {
                return (null, new List<List<int>>());
            }

            // Symmetry scores 4, adjacency 2 and a fully explained remainder 1, so a symmetric
            // reading outranks any reading that is only consecutive and explained (2 + 1 = 3).
            List<(List<int> Set, int Score)> all = Subsets(pool, wanted).Select(s => (Set: s,
                Score: (Symmetric(positions, s) ? 4 : 0) + (Adjacent(s) ? 2 : 0) +
                    (Explain(positions, pool.Except(s).ToList(), references).Unexplained.Count == 0 ? 1 : 0))).ToList();
            int best = all.Max(s => s.Score);
            List<List<int>> fit = all.Where(s => s.Score == best).Select(s => s.Set).ToList();
            // A best score below 2 means the only point a reading earned was the remainder being
            // explained, which is not taken as enough to choose or to offer as candidates.
            return best >= 2 && fit.Count == 1 ? (fit[0], new List<List<int>>()) : (null, best >= 2 ? fit.Take(3).ToList() : new List<List<int>>());
        }

        private static string Reason(List<double> positions, List<int> chosen)
        {
            double sum = positions[positions.Count - 1];
            List<double> spacings = chosen.Skip(1).Select((k, i) => positions[k] - positions[chosen[i]]).ToList();
            bool symmetric = Symmetric(positions, chosen);
            if (symmetric && Adjacent(chosen) && chosen.Count == 2)
            {
                return $"the pair symmetric about the chain's centre ({F(sum / 2)}) whose spacing is printed as one value, i.e. a gauge of {F(spacings[0])} centred on the centre line, {F(positions[chosen[0]])} from each end";
            }

            List<string> reasons = new List<string>();
            if (symmetric)
            {
                reasons.Add($"symmetric about the chain's centre ({F(sum / 2)})");
            }

            if (Adjacent(chosen) && chosen.Count > 1)
            {
                reasons.Add($"each spacing ({string.Join(", ", spacings.Select(F))}) is printed as one value, as a gauge or pitch is");
            }

            return string.Join("; ", reasons);
        }

        private static string Unexplained(List<double> positions, List<int> rest, IReadOnlyList<DimensionReference> references)
        {
            if (rest.Count == 0)
            {
                return string.Empty;
            }

            (List<string> Explained, List<int> Unexplained) along = Explain(positions, rest, references);
            string result = string.Empty;
            if (along.Explained.Count > 0)
            {
                result += $" Not bolt lines: {string.Join("; ", along.Explained)}, probably that member's faces or edges.";
            }

            if (along.Unexplained.Count > 0)
            {
                result += $" {string.Join(", ", along.Unexplained.Select(k => F(positions[k])))} match no member dimension: edges or other details, not bolt lines.";
            }

            return result;
        }

        /// <summary>
        /// Of the given points, those that a member dimension runs to or from (counting the chain's two ends as points too) are explained,
        /// with the runs that explain them; the rest are returned as unexplained.
        /// </summary>
        private static (List<string> Explained, List<int> Unexplained) Explain(List<double> positions, List<int> rest, IReadOnlyList<DimensionReference> references)
        {
            // The chain's two ends are added so a member dimension running from an end to one
            // point explains that point.
            List<int> anchored = rest.Concat(new[] { 0, positions.Count - 1 }).Distinct().OrderBy(k => k).ToList();

            HashSet<int> covered = new HashSet<int>();
            List<string> explained = new List<string>();
            foreach (int from in anchored)
            {
                // Only runs that touch at least one of the given points are tried; a run between
                // the two ends alone explains nothing.
                foreach (int to in anchored.Where(j => j > from && (rest.Contains(from) || rest.Contains(j))))
                {
                    double run = positions[to] - positions[from];
                    // Only the first locating reference close to the run is reported, and callout
                    // sizes never explain a point.
                    DimensionReference? stated = references.FirstOrDefault(r => r.Locates && Close(run, r.Value));
                    if (stated != null)
                    {
                        explained.Add($"{F(positions[from])} to {F(positions[to])} = {F(run)} {(Tight(run, stated.Value) ? "=" : "≈")} {stated.Label} ({F(stated.Value)})");
                        covered.Add(from);
                        covered.Add(to);
                    }
                }
            }

            return (explained, rest.Where(k => !covered.Contains(k)).ToList());
        }

        private static bool Symmetric(List<double> positions, List<int> set)
        {
            double sum = positions[positions.Count - 1];
            // A set is symmetric when every point has a partner mirrored about half the sum within
            // 1 mm; a point at the exact centre partners itself.
            return set.All(p => set.Any(q => Math.Abs(positions[p] + positions[q] - sum) <= 1));
        }

        /// <summary>
        /// A single point is never adjacent, so one bolt line earns no adjacency score.
        /// </summary>
        private static bool Adjacent(List<int> set) => set.Count > 1 && set.Skip(1).Select((k, i) => k - set[i]).All(d => d == 1);

        private static IEnumerable<List<int>> Subsets(List<int> pool, int size, int from = 0)
        {
            if (size == 0)
            {
                yield return new List<int>();
            }
            else
            {
                // The upper bound leaves enough later points to fill the subset, so each subset is
                // built once in ascending pool order.
                for (int i = from; i <= pool.Count - size; i++)
                {
                    foreach (List<int> rest in Subsets(pool, size - 1, i + 1))
                    {
                        // Each yielded list is new from the size-0 case, so inserting in place
                        // does not disturb another subset.
                        rest.Insert(0, pool[i]);
                        yield return rest;
                    }
                }
            }
        }

        private static double Binomial(int n, int k)
        {
            double result = 1;
            for (int i = 1; i <= k; i++)
            {
                // The product is kept in double and built term by term, so large counts grow
                // without integer overflow; e.g. 6 choose 2 is 5/1 × 6/2 = 15.
                result *= (double)(n - k + i) / i;
            }

            return result;
        }

        private static CalloutResultDto ReadCallout(string text, IReadOnlyList<DimensionReference> members)
        {
            List<double> numbers = new List<double>();
            try
            {
                foreach (Match number in Number.Matches(text))
                {
                    if (TryParse(number.Value, out double value))
                    {
                        numbers.Add(value);
                    }
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // Numbers the engine gives up on are simply not given, never guessed.
            }

            List<string> interpretations = new List<string>();
            List<string> matches = new List<string>();

            // A part measured in mm carries two dimensions as a minimum ("100 x 50"); when a third is written, the smallest is conventionally
            // the thickness.
            List<double> size = SizeOf(text);
            if (size.Count >= 2)
            {
                List<double> sorted = size.OrderByDescending(v => v).ToList();
                interpretations.Add(sorted.Count == 3
                    ? $"a part {F(sorted[0])} x {F(sorted[1])}, {F(sorted[2])} thick (the smallest number is the thickness)"
                    : $"a part {F(sorted[0])} x {F(sorted[1])}");

                foreach (double value in size)
                {
                    foreach (DimensionReference reference in members.Where(r => Close(value, r.Value)))
                    {
                        matches.Add($"{F(value)} = {reference.Label}");
                    }
                }

                // A longest size that matches no member but runs up to 100 mm past a member's depth is read as that depth plus the rest.
                double longest = sorted[0];
                if (!members.Any(r => Close(longest, r.Value)))
                {
                    foreach (DimensionReference member in members.Where(r => r.Label.EndsWith(" depth", System.StringComparison.Ordinal) && longest > r.Value + 1.5 && longest - r.Value <= 100))
                    {
                        matches.Add($"{F(longest)} = {member.Label} {F(member.Value)} + {F(longest - member.Value)}");
                    }
                }
            }

            Match? bolt = SafeMatch(BoltSize, text);
            if (bolt != null && bolt.Success)
            {
                interpretations.Add($"bolt diameter {bolt.Groups[1].Value} mm");
            }

            // A weld size is read only from text with no size pair, and is taken as the last
            // number, e.g. "fillet weld 6" gives 6.
            if (text.IndexOf("weld", System.StringComparison.OrdinalIgnoreCase) >= 0 && numbers.Count > 0 && size.Count == 0)
            {
                interpretations.Add($"weld size {F(numbers[numbers.Count - 1])} mm");
            }

            return new CalloutResultDto(text, numbers, interpretations.Count == 0 ? null : string.Join("; ", interpretations), matches.Distinct().ToList());
        }

        private static List<double> SizeOf(string text)
        {
            Match? triple = SafeMatch(SizeTriple, text);
            if (triple == null || !triple.Success)
            {
                return new List<double>();
            }

            List<double> size = new List<double>();
            for (int group = 1; group <= 3; group++)
            {
                if (triple.Groups[group].Success)
                {
                    if (!TryParse(triple.Groups[group].Value, out double value))
                    {
                        // One unparseable group voids the whole size rather than returning a size
                        // with a gap in it.
                        return new List<double>();
                    }

                    size.Add(value);
                }
            }

            return size;
        }

        private static Match? SafeMatch(Regex regex, string text)
        {
            try
            {
                return regex.Match(text);
            }
            catch (RegexMatchTimeoutException)
            {
                return null;
            }
        }

        // A coordinate the model works out (or a width it holds) and a gap measured off the sheet are not the same exact number: a small
        // millimetre slack here keeps a sum like 20.2 + 20.2 + 15 against 55.4 the same as a total that is genuinely short.
        internal static bool Close(double a, double b) => Math.Abs(a - b) <= Math.Max(1.5, 0.015 * Math.Abs(b));

        /// <summary>
        /// The exact test allows 0.6 mm or 0.5 % of the reference, e.g. 1.5 mm at 300.
        /// </summary>
        private static bool Tight(double a, double b) => Math.Abs(a - b) <= Math.Max(0.6, 0.005 * Math.Abs(b));

        /// <summary>
        /// A comma is read as a decimal point, so "12,5" is 12.5; thousands separators are not
        /// supported.
        /// </summary>
        private static bool TryParse(string text, out double value) =>
            double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsInfinity(value);

        /// <summary>
        /// Positions are rounded to 2 decimals, the same precision F prints, so returned numbers
        /// match the text of the notes.
        /// </summary>
        private static double R(double value) => Math.Round(value, 2);

        private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}

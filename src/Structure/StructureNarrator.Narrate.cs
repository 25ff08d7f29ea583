/*
 * Builds what analyze_structure returns from a structure graph. Narrate sorts the members by id
 * and fills one StructureFacts section at a time: counts, grid, storeys, member lines, framing,
 * trusses, bracing, connections, unfinished ends, concrete, crossings and cantilevers. Last, it
 * renders the text from those facts and the grid. Later steps read or change earlier ones, so the
 * order of calls matters. The helpers below turn tallies, spans, lengths and fixity into
 * invariant-culture strings, and every tie is broken by a fixed ordering so the same model gives
 * the same words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Turns a structure graph into what <c>analyze_structure</c> reports: a plain-English paragraph a
    /// structural engineer can read, and the typed facts behind it.
    ///
    /// The narration is templated, not written by a model. Every number in it comes from the graph, and
    /// running it again on the same model returns the same words.
    /// </summary>
    public static partial class StructureNarrator
    {
        /// <summary>Longest the narration text may run.</summary>
        public const int MaxTextChars = 2000;

        /// <summary>How many unfinished cuts and free ends the result spells out.</summary>
        public const int MaxUnfinishedListed = 50;

        /// <summary>How many member lines the result inlines.</summary>
        public const int MaxMemberLines = 40;

        /// <summary>How far beyond the scoped members, in mm, a grid line still counts as inside the scope.</summary>
        internal const double ScopeLineMargin = 500;

        /// <summary>How many levels before the narration stops naming them one at a time.</summary>
        public const int MaxLevelsListed = 4;

        /// <summary>Steepest slope, in degrees, at which a brace still counts as plan bracing.</summary>
        public const double PlanBraceMaxSlope = 20;

        /// <summary>How many braced bays to name before "same picture over N bays".</summary>
        public const int MaxBracedBaysNamed = 4;

        /// <summary>How many member lines go in the text; the rest are counted.</summary>
        public const int MaxLinesInText = 8;

        /// <summary>
        /// Narrates the frame and the typed facts behind the words. <paramref name="scoped"/> is true when the
        /// caller's <c>where</c> selection committed to the grid bays.
        /// </summary>
        public static (string Text, StructureFacts Facts) Narrate(StructureGraph graph, GridLocator grid,
            LearnInput input, string model, string scope, bool truncated, bool scoped = false)
        {
            var facts = new StructureFacts
            {
                Model = model,
                Scope = scope,
                Truncated = truncated,
                JointsFound = graph.JointsFound,
                JointsAnalysed = graph.JointsAnalysed,
            };

            // Sorting by id fixes the order every later list and "first" pick sees, which keeps
            // repeated runs word-for-word identical.
            var members = graph.Members.OrderBy(n => n.Id).ToList();
            facts.Counts = Counts(graph, members, input);
            // A scoped run names only the grid lines near the members it read.
            facts.Grid = GridFacts(grid, scoped ? members.SelectMany(n => new[] { n.Start, n.End }).OfType<double[]>().ToList() : null);
            // Storeys must exist before LevelSpans, which takes them as input.
            facts.Storeys = StoreyClassifier.Classify(StoreyClassifier.FromGraph(members), grid.Levels, grid.PlaceOf, scoped);
            facts.Levels = LevelSpans(members, facts.Storeys);
            facts.MemberLines = MemberLines(graph, members, grid, input);
            facts.Framing = Framing(graph, members);
            facts.Trusses = TrussFamilies(graph, grid);

            // Plan braces are split off so each member is judged by exactly one of PlanBracing or
            // Stability, never both.
            var plan = new HashSet<int>(members.Where(IsPlanBrace).Select(n => n.Id));
            facts.PlanBracing = PlanBracing(graph, members.Where(n => plan.Contains(n.Id)).ToList(), grid);
            facts.Stability = Stability(graph, members.Where(n => !plan.Contains(n.Id)).ToList(), grid);

            facts.Connections = Connections(graph, input);

            // The full unfinished list drives the count and the groups, while FairShare caps only
            // the listed entries at MaxUnfinishedListed.
            var unfinished = Unfinished(graph);
            facts.UnfinishedCount = unfinished.Count;
            facts.Unfinished = FairShare(unfinished, MaxUnfinishedListed);
            facts.UnfinishedGroups = GroupUnfinished(unfinished);

            facts.EndsOutsideScope = graph.EndsOutsideScope.Count;
            // EndsOutsideScope holds one entry per end, so a member with both ends outside appears
            // twice. The count above counts ends, while this list takes distinct member ids and
            // caps them at MaxUnfinishedListed.
            facts.EndsOutsideScopeIds = graph.EndsOutsideScope.Select(x => x.Item1).Distinct().OrderBy(i => i).Take(MaxUnfinishedListed).ToList();
            facts.EndsOutsideScopeUnchecked = graph.EndsOutsideScopeUnchecked;

            // Concrete facts appear only when the graph found concrete. Ids is copied into a new
            // list, so the facts do not share the graph's list.
            if (graph.Concrete != null)
            {
                var c = graph.Concrete;
                facts.Concrete = new ConcreteFacts
                {
                    Footings = c.Footings,
                    GroundBeams = c.GroundBeams,
                    Beams = c.Beams,
                    Columns = c.Columns,
                    Slabs = c.Slabs,
                    Walls = c.Walls,
                    Other = c.Other,
                    Total = c.Total,
                    SteelEndsOnConcrete = c.SteelEndsOnConcrete,
                    Ids = new List<int>(c.Ids),
                    Text = ConcreteText(c),
                };
            }

            // Example: crossings {"brace A": 3, "rod B": 1} sum to 4 and give "4 place(s) ... (not
            // unfinished; mostly brace A x3)". With a single entry, neither "mostly" nor the "xN"
            // suffix is added.
            facts.BracingCrossings = graph.BracingCrossings.Values.Sum();
            if (facts.BracingCrossings > 0)
            {
                var byMember = graph.BracingCrossings.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
                var most = byMember.Count > 1 ? "mostly " : string.Empty;
                facts.BracingCrossingsMost = most + byMember[0].Key;
                facts.BracingCrossingsText = facts.BracingCrossings.ToString(CultureInfo.InvariantCulture)
                    + " place(s) where bracing passes another member away from both their ends with nothing joining them (not unfinished; " + most + byMember[0].Key + (byMember.Count > 1 ? " x" + byMember[0].Value.ToString(CultureInfo.InvariantCulture) : string.Empty) + ")";
            }

            // This must run after Counts has built facts.Counts, because it writes the cantilever
            // tally into it.
            CantileverFacts(graph, facts);

            // SystemsText reads the finished facts, so it comes after every section is filled.
            facts.Systems = SystemsText(facts);

            // Notes are de-duplicated by ordinal comparison, and only the first 20 are kept, in
            // graph order.
            facts.Notes.AddRange(graph.Notes.Distinct(StringComparer.Ordinal).Take(20));

            return (Text(facts, grid), facts);
        }

        // A cantilever end is a structural feature an engineer designs and reports - the overhang of a
        // car-port roof - not an unfinished cut, so it is told apart from them here. The ids go in facts so
        // the count's claim can be held to what was reported.
        private static void CantileverFacts(StructureGraph graph, StructureFacts facts)
        {
            // Only free ends typed "cantilever end" count. Sorting by member then end makes the
            // example chosen below stable.
            var cantilevers = graph.FreeEnds.Where(f => f.Type == "cantilever end").OrderBy(f => f.MemberId).ThenBy(f => f.End, StringComparer.Ordinal).ToList();
            facts.Cantilevers = cantilevers.Count;
            facts.Counts.Cantilevers = cantilevers.Count;
            if (cantilevers.Count == 0)
                return;

            var nameCulture = CultureInfo.InvariantCulture;
            // A member can have a cantilever at both ends, so the ids are de-duplicated while the
            // count stays per end.
            facts.CantileverIds = cantilevers.Select(f => f.MemberId).Distinct().Take(MaxUnfinishedListed).ToList();
            // Ends are grouped by role plus profile, and a member missing from Nodes falls into
            // the empty key. Example: three ends on rafters and one on a purlin give "4 cantilever
            // end(s) (mostly rafter ...; e.g. ...)".
            var byMember = cantilevers.GroupBy(f => graph.Nodes.TryGetValue(f.MemberId, out var m) ? (m.Role + " " + m.Profile) : string.Empty, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
            // The example comes from the first end of the largest group.
            var first = byMember[0].First();
            facts.CantileversText = cantilevers.Count.ToString(nameCulture) + " cantilever end(s) ("
                + (byMember.Count > 1 ? "mostly " : string.Empty) + byMember[0].Key
                + (first.Text != null ? "; e.g. " + first.Text : string.Empty)
                + ")";
        }

        internal static string ConcreteText(ConcreteFacts c)
        {
            var inv = CultureInfo.InvariantCulture;
            var kinds = new List<string>();

            // A kind with zero parts is left out, and a count of one takes the singular word.
            void Kind(int n, string singular, string plural)
            {
                if (n > 0)
                    kinds.Add(n.ToString(inv) + " " + (n == 1 ? singular : plural));
            }

            Kind(c.Footings, "footing", "footings");
            Kind(c.GroundBeams, "ground beam", "ground beams");
            Kind(c.Columns, "column", "columns");
            Kind(c.Beams, "beam", "beams");
            Kind(c.Walls, "wall", "walls");
            Kind(c.Slabs, "slab", "slabs");
            Kind(c.Other, "other part", "other parts");

            // Example: Footings 2, Columns 1, Total 3, SteelEndsOnConcrete 4 give "... 3 parts (2
            // footings, 1 column); 4 steel member end(s) bear on it". Total is taken as given, not
            // summed from the kinds.
            return "Concrete, left out of the steel joint check: " + c.Total.ToString(inv) + " part" + (c.Total == 1 ? string.Empty : "s")
                + " (" + string.Join(", ", kinds) + ")"
                + (c.SteelEndsOnConcrete > 0 ? "; " + c.SteelEndsOnConcrete.ToString(inv) + " steel member end(s) bear on it" : string.Empty);
        }

        private static StructureCounts Counts(StructureGraph graph, List<StructureNode> members, LearnInput input)
        {
            // With no concrete this is zero, so DetailParts subtracts nothing for it.
            var concrete = graph.Concrete?.Total ?? 0;
            // Beams counts every beam-like role, so it overlaps the primary, secondary and crane
            // girder tallies. DetailParts counts parts with no member node and takes away cladding
            // and concrete, floored at zero. Example: 50 non-member parts, 10 cladding and 5
            // concrete give 35.
            return new StructureCounts
            {
                Members = members.Count,
                Columns = members.Count(n => n.Role == "column"),
                Beams = members.Count(n => StructureRoles.IsBeamLike(n.Role)),
                PrimaryBeams = members.Count(n => n.Role == "primary beam"),
                SecondaryBeams = members.Count(n => n.Role == "secondary beam"),
                Purlins = members.Count(n => n.Role == "purlin"),
                Rafters = members.Count(n => n.Role == "rafter"),
                Braces = members.Count(n => n.Role == "brace"),
                RodBraces = members.Count(n => n.Role == "rod brace"),
                Hangers = members.Count(n => n.Role == "hanger"),
                CraneGirders = members.Count(n => n.Role == "crane girder"),
                FlyBraces = members.Count(n => n.Role == "fly brace"),
                Concrete = concrete,
                Apart = graph.ApartPairs,
                Rods = members.Count(n => n.Role == "rod"),
                Trusses = graph.Trusses.Count,
                TrussChords = members.Count(n => StructureRoles.IsChord(n.Role)),
                TrussWebs = members.Count(n => StructureRoles.IsTrussWeb(n.Role)),
                CladdingMembers = graph.CladdingMembers,
                DeckSheets = graph.DeckSheets,
                DetailParts = Math.Max(0, input.Parts.Count(p => !graph.Nodes.TryGetValue(p.Id, out var node) || node.Kind != "member")
                    - graph.CladdingMembers - concrete),
                BoltGroups = input.Bolts.Count,
                Welds = input.Welds.Count,
                Components = input.Components.Count,
            };
        }

        /// <summary>
        /// With null scope points, every family of every grid is listed in full. With points, a
        /// grid is kept only if some point maps to it and lies within 300 of it.
        /// </summary>
        internal static List<GridDirectionFacts> GridFacts(GridLocator grid, IReadOnlyList<double[]> scopePoints)
        {
            var result = new List<GridDirectionFacts>();
            for (var gi = 0; gi < grid.Grids.Count; gi++)
            {
                var g = grid.Grids[gi];
                var index = gi;
                var points = scopePoints?.Where(p => grid.IndexFor(p[0], p[1]) == index && !g.Locate(p[0], p[1], 300).Outside).ToList();
                if (points != null && points.Count == 0)
                    continue;

                for (var e = 0; e < g.Families.Count; e++)
                {
                    var f = g.Families[e];
                    var lines = f.Lines.ToList();
                    if (points != null)
                    {
                        // Each point is projected onto the family's normal (Nx, Ny). Lines whose
                        // offset lies within ScopeLineMargin of the projected range are kept:
                        // projections from 6000 to 18000 keep lines between 5500 and 18500.
                        var along = points.Select(p => f.Nx * p[0] + f.Ny * p[1]).ToList();
                        var lo = along.Min() - ScopeLineMargin;
                        var hi = along.Max() + ScopeLineMargin;
                        lines = lines.Where(l => l.Item2 >= lo && l.Item2 <= hi).ToList();
                        if (lines.Count == 0)
                            continue;
                    }

                    result.Add(new GridDirectionFacts
                    {
                        Grid = index,
                        Labels = g.Range(e, lines.Select(l => l.Item1)),
                        Lines = lines.Count,
                        Bays = Math.Max(0, lines.Count - 1),
                        Spacings = GridLocator.Spacings(lines.Skip(1).Select((l, k) => Math.Round(l.Item2 - lines[k].Item2, 1)).ToList()),
                        LinesRun = f.LinesRun,
                    });
                }
            }

            // If scoping removed every direction, the call is repeated unscoped, so the grid facts
            // are empty only when the grid itself has nothing.
            if (result.Count != 0 || scopePoints == null)
                return result;
            return GridFacts(grid, null);
        }

        internal static string GridText(IEnumerable<GridDirectionFacts> directions)
        {
            // Directions of one grid are joined with " by " and separate grids with "; grid ", in
            // grid index order, with the spacing part left off when it is empty.
            return string.Join("; grid ", directions.GroupBy(d => d.Grid).OrderBy(g => g.Key).Select(g => string.Join(" by ", g.Select(d =>
                d.Labels + " (" + d.Bays.ToString(CultureInfo.InvariantCulture) + " bay" + (d.Bays == 1 ? string.Empty : "s")
                + (d.Spacings.Length > 0 ? ": " + d.Spacings : string.Empty) + ")"))));
        }

        /// <summary>
        /// Span falls back in turn: stored span, then 3D distance between two full end points, then
        /// length, then 0.
        /// </summary>
        private static double Span(StructureNode n)
        {
            if (n.SpanMm.HasValue)
                return n.SpanMm.Value;
            if (n.Start != null && n.Start.Length == 3 && n.End != null && n.End.Length == 3)
                return StructureGraphBuilder.Distance(n.Start, n.End);
            return n.LengthMm ?? 0;
        }

        /// <summary>
        /// A stored top level is used first, then the average end height, then 0.
        /// </summary>
        private static double MidZ(StructureNode n)
        {
            if (n.TopZ.HasValue)
                return n.TopZ.Value;
            if (n.Start != null && n.Start.Length == 3 && n.End != null && n.End.Length == 3)
                return (n.Start[2] + n.End[2]) / 2;
            return 0;
        }

        /// <summary>
        /// Spans are bucketed to the nearest 50 mm, so 5980 and 6010 both count as 6000. The four
        /// most common buckets are kept, with ties going to the shorter span.
        /// </summary>
        private static string SpanList(IEnumerable<StructureNode> beams)
        {
            return string.Join(", ", beams
                .GroupBy(b => Math.Round(Span(b) / 50) * 50)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Take(4)
                .Select(g => GridLocator.Span(g.Key) + " (" + g.Count().ToString(CultureInfo.InvariantCulture) + ")"));
        }

        private static string Plural(string role, int count)
        {
            if (count == 1)
                return role;
            return role == "brace" ? "braces" : role + "s";
        }

        /// <summary>
        /// Non-positive values are ignored, and both ends of the range are rounded to 10 mm. If
        /// they differ by under 50, one value is given: for 2995, 3000 and 3020 the ends round to
        /// 3000 and 3020, so only the middle entry, 3000, is reported.
        /// </summary>
        private static string Lengths(IEnumerable<double> values)
        {
            var sorted = values.Where(v => v > 0).OrderBy(v => v).ToList();
            if (sorted.Count == 0)
                return string.Empty;

            var low = Math.Round(sorted[0] / 10) * 10;
            var high = Math.Round(sorted[sorted.Count - 1] / 10) * 10;
            if (high - low < 50)
                return GridLocator.Span(sorted[sorted.Count / 2]);
            return GridLocator.Span(low) + "-" + GridLocator.Span(high);
        }

        private static bool IsEndPlateReason(string reason)
        {
            // Prefixes are matched ordinally and are case-sensitive.
            return reason != null
                && (reason.StartsWith("flush end plate", StringComparison.Ordinal)
                    || reason.StartsWith("partial-depth end plate", StringComparison.Ordinal)
                    || reason.StartsWith("end plate", StringComparison.Ordinal));
        }

        /// <summary>
        /// Edges are tallied by fixity, with a missing fixity counted as "not judged", most
        /// frequent first and ties ordered by name.
        /// </summary>
        private static string Counts(IEnumerable<StructureEdge> edges)
        {
            return string.Join(", ", edges
                .GroupBy(e => e.Fixity ?? "not judged", StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Count().ToString(CultureInfo.InvariantCulture) + " " + g.Key));
        }

        private static string FixityBasis(List<StructureEdge> edges)
        {
            // An empty list passes All, so it yields the analysis-model wording.
            if (edges.All(e => e.FixitySource != null))
                return "from the analysis model's end conditions";
            if (edges.Any(e => e.FixitySource != null))
                return "judged from the details and the analysis model's end conditions";
            return "judged from the details, not from an analysis";
        }
    }
}

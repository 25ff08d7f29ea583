using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Writes the understanding of a steel model, from the truth the deterministic passes decided on,
    /// and nothing else. It reads <see cref="StructureGraph"/> and the judgments around it.
    /// </summary>
    public static partial class StructureNarrator
    {
        /// <summary>"First", "first and second", "first, second and third".</summary>
        private static string JoinAnd(List<string> items)
        {
            // Zero items give an empty string and one item gives itself, with no "and".
            if (items.Count <= 1) return string.Concat(items);
            return string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
        }

        /// <summary>
        /// One truss family, in the words a reviewer says it: where it sits, its shape and levels,
        /// its sections, and how it is fabricated.
        /// </summary>
        private static string TrussText(TrussFamilyFacts f)
        {
            var inv = CultureInfo.InvariantCulture;
            string bearing = f.GridLines != null
                ? (f.GridLines.Contains("-") || f.GridLines.Contains(",") ? " on grids " : " on grid ") + f.GridLines
                : " off the grid lines";
            // Between is shown only as a range containing "-"; a single name would repeat the grid
            // already given.
            string between = f.Between != null && f.Between.Contains("-") ? " (" + f.Between + ")" : string.Empty;
            string web = f.WebPattern != null ? ", " + f.WebPattern : string.Empty;
            string s = f.Count.ToString(inv) + " " + f.Shape + " truss" + (f.Count == 1 ? string.Empty : "es") + bearing
                     + ", span " + f.Span + " m" + between + web;
            string levels = "bottom chord at " + f.BottomLevel + ", "
                     + (f.Shape == "pitched" ? "ridge" : "top") + " at " + f.TopLevel
                     + (f.PitchDegrees != null ? " (pitch " + f.PitchDegrees.Value.ToString("0.#", inv) + " degrees)" : string.Empty)
                     + ", depth " + f.Depth + " m";
            var bits = new List<string> { levels, "chords " + string.Join(", ", f.ChordProfiles) + ", webs " + string.Join(", ", f.WebProfiles) };
            // A zero or negative piece count reads as "loose members"; "each" is added only when
            // several trusses share the count.
            string cut = f.Pieces > 0
                ? f.Pieces.ToString(inv) + " shop piece" + (f.Pieces == 1 ? string.Empty : "s") + (f.Count > 1 ? " each" : string.Empty)
                : "loose members";
            if (f.SplicesAt != null) cut += ", field splices " + f.SplicesAt + " (" + string.Join("; ", f.Splices) + ")";
            bits.Add(cut);
            bits.Add(f.Bearing != null ? "bearing on " + f.Bearing : "bearing on nothing found");
            return s + ": " + string.Join("; ", bits);
        }

        /// <summary>
        /// The plan bracing, grouped by section and by grid bay. A brace with an end on a top chord,
        /// rafter or purlin reads as roof bracing; the truss grid lines its ends join are named.
        /// </summary>
        private static List<PlanBracingFacts> PlanBracing(StructureGraph graph, List<StructureNode> braces, GridLocator grid)
        {
            var inv = CultureInfo.InvariantCulture;

            // Each brace, with whether it joins roof and the truss grid lines it ties between.
            var rows = new List<(StructureNode M, bool Roof, List<string> Lines)>();
            foreach (StructureNode b in braces)
            {
                // A brace with no edges gets an empty end list, so it is not roof bracing and
                // joins no truss lines; ends missing from graph.Nodes are dropped.
                var ends = (graph.EdgesOf.TryGetValue(b.Id, out List<StructureEdge> edges) ? edges : new List<StructureEdge>())
                    .Select(e => e.Source == b.Id ? e.Target : e.Source)
                    .Select(id => graph.Nodes.TryGetValue(id, out var n) ? n : null)
                    .OfType<StructureNode>().ToList();
                bool roof = ends.Any(n => n.Role == "top chord" || n.Role == "rafter" || n.Role == "purlin");

                // The truss lines the brace actually joins: an end that is part of a truss that sits
                // on a grid line.
                var lines = ends.Where(n => StructureRoles.IsTrussMember(n.Role) && n.Truss != null)
                                .Select(n => graph.Trusses.FirstOrDefault(t => t.Name == n.Truss)?.GridLine)
                                .Where(l => l != null).Select(l => l!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                rows.Add((b, roof, lines));
            }

            var groups = new List<PlanBracingFacts>();
            // Profiles are squashed and upper-cased before grouping, so spelling variants of one
            // section share a group; the shown profile is the first brace's own spelling.
            var keys = rows.GroupBy(r => (Profile: DesignRules.Squash(r.M.Profile).ToUpperInvariant(),
                                          GridIndex: grid.IndexFor((r.M.Start[0] + r.M.End[0]) / 2, (r.M.Start[1] + r.M.End[1]) / 2)))
                           .OrderByDescending(g => g.Count())
                           .ThenBy(g => g.Key.Profile, StringComparer.Ordinal)
                           .ThenBy(g => g.Key.GridIndex);
            foreach (var group in keys)
            {
                // The group key carries an index into grid.Grids, so bay and family lookups below
                // use the same grid the braces' midpoints were located in.
                GridLocator line = grid.Grids[group.Key.GridIndex];

                // The distinct lines the group's braces join that belong to a family of this grid.
                var lines = group.SelectMany(r => r.Lines).Distinct(StringComparer.OrdinalIgnoreCase)
                                 .Where(l => line.FamilyOf(l) >= 0).ToList();
                // The family is taken from the first joined line alone; lines from another family
                // of the same grid are still listed but do not choose the bay.
                int fam = lines.Count > 0 ? grid.Grids[group.Key.GridIndex].FamilyOf(lines[0]) : -1;
                var mids = group.SelectMany(r => new[] { r.M.Start, r.M.End }).ToList();
                // With no joined truss line, a two-family grid gives a combined bay such as
                // "2-3/A-B", but only when both families find a bay; otherwise the group reads as
                // off the grid bays.
                string? bay = fam >= 0
                    ? line.BayOf(fam, mids, 300)
                    : (line.Families.Count == 2
                        ? (line.BayOf(0, mids, 300) is { } a && line.BayOf(1, mids, 300) is { } b ? a + "/" + b : null)
                        : null);

                // The lines in the order the grid has them, not alphabetically: "A" sorts before
                // "B1" and "A-B".
                if (fam >= 0)
                {
                    var order = grid.Grids[group.Key.GridIndex].Families[fam].Lines.Select(l => l.Item1).ToList();
                    // A line missing from the family's list gets index -1 and sorts first; OrderBy
                    // is stable, so ties keep their earlier order.
                    lines = lines.OrderBy(l => order.FindIndex(x => string.Equals(x, l, StringComparison.OrdinalIgnoreCase))).ToList();
                }
                var facts = new PlanBracingFacts
                {
                    Profile = group.First().M.Profile,
                    Count = group.Count(),
                    Roof = group.Any(r => r.Roof),
                    Bay = bay,
                    BetweenTrusses = lines,
                    Ids = group.Select(r => r.M.Id).OrderBy(i => i).Take(MaxUnfinishedListed).ToList(),
                };

                string relation = lines.Count >= 2
                    ? ", between the trusses on grids " + JoinAnd(lines)
                    : lines.Count == 1 ? ", joined to the truss on grid " + lines[0] : string.Empty;
                // Height is the mean Z of all brace ends, and it is printed only for non-roof
                // bracing; roof bracing follows the roof slope, so one level would not describe
                // it.
                double height = group.SelectMany(r => new[] { r.M.Start, r.M.End }).Average(p => p[2]);
                facts.Text = (facts.Roof ? "Roof (plan) bracing" : "Plan bracing") + ": "
                    + facts.Count.ToString(inv) + " " + facts.Profile + " " + Plural("brace", facts.Count)
                    + (bay == null ? " off the grid bays" : bay!.StartsWith("at ", StringComparison.Ordinal) ? " " + bay : " in bay " + bay)
                    + relation
                    + (facts.Roof ? string.Empty : ", at " + grid.LevelText(height));
                groups.Add(facts);
            }
            return groups;
        }
    }
}

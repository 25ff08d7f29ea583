using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Says, out loud, what the structure is before anyone asks the drawing-list question.
    /// Honest by construction: every count below is computed from the members this graph holds, the
    /// dominant base detail is read off the structure's own bases, and where bases disagree the count
    /// of agreement is said rather than the winner named.
    /// </summary>
    public static partial class StructureNarrator
    {
        /// <summary>One line per (kind of member, profile), with where the members stand, how long
        /// they are and what they bear on, capped by <see cref="CapLines"/>.</summary>
        private static List<MemberLineFacts> MemberLines(StructureGraph graph, List<StructureNode> members, GridLocator grid, LearnInput input)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Parts are keyed by model id, and the first part wins when an id repeats, so
            // duplicate ids never throw.
            Dictionary<int, LearnPart> parts = input.Parts.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            bool weighed = members.All(m => parts.TryGetValue(m.Id, out LearnPart p) && p.Weight > 0.0);

            var lines = new List<MemberLineFacts>();
            foreach (IGrouping<(string Role, string Profile), StructureNode> g in members.Where(m => m.Profile != null).GroupBy(m => (m.Role, m.Profile)).OrderBy(g => RoleOrder(g.Key.Role)).ThenByDescending(g => g.Count()).ThenBy(g => g.Key.Profile, StringComparer.Ordinal))
            {
                // Ordering by model id keeps the sample ids and the first profile stable from run
                // to run.
                var list = g.OrderBy(m => m.Id).ToList();
                StructureNode first = list[0];
                var line = new MemberLineFacts
                {
                    Role = g.Key.Role,
                    Profile = first.Profile,
                    Material = Dominant(list.Select(m => m.Material), out _, out _) ?? string.Empty,
                    Count = list.Count,
                    Ids = list.Select(m => m.Id).Take(20).ToList(),
                    Mass = list.Sum(m => parts.TryGetValue(m.Id, out LearnPart p) ? p.Weight ?? 0.0 : 0.0),
                };

                if (g.Key.Role == "rod")
                {
                    // Levels run from the lowest to the highest work point z of any member in the
                    // group.
                    List<double> z = list.Where(m => m.WorkPoint != null).SelectMany(m => m.OrderedZValues()).ToList();
                    if (z.Count > 0)
                        line.Levels = grid.LevelText(z.Min()) + " to " + grid.LevelText(z.Max());
                    line.Length = Lengths(list.Select(m => m.LengthMm ?? 0));
                }
                else if (g.Key.Role == "column")
                {
                    var spots = list.Where(m => m.WorkPoint != null).Select(m => grid.Locate(m.WorkPoint[0], m.WorkPoint[1])).ToList();
                    List<GridSpot> on = spots.Where(s => s.AtIntersection).ToList();
                    // Columns with no work point are left out of both counts, so they never show
                    // up as off grid.
                    line.OffGrid = spots.Count - on.Count;
                    if (on.Count > 0)
                        line.At = string.Join(" and ", on.GroupBy(s => s.Grid).OrderBy(s => s.Key).Select(grid.Describe));
                    line.Length = Lengths(list.Select(m => m.LengthMm ?? 0));
                    var z = list.Where(m => m.WorkPoint != null).SelectMany(m => m.OrderedZValues()).ToList();
                    if (z.Count > 0)
                        line.Levels = grid.LevelText(z.Min()) + " to " + grid.LevelText(z.Max());
                    line.Storeys = list.Max(m => m.Storeys);
                    (HashSet<int> touchingMembers, _) = MembersTouchingOthers(graph);
                    touchingMembers.UnionWith(graph.EndsOutsideScope.Select(eos => eos.Item1));
                    int isolated = list.Count(m => !touchingMembers.Contains(m.Id));
                    // Columns with an end outside the scope are the ones reported as continuing
                    // below the scope.
                    int more = list.Count(m => graph.ContinuesOutside(m.Id));

                    // The base detail most bases share is named; where bases disagree, the count of
                    // agreement is said with it.
                    List<StructureEdge> baseEnds = list.Where(m => touchingMembers.Contains(m.Id)).SelectMany(m => graph.Edges.Where(e => e.Source == m.Id)).Where(e => e.Type == "column base").ToList();
                    if (baseEnds.Count > 0)
                    {
                        string dominant = Dominant(baseEnds.Select(BaseText), out int agree, out int total);
                        // When most bases have no detail, this reads as agreement on "nothing"
                        // rather than naming "nothing" as a detail. A detail shared by every base
                        // is named with no count.
                        line.Connection = dominant == null
                            ? null
                            : dominant == "nothing"
                                ? "no base detail on " + agree.ToString(inv) + " of " + total.ToString(inv) + " bases"
                                : dominant + (agree < total ? " (" + agree.ToString(inv) + " of " + total.ToString(inv) + " bases)" : string.Empty);
                    }

                    if (isolated > 0)
                    {
                        string lonely = isolated.ToString(inv) + " isolated column(s) touching no other member not counted";
                        line.Connection = line.Connection == null ? lonely : line.Connection + "; " + lonely;
                    }

                    if (more > 0)
                    {
                        string undigested = more.ToString(inv) + " continue below the scope";
                        line.Connection = line.Connection == null ? undigested : line.Connection + "; " + undigested;
                    }
                }
                else
                {
                    // Each span is given with its share when the members do not all share it, e.g.
                    // "A-B (3 of 5), B-C (2 of 5)", with the most common span first.
                    line.At = string.Join(", ", list.GroupBy(m => m.At).OrderByDescending(s => s.Count()).ThenBy(s => s.Key, StringComparer.Ordinal).Select(s => s.Count() < list.Count ? s.Key + " (" + s.Count() + " of " + list.Count + ")" : s.Key).ToList());
                    line.Length = Lengths(list.Select(m => m.LengthMm ?? 0));
                    line.Levels = LevelsText(list.Select(m => m.Level));

                    var endEdges = list.SelectMany(m => OwnEnds(graph, m)).ToList();
                    var supportEdges = list.SelectMany(m => graph.EdgesOf.TryGetValue(m.Id, out var es) ? es.Where(e => e.SecondaryId == m.Id && e.Kind != "crossing") : Enumerable.Empty<StructureEdge>()).ToList();
                    // Support edges are used only when they outnumber end edges, and the word
                    // "supports" or "ends" follows that choice so the text matches the edges it
                    // counts.
                    bool onSupports = supportEdges.Count > endEdges.Count;
                    string pluralWord = onSupports ? "support" : "end";
                    line.ConnectionAt = pluralWord + "s";
                    line.Connection = EndsText((onSupports ? supportEdges : endEdges).Select(e => e.Connection).ToList(), pluralWord);
                }

                line.Text = LineText(line);
                lines.Add(line);
            }

            return CapLines(lines);
        }

        /// <summary>Caps the lines at <see cref="MaxMemberLines"/>: the heaviest line of each role is
        /// kept, then the heaviest of the rest, and what is left folds into one line per role.</summary>
        private static List<MemberLineFacts> CapLines(List<MemberLineFacts> lines)
        {
            // Below or at the cap the lines come back unchanged; folding only starts once there
            // are more lines than the cap allows.
            if (lines.Count <= MaxMemberLines) return lines;
            CultureInfo inv = CultureInfo.InvariantCulture;

            List<string> roles = lines.Select(l => l.Role).Distinct(StringComparer.Ordinal).OrderBy(RoleOrder).ToList();
            var kept = new HashSet<MemberLineFacts>();

            // Min-one-per-role: the most massive line of each kind is always kept.
            foreach (string role in roles)
                kept.Add(lines.Where(l => l.Role == role).OrderByDescending(l => l.Mass).ThenByDescending(l => l.Count).First());

            // Lines of equal mass are ordered by count, then by role order, so which lines survive
            // the cap does not depend on input order.
            foreach (MemberLineFacts line in lines.Where(l => !kept.Contains(l)).OrderByDescending(l => l.Mass).ThenByDescending(l => l.Count).ThenBy(l => RoleOrder(l.Role)))
            {
                kept.Add(line);
                // Each line is added first and taken back out if it overflows, so the kept set
                // never exceeds the cap. If the per-role picks already fill the cap, the first
                // extra line is removed at once and nothing more is added.
                if (kept.Count > MaxMemberLines) { kept.Remove(line); break; }
            }

            // The rest of each role fold into one line naming up to five of their profiles.
            var result = new List<MemberLineFacts>();
            foreach (string role in roles)
            {
                // Kept lines keep their original order within the role, and roles keep role order,
                // so folding reorders nothing that survives.
                result.AddRange(lines.Where(l => l.Role == role && kept.Contains(l)));
                var more = lines.Where(l => l.Role == role && !kept.Contains(l)).OrderByDescending(l => l.Count).ToList();
                if (more.Count == 0) continue;
                int count = more.Sum(l => l.Count);
                var elided = new MemberLineFacts
                {
                    Role = role,
                    Kind = "more",
                    Count = count,
                    Mass = more.Sum(l => l.Mass),
                    Profile = string.Join(", ", more.Take(5).Select(l => l.Profile)) + (more.Count > 5 ? ", ..." : string.Empty),
                    Material = more[0].Material,
                    Ids = more.SelectMany(l => l.Ids).Take(20).ToList(),
                };
                // The fold line counts profiles and members apart: two leftover lines of 3 and 4
                // members read "2 more beam profiles (7 members): ...".
                elided.Text = more.Count.ToString(inv) + " more " + role + " profile" + (more.Count == 1 ? string.Empty : "s") + " (" + count.ToString(inv) + " member" + (count == 1 ? string.Empty : "s") + "): " + string.Join(", ", more.Take(5).Select(l => l.Profile)) + (more.Count > 5 ? ", ..." : string.Empty);
                result.Add(elided);
            }
            return result;
        }

        /// <summary>Which of the values dominates, and by how much, so a shared detail never reads
        /// as unanimity the model does not have.</summary>
        private static string Dominant(IEnumerable<string> values, out int count, out int total)
        {
            List<string> all = values.ToList();
            total = all.Count;
            // A tie on count goes to the ordinally first value, so the same bases always name the
            // same detail. An empty input gives null with count and total both zero.
            IGrouping<string, string> top = all.GroupBy(v => v, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).FirstOrDefault();
            count = top == null ? 0 : top.Count();
            return top?.Key;
        }

        /// <summary>A base end, named by its components, else by the base plate and bolts its recipe
        /// carried, else by its connection, or "nothing" when it is not connected.</summary>
        private static string BaseText(StructureEdge e)
        {
            if (e.Components.Count > 0)
                return string.Join(" + ", e.Components);
            JointRecipe r = e.RecipeObject;
            if (r != null)
            {
                RecipeDetail plate = r.Details.FirstOrDefault(d => d.Role == "base plate");
                if (plate != null)
                {
                    // A plate with a size shows as "size x thickness". With no size, it shows as
                    // "PL" and the thickness. With neither, the size part is left empty.
                    string size = plate.Size != null
                        ? plate.Size + (plate.Thickness is double t ? " x " + DesignRules.F(t) : string.Empty)
                        : plate.Thickness is double ? "PL" + DesignRules.F(plate.Thickness.Value) : string.Empty;
                    string bolts = BaseBolts(r);
                    return "base plate " + size + (bolts.Length == 0 ? string.Empty : " with " + bolts);
                }
            }
            return e.Connected ? e.Connection : "nothing";
        }

        /// <summary>The bolts that hold the base to what it stands on: the ones that enter the base
        /// plate. When none do, all of the recipe's bolts are counted.</summary>
        internal static string BaseBolts(JointRecipe r)
        {
            // A bolt counts when any of the parts it joins, split on " + ", starts with "base
            // plate".
            IEnumerable<RecipeBolt> countable = r.Bolts.Where(b => b.Parts.Split(new[] { " + " }, StringSplitOptions.None).Any(p => p.StartsWith("base plate", StringComparison.Ordinal)));
            List<RecipeBolt> set = countable.ToList();
            // When no bolt enters a base plate, every bolt in the recipe is counted, so the base
            // never reads as unbolted only because of how its parts are named.
            return DesignRules.BoltsText(set.Count > 0 ? set : r.Bolts, 2, " ");
        }
    }
}

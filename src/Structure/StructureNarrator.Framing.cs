using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Turns the structure model (StructureAnalyzer's output) into prose a structural
    /// engineer would write from having looked at the model - the same model the renderer
    /// draws, so what is said and what is seen cannot disagree. Two kinds of statement.
    /// `structure_review` is deterministic: it reports what is in the model and avoids
    /// confident claims about unseen load paths. The lucidity layer has two model-backed
    /// briefs: framing groups repeated beams by plan direction and reports dominant
    /// bearings with bounded exceptions; truss summaries group repeated members after the
    /// same geometric parser has accounted for every truss member.
    /// </summary>
    public static partial class StructureNarrator
    {
        /// <summary>The storeys a set of members spans. Up to four are listed by label;
        /// more are written as the lowest and highest level and a count, since a sentence
        /// listing ten numbers tells nothing.</summary>
        internal static string LevelsText(IEnumerable<string> levels)
        {
            // Each label is either a single level or "low to high"; the first and last parts are
            // parsed, so a one-part label gives the same value for both ends.
            var spans = levels.Where(l => l.Length > 0).Distinct(StringComparer.Ordinal)
                .Select(l => { var ends = l.Split(new[] { " to " }, StringSplitOptions.None);
                    var bottom = MetresToMillimetres(ends[0]); var top = MetresToMillimetres(ends[ends.Length - 1]);
                    // An unparseable bottom sorts last as double.MaxValue; a missing top falls
                    // back to the bottom, so a single level has Low equal to High.
                    return (Label: l, Low: bottom ?? double.MaxValue,
                            High: top ?? bottom ?? double.MaxValue, Range: ends.Length > 1); })
                .OrderBy(x => x.Low).ThenBy(x => x.High).ThenBy(x => x.Label, StringComparer.Ordinal)
                .ToList();
            // If any label could not be parsed there is no numeric range to write, so only the
            // first four labels are listed and the rest are dropped.
            if (spans.Count <= 4 || spans.Any(x => x.Low == double.MaxValue))
                return string.Join(", ", spans.Take(4).Select(x => x.Label));
            string count = spans.Count.ToString(CultureInfo.InvariantCulture);
            // Five or more spans collapse to the lowest bottom and highest top, e.g. spans from 3
            // to 15 m give "3 to 15 (6 levels)"; "heights" is used once any label is itself a
            // range.
            return GridLocator.Metres(spans.Min(x => x.Low)) + " to " + GridLocator.Metres(spans.Max(x => x.High))
                + " (" + count + " " + (spans.Any(x => x.Range) ? "heights" : "levels") + ")";
        }

        /// <summary>The one joint taken for each end of a member: connected joints first,
        /// then splices, bearings on top, joints with components and hand-made
        /// connections.</summary>
        private static IEnumerable<StructureEdge> OwnEnds(StructureGraph graph, StructureNode n)
        {
            // A member with no edges yields nothing, so callers can get fewer than two ends.
            if (!graph.EdgesOf.TryGetValue(n.Id, out var edges)) yield break;
            foreach (var end in new[] { "start", "end" })
            {
                // Crossings and edges with a zero target are never an end joint. An endToEnd edge
                // belongs to both members, so it counts for the primary side too.
                var mine = edges
                    .Where(e => e.Kind != "crossing" && e.Target != 0
                        && ((e.SecondaryId == n.Id && e.SecondaryEnd == end)
                            || (e.Kind == "endToEnd" && e.PrimaryId == n.Id && e.PrimaryEnd == end)))
                    .OrderByDescending(e => e.Connected)
                    .ThenByDescending(e => Learn.JointRecipeRoles.IsSplice(e.Type))
                    .ThenByDescending(e => StructureGraphBuilder.SitsOnTop(e, graph))
                    .ThenByDescending(e => e.Components.Count > 0)
                    .ThenByDescending(e => e.Connection.StartsWith("by hand", StringComparison.Ordinal))
                    .ThenBy(e => e.Key, StringComparer.Ordinal)
                    .FirstOrDefault();
                // At most one joint per end: the ordering picks a single winner and ties fall to
                // the key, so repeated runs give the same choice.
                if (mine != null) yield return mine;
            }
        }

        /// <summary>How the ends are joined, most common first: a single kind is said for
        /// every end, otherwise the first three with their counts and the rest as
        /// "other".</summary>
        private static string EndsText(List<string> ends, string at)
        {
            var inv = CultureInfo.InvariantCulture;
            var groups = ends.GroupBy(v => v, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
            // An empty list gives null, not an empty string, so callers must drop the phrase.
            if (groups.Count == 0) return null;
            if (groups.Count == 1)
                return ConnectionText(groups[0].Key) + (groups[0].Key == "nothing" ? " at any " + at : " at every " + at);
            // Only the first group carries the total, e.g. "welded at 6 of 10 ends; bolted at 3;
            // other at 1".
            var parts = groups.Take(3).Select((g, i) => ConnectionText(g.Key) + " at " + g.Count().ToString(inv)
                + (i == 0 ? " of " + ends.Count.ToString(inv) + " " + at + "s" : string.Empty)).ToList();
            if (groups.Count > 3) parts.Add("other at " + groups.Skip(3).Sum(g => g.Count()).ToString(inv));
            return string.Join("; ", parts);
        }

        /// <summary>
        /// The sort rank of a role. Unknown roles get 11, which places them after hangers but
        /// before rods.
        /// </summary>
        private static int RoleOrder(string role)
        {
            // Members that carry the load before the ones that only brace or cover.
            switch (role)
            {
                case "column": return 0;
                case "primary beam": return 1;
                case "rafter": return 2;
                case "crane girder": return 3;
                case "purlin": return 4;
                case "brace": return 5;
                case "rod brace": return 6;
                case "beam": return 7;
                case "secondary beam": return 8;
                case "fly brace": return 9;
                case "hanger": return 10;
                case "rod": return 12;
                default: return 11;
            }
        }

        private static string LineText(MemberLineFacts l)
        {
            var parts = new List<string> { l.Count.ToString(CultureInfo.InvariantCulture) + " " + l.Profile + " " + Plural(l.Role, l.Count) };
            // Rods get no location, length or connection detail; the count, profile and role are
            // enough.
            if (l.Role == "rod") return parts[0] + " (anchor rods or ties)";
            if (l.Role == "column")
            {
                if (l.At != null && l.At.Length > 0) parts[0] += " on grids " + l.At;
                if (l.OffGrid > 0) parts.Add(l.OffGrid.ToString(CultureInfo.InvariantCulture) + " off grid");
                if (l.Length != null && l.Length.Length > 0) parts.Add(l.Length + " m");
                if (l.Storeys > 1) parts.Add("continuous over " + NumberWord(l.Storeys.Value) + " storeys");
                var feet = l.Connection;
                // A connection text starting with "no base" or with a digit already reads as a
                // phrase, so the "bases: " prefix is added only to other texts.
                if (feet != null) parts.Add(feet.StartsWith("no base", StringComparison.Ordinal) || char.IsDigit(feet[0]) ? feet : "bases: " + feet);
            }
            else
            {
                if (l.At != null && l.At.Length > 0) parts[0] += " " + l.At;
                if (l.Levels != null && l.Levels.Length > 0) parts.Add("at " + l.Levels);
                // Brace-like members, hangers and fly braces give a bare length; only the other
                // roles say "spans".
                if (l.Length != null && l.Length.Length > 0) parts.Add((StructureRoles.IsBraceLike(l.Role) || l.Role == "hanger" || l.Role == "fly brace" ? "" : "spans ") + l.Length + " m");
                if (l.Connection != null) parts.Add(l.ConnectionAt + ": " + l.Connection);
            }
            return string.Join(", ", parts);
        }

        private static string NumberWord(int n)
        {
            // Only two to five are written as words; other counts stay as digits.
            switch (n) { case 2: return "two"; case 3: return "three"; case 4: return "four"; case 5: return "five"; default: return n.ToString(CultureInfo.InvariantCulture); }
        }

        private static List<FramingFacts> Framing(StructureGraph graph, List<StructureNode> members)
        {
            var rows = new List<FramingFacts>();
            // Beams with no plan direction are left out. Directions are taken in ordinal order so
            // the output is stable.
            foreach (var direction in members.Where(n => StructureRoles.IsBeamLike(n.Role) && n.PlanDirection != null).GroupBy(n => n.PlanDirection).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var primary = new List<string>();
                var secondary = new List<string>();
                foreach (var recipe in direction.GroupBy(n => (n.Role, n.Profile, n.SecondaryRamp)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Profile, StringComparer.Ordinal).ThenBy(g => g.Key.SecondaryRamp))
                {
                    var ends = recipe.SelectMany(n => OwnEnds(graph, n)).ToList();
                    // For an endToEnd edge whose primary is the beam itself the secondary is read.
                    // OfType drops ids the nodes do not hold.
                    var above = recipe.SelectMany(n => OwnEnds(graph, n).Select(e => e.PrimaryId == n.Id && e.SecondaryId is int s ? s : e.PrimaryId))
                        .Select(id => graph.Nodes.TryGetValue(id, out var t) ? t : null).OfType<StructureNode>().ToList();
                    // Id 0 is read as the concrete, e.g. a beam landing on a slab or wall rather
                    // than on a member.
                    var common = Dominant(above.Select(t => t.Role == "column" ? "the columns" : t.Id == 0 ? "the concrete" : StructureRoles.IsTrussMember(t.Role) ? t.Role == "top chord" ? "the top chords of the trusses" : "the trusses" : "the " + t.Profile + " " + Plural(t.Role, 2)), out _, out _);
                    var conn = Dominant(ends.Select(e => e.Connected ? e.Connection : "nothing"), out _, out _);
                    // "Outside the scope" is said only when every beam in the group is known to be
                    // out of scope; otherwise the text says it bears on nothing found.
                    var resting = recipe.All(n => graph.ContinuesOutside(n.Id)) ? " bear" + (recipe.Count() == 1 ? "s" : string.Empty) + " on members outside the scope" : recipe.Count() == 1 ? " bears on nothing found" : " bear on nothing found";
                    // An explicit SecondaryRamp decides. Without one, the beam is taken to sit
                    // "on" its supports when more than half its joints are at the start end.
                    bool below = (recipe.Key.Item3 ?? ends.Count(e => e.SecondaryEnd == "start") * 2 > ends.Count);
                    bool hung = above.Count > 0 && above.All(t => t.Role == "hanger");
                    var text = recipe.Count().ToString(CultureInfo.InvariantCulture) + " " + recipe.Key.Profile + " " + Plural(recipe.Key.Role, recipe.Count()) + (common == null ? resting : (hung ? " hung from " : below ? " on " : " into ") + common) + (conn == null ? string.Empty : " (" + (conn == "nothing" ? "no connection" : conn) + ")");
                    // A group counts as primary if any of its ends meet a column or its role is
                    // primary beam or rafter, even when other ends meet beams.
                    if (above.Any(t => t.Role == "column") || (recipe.Key.Role == "primary beam" || recipe.Key.Role == "rafter")) primary.Add(text); else secondary.Add(text);
                }
                // The text holds at most three groups, primaries first; the full lists stay in
                // Primary and Secondary.
                rows.Add(new FramingFacts { Direction = direction.Key, Primary = primary, Secondary = secondary, Text = "Along " + direction.Key + ": " + string.Join("; ", primary.Concat(secondary).Take(3)) });
            }
            return rows;
        }

        private static bool IsPlanBrace(StructureNode n)
        {
            // Only braces with both ends as 3D points are tested.
            if (!StructureRoles.IsBraceLike(n.Role) || n.Start == null || n.End == null || n.Start.Length != 3 || n.End.Length != 3) return false;
            double horizontal = Math.Sqrt(Math.Pow(n.End[0]-n.Start[0],2) + Math.Pow(n.End[1]-n.Start[1],2));
            // The horizontal run must exceed 1 in model units before the slope is measured;
            // shorter braces are near vertical and are never plan braces.
            return horizontal > 1 && Math.Atan2(Math.Abs(n.End[2]-n.Start[2]), horizontal) * 180 / Math.PI <= PlanBraceMaxSlope;
        }

        /// <summary>A connection's text without its "by hand: " prefix.</summary>
        private static string Strip(string connection) => connection.StartsWith("by hand: ", StringComparison.Ordinal) ? connection.Substring("by hand: ".Length) : connection;

        /// <summary>Where a truss's chords are spliced, in order along the truss. Splices
        /// that fall in the same half-metre band count once, a bottom chord's place taken
        /// before a top chord's.</summary>
        private static List<double> SplicePlaces(TrussInfo t)
            => t.Splices.GroupBy(sp => Math.Round(sp.AtMm / ScopeLineMargin))
                .Select(g => g.OrderBy(sp => sp.Chord == "bottom chord" ? 0 : 1).ThenBy(sp => sp.AtMm).First().AtMm)
                .OrderBy(x => x).ToList();

        /// <summary>
        /// Bottom chord is listed first. Connection texts that repeat are written once per chord.
        /// </summary>
        private static List<string> SpliceKinds(TrussInfo t)
            => t.Splices.GroupBy(sp => sp.Chord, StringComparer.Ordinal).OrderBy(g => g.Key == "bottom chord" ? 0 : 1)
                .Select(g => g.Key + ": " + string.Join(" / ", g.Select(sp => sp.Connection).Distinct(StringComparer.Ordinal))).ToList();

        /// <summary>Trusses that would read as a sentence apiece; printed as families.</summary>
        private static List<TrussFamilyFacts> TrussFamilies(StructureGraph graph, GridLocator grid)
        {
            var inv = CultureInfo.InvariantCulture;
            var rows = new List<TrussFamilyFacts>();
            // Families keep the order in which their first truss appears in graph.Trusses, not key
            // order.
            foreach (var group in graph.Trusses.GroupBy(TrussDetector.FamilyKey, StringComparer.Ordinal).OrderBy(g => graph.Trusses.IndexOf(g.First())))
            {
                var ts = group.ToList();
                // Shape, span, depth, splices and profiles are read from the first truss alone and
                // stand for the whole family.
                var t = ts[0];
                var lines = ts.Select(t2 => t2.GridLine).Where(l => l != null).Select(l => l).ToList();
                var owner = lines.Count > 0 ? (grid.WithLine(lines[0]) ?? grid) : grid;
                int family = lines.Count > 0 ? owner.FamilyOf(lines[0]) : -1;
                var row = new TrussFamilyFacts
                {
                    Count = ts.Count, Shape = t.Shape, WebPattern = t.WebPattern,
                    Between = ts.Select(t2 => t2.Between ?? string.Empty).Distinct(StringComparer.Ordinal).Count() == 1 ? t.Between : null,
                    Span = GridLocator.Span(t.SpanMm), BottomLevel = t.BottomLevel, TopLevel = t.TopLevel, PitchDegrees = t.PitchDegrees,
                    Depth = TrussDetector.DepthText(t).Replace(" m", string.Empty), ChordProfiles = t.ChordProfiles, WebProfiles = t.WebProfiles,
                    Pieces = t.ShopAssembled ? t.Pieces.Count : 0,
                    Purlins = ts.SelectMany(t2 => t2.Purlins).Distinct().Count(), Trusses = ts.Select(t2 => t2.Name).ToList(),
                    Ids = ts.SelectMany(t2 => t2.MemberIds).Take(60).ToList(),
                    GridLines = lines.Count == ts.Count && family >= 0 && lines.All(l => owner.FamilyOf(l) == family) ? owner.Range(family, lines) : null
                };
                var places = SplicePlaces(t);
                if (places.Count > 0) { row.SplicesAt = "at " + JoinAnd(places.Select(GridLocator.Span).ToList()) + " m" + (t.StartLine != null ? " from grid " + t.StartLine : " from the first bearing"); row.Splices = SpliceKinds(t); }
                var bearings = ts.SelectMany(t2 => t2.Bearings).ToList();
                if (bearings.Count > 0)
                {
                    // The count is of distinct supports, and it also sets the plural of the
                    // support role.
                    int supports = bearings.Select(b => b.SupportId).Distinct().Count();
                    var item = Dominant(bearings.Select(b => b.SupportProfile + " " + Plural(b.SupportRole, supports)), out _, out _);
                    var connection = Dominant(bearings.Select(b => b.Connection == "nothing" ? "nothing joining them" : Strip(b.Connection)), out _, out _);
                    row.Bearing = supports.ToString(inv) + " " + item + " (" + connection + ")";
                }
                row.Text = TrussText(row);
                rows.Add(row);
            }
            return rows;
        }
    }
}

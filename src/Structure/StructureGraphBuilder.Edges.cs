using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Turns the scan of the open model into a structure graph: members, joints, details and
    /// the relations between them.
    /// </summary>
    public static partial class StructureGraphBuilder
    {
        /// <summary>The unit direction from a to b (zero when the points coincide)</summary>
        private static double[] Unit(double[] a, double[] b)
        {
            // Below 1e-9 mm the two points count as one, and a zero vector comes back instead of
            // dividing by a near-zero length.
            double d = Distance(a, b);
            return d < 1e-9
                ? new[] { 0d, 0d, 0d }
                : new[] { (b[0] - a[0]) / d, (b[1] - a[1]) / d, (b[2] - a[2]) / d };
        }

        /// <summary>Fill in an edge's direction of load from its roles - beams carry, columns bear,
        /// assemblies and joints keep the pair order - and which end of each member bears</summary>
        private static void Direct(StructureEdge e, StructureNode p, StructureNode s)
        {
            // the source bears on the target
            void Bears(int source, int target) { e.Relation = "bearsOn"; e.Source = source; e.Target = target; }

            // A crossing never bears either way: it is only connected, and the secondary is always
            // taken as the source.
            if (e.Type == "crossing") { e.Relation = "connected"; e.Source = s.Id; e.Target = p.Id; return; }

            // Every kind other than endToEnd counts as joined along a length, so the column tests
            // below apply only to end-to-end joints.
            if (e.Kind != "endToEnd")
            {
                // joined along a length
                if (s.BaseRole == "column" && p.BaseRole != "column" && !IsLowerEnd(s, e.SecondaryEnd))
                    Bears(p.Id, s.Id);                                         // the other member bears on the column
                else Bears(s.Id, p.Id);                                        // the secondary bears on the primary
                return;
            }
            // Only one column meeting a non-column is handled below; two columns that neither
            // share a base nor differ at their lower ends fall through to spliced or connected.
            bool pc = p.BaseRole == "column", sc = s.BaseRole == "column";
            if (pc && sc)
            {
                // two columns whose feet stand on one base: neither bears on the other
                if (IsTwinFeet(e, p, s))
                {
                    // The type is overwritten here, so the splice test further down never sees
                    // this edge.
                    e.Type = "twin columns on one base";
                    e.Relation = "sharedBase";
                    e.Source = s.Id; e.Target = p.Id;
                    return;
                }
                // the column meeting with its lower end bears on the other
                if (IsLowerEnd(s, e.SecondaryEnd) && !IsLowerEnd(p, e.PrimaryEnd)) { Bears(s.Id, p.Id); return; }
                // When both columns or neither meet with their lower end, neither rule applies and
                // the pair is treated as side by side.
                if (IsLowerEnd(p, e.PrimaryEnd) && !IsLowerEnd(s, e.SecondaryEnd)) { Bears(p.Id, s.Id); return; }
            }
            else if (pc || sc)
            {
                // a column and another member end to end: a column whose lower end meets a member
                // that does not rise from there stands on it; otherwise the member bears on the column
                (StructureNode col, string colEnd) = pc ? (p, e.PrimaryEnd) : (s, e.SecondaryEnd);
                (StructureNode other, string otherEnd) = pc ? (s, e.SecondaryEnd) : (p, e.PrimaryEnd);
                // A member that rises more than 100 mm from this end is carried by the column's
                // foot, not under it. Example: a brace whose far end is 2000 mm higher bears on
                // the column.
                if (IsLowerEnd(col, colEnd) && !RisesFrom(other, otherEnd)) Bears(col.Id, other.Id);
                else
                {
                    Bears(other.Id, col.Id);
                    // a brace meeting the column's lower end
                    if (IsLowerEnd(col, colEnd) && other.BaseRole == "brace") e.Type = "brace end";
                }
                return;
            }
            // otherwise side by side: spliced when the joint type says so, else connected
            e.Relation = JointRecipeRoles.IsSplice(e.Type) || e.Type.EndsWith(" or corner", StringComparison.Ordinal) ? "spliced" : "connected";
            e.Source = s.Id; e.Target = p.Id;
        }

        /// <summary>Whether the member's centreline rises more than 100 mm going away from the given
        /// end; a member without both end points reads as no</summary>
        private static bool RisesFrom(StructureNode n, string end)
        {
            // A missing end point, a point without three coordinates or an unknown end always
            // gives false, so such members never count as rising.
            if (n.Start == null || n.End == null || n.Start.Length != 3 || n.End.Length != 3 || end == null)
                return false;
            (double[] lo, double[] hi) = end == "start" ? (n.Start, n.End) : (n.End, n.Start);
            // Only z counts: a member 5000 mm long that climbs 80 mm does not rise, while one that
            // climbs 101 mm does.
            return hi[2] - lo[2] > 100d;
        }

        /// <summary>For an end-to-end joint between a column and another member: the column and its
        /// lower end where the other member rises from its end there, else null</summary>
        private static (StructureNode Member, string End)? FootOfRisingMember(StructureEdge e, StructureNode p, StructureNode s)
        {
            // Exactly one of the two must be a column. Two columns, or two non-columns, give null.
            if (e.Kind != "endToEnd" || (p.BaseRole == "column") == (s.BaseRole == "column")) return null;
            (StructureNode col, string colEnd, StructureNode other, string otherEnd) = p.BaseRole == "column"
                ? (p, e.PrimaryEnd, s, e.SecondaryEnd) : (s, e.SecondaryEnd, p, e.PrimaryEnd);
            // The result is non-null only in the same case where Direct makes the other member
            // bear on the column's lower end.
            return colEnd != null && IsLowerEnd(col, colEnd) && RisesFrom(other, otherEnd) ? (col, colEnd) : ((StructureNode, string)?)null;
        }

        /// <summary>Fill an edge with what is known about its joint: fixings, details, components,
        /// recipe, connection text and fixity</summary>
        private static void Fill(StructureEdge e, JointOutcome outcome, Links links, int a, int? b = null)
        {
            // Without an outcome, the detail list comes from what Between finds through the joint
            // band instead.
            var detailIds = outcome != null ? outcome.DetailRoles.Keys.ToList() : null;
            // reach around the joint point, in mm
            const double band = 1000;
            (e.BoltGroups, e.Bolts, e.Welds, e.SameAssembly, bool solid, List<int> through) =
                links.Between(a, b, detailIds, e.Point, band, false, false);
            // Sorted by id so that the same joint always lists its details in the same order.
            e.DetailIds = (detailIds ?? through).OrderBy(i => i).ToList();
            // Recipe labels come first, then components found between the two pieces. The
            // duplicates are removed and the list is sorted ordinally.
            var comps = new List<string>(outcome?.ComponentLabels ?? new List<string>());
            if (b.HasValue) comps.AddRange(links.ComponentsOn(a, b.Value));
            e.Components = comps.Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToList();

            // These flags only change the connection text below; the fixity is judged from the
            // edge and the recipe.
            bool through_assembly = false, hole_throughed = false;
            if (b.HasValue)
            {
                // nothing found between the two pieces yet: look for other ways they are joined
                if (!solid && e.Components.Count == 0 && !e.SameAssembly)
                {
                    // The fallbacks are tried in order and stop at the first one that finds a
                    // joint, so at most one flag is ever set.
                    solid = links.Joined(a, b.Value, e.Point);
                    // joined through their assemblies
                    if (!solid && links.JoinedThroughAssembly(a, b.Value, e.Point)) { solid = true; through_assembly = true; }
                    // a threaded rod end fixed to the other piece counts as a bolt group
                    if (!solid)
                    {
                        var rod = links.RodEndFixing(a, b.Value);
                        // A rod with no bolt count still adds one bolt, so the bolt total always
                        // rises with the group.
                        if (rod != null) { solid = true; e.BoltGroups++; e.Bolts += System.Math.Max(1, rod.Bolts); }
                    }
                    // a rod passing through a hole of the other piece, with no nut modelled
                    if (!solid && links.RodThroughHole(a, b.Value) != null) { solid = true; hole_throughed = true; }
                }
            }

            // A free end with no second member counts as connected when anything is fixed at it.
            // Between two members, it needs a component, a solid joint or a shared assembly.
            e.Connected = !b.HasValue ? e.Components.Count > 0 || e.DetailIds.Count > 0 || e.BoltGroups > 0 || e.Welds > 0
                                      : e.Components.Count > 0 || solid || e.SameAssembly;
            var mine = outcome?.Recipe;
            if (mine != null)
            {
                e.RecipeSignature = mine.Signature;
                e.Recipe = mine.Description;
                e.RecipeObject = mine;
            }
            // The assembly text replaces only "none", but the hole text replaces anything.
            e.Connection = ConnectionText(e, outcome?.Recipe);
            if (through_assembly && e.Connection == "none") e.Connection = "through its assembly";
            else if (hole_throughed) e.Connection = "rod through a hole (no nut modelled)";
            (e.Fixity, e.FixityReason) = JudgeFixity(e, outcome?.Recipe);
            // the load turns at the joint rather than passing through it
            e.MomentLike = e.Fixity == FixityMoment;
        }

        internal static string ConnectionText(StructureEdge e, JointRecipe recipe)
        {
            // Named components always win over the recipe and over the raw counts.
            if (e.Components.Count > 0) return string.Join(" + ", e.Components);
            if (recipe != null && (recipe.Details.Count > 0 || recipe.Bolts.Count > 0 || recipe.Welds.Count > 0))
            {
                // a by-hand listing - the details and the fixing the scan found with the joint
                var parts = new List<string>();
                // Only the first three non-"other" details are listed. A count above 1 becomes a
                // prefix, e.g. "2 x stiffener". Only base and end plates show their size.
                var details = recipe.Details.Where(d => d.Role != "other").Take(3)
                    .Select(d => (d.Count > 1 ? d.Count.ToString(CultureInfo.InvariantCulture) + " x " : "")
                        + d.Role + (d.Thickness is double t ? " " + DesignRules.F(t) : "")
                        + (d.Size != null && (d.Role == "base plate" || d.Role == "end plate") ? " (" + d.Size + ")" : "")).ToList();
                if (details.Count > 0) parts.Add(string.Join(" + ", details));
                string bolts = DesignRules.BoltsText(recipe.Bolts, 2, " x ");
                if (bolts.Length > 0) parts.Add(bolts);
                // "welded" is added only when there are no bolts, so a bolted and welded recipe
                // reads as bolts alone.
                if (recipe.Welds.Count > 0 && recipe.Bolts.Count == 0) parts.Add("welded");
                return "by hand: " + string.Join(", ", parts);
            }
            if (e.BoltGroups > 0 && e.Welds > 0) return "bolted and welded";
            if (e.BoltGroups > 0) return "bolted";
            if (e.Welds > 0) return "welded";
            // "none" means no fixing was found, and Fill checks for this exact text.
            return e.SameAssembly ? "one assembly" : "none";
        }

        /// <summary>Refine the roles of horizontal members from the graph: purlins, rafter pieces,
        /// secondary and primary beams</summary>
        private static void RefineRoles(StructureGraph graph, Dictionary<int, LearnPart> parts)
        {
            // The top of the structure is worked out once and passed to every purlin test.
            double? top = StructureTop(graph);
            int purlins = 0, notPurlins = 0;
            foreach (var n in graph.Members.Where(IsHorizontal))
            {
                // A name containing PURLIN, in any case, settles the role before any graph test.
                if ((n.Name ?? string.Empty).IndexOf("PURLIN", StringComparison.OrdinalIgnoreCase) >= 0) { n.Role = "purlin"; continue; }
                var edges = graph.EdgesOf.TryGetValue(n.Id, out var found) ? found : new List<StructureEdge>();
                // the members it rests on
                var supports = edges.Where(e => e.Relation == "bearsOn" && e.Source == n.Id && graph.Nodes.ContainsKey(e.Target))
                    .Select(e => (e, graph.Nodes[e.Target]))
                    .Where(x => IsHorizontal(x.Item2) || x.Item2.Role == "rafter"
                        || (x.e.Type == "resting on" && x.Item2.BaseRole == "brace"
                            && x.Item2.Role is not ("rod brace" or "rod")))   // rods excluded
                    .ToList();
                // Null when the member has no readable plan direction. Each support is then judged
                // with a null angle.
                double? own = DirectionAngle(n.PlanDirection);
                // every support in line with the member: not a purlin (a purlin runs across what it rests on)
                if (supports.Count > 0 && supports.All(x => InSameLine(own, x.Item2)))
                {
                    // An in-line member is counted as a purlin here only for the note's tally, yet
                    // its role becomes rafter.
                    if (supports.Any(x => x.Item2.Role == "rafter" && string.Equals(x.Item2.Profile, n.Profile, StringComparison.OrdinalIgnoreCase)))
                    { n.Role = "rafter"; purlins++; }       // continuous with a rafter of its own profile
                    else notPurlins++;
                }
                else if (supports.Count > 0)
                    // resting on members across its line: a purlin, else secondary framing between them
                    n.Role = IsPurlinOn(graph, n, supports, parts, top) ? "purlin" : "secondary beam";
                else if (edges.Any(e => e.Relation == "bearsOn" && e.Target == n.Id
                    && graph.Nodes.TryGetValue(e.Source, out var host)
                    && (IsHorizontal(host) || host.Role == "rafter")))
                    n.Role = "primary beam";                // carries horizontal members or rafters
            }
            // The purlins counter holds the in-line rafter pieces, not the real purlins.
            if (purlins + notPurlins > 0) graph.Notes.Add(
                $"{purlins + notPurlins} beam(s) resting only on members in line with them were not taken as purlins (a purlin runs across what "
                + $"it rests on): {purlins} in line with a rafter of their own profile were taken as rafter pieces, {notPurlins} stay beams.");
        }

        /// <summary>
        /// The detail pieces of the analysed joints that are not nodes yet, added as detail nodes with
        /// their place, level, host member and joint, each with an edge fixing it to its host
        /// </summary>
        private static void AddDetails(StructureGraph graph, List<JointOutcome> outcomes,
            Dictionary<int, LearnPart> parts, JointScan scan, GridLocator grid)
        {
            // analysed edges by their joint key
            var byKey = new Dictionary<string, StructureEdge>(StringComparer.Ordinal);
            // Free joints key on the primary end and the rest on the secondary end, with "end"
            // when it is missing. This must match the key an outcome builds, or the fallback
            // search runs.
            foreach (var e in graph.Edges.Where(e => e.Analysed))
                byKey[Key(e.Kind, e.PrimaryId, e.SecondaryId, e.Kind == "free" ? e.PrimaryEnd ?? "end" : e.SecondaryEnd ?? "end")] = e;

            // the scan's detail records by their own piece
            var scanById = scan.Details.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());

            foreach (var o in outcomes)
            {
                // the outcome's edge by key, else any edge between the same two members in either order
                StructureEdge sc = byKey.TryGetValue(Key(o.Kind, o.PrimaryId, o.SecondaryId, o.End), out var h)
                    ? h
                    : (o.SecondaryId is int ss ? graph.Edges.FirstOrDefault(x => x.SecondaryId is int x2
                        && ((x.PrimaryId == o.PrimaryId && x2 == ss) || (x.PrimaryId == ss && x2 == o.PrimaryId))) : null);
                // Taken in id order so the node and edge lists come out stable between runs.
                foreach (var kv in o.DetailRoles.OrderBy(kv => kv.Key))
                {
                    // A piece that is already a member, or that an earlier outcome added, is
                    // skipped, so each detail is added only once.
                    if (graph.Nodes.ContainsKey(kv.Key)) continue;     // already one on its own
                    LearnPart d; if (!parts.TryGetValue(kv.Key, out d)) continue;
                    // With no host recorded, the detail is hung on the joint's primary member.
                    int host = o.DetailHosts.TryGetValue(kv.Key, out int hv) ? hv : o.PrimaryId;
                    double[] center = scanById.TryGetValue(kv.Key, out ScanDetail sd) ? sd.Centre : null;
                    var node = new StructureNode
                    {
                        Id = kv.Key, Guid = d.Guid, Kind = "detail", Role = kv.Value, BaseRole = "plate",
                        Profile = d.Profile, Material = d.Material, Name = string.IsNullOrWhiteSpace(d.Name) ? null : d.Name,
                        LengthMm = d.Length is double ln ? Round(ln) : (double?)null, AssemblyMark = d.AssemblyMark,
                        HostId = host, Joint = sc?.Key, Centre = center,
                        At = center is { Length: 3 } ? grid.Locate(center[0], center[1], 300d).Text : null,
                        Level = center is { Length: 3 } ? grid.LevelText(center[2]) : null
                    };
                    StructureNode hn;
                    string hostText = graph.Nodes.TryGetValue(host, out hn) ? hn.Role + " " + hn.Profile + " " + host.ToString(CultureInfo.InvariantCulture) : "member " + host.ToString(CultureInfo.InvariantCulture);
                    // Material must not be null here, as its length is read.
                    node.Description = $"{node.Role} {node.Profile}{(node.Material.Length > 0 ? " (" + node.Material + ")" : "")}"
                                     + $" on {hostText}" + (node.At != null ? $" at {node.At} {node.Level}" : "")
                                     + (sc != null ? $", joint {sc.Key}" : "") + $" (id {node.Id.ToString(CultureInfo.InvariantCulture)})";
                    graph.Nodes[kv.Key] = node;
                    // The detail edge key is "d" and the id, e.g. "d1234", so it stays apart from
                    // joint keys.
                    graph.DetailEdges.Add(new StructureEdge
                    {
                        Key = "d" + kv.Key.ToString(CultureInfo.InvariantCulture), Kind = "detail", Type = kv.Value,
                        Relation = "fixedTo", Source = kv.Key, Target = host,
                        PrimaryId = host, At = node.At ?? string.Empty, Name = node.Description,
                        Analysed = true, Connected = true, Connection = "fixed to its member"
                    });
                }
            }
        }

        internal static double Distance(double[] a, double[] b)
        {
            double dx = a[0] - b[0];
            double dy = a[1] - b[1];
            double dz = a[2] - b[2];
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static double Round(double v) => System.Math.Round(v, 0);

        /// <summary>"X" or "Y" within 5 degrees of an axis, else "angle" and the plan angle in whole
        /// degrees between 0 and 180</summary>
        internal static string DirectionName(double dx, double dy)
        {
            double length = System.Math.Sqrt(dx * dx + dy * dy);
            // The cosine of 5 degrees is about 0.9962. A direction with dx=100 and dy=8 is about
            // 4.6 degrees off the axis and reads as X.
            double cos = System.Math.Cos(5 * System.Math.PI / 180);
            if (System.Math.Abs(dx) >= length * cos) return "X";
            if (System.Math.Abs(dy) >= length * cos) return "Y";
            // Folded into 0 to 180, so opposite directions share a name. For example, dx=-1 and
            // dy=-1 give -135, then 225, then "angle 45". A zero vector passes the X test first.
            return "angle " + ((System.Math.Atan2(dy, dx) * 180d / System.Math.PI + 360d) % 180d).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>The plan angle a direction name stands for, or null</summary>
        internal static double? DirectionAngle(string name)
        {
            if (name == null) return null;
            if (name == "X") return 0d;
            if (name == "Y") return 90d;
            return name.StartsWith("angle ", StringComparison.Ordinal)
                   && double.TryParse(name.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out double angle)
                ? angle : (double?)null;
        }

        /// <summary>The angle between two plan directions, 0 to 90 degrees</summary>
        internal static double AngleBetween(double a, double b)
        {
            // This takes the direction modulo 180 and then the smaller side. For example, 10 and
            // 170 are 20 apart, not 160.
            double d = System.Math.Abs(a - b) % 180d;
            return System.Math.Min(d, 180d - d);
        }

        /// <summary>The plan directions of the grids - one per grid family, and the square one where a
        /// grid has a single family; X and Y when there are none</summary>
        public static List<(string, double)> GridDirections(GridLocator grid)
        {
            var list = new List<(string, double)>();
            foreach (var g in grid.Grids)
            {
                foreach (GridFamily f in g.Families)
                    AddGridDirection(list, f.Nx, f.Ny);
                // A single family adds its square direction too, by turning the normal a quarter
                // turn.
                if (g.Families.Count == 1)
                    AddGridDirection(list, -g.Families[0].Ny, g.Families[0].Nx);
            }
            // A model with no grids falls back to the plain X and Y axes.
            if (list.Count == 0)
            {
                list.Add(("X", 0d));
                list.Add(("Y", 90d));
            }
            return list;
        }

        /// <summary>The name of the direction nearest to a plan direction, or null</summary>
        public static string NearestDirection(string planDirection, IReadOnlyList<(string, double)> directions)
        {
            double? angle = DirectionAngle(planDirection);
            if (!angle.HasValue || directions.Count == 0) return null;
            // On a tie, the smaller angle wins, so the result does not depend on the list order.
            return directions.OrderBy(d => AngleBetween(angle.Value, d.Item2)).ThenBy(d => d.Item2).First().Item1;
        }

        /// <summary>An I, U or H section</summary>
        private static bool IsBeamSection(LearnPart p)
        {
            // A part missing from the parts list counts as not a beam section, so it becomes a
            // brace if it is diagonal.
            string type = (p?.ProfileType ?? string.Empty).Trim().ToUpperInvariant();
            return type == "I" || type == "U" || type == "H";
        }

        /// <summary>Horizontal members diagonal to the grid in plan are plan bracing when they are not
        /// beam sections, or when they form an X with another diagonal</summary>
        private static void MarkPlanDiagonals(StructureGraph graph, GridLocator grid, Dictionary<int, LearnPart> parts)
        {
            var directions = GridDirections(grid);
            // Each member is judged against the grid directions, not the fixed X and Y axes.
            var diagonals = graph.Members.Where(n => IsPlanDiagonal(n, directions)).ToDictionary(n => n.Id);
            if (diagonals.Count == 0) return;
            int marked = 0;
            foreach (var n in diagonals.Values.OrderBy(x => x.Id))
            {
                parts.TryGetValue(n.Id, out LearnPart part);
                bool crossed = (graph.EdgesOf.TryGetValue(n.Id, out var edges) ? edges : new List<StructureEdge>())
                    .Any(e => CrossesDiagonal(e, n, diagonals));
                // A diagonal beam section stays a beam unless it crosses another diagonal in an X.
                if (!IsBeamSection(part) || crossed)
                {
                    n.Role = "brace";
                    marked++;
                }
            }
            if (marked > 0)
                graph.Notes.Add(marked.ToString(CultureInfo.InvariantCulture) + " horizontal member(s) lying diagonal to the grid in plan (angles, tubes or an X of beams) were taken as plan bracing, not as beams.");
        }

        /// <summary>A beam-section brace that two or more beams rest on is a rafter</summary>
        private static void PromoteRafters(StructureGraph graph, Dictionary<int, LearnPart> parts)
        {
            // Only members still plainly marked brace are looked at; rods and the other named
            // braces are left alone.
            foreach (var n in graph.Members.Where(m => m.BaseRole == "brace" && m.Role == "brace"))
            {
                parts.TryGetValue(n.Id, out LearnPart part);
                if (!IsBeamSection(part) || !graph.EdgesOf.TryGetValue(n.Id, out var edges)) continue;
                int beams = edges.Where(e => e.Type == "resting on" && e.Relation == "bearsOn" && e.Target == n.Id
                        && graph.Nodes.TryGetValue(e.Source, out var source) && source.BaseRole == "beam")
                    .Select(e => e.Source).Distinct().Count();
                if (beams >= 2) n.Role = "rafter";
            }
        }
    }
}

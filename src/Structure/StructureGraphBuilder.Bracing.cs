using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure {
    /// <summary>
    /// Assembles the structure graph: the members read from the model, every place two of them
    /// meet (classified end to end, at a point, on a beam, or overlapping), the open member
    /// ends, and the plan used to draw it.
    /// </summary>
    public static partial class StructureGraphBuilder {
        /// <summary>
        /// A steep brace (more than 20 degrees) joined only to beams, with no column in its
        /// plane, carries a beam: it is a hanger or a prop, not bracing.
        /// </summary>
        private static void MarkHangers(StructureGraph graph, Dictionary<int, LearnPart> parts) {
            var columns = HangerColumns(graph);
            int hangers = 0;
            // The members are visited in Id order, so the same model always marks the same hangers
            // and gives the same count in the note.
            foreach (var node in graph.Members.Where(n => n.BaseRole == "brace" && StructureRoles.IsBraceLike(n.Role)).OrderBy(n => n.Id)) {
                if (IsHangerShape(graph, node, columns, parts)) { node.Role = "hanger"; hangers++; }
            }
            if (hangers > 0) graph.Notes.Add(hangers.ToString(CultureInfo.InvariantCulture) + " sloped member(s) joined only to beams, with no column at their ends or in their plane, were taken as hangers or props (they carry a beam), not as bracing.");
        }

        private static List<StructureNode> HangerColumns(StructureGraph graph) =>
            graph.Members.Where(n => n.Role == "column" && n.Start != null && n.Start.Length == 3 && n.End != null && n.End.Length == 3).ToList();

        private static bool IsHangerShape(StructureGraph graph, StructureNode n, List<StructureNode> columns, Dictionary<int, LearnPart> parts) {
            double[] s = n.Start, e = n.End;
            // A member with no edges is never a hanger. Requiring at least one edge keeps "all
            // joined members are beams" from being true of nothing.
            if (s == null || s.Length != 3 || e == null || e.Length != 3 || !graph.EdgesOf.TryGetValue(n.Id, out var nearby) || nearby.Count == 0) return false;
            double plan = Math.Sqrt(Math.Pow(e[0] - s[0], 2) + Math.Pow(e[1] - s[1], 2));
            // The dip is the angle above horizontal. A plan run of 1000 mm with a rise of 1000 mm
            // gives 45 degrees, so that member can be a hanger; a rise of 300 mm gives about 16.7
            // degrees, so it cannot.
            double dip = Math.Atan2(Math.Abs(e[2] - s[2]), plan) * 180 / Math.PI;
            // A plan run under 1 mm is a vertical member. Rejecting it here also keeps the
            // division by plan below from reaching zero.
            if (plan < 1 || dip <= 20) return false; // a dip of 20 degrees or less is a rafter or a roof brace, not a hanger or a prop.
            // Every member it joins is a beam.
            if (nearby.Select(e2 => e2.Source == n.Id ? e2.Target : e2.Source).Select(id => graph.Members.FirstOrDefault(o => o.Id == id))
                .Any(o => o == null || o.BaseRole != "beam" || !StructureRoles.IsBeamLike(o.Role))) return false;
            // No column stands in its plane.
            double ux = (e[0] - s[0]) / plan, uy = (e[1] - s[1]) / plan;
            // The squared plan length, the start point and the vertical range of the member are
            // passed on, so a column only counts when it lies along this member's plan line within
            // its height.
            double span = plan * plan, dxs = s[0], dys = s[1];
            double zLo = Math.Min(s[2], e[2]), zHi = Math.Max(s[2], e[2]);
            return !columns.Any(c => IsColinear(c, ux, uy, dxs, dys, span, zLo, zHi));
        }

        /// <summary>
        /// In a scoped build, free beam and brace ends and unanchored column feet that meet a
        /// part outside the scope continue there: they are recorded as such, and those column
        /// feet lose their free base edge.
        /// Only when the build is scoped: without OutsideScope nothing is external.
        /// </summary>
        private static void MarkOutsideScope(StructureGraph graph, Dictionary<int, LearnPart> parts, StructureBuildOptions options) {
            if (!options.Scoped) return;
            var probe = options.OutsideScope;
            if (probe == null) return;
            int unchecked_ = 0;
            // Every free end, in a stable order.
            foreach (var end in graph.FreeEnds.Where(f => f.Type == "free beam end" || f.Type == "free brace end")
                .OrderBy(f => f.MemberId).ThenBy(f => f.End, StringComparer.Ordinal)) {
                // A free end whose member is not among the graph's nodes has no point to probe, so
                // it is skipped.
                if (!graph.Nodes.TryGetValue(end.MemberId, out var node)) continue;
                MarkOutsideScope(end.MemberId, end.End, EndPoint(node, end.End));
            }
            // Column feet with no anchors that run into a part outside the scope continue there.
            var outside = graph.Edges.Where(e => e.Target == 0 && e.Kind == "free" && e.Base is not { Anchors: > 0 })
                .OrderBy(e => e.PrimaryId).Where(OutsideColumnBase).ToList();
            // The free base edges are removed only after every foot has been probed. This keeps
            // the filter above from running against a list that is being changed.
            if (outside.Count > 0) graph.Edges.RemoveAll(outside.Contains);
            graph.EndsOutsideScopeUnchecked = unchecked_;
            if (graph.EndsOutsideScope.Count > 0) graph.Notes.Add(graph.EndsOutsideScope.Count.ToString(CultureInfo.InvariantCulture) + " member end(s) meet a part outside the scope " + (outside.Count > 0 ? "(" + outside.Count.ToString(CultureInfo.InvariantCulture) + " of them column feet) " : string.Empty) + "and continue there: they are not counted as free ends or column bases.");
            if (unchecked_ > 0) graph.Notes.Add(unchecked_.ToString(CultureInfo.InvariantCulture) + " more member end(s) at the scope's edge were not checked for parts outside it (the check's cap): they may continue outside the scope.");

            bool OutsideColumnBase(StructureEdge e) {
                if (!parts.TryGetValue(e.PrimaryId, out var part)) return false;
                double[] start = part.Start, finish = part.End;
                if (start == null || start.Length != 3 || finish == null || finish.Length != 3) return false;
                int before = graph.EndsOutsideScope.Count;
                // A column's foot is its lower end. On a tie, its start is taken.
                MarkOutsideScope(e.PrimaryId, "base", start[2] <= finish[2] ? start : finish);
                // Any entry added by the probe means this foot continues outside the scope. The
                // edge is then selected for removal.
                return graph.EndsOutsideScope.Count > before;
            }

            void MarkOutsideScope(int memberId, string end, double[] at) {
                // QueryOutsideScope returns how many ends it left unchecked, and that number adds
                // to the tally reported in the note. Each part found outside adds its own entry,
                // so one end can be recorded more than once.
                unchecked_ += QueryOutsideScope(probe, at[0], at[1], at[2], 1, (other, _) =>
                    graph.EndsOutsideScope.Add((memberId, end)));
            }
        }

        // ================================================================= concrete

        /// <summary>
        /// Whether a part is concrete, by its material type, its material name, or, for MISC
        /// parts and concrete grades, by the size of its section.
        /// </summary>
        public static bool IsConcrete(LearnPart p) {
            string material = (p.MaterialType ?? string.Empty).Trim().ToUpperInvariant();
            if (material == "CONCRETE") return true;
            if (material == "STEEL" || material == "TIMBER" || material == "WOOD") return false;
            if (SummaryRoles.GuessMaterialType(p.Material) == "CONCRETE") return true;
            // MISC, or a concrete grade as the material name, counts as concrete only with a
            // section of at least 100 mm.
            return (material == "MISC" || MiscMaterial.IsMatch(p.Material ?? string.Empty)) && ConcreteSectionMin(p.Profile) >= 100;
        }

        /// <summary>The smaller dimension a concrete profile reads as, in mm (0 when it reads as none).</summary>
        private static double ConcreteSectionMin(string profile) {
            // Decimal commas are accepted, so "300,5" reads as 300.5.
            double Num(string s) => double.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
            string p = profile ?? string.Empty;
            var bare = BareConcreteSection.Match(p);
            // For a bare section, the smaller of the two dimensions is taken: 300x500 gives 300.
            if (bare.Success) return Math.Min(Num(bare.Groups[1].Value), Num(bare.Groups[2].Value));
            var round = RoundConcreteSection.Match(p);
            // A profile matching neither pattern gives 0, which is below the 100 mm minimum, so it
            // is not concrete.
            return round.Success ? Num(round.Groups[1].Value) : 0;
        }

        /// <summary>
        /// Removes every concrete part from the joint scan before a single edge is decided, so a
        /// steel member meeting concrete is not read as joined to a member of the graph, and
        /// records where each steel end meets the concrete. Yields the ids removed.
        /// </summary>
        private static HashSet<int> DropConcrete(Dictionary<int, LearnPart> parts, JointScan scan, HashSet<int> excluded, List<ConcreteSupport> supports) {
            var concrete = new HashSet<int>(parts.Values.Where(p => !excluded.Contains(p.Id) && IsConcrete(p)).Select(p => p.Id));
            if (concrete.Count == 0) return concrete;
            foreach (var j in scan.Joints) {
                bool pc = concrete.Contains(j.PrimaryId);
                // A joint only matters here when exactly one side is concrete. Joints that are
                // steel to steel or concrete to concrete, and joints with no secondary, are passed
                // over.
                if (j.SecondaryId is not int secId || pc == concrete.Contains(secId)) continue;
                if (j.Kind == "crossing") {
                    // Of the crossings, only a concrete primary of type "resting on" records a support.
                    if (pc && j.Type == "resting on") supports.Add(new ConcreteSupport(secId, j.End, j.Point, true));
                } else if (pc) supports.Add(new ConcreteSupport(secId, j.End, null, false));
                else if (j.Kind == "endToEnd") supports.Add(new ConcreteSupport(j.PrimaryId, j.PrimaryEnd ?? "end", null, false));
                else if (parts.TryGetValue(secId, out var cp) && DesignRules.RoleOf(cp) == "column" && cp.Start is { Length: 3 } cs && cp.End is { Length: 3 } ce && (j.End == "start" ? cs[2] > ce[2] : ce[2] > cs[2])) {
                    // At the top end of a concrete column: the steel end rests on concrete there.
                    supports.Add(new ConcreteSupport(j.PrimaryId, "end", j.End == "start" ? cs : ce, true));
                }
            }
            // The joints are removed only after the loop above, because the supports are read from
            // the very joints being dropped.
            scan.Joints.RemoveAll(j => concrete.Contains(j.PrimaryId) || (j.SecondaryId is int sid && concrete.Contains(sid)));
            // The member sets are cleared as well, so no later step meets a concrete id that has
            // no joints.
            scan.MemberIds.RemoveWhere(concrete.Contains);
            scan.Members.RemoveAll(m => concrete.Contains(m.Id));
            return concrete;
        }

        /// <summary>
        /// How the model's concrete is made up: slabs, footings, walls, columns, beams at ground
        /// level and elevated beams.
        /// </summary>
        private static ConcreteFacts ConcreteCounts(Dictionary<int, LearnPart> parts, HashSet<int> concreteMembers, HashSet<int> excluded, StructureGraph graph, int steelEnds) {
            var concrete = parts.Values.Where(p => !excluded.Contains(p.Id) && (concreteMembers.Contains(p.Id) || IsConcrete(p))).OrderBy(p => p.Id).ToList();
            if (concrete.Count == 0) return null;
            var columnFeet = graph.Members.Where(n => n.BaseRole == "column" && n.Start is { Length: 3 } && n.End is { Length: 3 }).Select(n => Math.Min(n.Start[2], n.End[2])).ToList();
            // With no column in the graph, ground level is taken as 0.
            double ground = columnFeet.Count > 0 ? columnFeet.Min() : 0;
            var facts = new ConcreteFacts { Total = concrete.Count, SteelEndsOnConcrete = steelEnds };
            foreach (var p in concrete) {
                string role = DesignRules.RoleOf(p);
                if (p.Kind == "ContourPlate" || role == "slab") facts.Slabs++;
                else if (role == "footing") facts.Footings++;
                else if (role == "panel") facts.Walls++;
                else if (role == "column") facts.Columns++;
                else if (role == "beam" || role == "brace" || role == "polybeam") {
                    // The height of a concrete beam is its TopZ when that is known. Otherwise it
                    // is its higher end plus half its height: ends at 0 and 400 with a 600 mm
                    // height give 700. A beam with no ends sits at ground level.
                    double z = p.TopZ ?? (p.Start is { Length: 3 } && p.End is { Length: 3 } ? Math.Max(p.Start[2], p.End[2]) + (p.Height ?? 0) / 2 : ground);
                    // Anything within 1000 mm above the lowest column foot counts as a ground
                    // beam. With ground at 0, a top at 700 is a ground beam and one at 1200 is
                    // elevated.
                    if (z <= ground + 1000) facts.GroundBeams++; else facts.Beams++;
                } else facts.Other++;
            }
            // Only the first 50 concrete member ids, in Id order, are kept.
            facts.Ids = concrete.Where(p => concreteMembers.Contains(p.Id)).Select(p => p.Id).Take(50).ToList();
            return facts;
        }

        // ================================================================== bearing

        /// <summary>
        /// A LIGHT section: the kind a brace is made of (a rod, an angle, a flat, a round bar).
        /// </summary>
        internal static bool IsLightSection(LearnPart p) {
            if (p == null) return false;
            if (PartRoles.IsRod(p) || string.Equals(p.ProfileType?.Trim(), "L", StringComparison.OrdinalIgnoreCase)) return true;
            string shape = SectionShape.Parse(p.Profile).Shape;
            return shape == "angle" || shape == "flat" || shape == "round bar";
        }

        private static double SectionSize(LearnPart p) => p == null ? 0 : Math.Max(p.Height ?? 0, p.Width ?? 0);

        /// <summary>
        /// Whether a node is bracing of any kind: a truss member, a brace, a rod brace, a rod, a
        /// fly brace, or a beam of a light section.
        /// </summary>
        private static bool IsBracingNow(StructureNode n, Dictionary<int, LearnPart> parts) =>
            StructureRoles.IsTrussMember(n.Role) || n.Role == "brace" || n.Role == "rod brace" || n.Role == "rod" || n.Role == "fly brace" ||
            (n.BaseRole == "beam" && n.Role is "beam" or "primary beam" or "secondary beam" && parts.TryGetValue(n.Id, out var lp) && IsLightSection(lp));

        /// <summary>
        /// A member that seemed to rest on bracing (a light section, or one at most half its
        /// size met near its end) carries that bracing instead: the edge is turned round. A
        /// primary beam that then carries nothing is a plain beam again.
        /// </summary>
        private static void CarryBracing(StructureGraph graph, Dictionary<int, LearnPart> parts) {
            int turned = 0;
            var carried = new HashSet<int>();
            // The edges are copied into a list first, so the set being walked is fixed before any
            // edge is turned round.
            foreach (var edge in graph.Edges.Where(e => e.Relation == "bearsOn" && e.Target != 0).ToList()) {
                if (!graph.Nodes.TryGetValue(edge.Source, out var member) || !graph.Nodes.TryGetValue(edge.Target, out var brace)) continue;
                // Hangers are skipped because MarkHangers has already found that they carry a
                // beam.
                if (!IsBracingNow(brace, parts) || IsBracingNow(member, parts) || member.Role == "hanger") continue;
                parts.TryGetValue(brace.Id, out var braceSection);
                parts.TryGetValue(member.Id, out var memberSection);
                var (nearEnd, distance) = NearestEnd(brace, edge.Point);
                // The reach near an end is the larger of JoinerReach and a quarter of the brace
                // length. For a 2000 mm brace, that quarter is 500 mm.
                bool atEnd = distance <= Math.Max(JoinerReach, 0.25 * (brace.LengthMm ?? 0));
                // A brace that is not a light section is only turned round when it is met near an
                // end and is at most half the member's size. A 150 mm brace on a 300 mm beam
                // qualifies; a 160 mm one does not. A size of 0 never qualifies.
                if (!IsLightSection(braceSection) && !(atEnd && SectionSize(braceSection) > 0 && SectionSize(braceSection) <= 0.5 * SectionSize(memberSection))) continue;
                edge.Source = brace.Id;
                edge.Target = member.Id;
                // The primary and secondary of a crossing are swapped only when they still name
                // the pair as the brace resting on the member. This keeps them matching the new
                // direction of the edge.
                if (edge.Kind == "crossing" && edge.SecondaryId == member.Id && edge.PrimaryId == brace.Id) {
                    edge.PrimaryId = member.Id;
                    edge.SecondaryId = brace.Id;
                    edge.SecondaryEnd = nearEnd;
                    edge.Type = atEnd ? "brace end" : "crossing";
                }
                carried.Add(brace.Id);
                turned++;
            }
            // Roles are reset only after every edge has been turned, so each test sees the final
            // set of edges.
            foreach (int id in carried) {
                var node = graph.Nodes[id];
                if (node.Role == "primary beam" && !graph.EdgesOf[id].Any(x => x.Relation == "bearsOn" && x.Target == id)) node.Role = "beam";
            }
            if (turned > 0) graph.Notes.Add(turned.ToString(CultureInfo.InvariantCulture) + " joint(s) where a member seemed to rest on a small bracing member (a fly brace, a rod, an angle) were turned round: the bracing is carried by the member, never carrying it.");
        }

        /// <summary>Which end of a member lies nearer a point, and how far from it.</summary>
        private static (string End, double Distance) NearestEnd(StructureNode n, double[] point) {
            double toStart = n.Start != null && n.Start.Length == 3 ? Distance(n.Start, point) : double.MaxValue;
            double toEnd = n.End != null && n.End.Length == 3 ? Distance(n.End, point) : double.MaxValue;
            // A tie goes to the start. A node with neither end gives MaxValue, which never falls
            // within the reach near an end.
            return toStart <= toEnd ? ("start", toStart) : ("end", toEnd);
        }

        // ================================================================ fly braces

        /// <summary>
        /// A short, light brace joined only to two to four beams or chords, one along it and one
        /// across it, is a fly brace: it restrains a rafter's flange, it is not bay or roof bracing.
        /// </summary>
        private static void MarkFlyBraces(StructureGraph graph, Dictionary<int, LearnPart> parts) {
            int done = 0;
            foreach (var n in graph.Members.Where(n => n.Role == "brace").OrderBy(n => n.Id)) {
                parts.TryGetValue(n.Id, out var p);
                double len = n.LengthMm ?? (n.Start != null && n.End != null && n.Start.Length == 3 && n.End.Length == 3 ? Distance(n.Start, n.End) : 0);
                // A length of 0 means neither a length nor both ends are known, so the member is
                // skipped.
                if (len <= 0 || len > FlyBraceMaxLength || !(IsLightSection(p) || SectionSize(p) <= 120)) continue; // too long, or too deep for a fly brace
                // It needs a plan direction of its own.
                if (DirectionAngle(n.PlanDirection) is not double own) continue;
                if (!graph.EdgesOf.TryGetValue(n.Id, out var edges)) continue;
                // Id 0 is the free side of an open edge, not a member, so it is dropped. Distinct
                // counts each member once even when it has several edges.
                var nearby = edges.Select(x => x.Source == n.Id ? x.Target : x.Source).Distinct().Where(id => id != 0).Select(id => graph.Nodes.TryGetValue(id, out var o) ? o : null).ToList();
                // Two to four distinct members are allowed. Anything else is not read as a fly
                // brace.
                if (nearby.Count < 2 || nearby.Count > 4) continue;
                if (nearby.Any(o => o == null || (!StructureRoles.IsBeamLike(o.Role) && !StructureRoles.IsChord(o.Role)))) continue; // touches something other than a beam or a chord
                // Both plan angle tests take the angle between the members to lie from 0 to 90
                // degrees, with a margin of 2 degrees beyond BeamSkewMax.
                bool touchesNear = nearby.Any(o => PlanAngleBetween(n, o) is double a && a <= BeamSkewMax + 2); // along the beam
                bool touchesFar = nearby.Any(o => PlanAngleBetween(n, o) is double a && 90 - a <= BeamSkewMax + 2); // across it
                if (touchesNear && touchesFar) { n.Role = "fly brace"; done++; }
            }
            if (done > 0) graph.Notes.Add(done.ToString(CultureInfo.InvariantCulture) + " short light brace(s) from a purlin to a rafter or beam across it were taken as fly braces (they restrain the rafter's flange; not bay or roof bracing).");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    public static partial class StructureGraphBuilder
    {
        /// <summary>
        /// Mark the beams that are crane girders: deep I or H sections, or members named as crane
        /// members, that carry nothing on top, bear only on columns and run along a line with another
        /// such beam between perpendicular frames.
        /// </summary>
        private static void MarkCraneGirders(
            StructureGraph graph,
            System.Collections.Generic.Dictionary<int, LearnPart> parts,
            Links links)
        {
            var candidates = new System.Collections.Generic.List<StructureNode>();
            foreach (var n in graph.Members.Where(n => n.BaseRole == "beam" &&
                                                       (n.Role == "beam" || n.Role == "primary beam") &&
                                                       n.PlanDirection != null))
            {
                parts.TryGetValue(n.Id, out var p0);
                bool named = IsCraneNamed(n);
                string ptype = (p0?.ProfileType ?? string.Empty).Trim().ToUpperInvariant();
                if (!named && (!(ptype == "I" || ptype == "H") || (p0?.Height ?? 0) < CraneGirderMinDepth)) continue;
                var es = graph.EdgesOf.TryGetValue(n.Id, out var l) ? l : new System.Collections.Generic.List<StructureEdge>();
                bool top = es.Any(e => TopContact(p0, n, e, parts));
                var partners = es.Where(e => (e.PrimaryId == n.Id ? e.SecondaryId : e.PrimaryId) is int pid &&
                                    pid != n.Id && graph.Nodes.TryGetValue(pid, out var q) && q.BaseRole == "column")
                .Select(e => (e.PrimaryId == n.Id ? graph.Nodes[e.SecondaryId ?? 0] : graph.Nodes[e.PrimaryId]))
                .ToList();
                if (!named)
                {
                    // A beam that carries nothing and bears only on columns is the geometry of a crane
                    // girder.
                    if (top || partners.Count == 0) continue;
                    // This duplicates the column test of the filter above and is kept as a guard.
                    if (partners.Any(t => t == null || t.BaseRole != "column")) continue;
                }
                candidates.Add(n);
            }

            var marked = new System.Collections.Generic.HashSet<int>();
            int lineCandidates = 0;
            foreach (var n in candidates)
            {
                bool named = IsCraneNamed(n);
                // Only other candidates count, and their midpoints must lie within 100 mm of this
                // beam's line in plan, so a lone deep beam is never marked unless it is named.
                int lined = candidates.Count(o => o.Id != n.Id && SameLine(o, n) &&
                                                  OffLineInPlan(n, o) <= 100.0);
                // A named beam is always marked. An unnamed one also needs a lined partner and
                // perpendicular frames, and with only the partner it is counted for the note.
                if (named || (lined >= 1 && RunsBetweenPerpendicularFrames(graph, n)))
                    marked.Add(n.Id);
                else if (lined >= 1)
                    lineCandidates++;
            }
            // Roles are set after every candidate is judged, so the candidate list is not affected
            // while it is being walked.
            foreach (var id in marked)
                graph.Nodes[id].Role = "crane girder";

            if (marked.Count > 0)
                graph.Notes.Add(marked.Count.ToString(CultureInfo.InvariantCulture) +
                                " deep beam(s) (" + CraneGirderMinDepth.ToString("0", CultureInfo.InvariantCulture) +
                                " mm or more, carrying nothing and bearing only on columns, in runs along a line) " +
                                "with a rail on top or a crane word in the name, profile or assembly were taken " +
                                "as crane girders.");
            if (lineCandidates > 0)
                graph.Notes.Add(lineCandidates.ToString(CultureInfo.InvariantCulture) +
                                " deep beam(s) in a run along a line, bearing only on columns, have the geometry of a " +
                                "crane girder but no rail on top and no crane word in the name, profile or assembly: " +
                                "kept as beams.");
        }

        /// <summary>
        /// Perpendicular distance of <paramref name="o"/>'s midpoint from <paramref name="n"/>'s line
        /// in plan. A straight line member runs along <c>Start</c>..<c>End</c>; the line carries onward
        /// through both ends.
        /// </summary>
        private static double OffLineInPlan(StructureNode n, StructureNode o)
        {
            var a = n.Start; var b = n.End;
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double len = System.Math.Sqrt(dx * dx + dy * dy);
            // A member shorter than 1 mm in plan has no direction, so it is taken as off every
            // line.
            if (len < 1.0) return double.MaxValue;
            double mx = (o.Start[0] + o.End[0]) / 2.0, my = (o.Start[1] + o.End[1]) / 2.0;
            // This is the 2D cross product of the midpoint offset with the direction, divided by
            // the length, which gives the perpendicular distance. Example: a line from (0,0) to
            // (1000,0) and a midpoint at (500,80) give 80.
            double cross = System.Math.Abs((mx - a[0]) * dy - (my - a[1]) * dx) / len;
            return cross;
        }

        /// <summary>Whether a member is bracing by how it is used now, not by what it was called when built.</summary>
        private static bool IsBracingRole(StructureNode n, System.Collections.Generic.Dictionary<int, LearnPart> parts)
        {
            return IsBracingNow(n, parts);
        }

        /// <summary>
        /// Where a bracing member crosses another member away from the ends of both, with nothing
        /// joining them there, the two pass each other: the edge is recorded as a crossing and counted
        /// by the members' roles and profiles, and a note is written once.
        /// </summary>
        private static void SetApartBracingCrossings(
            StructureGraph graph,
            System.Collections.Generic.Dictionary<int, LearnPart> parts)
        {
            // Edges are handled in ordinal id order, which keeps the crossing counts and the edge
            // rewrites repeatable from run to run.
            foreach (var e in graph.Edges.Where(e => e.SecondaryId.HasValue)
                                          .OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                if (!graph.Nodes.TryGetValue(e.PrimaryId, out var p)) continue;
                if (!graph.Nodes.TryGetValue(e.SecondaryId.Value, out var s)) continue;

                // When both members are bracing, the secondary one is taken as the bracing, and
                // that sets how the count key reads.
                var bracing = IsBracingRole(s, parts) ? s : IsBracingRole(p, parts) ? p : null;
                if (bracing == null) continue;
                // A point lying on either member's end means the two are joined there, so the edge
                // is not a pass-by.
                bool touches = OnMember(p, e.Point) || OnMember(s, e.Point);
                if (touches) continue;

                e.Type = "crossing";
                e.Relation = "connected";
                e.Source = s.Id;
                e.Target = p.Id;
                var other = ReferenceEquals(bracing, s) ? p : s;
                string key = bracing.Role + " " + bracing.Profile + " crossing " + other.Role + " " + other.Profile;
                // Counts are kept per role and profile pair. The same pair met again adds to its
                // count instead of adding a key.
                graph.BracingCrossings[key] = graph.BracingCrossings.TryGetValue(key, out int c) ? c + 1 : 1;
            }
            // The note gives the total so far, including any counts that were in the dictionary
            // before this call.
            int n = graph.BracingCrossings.Values.Sum();
            if (n > 0)
                graph.Notes.Add(n.ToString(CultureInfo.InvariantCulture) +
                                " place(s) where bracing (a rod, a plan or roof brace, a fly brace) crosses another " +
                                "member away from both their ends with nothing joining them were taken as the two " +
                                "passing each other: not unfinished joints, and no load path.");
        }

        /// <summary>
        /// Two lower ends of their columns, meeting end to end: the twin feet (Doppelfüße) of a frame
        /// column, where each of its two main legs carries its own base.
        /// </summary>
        private static bool IsTwinFeet(StructureEdge e,
                                       StructureNode p, StructureNode s)
        {
            return e.Kind == "endToEnd" && p.BaseRole == "column" && s.BaseRole == "column"
                && IsLowerEnd(p, e.PrimaryEnd) && IsLowerEnd(s, e.SecondaryEnd);
        }

        internal static (double rise, double turned)? BowOf(LearnPart p, double chord)
        {
            if (p.Warped) return null;
            double rise = 0, turned = 0;   // rise from the chord at the middle; turn of the tangent, radians
            if (p.CurveRadius is double r && Finite(r) && Math.Abs(r) >= 1.0 && Math.Abs(r) < StraightRadius)
            {
                double a = Math.Abs(r);
                // A radius no more than half the chord cannot span it, and the root below would go
                // negative. A null result counts as bowed in IsBowed.
                if (a <= chord / 2.0) return null;
                // Sagitta of a circular arc with radius a over the chord. Example: a = 10000 and
                // chord 4000 give 10000 − √(100,000,000 − 4,000,000) ≈ 202.
                rise += a - Math.Sqrt(a * a - chord * chord / 4.0);
                turned += Math.Asin(chord / 2.0 / a);
            }
            if (p.Camber is double c && Finite(c) && Math.Abs(c) >= 0.5 && chord > 1.0)
            {
                rise += Math.Abs(c);
                // The tangent turn that a camber of c over the chord implies, taken as the turn of
                // a parabola at its end. Camber and curve add when both are declared.
                turned += 2.0 * Math.Atan(2.0 * Math.Abs(c) / chord);
            }
            return (rise, turned);
        }

        /// <summary>
        /// Whether the part is warped or declares a bow at all, however small: a curve radius short of
        /// a straight, or a camber of half a millimetre or more.
        /// </summary>
        internal static bool DeclaresBow(double? radius, double? camber, bool warped)
        {
            if (warped) return true;
            if (radius is double r && Finite(r) && Math.Abs(r) >= 1.0 && Math.Abs(r) < StraightRadius) return true;
            return camber is double c && Finite(c) && Math.Abs(c) >= 0.5;
        }

        /// <summary>
        /// The section to measure a gap with: the declared height and width for a part that declares a
        /// bow, else the measured ones, falling back to the declared ones.
        /// </summary>
        internal static (double height, double width) GapSection(double measuredHeight, double measuredWidth,
            double? height, double? width, double? radius, double? camber, bool warped)
        {
            bool bowed = DeclaresBow(radius, camber, warped);
            // For a bowed part the declared section wins, because the measured box includes the
            // bow. For other parts the measured size is used when positive, then the declared one,
            // then 0.
            double h = bowed && height is double ch && ch > 0 ? ch : measuredHeight > 0 ? measuredHeight : height ?? 0;
            double w = bowed && width is double cw && cw > 0 ? cw : measuredWidth > 0 ? measuredWidth : width ?? 0;
            return (h, w);
        }

        /// <summary>The sagitta of an arc of the given rise and chord, at parameter <paramref name="t"/> along the chord.</summary>
        internal static double BowAt(double rise, double chord, double t)
        {
            if (rise <= 0 || chord <= 0) return 0;
            double half = chord / 2.0;
            // Radius of the arc through the chord ends and the midpoint, from r = (half² + rise²)
            // / (2·rise). Example: chord 10000 and rise 100 give r = (25,000,000 + 10,000) / 200 =
            // 125,050.
            double r = (half * half + rise * rise) / (2.0 * rise);   // radius of the arc
            double x = chord * (Math.Max(0, Math.Min(1, t)) - 0.5);
            // Height of the arc above the chord at x from the middle. It is the full rise at t =
            // 0.5 and 0 at both ends. The inner Max keeps the root defined, and t is clamped to
            // 0..1 first.
            return Math.Max(0, Math.Sqrt(Math.Max(0, r * r - x * x)) - (r - rise));
        }

        /// <summary>
        /// The measured bottom of a part, when it lies below the measured top by no more than the
        /// part's rise plus twice its section and the joiner reach; null otherwise.
        /// </summary>
        internal static double? BottomOf(LearnPart p)
        {
            if (p.BottomZ is not double bottom || !Finite(bottom) ||
                p.TopZ is not double top || !Finite(top) ||
                p.Start == null || p.Start.Length != 3 || p.End == null || p.End.Length != 3) return null;
            double length = Math.Abs(p.End[2] - p.Start[2]);
            double allowance = 2.0 * ((p.Height ?? 0.0) + (p.Width ?? 0.0) + JoinerReach);
            // A bottom above the top, or further below it than the vertical run plus twice the
            // section and joiner reach, is not accepted as measured.
            return bottom <= top && top - bottom <= length + allowance ? bottom : (double?)null;
        }

        /// <summary>
        /// How far the measured height of a part exceeds what a straight member of its rise and section
        /// would have, with an allowance of 100 mm per unit of slope. Null when the bottom or top was not
        /// measured.
        /// </summary>
        internal static double? StraightExcess(LearnPart p)
        {
            var bottom = BottomOf(p);
            if (bottom == null) return null;
            if (p.TopZ is not double top || !Finite(top) ||
                p.Start == null || p.Start.Length != 3 || p.End == null || p.End.Length != 3) return null;
            double dx = p.End[0] - p.Start[0], dy = p.End[1] - p.Start[1], dz = p.End[2] - p.Start[2];
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double h = p.Height ?? 0.0, w = p.Width ?? 0.0;
            double lean = length < 1.0 ? 0.0 : Math.Abs(dz) / length;
            // The measured height is set against a straight member's reach: the vertical run, plus
            // the section diagonal, plus 100 mm for each unit of slope. Example: dz 3000 over
            // length 5000 with a 300 × 150 section allows 3000 + 335.4 + 60 = 3395.4.
            return top - bottom.Value - (Math.Abs(dz) + Math.Sqrt(h * h + w * w) + 100.0 * lean);
        }

        /// <summary>
        /// Whether a part is to be taken as bowed: a warped part, one whose declared bow is more than
        /// its chord allows or turns at all, or a straight one whose measured height says otherwise.
        /// </summary>
        internal static bool IsBowed(LearnPart p)
        {
            if (p.Start == null || p.Start.Length != 3 || p.End == null || p.End.Length != 3) return false;
            double dx = p.End[0] - p.Start[0], dy = p.End[1] - p.Start[1], dz = p.End[2] - p.Start[2];
            double chord = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var tilt = BowOf(p, chord);
            // A null bow means the part is warped or its radius cannot span its chord, and either
            // case counts as bowed.
            if (tilt is not { rise: var rise, turned: var turned }) return true;
            if (rise > 0 || turned > 0) return true;
            // The declaration is straight: bowed only when the measured height exceeds a straight
            // member's by more than a millimetre.
            return StraightExcess(p) is { } e && e > 1.0;
        }

        /// <summary>
        /// The top and bottom a part can reach at parameter <paramref name="t"/> along its chord, given
        /// its bow: the measured top and bottom for a part without one, else the straight reach widened
        /// by the sagitta and the turn of the bow. Null when the bottom is unknown or the slope and turn
        /// together pass 60 degrees.
        /// </summary>
        private static (double top, double bottom)? BowedExtent(LearnPart p, (double rise, double turned)? bow,
            double top, double straightUnder, double rise, double t, double chord, double slope, double diag)
        {
            double ceiling = p.TopZ.Value;
            if (bow is not { } b)
            {
                var bottom = BottomOf(p);
                if (bottom == null) return null;
                return (ceiling, Math.Min(bottom.Value, straightUnder));
            }
            if (b.rise <= 0 && b.turned <= 0)
                return (ceiling, Math.Min(BottomOf(p) ?? straightUnder, straightUnder));
            double angle = slope + b.turned;
            // At more than 60 degrees, 1/cos(angle) grows fast and the widened extent would no
            // longer mean anything.
            if (angle > Math.PI / 3.0) return null;
            double reach = diag + Math.Abs(rise) + b.rise;
            // A turned tangent swings the far side of the section through the reach. The angle is
            // capped at 90 degrees so that the sine stays rising.
            double swing = 2.0 * reach * Math.Sin(Math.Min(b.turned, Math.PI / 2.0));
            double sag = BowAt(b.rise, chord, t);
            double upper = Math.Min(ceiling, top + sag + swing);
            // The lower bound drops by the rise, the sag, the swing and the section depth seen at
            // the combined angle. It never rises above the straight underside.
            double lower = Math.Min(straightUnder, top - b.rise - sag - swing - diag / Math.Cos(angle));
            // The upper bound is kept no lower than the straight top, even when the measured
            // ceiling sits below it.
            return (Math.Max(upper, top), lower);
        }

        /// <summary>Whether a value is a number and not infinite.</summary>
        private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>Two node ids in a fixed order, so a pair is the same key whichever way round it was met.</summary>
        private static (int a, int b) Pair(int a, int b) => a <= b ? (a, b) : (b, a);

        /// <summary>Clamp a value into <paramref name="lo"/>..<paramref name="hi"/>.</summary>
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>
        /// Whether <paramref name="a"/> is the member to write down before <paramref name="b"/>: higher
        /// in the structure (column, then beam, then brace, then anything else), then the deeper one,
        /// then the one earlier in place, then the lower id, so the main member of a joint comes first.
        /// </summary>
        private static bool MoreImportant(System.Collections.Generic.Dictionary<int, LearnPart> parts, int a, int b)
        {
            int Rank(string role) => role switch { "column" => 0, "beam" => 1, "brace" => 2, _ => 3 };
            // A part missing from the dictionary ranks last, and its height reads as 0 below.
            int ra = parts.TryGetValue(a, out var pa) ? Rank(DesignRules.RoleOf(pa)) : 3;
            int rb = parts.TryGetValue(b, out var pb) ? Rank(DesignRules.RoleOf(pb)) : 3;
            if (ra != rb) return ra < rb;
            double ah = pa?.Height ?? 0, bh = pb?.Height ?? 0;
            // Heights within half a millimetre count as equal, so rounding noise does not decide
            // the order.
            if (System.Math.Abs(ah - bh) > 0.5) return ah > bh;
            var sa = pa?.Start; var ea = pa?.End; var sb = pb?.Start; var eb = pb?.End;
            if (sa != null && sa.Length == 3 && ea != null && ea.Length == 3 &&
                sb != null && sb.Length == 3 && eb != null && eb.Length == 3)
            {
                var earlier = TeklaMcpServer.Learn.JointEnumerator.EarlierInPlace(sa, ea, sb, eb);
                if (earlier is { } e) return e;
            }
            // Lower id is the final tie-break, which keeps the order total and the same each time.
            return a < b;
        }

        /// <summary>
        /// The grouping key of a ranked point: the kind and the two members, by role and profile, so a
        /// repeating ridge or eave is one item of the ranking however many times it recurs.
        /// </summary>
        private static string GroupKey(string kind, System.Collections.Generic.Dictionary<int, LearnPart> parts,
                                       int primary, int secondary)
        {
            string Of(int id) => parts.TryGetValue(id, out var p)
                ? DesignRules.RoleOf(p) + "|" + DesignRules.Squash(p.Profile).ToUpperInvariant() : "member|";
            return string.Join("|", kind, Of(primary), Of(secondary));
        }

        /// <summary>
        /// Refine the joint analysis of a scan in place, once: the member crossings the first test left
        /// out, the pairs set apart, the nodes resolved and completed, with the roles assigned before and
        /// after. Without options, the caps come from the scan, else 40 per group and 30000 in all.
        /// </summary>
        public static void RefineJoints(LearnInput input, JointScan scan, StructureBuildOptions? options = null)
        {
            // Refining twice would add the same crossings again, so a scan already refined is left
            // as it is.
            if (scan.Refined) return;
            options ??= new StructureBuildOptions
            {
                JointsPerGroup = scan.CapPerGroup > 0 ? scan.CapPerGroup : 40,
                JointsMax = scan.CapTotal > 0 ? scan.CapTotal : 30000
            };
            var clock = Stopwatch.StartNew();

            // Duplicate part ids keep their first entry, so that ToDictionary does not throw.
            var parts = input.Parts.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            EnsureMemberIds(scan, parts);
            var links = new Links(input, scan);
            // This phase is timed from the start of the call and covers the dictionary, the ids
            // and the links.
            scan.SearchPhases.Add("links", clock.Elapsed.TotalSeconds);
            Refine(input, scan, links, parts, options, scan.Notes);
        }

        /// <summary>
        /// The refinement steps of <see cref="RefineJoints"/> on their own pieces, each timed into the
        /// scan's search phases.
        /// </summary>
        private static void Refine(LearnInput input, JointScan scan, Links links,
            System.Collections.Generic.Dictionary<int, LearnPart> parts,
            StructureBuildOptions options, System.Collections.Generic.List<string> notes)
        {
            var clock = Stopwatch.StartNew();
            // Each lap records the time since the previous one and then restarts, so the phases do
            // not overlap. A repeated phase name adds to the phase's earlier time.
            void Lap(string phase) { scan.SearchPhases.Add(phase, clock.Elapsed.TotalSeconds); clock.Restart(); }

            // Roles first: the crossings to ask about depend on the members' roles.
            LearnRoles.Assign(input, scan);
            Lap("roles");
            var shapes = new Shapes(scan, parts);
            Lap("member shapes");
            AddCrossings(scan, shapes, parts, options, notes);
            Lap("crossings");
            SetApartPairs(scan, shapes, links, parts, notes);
            Lap("pairs apart");
            ResolveNodes(scan, shapes, links, parts, notes);
            Lap("nodes");
            CompleteNodes(scan, shapes, links, parts, notes);
            Lap("nodes completed");
            // Roles are assigned again because the crossings and the resolved nodes change what
            // each member is used as.
            LearnRoles.Assign(input, scan);
            Lap("roles");
            scan.Refined = true;
        }

        /// <summary>
        /// Mark the crossings to analyse: as many as the cap leaves after the other analysed joints, in
        /// the order of their members' ids.
        /// </summary>
        private static void AnalyseAllCrossings(JointScan scan, StructureBuildOptions options)
        {
            int cap = scan.CapTotal > 0 ? scan.CapTotal : options.JointsMax;
            // This is the room left under the cap after the analysed joints other than crossings,
            // never less than 0.
            int used = Math.Max(0, cap - scan.Joints.Count(j => j.Analysed && j.Kind != "crossing"));
            int i = 0;
            foreach (var j in scan.Joints.Where(j => j.Kind == "crossing")
                                          .OrderBy(j => j.PrimaryId).ThenBy(j => j.SecondaryId ?? 0))
                j.Analysed = i++ < used;
        }

        /// <summary>
        /// Record the member crossings the first test left out: candidate pairs not yet joined that
        /// cross away from their ends, except two members of one truss. As many as the cap allows are
        /// marked for analysis, and a note says how many were taken.
        /// </summary>
        private static void AddCrossings(JointScan scan, Shapes shapes,
                                         System.Collections.Generic.Dictionary<int, LearnPart> parts,
                                         StructureBuildOptions options, System.Collections.Generic.List<string> notes)
        {
            // Pairs already joined by a joint other than a crossing are skipped. Self-joints are
            // left out, and Pair puts each pair in order.
            var seen = new System.Collections.Generic.HashSet<(int, int)>(
                scan.Joints.Where(j => j.Kind != "crossing" &&
                                       j.SecondaryId is int s && s != j.PrimaryId)
                                .Select(j => Pair(j.PrimaryId, j.SecondaryId!.Value)));
            var found = new System.Collections.Generic.List<ScanJoint>();
            int overlaid = 0;
            foreach (var (a, b) in shapes.CandidatePairs())
            {
                if (seen.Contains((a, b))) continue;
                var j = Cross(shapes, parts, a, b);
                if (j == null) continue;
                // Two members of one truss touching away from their ends is a joint of the truss, not
                // a crossing.
                if (scan.DisplayRoles.TryGetValue(a, out var da) && scan.DisplayRoles.TryGetValue(b, out var db) &&
                    LearnRoles.IsTrussRole(da) && LearnRoles.IsTrussRole(db))
                { overlaid++; continue; }
                found.Add(j);
            }
            if (overlaid > 0)
                notes.Add(overlaid.ToString(CultureInfo.InvariantCulture) +
                          " place(s) where two members of one truss touch away from their ends were not taken as " +
                          "crossings (a web member at its chord is a joint of the truss).");
            if (found.Count == 0) return;

            int cap = scan.CapTotal > 0 ? scan.CapTotal : options.JointsMax;
            int used = Math.Max(0, cap - scan.Joints.Count(j => j.Analysed && j.Kind != "crossing"));
            // Crossings are marked for analysis in the order they were found, until the room left
            // under the cap runs out.
            for (int i = 0; i < found.Count; i++) found[i].Analysed = i < used;
            scan.Joints.AddRange(found);
            int contact = found.Count(j => j.Type == "resting on");
            notes.Add(found.Count.ToString(CultureInfo.InvariantCulture) +
                      " place(s) where a member crosses another away from their ends were taken as joints" +
                      (contact > 0
                          ? " (" + contact.ToString(CultureInfo.InvariantCulture) +
                            " resting on the member under it, such as a purlin on a rafter or chord)"
                          : string.Empty) + ".");
        }
    }
}

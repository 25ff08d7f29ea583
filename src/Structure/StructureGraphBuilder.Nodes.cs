using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// The structure graph of a model: the roles, the supports, and how the members
    /// meet, in the words a structural engineer uses.
    /// </summary>
    public static partial class StructureGraphBuilder
    {
        /// <summary>
        /// Settles the joints the scan found at the nodes: pairs of members that only pass
        /// close to each other are not taken as joints, and free member ends that are joined
        /// to a member nearby, or project a little past one, are no longer free ends.
        /// </summary>
        private static void ResolveNodes(JointScan scan, Shapes shapes, Links links,
                                         Dictionary<int, LearnPart> parts, List<string> notes)
        {
            var pairPoints = new Dictionary<(int, int), List<Vec3>>();

            void AddPair(ScanJoint j)
            {
                var key = Pair(j.PrimaryId, j.SecondaryId.Value);
                if (!pairPoints.TryGetValue(key, out var points)) pairPoints[key] = points = new List<Vec3>();
                if (shapes.PointOf(j) is Vec3 pt) points.Add(pt);
            }

            foreach (var j in scan.Joints.Where(j => j.SecondaryId.HasValue && j.Kind != "component"))
            {
                AddPair(j);
            }

            var added = new List<ScanJoint>();
            var vetoed = new HashSet<ScanJoint>();
            int repaired = 0;
            var crossings = new List<(ScanJoint, Vec3)>();
            var spurned = new HashSet<ScanJoint>();
            foreach (var j in scan.Joints.Where(j => j.SecondaryId.HasValue && j.Kind != "component").ToList())
            {
                var point = shapes.PointOf(j);
                if (!point.HasValue) continue;
                var pt = point.Value;
                int p = j.PrimaryId, s = j.SecondaryId.Value;
                // A pair in one assembly, or joined at this point, is a real joint and is never a
                // candidate crossing.
                if (links.SameAssembly(p, s) || links.Joined(p, s, JointGeometry.A(pt)))
                    continue;
                // Every pair that gets this far is a candidate; the second loop decides which of
                // them are vetoed.
                crossings.Add((j, pt));
                // A pair the scan already called a crossing can still be vetoed by a local link
                // below, but never counts as spurned.
                if (j.Kind == "crossing") continue;
                // The secondary end counts as joined only when it has joints at this point to a
                // member other than the primary.
                bool secondaryJoined = links.JointsOf(s, j.End, pt, p).Any();
                // The primary end only matters for an end-to-end joint; for any other kind it
                // counts as joined, so the secondary alone decides.
                bool primaryJoined = j.Kind != "endToEnd"
                    || links.JointsOf(p, j.PrimaryEnd ?? "end", pt, s).Any();
                // Spurned needs both ends tied to other members; if either end has nothing else
                // here, the pair stays as it was.
                if (secondaryJoined && primaryJoined)
                    spurned.Add(j);
            }

            int repairedByStation = repaired;
            int spurnedBeside = 0, spurnedBeyond = 0;
            foreach (var (j, pt) in crossings)
            {
                // The local-link test comes first, so a pair that passes both tests is counted
                // once, as beside and not beyond.
                if (links.LinkedLocally(j.PrimaryId, j.SecondaryId.Value, JointGeometry.A(pt),
                    m => ProjectsPast(shapes, parts, m)))
                {
                    vetoed.Add(j);
                    spurnedBeside++;
                }
                else if (spurned.Contains(j))
                {
                    vetoed.Add(j);
                    spurnedBeyond++;
                }
            }

            var nodePoints = new Dictionary<int, List<Vec3>>();
            foreach (var j in scan.Joints.Where(j => j.Kind != "component"))
            {
                // Distinct keeps a joint with no secondary, or with the same id twice, from adding
                // its point twice for one member.
                foreach (int id in new[] { j.PrimaryId, j.SecondaryId ?? j.PrimaryId }.Distinct())
                {
                    if (!nodePoints.TryGetValue(id, out var points)) nodePoints[id] = points = new List<Vec3>();
                    // These points gather every non-component joint of a member, and the overhang
                    // test below reads them.
                    if (shapes.PointOf(j) is Vec3 pt) points.Add(pt);
                }
            }

            int overhangs = 0, joinedNear = 0;
            // The ToList copy lets the loop run while scan.Joints is changed afterwards.
            foreach (var j in scan.Joints.Where(j => IsPlateAt(j)).ToList())
            {
                if (!shapes.TryGet(j.PrimaryId, out var axes)) continue;

                var end = axes.EndPoint(j.End);
                // The lower end of a column is its base, not a free end.
                var column = parts.TryGetValue(j.PrimaryId, out var p) && DesignRules.RoleOf(p) == "column";
                // Columns also skip the overhang test below, so for a column only the joined-near
                // test applies.
                if (column && j.End == axes.LowerEnd) continue;

                // Someone welded or bolted the end to a member near it: it is a joint with that member.
                if (links.JointsOf(j.PrimaryId, j.End, end, j.PrimaryId).Count > 0)
                {
                    // A pair that already has a joint keeps it; a pair added here is recorded so the
                    // other member's free end does not add it again.
                    foreach (var m in shapes.Around(end).Where(q => q != j.PrimaryId && !pairPoints.ContainsKey(Pair(j.PrimaryId, q))
                                 && links.JoinedAt(j.PrimaryId, q, JointGeometry.A(end), JoinerReach)).ToList())
                    {
                        var joint = NewJoint(shapes, parts, j.PrimaryId, j.End, m, end);
                        added.Add(joint);
                        AddPair(joint);
                        repaired++;
                    }
                    vetoed.Add(j);
                    joinedNear++;
                    continue;
                }

                var station = axes.Station(j.End);
                // A member end counts as an overhang when any of the member's own node points lies
                // within the overhang test of that end.
                if (!column && nodePoints.TryGetValue(j.PrimaryId, out var points)
                    && points.Any(pt => Overhangs(axes, station, pt)))
                {
                    vetoed.Add(j);
                    overhangs++;
                }
            }

            // Removal waits until all three passes are done, so the later passes still see the
            // joints the earlier ones vetoed.
            if (vetoed.Count > 0) scan.Joints.RemoveAll(vetoed.Contains);
            scan.Joints.AddRange(added);

            // Invariant culture makes the counts in the notes read the same on every machine
            // locale.
            var k = CultureInfo.InvariantCulture;
            if (repaired > 0)
                notes.Add($"{repaired.ToString(k)} joint(s) were added where a member end is joined (welded, bolted, "
                    + $"through plates or a cleat) to a member other than the one its end lies at, such as "
                    + $"a chord end at a field splice beside the other half's post.");
            if (spurnedBeside > 0)
                notes.Add($"{spurnedBeside.ToString(k)} pair(s) of members that only touch at a node where both "
                    + $"are joined to other members (a post beside a splice, a member over a column cap) "
                    + $"were not taken as joints.");
            if (spurnedBeyond > 0)
                notes.Add($"{spurnedBeyond.ToString(k)} pair(s) of members with nothing joining them, where the member "
                    + $"end is joined to another member at the same node (a brace top gusseted to a rafter beside a passing "
                    + $"beam), were not taken as joints.");
            if (overhangs > 0)
                notes.Add($"{overhangs.ToString(k)} member end(s) projecting at most {1000.0.ToString("0", k)} mm past a member they "
                    + $"rest on were taken as overhangs, not free ends.");
            if (joinedNear > 0)
                notes.Add($"{joinedNear.ToString(k)} member end(s) that touch no member by the reference lines but are welded or bolted to "
                    + $"one near them (two chords welded at a ridge) were taken as joints with it ("
                    + $"{(repaired - repairedByStation).ToString(k)} joint(s) added).");
        }

        /// <summary>
        /// Adds a joint between every two members whose ends meet at one node and are joined to
        /// each other there, where the scan found none: braces bolted to one gusset are joints
        /// whichever pairs the reference lines happened to touch.
        /// </summary>
        private static void CompleteNodes(JointScan scan, Shapes shapes, Links links,
                                          Dictionary<int, LearnPart> parts, List<string> notes)
        {
            var pairPoints = new Dictionary<(int, int), List<Vec3>>();

            void AddPair(ScanJoint j)
            {
                var key = Pair(j.PrimaryId, j.SecondaryId.Value);
                if (!pairPoints.TryGetValue(key, out var points)) pairPoints[key] = points = new List<Vec3>();
                if (shapes.PointOf(j) is Vec3 pt) points.Add(pt);
            }

            // How far the nearer end of a member lies from a point, and which end that is.
            double NearestEnd(int id, Vec3 pt, out string end)
            {
                // The result is ignored here; every caller has already found the member in shapes.
                shapes.TryGet(id, out var axes);
                double toStart = (axes.EndPoint("start") - pt).Length;
                double toEnd = (axes.EndPoint("end") - pt).Length;
                end = toStart <= toEnd ? "start" : "end";
                return Math.Min(toStart, toEnd);
            }

            // Pairs left alone: an omitted member, or two members of a truss.
            bool Skipped(int a, int b) =>
                Omitted(scan, parts, a) || Omitted(scan, parts, b)
                || scan.DisplayRoles.TryGetValue(a, out var roleA) && scan.DisplayRoles.TryGetValue(b, out var roleB)
                   && LearnRoles.IsTrussRole(roleA) && LearnRoles.IsTrussRole(roleB);

            foreach (var j in scan.Joints.Where(j => j.SecondaryId.HasValue && j.Kind != "component"))
                AddPair(j);

            var added = new List<ScanJoint>();
            foreach (var id in shapes.Ids.ToList())
            {
                if (!shapes.TryGet(id, out var axes)) continue;
                foreach (var end in new[] { "start", "end" })
                {
                    var point = axes.EndPoint(end);
                    // Taking only ids above this one means each pair is tried once, from its lower
                    // id.
                    foreach (var m in shapes.Around(point).Where(q => q > id).ToList())
                    {
                        if (!shapes.TryGet(m, out var other) || Skipped(id, m))
                            continue;
                        // The tolerance is both reaches plus 300 mm; with reaches of 100 and 150
                        // mm, an end up to 550 mm away still counts as at the node.
                        if (NearestEnd(m, point, out var mEnd) > shapes.Reach(m) + shapes.Reach(id) + 300.0)
                            continue;
                        if (!EndsMeet(shapes, id, end, m, mEnd)) continue;
                        // A joint the scan already found for the pair at this node.
                        if (pairPoints.TryGetValue(Pair(id, m), out var known)
                            && known.Any(x => (x - point).Length <= JoinerReach))
                            continue;
                        // Meeting ends alone are not enough; a weld or bolt must join the two
                        // members near this point.
                        if (!links.JoinedAt(id, m, JointGeometry.A(point), JoinerReach)) continue;
                        var joint = NewJoint(shapes, parts, id, end, m, point);
                        joint.AddedAtNode = true;
                        added.Add(joint);
                        // Recording the new pair stops the same pair being added again from the
                        // other member's end at this node.
                        AddPair(joint);
                    }
                }
            }
            if (added.Count > 0)
            {
                scan.Joints.AddRange(added);
                notes.Add($"{added.Count.ToString(CultureInfo.InvariantCulture)} joint(s) were added between members whose ends "
                    + $"meet at one node and are joined to each other (braces bolted to one gusset): every such pair is a "
                    + $"joint, whichever pairs the reference lines happened to touch.");
            }
        }

        /// <summary>
        /// True when two member ends meet at one node: neither end lies beside the other member,
        /// some way along it past its reach from that member's end.
        /// </summary>
        private static bool EndsMeet(Shapes shapes, int m, string mEnd, int q, string qEnd)
        {
            bool Beside(MemberAxes axes, string end, int id, int otherId, Vec3 other)
            {
                // Inward points from the end into the member, so a positive dot product is a
                // distance along the member away from that end.
                var inward = end == "start" ? axes.Along : axes.Along * -1.0;
                // The other end is beside this member when it lies more than reach plus 50 mm
                // inward and within both reaches plus 50 mm of the axis; with a reach of 100 mm,
                // that means over 150 mm in.
                return (other - axes.EndPoint(end)).Dot(inward) > shapes.Reach(id) + 50.0
                    && shapes.DistanceTo(id, other) <= shapes.Reach(id) + shapes.Reach(otherId) + 50.0;
            }

            if (!shapes.TryGet(m, out var mAxes) || !shapes.TryGet(q, out var qAxes)) return false;
            return !Beside(mAxes, mEnd, m, q, qAxes.EndPoint(qEnd))
                && !Beside(qAxes, qEnd, q, m, mAxes.EndPoint(mEnd));
        }

        /// <summary>
        /// A joint between a member end and another member at a node: end to end where an end of the
        /// other member lies there too, otherwise the member end framing into the other member.
        /// </summary>
        private static ScanJoint NewJoint(Shapes shapes, Dictionary<int, LearnPart> parts, int m, string end, int q, Vec3 pt)
        {
            shapes.TryGet(q, out var axes);
            var otherEnd = (axes.EndPoint("start") - pt).Length <= (axes.EndPoint("end") - pt).Length
                ? "start" : "end";
            // The other member's nearer end uses the same 300 mm tolerance as CompleteNodes, so an
            // end that passed there becomes end to end here.
            if ((axes.EndPoint(otherEnd) - pt).Length <= shapes.Reach(q) + shapes.Reach(m) + 300.0)
            {
                // The more important member is the primary.
                bool mFirst = !MoreImportant(parts, q, m);
                int prim = mFirst ? m : q, sec = mFirst ? q : m;
                // End always names the secondary's end and PrimaryEnd the primary's, so the two
                // swap with the members.
                var (tip, bitten) = mFirst ? (otherEnd, end) : (end, otherEnd);
                return new ScanJoint
                {
                    Kind = "endToEnd", PrimaryId = prim, SecondaryId = sec,
                    End = tip, PrimaryEnd = bitten, Analysed = true,
                    GroupKey = GroupKey("endToEnd", parts, prim, sec),
                };
            }

            // When no end of q lies at the node, q is the carrier and m frames into it.
            return new ScanJoint
            {
                Kind = "member", PrimaryId = q, SecondaryId = m, End = end,
                Analysed = true,
                GroupKey = GroupKey("member", parts, q, m),
            };
        }

        /// <summary>
        /// Names a plate joint that no component accounts for: an end plate splice, or a cap plate
        /// bearing where the plate sits on the upper end of a column.
        /// </summary>
        private static void NamePlateJoint(StructureEdge e, StructureNode p, StructureNode s, Links links)
        {
            // A component already explains the joint, and its wording is kept.
            if (e.Components.Count > 0) return;

            var gauge = links.PlateToPlate(p.Id, s.Id, null, JoinerReach);
            if (gauge == null) return;
            var (count, size) = gauge.Value;

            string word = null;
            if (JointRecipeRoles.IsSplice(e.Type)) word = "end plate splice";
            else
            {
                var pColumn = p.BaseRole == "column";
                var sColumn = s.BaseRole == "column";
                // Only one column and one other member give a cap; two columns or none leave the
                // joint unnamed unless it is a splice.
                var on = pColumn && !sColumn ? p : sColumn && !pColumn ? s : null;
                var end = on == p ? e.PrimaryEnd : on == s ? e.SecondaryEnd : (string)null;
                // A plate at the lower end of the column is at its base, not on its cap.
                if (on != null && end != null && !IsLowerEnd(on, end)) word = "cap plate bearing";
            }
            if (word == null) return;

            // Example wording: "by hand: end plate splice, 4 x" followed by the size, with the
            // count always in invariant digits.
            e.Connection = $"by hand: {word}, {count.ToString(CultureInfo.InvariantCulture)} x {size}";
            e.Connected = true;
        }

        /// <summary>
        /// The ridge: the highest point the structure's members reach, the member lines only.
        /// </summary>
        internal static double? StructureTop(StructureGraph graph)
        {
            double? top = null;
            foreach (var n in graph.Members)
            {
                // Members with no height at all are left out; the result is null only when no
                // member has one.
                if (TopOf(n) is not double z) continue;
                if (top == null || z > top.Value) top = z;
            }
            return top;
        }

        /// <summary>The height one member reaches, from its top and its two end points.</summary>
        private static double? TopOf(StructureNode n)
        {
            double? z = n.TopZ;
            foreach (var pt in new[] { n.Start, n.End })
            {
                // A point that is null, or is not a 3D point, is skipped, and only TopZ then
                // counts.
                if (pt == null || pt.Length != 3) continue;
                if (z == null || pt[2] > z.Value) z = pt[2];
            }
            return z;
        }

        /// <summary>
        /// A purlin, a girt or a channel that rests on the beam below it, rather than a member
        /// that frames into it: a purlin section, a member on a rafter, on a brace or on a beam
        /// named a rafter, or one that carries nothing and rests at the top of the structure on
        /// a carrier that tops its stack, or that is the lighter section at the top.
        /// </summary>
        internal static bool IsPurlinOn(StructureGraph graph, StructureNode n,
                                        IReadOnlyList<(StructureEdge, StructureNode)> onBeams, Dictionary<int, LearnPart> parts,
                                        double? structureTop)
        {
            parts.TryGetValue(n.Id, out var own);
            // A purlin section is a purlin whatever it rests on.
            if (StructureWording.IsPurlinSection(own?.ProfileType)) return true;

            bool nothingHangsOn = CarriesNothing(graph, n.Id);

            foreach (var (e, beam) in onBeams)
            {
                if (beam.Role == "rafter") return true;                      // rests on a rafter

                // The rules below apply only where the member lies on the beam; other edge types
                // only pass the rafter test above.
                var allOnBeam = e.Type is "beam on beam" or "resting on";
                if (allOnBeam)
                {
                    parts.TryGetValue(beam.Id, out var bp);
                    if (beam.BaseRole == "brace" || Named(beam.Name ?? bp?.Name, "RAFTER")) return true;

                    double depth = own?.Height ?? 0.0;
                    // Depth widens the top band, so a deep member resting on the top carrier still
                    // counts; an unknown height gives zero.
                    if (nothingHangsOn && AtTop(beam, structureTop, depth) && CarriesRoof(graph, beam)) return true;

                    // The lighter member lies on the beam.
                    bool lighter = IsLightSection(own) || (own?.ProfileType ?? string.Empty).Trim().ToUpperInvariant()
                                                          is "U" or "L" or "Z" or "C";
                    // Comparing depths needs both heights; e.g. 150 mm on a 300 mm beam is exactly
                    // half, so it counts as lighter.
                    if (!lighter && depth > 0 && bp?.Height > 0)
                        lighter = depth <= 0.5 * bp.Height.Value;
                    // This test uses the member's own top with no extra depth, unlike the carrier
                    // test above.
                    if (lighter && nothingHangsOn && AtTop(n, structureTop, 0)) return true;
                }
            }

            return false;
        }

        /// True when the name contains the word.
        private static bool Named(string name, string word) => (name ?? string.Empty).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// True when a member reaches to within 300 mm, and the extra depth given, of the top of the structure.
        /// </summary>
        private static bool AtTop(StructureNode n, double? structureTop, double extra)
        {
            if (structureTop == null || TopOf(n) is not double z) return false;
            // Example: with a top of 12000 mm and an extra of 200 mm, any member reaching 11500 mm
            // or more is at the top; a negative extra never raises the line.
            return z >= structureTop.Value - 300.0 - Math.Max(0.0, extra);
        }

        // True when no beam or column other than a brace or a rod bears on the member.
        private static bool CarriesNothing(StructureGraph graph, int id)
            => !(graph.EdgesOf.TryGetValue(id, out var edges) ? edges : new List<StructureEdge>())
                .Any(e => e.Relation == "bearsOn" && e.Target == id && graph.Nodes.TryGetValue(e.Source, out var c)
                          && c.BaseRole is "beam" or "column" && c.Role is not ("brace" or "rod"));

        /// <summary>
        /// True when no column, and no beam that carries something itself, bears on the carrier:
        /// the top of its stack, where a roof rests.
        /// </summary>
        private static bool CarriesRoof(StructureGraph graph, StructureNode carrier)
            => !(graph.EdgesOf.TryGetValue(carrier.Id, out var edges) ? edges : new List<StructureEdge>())
                .Any(e => e.Relation == "bearsOn"
                          && e.Target == carrier.Id
                          && graph.Nodes.TryGetValue(e.Source, out var c)
                          && (c.BaseRole == "column" || (c.BaseRole == "beam" && !CarriesNothing(graph, c.Id))));

        private static readonly string[] MomentWords = { "haunch", "moment", "knee", "apex", "rigid", "eaves" };
        /// <summary>
        /// For "S355", group 1 captures 355; spaces after the S are allowed.
        /// </summary>
        private static readonly Regex SteelGrade = new Regex(@"S\s*(\d{3})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// For "8.8", the groups capture 8 and 8; for "10.9", 10 and 9.
        /// </summary>
        private static readonly Regex BoltClass = new Regex(@"(\d{1,2})\.(\d)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a bare "300*500" or "300 x 500", with either a point or a comma as the decimal
        /// mark.
        /// </summary>
        private static readonly Regex BareConcreteSection = new Regex(@"^\s*(\d+(?:[.,]\d+)?)\s*[*xX]\s*(\d+(?:[.,]\d+)?)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches "D400", "RD400" or "Ø400" in any case.
        /// </summary>
        private static readonly Regex RoundConcreteSection = new Regex(@"^\s*(?:D|RD|Ø)\s*(\d+(?:[.,]\d+)?)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex MiscMaterial = new Regex(@"MISC|UNDEFINED", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// About 0.966: axes within 15 degrees of each other count as parallel.
        /// </summary>
        private static readonly double CosParallel = Math.Cos(15.0 * Math.PI / 180.0);

        /// <summary>True when either member of the joint is one of the ids.</summary>
        internal static bool IsAmong(ScanJoint j, HashSet<int> ids) => ids.Contains(j.PrimaryId) || (j.SecondaryId is int s && ids.Contains(s));

        /// <summary>The END a join names for a part, or null when the join does not.</summary>
        internal static string EndOfJoin(ScanJoint k, int id) =>
            k.SecondaryId == id ? k.End
            : k.PrimaryId == id && k.Kind == "endToEnd" ? k.PrimaryEnd
            : null;

        /// <summary>True when a member runs as a tie or strut: <c>BASE.ROLE</c> is a beam but not a bracing member.</summary>
        internal static bool IsSpan(StructureNode n) =>
            n.BaseRole == "beam" && n.Role is not ("rod" or "brace");

        /// <summary>Records a direction, with its angle, where the list does not hold it yet.</summary>
        private static void AddDir(double dx, double dy, List<(string name, double angle)> list)
        {
            var name = DirectionName(dx, dy);
            // Only a direction that has a known angle is recorded, and each name is recorded only
            // once, so the first one wins.
            if (list.All(x => x.name != name) && DirectionAngle(name) is double ang) list.Add((name, ang));
        }

        /// <summary>True when a member is a girder: <c>BASE.ROLE</c> is a beam but none of a brace's or a rod's.</summary>
        internal static bool IsGirder(StructureNode n) =>
            n.BaseRole == "beam" && n.Role is not ("brace" or "rod");

        /// <summary>True when a member is a girder or a brace that is not a rod.</summary>
        internal static bool IsGirderOrBrace(StructureNode n) =>
            IsGirder(n) || n.BaseRole == "brace" && n.Role != "rod";

        /// <summary>True when the two members run parallel.</summary>
        internal static bool Oriented(StructureNode a, StructureNode b)
        {
            // A member is never parallel to anything unless both members have two 3D points.
            if (a.Start is not { Length: 3 } as_ || a.End is not { Length: 3 } ae) return false;
            if (b.Start is not { Length: 3 } bs || b.End is not { Length: 3 } be) return false;
            return Parallel(as_, ae, bs, be);
        }

        /// <summary>True when one of the member's end points lies within 300 mm of the point.</summary>
        internal static bool LiesAt(StructureNode n, double[] p) =>
            n.Start is { Length: 3 } a && Distance(a, p) <= 300.0
            || n.End is { Length: 3 } e && Distance(e, p) <= 300.0;

        /// <summary>A member's axis direction from its two points, or null when it has none.</summary>
        internal static double[] AxisOf(LearnPart p)
        {
            if (p.Start is not { Length: 3 } a || p.End is not { Length: 3 } b) return null;
            // The axis is not normalised; its length is the distance between the two points.
            return new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
        }
    }
}

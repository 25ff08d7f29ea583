using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Turns what a model read returns into the structure graph.
    /// </summary>
    public static partial class StructureGraphBuilder
    {
        // Sets aside the cladding, the vertical rods, the sheets and flats and the envelope
        // members, with every joint across one of them. Each set is kept, and the dropped
        // joints are counted by the set that holds them.
        private static MembersLeftOutSets LeaveOutMembers(
            JointScan scan, Dictionary<int, LearnPart> parts, JointsLeftOut leftOut)
        {
            var sets = new MembersLeftOutSets();
            sets.Cladding.UnionWith(parts.Values.Where(p => PartRoles.RoleOf(p) == "cladding").Select(p => p.Id));
            sets.VerticalRods.UnionWith(scan.MemberIds.Where(id => parts.TryGetValue(id, out LearnPart p) && IsVerticalRod(p)));
            var sheetIds = scan.MemberIds.Where(id => parts.TryGetValue(id, out LearnPart p) && PartRoles.IsSheetOrFlat(p)).ToList();
            // Cladding is kept out of the envelope list, so a cladding part is not held in two
            // sets.
            sets.Envelope.AddRange(scan.MemberIds
                .Where(id => !sets.Cladding.Contains(id) && parts.TryGetValue(id, out LearnPart p) && MaterialKinds.IsEnvelope(p)));
            // Cladding is merged into Sheets so that joints across cladding are counted as sheet
            // joints.
            sets.Sheets.UnionWith(sets.Cladding);
            sets.Sheets.UnionWith(sheetIds);
            sets.All.UnionWith(sets.Cladding.Concat(sets.VerticalRods).Concat(sheetIds).Concat(sets.Envelope));
            // When nothing is set aside, the scan is returned untouched and no joint is counted.
            if (sets.All.Count == 0) return sets;

            // A joint across a set-aside part goes with it.
            var envelopeSet = new HashSet<int>(sets.Envelope);
            // Component joints are left out of this count because they are counted on their own
            // elsewhere. They are still removed below with the rest.
            foreach (ScanJoint j in scan.Joints
                .Where(j => j.Kind != "component" && AcrossLeftOut(j, sets.All)).ToList())
            {
                // The order decides where a joint that crosses two sets is counted: sheets first
                // (cladding included), then vertical rods, then envelope. Each joint is counted
                // once, under the first set it crosses.
                if (AcrossLeftOut(j, sets.Sheets)) leftOut.Sheets++;
                else if (AcrossLeftOut(j, sets.VerticalRods)) leftOut.VerticalRods++;
                else if (AcrossLeftOut(j, envelopeSet)) leftOut.Envelope++;
            }
            scan.MemberIds.RemoveWhere(sets.All.Contains);
            scan.Members.RemoveAll(m => sets.All.Contains(m.Id));
            // This removes every joint across a set-aside part, component joints included, so no
            // joint is left pointing at a dropped member.
            scan.Joints.RemoveAll(j => AcrossLeftOut(j, sets.All));
            return sets;
        }

        // Drops the concrete and the joints made into it, and counts the joints that went.
        private static HashSet<int> LeaveOutConcrete(
            Dictionary<int, LearnPart> parts, JointScan scan,
            HashSet<int> excluded, List<ConcreteSupport> supports, JointsLeftOut leftOut)
        {
            int before = scan.Joints.Count(j => j.Kind != "component");
            HashSet<int> dropped = DropConcrete(parts, scan, excluded, supports);
            // The count of non-component joints before and after DropConcrete gives how many
            // joints it removed. For example, 120 before and 112 after gives 8 concrete joints.
            leftOut.Concrete = before - scan.Joints.Count(j => j.Kind != "component");
            return dropped;
        }

        /// <summary>
        /// How many joints the structure read leaves out of its reading: a copy of the scan,
        /// set aside the way the read sets its parts aside, so the count agrees with what the
        /// read prints.
        /// </summary>
        public static JointsLeftOut CountLeftOut(LearnInput input, JointScan scan)
        {
            // A part id may appear more than once; the first part read for it is the one kept.
            var parts = input.Parts.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            // This is a working copy, so the caller's joint, member and id lists are not changed
            // by the removals. The other fields are shared as they are, not copied. Component
            // joints are left out of the copy.
            var round = new JointScan
            {
                Joints = scan.Joints.Where(j => j.Kind != "component").ToList(),
                MemberIds = new HashSet<int>(scan.MemberIds),
                Members = scan.Members.ToList(),
                Details = scan.Details,
                Bolts = scan.Bolts,
                AssemblyMain = scan.AssemblyMain,
                AssemblyKey = scan.AssemblyKey,
                WeldLengths = scan.WeldLengths,
                DisplayRoles = scan.DisplayRoles,
                Refined = scan.Refined,
                CapPerGroup = scan.CapPerGroup,
                CapTotal = scan.CapTotal
            };
            // Components are counted from the caller's scan, because the copy holds none.
            var leftOut = new JointsLeftOut { Components = scan.Joints.Count(j => j.Kind == "component") };
            MembersLeftOutSets all = LeaveOutMembers(round, parts, leftOut);
            // Only the set-aside concrete is wanted here, not the supports.
            LeaveOutConcrete(parts, round, all.All, new List<ConcreteSupport>(), leftOut);
            leftOut.AcrossColumn = AcrossColumn(round, parts, new Links(input, round)).Count(j => j.Kind != "component");
            return leftOut;
        }

        // The joints whose two ends share an anchor space and that do not lie on a column.
        private static HashSet<ScanJoint> AcrossColumn(
            JointScan scan, Dictionary<int, LearnPart> parts, Links links)
        {
            // Each member's joints found once, so the counting below does not search the
            // whole joint list again, per joint and per end.
            var byMember = new Dictionary<int, List<ScanJoint>>();
            // Each joint is listed under both of its member ids; a free end has no second member.
            foreach (ScanJoint j in scan.Joints.Where(j => j.Kind != "component" && j.Kind != "free"))
                foreach (int id in new[] { j.PrimaryId, (int)j.SecondaryId })
                {
                    if (!byMember.TryGetValue(id, out List<ScanJoint> list)) byMember[id] = list = new List<ScanJoint>();
                    list.Add(j);
                }
            bool IsColumn(int id) => parts.TryGetValue(id, out var p) && DesignRules.RoleOf(p) == "column";
            // A pair where either member is a column is a joint with that column, not a pair across one.
            bool InCohort(int id) => IsColumn(id);
            // The columns a member's end meets, by the joints recorded for that end.
            HashSet<int> AnchorSpaces(int id, string end) => new HashSet<int>(
                (byMember.TryGetValue(id, out var own) ? own : new List<ScanJoint>())
                .Where(k => (k.SecondaryId == id ? k.End : k.PrimaryId == id && k.Kind == "endToEnd" ? k.PrimaryEnd : null) == end)
                .Select(k => k.PrimaryId == id ? k.SecondaryId ?? 0 : k.PrimaryId)
                .Where(IsColumn));
            // Two beams joined to each other besides the column are a splice past it, not a pair across it.
            bool LiesOnAColumn(ScanJoint j) => links.Joined(j.PrimaryId, j.SecondaryId.Value, j.Point);

            var across = new HashSet<ScanJoint>();
            foreach (ScanJoint j in scan.Joints.Where(j => j.Kind != "component" && j.Kind != "free"))
            {
                int primaryId = j.PrimaryId, secondaryId = (int)j.SecondaryId;
                if (InCohort(primaryId) || InCohort(secondaryId)) continue;
                var joinedOfBoth = AnchorSpaces(primaryId, j.PrimaryEnd);
                joinedOfBoth.IntersectWith(AnchorSpaces(secondaryId, j.End));
                // A column a component made (a part with a parent component) does not count as shared.
                joinedOfBoth.RemoveWhere(s => parts[s].ComponentId != null);
                if (joinedOfBoth.Count > 0 && !LiesOnAColumn(j))
                    across.Add(j);
            }
            return across;
        }

        // One line for the answer's Note: what the joints count leaves out of its own
        // account, and why.
        public static string LeftOutNote(int jointsFound, JointsLeftOut leftOut)
        {
            // With nothing left out there is no note, and null is returned.
            if (leftOut.Total == 0) return null;
            CultureInfo c = CultureInfo.InvariantCulture;
            var why = new List<string>();
            if (leftOut.Components > 0)
                why.Add(leftOut.Components.ToString(c) + " of a component alone (on one member, or on members no other joint pairs)");
            if (leftOut.Members > 0) why.Add(leftOut.MemberReasons());
            return "Joints not counted by the structure read: " + leftOut.Total.ToString(c) + " of the "
                + jointsFound.ToString(c) + " found (obdedor_describe_structure counts "
                + Math.Max(0, jointsFound - leftOut.Total).ToString(c) + "): " + string.Join("; ", why) + ".";
        }

        // A joint's key: its kind, both member ids and the end.
        private static string Key(string kind, int primary, int? secondary, string end)
            => string.Join("|", kind, primary.ToString(CultureInfo.InvariantCulture),
                secondary.GetValueOrDefault().ToString(CultureInfo.InvariantCulture), end);

        // Makes sure the scan has its member ids and a measured member for each of them.
        private static void EnsureMembers(JointScan scan, Dictionary<int, LearnPart> parts)
        {
            EnsureMemberIds(scan, parts);
            var measured = new HashSet<int>(scan.Members.Select(m => m.Id));
            foreach (ScanMember m in ReferenceMembers(scan, parts).Where(m => !measured.Contains(m.Id)))
                scan.Members.Add(m);
        }

        // Where the scan named no members, every column, and every beam or brace longer than
        // a metre, that is neither sheet nor flat and has both ends.
        private static void EnsureMemberIds(JointScan scan, Dictionary<int, LearnPart> parts)
        {
            // Ids the scan already named are kept as they are; parts are read only when it named
            // none.
            if (scan.MemberIds.Count != 0) return;
            foreach (LearnPart p in parts.Values)
            {
                string role = DesignRules.RoleOf(p);
                // Without a recorded length, the straight distance between the ends is used, which
                // is 0 when an end is missing.
                double length = p.Length ?? LineLength(p);
                bool member = role == "column" || role == "beam" || role == "brace";
                // Columns are taken at any length; a beam or brace must be longer than 1000 mm.
                if (member && !PartRoles.IsSheetOrFlat(p) && p.Start != null && p.End != null
                    && (role == "column" || length > 1000))
                    scan.MemberIds.Add(p.Id);
            }
        }

        // A scan member for each member id the parts describe, in id order.
        private static List<ScanMember> ReferenceMembers(JointScan scan, Dictionary<int, LearnPart> parts)
        {
            var members = new List<ScanMember>();
            // Ids with no part are skipped. Ascending order keeps the member list in the same
            // order from run to run.
            foreach (int id in scan.MemberIds.Where(parts.ContainsKey).OrderBy(i => i))
            {
                LearnPart p = parts[id];
                if (p.Start is not { Length: 3 } start || p.End is not { Length: 3 } end
                    || IsVerticalRod(p) || PartRoles.IsSheetOrFlat(p))
                    continue;
                string role = DesignRules.RoleOf(p);
                // A column gets Y as its up vector and every other member gets Z.
                members.Add(new ScanMember
                {
                    Id = id, Role = role, Profile = p.Profile, ProfileType = p.ProfileType, Material = p.Material,
                    Start = start, End = end,
                    Up = role == "column" ? new double[] { 0, 1, 0 } : new double[] { 0, 0, 1 },
                    Height = p.Height ?? 0, Width = p.Width ?? 0
                });
            }
            return members;
        }

        private static double LineLength(LearnPart p)
            => p.Start != null && p.End != null && p.Start.Length == 3 && p.End.Length == 3
                ? Distance(p.Start, p.End) : 0;

        internal static bool IsVerticalRod(LearnPart p)
            => DesignRules.RoleOf(p) == "column" && PartRoles.RoleOf(p) == "rod";

        private static StructureNode MemberNode(LearnPart p, GridLocator grid, LevelClusters tops = null)
        {
            string role = DesignRules.RoleOf(p);
            bool rod = PartRoles.RoleOf(p) == "rod";
            var n = new StructureNode
            {
                Id = p.Id, Guid = p.Guid, Kind = "member", Role = rod && role == "column" ? "rod" : role,
                BaseRole = rod && role == "column" ? "rod" : role, Profile = p.Profile, Material = p.Material,
                Name = string.IsNullOrWhiteSpace(p.Name) ? null : p.Name,
                LengthMm = Round(p.Length ?? LineLength(p)), AssemblyMark = p.AssemblyMark,
                Start = p.Start, End = p.End
            };
            // A vertical rod is placed and levelled from its lower end.
            if (rod && role == "column" && p.Start != null && p.End != null && p.Start.Length == 3 && p.End.Length == 3)
            {
                // The end with the lower Z is taken as the foot; when both are level, Start is the
                // foot.
                double[] lo = p.Start[2] <= p.End[2] ? p.Start : p.End, hi = p.Start[2] <= p.End[2] ? p.End : p.Start;
                n.At = grid.Locate(lo[0], lo[1], 300).Text;
                n.Level = grid.LevelText(lo[2]) + " to " + grid.LevelText(hi[2]);
                return n;
            }
            double[] a = p.Start, b = p.End;
            if (a == null || b == null || a.Length != 3 || b.Length != 3) return n;
            double dx = b[0] - a[0], dy = b[1] - a[1], plan = Math.Sqrt(dx * dx + dy * dy);
            if (role == "column")
            {
                double[] lower = a[2] <= b[2] ? a : b, upper = a[2] <= b[2] ? b : a;
                n.At = grid.Locate(lower[0], lower[1], 300).Text;
                n.Level = grid.LevelText(lower[2]) + " to " + grid.LevelText(upper[2]);
                int crossed = grid.LevelsCrossed(lower[2], upper[2]);
                // A column that crosses two levels spans three storeys.
                n.Storeys = crossed + 1;
            }
            else
            {
                n.SpanMm = grid.GridSpan(a, b, 300) ?? Round(Distance(a, b));
                // Under 1 mm of plan run, the member is taken as vertical and given no plan
                // direction.
                n.PlanDirection = plan < 1 ? null : DirectionName(dx, dy);
                if (role == "brace")
                {
                    // How steeply the member runs, in degrees from the horizontal.
                    double slope = Math.Atan2(Math.Abs(b[2] - a[2]), Math.Max(plan, 1e-9)) * 180.0 / Math.PI;
                    string type = (p.ProfileType ?? string.Empty).Trim().ToUpperInvariant();
                    // A brace named a rafter, or an I, U or H section no steeper than a rafter,
                    // is read as a rafter.
                    bool rafter = (p.Name != null && p.Name.IndexOf("RAFTER", StringComparison.OrdinalIgnoreCase) >= 0)
                                  || (slope <= RafterMaxSlope
                                      && (type == "I" || type == "U" || type == "H"));
                    if (rafter) n.Role = "rafter";
                }
                // The rod test comes after the rafter test, so a rod is never called a rafter.
                if (rod) n.Role = role == "brace" ? "rod brace" : "rod";
                n.At = grid.PlaceOf(a, b);
                // A beam or rafter with a known top rise is levelled at its top.
                string from, to;
                if (n.Role is "beam" or "rafter")
                {
                    double? rise = TopRise(p);
                    if (rise != null)
                    {
                        double r = rise.Value;
                        // This is levelled at the top. For example, ends at 6000 and 6400 with a
                        // rise of 150 give a middle top of 6350, snapped to a top level when tops
                        // are given.
                        n.TopZ = Round(tops?.Snap((a[2] + b[2]) / 2 + r) ?? (a[2] + b[2]) / 2 + r);
                        from = grid.LevelText(tops?.Snap(a[2] + r) ?? a[2] + r, 5);
                        to = grid.LevelText(tops?.Snap(b[2] + r) ?? b[2] + r, 5);
                    }
                    else
                    {
                        from = grid.LevelText(a[2], 5);
                        to = grid.LevelText(b[2], 5);
                    }
                }
                else
                {
                    from = grid.LevelText(a[2]);
                    to = grid.LevelText(b[2]);
                }
                // When the two ends read differently, the lower end is always written first.
                n.Level = string.Equals(from, to, StringComparison.Ordinal) ? from
                    : a[2] <= b[2] ? from + " to " + to : to + " to " + from;
            }
            return n;
        }

        // The top levels of a beam or brace whose top rise is known: at each end and at its middle.
        internal static IEnumerable<double> BeamTopValues(LearnPart p)
        {
            string role = DesignRules.RoleOf(p);
            if ((role != "beam" && role != "brace") ||
                TopRise(p) is not double rise ||
                p.Start is not { Length: 3 } a || p.End is not { Length: 3 } b)
                yield break;
            // The values come out in this order: start top, end top, then middle top.
            yield return a[2] + rise;
            yield return b[2] + rise;
            yield return (a[2] + b[2]) / 2 + rise;
        }

        // How far a member's recorded top stands above its higher end, or null where that is
        // more than its section and the joiner reach can account for.
        internal static double? TopRise(LearnPart p)
        {
            if (p.TopZ is not { } atEnd
                || p.Start is not { Length: 3 } a || p.End is not { Length: 3 } b)
                return null;
            // For example, ends at 3000 and 3500 with a recorded top of 3700 give an extra of 200.
            // The extra can be negative.
            double extra = atEnd - Math.Max(a[2], b[2]);
            double chord = (p.Height ?? 0) + (p.Width ?? 0) + JoinerReach;
            // The rise is kept only while its size is within section height plus width plus
            // JoinerReach. For example, 300 + 150 + the reach must be at least 200.
            return Math.Abs(extra) <= chord ? extra : null;
        }

        // One member in words: role, profile, material, truss, place, level, length and more.
        private static string MemberDescription(StructureNode n)
        {
            var parts = new List<string>
            {
                n.Role + " " + n.Profile + (n.Material.Length > 0 ? " (" + n.Material + ")" : string.Empty)
                    + (n.Truss != null ? " of truss " + n.Truss : string.Empty)
            };
            if (n.At != null) parts.Add("at " + n.At);
            if (n.Level != null) parts.Add(n.Level);
            if (n.LengthMm is { } length) parts.Add(GridLocator.Span(length) + " m long");
            if (n.Storeys is > 1) parts.Add($"continuous over {n.Storeys} storeys");
            if (n.AssemblyMark is { } mark) parts.Add("assembly " + mark);
            if (n.Cantilever is { } span) parts.Add(span);
            return string.Join(", ", parts) + " (id " + n.Id.ToString(CultureInfo.InvariantCulture) + ")";
        }

        #region Edges
        // One end of a member: the listed end, or the whole-member end when only that one is given.
        private static double[] EndPoint(StructureNode n, string end)
        {
            double[] p = end == "start" ? n.Start : n.End;
            // This falls back to the other end when the named one is missing. With no ends at all,
            // it returns the origin.
            return p ?? n.Start ?? n.End ?? new double[3];
        }

        private static double[] JointPoint(ScanJoint j, StructureNode p, StructureNode s)
        {
            if (j.Point is { Length: 3 }) return j.Point;
            if (j.Kind == "endToEnd")
            {
                double[] q = EndPoint(s, j.End), pe = EndPoint(p, j.PrimaryEnd ?? "end");
                // An end-to-end joint with no point is placed halfway between the two ends. A
                // missing primary end is read as "end".
                return new[] { (q[0] + pe[0]) / 2, (q[1] + pe[1]) / 2, (q[2] + pe[2]) / 2 };
            }
            return EndPoint(s, j.End);
        }
        #endregion

        #region Join types
        internal static bool SitsOnTop(StructureEdge e, StructureGraph graph)
        {
            if (e.Type == "resting on") return true;
            // Only a non-column member bearing on the upper end of a column.
            if (e.Relation != "bearsOn" || !graph.Nodes.TryGetValue(e.Target, out StructureNode col) ||
                col.BaseRole != "column" || !graph.Nodes.TryGetValue(e.Source, out StructureNode part) ||
                part.BaseRole == "column")
                return false;
            // The end that matters is the column's own end in the joint, whichever side the column
            // is on.
            string end = e.Target == e.PrimaryId ? e.PrimaryEnd : e.SecondaryEnd;
            if (end == null || IsLowerEnd(col, end) ||
                part.Start is not { Length: 3 } pp || part.End is not { Length: 3 } pe) return false;
            // The member's level where it passes nearest the column's end in plan.
            double[] cp = EndPoint(col, end);
            double d = pe[0] - pp[0], e2 = pe[1] - pp[1], len2 = d * d + e2 * e2;
            // This is the plan projection of the column end onto the member, clamped to 0..1. For
            // example, a member from x 0 to 4000 with the column at x 1000 gives 0.25. A member
            // under 1 mm long in plan is taken at its middle.
            double along = len2 < 1 ? 0.5 : Math.Max(0, Math.Min(1, ((cp[0] - pp[0]) * d + (cp[1] - pp[1]) * e2) / len2));
            double zAlong = pp[2] + along * (pe[2] - pp[2]);
            // Without a known top, the member's line must pass more than 25 mm above the column
            // end.
            if (part.TopZ is not { } topZ) return zAlong > cp[2] + 25;
            // With a known top, the member's top there must stand clear above the column's end.
            return zAlong + (topZ - (pp[2] + pe[2]) / 2) > cp[2] + 50;
        }

        // Whether an end named 'start' or 'end' is the member's lower end in Z.
        internal static bool IsLowerEnd(StructureNode n, string end)
            => n.Start is { Length: 3 } a && n.End is { Length: 3 } b && end != null
                ? end == "start" ? a[2] <= b[2] : b[2] < a[2]
                : false;

        // The word for a single-member joint: which end of what it is.
        private static string FreeType(StructureNode p, string end) => p.BaseRole switch
        {
            "column" => IsLowerEnd(p, end) ? "column base" : "column top",
            "brace" => "free brace end",
            _ => "free beam end"
        };
        #endregion

        #region Coarse types
        // The coarsest reading of a join, by what its ends are: a named join keeps its own
        // name, parallel members of one role meeting end to end are a splice.
        private static string CoarseType(ScanJoint j, StructureNode p, StructureNode s)
        {
            // A joint that already has a type is never retyped.
            if (!string.IsNullOrEmpty(j.Type)) return j.Type;
            string a = p.BaseRole, b = s.BaseRole;
            if (j.Kind == "endToEnd")
            {
                bool parallel = p.Start is { } pL && p.End is { } pM &&
                    s.Start is { } tL && s.End is { } tM && Parallel(pL, pM, tL, tM);
                if (a == b && parallel)
                    return a == "column" ? "column splice" : a == "brace" ? "brace splice" : "beam splice";
                return "corner";
            }
            // A brace on either side wins over every other pairing.
            return a == "brace" || b == "brace" ? "brace end" : a switch
            {
                "column" when b == "beam" => "beam to column",
                "beam" when b == "beam" => "beam to beam",
                "beam" when b == "column" => IsLowerEnd(s, j.End) ? "column on beam" : "column top under beam",
                _ => "member to member"
            };
        }

        private static bool Parallel(double[] a1, double[] a2, double[] b1, double[] b2)
        {
            double[] u = Unit(a1, a2), v = Unit(b1, b2);
            // The Abs makes opposite directions count as parallel. The members must lie within 3
            // degrees of each other, a dot product of at least about 0.9986.
            return Math.Abs(u[0] * v[0] + u[1] * v[1] + u[2] * v[2]) >= Math.Cos(3 * Math.PI / 180);
        }
        #endregion
    }
}

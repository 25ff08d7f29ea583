/*
 * Finds short secondary members ("stays") that run between the two main members of a learned
 * joint. It then sorts joints into groups whose type, main profiles, joining method and stay
 * descriptions all match, and renders those groups as sentences. Find buckets joint points into
 * 3000-unit grid cells and assigns each stay-like member to at most one nearby joint. Build takes
 * that joint-to-stays map and turns it into counted groups with examples, describing each group's
 * stays again in the frame of its first joint. For looks groups up by profile pair; when a section
 * has no learned groups, it falls back to Infer, which guesses groups from recipes alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>Groups the learned joints by their main members, plus the secondary members
    /// (the "stays") each occurrence has.</summary>
    public static class JointGroupBuilder
    {
        /// <summary>
        /// Any member whose axis length is positive and at most this counts as stay-like, whatever
        /// its profile; lengths are in the same units as GroupStay.LengthMm.
        /// </summary>
        public const double StayMaxLength = 2500;
        /// <summary>
        /// A slender profile (see Slender) may reach this length and still be a stay. Up to this
        /// length, a slender main member also keeps its joint out of MainWorks.
        /// </summary>
        public const double SlenderStayMaxLength = 4000;
        /// <summary>
        /// Both ends of a candidate stay must lie within this distance of the joint point. Crosses
        /// uses the same radius for the joint where a crossing member meets a main member.
        /// </summary>
        public const double NearJoint = 1500;
        public const int MaxGroups = 40;
        public const int MaxExamples = 5;
        public const int MaxSummaryLines = 2;
        /// <summary>
        /// Returned by EndMethod when no component, bolt, weld or detail joins a stay end to its
        /// member; Infer also substitutes it for the method "nothing".
        /// </summary>
        public const string Nothing = "nothing found";

        /// <summary>
        /// cos 15° is about 0.966. A stay whose axis lies within 15° of either main member's axis,
        /// in either direction, is rejected by Link.
        /// </summary>
        private static readonly double ParallelCos = Math.Cos(15 * Math.PI / 180);

        /// <summary>
        /// Returns a map from each main joint to the stays linked to it. Each stay-like member is
        /// attached to at most one joint: the one whose point is nearest the stay's midpoint among
        /// the joints Link accepts.
        /// </summary>
        internal static Dictionary<JointWork, List<StayLink>> Find(JointRecipeContext ctx)
        {
            var found = new Dictionary<JointWork, List<StayLink>>();
            var works = MainWorks(ctx);
            // Without main joints there is nothing to attach stays to, so the map comes back
            // empty.
            if (works.Count == 0) return found;

            // Buckets joint points by grid cell, so each stay only needs to check the 27 cells
            // around its midpoint instead of every joint.
            var grid = new Dictionary<(int, int, int), List<JointWork>>();
            foreach (var w in works)
            {
                var key = Cell(w.Point);
                if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<JointWork>();
                list.Add(w);
            }

            // Built once here and passed to every Link call; it records which members each member
            // is joined to at its "start" and its "end".
            var endsOf = EndMembers(ctx);

            // Visiting members in ascending id order keeps the output order, and so the later
            // grouping, the same from run to run.
            foreach (var id in ctx.Scan.MemberIds.OrderBy(i => i))
            {
                if (!IsStayLike(ctx, id)) continue;
                // A member with neither axis data nor three-coordinate start and end points has no
                // geometry and cannot be a stay.
                var line = Line(ctx, id);
                if (line == null) continue;
                var (a, b) = line.Value;
                // The midpoint picks the cell to search and ranks candidate joints by distance.
                var mid = (a + b) * 0.5;
                var c0 = Cell(mid);

                StayLink best = null;
                double bestD = double.MaxValue;
                // Both ends must be within 1500 of the joint, so the midpoint is too. That is
                // under one 3000 cell on each axis, so the neighbouring cells hold every joint
                // that could qualify.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!grid.TryGetValue((c0.Item1 + dx, c0.Item2 + dy, c0.Item3 + dz), out var near)) continue;
                            foreach (var w in near)
                            {
                                // Joints that already involve this member are skipped.
                                if (w.Has(id)) continue;
                                // Both ends within NearJoint; for example, ends at 900 and 1600
                                // from the joint point reject that joint.
                                if ((a - w.Point).Length > NearJoint || (b - w.Point).Length > NearJoint) continue;
                                var link = Link(ctx, id, line.Value, w, endsOf);
                                if (link == null) continue;
                                var d = (mid - w.Point).Length;
                                // A joint must be closer by more than 1e-6 to replace the current
                                // best. Joints at the same distance, within 1e-6, are settled by
                                // the lower Order, so ties resolve the same way every time.
                                if (d < bestD - 1e-6 || (Math.Abs(d - bestD) <= 1e-6 && best != null && Order(w) < Order(best.Main)))
                                {
                                    best = link;
                                    bestD = d;
                                }
                            }
                        }
                // Members that link to no joint are dropped and appear in no group.
                if (best == null) continue;
                if (!found.TryGetValue(best.Main, out var list)) found[best.Main] = list = new List<StayLink>();
                list.Add(best);
            }

            return found;
        }

        /// <summary>
        /// Sort key of primary id then secondary id. P=12, S=7 gives 1200000007, and a missing
        /// secondary counts as 0. This ordering holds while secondary ids stay below 100000000.
        /// </summary>
        static long Order(JointWork w) => w.P.Id * 100000000L + (w.S?.Id ?? 0);

        /// <summary>The joints with two main members and a recipe, where neither main member
        /// is itself a slender stay.</summary>
        internal static List<JointWork> MainWorks(JointRecipeContext ctx)
            => ctx.Works.Where(w => w.S != null && w.Instance != null
                && !IsSlenderStay(ctx, w.P.Id) && !IsSlenderStay(ctx, w.S.Id)).ToList();

        /// <summary>Member → end → the members it is joined to at that end.</summary>
        static Dictionary<int, Dictionary<string, HashSet<int>>> EndMembers(JointRecipeContext ctx)
        {
            // Maps member id → end name ("start"/"end") → ids of the members joined there; Link
            // reads it to see what a stay meets at its far end.
            var map = new Dictionary<int, Dictionary<string, HashSet<int>>>();
            void Add(int member, string end, int other)
            {
                // End names are compared ordinally, so "start" and "Start" would be separate keys.
                if (!map.TryGetValue(member, out var byEnd)) map[member] = byEnd = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
                if (!byEnd.TryGetValue(end, out var ids)) byEnd[end] = ids = new HashSet<int>();
                ids.Add(other);
            }
            // Scanned joints without a secondary member join nothing at an end and are ignored.
            foreach (var j in ctx.Scan.Joints.Where(j => j.SecondaryId.HasValue))
            {
                // The secondary member meets the primary at the secondary's own end, given by
                // j.End.
                Add(j.SecondaryId.Value, j.End, j.PrimaryId);
                // End-to-end joints are recorded from both sides, so the primary also lists the
                // secondary at its end; a missing primary end is taken as "end".
                if (j.Kind == "endToEnd") Add(j.PrimaryId, j.PrimaryEnd ?? "end", j.SecondaryId.Value);
            }
            return map;
        }

        /// <summary>
        /// Returns how a stay connects the joint's two main members, or null. One end of the stay
        /// must sit at one main member. The other end must sit at the other main member, at a
        /// member of that member's assembly, or at a member that crosses near the joint. The stay's
        /// start is tried before its end, and primary before secondary; the first match wins.
        /// </summary>
        static StayLink Link(JointRecipeContext ctx, int id, (Vec3 A, Vec3 B) line, JointWork w,
            Dictionary<int, Dictionary<string, HashSet<int>>> endsOf)
        {
            // Used only for the parallel test; the stay ends themselves go to At below.
            var own = line.B - line.A;
            var ownAxis = own.Normalized();

            // A stay running parallel to either main member is not a stay of this joint.
            foreach (var main in new[] { w.P.Id, w.S.Id })
            {
                // A main member without geometry cannot be compared, so it does not block the
                // stay.
                var other = Line(ctx, main);
                if (other == null) continue;
                var (c, d) = other.Value;
                var dir = (d - c).Normalized();
                // The absolute value makes a stay pointing the opposite way along a main member
                // count as parallel too.
                if (Math.Abs(ownAxis.Dot(dir)) >= ParallelCos) return null;
            }

            // A member of the same assembly as either main member is part of it, not a stay.
            if (ctx.Scan.AssemblyKey.TryGetValue(id, out var own2)
                && (new[] { w.P.Id, w.S.Id }).Any(m => ctx.Scan.AssemblyKey.TryGetValue(m, out var k) && string.Equals(k, own2, StringComparison.Ordinal)))
                return null;

            // The stay's half-size widens the tolerance in At, so a thick stay whose axis ends a
            // little off the member still counts as touching.
            var half = HalfOf(ctx, id);
            // Each row pairs one stay end with the opposite one, so either end may be the one at
            // the first main member.
            var ends = new (Vec3 Mine, Vec3 Other, string MyEnd, string OtherEnd)[]
            {
                (line.A, line.B, "start", "end"), (line.B, line.A, "end", "start")
            };

            foreach (var (mine, other, myEnd, otherEnd) in ends)
            {
                // Lets either main member play the near side; WhichMain and WhichOther carry the
                // role names into the StayLink.
                var pairs = new[]
                {
                    (A: w.P, WhichMain: "primary", B: w.S, WhichOther: "secondary"),
                    (A: w.S, WhichMain: "secondary", B: w.P, WhichOther: "primary")
                };
                foreach (var p in pairs)
                {
                    // This stay end must sit at the near main member, otherwise the pairing cannot
                    // hold.
                    if (!At(ctx, mine, p.A.Id, half)) continue;
                    // Direct case: the far end sits at the other main member, so the stay bridges
                    // the two.
                    if (At(ctx, other, p.B.Id, half)) return new StayLink(id, w, p.WhichMain, p.A.Id, p.WhichOther, p.B.Id, mine, other);

                    // Otherwise the stay's other end may meet a member joined to it there.
                    var endMembers = endsOf.TryGetValue(id, out var byEnd) && byEnd.TryGetValue(otherEnd, out var ms)
                        ? ms : new HashSet<int>();
                    // Members joined to the stay at its far end, not counting the two main
                    // members. They are tried in ascending id so the chosen member is always the
                    // same one.
                    foreach (var x in endMembers.Where(x => x != p.A.Id && x != p.B.Id).OrderBy(x => x))
                    {
                        // A member of the other main member's assembly counts as that member.
                        if (ctx.Scan.AssemblyKey.TryGetValue(x, out var ax) && ctx.Scan.AssemblyKey.TryGetValue(p.B.Id, out var bx)
                            && string.Equals(ax, bx, StringComparison.Ordinal))
                            return new StayLink(id, w, p.WhichMain, p.A.Id, $"{p.WhichOther}'s assembly", x, mine, other);
                        // A member joined near the joint to one of the main members also anchors
                        // the stay's far end.
                        if (Crosses(ctx, x, w)) return new StayLink(id, w, p.WhichMain, p.A.Id, "crossing member", x, mine, other);
                    }
                }
            }
            // Neither orientation nor pairing fitted, so this joint does not own the stay.
            return null;
        }

        /// <summary>Whether a member is joined to one of the joint's main members near the joint.</summary>
        static bool Crosses(JointRecipeContext ctx, int x, JointWork w)
        {
            // A member with no scanned joints cannot cross anything, so Any on the empty list
            // returns false.
            var ends = ctx.JointsOf.TryGetValue(x, out var js) ? js : new List<ScanJoint>();
            return ends.Any(j =>
            {
                if (!j.SecondaryId.HasValue) return false;
                var o = j.SecondaryId.Value;
                // The scanned joint must pair x with one of this joint's main members, with x as
                // either primary or secondary.
                if (!((j.PrimaryId == x && w.Has(o)) || (o == x && w.Has(j.PrimaryId)))) return false;
                var p = ApproximatePoint(ctx, j);
                // A joint whose location cannot be estimated is not counted, even when it links
                // the right members.
                return p != null && (p.Value - w.Point).Length <= NearJoint;
            });
        }

        /// <summary>Whether a point lies at a member: near its axis and within its length,
        /// allowing for the member's and the stay's size.</summary>
        static bool At(JointRecipeContext ctx, Vec3 point, int memberId, double stayHalf)
        {
            // Without geometry for the member, no point can be at it.
            if (!TryLine(ctx, memberId, out var a, out var b)) return false;
            // The stay's half-size is capped at 600 and 50 is added. A 100×100 stay gives 50 + 50
            // = 100. On a member 300 wide, with half-size 150, a point then counts if it is within
            // 250 of the axis and between 250 before the start and 250 past the end.
            var extra = Math.Min(stayHalf, 600) + 50;
            var memberHalf = HalfOf(ctx, memberId) + extra;
            var (distance, along, length) = JointSketch.ToSegment(JointGeometry.A(point), JointGeometry.A(a), JointGeometry.A(b));
            return distance <= memberHalf && along >= -memberHalf && along <= length + memberHalf;
        }

        /// <summary>
        /// Nullable form of TryLine, for callers that test for null.
        /// </summary>
        internal static (Vec3 A, Vec3 B)? Line(JointRecipeContext ctx, int id)
            => TryLine(ctx, id, out var a, out var b) ? (a, b) : null;

        static bool TryLine(JointRecipeContext ctx, int id, out Vec3 a, out Vec3 b)
        {
            // Axis data wins over the part's own start and end points when both exist.
            if (ctx.Axes.TryGetValue(id, out var ax))
            { a = ax.Origin; b = ax.EndPoint("end"); return true; }
            // Part coordinates are used only when both start and end have exactly three values.
            if (ctx.Parts.TryGetValue(id, out var p) && p.Start?.Length == 3 && p.End?.Length == 3)
            { a = JointGeometry.V(p.Start); b = JointGeometry.V(p.End); return true; }
            a = b = default; return false;
        }

        static double HalfOf(JointRecipeContext ctx, int id)
        {
            // Half of the larger of height and width. A member 300 high and 150 wide gives 150.
            if (ctx.Members.TryGetValue(id, out var m)) return Math.Max(m.Height, m.Width) / 2;
            // Part sizes are used only when the larger of them is positive; missing values count
            // as 0.
            if (ctx.Parts.TryGetValue(id, out var p) && Math.Max(p.Height ?? 0, p.Width ?? 0) is var s && s > 0) return s / 2;
            // Fallback half-size when neither a member nor a sized part is known.
            return 75;
        }

        /// <summary>
        /// Axis length first, else the part's own Length, else 0. A length of 0 fails both stay
        /// tests.
        /// </summary>
        static double LengthOf(JointRecipeContext ctx, int id)
            => Line(ctx, id) is var l && l != null ? (l.Value.B - l.Value.A).Length
                : ctx.Parts.TryGetValue(id, out var p) ? p.Length ?? 0 : 0;

        /// <summary>Light, thin profiles — angles, flats, round bars, rods — may be longer
        /// and still be stays.</summary>
        static bool Slender(JointRecipeContext ctx, int id)
        {
            // Members that are not known parts are never slender.
            if (!ctx.Parts.TryGetValue(id, out var p)) return false;
            var flat = SectionShape.Parse(p.Profile).Shape;
            // Any one of the three tests is enough: a light section shape, the rod role, or a
            // profile type of L (whitespace and case ignored).
            return flat is "angle" or "flat" or "round bar"
                || PartRoles.RoleOf(p) == "rod" || string.Equals(p.ProfileType?.Trim(), "L", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsStayLike(JointRecipeContext ctx, int id)
        {
            // A 3000-long angle is stay-like because slender profiles may reach 4000; a 3000-long
            // section that is not slender is not.
            var length = LengthOf(ctx, id);
            return length > 0 && (length <= StayMaxLength || (Slender(ctx, id) && length <= SlenderStayMaxLength));
        }

        static bool IsSlenderStay(JointRecipeContext ctx, int id)
        {
            // Stricter than IsStayLike: even a 1000-long member counts here only when slender.
            // MainWorks uses this test to drop joints whose main member is itself a brace-like
            // part.
            var length = LengthOf(ctx, id);
            return length > 0 && length <= SlenderStayMaxLength && Slender(ctx, id);
        }

        /// <summary>Where a scanned joint is: its own point, else the secondary member's end,
        /// or for an end-to-end joint the middle of both ends.</summary>
        static Vec3? ApproximatePoint(JointRecipeContext ctx, ScanJoint j)
        {
            // "start" gives the member's first point; any other end name gives its second.
            Vec3? End(int id, string end)
                => Line(ctx, id) is var l && l != null ? (end == "start" ? l.Value.A : l.Value.B) : (Vec3?)null;

            // A recorded point with three coordinates is used as it is.
            if (j.Point?.Length == 3) return JointGeometry.V(j.Point);
            if (!j.SecondaryId.HasValue) return null;
            var secondary = End(j.SecondaryId.Value, j.End);
            // For end-to-end joints the point lies midway between the two members' ends, if both
            // ends can be located.
            if (j.Kind == "endToEnd" && secondary.HasValue)
            {
                var primary = End(j.PrimaryId, j.PrimaryEnd ?? "end");
                if (primary.HasValue) return (secondary.Value + primary.Value) * 0.5;
            }
            // Otherwise the secondary member's end, which is null when that member has no
            // geometry.
            return secondary;
        }

        /// <summary>How a stay's end is joined to a member: its components, direct bolts and
        /// welds, else the details found there by hand.</summary>
        internal static string EndMethod(JointRecipeContext ctx, int stay, int member, Vec3 end)
        {
            // Entries are added in a fixed order: component labels, then direct bolts, then direct
            // welds, then the by-hand details. They are joined with "; ".
            var methods = new List<string>();
            // Components are visited in id order so the text comes out the same each run.
            foreach (var c in (ctx.ComponentsOf.TryGetValue(stay, out var cs) ? cs : new List<LearnComponent>()).OrderBy(c => c.Id))
            {
                // A component's parts are its primary plus all its secondaries.
                var ids = new[] { c.PrimaryId.Value }.Concat(c.SecondaryIds).ToList();
                // Components that do not involve the stay say nothing about its ends.
                if (!ids.Contains(stay)) continue;
                var label = ctx.ComponentLabel(c);
                // A component holding both the stay and the member joins this end directly, so its
                // bare label is used.
                if (ids.Contains(member))
                    methods.Add(label);
                else if (ids.Where(i => i != stay).Any(i => At(ctx, end, i, HalfOf(ctx, stay))))
                {
                    // Otherwise a component whose other part lies at this end names that part's
                    // profile, such as "label (to the L50X5)"; the first such part is taken.
                    var to = ids.First(i => i != stay && At(ctx, end, i, HalfOf(ctx, stay)));
                    methods.Add(label + " (to the " + (ctx.Parts.TryGetValue(to, out var tp) ? tp.Profile.Trim() : "member") + ")");
                }
            }

            // Bolts without geometry are kept; others only when their centroid is within 600 of
            // this end. Duplicate bolt ids are merged.
            var bolts = ctx.BoltsOf.TryGetValue(stay, out var bs)
                ? bs.Where(b => !ctx.BoltGeometry.TryGetValue(b.Id, out var geo) || geo.Positions.Count == 0
                        || (JointGeometry.Centroid(geo.Positions) - end).Length <= 600)
                    .GroupBy(b => b.Id).Select(g => g.First()).ToList()
                : new List<LearnBolt>();
            // A bolt counts as direct only if it passes through the member and every part it holds
            // is the stay, the member or a scanned member.
            foreach (var b in bolts.Where(b => b.PartIds.Contains(member)
                && b.PartIds.All(p => p == stay || p == member || ctx.Scan.MemberIds.Contains(p))))
                methods.Add($"bolted directly: {b.Bolts} x {DesignRules.BoltLabel(b.Size, b.Standard)}");

            // Welds with the member on either side count.
            var welds = ctx.WeldsOf.TryGetValue(stay, out var ws)
                ? ws.Where(w => w.MainId == member || w.SecondaryId == member)
                : Enumerable.Empty<LearnWeld>();
            foreach (var w in welds)
                methods.Add("welded directly: " + JointRecipeBuilder.WeldType(w) + " " + DesignRules.F(DesignRules.Round(Math.Max(w.SizeAbove, w.SizeBelow), 1)));

            // Detail parts touching the stay, through its bolts or its welds; each is considered
            // once.
            var details = new List<string>();
            foreach (var x in bolts.SelectMany(b => b.PartIds).Concat(ctx.WeldedTo(stay)).Where(ctx.Details.ContainsKey).Distinct())
            {
                // The detail must also be tied to this member, by weld, bolt or as its main part.
                if (!(ctx.IsWelded(x, member) || ctx.IsBolted(x, member) || ctx.MainOf(x) == member)) continue;
                // The detail's centre must be within 800 of this end; its class role is used
                // unless that role is "other", and then its kind.
                if ((JointGeometry.V(ctx.Details[x].Centre) - end).Length <= 800)
                    details.Add(ctx.Class.TryGetValue(x, out var cls) && cls.Role != "other" ? cls.Role : ctx.Details[x].Kind);
            }
            // "by hand" is added only when no component label was found, that is when every entry
            // so far is a direct bolt or weld, or there is none.
            if (details.Count > 0 && !methods.Any(m => !m.StartsWith("bolted directly", StringComparison.Ordinal)
                    && !m.StartsWith("welded directly", StringComparison.Ordinal)))
                methods.Add("by hand (" + string.Join(" + ", details.Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal)) + ")");

            // Repeated entries appear once.
            return methods.Count == 0 ? Nothing : string.Join("; ", methods.Distinct(StringComparer.Ordinal));
        }

        // ---------------- building -----------------------------------------

        internal static List<JointGroup> Build(JointRecipeContext ctx, Dictionary<JointWork, List<StayLink>> found)
        {
            // Each main joint is counted in pairJoints, with or without stays, and in pairStays
            // only when Find gave it stays; Share later compares a group's size to pairJoints.
            var works = MainWorks(ctx);
            var pairJoints = works.GroupBy(PairKey, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            var pairStays = works.Where(found.ContainsKey).GroupBy(PairKey, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

            var instances = new List<Instance>();
            // Joints are ordered by primary then secondary id, so each group's first instance,
            // whose frame and examples are used, is always the same.
            foreach (var w in works.Where(found.ContainsKey).OrderBy(Order))
            {
                // Stays in id order become stay1, stay2 and so on.
                var stays = found[w].OrderBy(s => s.Id).ToList();
                // Described without a frame, so no coordinates are included; only the fields that
                // feed StayKey matter here.
                var described = stays.Select((s, i) => Describe(ctx, s, $"stay{i + 1}", null)).ToList();
                // Signature is the type, role plus profile of each main member, and the method,
                // then "||" and the stay keys. The stay keys are sorted, so two joints whose stays
                // were found in different orders still match.
                var signature = string.Join("|",
                    w.Type, $"{w.PrimaryName} {DesignRules.Squash(w.P.Profile).ToUpperInvariant()}",
                    $"{w.SecondaryName} {DesignRules.Squash(w.S.Profile).ToUpperInvariant()}", MethodOf(w.Instance))
                    + "||"
                    + string.Join(";", described.Select(StayKey).OrderBy(k => k, StringComparer.Ordinal));
                instances.Add(new Instance(w, stays, signature, described));
            }

            var groups = new List<JointGroup>();
            // Joints with equal signatures form one group.
            foreach (var g in instances.GroupBy(i => i.Signature, StringComparer.Ordinal))
            {
                var list = g.ToList();
                var first = list[0];
                var w = first.Main;

                // The stays' geometry is given in the frame of the group's first joint.
                var frame = JointPlacement.Frame(ctx, w, out var recipeFrame);

                // The first instance's stays are described again, now with the frame, giving
                // points, bolts and welds in that joint's coordinates.
                var canon = first.Stays.Select((s, i) => Describe(ctx, s, $"stay{i + 1}", frame)).ToList();
                var g2 = new JointGroup
                {
                    Signature = g.Key,
                    Name = NameOf(ctx, w),
                    JointType = w.Type,
                    PrimaryRole = w.PrimaryName,
                    PrimaryProfile = w.P.Profile.Trim(),
                    SecondaryRole = w.SecondaryName,
                    SecondaryProfile = w.S.Profile.Trim(),
                    Method = MethodOf(w.Instance),
                    MainRecipes = list.GroupBy(i => i.Main.Instance.Signature, StringComparer.Ordinal).OrderByDescending(x => x.Count()).ThenBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key).Take(6).ToList(),
                    Stays = canon,
                    Count = list.Count,
                    PairJoints = pairJoints[PairKey(w)],
                    PairWithStays = pairStays.TryGetValue(PairKey(w), out var v) ? v : 0,
                    Frame = recipeFrame,
                    Examples = list.Take(MaxExamples).Select(i => Example(ctx, i.Main, i.Stays)).ToList()
                };
                // Share is the fraction of joints of this pair that fall in this group. 6 of 8
                // gives 0.75; it stays 0 if no joint of the pair is counted.
                g2.Share = g2.PairJoints > 0 ? DesignRules.Round((double)g2.Count / g2.PairJoints, 2) : 0;
                g2.Description = DescribeGroup(g2);
                groups.Add(g2);
            }

            // Commonest groups first, ties broken by signature, at most MaxGroups kept.
            return groups.OrderByDescending(x => x.Count).ThenBy(x => x.Signature, StringComparer.Ordinal).Take(MaxGroups).ToList();
        }

        private sealed record Instance(JointWork Main, List<StayLink> Stays, string Signature, List<GroupStay> Described);

        /// <summary>
        /// Key for a member pair: type, roles and squashed upper-case profiles. Profile formatting
        /// and case differences do not split pairs.
        /// </summary>
        static string PairKey(JointWork w)
            => string.Join("|", w.Type, w.PrimaryName, DesignRules.Squash(w.P.Profile).ToUpperInvariant(),
                w.SecondaryName, DesignRules.Squash(w.S?.Profile).ToUpperInvariant());

        internal static string MethodOf(JointRecipe r) => JointCheck.Method(r);

        /// <summary>
        /// A stay's grouping key is profile, direction (from&gt;to) and both end methods. Stay
        /// length and name are left out, so stays of different lengths with the same ends group
        /// together.
        /// </summary>
        static string StayKey(GroupStay s)
            => string.Join("|", DesignRules.Squash(s.Profile).ToUpperInvariant(),
                $"{s.From}>{s.To}", s.AtFrom, s.AtTo);

        /// <summary>
        /// "purlin connection" when a main member with beam role has a channel, Z or lipped C
        /// section and an axis whose Z component is below 0.5 in size; otherwise "connection".
        /// </summary>
        static string NameOf(JointRecipeContext ctx, JointWork w)
        {
            foreach (var part in new[] { w.P, w.S })
            {
                var flat = SectionShape.Parse(part.Profile);
                if (part.Role == "beam" && flat.Shape is "channel" or "Z" or "lipped C"
                    && ctx.Axes.TryGetValue(part.Id, out var a) && Math.Abs(a.Along.Z) < 0.5)
                    return "purlin connection";
            }
            return "connection";
        }

        /// <summary>
        /// 3000-unit cubes, with floor so that negative values step down. (-1, 2999, 3000) gives
        /// cell (-1, 0, 1).
        /// </summary>
        internal static (int, int, int) Cell(Vec3 p)
            => ((int)Math.Floor(p.X / 3000), (int)Math.Floor(p.Y / 3000), (int)Math.Floor(p.Z / 3000));

        // ---------------- describing ---------------------------------------

        /// <summary>One stay, described: its part, its ends and how each end is joined; with a
        /// frame, also its bolts and welds in the joint's coordinates.</summary>
        static GroupStay Describe(JointRecipeContext ctx, StayLink s, string name, JointFrameGeo frame)
        {
            // An unknown part leaves profile and role empty and the material null.
            var part = ctx.Parts.TryGetValue(s.Id, out var p) ? p : null;
            var profile = part?.Profile.Trim() ?? string.Empty;
            var fromMember = s.FromMember;
            var g = new GroupStay
            {
                Part = name,
                Role = part == null ? string.Empty : DesignRules.RoleOf(part),
                Profile = profile,
                Material = part?.Material is { Length: > 0 } ? part.Material.Trim() : null,
                LengthMm = DesignRules.Round((s.ToEnd - s.FromEnd).Length, 0),
                From = s.From,
                To = s.To,
                ToProfile = ctx.Parts.TryGetValue(s.ToMember, out var tp) ? tp.Profile.Trim() : string.Empty,
                AtFrom = EndMethod(ctx, s.Id, fromMember, s.FromEnd),
                AtTo = EndMethod(ctx, s.Id, s.ToMember, s.ToEnd),
                Name = StayName(ctx, s, part),
                EndRecipes = ctx.Works.Where(x => x.Has(s.Id) && x.Instance != null && (x.Has(fromMember) || x.Has(s.ToMember)))
                    .Select(x => x.Instance.Signature).Distinct(StringComparer.Ordinal).ToList()
            };
            // Without a frame only the descriptive fields are filled, which is enough for
            // signatures.
            if (frame == null) return g;

            g.FromPoint = frame.ToJoint(s.FromEnd);
            g.ToPoint = frame.ToJoint(s.ToEnd);
            // The stay's axis, used to measure bolt end distances along the stay.
            var axis = (s.ToEnd - s.FromEnd).Normalized();

            var bolts = new List<GroupStayBolt>();
            // Each bolt id is described once, in id order.
            foreach (var b in (ctx.BoltsOf.TryGetValue(s.Id, out var bs) ? bs : new List<LearnBolt>())
                .GroupBy(b => b.Id).Select(x => x.First()).OrderBy(b => b.Id))
            {
                var geo = ctx.BoltGeometry.TryGetValue(b.Id, out var gb) ? gb : null;
                // Names every part the bolt passes through, in Who's terms.
                var through = b.PartIds.Distinct().Select(id => Who(ctx, id, s, name)).ToList();
                // Direct means the bolt holds only the stay and this joint's main members, and at
                // least two distinct parts.
                var direct = b.PartIds.All(id => id == s.Id || id == s.Main.P.Id || id == s.Main.S?.Id) && b.PartIds.Distinct().Count() >= 2;
                var row = new GroupStayBolt { Standard = b.Standard, Size = b.Size, Bolts = b.Bolts, Site = b.Site,
                    Tolerance = b.Tolerance > 0 ? DesignRules.Round(b.Tolerance, 1) : (double?)null,
                    Through = through, Direct = direct,
                    Text = (direct ? "bolted directly: " : string.Empty) + $"{b.Bolts} x {DesignRules.BoltLabel(b.Size, b.Standard)} through {string.Join(" + ", through)}"
                };
                if (geo != null && geo.Positions is { Count: > 0 })
                {
                    var points = geo.Positions.Select(JointGeometry.V).ToList();
                    row.Positions = points.Select(frame.ToJoint).ToList();
                    var ag = JointGeometry.V(geo.Axis).Normalized();
                    // The bolt axis as components along the frame's Out, Up and Across directions,
                    // rounded to 4 decimals.
                    row.Axis = new[] { Math.Round(ag.Dot(frame.Out), 4), Math.Round(ag.Dot(frame.Up), 4), Math.Round(ag.Dot(frame.Across), 4) };
                    // A pitch needs at least two bolts; the row runs from the first bolt toward
                    // the bolt farthest from it.
                    if (points.Count >= 2)
                    {
                        var outer = points.OrderByDescending(q => (q - points[0]).Length).First();
                        var row2 = (outer - points[0]).Normalized();
                        row.Pitch = JointGeometry.Steps(JointGeometry.Cluster(points.Select(q => q.Dot(row2)), 2));
                    }
                    // Smallest distance, along the stay's axis, from any bolt to either stay end.
                    row.EndDistance = DesignRules.Round(points.Min(q => Math.Min(Math.Abs((q - s.FromEnd).Dot(axis)), Math.Abs((q - s.ToEnd).Dot(axis)))), 0);
                }
                bolts.Add(row);
            }
            g.Bolts = bolts;

            // Welds are merged by id and ordered by id; each is recorded as one weld between its
            // two named parts.
            g.Welds = (ctx.WeldsOf.TryGetValue(s.Id, out var ws) ? ws : new List<LearnWeld>())
                .GroupBy(x => x.Id).Select(x => x.First()).OrderBy(x => x.Id)
                .Select(x => new RecipeWeld
                {
                    From = Who(ctx, x.MainId.Value, s, name), To = Who(ctx, x.SecondaryId.Value, s, name),
                    Type = JointRecipeBuilder.WeldType(x), Size = DesignRules.Round(Math.Max(x.SizeAbove, x.SizeBelow), 1),
                    BothSides = x.SizeAbove > 0 && x.SizeBelow > 0, Shop = x.Shop, Count = 1,
                    Between = new List<List<string>> { new List<string> { Who(ctx, x.MainId.Value, s, name), Who(ctx, x.SecondaryId.Value, s, name) } }
                }).ToList();
            return g;
        }

        /// <summary>Who a bolt or weld ties: the main members at this joint, the stay, or
        /// another member or part.</summary>
        static string Who(JointRecipeContext ctx, int id, StayLink s, string name)
        {
            // Main members are checked before the stay, so each id gets one name.
            if (id == s.Main.P.Id) return "primary";
            if (id == s.Main.S?.Id) return "secondary";
            if (id == s.Id) return name;
            // Known members first, then parts that are scanned members, then classified parts, and
            // "other: part" when none of these apply.
            return ctx.Members.TryGetValue(id, out var m) ? $"other: {m.Role} {m.Profile.Trim()} (another member)"
                : ctx.Parts.TryGetValue(id, out var q) && ctx.Scan.MemberIds.Contains(id) ? $"other: {DesignRules.RoleOf(q)} {q.Profile.Trim()} (another member)"
                : ctx.Class.TryGetValue(id, out var cls) ? $"other: {cls.Role} (of the joint at the stay's end)" : "other: part";
        }

        /// <summary>A stay's name, from what it bears on: a rod is a tie rod; a column and a beam
        /// or brace make a knee brace; otherwise a slender part is a fly brace and any other a
        /// strut. Groups are matched on profile and roles, never on this string.</summary>
        static string StayName(JointRecipeContext ctx, StayLink s, LearnPart part)
        {
            // Role of an end member: the member's role, else its part's role, else empty.
            string Role(int id) => ctx.Members.TryGetValue(id, out var m) ? m.Role
                : ctx.Parts.TryGetValue(id, out var pt) ? DesignRules.RoleOf(pt) : string.Empty;
            var roles = new[] { Role(s.FromMember), Role(s.ToMember) };
            // The rod role decides first. A rod between a column and a beam is still a tie rod.
            if (part != null && PartRoles.RoleOf(part) == "rod") return "tie rod";
            // For example, an angle from a column to a beam is a knee brace; between two beams it
            // would be a fly brace.
            if (roles.Contains("column") && roles.Any(r => r is "beam" or "brace"))
                return "knee brace";
            return Slender(ctx, s.Id) ? "fly brace" : "strut";
        }

        static JointGroupExample Example(JointRecipeContext ctx, JointWork w, List<StayLink> stays)
        {
            // Detail ids of the joint and of every joint that includes one of its stays;
            // duplicates removed, sorted and capped at 30.
            var ids = new List<int>(w.DetailIds);
            foreach (var s in stays)
                ids.AddRange(ctx.Works.Where(x => x.Has(s.Id)).SelectMany(x => x.DetailIds));

            var pts = new List<Vec3> { w.Point };
            pts.AddRange(stays.SelectMany(s => new[] { s.FromEnd, s.ToEnd }));
            // Bounding box of the joint point and all stay ends.
            var lo = new Vec3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
            var hi = new Vec3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
            var c = (lo + hi) * 0.5;
            // The box's longest side.
            var r = Math.Max(hi.X - lo.X, Math.Max(hi.Y - lo.Y, hi.Z - lo.Z));

            // Half is r/2 + 350, clamped to 700–3000. r = 2000 gives 1350, and r = 200 gives 700.
            return new JointGroupExample
            {
                PrimaryId = w.P.Id,
                SecondaryId = w.S?.Id,
                StayIds = stays.Select(s => s.Id).ToList(),
                DetailIds = ids.Distinct().OrderBy(i => i).Take(30).ToList(),
                Level = w.Level,
                Centre = new[] { Math.Round(c.X, 1), Math.Round(c.Y, 1), Math.Round(c.Z, 1) },
                Half = Math.Round(Math.Min(3000, Math.Max(700, r / 2 + 350)), 0)
            };
        }

        // ---------------- output -------------------------------------------

        /// <summary>A group in one sentence: its joint, the method joining the main members,
        /// and its stays.</summary>
        public static string DescribeGroup(JointGroup g)
        {
            // Produces "Name: joint, method + stays." with the first letter of the name
            // capitalised.
            var joint = JointRecipeBuilder.JointLabel(g.JointType, g.PrimaryRole, g.PrimaryProfile, g.SecondaryRole, g.SecondaryProfile);
            return $"{DesignRules.Capital(g.Name)}: {joint}, {MethodText(g.Method)} + {StaysText(g)}.";
        }

        /// <summary>The joint's main members' method, in words.</summary>
        internal static string MethodText(string method) => method == "nothing" ? "nothing joining the two" : method;

        public static string StaysText(JointGroup g)
        {
            // Member names starting "primary" or "secondary", including the assembly forms, are
            // shown as that member's profile; any other name is shown as it is.
            string End(string member) => member.StartsWith("primary", StringComparison.Ordinal)
                ? g.PrimaryProfile : member.StartsWith("secondary", StringComparison.Ordinal) ? g.SecondaryProfile : member;
            // Identical stays are merged and counted, for example "2 x L50X5 fly brace from the
            // ... to the ...".
            return string.Join(" + ", g.Stays.GroupBy(
                s => (s.Profile, s.Name, s.From, s.To, s.ToProfile, s.AtFrom, s.AtTo),
                (k, x) => { var s = x.First(); var from = End(s.From); var to = s.To is "primary" or "secondary"
                        ? End(s.To) : $"{s.ToProfile} ({s.To})";
                    // Only the first word of the target, its profile, is repeated in the
                    // end-method part.
                    return $"{x.Count()} x {s.Profile} {s.Name} from the {from} to the {to} ({s.AtFrom} at the {from}; {s.AtTo} at the {to.Split(' ')[0]})"; }));
        }

        /// <summary>One line for each of the commonest learned groups.</summary>
        public static List<string> SummaryLines(JointRecipesSection section, int max = MaxSummaryLines)
        {
            // A missing section or empty group list gives no lines.
            var groups = section?.Groups;
            if (groups == null || groups.Count <= 0) return new List<string>();
            return groups
                .Where(g => !g.Inferred && g.Count >= 2)
                .OrderByDescending(g => g.Count)
                .Take(max)
                .Select(g => $"{DesignRules.Capital(g.Name)} {JointRecipeBuilder.JointLabel(g.JointType, g.PrimaryRole, g.PrimaryProfile, g.SecondaryRole, g.SecondaryProfile)} "
                    + $"({g.Count} of {g.PairJoints}; {g.PairWithStays} with stays): {MethodText(g.Method)} + {StaysText(g)}.")
                .ToList();
        }

        /// <summary>The groups for a primary and a secondary profile, in either order: those
        /// matching in the given order first, then the commoner joints.</summary>
        public static List<(JointGroup Group, bool Swapped)> For(JointRecipesSection section, string primaryProfile, string secondaryProfile)
        {
            // A blank secondary profile gives no match.
            var list = new List<(JointGroup, bool)>();
            if (string.IsNullOrWhiteSpace(secondaryProfile)) return list;
            // Without learned groups, the answer comes from Infer, built from the section's
            // recipes.
            var groups = section.Groups ?? Infer(section);
            foreach (var g in groups)
            {
                // Profiles must match exactly in ProfileDistance terms (distance 0); the reversed
                // match is flagged as Swapped.
                if (DesignRules.ProfileDistance(primaryProfile, g.PrimaryProfile) == 0
                    && DesignRules.ProfileDistance(secondaryProfile, g.SecondaryProfile) == 0)
                    list.Add((g, false));
                else if (DesignRules.ProfileDistance(primaryProfile, g.SecondaryProfile) == 0
                    && DesignRules.ProfileDistance(secondaryProfile, g.PrimaryProfile) == 0)
                    list.Add((g, true));
            }
            // Unswapped matches sort first (false before true), then by count, by pair joints and
            // by signature.
            return list
                .OrderBy(x => x.Item2)
                .ThenByDescending(x => x.Item1.Count).ThenByDescending(x => x.Item1.PairJoints).ThenBy(x => x.Item1.Signature, StringComparer.Ordinal).ToList();
        }

        /// <summary>When the model has no learned joints, build the same shape of answer from
        /// this model's recipes: group "PrimaryProfile | type | SecondaryProfile", with the
        /// steel pieces of that joint's recipes as the stays.</summary>
        public static List<JointGroup> Infer(JointRecipesSection section)
        {
            // Only recipes with a secondary role describe a two-member joint.
            var recipes = section.Recipes.Where(r => r.SecondaryRole.Length > 0).ToList();
            // Angles, flats and round bars count as candidate stay profiles.
            bool Steel(string p)
            {
                var flat = SectionShape.Parse(p).Shape;
                return flat is "angle" or "flat" or "round bar";
            }
            bool Same(string a, string b) => DesignRules.ProfileDistance(a, b) == 0;
            // Recipes joining the given member profile to the stay profile, in either role.
            List<JointRecipe> With(string member, string stay)
                => recipes.Where(r => (Same(r.PrimaryProfile, member) && Same(r.SecondaryProfile, stay))
                    || (Same(r.SecondaryProfile, member) && Same(r.PrimaryProfile, stay))).ToList();
            // The method with the largest summed recipe count, ties by name; "nothing" is replaced
            // by Nothing.
            string Common(List<JointRecipe> list)
                => list.Select(r => (Method: JointCheck.Method(r), Count: r.Count))
                    .GroupBy(m => m.Method, StringComparer.Ordinal)
                    .OrderByDescending(m => m.Sum(v => v.Count))
                    .ThenBy(m => m.Key, StringComparer.Ordinal)
                    .Select(m => m.Key == "nothing" ? Nothing : m.Key)
                    .First();

            var groups = new List<JointGroup>();
            // Main pairs are recipes between two different non-stay profiles that are not splices.
            // They are grouped by type and squashed upper-case profiles.
            foreach (var pair in recipes.Where(r => !Steel(r.PrimaryProfile) && !Steel(r.SecondaryProfile)
                    && !Same(r.PrimaryProfile, r.SecondaryProfile) && !JointRecipeRoles.IsSplice(r.JointType))
                .GroupBy(r => (r.JointType, DesignRules.Squash(r.PrimaryProfile).ToUpperInvariant(), DesignRules.Squash(r.SecondaryProfile).ToUpperInvariant())))
            {
                // The pair's commonest recipe supplies roles, profiles and method.
                var first = pair.OrderByDescending(r => r.Count).First();
                // Every stay profile seen in any recipe is tried, taken once whatever its case and
                // in ordinal order.
                foreach (var stay in recipes.SelectMany(r => new[] { r.PrimaryProfile, r.SecondaryProfile })
                    .Where(Steel).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList())
                {
                    var withMain = With(first.PrimaryProfile, stay);
                    var withOther = With(first.SecondaryProfile, stay);
                    // A stay is assumed only when recipes show it joined to both main profiles.
                    if (withMain.Count == 0 || withOther.Count == 0) continue;
                    // Purlin when either main member has a channel, Z or lipped C section and a
                    // beam or purlin role.
                    var purlin = SectionShape.Parse(first.PrimaryProfile).Shape is "channel" or "Z" or "lipped C"
                        && first.PrimaryRole is "beam" or "purlin"
                        || (SectionShape.Parse(first.SecondaryProfile).Shape is "channel" or "Z" or "lipped C"
                            && first.SecondaryRole is "beam" or "purlin");
                    var g = new JointGroup
                    {
                        Name = purlin ? "purlin connection" : "connection",
                        JointType = first.JointType,
                        PrimaryRole = first.PrimaryRole,
                        PrimaryProfile = first.PrimaryProfile,
                        SecondaryRole = first.SecondaryRole,
                        SecondaryProfile = first.SecondaryProfile,
                        Method = JointCheck.Method(first),
                        MainRecipes = pair.OrderByDescending(r => r.Count).Select(r => r.Signature).Take(6).ToList(),
                        PairJoints = pair.Sum(r => r.Count),
                        Inferred = true,
                        Stays = new List<GroupStay>
                        {
                            new GroupStay
                            {
                                // The stay's role comes from the first recipe linking it to the
                                // primary; the profile is compared exactly, so a case difference
                                // falls to the secondary role.
                                Part = "stay1", Name = "fly brace",
                                Role = withMain[0].PrimaryProfile == stay ? withMain[0].PrimaryRole : withMain[0].SecondaryRole,
                                Profile = stay, From = "primary", To = "secondary", ToProfile = first.SecondaryProfile,
                                AtFrom = Common(withMain), AtTo = Common(withOther),
                                EndRecipes = withMain.Concat(withOther).OrderByDescending(r => r.Count).Select(r => r.Signature).Take(6).ToList()
                            }
                        }
                    };
                    // The "inferred|" prefix keeps these signatures apart from measured ones.
                    g.Signature = "inferred|" + string.Join("|", first.JointType, first.PrimaryProfile, first.SecondaryProfile, stay);
                    // The description gives the recipe counts of stay ends at each main profile
                    // ahead of the usual sentence.
                    g.Description = "Probably (" + string.Join(", ",
                        $"{withMain.Sum(r => r.Count)} {stay} end(s) at {first.PrimaryProfile}",
                        $"{withOther.Sum(r => r.Count)} at {first.SecondaryProfile}")
                        + ", from the recipes only: learn the reference again to measure it): "
                        + DescribeGroup(g).TrimEnd('.') + ".";
                    groups.Add(g);
                }
            }
            // Inferred groups have no Count, so they are ranked by the pair's joint count, then
            // signature, capped at MaxGroups.
            return groups.OrderByDescending(g => g.PairJoints).ThenBy(g => g.Signature, StringComparer.Ordinal).Take(MaxGroups).ToList();
        }

        /// <summary>
        /// At most one decimal, invariant culture: 12.34 gives "12.3" and 5.0 gives "5".
        /// </summary>
        internal static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    }
}

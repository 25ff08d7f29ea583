/*
 * Turns a joint scan into analysed joints and, from them, joint recipes, connection groups,
 * deviations and member and assembly patterns. Both entry points create a JointRecipeContext and
 * run the same fixed sequence on it: make work items from analysed scanned joints, attach
 * components, assign details, classify, run a second pass, assign component bolts, then describe
 * each joint. The context is the state that every step reads and writes, and attaching components
 * can add new joints to the scan. Build stores its results in a design profile, while Analyse
 * returns one outcome per joint and keeps no findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    public static partial class JointRecipeBuilder
    {
        public const int MaxRecipes = 150;
        public const int MaxExamples = 5;
        public const int MaxVariations = 8;
        public const int MaxFindingsPerKind = 25;
        private const int MaxDetailsPerJoint = 60;
        private const int MaxDetailIdsPerExample = 20;
        public const string RecipeDeviationKind = "jointRecipeDeviation";
        public const int MaxSummaryLines = 6;
        private const double ShareTolerance = 50;
        public const string TimeRanOut = "The time ran out";

        /// <summary>
        /// Runs BuildSections. If it throws anything other than OutOfMemoryException, the three
        /// joint-derived sections are cleared together, so the profile never holds a half-built
        /// joints section, and the reason is added to the profile notes.
        /// </summary>
        public static void Build(DesignProfile profile, LearnInput input, JointScan scan,
            List<ConsistencyFinding> findings, Dictionary<string, int> findingCounts)
        {
            try
            {
                BuildSections(profile, input, scan, findings, findingCounts);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                profile.JointRecipes = null;
                profile.MemberPatterns = null;
                profile.AssemblyPatterns = null;
                profile.Notes.Add("The joints section could not be built (" + ex.GetType().Name
                    + ": " + ex.Message + "); the other sections are complete.");
            }
        }

        /// <summary>
        /// The joints of the model, described. Nothing here is kept in the profile and nothing is
        /// counted as a finding.
        /// </summary>
        public static List<JointOutcome> Analyse(LearnInput input, JointScan scan,
            List<string> notes = null, bool exclusivePairDetails = false, bool learnNames = false)
        {
            // The findings list and counts here are new and thrown away, so nothing from this
            // analysis reaches a profile. The ordinal comparer matches the one the outcome
            // projection below uses for labels.
            var ctx = new JointRecipeContext(input, scan, new List<ConsistencyFinding>(),
                new Dictionary<string, int>(StringComparer.Ordinal)) { NameTrussJoints = learnNames };
            Dictionary<JointWork, List<StayLink>> stays;
            // Same step order as BuildSections. The pair-detail exclusivity step runs only on
            // request here, whereas BuildSections always runs it.
            try
            {
                CreateWorks(ctx);
                AttachComponents(ctx);
                AssignDetails(ctx);
                if (exclusivePairDetails) KeepPairDetailsExclusive(ctx);
                ClassifyAll(ctx);
                SecondPass(ctx);
                AssignComponentBolts(ctx);
                foreach (var w in ctx.Works) Describe(ctx, w);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // The works created before the failure are still projected below, so a partly
                // analysed model still returns its joints.
                notes?.Add("The joint analysis stopped part way (" + ex.GetType().Name + ": " + ex.Message
                           + "); the joints already described are kept.");
            }
            // Looking for stays has its own try, so if it fails the joints are still returned,
            // each with an empty stay list.
            try { stays = JointGroupBuilder.Find(ctx); }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                stays = new Dictionary<JointWork, List<StayLink>>();
                notes?.Add("The stays of the joints could not be looked for (" + ex.GetType().Name
                           + ": " + ex.Message + ").");
            }
            // Labels are taken only for component ids known to the context, with duplicates
            // removed. A detail that has no classification gets the role "other", and a detail
            // appears in DetailHosts only when it has a host. Stays are ordered by id, and a
            // stay's profile is empty when its part is unknown.
            return ctx.Works.Select(w => new JointOutcome
            {
                Kind = w.Joint.Kind,
                PrimaryId = w.P.Id,
                SecondaryId = w.S?.Id,
                End = w.Joint.End,
                PrimaryEnd = w.PrimaryEnd,
                Type = w.Type,
                Level = w.Level,
                Point = JointGeometry.A(w.Point),
                Recipe = w.Instance,
                ComponentIds = w.ComponentIds.ToList(),
                ComponentLabels = w.ComponentIds.Where(ctx.Components.ContainsKey).Select(c => ctx.ComponentLabel(ctx.Components[c])).Distinct(StringComparer.Ordinal).ToList(),
                DetailRoles = w.DetailIds.ToDictionary(id => id,
                    id => ctx.Class.TryGetValue(id, out var k) ? k.Role : "other"),
                DetailHosts = w.DetailIds.Where(ctx.HostOf.ContainsKey).ToDictionary(id => id, id => ctx.HostOf[id]),
                Stays = stays.TryGetValue(w, out var st)
                    ? st.OrderBy(x => x.Id).Select(x => new JointOutcomeStay
                    {
                        Id = x.Id,
                        Profile = ctx.Parts.TryGetValue(x.Id, out var p) ? p.Profile.Trim() : string.Empty,
                        From = x.From,
                        To = x.To
                    }).ToList()
                    : new List<JointOutcomeStay>()
            }).ToList();
        }

        private static void BuildSections(DesignProfile profile, LearnInput input, JointScan scan,
            List<ConsistencyFinding> findings, Dictionary<string, int> findingCounts)
        {
            // CapturePlacement and NameTrussJoints are set only on this path. NameTrussJoints
            // switches on the truss naming in RefineType.
            var ctx = new JointRecipeContext(input, scan, findings, findingCounts)
            { CapturePlacement = true, NameTrussJoints = true };
            CreateWorks(ctx);
            AttachComponents(ctx);
            AssignDetails(ctx);
            KeepPairDetailsExclusive(ctx);
            ClassifyAll(ctx);
            SecondPass(ctx);
            AssignComponentBolts(ctx);
            foreach (var w in ctx.Works) Describe(ctx, w);
            // Group must run before the groups are attached, because Groups is set on the object
            // that Group returns.
            profile.JointRecipes = Group(ctx);
            // Connection groups last; its failure keeps the recipes built above.
            try
            {
                profile.JointRecipes.Groups = JointGroupBuilder.Build(ctx, JointGroupBuilder.Find(ctx));
                profile.JointRecipes.Notes.Add("Groups: a member joint with every short member (at most "
                    + F(2500.0) + " mm, or an angle, flat or bar up to "
                    + F(4000.0) + " mm, not in line with either member) whose ends "
                    + "are at both of its members (or a member of the other's assembly, or one crossing near "
                    + "it), both ends within " + F(1500.0) + " mm of the joint; a stay "
                    + "goes to the nearest such joint. How a stay's ends are made is read from the parts "
                    + "(components, bolts and welds), not from the sampled recipes.");
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                profile.JointRecipes.Notes.Add("The connection groups could not be built (" + ex.GetType().Name
                    + ": " + ex.Message + "); the recipes are complete.");
            }
            // Deviations, member patterns and assembly patterns run after the groups step whether
            // or not that step succeeded.
            Deviations(ctx);
            profile.MemberPatterns = MemberPatternBuilder.Build(ctx);
            profile.AssemblyPatterns = AssemblyPatternBuilder.Build(ctx);
        }

        // -------------------------------------------------------------- the joints to analyse

        private static void CreateWorks(JointRecipeContext ctx)
        {
            // Only analysed joints become works. A joint is skipped when its primary member, or a
            // secondary member it names, is not among the context members.
            foreach (var j in ctx.Scan.Joints.Where(j => j.Analysed))
            {
                if (!ctx.Members.TryGetValue(j.PrimaryId, out var p)) continue;
                ScanMember s = null;
                if (j.SecondaryId.HasValue && !ctx.Members.TryGetValue(j.SecondaryId.Value, out s)) continue;
                ctx.Works.Add(NewWork(ctx, j, p, s, null));
            }
        }

        private static JointWork NewWork(JointRecipeContext ctx, ScanJoint j, ScanMember p, ScanMember s, Vec3? at)
        {
            // The joint point comes from the first source available. That is the joint's own
            // three-value point, if it has one. Otherwise, with a secondary member, it is that
            // member's end at j.End; for endToEnd this is averaged with the primary's end, which
            // defaults to "end". Otherwise a free joint uses the primary's end, and any other
            // joint uses `at` or the primary's midpoint.
            var f = ctx.Axes[p.Id];
            Vec3 point;
            if (j.Point != null && j.Point.Length == 3)
            {
                point = JointGeometry.V(j.Point);
            }
            else if (s != null)
            {
                var onP = ctx.Axes[s.Id].EndPoint(j.End);
                point = j.Kind == "endToEnd"
                    ? (onP + f.EndPoint(j.PrimaryEnd ?? "end")) * 0.5
                    : onP;
            }
            else
            {
                point = j.Kind == "free" ? f.EndPoint(j.End) : (at ?? f.Origin + f.Along * (f.Length / 2));
            }
            // How far a part of a detail may reach before the detail is not about this joint.
            var half = Math.Max(400.0, Math.Min(1500.0, Math.Max(p.Height, s?.Height ?? 0) + 300.0));
            return new JointWork(j, RefineType(j, p, s, ctx), p, s, point, half)
            {
                Level = ctx.LevelAt(point.Z),
                PrimaryName = ctx.RoleName(p),
                SecondaryName = s == null ? string.Empty : ctx.RoleName(s)
            };
        }

        /// <summary>
        /// The detected type with the truss judgements applied: between two members that are both
        /// truss members (the bottom chord of one truss crossing a bottom chord running the other way)
        /// a joint is a truss node, and where a column meets such a member it is where the member
        /// bears on the column. Only applied when <see cref="JointRecipeContext.NameTrussJoints"/>.
        /// </summary>
        internal static string RefineType(ScanJoint j, ScanMember p, ScanMember s, JointRecipeContext ctx)
        {
            // A member counts as a truss member by its role name, not by its scanned Role.
            bool truss(ScanMember m) => LearnRoles.IsTrussRole(ctx.RoleName(m));
            var type = GeometricType(j, p, s, ctx);
            // A joint on a single member, or a context that does not name truss joints, keeps its
            // geometric type.
            if (!ctx.NameTrussJoints || s == null) return type;
            // Splices between truss members keep their splice type, so two chord pieces joined in
            // line are not called a node.
            if (truss(p) && truss(s) && !JointRecipeRoles.IsSplice(type)) return "truss node";
            // A column with a truss member becomes "truss bearing" only from the listed geometric
            // types. Any other type, such as a splice, is left as it is.
            var beamColumn = (truss(p) && s.Role == "column") || (truss(s) && p.Role == "column");
            if (beamColumn && (type == "corner" || type == "column top under beam" || type == "column on beam"
                || type == "brace end" || type == "member to member")) return "truss bearing";
            return type;
        }

        /// <summary>
        /// What the joint is, from where the members are. In line and meeting end to end is a
        /// splice; a column and a beam that meet shows which side the beam is on.
        /// </summary>
        private static string GeometricType(ScanJoint j, ScanMember p, ScanMember s, JointRecipeContext ctx)
        {
            // A type already recorded on the scanned joint is returned unchanged, and the geometry
            // is not checked.
            if (!string.IsNullOrEmpty(j.Type)) return j.Type;

            var f = ctx.Axes[p.Id];
            // On a single member, any joint kind other than "free" is a component joint. A free
            // column end is a base when it is the axis's lower end.
            if (s == null)
                return j.Kind != "free"
                    ? "component on member"
                    : p.Role == "column" ? (j.End == f.LowerEnd ? "column base" : "column top")
                    : p.Role == "brace" ? "free brace end" : "free beam end";
            var o = ctx.Axes[s.Id];

            if (j.Kind == "endToEnd")
            {
                // The members count as aligned when the absolute cosine of their directions is at
                // least cos 3°, so either parallel or opposite directions within 3 degrees
                // qualify.
                var aligned = Math.Abs(f.Along.Dot(o.Along)) >= Math.Cos(3 * Math.PI / 180);
                var meet = o.EndPoint(j.End) - f.Origin;
                // This is the distance of the secondary's meeting end from the primary's axis
                // line, with the part along the axis removed.
                var off = (meet - f.Along * meet.Dot(f.Along)).Length;
                // The tolerance is the larger of 30 and a quarter of the larger H. For example, H
                // values of 400 and 300 give 100. The splice is named by the primary's role.
                return aligned && off <= Math.Max(30, 0.25 * Math.Max(f.H, o.H)) ? p.Role switch
                {
                    "column" => "column splice", "brace" => "brace splice", _ => "beam splice"
                } : "corner";
            }

            // A brace on either side wins over every role pairing below.
            if (s.Role == "brace" || p.Role == "brace") return "brace end";
            if (p.Role == "column" && s.Role == "beam")
            {
                // These are the beam direction's components along the column's Up and Side axes. A
                // value of 0.9 or more means within about 25.8 degrees. Anything else is reported
                // as skewed.
                var vertical = Math.Abs(o.Along.Dot(f.Up));
                var horizontal = Math.Abs(o.Along.Dot(f.Side));
                return vertical >= 0.9 ? "beam to column flange" : horizontal >= 0.9 ? "beam to column web" : "beam to column (skewed)";
            }
            if (p.Role == "beam" && s.Role == "beam")
                return Math.Abs(f.ToFrame(o.EndPoint(j.End)).Item2) < f.H / 2 ? "beam to beam web" : "beam on beam";
            if (p.Role == "beam" && s.Role == "column")
                return j.End == o.LowerEnd ? "column on beam" : "column top under beam";
            return "member to member";
        }

        /// <summary>
        /// The coarser description used for joints that are not read in detail, from roles alone.
        /// </summary>
        private static string CoarseType(JointRecipeContext ctx, ScanJoint j)
        {
            // Roles come from the parts through DesignRules.RoleOf, and a part that is unknown
            // gets "other". No axes are needed, so this works for joints that were never analysed.
            string Role(int id) => ctx.Parts.TryGetValue(id, out var x) ? DesignRules.RoleOf(x) : "other";
            if (!string.IsNullOrEmpty(j.Type)) return j.Type;
            var rp = Role(j.PrimaryId);
            if (j.Kind == "free")
                return rp == "column" ? (j.GroupKey.EndsWith("|bottom", StringComparison.Ordinal) ? "column base" : "column top")
                     : rp == "brace" ? "free brace end" : "free beam end";
            if (j.Kind == "component" && j.SecondaryId == null) return "component on member";
            var rs = j.SecondaryId.HasValue ? Role(j.SecondaryId.Value) : string.Empty;
            if (j.Kind == "endToEnd")
                return rp == rs ? (rp == "column" ? "column splice" : rp == "brace" ? "brace splice" : "beam splice") + " or corner" : "corner";
            return (rs == "brace" || rp == "brace")
                ? "brace end"
                : (rp == "column" && rs == "beam") ? "beam to column"
                : (rp == "beam" && rs == "beam") ? "beam to beam"
                : (rp == "beam" && rs == "column") ? "column end at beam"
                : "member to member";
        }

        // ---------------------------------------------- parts at a joint, by geometry

        private static Dictionary<int, List<JointWork>> WorksByMember(JointRecipeContext ctx)
        {
            // Each work is listed under its primary member and its secondary member. int.MinValue
            // marks a missing secondary, and Distinct stops a work from being listed twice under
            // one member.
            var m = new Dictionary<int, List<JointWork>>();
            foreach (var w in ctx.Works)
                foreach (var id in new[] { w.P.Id, w.S?.Id ?? int.MinValue }.Where(i => i != int.MinValue).Distinct())
                {
                    if (!m.TryGetValue(id, out var l)) m[id] = l = new List<JointWork>();
                    l.Add(w);
                }
            return m;
        }

        private static void AttachComponents(JointRecipeContext ctx)
        {
            var byMember = WorksByMember(ctx);
            // This maps each scanned joint to its work, so a component matched to a scanned joint
            // can find the work built from it.
            var byScanJoint = new Dictionary<ScanJoint, JointWork>();
            foreach (var w in ctx.Works) byScanJoint[w.Joint] = w;
            // These are unordered member pairs of analysed two-member joints, with the smaller id
            // first, so (5,2) and (2,5) are the same pair.
            var scanned = new HashSet<(int, int)>(ctx.Scan.Joints.Where(j => j.Analysed && j.SecondaryId.HasValue)
                .Select(j => (Math.Min(j.PrimaryId, j.SecondaryId.Value), Math.Max(j.PrimaryId, j.SecondaryId.Value))));
            // Every scanned joint, analysed or not, is listed under each of its members. A
            // single-member joint appears once, because the missing secondary falls back to the
            // primary and Distinct removes it.
            var onMember = new Dictionary<int, List<ScanJoint>>();
            foreach (var j in ctx.Scan.Joints)
                foreach (var id in new[] { j.PrimaryId, j.SecondaryId ?? j.PrimaryId }.Distinct())
                {
                    if (!onMember.TryGetValue(id, out var l)) onMember[id] = l = new List<ScanJoint>();
                    l.Add(j);
                }
            // This is the number of joints still allowed under the total cap. A cap of 0 or less
            // means no limit. For example, a cap of 100 with 95 analysed joints leaves room for 5
            // new component joints.
            var room = ctx.Scan.CapTotal > 0 ? Math.Max(0, ctx.Scan.CapTotal - ctx.Scan.Joints.Count(j => j.Analysed)) : int.MaxValue;
            var detailsByComponent = ctx.Scan.Details.Where(d => d.ComponentId.HasValue)
                .GroupBy(d => d.ComponentId.Value).ToDictionary(g => g.Key, g => g.ToList());
            int missed = 0, overCap = 0, unread = 0;

            IEnumerable<JointWork> WorksOn(int memberId) =>
                byMember.TryGetValue(memberId, out var found) ? found : Enumerable.Empty<JointWork>();

            // A joint of its own for a component that no scanned joint explains, within the total cap.
            JointWork ComponentWork(int primaryId, int? secondaryId, string atEnd, Vec3? near)
            {
                var secondary = secondaryId.HasValue ? ctx.Members[secondaryId.Value] : null;
                var joint = new ScanJoint
                {
                    Kind = "component", PrimaryId = primaryId, SecondaryId = secondaryId, End = atEnd,
                    GroupKey = JointRecipeContext.JointGroupKey(primaryId, secondaryId, ctx.Axes[primaryId], secondary?.Role)
                };
                ctx.Scan.Joints.Add(joint);
                if (room <= 0) { overCap++; return null; }
                room--;
                joint.Analysed = true;
                var work = NewWork(ctx, joint, ctx.Members[primaryId], secondary, near);
                ctx.Works.Add(work);
                AddTo(byMember, primaryId, work);
                if (secondaryId.HasValue) AddTo(byMember, secondaryId.Value, work);
                return work;
            }

            // Components are taken in id order, so which of them get the last places under the cap
            // does not depend on input order.
            foreach (var c in ctx.Input.Components.Where(c => c.PrimaryId.HasValue && ctx.Members.ContainsKey(c.PrimaryId.Value)).OrderBy(c => c.Id))
            {
                var pid = c.PrimaryId.Value;
                detailsByComponent.TryGetValue(c.Id, out var details);
                // The centroid is built from the centres of the component's details. It is null
                // when no details were read for the component.
                var centroid = details != null && details.Count > 0
                    ? (Vec3?)JointGeometry.Centroid(details.Select(d => d.Centre).ToList()) : null;
                var inputs = c.SecondaryIds.Where(ctx.Members.ContainsKey).Distinct().ToList();
                foreach (var s in inputs)
                {
                    // This looks for a work on the primary member whose secondary is this input
                    // member.
                    var w = WorksOn(pid).FirstOrDefault(x => x.S != null && x.S.Id == s);
                    if (w == null)
                    {
                        // An analysed pair with no matching work here is counted as missed, and no
                        // joint is created for it.
                        if (scanned.Contains((Math.Min(pid, s), Math.Max(pid, s)))) { missed++; continue; }
                        var fp = ctx.Axes[pid];
                        // The new joint takes the secondary's end that is nearer the primary's
                        // axis segment.
                        var end = Distance(fp, ctx.Axes[s].EndPoint("start")) <= Distance(fp, ctx.Axes[s].EndPoint("end")) ? "start" : "end";
                        w = ComponentWork(pid, s, end, null);
                        if (w == null) continue;
                    }
                    Add(w, c);
                }
                var linked = new HashSet<int>(inputs) { pid };
                // The component is also added to every work whose two members are both among its
                // members. For example, a component on 1 with inputs 2 and 3 also goes to a 2–3
                // joint.
                foreach (var s in inputs)
                    foreach (var w in WorksOn(s).Where(x => x.S != null && linked.Contains(x.P.Id) && linked.Contains(x.S.Id)))
                        Add(w, c);
                // Components that have input members are finished here. Only single-member
                // components go on to be placed near a joint.
                if (inputs.Count > 0) continue;
                var candidates = onMember.TryGetValue(pid, out var onPid) ? onPid : new List<ScanJoint>();
                ScanJoint nearest;
                if (centroid.HasValue)
                {
                    var cen = centroid.Value;
                    // The component goes to the scanned joint on its member whose reference point
                    // is closest to the centroid, but only within that joint's ReferenceHalf.
                    // Joints without a reference point are skipped.
                    nearest = candidates.Select(j => (j, p: ReferencePoint(ctx, j)))
                        .Where(x => x.p.HasValue && JointGeometry.Distance(x.p.Value, cen) <= ReferenceHalf(ctx, x.j))
                        .OrderBy(x => JointGeometry.Distance(x.p.Value, cen)).Select(x => x.j).FirstOrDefault();
                }
                else
                    nearest = candidates.FirstOrDefault(j => j.SecondaryId == null);
                if (nearest != null)
                {
                    // A matched joint with no work was not analysed, so the component is counted
                    // as missed.
                    if (byScanJoint.TryGetValue(nearest, out var anchor)) Add(anchor, c);
                    else missed++;
                    continue;
                }
                // With no details and an incomplete scan, the component's place cannot be judged,
                // so it gets no joint.
                if (!centroid.HasValue && !ctx.Scan.Complete) { unread++; continue; }
                // When the centroid is null, NewWork places this component joint at the primary's
                // midpoint.
                var fresh = ComponentWork(pid, null, "start", centroid);
                if (fresh != null) Add(fresh, c);
            }
            if (missed > 0)
                ctx.Scan.Notes.Add($"{missed} component(s) sit at joints that were counted but not analysed (the cap), so they are not in a recipe.");
            if (overCap > 0)
                ctx.Scan.Notes.Add($"{overCap} component(s) that no member joint explains are counted as joints of their own but not analysed: the total cap " +
                    $"({ctx.Scan.CapTotal}, learn.jointsMax) was reached.");
            if (unread > 0)
                ctx.Scan.Notes.Add($"{unread} component(s) on one member whose parts were not read before the time ran out are in no joint and no recipe.");
            // These totals are recounted because ComponentWork may have added joints to the scan.
            ctx.Scan.JointsFound = ctx.Scan.Joints.Count;
            ctx.Scan.JointsAnalysed = ctx.Scan.Joints.Count(j => j.Analysed);
        }

        /// <summary>
        /// Where a scanned joint is, whether or not it was analysed, from its own record or from the
        /// ends of its members.
        /// </summary>
        private static Vec3? ReferencePoint(JointRecipeContext ctx, ScanJoint j)
        {
            // This reads the raw Start and End arrays of the parts, so it also works for members
            // that have no axes. A missing or malformed end gives null.
            Vec3? End(int id, string end) => ctx.Parts.TryGetValue(id, out var m) && (end == "start" ? m.Start : m.End) is double[] e && e.Length == 3
                ? (Vec3?)JointGeometry.V(e) : null;
            if (j.Point != null && j.Point.Length == 3) return JointGeometry.V(j.Point);
            // A single-member joint of a kind other than "free" has no derivable point. It returns
            // null and is left out of the candidate search.
            if (j.SecondaryId == null) return j.Kind == "free" ? End(j.PrimaryId, j.End) : null;
            var onP = End(j.SecondaryId.Value, j.End);
            var onF = j.Kind == "endToEnd" ? End(j.PrimaryId, j.PrimaryEnd ?? "end") : null;
            // For endToEnd this is the midpoint of the two ends. It falls back to the secondary's
            // end when the primary's end is missing.
            return onP.HasValue && onF.HasValue ? (Vec3?)((onP.Value + onF.Value) * 0.5) : onP;
        }

        private static double ReferenceHalf(JointRecipeContext ctx, ScanJoint j)
        {
            // This is the same clamp as the half size in NewWork, but it uses part heights. A
            // missing height counts as 0, which gives the minimum of 400.
            double H(int? id) => id.HasValue && ctx.Parts.TryGetValue(id.Value, out var m) ? m.Height ?? 0 : 0;
            return Math.Max(400.0, Math.Min(1500.0, Math.Max(H(j.PrimaryId), H(j.SecondaryId)) + 300.0));
        }

        private static void AddTo(Dictionary<int, List<JointWork>> map, int id, JointWork w)
        {
            if (!map.TryGetValue(id, out var l)) map[id] = l = new List<JointWork>();
            l.Add(w);
        }

        private static double Distance(MemberAxes f, Vec3 p)
        {
            // The distance from the point to the axis segment combines how far the point lies
            // beyond either end of the axis with its two offsets across the axis. For example, a
            // point 30 past the end with dx = 40 and dy = 0 gives 50.
            var (off, dx, dy) = f.ToFrame(p);
            var a = off < 0 ? -off : off > f.Length ? off - f.Length : 0;
            return Math.Sqrt(a * a + dx * dx + dy * dy);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Structure
{
    // Which spots on an erection drawing are worth a close-up.
    //
    // The picks are worked out from the structure graph alone and need nothing from Tekla: the same
    // inputs give the same picks, so they can be checked against a unit test instead of a model.
    public static class ErectionDetailRules
    {
        public const string Base = "base";
        public const string Splice = "splice";
        public const string Node = "node";
        public const string Bracing = "bracing";
        public const string LevelChange = "levelChange";

        // "A node is a place where more than four members meet".
        public const int NodeMoreThan = 4;
        public const int DefaultMaxDetails = 8;
        public const int MaxMaxDetails = 30;

        // Two spots this close are one spot.
        public const double SamePlaceMm = 300;
        // Two braces cross where they come within CrossingToleranceMm of each other, at least
        // CrossingMinDegrees apart, and away from both ends of each: no nearer than CrossingEndShare
        // of the length and no nearer than CrossingEndMm.
        public const double CrossingToleranceMm = 150;
        public const double CrossingEndShare = 0.15;
        public const double CrossingEndMm = 300;
        public const double CrossingMinDegrees = 15;
        // A smaller step is left out.
        public const double LevelStepMinMm = 50;
        // A larger step is left out.
        public const double LevelStepMaxMm = 1500;
        // Ends of two level runs this close in plan can meet at a step; a member sloping no more
        // than LevelSlope counts as level.
        public const double LevelStepPlanMm = 600;
        public const double LevelSlope = 0.02;
        // Directions in a node's signature are rounded to this step.
        public const double DirectionStepDegrees = 5;

        // How large the drawing is cut at each spot: a node needs the most room, a base and a level
        // change a little more than the rest. Its radius is what the callout covers, its scale what
        // it is cut at.
        public static double RadiusOf(string kind)
        {
            switch (kind)
            {
                case Node:
                    return 600;
                case Base:
                case LevelChange:
                    return 500;
                default:
                    return 400;
            }
        }

        public static double ScaleOf(string kind) => kind == Node ? 15 : 10;

        // --- options ---

        public static readonly string[] KindOrder = { Base, Splice, Node, Bracing, LevelChange };

        // Input spellings. "all" is last; everything else is in KindOrder.
        public static readonly string[] OptionWords =
            { "bases", "splices", "nodes", "bracing", "levelChanges", "all" };

        public static List<string> ParseKinds(IReadOnlyList<string> details)
        {
            var kinds = new List<string>();
            foreach (string raw in details ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(raw))
                    throw new ArgumentException("details contains an empty entry; use " + string.Join(", ", OptionWords) + ".");
                string word = OptionWords.FirstOrDefault(
                    w => string.Equals(w, raw.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("Invalid details '" + raw.Trim() + "'. Allowed values: " + string.Join(", ", OptionWords) + ".");
                if (word == "all")
                    return KindOrder.ToList();
                // OptionWords and KindOrder line up by index; "all" is the last word so it never
                // indexes KindOrder.
                string kind = KindOrder[Array.IndexOf(OptionWords, word)];
                if (!kinds.Contains(kind))
                    kinds.Add(kind);
            }
            // The result is in KindOrder and has no repeats, whatever the input order. Null or
            // empty input gives an empty list.
            return KindOrder.Where(kinds.Contains).ToList();
        }

        // Places the sheet does not show are dropped before they are folded, grouped and ranked,
        // so the cap is filled with places that are shown. The overload without `shown` keeps them all.
        public static List<ErectionDetailGroup> Plan(StructureGraph graph, ICollection<int> sheetMembers,
            IReadOnlyCollection<string> kinds, int maxDetails, Func<double[], string> where, out int groupsFound,
            int nodeMoreThan = NodeMoreThan)
            => Plan(graph, sheetMembers, kinds, maxDetails, where, null, out groupsFound, out _, nodeMoreThan);

        public static List<ErectionDetailGroup> Plan(StructureGraph graph, ICollection<int> sheetMembers,
            IReadOnlyCollection<string> kinds, int maxDetails, Func<double[], string> where,
            Func<double[], bool> shown, out int groupsFound, out int notShown, int nodeMoreThan = NodeMoreThan)
        {
            List<ErectionDetailPlace> places = FindPlaces(graph, sheetMembers, kinds, where, nodeMoreThan);
            notShown = 0;
            if (shown != null)
            {
                int found = places.Count;
                // Places are filtered before Dedupe, so a hidden place cannot take in a shown one
                // nearby.
                places = places.Where(p => shown(p.Point)).ToList();
                notShown = found - places.Count;
            }
            List<ErectionDetailGroup> grouped = GroupPlaces(Dedupe(places));
            // groupsFound counts every group before the cap, so callers can tell how many were
            // cut.
            groupsFound = grouped.Count;
            return Rank(grouped, maxDetails);
        }

        public static List<ErectionDetailPlace> FindPlaces(StructureGraph graph, ICollection<int> sheetMembers,
            IReadOnlyCollection<string> kinds, Func<double[], string> where = null,
            int nodeMoreThan = NodeMoreThan)
        {
            bool inSheet(int id) => sheetMembers == null || sheetMembers.Contains(id);
            StructureNode member(int id) => graph.Nodes.TryGetValue(id, out StructureNode n)
                && n.Kind == "member" ? n : null;
            string at(double[] p, string a) => string.IsNullOrWhiteSpace(a)
                ? where?.Invoke(p) ?? Mm(p)
                : a;
            var places = new List<ErectionDetailPlace>();

            if (kinds.Contains(Base))
                foreach (StructureEdge e in graph.Edges.Where(e => e.Target == 0 && e.Type == "column base"))
                {
                    StructureNode column = member(e.Source);
                    if (column == null || !inSheet(column.Id)) continue;
                    // A blank anchor summary is treated as none, so the title and signature do not
                    // get an empty ", ".
                    string anchors = e.Base?.Summary is string an && an.Length > 0 ? an : null;
                    places.Add(new ErectionDetailPlace
                    {
                        Kind = Base,
                        Point = Copy(e.Point),
                        Members = new List<int> { column.Id },
                        At = at(e.Point, e.At),
                        Title = "column base " + column.Profile + (anchors == null ? "" : ", " + anchors),
                        Why = "column base: what is set on the foundation" + (e.Base is BaseFixityInfo b ? " (" + b.Fixity + ")" : " (no base plate measured)"),
                        Signature = Join(Base, column.Profile, anchors ?? "", Components(e)),
                        Direction = Direction(column) ?? new double[] { 0, 0, 1 },
                    });
                }

            if (kinds.Contains(Splice))
                foreach (StructureEdge e in graph.Edges.Where(e => e.Relation == "spliced"))
                {
                    StructureNode source = member(e.Source), target = member(e.Target);
                    if (source == null || target == null)
                        continue;
                    // A splice is kept when either member is on the sheet.
                    if (!inSheet(source.Id) && !inSheet(target.Id))
                        continue;
                    // Two members meeting at more than three degrees are seen square to the plane
                    // they lie in; members in line are seen across their own length.
                    double[] a = Direction(source), b = Direction(target);
                    // The angle is undirected, so members pointing end to end at each other read
                    // as 0 degrees rather than 180.
                    double pitches = a == null || b == null ? 0 : AngleDegrees(a, b, true);
                    // Two beam-like members meeting at an angle are an apex splice; anything else is
                    // named by the edge's own type.
                    string premise = StructureRoles.IsBeamLike(source.Role) && StructureRoles.IsBeamLike(target.Role)
                        && pitches > 3 ? "apex splice" : e.Type.Replace(" or corner", "");
                    if (premise.Length == 0)
                        premise = Splice;
                    string profiles = Profiles(new[] { source, target });
                    places.Add(new ErectionDetailPlace
                    {
                        Kind = Splice,
                        Point = Copy(e.Point),
                        Members = new List<int> { source.Id, target.Id },
                        At = at(e.Point, e.At),
                        Title = premise + " " + profiles,
                        Why = premise == "apex splice"
                            ? FormattableString.Invariant($"apex splice: two members meet end to end at {pitches:0} degrees and are joined on site")
                            : "splice: two members in line joined on site",
                        Signature = Join(Splice, premise, profiles, Components(e), Joining(e)),
                        Direction = a ?? b,
                        PlaneNormal = pitches > 3 && a != null && b != null ? Normal(a, b) : null,
                    });
                }

            if (kinds.Contains(Node))
                places.AddRange(Nodes(graph, inSheet, at, nodeMoreThan));

            if (kinds.Contains(Bracing))
                places.AddRange(Crossings(graph, inSheet, at));

            if (kinds.Contains(LevelChange))
                places.AddRange(LevelChanges(graph, inSheet, at));

            return places;
        }

        // A node is a place where more than four members meet. Edge points within SamePlaceMm of a
        // joint already found belong to that joint; rods, fly braces, detail edges and fixedTo edges
        // do not count. A node with a column in it is seen along the column; one without is seen
        // square to the plane its members share, when they share one.
        private static IEnumerable<ErectionDetailPlace> Nodes(StructureGraph graph, Func<int, bool> inSheet,
            Func<double[], string, string> place, int moreThan)
        {
            bool cares(StructureEdge e) => e.Kind != "detail" && e.Relation != "fixedTo";
            var joints = new List<(double[] Point, List<StructureEdge> Edges, HashSet<int> IntoIt)>();
            foreach (StructureEdge e in graph.Edges.Where(cares))
            {
                // Distinct keeps a self-edge from counting its member twice. Id 0 is left out, and
                // so are rods, fly braces and anything that is not a member.
                List<int> ids = new[] { e.Source, e.Target }.Distinct().Where(id => Counts(graph, id)).ToList();
                if (ids.Count == 0)
                    continue;
                (double[] Point, List<StructureEdge> Edges, HashSet<int> IntoIt) joint
                    = joints.FirstOrDefault(c => Distance(c.Point, e.Point) <= SamePlaceMm);
                // For a value tuple, FirstOrDefault gives default when nothing matches, and a null
                // Edges list marks that no joint was found.
                if (joint.Edges == null)
                    joints.Add(joint = (Copy(e.Point), new List<StructureEdge>(), new HashSet<int>()));
                joint.Edges.Add(e);
                joint.IntoIt.UnionWith(ids);
            }
            foreach ((double[] Point, List<StructureEdge> Edges, HashSet<int> IntoIt) joint in joints)
            {
                // A joint needs strictly more than moreThan members: with the default 4, five
                // members are needed. At least one of them must be on the sheet.
                if (joint.IntoIt.Count <= moreThan || !joint.IntoIt.Any(inSheet))
                    continue;
                List<StructureNode> members = joint.IntoIt.OrderBy(i => i).Select(i => graph.Nodes[i]).ToList();
                var fallback = new double[3];
                foreach (StructureEdge e in joint.Edges)
                    for (int i = 0; i < 3; i++)
                        fallback[i] += e.Point[i] / joint.Edges.Count;

                StructureNode column = members.FirstOrDefault(m => m.BaseRole == "column" || m.Role == "column");
                List<double[]> directions = members.Select(Direction).Where(d => d != null).ToList();
                // Only a node without a column looks for a common plane; a column node is seen
                // along the column.
                double[] plane = column == null ? CommonPlane(directions) : null;
                List<string> trusses = members.Select(m => m.Truss).Distinct().ToList();
                string truss = trusses.Count == 1 ? trusses[0] : null;
                string mix = Mix(members);
                string junction = joint.Edges.Select(e => e.At).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
                yield return new ErectionDetailPlace
                {
                    Kind = Node,
                    Point = fallback,
                    Members = joint.IntoIt.OrderBy(i => i).ToList(),
                    At = place(fallback, junction),
                    Title = "node of " + members.Count + " members (" + mix + ")",
                    Why = members.Count + " members meet at one point (more than " + moreThan + ")"
                        + (truss == null ? "" : ", in truss " + truss),
                    Signature = Join(Node, mix,
                        string.Join(",", joint.Edges.Select(e => e.Type).Distinct().OrderBy(t => t, StringComparer.Ordinal)),
                        string.Join(",", joint.Edges.SelectMany(e => e.Components).Distinct().OrderBy(c => c, StringComparer.Ordinal)),
                        Directions(members, fallback)),
                    Direction = column != null ? Direction(column) ?? new double[] { 0, 0, 1 } : null,
                    PlaneNormal = plane,
                };
            }
        }

        private static bool Counts(StructureGraph graph, int id)
            => id != 0 && graph.Nodes.TryGetValue(id, out StructureNode n) && n.Kind == "member"
                && n.Role != "rod" && n.Role != "fly brace";

        // --- places: kinds 4-5 ---

        // One place per pair of braces that really cross: at least one of them on the sheet, their
        // boxes near, at least CrossingMinDegrees apart, their closest points within
        // CrossingToleranceMm of each other and away from both ends of each brace. Whether an edge
        // joins the two is part of the signature.
        private static IEnumerable<ErectionDetailPlace> Crossings(StructureGraph graph, Func<int, bool> inSheet,
            Func<double[], string, string> place)
        {
            List<StructureNode> braces = graph.Members
                .Where(m => StructureRoles.IsBraceLike(m.Role) && m.Start is { Length: 3 } && m.End is { Length: 3 })
                .OrderBy(m => m.Id).ToList();
            // Edges are keyed by their unordered member pair, so an edge in either direction marks
            // the pair as joined.
            Dictionary<(int, int), List<StructureEdge>> joined = graph.Edges
                .GroupBy(e => (Math.Min(e.Source, e.Target), Math.Max(e.Source, e.Target)))
                .ToDictionary(g => g.Key, g => g.ToList());
            // Braces are compared in 3D, while level runs are compared in plan only, using two
            // axes.
            List<int>[] near = NearPairs(braces, CrossingToleranceMm, 3);
            for (int i = 0; i < braces.Count; i++)
                foreach (int j in near[i])
                {
                    StructureNode a = braces[i], b = braces[j];
                    if (!inSheet(a.Id) && !inSheet(b.Id))
                        continue;
                    if (!BoxesNear(a, b, CrossingToleranceMm))
                        continue;
                    double[] da = Unit(Sub(a.End, a.Start)), db = Unit(Sub(b.End, b.Start));
                    if (da == null || db == null || AngleDegrees(da, db, true) < CrossingMinDegrees)
                        continue;
                    (double s, double u, double[] pa, double[] pb) = ClosestPoints(a.Start, a.End, b.Start, b.End);
                    if (Distance(pa, pb) > CrossingToleranceMm || !AwayFromEnds(a, s) || !AwayFromEnds(b, u))
                        continue;
                    var point = new[] { (pa[0] + pb[0]) / 2, (pa[1] + pb[1]) / 2, (pa[2] + pb[2]) / 2 };
                    bool joinedUp = joined.TryGetValue((Math.Min(a.Id, b.Id), Math.Max(a.Id, b.Id)), out List<StructureEdge> edges);
                    string profiles = Profiles(new[] { a, b });
                    yield return new ErectionDetailPlace
                    {
                        Kind = Bracing,
                        Point = point,
                        Members = new List<int> { a.Id, b.Id },
                        At = place(point, null),
                        Title = "X bracing crossing " + profiles,
                        Why = joinedUp
                            ? "X bracing: two braces cross and are joined there"
                            : "X bracing: two braces cross; nothing joins them in the model (they pass each other)",
                        Signature = Join(Bracing, profiles,
                            joinedUp ? "joined:" + string.Join(";", edges.Select(e => Components(e) + "/" + Joining(e)).OrderBy(t => t, StringComparer.Ordinal))
                                : "passing"),
                        // The crossing is seen square to the plane of the two braces.
                        PlaneNormal = Normal(da, db),
                    };
                }
        }

        // A level change is where two level beam runs, parallel in plan, meet end to end within
        // LevelStepPlanMm of each other and step by more than LevelStepMinMm and no more than
        // LevelStepMaxMm. Each pair of runs is reported once.
        private static IEnumerable<ErectionDetailPlace> LevelChanges(StructureGraph graph,
            Func<int, bool> inSheet, Func<double[], string, string> place)
        {
            List<StructureNode> level = graph.Members
                .Where(m => (StructureRoles.IsBeamLike(m.Role) || m.BaseRole == "beam")
                    && m.Start is { Length: 3 } && m.End is { Length: 3 } && IsLevel(m))
                .OrderBy(m => m.Id).ToList();
            HashSet<(int, int)> seen = new HashSet<(int, int)>();
            double[][] units = level.Select(PlanUnit).ToArray();
            List<int>[] near = NearPairs(level, LevelStepPlanMm, 2);
            for (int i = 0; i < level.Count; i++)
                foreach (int j in near[i])
                {
                    StructureNode a = level[i], b = level[j];
                    if (!inSheet(a.Id) && !inSheet(b.Id)) continue;
                    double[] da = units[i], db = units[j];
                    // The plan cross product is the sine of the angle between the runs, so runs
                    // more than 5 degrees apart in plan are not parallel. Opposite directions
                    // still count as parallel.
                    if (da == null || db == null || Math.Abs(da[0] * db[1] - da[1] * db[0]) > Math.Sin(5 * Math.PI / 180))
                        continue;
                    foreach (double[] ea in new[] { a.Start, a.End })
                        foreach (double[] eb in new[] { b.Start, b.End })
                        {
                            double end = Math.Sqrt(Sq(ea[0] - eb[0]) + Sq(ea[1] - eb[1]));
                            // TopZ is used when it is known, and otherwise the end's own z. Both
                            // runs are level, so either end gives nearly the same height.
                            double low = a.TopZ ?? ea[2], high = b.TopZ ?? eb[2];
                            double step = Math.Abs(low - high);
                            // The test is strict on the low side and inclusive on the high side: a
                            // 50 mm step is left out, a 1500 mm step is kept.
                            if (end > LevelStepPlanMm || step <= LevelStepMinMm || step > LevelStepMaxMm)
                                continue;
                            var farA = ea == a.Start ? a.End : a.Start;
                            var farB = eb == b.Start ? b.End : b.Start;
                            // The two ends must lie on one line in plan, and the two runs must lead
                            // away from each other along it.
                            double offLine = Math.Abs((ea[0] - eb[0]) * da[1] - (ea[1] - eb[1]) * da[0]);
                            double alongA = (farA[0] - ea[0]) * da[0] + (farA[1] - ea[1]) * da[1];
                            double alongB = (farB[0] - eb[0]) * da[0] + (farB[1] - eb[1]) * da[1];
                            // alongA times alongB is negative only when the far ends lie on
                            // opposite sides of the meeting point, that is, the runs lead away
                            // from each other. Runs that overlap or point the same way are
                            // dropped. An offset over 100 mm from da's line also drops the pair.
                            if (offLine > 100 || alongA * alongB >= 0)
                                continue;
                            // Only the first end pair of a run pair that meets the test gives a
                            // place; the other end pairs are skipped. The key is (i-order id,
                            // j-order id), so a and b never swap.
                            if (!seen.Add((a.Id, b.Id))) continue;
                            StructureNode below = low <= high ? a : b, above = below == a ? b : a;
                            var point = new[] { (ea[0] + eb[0]) / 2, (ea[1] + eb[1]) / 2, (Math.Min(low, high) + Math.Max(low, high)) / 2 };
                            string profiles = Profiles(new[] { a, b });
                            string member = StructureRoles.IsBeamLike(a.Role) ? a.Role : "member";
                            // The step is rounded to 10 mm for the title and the signature, so
                            // steps of 1204 and 1196 both read 1200 and group together.
                            double drawn = Math.Round(step / 10) * 10;
                            yield return new ErectionDetailPlace
                            {
                                Kind = LevelChange,
                                Point = point,
                                Members = new List<int> { a.Id, b.Id },
                                At = place(point, null),
                                Title = FormattableString.Invariant($"level change of {drawn:0} mm, {profiles}"),
                                Why = "the " + member + " line steps from " + GridLocator.Metres(Math.Min(low, high))
                                    + " (" + below.Profile + ") to " + GridLocator.Metres(Math.Max(low, high))
                                    + " (" + above.Profile + ")",
                                Signature = Join(LevelChange, profiles, drawn.ToString("0", CultureInfo.InvariantCulture)),
                                Direction = new[] { da[0], da[1], 0.0 },
                            };
                        }
                }
        }

        private static bool IsLevel(StructureNode m)
        {
            double[] d = Sub(m.End, m.Start);
            double flat = Math.Sqrt(Sq(d[0]) + Sq(d[1]));
            // A member must run at least 1 mm in plan, which leaves vertical members out. A rise
            // of up to 2% of its plan length still counts as level: for 5000 mm in plan, up to 100
            // mm.
            return flat > 1 && Math.Abs(d[2]) <= LevelSlope * flat;
        }

        private static double[] PlanUnit(StructureNode m)
        {
            double[] d = Sub(m.End, m.Start);
            double flat = Math.Sqrt(Sq(d[0]) + Sq(d[1]));
            // A member under 1 mm long in plan has no plan direction, and the level-change loop
            // skips it.
            return flat < 1 ? null : new[] { d[0] / flat, d[1] / flat };
        }

        // A point on a brace is away from its ends when it lies at least CrossingEndShare of the
        // length, and at least CrossingEndMm, from either end.
        private static bool AwayFromEnds(StructureNode m, double share)
        {
            double length = Distance(m.Start, m.End);
            // The distance to the nearer end, taking share as a fraction of the length from Start.
            double clear = Math.Min(share, 1 - share) * length;
            // The share window of 0.15 to 0.85 and the CrossingEndMm clearance both have to hold.
            // For a 1500 mm brace crossed at share 0.2, the clearance is 300 mm and it passes; at
            // share 0.15 the clearance is 225 mm and it fails.
            return share >= CrossingEndShare && share <= 0.85 && clear >= CrossingEndMm;
        }

        // For each item, the higher indexes of the items whose boxes, widened by gap, overlap its
        // own on each of the first dims axes, ascending. The items are scanned in order of their
        // lowest x so the scan can stop early.
        internal static List<int>[] NearPairs(List<StructureNode> items, double gap, int dims)
        {
            int count = items.Count;
            var near = new List<int>[count];
            var lo = new double[count, 3];
            var hi = new double[count, 3];
            for (int i = 0; i < count; i++)
            {
                near[i] = new List<int>();
                for (int d = 0; d < 3; d++)
                {
                    lo[i, d] = Math.Min(items[i].Start[d], items[i].End[d]);
                    hi[i, d] = Math.Max(items[i].Start[d], items[i].End[d]);
                }
            }
            // Because the items are sorted by lowest x, once one starts beyond a's highest x plus
            // gap, every later one does too, so the inner loop can break.
            int[] by = Enumerable.Range(0, count).OrderBy(i => lo[i, 0]).ToArray();
            for (int x = 0; x < count; x++)
            {
                int a = by[x];
                for (int y = x + 1; y < count; y++)
                {
                    int b = by[y];
                    // This break relies on the order of `by`; change the sort key and the early
                    // stop drops real pairs.
                    if (lo[b, 0] > hi[a, 0] + gap)
                        break;
                    bool touching = true;
                    for (int d = 0; d < dims && touching; d++)
                        touching = lo[a, d] <= hi[b, d] + gap && lo[b, d] <= hi[a, d] + gap;
                    if (touching)
                        near[Math.Min(a, b)].Add(Math.Max(a, b));
                }
            }
            foreach (List<int> list in near)
                list.Sort();
            return near;
        }

        private static bool BoxesNear(StructureNode a, StructureNode b, double gap)
        {
            for (int i = 0; i < 3; i++)
            {
                double lowA = Math.Min(a.Start[i], a.End[i]), highA = Math.Max(a.Start[i], a.End[i]);
                double lowB = Math.Min(b.Start[i], b.End[i]), highB = Math.Max(b.Start[i], b.End[i]);
                if (lowA > highB + gap || lowB > highA + gap)
                    return false;
            }
            return true;
        }

        // --- selection ---

        // Places within SamePlaceMm of a place already kept are folded into it, kinds taken in
        // KindOrder. A place of another kind or with other members adds its title, members and
        // signature to the kept one; the same place reported twice is dropped.
        public static List<ErectionDetailPlace> Dedupe(IEnumerable<ErectionDetailPlace> places)
        {
            var kept = new List<ErectionDetailPlace>();
            var folded = new Dictionary<ErectionDetailPlace, SortedSet<string>>();
            // OrderBy is stable, so within a kind the input order is kept. An earlier kind in
            // KindOrder always becomes the kept place: a base beats a node at the same spot.
            foreach (ErectionDetailPlace p in places.OrderBy(p => Array.IndexOf(KindOrder, p.Kind)))
            {
                ErectionDetailPlace existing = kept.FirstOrDefault(
                    k => Distance(k.Point, p.Point) <= SamePlaceMm);
                if (existing == null)
                    kept.Add(p);
                else if (existing.Kind != p.Kind || !existing.Members.SequenceEqual(p.Members))
                {
                    existing.Why += "; also: " + p.Title;
                    existing.Members = existing.Members.Union(p.Members).ToList();
                    if (!folded.TryGetValue(existing, out SortedSet<string> signatures))
                        folded[existing] = signatures = new SortedSet<string>(StringComparer.Ordinal);
                    // The signatures are taken from the places folded in, not from the kept one.
                    signatures.Add(p.Signature);
                }
            }
            foreach (KeyValuePair<ErectionDetailPlace, SortedSet<string>> f in folded)
                f.Key.Signature += "+also:" + string.Join("+", f.Value);
            return kept;
        }

        // Places with the same signature are one detail. A group lists its places by where-text,
        // then by coordinates.
        public static List<ErectionDetailGroup> GroupPlaces(IEnumerable<ErectionDetailPlace> places)
        {
            return places.GroupBy(p => p.Signature, StringComparer.Ordinal)
                .Select(g =>
                {
                    List<ErectionDetailPlace> members = g
                        .OrderBy(p => p.At, StringComparer.Ordinal)
                        .ThenBy(p => p.Point[0]).ThenBy(p => p.Point[1]).ThenBy(p => p.Point[2])
                        .ToList();
                    // The group takes its kind and title from its first place after sorting, so
                    // they follow the At text order.
                    return new ErectionDetailGroup { Kind = members[0].Kind, Title = members[0].Title, Places = members };
                })
                .ToList();
        }

        // Within each kind the group with the most places comes first, then the one drawing the
        // most members, then by title. Kinds take turns in KindOrder, one group each, until the cap.
        public static List<ErectionDetailGroup> Rank(IReadOnlyList<ErectionDetailGroup> groups, int max)
        {
            var queues = KindOrder.Select(k => new Queue<ErectionDetailGroup>(
                groups.Where(g => g.Kind == k)
                    .OrderByDescending(g => g.Places.Count).ThenByDescending(g => g.Drawn.Members.Count)
                    .ThenBy(g => g.Title, StringComparer.Ordinal))).ToList();
            var chosen = new List<ErectionDetailGroup>();
            // Each round gives every kind with groups left one pick, in KindOrder. With a cap of 3
            // and five kinds all filled, only base, splice and node are picked. A cap of zero or
            // less picks nothing.
            while (chosen.Count < max && queues.Any(q => q.Count > 0))
                foreach (Queue<ErectionDetailGroup> q in queues)
                    if (q.Count > 0 && chosen.Count < max)
                        chosen.Add(q.Dequeue());
            return chosen;
        }

        // --- views ---

        // The view a detail is cut from, chosen on geometry alone among the views that contain the
        // place and are not 3D views (Tekla cuts no detail from one). A place with a plane is best
        // seen square to it; any other place across its direction (vertical when it has none),
        // preferring level viewing directions. Plans and elevations score a little higher.
        public static ErectionViewCandidate ChooseView(ErectionDetailPlace place,
            IReadOnlyList<ErectionViewCandidate> views, out string reason)
        {
            ErectionViewCandidate best = null;
            double bestScore = double.MinValue;
            foreach (ErectionViewCandidate v in views)
            {
                if (!v.Contains || v.Kind == "3d")
                    continue;
                double[] normal = Unit(v.Normal);
                if (normal == null)
                    continue;
                double score;
                if (place.PlaneNormal != null)
                {
                    // Score is the absolute cosine between the view normal and the plane normal: 1
                    // when the view looks square onto the plane.
                    score = Math.Abs(Dot(normal, place.PlaneNormal));
                }
                else
                {
                    double[] lengthwise = place.Direction ?? new double[] { 0, 0, 1 };
                    // Looking across the direction scores up to 1, and a level view direction adds
                    // up to 0.5. A vertical place seen from a level side view scores 1.5, and from
                    // above it scores 0.
                    score = 1.0 - Math.Abs(Dot(normal, lengthwise))
                        + 0.5 * (1.0 - Math.Abs(normal[2]));
                }
                const double relationWeight = 0.25;
                if (v.Kind is "plan" or "elevation")
                    score += relationWeight;
                // The new score must beat the best by more than 1e-9, so in a tie the first view
                // listed stays.
                if (score > bestScore + 1e-9)
                {
                    best = v;
                    bestScore = score;
                }
            }
            // A null reason means a view was found. Otherwise the reason says whether only 3D
            // views, or no views at all, contain the place.
            reason = best != null
                ? null
                : (views.Any(v => v.Contains)
                    ? "only a 3D view shows this place; Tekla cuts no detail from a 3D view"
                    : "no view of the sheet shows this place");
            return best;
        }

        // --- helpers ---

        private static string Join(params string[] parts) => string.Join("|", parts);
        private static string Components(StructureEdge e)
            => string.Join(",", e.Components.OrderBy(c => c, StringComparer.Ordinal));
        internal static string Joining(StructureEdge e)
            => string.Format(CultureInfo.InvariantCulture, "{0}bg {1}b {2}w {3}", e.BoltGroups, e.Bolts, e.Welds, e.Connection)
               + (string.IsNullOrEmpty(e.RecipeSignature) ? "" : " r:" + e.RecipeSignature);
        internal static string Directions(IEnumerable<StructureNode> members, double[] node)
        {
            var dirs = new List<string>();
            foreach (StructureNode m in members)
            {
                if (!(m.Start is { Length: 3 } && m.End is { Length: 3 }))
                { dirs.Add("?"); continue; }
                double[] s = m.Start, e = m.End;
                double ds = Distance(s, node), de = Distance(e, node);
                // LevelStepPlanMm is used here as the reach: a member with an end within 600 mm of
                // the node is an arm, written "a" and pointing away from the node. Otherwise it
                // runs through the node and is written "l", a line whose two senses are the same.
                bool isEnd = Math.Min(ds, de) <= LevelStepPlanMm;
                double[] d = Unit(isEnd ? (ds <= de ? Sub(e, s) : Sub(s, e)) : Sub(e, s));
                if (d == null) { dirs.Add("?"); continue; }
                dirs.Add((isEnd ? "a" : "l") + Rounded(d, !isEnd));
            }
            return string.Join(",", dirs.OrderBy(w => w, StringComparer.Ordinal));
        }
        private static string Rounded(double[] d, bool line)
        {
            double elevation = SnapDegrees(Math.Asin(Math.Max(-1, Math.Min(1, d[2]))) * 180 / Math.PI);
            double azimuth = SnapDegrees(Math.Atan2(d[1], d[0]) * 180 / Math.PI);
            // A line is its directions both ways: east and west are the same line, and so are up and down it.
            if (line && (elevation < 0 || (elevation == 0 && (azimuth >= 180 || azimuth < 0))))
            {
                elevation = -elevation;
                azimuth += 180;
            }
            azimuth %= 360;
            if (azimuth < 0) azimuth += 360;
            // After the turn and the wrap, a level line is folded into the range from 0 up to 180,
            // so 200 becomes 20.
            if (line && elevation == 0 && azimuth >= 180)
                azimuth -= 180;
            // A vertical direction has no azimuth.
            if (Math.Abs(elevation) >= 90)
                azimuth = 0;
            // Adding zero turns a negative zero into positive zero, so "-0" never shows in the
            // text and both ways along a line give the same signature.
            elevation += 0; azimuth += 0;               // erase -0 ties between opposite ways round
            return azimuth.ToString("0", CultureInfo.InvariantCulture) + "e"
                + elevation.ToString("0", CultureInfo.InvariantCulture);
        }
        private static string Profiles(IEnumerable<StructureNode> members)
            => string.Join("/", members.Select(m => m.Profile).OrderBy(p => p, StringComparer.Ordinal));
        private static string Mix(IEnumerable<StructureNode> members)
            => string.Join(", ", members.GroupBy(m => m.Role + " " + m.Profile).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Count() == 1 ? g.Key : g.Count().ToString(CultureInfo.InvariantCulture) + " x " + g.Key));
        private static string Mm(double[] p) => FormattableString.Invariant(
            $"x {Math.Round(p[0]):0}, y {Math.Round(p[1]):0}, z {Math.Round(p[2]):0}");

        /// <summary>
        /// A point with fewer than three coordinates becomes the origin.
        /// </summary>
        private static double[] Copy(double[] p)
            => p.Length >= 3 ? new[] { p[0], p[1], p[2] } : new double[3];
        private static double[] Direction(StructureNode m)
        {
            if (m.Start is not { Length: 3 } || m.End is not { Length: 3 })
                return null;
            return Unit(Sub(m.End, m.Start));
        }
        private static double[] CommonPlane(IReadOnlyList<double[]> directions)
        {
            double[] normal = null;
            for (int i = 0; i < directions.Count && normal == null; i++)
                for (int j = i + 1; j < directions.Count && normal == null; j++)
                    normal = Normal(directions[i], directions[j]);
            // Every direction must lie within 10 degrees of the plane. The first pair that is not
            // parallel sets the normal, so members that are all parallel give no plane.
            if (normal == null || !directions.All(d => Math.Abs(Dot(d, normal)) <= Math.Sin(10 * Math.PI / 180)))
                return null;
            return normal;
        }
        private static double[] Normal(double[] a, double[] b)
        {
            // Unit with a minimum of 0.05 gives null when the sine of the angle between a and b is
            // under 0.05, about 3 degrees, so nearly parallel members have no normal.
            return Unit(new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }, 0.05);
        }
        private static double AngleDegrees(double[] a, double[] b, bool undirected)
        {
            double cos = Dot(a, b);
            if (undirected)
                cos = Math.Abs(cos);
            return Math.Acos(Math.Max(-1, Math.Min(1, cos))) * 180 / Math.PI;
        }
        internal static (double S, double U, double[] A, double[] B) ClosestPoints(
            double[] p1, double[] q1, double[] p2, double[] q2)
        {
            double[] d1 = Sub(q1, p1), d2 = Sub(q2, p2), r = Sub(p1, p2);
            double a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
            double s, u;
            // A segment shorter than about 3e-5 mm is treated as a point, so no division by its
            // zero squared length happens.
            if (a < 1e-9 && e < 1e-9) s = u = 0;
            else if (a < 1e-9) { s = 0; u = Clamp(f / e); }
            else
            {
                double c = Dot(d1, r);
                if (e < 1e-9)
                { u = 0; s = Clamp(-c / a); }
                else
                {
                    // Parallel segments have no single closest pair; start from the first one's start.
                    double b = Dot(d1, d2), denom = a * e - b * b;
                    // When denom is near zero the two segments are parallel, and s is pinned to 0
                    // so the division cannot blow up; u then follows from s.
                    s = denom > 1e-9 ? Clamp((b * f - c * e) / denom) : 0;
                    u = (b * s + f) / e;
                    // Once u is clamped to an end of the second segment, s is worked out again
                    // against that end and clamped, which keeps both points on their segments.
                    if (u < 0) { u = 0; s = Clamp(-c / a); }
                    else if (u > 1) { u = 1; s = Clamp((b - c) / a); }
                }
            }
            return (s, u, Add(p1, d1, s), Add(p2, d2, u));
        }
        private static double Clamp(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
        private static double[] Add(double[] p, double[] d, double k)
            => new[] { p[0] + d[0] * k, p[1] + d[1] * k, p[2] + d[2] * k };
        private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        private static double Sq(double v) => v * v;
        private static double Distance(double[] a, double[] b)
            => Math.Sqrt(Sq(a[0] - b[0]) + Sq(a[1] - b[1]) + Sq((a.Length > 2 ? a[2] : 0) - (b.Length > 2 ? b[2] : 0)));
        private static double[] Unit(double[] v, double min = 1e-9)
        {
            double m = Math.Sqrt(Dot(v, v));
            return m < min ? null : new[] { v[0] / m, v[1] / m, v[2] / m };
        }
        // Rounds an angle to the nearest DirectionStepDegrees.
        internal static double SnapDegrees(double deg) => Math.Round(deg / DirectionStepDegrees) * DirectionStepDegrees;
    }
}

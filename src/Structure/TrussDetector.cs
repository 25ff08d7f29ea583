using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Finds the trusses in the structure graph from the members' geometry, assemblies and joints rather than their names.
    ///
    /// Straight members lying in one vertical plane are clustered when they share an assembly, are joined to one another,
    /// or run end to end with a plate between them. Each cluster is tried as a truss: its shallow members are sorted into
    /// top and bottom chords by which side of the cluster's profile they keep to, and the members between the chords become
    /// diagonals, verticals and end posts. Each truss found gets its shape, web pattern, span, depth, pitch, shop pieces,
    /// splices, bearings and the purlins it carries.
    /// </summary>
    public static class TrussDetector
    {
        /// <summary>
        /// A line whose plan length is below length × sin 10° is treated as upright, so anything
        /// within 10° of plumb counts as vertical.
        /// </summary>
        private static readonly double SinVertical = Math.Sin(10 * Math.PI / 180);
        /// <summary>
        /// Two plan directions count as parallel when the cross product of their unit vectors is at
        /// most sin 5°.
        /// </summary>
        private static readonly double SinParallel = Math.Sin(5 * Math.PI / 180);

        /// <summary>A member whose slope from level, in degrees, is greater than this is not a chord.</summary>
        public const double ChordMaxSlope = 30;

        /// <summary>How far a point may be off the truss's plane and still lie in it.</summary>
        public const double PlaneTolerance = 150;

        /// <summary>How close two members' ends must be to count as one run of a chord.</summary>
        public const double SpliceGap = 300;

        /// <summary>One centre line of the model.</summary>
        private sealed class Line
        {
            /// <summary>The slope from level, in degrees.</summary>
            public double Slope => Math.Atan2(Math.Abs(B[2] - A[2]), Math.Max(Plan, 1e-9)) * 180 / Math.PI;
            public int Id;
            public double[] A = new double[3], B = new double[3];
            public double Length, Plan, Dx, Dy;
            public bool Vertical;
            public double H;
            public string Key = string.Empty, Profile = string.Empty;
        }

        /// <summary>The vertical plane of a truss: <see cref="U"/> measures along it, <see cref="C"/> places it across.</summary>
        private sealed class Frame
        {
            public double Dx, Dy, C;
            public double U(double[] p) => Dx * p[0] + Dy * p[1];
            /// <summary>Whether <paramref name="p"/> lies in this plane, to the plane tolerance.</summary>
            public bool Holds(double[] p) => Math.Abs(-Dy * p[0] + Dx * p[1] - C) <= PlaneTolerance;

            /// <summary>
            /// A line's height at a point along the plane, or nothing where the line does not reach that far
            /// (give or take <paramref name="reach"/>).
            /// </summary>
            public double? ZAt(Line l, double u, double reach = 1)
            {
                var (a, b) = (U(l.A), U(l.B));
                // A line with under 1 mm of run along the plane has no usable height at a point,
                // so it returns nothing rather than dividing by a near-zero run.
                if (Math.Abs(b - a) < 1 || u < Math.Min(a, b) - reach || u > Math.Max(a, b) + reach) return null;
                // Clamping keeps the height between the end heights when the point lies within the
                // reach past an end, instead of extrapolating the slope.
                var t = Clamp((u - a) / (b - a), 0, 1);
                return l.A[2] + t * (l.B[2] - l.A[2]);
            }
        }

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>One truss found, with what is needed to name it and find its supports.</summary>
        private sealed class Candidate
        {
            public TrussInfo Truss = new TrussInfo();
            public Dictionary<int, string> Roles = new Dictionary<int, string>();
            public Dictionary<int, string> DetailRoles = new Dictionary<int, string>();
            public double[] Mid = new double[3];
            public Frame Frame = new Frame();
            public double[] Start = new double[3];
            public double TopHeight;
            public Func<double, double?> DepthAt = _ => null, TopAt = _ => null;
        }

        public static void Detect(StructureGraph graph, JointScan scan,
            IReadOnlyDictionary<int, LearnPart> parts, GridLocator grid,
            Func<int, int, double[], (int, string)?> plateToPlate)
        {
            // The straight lines, read from the members' end points.
            var lines = Lines(graph, scan, parts);
            // Fewer than three lines cannot form two chords and a web.
            if (lines.Count < 3) return;

            // Members of one assembly in one plane, and members joined to one another in one plane, belong together.
            var parent = lines.Keys.ToDictionary(i => i, i => i);
            int Find(int x)
            {
                // Path halving keeps the union-find trees shallow; each step points a node at its
                // grandparent.
                while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
                return x;
            }
            void Union(int a, int b) => parent[Find(a)] = Find(b);
            // Vertical lines never join clusters here; they are added later as uprights standing
            // in a truss's plane.
            foreach (var cluster in lines.Values.Where(l => !l.Vertical).GroupBy(l => l.Key).Where(g => g.Count() > 1))
            {
                var members = new List<Line>();
                foreach (var l in cluster.OrderBy(l => l.Id))
                {
                    // Within one assembly, each member joins the first earlier member coplanar
                    // with it, so one assembly can split into several planes.
                    var above = members.FirstOrDefault(p => Coplanar(p, l));
                    if (above == null) members.Add(l);
                    else Union(above.Id, l.Id);
                }
            }
            // Resting and crossing joints are left out so that a beam laid over a truss does not
            // merge into it.
            foreach (var e in graph.Edges.Where(e => e.SecondaryId.HasValue && e.Connected
                                                     && e.Type is not ("resting on" or "crossing")))
                if (lines.TryGetValue(e.PrimaryId, out var a) && lines.TryGetValue(e.SecondaryId.Value, out var b)
                    && !a.Vertical && !b.Vertical && Coplanar(a, b))
                    Union(a.Id, b.Id);

            // The straight lines' ends, by the cell they sit in. Members of different assemblies that run end to end
            // in one plane with a plate between them belong together too.
            var reach = new Dictionary<(long, long, long), List<Line>>();
            foreach (var l in lines.Values.Where(l => !l.Vertical))
                foreach (var p in new double[][] { l.A, l.B })
                {
                    var g = Cell(p);
                    if (!reach.TryGetValue(g, out var list)) reach[g] = list = new List<Line>();
                    list.Add(l);
                }
            var adjacent = new HashSet<(int, int)>();
            foreach (var l in lines.Values.Where(l => !l.Vertical).OrderBy(l => l.Id))
                foreach (var p in new double[][] { l.A, l.B })
                {
                    var (x, y, z) = Cell(p);
                    for (var i = -1; i <= 1; i++)
                        for (var j = -1; j <= 1; j++)
                            for (var k = -1; k <= 1; k++)
                                if (reach.TryGetValue((x + i, y + j, z + k), out var ends))
                                    foreach (var o in ends.Where(o => o.Id > l.Id && o.Key != l.Key && Find(o.Id) != Find(l.Id)))
                                        if (adjacent.Add((l.Id, o.Id)) && EndToEnd(l, o) && Coplanar(l, o))
                                            if (plateToPlate(l.Id, o.Id, NearestEnds(l, o)) is not null)
                                                Union(l.Id, o.Id);
                }

            // Try each cluster of two or more members as a truss.
            var candidates = new List<Candidate>();
            // Webs taken by one truss are shared with later tries, so an upright between two
            // trusses goes to the first one tried, in order of least member id.
            var taken = new HashSet<int>();
            foreach (var cluster in lines.Values.Where(l => !l.Vertical)
                .GroupBy(l => Find(l.Id)).Where(g => g.Count() >= 2).OrderBy(g => g.Min(l => l.Id)))
            {
                var truss = TryTruss(cluster.OrderBy(l => l.Id).ToList(), lines, graph, scan, parts, grid, plateToPlate, taken);
                if (truss is not null) candidates.Add(truss);
            }
            if (candidates.Count == 0) return;

            // Number the trusses in grid order and give their members their roles.
            var inv = CultureInfo.InvariantCulture;
            // Trusses on a grid line come first, then by grid index and grid family, then by
            // position rounded to 100 mm, so the numbering is stable for near-equal midpoints.
            var placed = candidates.OrderBy(t => t.Truss.GridLine == null ? 1 : 0)
                              .ThenBy(t => grid.IndexFor(t.Mid[0], t.Mid[1]))
                              .ThenBy(t => t.Truss.GridLine == null ? 9 : grid.For(t.Mid[0], t.Mid[1]).FamilyOf(t.Truss.GridLine))
                              .ThenBy(t => Math.Round(t.Mid[1] / 100)).ThenBy(t => Math.Round(t.Mid[0] / 100)).ToList();
            var memberOf = new Dictionary<int, TrussInfo>();
            for (var i = 0; i < placed.Count; i++)
            {
                var (t, roles, detailRoles) = (placed[i].Truss, placed[i].Roles, placed[i].DetailRoles);
                // Keys run T1, T2 … in that order; the name adds the grid line or says it is off
                // the grid.
                t.Key = "T" + (i + 1).ToString(inv);
                t.Name = NameOf(t);
                foreach (var pair in roles)
                {
                    var node = graph.Nodes[pair.Key];
                    node.Role = pair.Value;
                    node.Truss = t.Name;
                    memberOf[pair.Key] = t;
                }
                foreach (var pair in detailRoles) graph.TrussDetailRoles[pair.Key] = pair.Value;
                graph.Trusses.Add(t);
            }

            // Joints between members of one truss are tagged as inside it.
            foreach (var e in graph.Edges.Where(e => e.SecondaryId != null && e.Relation != "spliced"))
                if (memberOf.TryGetValue(e.Source, out var a) && memberOf.TryGetValue(e.Target, out var b) && ReferenceEquals(a, b))
                    e.Relation = "withinTruss";

            // Supports runs after all trusses are placed, because it needs every truss's members
            // in memberOf to tell a purlin from a member of another truss.
            foreach (var candidate in placed) Supports(candidate, graph, memberOf, grid);
            foreach (var t in graph.Trusses) t.Description = Describe(t);
            graph.Notes.Add(graph.Trusses.Count.ToString(inv) + " truss(es) were read from the members' plane, assemblies and joints (not their names): their members are named top chord, bottom chord, truss vertical, truss diagonal and truss end post, and the joints inside a truss are followed both ways by supports and affectedBy.");
        }

        /// <summary>The truss's name: its key, and the grid line it stands on or that it is off the grid.</summary>
        private static string NameOf(TrussInfo t) => t.Key + (t.GridLine != null ? " on grid " + t.GridLine : " off the grid lines");

        /// <summary>The cell of side <see cref="SpliceGap"/> a point falls in.</summary>
        internal static (long, long, long) Cell(double[] p) =>
            ((long)Math.Floor(p[0] / SpliceGap), (long)Math.Floor(p[1] / SpliceGap), (long)Math.Floor(p[2] / SpliceGap));

        /// <summary>
        /// The straight lines of the graph's members, other than rods, from the joint scan's end points where it has them
        /// and the node's own otherwise.
        /// </summary>
        private static Dictionary<int, Line> Lines(StructureGraph graph, JointScan scan, IReadOnlyDictionary<int, LearnPart> parts)
        {
            // A member scanned more than once keeps its first scan entry.
            var scanned = scan.Members.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());
            var lines = new Dictionary<int, Line>();
            foreach (var node in graph.Members.Where(n => n.Role is not ("rod" or "rod brace")).OrderBy(n => n.Id))
            {
                double[] start = null, end = null; double h = 0;
                // Scanned end points and height take precedence over the node's own; a node read
                // without a scan has height 0 until the part fills it in.
                if (scanned.TryGetValue(node.Id, out var write) && write.Start is { Length: 3 } && write.End is { Length: 3 }) { start = write.Start; end = write.End; h = write.Height; }
                else if (node.Start is { Length: 3 } && node.End is { Length: 3 }) { start = node.Start; end = node.End; }
                parts.TryGetValue(node.Id, out var part);
                if (start == null || end == null) continue;
                if (h <= 0) h = part?.Height ?? 0;
                if (Make(node.Id, start, end, h, KeyOf(scan, node.Id), node.Profile) is { } line) lines[node.Id] = line;
            }
            return lines;
        }

        private static Line Make(int id, double[] a, double[] b, double h, string key, string profile)
        {
            var dx = b[0] - a[0]; var dy = b[1] - a[1]; var dz = b[2] - a[2];
            var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A member shorter than 1 mm has no direction and is left out.
            if (length < 1) return null;
            var plan = Math.Sqrt(dx * dx + dy * dy);
            return new Line
            {
                Id = id, A = a, B = b, Length = length, Plan = plan,
                Dx = plan > 1e-9 ? dx / plan : 0, Dy = plan > 1e-9 ? dy / plan : 0,
                Vertical = plan < length * SinVertical, H = h > 0 ? h : 100,
                Key = key, Profile = profile,
            };
        }

        /// <summary>The assembly a member belongs to: its assembly key, else its assembly's main part, else the member itself.</summary>
        private static string KeyOf(JointScan scan, int id)
        {
            if (scan.AssemblyKey.TryGetValue(id, out var key) && !string.IsNullOrWhiteSpace(key)) return key;
            // The prefixes keep an assembly key, a main part's id and a bare member id from
            // colliding as keys.
            if (scan.AssemblyMain.TryGetValue(id, out var main)) return "main " + main.ToString(CultureInfo.InvariantCulture);
            return "own " + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Whether two straight members run end to end along one line, so that joining them makes one longer chord rather than a corner.</summary>
        private static bool EndToEnd(Line a, Line b)
        {
            var dot = (a.B[0] - a.A[0]) * (b.B[0] - b.A[0]) + (a.B[1] - a.A[1]) * (b.B[1] - b.A[1]) + (a.B[2] - a.A[2]) * (b.B[2] - b.A[2]);
            // Directions may point either way; only the angle between the lines matters, and
            // anything over 5° apart is a corner, not a run.
            if (Math.Abs(dot / (a.Length * b.Length)) < Math.Cos(5 * Math.PI / 180)) return false;
            return new[] { (a.A, b.A), (a.A, b.B), (a.B, b.A), (a.B, b.B) }.Any(x => StructureGraphBuilder.Distance(x.Item1, x.Item2) <= SpliceGap);
        }

        private static double[] NearestEnds(Line a, Line b)
        {
            var (p, q) = new[] { (a.A, b.A), (a.A, b.B), (a.B, b.A), (a.B, b.B) }
                             .OrderBy(x => StructureGraphBuilder.Distance(x.Item1, x.Item2)).First();
            // The point returned is halfway between the two nearest ends, where a splice plate
            // would sit.
            return new[] { (p[0] + q[0]) / 2, (p[1] + q[1]) / 2, (p[2] + q[2]) / 2 };
        }

        /// <summary>Whether two non-vertical lines lie in one vertical plane.</summary>
        private static bool Coplanar(Line a, Line b)
        {
            // Both of b's ends must lie within 150 mm of a's plane, measured across a's plan
            // direction.
            if (a.Vertical || b.Vertical || Math.Abs(a.Dx * b.Dy - a.Dy * b.Dx) > SinParallel) return false;
            var c = -a.Dy * a.A[0] + a.Dx * a.A[1];
            return Math.Abs(-a.Dy * b.A[0] + a.Dx * b.A[1] - c) <= PlaneTolerance
                   && Math.Abs(-a.Dy * b.B[0] + a.Dx * b.B[1] - c) <= PlaneTolerance;
        }

        /// <summary>
        /// Builds one truss from a cluster of members in one plane: its chords, the webs between them and the short
        /// detail webs, or nothing when the members do not make up a truss.
        /// </summary>
        private static Candidate TryTruss(List<Line> cluster, Dictionary<int, Line> lines, StructureGraph graph, JointScan scan,
                                          IReadOnlyDictionary<int, LearnPart> parts, GridLocator grid,
                                          Func<int, int, double[], (int, string)?> plateToPlate, HashSet<int> taken)
        {
            // The member with the longest plan run fixes the plane, ties going to the least id, so
            // the frame is the same whatever the cluster's order.
            var key = cluster.OrderByDescending(l => l.Plan).ThenBy(l => l.Id).First();
            // The direction is turned to point toward positive x, or positive y when it runs along
            // y, so distances along the plane increase the same way for every truss.
            var (c, d) = key.Dx > 1e-9 || (Math.Abs(key.Dx) <= 1e-9 && key.Dy > 0) ? (key.Dx, key.Dy) : (-key.Dx, -key.Dy);
            var frame = new Frame { Dx = c, Dy = d, C = -d * key.A[0] + c * key.A[1] };

            // Only members no steeper than a chord may be are chord candidates.
            var candidates = cluster.Where(l => l.Slope <= ChordMaxSlope).ToList();
            if (candidates.Count < 2) return null;

            // A candidate is a bottom chord where it keeps to the underside of the candidates' profile along its run,
            // a top chord where it keeps to the upper side. Where the profile is no deeper than two members it says nothing.
            var bottom = new List<Line>();
            var top = new List<Line>();
            foreach (var l in candidates)
            {
                // The band a chord may keep to is its own height, never less than 100 mm, so a
                // shallow or unknown section still gets a usable tolerance.
                var depth = Math.Max(l.H, 100);
                int low = 0, high = 0, stuck = 0;
                foreach (var fraction in new[] { 0.1, 0.3, 0.5, 0.7, 0.9 })
                {
                    var u = frame.U(l.A) + fraction * (frame.U(l.B) - frame.U(l.A));
                    if (frame.ZAt(l, u) is not { } z || Profile(u) is not { } range) continue;
                    // Where the profile at a sample is no deeper than two member heights, a point
                    // could be near both sides; such samples are skipped rather than counted as
                    // stuck.
                    if (range.Max - range.Min <= 2 * depth) continue;
                    var lowSide = z - range.Min <= depth;
                    var highSide = range.Max - z <= depth;
                    if (lowSide && !highSide) low++;
                    else if (highSide && !lowSide) high++;
                    else stuck++;
                }
                // A candidate that is ever on both sides or neither side at a counted sample is
                // neither chord, so a web lying flat inside the truss cannot be taken as a chord.
                if (stuck == 0 && low > 0 && high == 0) bottom.Add(l);
                else if (stuck == 0 && high > 0 && low == 0) top.Add(l);
            }
            // Without both a bottom and a top chord there is nothing to measure depth between, so
            // the cluster is dropped.
            if (bottom.Count == 0 || top.Count == 0) return null;

            // How far each chord runs along the plane; the two must overlap for at least half the shorter one.
            (double Min, double Max) ChordExtent(List<Line> chord) =>
                (chord.Min(l => Math.Min(frame.U(l.A), frame.U(l.B))), chord.Max(l => Math.Max(frame.U(l.A), frame.U(l.B))));

            var bottomExtent = ChordExtent(bottom);
            var topExtent = ChordExtent(top);
            // Overlap of the two chord runs must be at least half the shorter run: a 10 m bottom
            // run and an 8 m top run need 4 m in common, or the cluster is two unrelated beams.
            if (Math.Min(bottomExtent.Max, topExtent.Max) - Math.Max(bottomExtent.Min, topExtent.Min)
                < 0.5 * Math.Min(bottomExtent.Max - bottomExtent.Min, topExtent.Max - topExtent.Min)) return null;
            var extent = Math.Max(bottomExtent.Max, topExtent.Max) - Math.Min(bottomExtent.Min, topExtent.Min);
            var hb = bottom.Max(l => l.H);
            var ht = top.Max(l => l.H);
            var uMin = Math.Min(bottomExtent.Min, topExtent.Min);
            var uMax = Math.Max(bottomExtent.Max, topExtent.Max);
            var chords = new HashSet<int>(bottom.Concat(top).Select(l => l.Id));
            var keys = new HashSet<string>(cluster.Select(l => l.Key), StringComparer.Ordinal);

            // The lowest and highest chord candidate at a point along the plane.
            (double Min, double Max)? Profile(double u)
            {
                double? low = null, high = null;
                foreach (var l in candidates)
                    if (frame.ZAt(l, u) is { } z) { low = low == null ? z : Math.Min(low.Value, z); high = high == null ? z : Math.Max(high.Value, z); }
                return low == null ? null : (low.Value, high.Value);
            }

            // A chord's height at a point along the plane; past its ends, the height of its nearest end if that is close enough.
            double? ChordZ(List<Line> chord, double u, bool min)
            {
                // The 500 mm reach lets a point just past a chord member's end still read that
                // member's height, which covers small gaps at splices and heels.
                var zs = chord.Select(l => frame.ZAt(l, u, 500)).Where(z => z != null).Select(z => z.Value).ToList();
                if (zs.Count > 0) return min ? zs.Min() : zs.Max();
                var near = chord.SelectMany(l => new[] { l.A, l.B }).OrderBy(p => Math.Abs(frame.U(p) - u)).First();
                // Past the chord altogether, the nearest end's height is used only within a
                // quarter of the whole extent; a 20 m truss allows 5 m.
                return Math.Abs(frame.U(near) - u) <= 0.25 * extent ? near[2] : (double?)null;
            }
            double? BottomAt(double u) => ChordZ(bottom, u, true);
            double? TopAt(double u) => ChordZ(top, u, false);

            // Whether a point lies within the truss, between the underside of the bottom chord and the top of the top chord.
            bool Holds(double[] p)
            {
                var u = frame.U(p);
                return u >= uMin - SpliceGap && u <= uMax + SpliceGap
                    && BottomAt(u) is { } bottomZ && TopAt(u) is { } topZ
                    && p[2] >= bottomZ - hb / 2 - PlaneTolerance && p[2] <= topZ + ht / 2 + PlaneTolerance;
            }

            bool OnBottom(double[] p) => BottomAt(frame.U(p)) is { } z && Math.Abs(p[2] - z) <= hb / 2 + 200;
            bool OnTop(double[] p) => TopAt(frame.U(p)) is { } z && Math.Abs(p[2] - z) <= ht / 2 + 200;
            // A full web reaches the bottom chord at one end and the top chord at the other,
            // within half a chord height plus 200 mm.
            bool InTruss(Line l) => OnBottom(l.A) && OnTop(l.B) || OnBottom(l.B) && OnTop(l.A);

            // An upright belongs with the truss when it shares an assembly with the cluster or is
            // joined to one of its members.
            bool PartOfTruss(Line l) => keys.Contains(l.Key)
                || graph.EdgesOf.TryGetValue(l.Id, out var edges)
                   && edges.Any(e => e.Connected && cluster.Any(m => m.Id == e.Source || m.Id == e.Target));

            // Upright lines standing in the truss's plane.
            var uprights = lines.Values.Where(l => l.Vertical && !taken.Contains(l.Id) && frame.Holds(l.A) && frame.Holds(l.B)).ToList();
            // The webs: the cluster's members that are not chords and the uprights that belong with it, lying within the truss.
            var webs = cluster.Where(l => !chords.Contains(l.Id)).Concat(uprights.Where(PartOfTruss)).Where(l => Holds(l.A) && Holds(l.B)).ToList();
            // At least two webs must run from the bottom chord to the top chord, or the two chords
            // are taken as separate beams with stray members between them.
            if (webs.Count(InTruss) < 2) return null;

            // An upright that is not a web but runs through the truss's depth away from its ends means this is not a truss.
            foreach (var upright in uprights.Where(v => !webs.Contains(v)))
            {
                var at = frame.U(upright.A);
                if (at > uMin + 500 && at < uMax - 500 && BottomAt(at) is { } bottomZ && TopAt(at) is { } topZ
                    && Math.Min(upright.A[2], upright.B[2]) < bottomZ - hb && Math.Max(upright.A[2], upright.B[2]) > topZ - ht / 2)
                    return null;
            }

            var info = new TrussInfo();
            // The chords are recorded before the webs, so a web never takes a chord's role; ids in
            // the bottom and top lists are disjoint because each candidate goes to at most one
            // side.
            var roles = new Dictionary<int, string>();
            foreach (var l in bottom) { roles[l.Id] = "bottom chord"; info.BottomChords.Add(l.Id); }
            foreach (var l in top) { roles[l.Id] = "top chord"; info.TopChords.Add(l.Id); }
            var ends = (uMin, uMax);

            /// <summary>
            /// A leaning web is a diagonal; an upright one near either end of the truss is an end post, otherwise a vertical.
            /// </summary>
            string WebRole(double[] a, double[] b, double length)
            {
                // The same 10° test as for lines: more plan run than that makes the web a
                // diagonal.
                if (Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1])) >= length * SinVertical)
                    return "truss diagonal";
                var u = frame.U(a);
                // End posts lie within the larger of 300 mm and 2% of the length; a 30 m truss
                // allows 600 mm.
                var margin = Math.Max(SpliceGap, 0.02 * (ends.Item2 - ends.Item1));
                return u - ends.Item1 <= margin || ends.Item2 - u <= margin ? "truss end post" : "truss vertical";
            }

            foreach (var w in webs.OrderBy(l => l.Id))
            {
                var role = WebRole(w.A, w.B, w.Length);
                roles[w.Id] = role;
                (role == "truss diagonal" ? info.Diagonals : role == "truss end post" ? info.EndPosts : info.Verticals).Add(w.Id);
                taken.Add(w.Id);
            }

            // Beams of the truss's assemblies that are only details in the graph, lying within the truss, are short web members.
            var trussKeys = new HashSet<string>(roles.Keys.Select(id => lines[id].Key), StringComparer.Ordinal);
            var details = new Dictionary<int, string>();
            var detailPieces = new List<string>();
            var detailSpans = new List<(double[] A, double[] B)>();
            // Detail beams are those absent from the graph or marked as details; plates, rods and
            // cladding are never web members.
            foreach (var p in parts.Values.Where(p => p.Kind == "Beam" && (!graph.Nodes.TryGetValue(p.Id, out var n) || n.Kind == "detail")).OrderBy(p => p.Id))
            {
                var start = p.Start; if (start is not { Length: 3 } || p.End is not { Length: 3 } end) continue;
                var role = PartRoles.RoleOf(p);
                if (role == "plate" || role == "rod" || role == "cladding") continue;
                if (!trussKeys.Contains(KeyOf(scan, p.Id)) || !frame.Holds(start) || !frame.Holds(end) || !Holds(start) || !Holds(end)) continue;
                var length = StructureGraphBuilder.Distance(start, end);
                // Pieces shorter than 100 mm are too small to be webs.
                if (length < 100) continue;
                var webRole = WebRole(start, end, length);
                details[p.Id] = webRole;
                info.DetailWebs.Add(p.Id);
                detailPieces.Add(p.Profile);
                if (webRole == "truss diagonal") detailSpans.Add((start, end));
            }

            // The depth is measured over the length both chords run, from the underside of the bottom chord to the top of the top chord.
            var (from, to) = (Math.Max(bottomExtent.Min, topExtent.Min), Math.Min(bottomExtent.Max, topExtent.Max));
            // The top chord's height is divided by the cosine of its steepest slope, since a
            // sloped section stands taller measured plumb.
            var topCos = top.Select(l => Math.Cos(l.Slope * Math.PI / 180)).DefaultIfEmpty(1.0).Min();
            double? DepthAt(double u) => BottomAt(u) is { } bottomZ && TopAt(u) is { } topZ
                ? topZ + ht / 2 / topCos - (bottomZ - hb / 2) : (double?)null;
            (info.DepthMinMm, info.DepthMaxMm) = Depths(DepthAt, from, to);
            var (minDepth, maxDepth) = (info.DepthMinMm, info.DepthMaxMm);
            info.BottomLevel = grid.LevelText(bottom.Min(l => Math.Min(l.A[2], l.B[2])) - hb / 2);
            info.TopLevel = grid.LevelText(top.Max(l => Math.Max(l.A[2], l.B[2]) + l.H / 2 / Math.Cos(l.Slope * Math.PI / 180)));

            // The top chords' slopes along the truss, each weighted by its length, give the shape and the pitch.
            var slopes = top.Select(l => (Slope: (l.B[2] - l.A[2]) / (frame.U(l.B) - frame.U(l.A)), l.Length))
                            .Where(x => !double.IsNaN(x.Slope) && !double.IsInfinity(x.Slope)).ToList();
            // A slope above 0.0175, about 1°, counts as rising or falling; flatter members do not
            // count toward the pitch.
            var rises = slopes.Any(x => x.Slope > 0.0175);
            var falls = slopes.Any(x => x.Slope < -0.0175);
            var sloped = slopes.Where(x => Math.Abs(x.Slope) > 0.0175).ToList();
            // The pitch is the length-weighted mean angle of the sloped top chords, so a short
            // steep piece moves it little; 10 m at 10° and 2 m at 30° give 13.3°.
            info.PitchDegrees = sloped.Count != 0
                ? Math.Round(sloped.Sum(x => Math.Atan(Math.Abs(x.Slope)) * 180 / Math.PI * x.Length) / sloped.Sum(x => x.Length), 1)
                : (double?)null;
            // Chords are parallel when depth varies by no more than the larger of 100 mm and 10%
            // of the greatest depth; a 2000 mm truss allows 200 mm.
            var parallel = maxDepth - minDepth <= Math.Max(100, 0.1 * maxDepth);
            // Rising and falling together make a pitched truss, even when the depth happens to
            // stay within the parallel tolerance.
            info.Shape = rises && falls ? "pitched" : parallel ? "parallel-chord" : "mono-pitch";

            // Diagonals whose lower end lies nearer mid-span lean as in a Pratt truss, the others as in a Howe truss.
            var middle = (from + to) / 2;
            int inward = 0, outward = 0;
            foreach (var (first, second) in webs.Where(l => roles[l.Id] == "truss diagonal").Select(l => (l.A, l.B)).Concat(detailSpans))
            {
                var (lower, upper) = first[2] <= second[2] ? (first, second) : (second, first);
                if (Math.Abs(frame.U(lower) - middle) < Math.Abs(frame.U(upper) - middle)) inward++;
                else outward++;
            }
            var diagonals = inward + outward;
            // Three quarters of the diagonals must lean one way to name Pratt or Howe; a mix is
            // Warren, with verticals where any vertical or short vertical is found.
            info.WebPattern = diagonals == 0 ? null
                : inward >= 0.75 * diagonals ? "Pratt"
                : outward >= 0.75 * diagonals ? "Howe"
                : info.Verticals.Count > 0 || details.Values.Any(r => r == "truss vertical") ? "Warren with verticals"
                : "Warren";

            info.ChordProfiles = Commonest(bottom.Concat(top).Select(l => l.Profile));
            info.WebProfiles = Commonest(webs.Select(l => l.Profile).Concat(detailPieces));

            // Shop pieces: the members of one assembly, marked by the first of its chords and webs that carries an assembly mark.
            var pieceMembers = roles.Keys.Concat(details.Keys).ToList();
            foreach (var group in pieceMembers.GroupBy(id => KeyOf(scan, id), StringComparer.Ordinal).OrderBy(g => g.Min()))
            {
                // The mark comes only from chords and webs, never from detail pieces, and from the
                // least id that carries one.
                var mark = group.Where(roles.ContainsKey).OrderBy(i => i)
                                .Select(id => graph.Nodes.TryGetValue(id, out var node) ? node.AssemblyMark : null)
                                .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
                info.Pieces.Add(new TrussPiece { AssemblyMark = mark, MemberIds = group.OrderBy(i => i).ToList() });
            }
            // The truss is shop assembled only when every piece holds two or more members and the
            // pieces average at least two members each.
            info.ShopAssembled = info.Pieces.All(p => p.MemberIds.Count >= 2) && info.Pieces.Count * 2 <= pieceMembers.Count;

            // Splices: two members of one chord that run end to end. Members of one assembly count only where a plate joins them.
            var splices = new List<(double, string Chord, string Connection, double[] At, List<int> Members)>();
            foreach (var (ls, name) in new[] { (bottom, "bottom chord"), (top, "top chord") })
                for (var i = 0; i < ls.Count; i++)
                    for (var j = i + 1; j < ls.Count; j++)
                        if (EndToEnd(ls[i], ls[j]))
                        {
                            // Within one assembly a joint is only a splice where a plate joins the
                            // two members.
                            if (ls[i].Key == ls[j].Key && plateToPlate(ls[i].Id, ls[j].Id, NearestEnds(ls[i], ls[j])) == null) continue;
                            var at = NearestEnds(ls[i], ls[j]);
                            splices.Add((frame.U(at), name, SpliceConnection(ls[i], ls[j], at, graph, roles, plateToPlate), at, new List<int> { ls[i].Id, ls[j].Id }));
                        }
            var mid = new[] { cluster.Average(l => (l.A[0] + l.B[0]) / 2), cluster.Average(l => (l.A[1] + l.B[1]) / 2), 0.0 };
            var p1 = bottom.SelectMany(l => new[] { l.A, l.B }).OrderBy(p => frame.U(p)).First();
            var p2 = bottom.SelectMany(l => new[] { l.A, l.B }).OrderBy(p => frame.U(p)).Last();
            var bay = grid.Bay(p1, p2, SpliceGap);
            info.GridLine = bay?.Item1;
            info.Between = bay?.Item2;
            // The grid's span between the bottom chord's outer ends is preferred; otherwise the
            // distance along the plane, rounded to a millimetre.
            info.SpanMm = grid.GridSpan(p1, p2, SpliceGap) ?? Math.Round(Math.Abs(frame.U(p2) - frame.U(p1)));
            info.StartLine = grid.LineAcross(p1, frame.Dx, frame.Dy, SpliceGap);
            foreach (var (at, name, connection, point, members) in splices.OrderBy(s => s.Item1).ThenBy(s => s.Item2, StringComparer.Ordinal))
                info.Splices.Add(new TrussSplice { AtMm = at, Chord = name, Connection = connection, At = grid.Where(point, SpliceGap), MemberIds = members });

            return new Candidate { Truss = info, Roles = roles, DetailRoles = details, Mid = mid, Frame = frame, Start = p1, DepthAt = DepthAt, TopAt = TopAt, TopHeight = ht };
        }

        /// <summary>The least and greatest depth at 41 points from <paramref name="from"/> to <paramref name="to"/>, or zeros where none is known.</summary>
        private static (double, double) Depths(Func<double, double?> depthAt, double from, double to)
        {
            var min = double.MaxValue;
            var max = 0.0;
            for (var i = 0; i <= 40; i++)
                if (depthAt(from + (to - from) * i / 40d) is { } depth)
                {
                    min = Math.Min(min, depth);
                    max = Math.Max(max, depth);
                }
            // With no known depth the figures are zero; Supports uses a zero greatest depth to
            // keep the earlier figures.
            return min != double.MaxValue ? (Math.Round(min), Math.Round(max)) : (0, 0);
        }

        /// <summary>
        /// How two chord members are joined: the plate between them where there is one, otherwise the connection of the
        /// nearest joint between truss members at that point, preferring one between the two members themselves.
        /// </summary>
        private static string SpliceConnection(Line a, Line b, double[] point, StructureGraph graph,
                                               Dictionary<int, string> roles, Func<int, int, double[], (int, string)?> plateToPlate)
        {
            string Text((int plate, string grade) p) => "end plate splice, " + p.plate.ToString(CultureInfo.InvariantCulture) + " x " + p.grade;
            if (plateToPlate(a.Id, b.Id, point) is { } fromWeld) return Text(fromWeld);

            bool Joins(StructureEdge e) => e.PrimaryId == a.Id && e.SecondaryId == b.Id || e.PrimaryId == b.Id && e.SecondaryId == a.Id;
            // A joint of the two members themselves is preferred; otherwise the nearest joint
            // within 1000 mm between members of different assemblies.
            var edge = graph.Edges.Where(e => e.SecondaryId is { } other && e.Connected && roles.ContainsKey(e.PrimaryId) && roles.ContainsKey(other)
                                              && StructureGraphBuilder.Distance(e.Point, point) <= 1000
                                              && (Joins(e) || !e.SameAssembly))
                             .OrderByDescending(Joins)
                             .ThenBy(e => StructureGraphBuilder.Distance(e.Point, point))
                             .ThenBy(e => e.Key, StringComparer.Ordinal)
                             .FirstOrDefault();
            if (edge != null) return Strip(edge.Connection);
            return "nothing found joining the pieces";
        }

        private static string Strip(string connection) =>
            connection.StartsWith("by hand: ", StringComparison.Ordinal) ? connection.Substring("by hand: ".Length) : connection;

        /// <summary>
        /// Profiles are grouped regardless of case and surrounding space, most used first, ties in
        /// ordinal order.
        /// </summary>
        private static List<string> Commonest(IEnumerable<string> values) => values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .GroupBy(v => v.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .ToList();

        /// <summary>
        /// The members a truss carries and rests on. A beam lying across its top chord is a purlin it carries; a member
        /// the truss bears on, other than a brace or purlin, is a bearing. Where it bears at two or more places, its span,
        /// bay, start line and depth are taken between the outermost of them; splice positions are measured from the start.
        /// </summary>
        private static void Supports(Candidate candidate, StructureGraph graph, Dictionary<int, TrussInfo> memberOf, GridLocator grid)
        {
            var truss = candidate.Truss;
            var members = new HashSet<int>(truss.MemberIds);
            var topChords = new HashSet<int>(truss.TopChords);
            var resting = new List<double[]>();
            foreach (var trussMember in members.OrderBy(i => i))
            {
                foreach (var edge in (graph.EdgesOf.TryGetValue(trussMember, out var list) ? list : new List<StructureEdge>()).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    var other = edge.Source == trussMember ? edge.Target : edge.Source;
                    // Joints to members of this truss, to non-members and to the zero id are
                    // skipped.
                    if (other == 0 || members.Contains(other) || !graph.Nodes.TryGetValue(other, out var node) || node.Kind != "member") continue;
                    // A member already in some truss is never a purlin, so two trusses meeting do
                    // not carry each other.
                    if (!memberOf.ContainsKey(other) && OnTop(candidate, edge, trussMember, topChords, node))
                    {
                        if (StructureRoles.IsBeamLike(node.Role)) node.Role = "purlin";
                        if (node.Role != "purlin") continue;
                        // The purlin bears on the truss.
                        if (edge.Relation == "connected") (edge.Relation, edge.Source, edge.Target) = ("bearsOn", other, trussMember);
                        if (!truss.Purlins.Contains(other)) truss.Purlins.Add(other);
                        continue;
                    }
                    // Only joints where the truss member bears on the other count; braces and
                    // purlins are never bearings.
                    if (edge.Relation != "bearsOn" || edge.Source != trussMember || StructureRoles.IsBraceLike(node.Role) || node.Role == "purlin") continue;
                    truss.Bearings.Add(new TrussBearing
                    {
                        SupportId = other,
                        SupportRole = node.Role,
                        SupportProfile = node.Profile,
                        MemberId = trussMember,
                        At = edge.At,
                        Joint = edge.Key,
                        Connection = edge.Connected ? edge.Connection : "nothing",
                    });
                    // A column's top, otherwise the joint's point.
                    resting.Add(node.BaseRole == "column" && node.Start is { Length: 3 } a && node.End is { Length: 3 } b
                        ? (a[2] >= b[2] ? a : b) : edge.Point);
                }
            }
            truss.Purlins.Sort();
            var frame = candidate.Frame;
            var start = candidate.Start;
            // The bearing points along the truss, one per 50 mm.
            var bearingPoints = resting.GroupBy(p => Math.Round(frame.U(p) / 50)).Select(g => g.First()).OrderBy(p => frame.U(p)).ToList();
            if (bearingPoints.Count >= 2)
            {
                var (first, last) = (bearingPoints[0], bearingPoints[bearingPoints.Count - 1]);
                truss.SpanMm = grid.GridSpan(first, last, SpliceGap) ?? Math.Round(Math.Abs(frame.U(last) - frame.U(first)));
                if (grid.Bay(first, last, SpliceGap) is { } bayOn && (truss.GridLine == null || Equals(truss.GridLine, bayOn.Item1)))
                {
                    // A truss named off the grid lines is named again on the grid line its bearings give.
                    bool renamed = truss.GridLine == null && bayOn.Item1 != null;
                    truss.GridLine = bayOn.Item1; truss.Between = bayOn.Item2;
                    if (renamed)
                    {
                        truss.Name = NameOf(truss);
                        foreach (var id in candidate.Roles.Keys) graph.Nodes[id].Truss = truss.Name;
                    }
                }
                start = first;
                truss.StartLine = grid.LineAcross(first, frame.Dx, frame.Dy, SpliceGap);
                // Depth is remeasured between the outermost bearings, but kept from the chords if
                // no depth is known there.
                var (minDepth, maxDepth) = Depths(candidate.DepthAt, frame.U(first), frame.U(last));
                if (maxDepth > 0) { truss.DepthMinMm = minDepth; truss.DepthMaxMm = maxDepth; }
            }
            var origin = frame.U(start);
            // Splice positions become distances from the first bearing, or from the bottom chord's
            // first end where there are fewer than two bearings.
            foreach (var splice in truss.Splices) splice.AtMm = Math.Round(splice.AtMm - origin);
        }

        /// <summary>
        /// Whether a member joined to a truss member lies on top of the truss: it bears on a top chord, or it crosses
        /// the truss's plane at the height of the top chord with its middle above it.
        /// </summary>
        private static bool OnTop(Candidate c, StructureEdge e, int trussMember, HashSet<int> topChords, StructureNode other)
        {
            var restsOn = e.Relation == "bearsOn" && e.Source == other.Id && e.Target == trussMember;
            if (restsOn && (topChords.Contains(trussMember))) return true;
            var touches = restsOn || e.Relation == "connected";
            double[] a, b;
            if (touches && other.Start is { Length: 3 } && other.End is { Length: 3 })
            { a = other.Start; b = other.End; } else return false;
            var (dx, dy) = (b[0] - a[0], b[1] - a[1]);
            var length = Math.Sqrt(dx * dx + dy * dy);
            // The member must cross the truss's plane at more than 30°, since the sine of its
            // angle to the plane must reach 0.5.
            if (length < 1 || Math.Abs(-c.Frame.Dy * dx + c.Frame.Dx * dy) / length < 0.5) return false;
            if (c.TopAt(c.Frame.U(e.Point)) is not { } z) return false;
            // The joint must be within the top chord's height plus 250 mm of the chord line, and
            // the member's middle above it, so a member hung below does not count.
            if (Math.Abs(e.Point[2] - z) > c.TopHeight + 250) return false;
            return (a[2] + b[2]) / 2 > z;
        }

        /// <summary>A one-line description of a truss: shape, span, levels, depth, members, shop pieces, splices, bearings and purlins.</summary>
        private static string Describe(TrussInfo t)
        {
            var inv = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            parts.Add(t.Name + ": " + t.Shape + " truss"
                + (t.WebPattern is { } p ? " (" + p + ")" : string.Empty)
                + ", span " + GridLocator.Span(t.SpanMm) + " m"
                + (t.Between is { } between && between.Contains("-") ? " (" + between + ")" : string.Empty));
            parts.Add("bottom chord at " + t.BottomLevel + ", " + (t.Shape == "pitched" ? "ridge" : "top") + " at " + t.TopLevel
                + (t.PitchDegrees is { } pitch ? " (pitch " + pitch.ToString("0.#", inv) + " degrees)" : string.Empty));
            parts.Add("depth " + DepthText(t));
            parts.Add(t.TopChords.Count.ToString(inv) + " top and " + t.BottomChords.Count.ToString(inv) + " bottom chord member(s), "
                + (t.Verticals.Count + t.EndPosts.Count).ToString(inv) + " vertical(s), " + t.Diagonals.Count.ToString(inv) + " diagonal(s)"
                + (t.DetailWebs.Count > 0 ? " and " + t.DetailWebs.Count.ToString(inv) + " short web member(s) read as details" : string.Empty));
            if (t.ShopAssembled) parts.Add(t.Pieces.Count.ToString(inv) + " shop piece(s)");
            if (t.Splices.Count > 0) parts.Add("field splices " + string.Join("; ", t.Splices.Select(s => s.Chord + " at " + GridLocator.Span(s.AtMm) + " m: " + s.Connection)));
            parts.Add(t.Bearings.Count == 0 ? "bears on nothing found"
                : "bears on " + string.Join(", ", t.Bearings.Select(b => b.SupportRole + " " + b.SupportProfile + " " + b.SupportId.ToString(inv) + " (" + Strip(b.Connection) + ")")));
            if (t.Purlins.Count > 0) parts.Add("carries " + t.Purlins.Count.ToString(inv) + " purlin(s)");
            return string.Join(", ", parts);
        }

        /// <summary>The truss's depth in metres: one figure where it varies by less than 50 mm, otherwise its range.</summary>
        public static string DepthText(TrussInfo t) => t.DepthMaxMm - t.DepthMinMm < 50
            ? GridLocator.Span(t.DepthMaxMm) + " m" : GridLocator.Span(t.DepthMinMm) + "-" + GridLocator.Span(t.DepthMaxMm) + " m";

        /// <summary>What trusses of one family share: shape, web pattern, span and depth as they are said, levels and sections.</summary>
        public static string FamilyKey(TrussInfo t) => string.Join("|", t.Shape, t.WebPattern, GridLocator.Span(t.SpanMm), DepthText(t),
            t.BottomLevel, t.TopLevel, string.Join(",", t.ChordProfiles), string.Join(",", t.WebProfiles));
    }
}

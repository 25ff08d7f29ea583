using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    /// <summary>Finds the joints between members: ends framing into another member, members meeting end to end, and free ends.</summary>
    public static class JointEnumerator
    {
        private sealed class Member
        {
            public Member(LearnPart part, string role, double[] s, double[] e, double half)
            {
                Part = part;
                Role = role;
                S = s;
                E = e;
                Half = half;
                // TopRise is read once here and then reused for every face test on this member.
                TopRise = EndAtFace.TopRiseOf(part);
            }

            public LearnPart Part { get; }
            public string Role { get; }
            public double[] S { get; }
            public double[] E { get; }
            public double Half { get; }
            public double? TopRise { get; }
            public int Id => Part.Id;
            /// <summary>
            /// Any value other than "start" selects E.
            /// </summary>
            public double[] Point(string end) => end == "start" ? S : E;
            public double[] Other(string end) => end == "start" ? E : S;
        }

        // One place a member's end meets another member, with the distance from the end to its axis.
        private readonly record struct Hit(Member O, double D);

        /// <summary>
        /// Collects the joints of the given members, looking up nearby members through a grid of cells.
        /// </summary>
        /// <param name="members">the members to collect joints for; beams, columns and braces</param>
        /// <param name="timedOut">polled every 500 members so a heavy model cannot hang the caller</param>
        /// <param name="complete">set to false when timedOut stopped the read partway</param>
        public static List<ScanJoint> Find(IEnumerable<LearnPart> members, Func<bool> timedOut, out bool complete)
        {
            complete = true;
            var all = new List<Member>();
            foreach (var p in members)
            {
                var s = p.Start;
                var e = p.End;
                // Members with missing or malformed ends, or shorter than 1 mm, are skipped. They
                // have no usable axis.
                if (s == null || s.Length != 3 || e == null || e.Length != 3 || Dist(s, e) < 1)
                {
                    continue;
                }
                all.Add(new Member(p, DesignRules.RoleOf(p), s, e, EndAtFace.HalfOf(p)));
            }

            // Each member is registered in every cell its box touches, grown by its half width
            // plus 600 mm and 50 mm more. Members whose grown box covers too many cells are not
            // indexed and are tested against every end instead.
            var grid = new Dictionary<(int, int, int), List<Member>>();
            var unsearchable = new List<Member>();
            var order = new Dictionary<int, int>();
            foreach (var m in all)
            {
                // This is the read position, used to put hits back in read order when unindexed
                // members are mixed in.
                order[m.Id] = order.Count;
                // The grow of half + 650 matches the largest reach any other member's end can test
                // against this one.
                var grow = m.Half + 600 + 50;
                var lo = Grow(m.S, m.E, -grow, false);
                var hi = Grow(m.S, m.E, grow, true);
                if (CellCount(lo, hi) > MaxCellsPerMember)
                {
                    unsearchable.Add(m);
                    continue;
                }
                foreach (var cell in Cells(lo, hi))
                {
                    if (!grid.TryGetValue(cell, out var bucket))
                    {
                        grid[cell] = bucket = new List<Member>();
                    }
                    bucket.Add(m);
                }
            }
            var endsAt = new Dictionary<int, Dictionary<string, List<Hit>>>();
            int seen = 0;
            foreach (var m in all)
            {
                // The check runs only on every 500th member, so a timeout can overshoot by up to
                // 499 members. Members not reached here get no entry in endsAt, and the joint pass
                // below skips them.
                if (++seen % 500 == 0 && timedOut != null && timedOut())
                {
                    complete = false;
                    break;
                }
                var ends = new Dictionary<string, List<Hit>>(StringComparer.Ordinal);
                foreach (var end in new[] { "start", "end" })
                {
                    var point = m.Point(end);
                    var hits = new List<Hit>();
                    // Seeding the set with m's own Id keeps a member from hitting itself. The set
                    // also keeps any member from being counted twice for one end.
                    var tested = new HashSet<int> { m.Id };
                    // Only the end's own cell is looked up. That is enough because every indexed
                    // member sits in every cell of its box grown by its half plus 650. The reach
                    // tested below, o.Half + min(m.Half, 600) + 50, is never more than that, so
                    // any member the end can reach is registered in this cell.
                    var cell = CellOf(point);
                    if (!grid.TryGetValue(cell, out var here))
                    {
                        here = new List<Member>();
                    }
                    foreach (var o in here.Concat(unsearchable))
                    {
                        if (!tested.Add(o.Id))
                        {
                            continue;
                        }
                        // m's half counts for at most 600. For example, o.Half 150 and m.Half 100
                        // give a reach of 150 + 100 + 50 = 300 mm, both off the axis and past
                        // either end of o.
                        var reach = o.Half + Math.Min(m.Half, 600) + 50;
                        var (dist, along, len) = JointSketch.ToSegment(point, o.S, o.E);
                        if (dist <= reach && along >= -reach && along <= len + reach)
                        {
                            hits.Add(new Hit(o, dist));
                        }
                    }
                    // Without unindexed members, the hits are already in bucket order, which is
                    // read order.
                    if (unsearchable.Count > 0)
                    {
                        // The scanned members were appended after the cell's own; put the hits back in read order.
                        hits = hits.OrderBy(h => order[h.O.Id]).ToList();
                    }
                    ends[end] = hits;
                }
                endsAt[m.Id] = ends;
            }

            var byId = all.ToDictionary(m => m.Id);
            var joints = new List<ScanJoint>();
            var faced = new HashSet<(int, int)>();
            foreach (var m in all.Where(m => endsAt.ContainsKey(m.Id)))
            {
                foreach (var end in new[] { "start", "end" })
                {
                    var hits = endsAt[m.Id][end];
                    // A hit counts as framing when the other member has no end on m, or when m's
                    // end truly frames into its face. Rounding before sorting keeps sub-millimetre
                    // noise from changing which member is picked. The Id is the last tie-break, so
                    // the pick is always deterministic.
                    var framed = hits
                        .Where(h => !Touches(endsAt, h.O.Id, m.Id) || FramesInto(endsAt, m, end, h.O))
                        .OrderBy(h => Math.Round(h.D))
                        .ThenBy(h => Math.Round(h.O.S[0] + h.O.E[0]))
                        .ThenBy(h => Math.Round(h.O.S[1] + h.O.E[1]))
                        .ThenBy(h => Math.Round(h.O.S[2] + h.O.E[2]))
                        .ThenBy(h => h.O.Id)
                        .ToList();
                    if (framed.Count > 0)
                    {
                        // Only the nearest framing member becomes the primary. Other hits at this
                        // end make no joint from it.
                        var t = framed[0].O;
                        joints.Add(new ScanJoint
                        {
                            Kind = "member",
                            PrimaryId = t.Id,
                            SecondaryId = m.Id,
                            End = end,
                            GroupKey = Key("member", t, m, null),
                            PrimaryRunsOn = Touches(endsAt, t.Id, m.Id) ? RunOn(m, end, t) : null,
                        });
                        continue;
                    }
                    // These are members whose own end touches m without framing into m. Together
                    // with this end, they form an end-to-end meeting.
                    var hosts = hits.Where(h =>
                    {
                        var hostEnd = EndTouching(endsAt, h.O.Id, m.Id);
                        return hostEnd == null || !FramesInto(endsAt, h.O, hostEnd, m);
                    }).ToList();
                    if (hosts.Count > 0)
                    {
                        foreach (var h in hosts)
                        {
                            // The pair is stored smaller Id first, so the same meeting found from
                            // both members is kept once.
                            faced.Add((Math.Min(m.Id, h.O.Id), Math.Max(m.Id, h.O.Id)));
                        }
                        continue;
                    }
                    // An end can have hits but no framing member and no host. That happens only
                    // when every member it touches frames into m itself. That joint is recorded
                    // from the other member's end, so nothing is added here. A free end needs no
                    // hits at all.
                    if (hits.Count <= 0)
                    {
                        joints.Add(new ScanJoint
                        {
                            Kind = "free",
                            PrimaryId = m.Id,
                            End = end,
                            GroupKey = Key("free", m, null, end),
                        });
                    }
                }
            }
            // The pairs are sorted so the output order does not depend on hash-set order.
            foreach (var (a, b) in faced.OrderBy(x => x.Item1).ThenBy(x => x.Item2))
            {
                var ma = byId[a];
                var mb = byId[b];
                var prime = MoreImportant(ma, mb) ? ma : mb;
                var away = MoreImportant(ma, mb) ? mb : ma;
                // If the member has no hit on the other, "end" is used.
                var primeEnd = EndTouching(endsAt, prime.Id, away.Id) ?? "end";
                joints.Add(new ScanJoint
                {
                    Kind = "endToEnd",
                    PrimaryId = prime.Id,
                    SecondaryId = away.Id,
                    End = EndTouching(endsAt, away.Id, prime.Id) ?? "end",
                    PrimaryEnd = primeEnd,
                    GroupKey = Key("endToEnd", prime, away, null),
                });
            }
            return joints;
        }

        // Whether any end of the member has a hit on the other member.
        private static bool Touches(Dictionary<int, Dictionary<string, List<Hit>>> endsAt, int memberId, int otherId)
            => endsAt.TryGetValue(memberId, out var ends) && ends.Values.Any(h => h.Any(x => x.O.Id == otherId));

        // The member's end nearest the other member among its hits on it; null when it has none.
        private static string EndTouching(Dictionary<int, Dictionary<string, List<Hit>>> endsAt, int memberId, int otherId)
        {
            if (!endsAt.TryGetValue(memberId, out var ends))
            {
                return null;
            }
            return ends
                .SelectMany(kv => kv.Value.Where(h => h.O.Id == otherId).Select(h => (kv.Key, h.D)))
                .OrderBy(x => x.D)
                .Select(x => x.Key)
                .FirstOrDefault();
        }

        // Whether the end of a frames into the face of b, unless another member in line with a
        // also ends within 50 mm of that end.
        private static bool FramesInto(Dictionary<int, Dictionary<string, List<Hit>>> endsAt, Member a, string aEnd, Member b)
        {
            if (!EndAtFace.FramesIntoFace(a.Point(aEnd), a.Other(aEnd), a.Half, a.TopRise, b.S, b.E, b.Half, b.TopRise))
            {
                return false;
            }
            // When the scan timed out before a, a has no entry, and the in-line check finds
            // nothing.
            var hits = endsAt.TryGetValue(a.Id, out var ends) ? ends[aEnd] : new List<Hit>();
            return !hits.Any(c => c.O.Id != b.Id
                && EndAtFace.InLine(a.S, a.E, c.O.S, c.O.E)
                && Math.Min(Dist(c.O.S, a.Point(aEnd)), Dist(c.O.E, a.Point(aEnd))) <= 50);
        }

        // How far the prime runs on past the framing member's end, rounded to the millimetre.
        // Null when EndAtFace finds no such run.
        private static double? RunOn(Member m, string end, Member o)
        {
            var e = m.Point(end);
            // The end of o nearer to m's end is taken as near, so the run on is measured past that
            // end.
            var near = Dist(o.S, e) <= Dist(o.E, e) ? o.S : o.E;
            var far = Dist(o.S, e) <= Dist(o.E, e) ? o.E : o.S;
            var v = EndAtFace.RunOn(e, m.Other(end), m.Half, m.TopRise, near, far);
            // The value is rounded to whole millimetres, so equal runs compare equal in the note.
            return v == null ? null : Math.Round(v.Value);
        }

        /// <summary>Summarises how far primes run on past the member ends that frame into them; null when none do.</summary>
        public static string RunOnNote(IEnumerable<ScanJoint> joints)
        {
            var runs = joints.Where(j => j.Kind == "member" && j.PrimaryRunsOn != null).Select(j => j.PrimaryRunsOn.Value).ToList();
            if (runs.Count == 0)
            {
                return null;
            }
            var min = runs.Min();
            var max = runs.Max();
            // Runs that differ by less than 0.5 mm are shown as one value.
            var span = Math.Abs(max - min) < 0.5 ? Inv(min) : Inv(min) + " to " + Inv(max);
            return runs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " member end(s) frame into another member's face just before that member's end (it runs on " + span + " mm past them, such as a beam just below a column top): taken as joints into the face (beam to column flange or web), not as corners. A corner is a pair whose sections reach each other's end within " + Inv(50) + " mm.";
        }

        // Whose profile is kept when two members meet end to end: column over beam over brace,
        // then the deeper, then the one earlier in place, then the lower Id.
        private static bool MoreImportant(Member a, Member b)
        {
            // Any role other than these three ranks last.
            int rank(string role) => role == "column" ? 0 : role == "beam" ? 1 : role == "brace" ? 2 : 3;
            if (rank(a.Role) != rank(b.Role))
            {
                return rank(a.Role) < rank(b.Role);
            }
            var ah = a.Part.Height ?? 0;
            var bh = b.Part.Height ?? 0;
            // Heights within 0.5 mm count as equal, and a missing height counts as 0. The Id
            // decides only when the midpoints coincide.
            return Math.Abs(ah - bh) > 0.5 ? ah > bh : EarlierInPlace(a.S, a.E, b.S, b.E) ?? a.Id < b.Id;
        }

        // Compares the centreline midpoints by X, then Y, then Z; the first axis on which they
        // differ by a millimetre or more decides. Null when they share that midpoint.
        internal static bool? EarlierInPlace(double[] aStart, double[] aEnd, double[] bStart, double[] bEnd)
        {
            for (int i = 0; i < 3; i++)
            {
                var a = (aStart[i] + aEnd[i]) / 2;
                var b = (bStart[i] + bEnd[i]) / 2;
                // A difference under 1 mm on an axis passes on to the next axis.
                if (Math.Abs(a - b) >= 1)
                {
                    return a < b;
                }
            }
            return null;
        }

        // Keys the group by kind, roles and squashed profiles. A free column end also records
        // whether it is the bottom or the top.
        private static string Key(string kind, Member p, Member s, string end)
        {
            var pp = DesignRules.Squash(p.Part.Profile).ToUpperInvariant();
            if (s != null)
            {
                return string.Join("|", kind, p.Role, pp, s.Role, DesignRules.Squash(s.Part.Profile).ToUpperInvariant());
            }
            // The end with the lower or equal Z is the bottom. A tie counts as the bottom.
            var where = p.Role == "column" && end != null
                ? (p.Point(end)[2] <= p.Point(end == "start" ? "end" : "start")[2] ? "bottom" : "top")
                : "end";
            return string.Join("|", kind, p.Role, pp, where);
        }

        /// <summary>Marks which joints get a full record, spreading the total budget across the groups round-robin so minority shapes are not starved by one large group.</summary>
        public static int SelectAnalysed(IReadOnlyList<ScanJoint> joints, int perGroup, int total)
        {
            // Every joint is reset first, so a joint left marked from an earlier call is not
            // counted again.
            foreach (var j in joints)
            {
                j.Analysed = false;
            }
            // Each group is sorted by Ids and end, and groups are ordered by size then key. This
            // makes the same input always pick the same joints.
            var byKey = joints.GroupBy(j => j.GroupKey, StringComparer.Ordinal)
                .Select(g => g.OrderBy(j => j.PrimaryId).ThenBy(j => j.SecondaryId ?? 0).ThenBy(j => j.End, StringComparer.Ordinal).ToList())
                .OrderByDescending(g => g.Count)
                .ThenBy(g => g[0].GroupKey, StringComparer.Ordinal)
                .ToList();
            // A perGroup of zero or less is treated as 1.
            var cap = Math.Max(1, perGroup);
            // The per-group cap shrinks until the capped group sizes fit the total, but never
            // below 1. If even one joint per group exceeds the total, the later, smaller groups
            // get nothing, because the groups are sorted largest first.
            while (cap > 1 && byKey.Sum(g => Math.Min(g.Count, cap)) > total)
            {
                cap--;
            }
            int done = 0;
            foreach (var g in byKey)
            {
                // take is cut to the budget still left, so done never passes total.
                int take = Math.Min(g.Count, cap);
                if (done + take > total)
                {
                    take = Math.Max(0, total - done);
                }
                if (take == 0)
                {
                    continue;
                }
                if (take >= g.Count)
                {
                    g.ForEach(j => j.Analysed = true);
                }
                else
                {
                    // Even stride across the sorted group.
                    for (int i = 0; i < take; i++)
                    {
                        // The long cast keeps i * g.Count from overflowing int. For example, 10
                        // joints with take 3 mark indices 0, 3 and 6.
                        g[(int)((long)i * g.Count / take)].Analysed = true;
                    }
                }
                done += take;
            }
            return done;
        }

        /// <summary>Renders a group key as a short human line.</summary>
        public static string Describe(string groupKey)
        {
            var p = groupKey.Split('|');
            // Four parts are a single-member key (kind, role, profile, place). Five parts are a
            // pair key. Any other shape is returned as it is.
            return p.Length == 4 ? $"{p[1]} {p[2]} {p[3]} ({p[0]})"
                : p.Length == 5 ? $"{p[3]} {p[4]} at {p[1]} {p[2]} ({p[0]})"
                : groupKey;
        }

        private static double Dist(double[] a, double[] b)
        {
            var dx = a[0] - b[0];
            var dy = a[1] - b[1];
            var dz = a[2] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // A corner of the box around two points, grown by one value on every axis: the lowest
        // corner when max is false, the highest otherwise.
        private static double[] Grow(double[] a, double[] b, double grow, bool max = false)
            => max
                ? new[] { Math.Max(a[0], b[0]) + grow, Math.Max(a[1], b[1]) + grow, Math.Max(a[2], b[2]) + grow }
                : new[] { Math.Min(a[0], b[0]) + grow, Math.Min(a[1], b[1]) + grow, Math.Min(a[2], b[2]) + grow };

        private const double CellSize = 2000d;

        // One cell is two metres. The clamp keeps a huge coordinate inside int, and a
        // non-finite one falls in cell 0.
        private static int CellIndex(double v)
            => double.IsNaN(Math.Floor(v / CellSize)) ? 0 : (int)Math.Max(-1073741824, Math.Min(1073741823, Math.Floor(v / CellSize)));

        private static (int, int, int) CellOf(double[] p) => (CellIndex(p[0]), CellIndex(p[1]), CellIndex(p[2]));

        // More cells than this in one member's grown box would make the index itself enormous.
        // Those members are scanned instead of indexed.
        internal static int MaxCellsPerMember = 4096;

        // Counted without walking, so the guard above is not itself the allocation it guards.
        internal static double CellCount(double[] min, double[] max)
        {
            var (x1, y1, z1) = CellOf(min);
            var (x2, y2, z2) = CellOf(max);
            // The product is taken in double so a huge box cannot overflow int. For example, 3 × 4
            // × 2 cells give 24.
            return ((double)x2 - x1 + 1) * ((double)y2 - y1 + 1) * ((double)z2 - z1 + 1);
        }

        private static IEnumerable<(int, int, int)> Cells(double[] min, double[] max)
        {
            var (x1, y1, z1) = CellOf(min);
            var (x2, y2, z2) = CellOf(max);
            for (var x = x1; x <= x2; x++)
            {
                for (var y = y1; y <= y2; y++)
                {
                    for (var z = z1; z <= z2; z++)
                    {
                        yield return (x, y, z);
                    }
                }
            }
        }

        internal static string Inv(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}

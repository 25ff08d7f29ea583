using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>Decides, from the model itself, which member of a joint is the primary one and
    /// how the rest attach to it — without anyone naming the joint type.
    ///
    /// A joint is a position shared by two or more members. When a member's end reaches another
    /// member that does not reach back, the reached member is primary and the arriving one is
    /// recorded as attached at that end. When the two reach each other, the primary is decided
    /// by role (a column wins), then by height, then by cross-section (weight per length, or
    /// width), and only then by length. Members that point the same way, or that nothing tells
    /// apart, are recorded as Ambiguous rather than guessed at.
    /// </summary>
    public static class JointSketch
    {
        // Members whose axes coincide within capture noise meet at one point.
        public const double Tolerance = 50.0;
        // No cross-section recorded on either end — assume a column-sized half.
        const double DefaultHalfSize = 150.0;
        // Grid cell size. Two members can only interact if they share a cell, so each is
        // examined against the few in its own cell instead of against every member.
        const double CellSize = 2000.0;

        /// <summary>Two members that point the same way within this angle are one chain, not one
        /// joint — those go to the designer to fill in.</summary>
        public const double InLineDegrees = 10.0;

        /// <summary>
        /// Output of Find. Joints holds both one-way attachments and pairs settled by Primary;
        /// Settled counts only the latter, so it can be smaller than Joints.Count.
        /// </summary>
        public sealed class Result
        {
            public List<SketchJoint> Joints { get; } = new List<SketchJoint>();
            /// <summary>
            /// Each pair is stored as (smaller id, larger id), as built in Find.
            /// </summary>
            public List<(int a, int b)> Ambiguous { get; } = new List<(int a, int b)>();
            public int Settled { get; set; }
            public int MembersConsidered { get; set; }
        }

        /// <summary>
        /// Holds a part's axis ends and half its larger section dimension, which widens how far an
        /// end can reach.
        /// </summary>
        sealed class Member
        {
            public Member(LearnPart part, double[] s, double[] e, double half)
            {
                Part = part; S = s; E = e; Half = half;
            }

            public LearnPart Part { get; }
            public int Id => Part.Id;
            public double[] S { get; }
            public double[] E { get; }
            public double Half { get; }
        }

        /// <summary>Every connection in the model, read off the model. Every connection that has
        /// any evidence is reported with its winner; the few that do not are named so the designer
        /// can decide.</summary>
        public static Result Find(IEnumerable<LearnPart> parts, Func<bool> timedOut = null)
        {
            // Members missing a three-coordinate axis, flat parts and axes shorter than 1 are
            // dropped here, so later code can always index S and E and divide by their length.
            var members = new List<Member>();
            foreach (var part in parts)
            {
                string role = DesignRules.RoleOf(part);
                // Only columns, beams and braces carry a connection here; which end of one
                // touches where is a geometric fact, not something its role decides.
                if (role == "column" || role == "beam" || role == "brace")
                {
                    var s = part.Start;
                    var e = part.End;
                    if (s == null || s.Length != 3 || e == null || e.Length != 3) continue;
                    if (PartRoles.IsSheetOrFlat(part)) continue;   // a plate has no axis
                    if (Dist(s, e) < 1.0) continue;
                    // Half of the larger of height and width; for example, a 300 by 150 section
                    // gives 150. With neither recorded, DefaultHalfSize is used.
                    double h = Math.Max(part.Height ?? 0, part.Width ?? 0);
                    members.Add(new Member(part, s, e, h > 0 ? h / 2.0 : DefaultHalfSize));
                }
            }

            var result = new Result { MembersConsidered = members.Count };

            // Index every member by the grid cells its (grown) bounding box touches. Joint
            // candidates then come from the cell each end lies in rather than from a scan of
            // the whole model.
            var cells = new Dictionary<(int, int, int), List<Member>>();
            foreach (var m in members)
            {
                // The box is grown by the largest reach any end can need against this member: its
                // own half, up to 600 from the other member's half, and the tolerance. That keeps
                // the single-cell lookup below from missing a hit.
                double grow = m.Half + 600.0 + Tolerance;
                foreach (var cell in Cells(Min(m.S, m.E, -grow), Min(m.S, m.E, grow, true)))
                {
                    if (!cells.TryGetValue(cell, out var list)) cells[cell] = list = new List<Member>();
                    list.Add(m);
                }
            }

            // For each member end, the other members it reaches, with the distance to each.
            var endsAt = new Dictionary<int, Dictionary<string, List<(Member m, double along)>>>();
            int progress = 0;
            foreach (var m in members)
            {
                // The timeout is checked only every 500 members. Breaking leaves later members
                // without entries, so their ends neither reach nor reach back.
                if (++progress % 500 == 0 && timedOut != null && timedOut()) break;
                var perEnd = new Dictionary<string, List<(Member m, double along)>>(StringComparer.Ordinal);
                foreach (var (name, p) in new[] { ("start", m.S), ("end", m.E) })
                {
                    var hits = new List<(Member, double)>();
                    // Seeded with this member's id so that a member never hits itself, and so a
                    // member listed in several cells is tested only once.
                    var seen = new HashSet<int> { m.Id };
                    if (cells.TryGetValue(CellOf(p), out var here))
                        foreach (var o in here)
                        {
                            // Only the cell the end point lies in is searched; the grown indexing
                            // above is what makes that enough.
                            if (!seen.Add(o.Id)) continue;
                            // The reach grows with the other member's half size and with this
                            // member's, the latter capped at 600, plus the tolerance.
                            double tol = o.Half + Math.Min(m.Half, 600.0) + Tolerance;
                            var (dist, along, len) = ToSegment(p, o.S, o.E);
                            // along may be negative or past len by up to tol, so an end just short
                            // of a member's own end still counts.
                            if (dist <= tol && along >= -tol && along <= len + tol)
                                hits.Add((o, dist));
                        }
                    perEnd[name] = hits;
                }
                endsAt[m.Id] = perEnd;
            }

            // An end that reaches a member which does not reach back is attached to it: the
            // nearest such member is the primary. When every member an end reaches also reaches
            // back (a crossing, or two members meeting end to end), the pair is judged below.
            var pairs = new HashSet<(int, int)>();
            foreach (var kv in endsAt)
            {
                foreach (var end in kv.Value)
                {
                    // A hit counts as one-way only when the reached member has no end reaching
                    // this one. The check scans every member's lists, so cost grows with members
                    // times hits.
                    var named = end.Value.Where(h => !endsAt.Any(o => o.Key == h.m.Id
                                                                      && o.Value.Values.Any(l => l.Any(x => x.m.Id == kv.Key)))).OrderBy(h => h.along).ToList();
                    // The hit with the smallest distance (the value stored as along) becomes the
                    // primary. Each one-way end gives its own joint, not marked Settled.
                    if (named.Count > 0)
                        result.Joints.Add(new SketchJoint(named[0].m.Id, kv.Key, end.Key));
                    else foreach (var h in end.Value)
                            pairs.Add((Math.Min(kv.Key, h.m.Id), Math.Max(kv.Key, h.m.Id)));
                }
            }
            var byId = members.ToDictionary(m => m.Id);
            foreach (var pair in pairs.OrderBy(a => a.Item1).ThenBy(a => a.Item2))
            {
                var a = byId[pair.Item1];
                var b = byId[pair.Item2];
                // Members that point the same way are one chain — a handrail, a bracing run, a
                // rake — and are left to the designer.
                int? primaryId = !InLine(a, b)
                    ? Primary(a.Part, b.Part)
                    : null;
                if (primaryId == null)
                {
                    result.Ambiguous.Add(pair);
                    continue;
                }

                // When the pair is settled, the member that is not primary is the attached one.
                int otherId = primaryId.Value == pair.Item1 ? pair.Item2 : pair.Item1;
                // The attached member's end that lies nearest the primary names where it attaches.
                var otherLinks = endsAt.TryGetValue(otherId, out var ends)
                    ? ends.Where(e => e.Value.Any(h => h.m.Id == primaryId.Value))
                          .OrderBy(e => e.Value.Where(h => h.m.Id == primaryId.Value).Min(h => h.along))
                          .Select(e => e.Key).FirstOrDefault()
                    : null;
                result.Joints.Add(new SketchJoint(primaryId.Value, otherId, otherLinks ?? "end")
                {
                    Settled = true
                });
                result.Settled++;
            }
            return result;
        }

        /// <summary>Which of two members that meet at a joint is the primary one. A column beats
        /// anything else; otherwise the taller member wins, then the heavier or wider
        /// cross-section, then the longer member. Null: not decidable from the model alone — the
        /// caller must leave the joint unresolved rather than pick a direction by coin flip.</summary>
        public static int? Primary(LearnPart a, LearnPart b)
        {
            // Column role wins outright; when both or neither are columns, the next test decides.
            bool aCol = DesignRules.RoleOf(a) == "column";
            bool bCol = DesignRules.RoleOf(b) == "column";
            if (aCol != bCol) return aCol ? a.Id : b.Id;

            {
                double da0 = a.Height ?? 0;
                double db0 = b.Height ?? 0;
                // Missing heights count as 0, so a member with a recorded height beats one without
                // by more than 1.
                if (Math.Abs(da0 - db0) > 1.0) return da0 > db0 ? a.Id : b.Id;
            }

            var v = Area(a, b);
            // The two measures must differ by more than 2% of the larger before one wins.
            if (v != null && Math.Abs(v.Value.a - v.Value.b) > 0.02 * Math.Max(v.Value.a, v.Value.b))
                return v.Value.a > v.Value.b ? a.Id : b.Id;
            double la = LengthOf(a);
            double lb = LengthOf(b);
            // Null here makes Find put the pair in Ambiguous.
            if (Math.Abs(la - lb) > 1.0) return la > lb ? a.Id : b.Id;
            return null;
        }

        /// <summary>A measure of each member's cross-section: weight per length when both
        /// weights and lengths are known, otherwise the widths when both are recorded, otherwise
        /// nothing.</summary>
        static (double a, double b)? Area(LearnPart a, LearnPart b)
        {
            double la = LengthOf(a);
            double lb = LengthOf(b);
            // Weight per length is used only when both weights and both lengths are positive; it
            // is never mixed with widths.
            if (a.Weight > 0 && b.Weight > 0 && la > 0 && lb > 0)
                return (a.Weight.Value / la, b.Weight.Value / lb);
            if (a.Width > 0 && b.Width > 0) return (a.Width.Value, b.Width.Value);
            return null;
        }

        /// <summary>The recorded length when there is one, the extent of the axis when there is
        /// not — validated records have none for some members.</summary>
        static double LengthOf(LearnPart p)
        {
            // A missing or non-positive recorded length falls back to axis extent, and to 0
            // without a usable axis.
            if (p.Length > 0) return p.Length.Value;
            var s = p.Start;
            var e = p.End;
            return s != null && s.Length == 3 && e != null && e.Length == 3 ? Dist(s, e) : 0.0;
        }

        /// <summary>Do two members point the same way, within <see cref="InLineDegrees"/>.</summary>
        static bool InLine(Member a, Member b)
        {
            // The division is safe because Find dropped axes shorter than 1.
            double[] U(Member m)
            {
                var d = new[] { m.E[0] - m.S[0], m.E[1] - m.S[1], m.E[2] - m.S[2] };
                double n = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
                return new[] { d[0] / n, d[1] / n, d[2] / n };
            }
            var u = U(a);
            var v = U(b);
            // The absolute value makes opposite directions count as in line; cos 10 degrees is
            // about 0.985.
            return Math.Abs(u[0] * v[0] + u[1] * v[1] + u[2] * v[2]) >= Math.Cos(InLineDegrees * Math.PI / 180.0);
        }

        /// <summary>Distance, along-segment position, and segment length for p against a-&gt;b.</summary>
        internal static (double dist, double along, double len) ToSegment(double[] p, double[] a, double[] b)
        {
            var ab = new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            double len = Math.Sqrt(ab[0] * ab[0] + ab[1] * ab[1] + ab[2] * ab[2]);
            // A zero-length segment is treated as a point at a, with along and len both 0.
            if (len < 1e-9) return (Dist(p, a), 0, 0);
            var u = new[] { ab[0] / len, ab[1] / len, ab[2] / len };
            var ap = new[] { p[0] - a[0], p[1] - a[1], p[2] - a[2] };
            // t is left unclamped so the caller can see overshoot; only the foot point used for
            // dist is clamped to the segment.
            double t = ap[0] * u[0] + ap[1] * u[1] + ap[2] * u[2];
            double tc = Math.Max(0, Math.Min(len, t));
            var foot = new[] { a[0] + u[0] * tc, a[1] + u[1] * tc, a[2] + u[2] * tc };
            return (Dist(p, foot), t, len);
        }

        static double Dist(double[] a, double[] b)
        {
            double dx = a[0] - b[0];
            double dy = a[1] - b[1];
            double dz = a[2] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Gives the min corner, or the max corner when max is true, of the two points, each
        /// shifted by grow. The caller passes a negative grow for the min corner.
        /// </summary>
        static double[] Min(double[] a, double[] b, double grow, bool max = false)
        {
            return max
                ? new[] { Math.Max(a[0], b[0]) + grow, Math.Max(a[1], b[1]) + grow, Math.Max(a[2], b[2]) + grow }
                : new[] { Math.Min(a[0], b[0]) + grow, Math.Min(a[1], b[1]) + grow, Math.Min(a[2], b[2]) + grow };
        }

        static (int, int, int) CellOf(double[] p) =>
            ((int)Math.Floor(p[0] / CellSize), (int)Math.Floor(p[1] / CellSize), (int)Math.Floor(p[2] / CellSize));

        /// <summary>The grid cells spanned from min-corner cell to max-corner cell. The bound on
        /// the span stops a single member that is degenerate in the model from launching
        /// millions of cells.</summary>
        static IEnumerable<(int, int, int)> Cells(double[] min, double[] max)
        {
            var a = CellOf(min);
            var b = CellOf(max);
            // At most 400 cells per axis. Cells past that are never indexed, so ends that lie
            // there cannot find this member.
            for (int x = a.Item1; x <= b.Item1 && x - a.Item1 < 400; x++)
                for (int y = a.Item2; y <= b.Item2 && y - a.Item2 < 400; y++)
                    for (int z = a.Item3; z <= b.Item3 && z - a.Item3 < 400; z++)
                        yield return (x, y, z);
        }
    }
}

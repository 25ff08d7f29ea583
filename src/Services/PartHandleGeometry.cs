using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The geometry edit_part_handles plans with: distances to edges, edge offsets, outline area and
    /// winding, and the checks a planned member, plate outline or polybeam path must pass.
    /// </summary>
    internal static class PartHandleGeometry
    {
        /// <summary>The shortest edge or member kept.</summary>
        public const double MinEdge = 1.0;

        /// <summary>How far a plate's points may leave their common plane.</summary>
        public const double PlaneTolerance = 0.5;

        /// <summary>The distance from a point to the segment a-b.</summary>
        public static double SegmentDistance(Vec3 p, Vec3 a, Vec3 b)
        {
            var ab = b - a;
            double lengthSquared = ab.Dot(ab);
            double t = lengthSquared < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / lengthSquared));
            return (p - (a + ab * t)).Length;
        }

        /// <summary>The area an outline encloses (half the length of its Newell normal).</summary>
        public static double Area(IReadOnlyList<Vec3> points) => points.Count < 3 ? 0 : SectionGeometry.Newell(points).Length / 2;

        /// <summary>What is wrong with a member planned from its stored ends: under 1 mm long, or
        /// turned round.</summary>
        public static List<string> BeamProblems(Vec3 start, Vec3 end, Vec3 plannedStart, Vec3 plannedEnd)
        {
            var problems = new List<string>();
            var planned = plannedEnd - plannedStart;
            if (planned.Length < MinEdge)
                problems.Add(FormattableString.Invariant($"It would be {planned.Length:0.###} mm long; a member needs at least {MinEdge} mm."));
            else if (planned.Dot(end - start) <= 0)
                problems.Add("Its ends would pass each other, turning the member round.");
            return problems;
        }

        /// <summary>Null when the planned outline winds the way the stored one does; otherwise the order
        /// that stores it the stored way round: point 0 stays, stored point k is planned point n-k.</summary>
        public static int[]? WindingKeepingOrder(IReadOnlyList<Vec3> before, IReadOnlyList<Vec3> planned)
        {
            if (SectionGeometry.Newell(before).Dot(SectionGeometry.Newell(planned)) >= 0) return null;
            int n = planned.Count;
            return Enumerable.Range(0, n).Select(k => k == 0 ? 0 : n - k).ToArray();
        }

        /// <summary>Why the stored chamfers cannot be carried over to a reversed order, or null: a chamfer
        /// whose two distances differ would swap them from one edge to the other.</summary>
        public static string? ChamferBlocksReversal(IReadOnlyList<string?> chamfers)
        {
            for (int i = 0; i < chamfers.Count; i++)
            {
                var parts = chamfers[i]?.Split(' ');
                if (parts is { Length: 4 } && parts[2] == "x"
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                    && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                    && Math.Abs(x - y) > 1e-9)
                    return "point " + i.ToString(CultureInfo.InvariantCulture) + " has the chamfer " + chamfers[i]
                           + ", whose two distances would change edges";
            }
            return null;
        }

        /// <summary>What is wrong with a planned plate outline: an edge under 1 mm, points off one plane,
        /// no area left, or edges that cross.</summary>
        public static List<string> PlateProblems(IReadOnlyList<Vec3> before, IReadOnlyList<Vec3> planned)
        {
            var problems = ShortEdges(planned, closed: true);
            int n = planned.Count;
            var normal = SectionGeometry.Newell(planned);
            if (normal.Length / 2 < 1.0)
            {
                problems.Add(FormattableString.Invariant($"The outline would enclose no area (it had {Area(before):0.#} mm²)."));
                return problems;
            }
            normal = normal.Normalized();
            var centre = planned.Aggregate(new Vec3(0, 0, 0), (s, p) => s + p) / n;
            double off = planned.Max(p => Math.Abs((p - centre).Dot(normal)));
            if (off > PlaneTolerance)
                problems.Add(FormattableString.Invariant($"Its points would leave one plane by up to {off:0.##} mm (at most {PlaneTolerance} mm)."));
            var u = (planned[1] - planned[0]).Length > 1e-9 ? (planned[1] - planned[0]).Normalized() : normal.Cross(new Vec3(1, 0, 0)).Normalized();
            var v = normal.Cross(u);
            var flat = planned.Select(p => (X: (p - centre).Dot(u), Y: (p - centre).Dot(v))).ToList();
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue; // neighbours through point 0
                    if (Cross2D(flat[i], flat[(i + 1) % n], flat[j], flat[(j + 1) % n]))
                        problems.Add(string.Format(CultureInfo.InvariantCulture, "Edges {0} and {1} would cross.", i, j));
                }
            return problems;
        }

        /// <summary>What is wrong with a planned polybeam path: a segment under 1 mm.</summary>
        public static List<string> PathProblems(IReadOnlyList<Vec3> planned) => ShortEdges(planned, closed: false);

        /// <summary>
        /// The outline with one edge moved by `inward` mm (positive towards the inside, on the side the
        /// normal winds round), its two end points sliding along the neighbouring edges. Null, with the
        /// reason, when a neighbour runs parallel to the edge or the move would turn an edge round.
        /// </summary>
        public static List<Vec3>? OffsetEdge(IReadOnlyList<Vec3> points, Vec3 normal, int edge, double inward, out string? why)
        {
            int n = points.Count;
            int a = edge, b = (edge + 1) % n, before = (edge + n - 1) % n, after = (edge + 2) % n;
            var direction = points[b] - points[a];
            if (direction.Length < MinEdge)
            {
                why = "edge " + edge.ToString(CultureInfo.InvariantCulture) + " is shorter than 1 mm and has no direction to offset from.";
                return null;
            }
            var shift = normal.Cross(direction.Normalized()).Normalized() * inward;
            var newA = Meet(points[a] + shift, direction, points[before], points[a] - points[before]);
            var newB = Meet(points[a] + shift, direction, points[after], points[b] - points[after]);
            if (newA is null || newB is null)
            {
                why = "a neighbouring edge of edge " + edge.ToString(CultureInfo.InvariantCulture)
                      + " runs parallel to it, so its end points cannot slide along it.";
                return null;
            }
            if ((newB.Value - newA.Value).Dot(direction) <= MinEdge * direction.Length
                || (newA.Value - points[before]).Dot(points[a] - points[before]) <= 0
                || (points[after] - newB.Value).Dot(points[after] - points[b]) <= 0)
            {
                why = FormattableString.Invariant($"an offset of {inward:0.###} mm would turn edge {edge} or a neighbouring edge round.");
                return null;
            }
            why = null;
            var result = points.ToList();
            result[a] = newA.Value;
            result[b] = newB.Value;
            return result;
        }

        // Where the line p + s·d meets the line q + t·e, or null when they run parallel.
        private static Vec3? Meet(Vec3 p, Vec3 d, Vec3 q, Vec3 e)
        {
            var dxe = d.Cross(e);
            double denominator = dxe.Dot(dxe);
            if (denominator < 1e-9 * d.Dot(d) * e.Dot(e)) return null;
            double t = (q - p).Cross(d).Dot(dxe) / denominator;
            return q + e * t;
        }

        private static List<string> ShortEdges(IReadOnlyList<Vec3> points, bool closed)
        {
            var problems = new List<string>();
            int count = closed ? points.Count : points.Count - 1;
            for (int i = 0; i < count; i++)
            {
                double length = (points[(i + 1) % points.Count] - points[i]).Length;
                if (length < MinEdge)
                    problems.Add(FormattableString.Invariant($"Edge {i} would be {length:0.###} mm long (at least {MinEdge} mm)."));
            }
            return problems;
        }

        // Whether segments p1-p2 and q1-q2 cross properly.
        private static bool Cross2D((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) q1, (double X, double Y) q2)
        {
            static double Side((double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
                => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            double d1 = Side(q1, q2, p1), d2 = Side(q1, q2, p2), d3 = Side(p1, p2, q1), d4 = Side(p1, p2, q2);
            return d1 * d2 < -1e-9 && d3 * d4 < -1e-9;
        }
    }
}

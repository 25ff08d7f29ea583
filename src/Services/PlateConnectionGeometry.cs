using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Plane geometry of plates in the joint's frame, stated without the Tekla API.
    /// </summary>
    internal static class PlateConnectionGeometry
    {
        /// <summary>
        /// The two remaining joint axes of a plate filed under an axis, in the
        /// order the plate lays out its points.
        /// </summary>
        public static (int Out, int Up) InPlane(JointAxis axis)
        {
            // The two axes in the plate's plane. A plate under Out has u across and v up; one
            // under Across has u out and v up; anything else has u out and v across.
            switch (axis)
            {
                case JointAxis.Out: return (2, 1);
                case JointAxis.Across: return (0, 1);
                default: return (0, 2);
            }
        }

        /// <summary>A point of a plate filed under an axis, from its normal and two in-plane offsets.</summary>
        public static double[] ToJoint(JointAxis axis, double n, double u, double v)
        {
            var p = new double[3];
            var (a, b) = InPlane(axis);
            // Relies on the numeric value of JointAxis being its index in joint coordinates (0
            // out, 1 up, 2 across).
            p[(int)axis] = n;
            p[a] = u;
            p[b] = v;
            return p;
        }

        /// <summary>
        /// Why a set of plate points could not be drawn, or null if they could be.
        /// </summary>
        public static string? CheckPolygon(IReadOnlyList<(double U, double V)> points)
        {
            // Tested in order: short edges first, then area, then self-crossing, so only the first
            // fault found is reported.
            for (int i = 0; i < points.Count; i++)
            {
                var (u1, v1) = points[i];
                var (u2, v2) = points[(i + 1) % points.Count];
                // Includes the closing edge from the last point back to the first, so repeating
                // the first point at the end fails here.
                if (Math.Sqrt((u1 - u2) * (u1 - u2) + (v1 - v2) * (v1 - v2)) < 1)
                    return $"edge {i + 1} is shorter than 1 mm (repeated point?).";
            }
            // Signed area, so either winding passes; a clockwise outline has negative area.
            if (Math.Abs(Area(points)) < 1) return "has no area.";
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 2; j < points.Count; j++)
                {
                    // Edges that share a corner are not compared: j starts at i + 2, and the first
                    // and last edges meet at point 0.
                    if (i == 0 && j == points.Count - 1) continue;
                    if (SegmentsCross(points[i], points[(i + 1) % points.Count],
                        points[j], points[(j + 1) % points.Count]))
                        return $"crosses itself (edges {i + 1} and {j + 1}).";
                }
            return null;
        }

        public static double Area(IReadOnlyList<(double U, double V)> points)
        {
            double sum = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var (u1, v1) = points[i];
                var (u2, v2) = points[(i + 1) % points.Count];
                sum += u1 * v2 - u2 * v1;
            }
            // Shoelace formula, positive for counter-clockwise points. The square
            // (0,0),(10,0),(10,10),(0,10) gives 100.
            return sum / 2;
        }

        /// <summary>
        /// How far a point lies inside a polygon: positive inside by that many millimetres,
        /// negative outside. Even-odd rule.
        /// </summary>
        public static double Inside(IReadOnlyList<(double U, double V)> polygon, double u, double v)
        {
            bool inside = false;
            double nearest = double.MaxValue;
            // j trails i by one, so every edge is visited, including the one that closes the
            // polygon.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                double xi = polygon[i].U, yi = polygon[i].V;
                double xj = polygon[j].U, yj = polygon[j].V;
                // The division happens only when the edge spans v, so yj - yi is never zero there.
                if ((yi > v) != (yj > v) && u < (xj - xi) * (v - yi) / (yj - yi) + xi) inside = !inside;
                nearest = Math.Min(nearest, SegmentDistance(u, v, xi, yi, xj, yj));
            }
            // The distance is to the nearest edge, so a point exactly on an edge gives 0 whichever
            // side it is called.
            return inside ? nearest : -nearest;
        }

        private static double SegmentDistance(double u, double v, double u1, double v1, double u2, double v2)
        {
            double du = u2 - u1, dv = v2 - v1;
            double length = du * du + dv * dv;
            // A zero-length edge is treated as its first point, which avoids dividing by zero.
            double t = length < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((u - u1) * du + (v - v1) * dv) / length));
            double cu = u1 + t * du - u, cv = v1 + t * dv - v;
            return Math.Sqrt(cu * cu + cv * cv);
        }

        private static bool SegmentsCross((double U, double V) a, (double U, double V) b,
            (double U, double V) c, (double U, double V) d)
        {
            // Any point within 1e-9 of the other segment's line does not count, so touching or
            // collinear segments are not reported as crossing.
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return ((d1 > 1e-9 && d2 < -1e-9) || (d1 < -1e-9 && d2 > 1e-9))
                && ((d3 > 1e-9 && d4 < -1e-9) || (d3 < -1e-9 && d4 > 1e-9));
        }

        /// <summary>
        /// Positive when q lies to the left of the direction from o to p, negative to the right,
        /// zero on that line.
        /// </summary>
        internal static double Cross((double U, double V) o, (double U, double V) p, (double U, double V) q)
            => (p.U - o.U) * (q.V - o.V) - (p.V - o.V) * (q.U - o.U);
    }
}

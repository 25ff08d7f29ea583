using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>The plain geometry the joint readers share: points as x, y, z triples or vectors,
    /// positions clustered into bolt rows, sizes rounded to 5 mm and plate outlines laid flat.</summary>
    internal static class JointGeometry
    {
        public static Vec3 V(double[] a) => Vec3.From(a);

        public static double[] A(Vec3 v) => new[] { v.X, v.Y, v.Z };

        public static double Dot(this Vec3 v, double[] a) => v.Dot(V(a));

        public static double AbsDot(this Vec3 a, Vec3 b) => Math.Abs(a.Dot(b));

        /// <summary>Rounds to the nearest 5 mm: 412 gives 410.</summary>
        public static double Round5(double v) => Math.Round(v / 5.0, MidpointRounding.AwayFromZero) * 5.0;

        public static double Distance(Vec3 a, Vec3 b) => (a - b).Length;

        public static Vec3 Centroid(IReadOnlyList<Vec3> points)
        {
            if (points.Count == 0) return new Vec3(0, 0, 0);
            var sum = new Vec3(0, 0, 0);
            foreach (var p in points) sum += p;
            return sum / points.Count;
        }

        public static Vec3 Centroid(IReadOnlyList<double[]> points) => Centroid(points.Select(V).ToList());

        /// <summary>Values within <paramref name="gap"/> of the previous one, in sorted order, make one
        /// cluster; each cluster gives its mean, in ascending order.</summary>
        public static List<double> Cluster(IEnumerable<double> values, double gap)
        {
            var result = new List<double>();
            var run = new List<double>();
            foreach (var v in values.OrderBy(v => v))
            {
                if (run.Count > 0 && v - run[run.Count - 1] > gap)
                {
                    result.Add(run.Average());
                    run.Clear();
                }
                run.Add(v);
            }
            if (run.Count > 0) result.Add(run.Average());
            return result;
        }

        /// <summary>The distances between neighbouring values of a sorted list.</summary>
        public static List<double> Steps(IReadOnlyList<double> sorted)
        {
            var steps = new List<double>();
            for (int i = 1; i < sorted.Count; i++) steps.Add(sorted[i] - sorted[i - 1]);
            return steps;
        }

        /// <summary>How far the points reach along, up and across a member, in its own frame.</summary>
        public static FrameExtents Extents(MemberAxes f, IEnumerable<double[]> points)
        {
            var local = points.Select(p => f.ToFrame(V(p))).ToList();
            if (local.Count == 0) return new FrameExtents();
            return new FrameExtents
            {
                AMin = local.Min(p => p.Item1), AMax = local.Max(p => p.Item1),
                UMin = local.Min(p => p.Item2), UMax = local.Max(p => p.Item2),
                SMin = local.Min(p => p.Item3), SMax = local.Max(p => p.Item3)
            };
        }

        /// <summary>The unit normal of an outline (Newell's method); null when the points span no plane.</summary>
        public static Vec3? Normal(IReadOnlyList<double[]> outline)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                x += (a[1] - b[1]) * (a[2] + b[2]);
                y += (a[2] - b[2]) * (a[0] + b[0]);
                z += (a[0] - b[0]) * (a[1] + b[1]);
            }
            var n = new Vec3(x, y, z);
            return n.Length < 1e-9 ? (Vec3?)null : n.Normalized();
        }

        public static double Perimeter(IReadOnlyList<double[]> outline)
        {
            double sum = 0;
            for (int i = 0; i < outline.Count; i++) sum += Distance(V(outline[i]), V(outline[(i + 1) % outline.Count]));
            return sum;
        }

        /// <summary>Lays an outline flat in the plane of normal <paramref name="n"/>: U runs along its
        /// longest edge, V across it, both from the first point. SmallArm and BigArm are the smaller
        /// and the larger of its two extents in that plane.</summary>
        public static (List<(double U, double V)> Poly, double SmallArm, double BigArm, Vec3 U, Vec3 V, Vec3 Origin)
            Plane2D(IReadOnlyList<double[]> outline, Vec3 n)
        {
            n = n.Normalized();
            var points = outline.Select(V).ToList();
            var origin = points.Count > 0 ? points[0] : new Vec3(0, 0, 0);
            Vec3 u = new Vec3(0, 0, 0);
            for (int i = 0; i < points.Count; i++)
            {
                var e = points[(i + 1) % points.Count] - points[i];
                e -= n * e.Dot(n);
                if (e.Length > u.Length) u = e;
            }
            if (u.Length < 1e-9) u = Math.Abs(n.X) < 0.9 ? new Vec3(1, 0, 0).Cross(n) : new Vec3(0, 1, 0).Cross(n);
            u = u.Normalized();
            var v = n.Cross(u).Normalized();
            var poly = points.Select(p => ((p - origin).Dot(u), (p - origin).Dot(v))).ToList();
            double eu = poly.Count == 0 ? 0 : poly.Max(p => p.Item1) - poly.Min(p => p.Item1);
            double ev = poly.Count == 0 ? 0 : poly.Max(p => p.Item2) - poly.Min(p => p.Item2);
            return (poly, Math.Min(eu, ev), Math.Max(eu, ev), u, v, origin);
        }

        /// <summary>Whether (a, c) lies inside the flat outline or on its edge.</summary>
        public static bool Inside(List<(double U, double V)> poly, double a, double c)
        {
            if (poly.Count >= 3 && DistanceToOutline(poly, a, c) < 1e-6) return true;
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var (ui, vi) = poly[i];
                var (uj, vj) = poly[j];
                if ((vi > c) != (vj > c) && a < (uj - ui) * (c - vi) / (vj - vi) + ui) inside = !inside;
            }
            return inside;
        }

        /// <summary>The shortest distance from (a, c) to any edge of the flat outline.</summary>
        public static double DistanceToOutline(List<(double U, double V)> poly, double a, double c)
        {
            double best = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                var (u0, v0) = poly[i];
                var (u1, v1) = poly[(i + 1) % poly.Count];
                double du = u1 - u0, dv = v1 - v0, len2 = du * du + dv * dv;
                double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((a - u0) * du + (c - v0) * dv) / len2));
                double x = u0 + t * du - a, y = v0 + t * dv - c;
                best = Math.Min(best, Math.Sqrt(x * x + y * y));
            }
            return best;
        }

        /// <summary>Corner clips of a flat outline: slanted edges (neither along U nor along V) shorter
        /// than half the smaller arm. Gives their count and, when all are alike, their leg size to 5 mm.</summary>
        public static (int Count, double? Corner) Clips(List<(double U, double V)> poly, double smallArm, double bigArm)
        {
            var legs = new List<double>();
            for (int i = 0; i < poly.Count; i++)
            {
                var (u0, v0) = poly[i];
                var (u1, v1) = poly[(i + 1) % poly.Count];
                double du = Math.Abs(u1 - u0), dv = Math.Abs(v1 - v0);
                if (du < 1 || dv < 1) continue;
                if (Math.Sqrt(du * du + dv * dv) >= smallArm / 2) continue;
                legs.Add(Round5(Math.Max(du, dv)));
            }
            if (legs.Count == 0) return (0, null);
            return (legs.Count, legs.Distinct().Count() == 1 ? legs[0] : (double?)null);
        }
    }

    /// <summary>How far a set of points reaches in a member's frame: along its axis (A), up (U)
    /// and across (S).</summary>
    internal sealed class FrameExtents
    {
        public double AMin { get; set; }
        public double AMax { get; set; }
        public double UMin { get; set; }
        public double UMax { get; set; }
        public double SMin { get; set; }
        public double SMax { get; set; }
        public double ASize => AMax - AMin;
        public double USize => UMax - UMin;
        public double SSize => SMax - SMin;
    }
}

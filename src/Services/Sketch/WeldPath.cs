using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch
{
    /// <summary>
    /// Where a drawn weld or brace line runs. The line may arrive as a polyline
    /// through its corners or as just its two ends; both have to place the same
    /// weld the same way.
    /// </summary>
    public static class WeldPath
    {
        /// <summary>
        /// Closer than this to the line joining the ends, an outside vertex is a
        /// rounding of a bend rather than a corner.
        /// </summary>
        internal const double ElbowMinOffset = 30;

        /// <summary>
        /// A corner also has to stand out from the line joining the ends by at least
        /// this share of the distance between the ends.
        /// </summary>
        internal const double ElbowMinShare = 0.15;

        /// <summary>
        /// The polyline a weld or brace runs along, as JSON nodes, or null when the
        /// line has no real extent.
        /// </summary>
        public static double[][] Compute(IEnumerable<double[]> vertices)
        {
            var path = FromVertices(vertices.Select(v => new Vec3(v[0], v[1], v[2])).ToList());
            return path == null ? null : path.Select(p => new[] { p.X, p.Y, p.Z }).ToArray();
        }

        internal static List<Vec3> FromVertices(IReadOnlyList<Vec3> vertices)
        {
            var pts = new List<Vec3>();
            foreach (var v in vertices)
            {
                // Points within 0.01 of one already kept are dropped as repeats, so a closing or
                // doubled vertex does not count twice.
                if (pts.All(p => (p - v).Length > 0.01)) pts.Add(v);
            }
            if (pts.Count < 2) return null;

            // The two points furthest apart are taken as the ends, whatever order the vertices
            // came in; this is what lets a polyline and a bare two-point line give the same weld.
            int a = 0, b = 1;
            double span = -1;
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                {
                    double d = (pts[i] - pts[j]).Length;
                    if (d > span) { span = d; a = i; b = j; }
                }
            // Every point falls within 0.01 of the others, so the line has no length.
            if (span < 0.01) return null;

            Vec3 pa = pts[a], pb = pts[b];
            Vec3 dir = (pb - pa).Normalized();
            double corner = -1;
            Vec3 apex = pa;
            foreach (var p in pts)
            {
                double d = Offset(p, pa, dir);
                if (d > corner) { corner = d; apex = p; }
            }
            // Both tests must hold: with ends 1000 apart, a vertex needs more than 150 of offset;
            // with ends 100 apart, more than 30.
            if (corner > ElbowMinOffset && corner > ElbowMinShare * span)
            {
                return new List<Vec3> { pa, apex, pb };
            }

            // No clear corner: the line is described by the mean of the vertices
            // near each end, falling back to the ends themselves when those means
            // coincide.
            double width = System.Math.Max(corner * 2, 1);
            var head = pts.Where(p => System.Math.Abs((p - pa).Dot(dir)) <= width).ToList();
            var tail = pts.Where(p => System.Math.Abs((p - pb).Dot(dir)) <= width).ToList();
            Vec3 near = Mean(head), far = Mean(tail);
            if ((far - near).Length >= 0.01)
            {
                return new List<Vec3> { near, far };
            }
            return new List<Vec3> { pa, pb };
        }

        /// <summary>
        /// How far a point lies from the line through <paramref name="origin"/> along
        /// <paramref name="dir"/>, measured perpendicular to it.
        /// </summary>
        private static double Offset(Vec3 p, Vec3 origin, Vec3 dir)
        {
            var from = p - origin;
            return (from - dir * from.Dot(dir)).Length;
        }

        private static Vec3 Mean(List<Vec3> list)
        {
            var sum = new Vec3(0, 0, 0);
            foreach (var v in list) sum += v;
            // Never empty here, since each end point lies within its own band.
            return sum * (1.0 / list.Count);
        }
    }
}

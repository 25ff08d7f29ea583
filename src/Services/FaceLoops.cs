using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The faces of a solid as their loops: each face's outer loop and its holes, in mm, and whether the
    /// read went through every face (<see cref="Complete"/>) or stopped part way.
    /// </summary>
    public sealed record FaceLoops(IReadOnlyList<FaceLoops.Face> Faces, bool Complete)
    {
        /// <summary>One planar face: its outer loop and the loops of its holes.</summary>
        public sealed record Face(Vec3[] Outer, IReadOnlyList<Vec3[]> Inners);
    }

    /// <summary>Whether a segment plainly passes through a solid's face, decided from the face loops alone.</summary>
    internal static class SegmentCrossing
    {
        /// <summary>How far inside a face's outline (and outside its holes) a crossing must lie to count, mm.</summary>
        public const double Margin = 1.0;

        /// <summary>
        /// True when the segment crosses some face at a point at least <see cref="Margin"/> inside its outer
        /// loop and outside every hole; false when the loops are missing, or no crossing is that clear.
        /// </summary>
        public static bool ClearlyCrosses(FaceLoops? loops, Vec3 start, Vec3 end)
        {
            if (loops is null || !loops.Complete) return false;
            Vec3 d = end - start;
            foreach (FaceLoops.Face face in loops.Faces)
            {
                if (face.Outer.Length < 3) continue;
                Vec3 n = Newell(face.Outer);
                double len = n.Length;
                if (len < 1e-9) continue;
                n /= len;
                double toward = n.Dot(d);
                // A segment lying along the face's plane gives no clear crossing.
                if (Math.Abs(toward) < 1e-9 * d.Length) continue;
                double t = n.Dot(face.Outer[0] - start) / toward;
                if (t <= 0 || t >= 1) continue;
                Vec3 hit = start + d * t;
                if (Inside(face.Outer, n, hit, Margin) && face.Inners.All(h => h.Length < 3 || !Inside(h, n, hit, -Margin)))
                    return true;
            }
            return false;
        }

        private static Vec3 Newell(IReadOnlyList<Vec3> loop)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                Vec3 a = loop[i], b = loop[(i + 1) % loop.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vec3(x, y, z);
        }

        // Inside the loop (projected on its plane) and at least margin from its edges; a negative margin
        // widens the loop by that much instead.
        private static bool Inside(IReadOnlyList<Vec3> loop, Vec3 n, Vec3 p, double margin)
        {
            Vec3 u = (loop[1] - loop[0]).Normalized();
            Vec3 w = n.Cross(u);
            bool inside = false;
            double nearest = double.MaxValue;
            double px = (p - loop[0]).Dot(u), py = (p - loop[0]).Dot(w);
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                double xi = (loop[i] - loop[0]).Dot(u), yi = (loop[i] - loop[0]).Dot(w);
                double xj = (loop[j] - loop[0]).Dot(u), yj = (loop[j] - loop[0]).Dot(w);
                if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
                double ex = xj - xi, ey = yj - yi, l2 = ex * ex + ey * ey;
                double s = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((px - xi) * ex + (py - yi) * ey) / l2));
                nearest = Math.Min(nearest, Math.Sqrt(Math.Pow(px - xi - s * ex, 2) + Math.Pow(py - yi - s * ey, 2)));
            }
            return margin >= 0 ? inside && nearest >= margin : inside || nearest < -margin;
        }
    }
}

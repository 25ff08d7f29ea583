// Separating-axis test between a part's solid and an axis-aligned box, assuming the part's mesh is closed.
//
// A face enters the box unless one of the box's three axes, the face's own normal, or the cross product of a box axis
// with one of the face's edges separates the two; contact within Eps counts as separation. When no face enters, the
// box may still lie wholly inside the solid, which a ray-parity test from the box's centre settles.

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    internal static class SolidBoxOverlap
    {
        // Contact within this distance counts as touching, not as overlap.
        const double Eps = 1e-6;

        // True when any face reaches into the box, or the box's centre lies inside the closed mesh.
        public static bool Enters(IReadOnlyList<Vec3[][]> faces, Vec3 min, Vec3 max)
        {
            // Example: min (0,0,0) and max (2,4,6) give centre (1,2,3). The half extents on the
            // next line are also (1,2,3).
            var centre = (min + max) * 0.5;
            var half = (max - min) * 0.5;
            int elements = 0;
            var closed = new List<(Vec3 Normal, Vec3 Origin, Vec3[][] Loops)>();
            foreach (var f in faces)
            {
                if (f == null) continue;
                // Loops with fewer than three points have no area and are dropped before the
                // normal is chosen.
                Vec3[][] loops = f.Where(l => l != null && l.Length >= 3).ToArray();
                if (loops.Length == 0) continue;
                Vec3 direction = default;
                double directionLength = 0;
                foreach (var loop in loops)
                {
                    var n = Newell(loop);
                    // The longest Newell vector belongs to the largest loop. That is the outer
                    // boundary, so a hole's reversed winding never sets the face's direction.
                    if (n.Length > directionLength) { direction = n; directionLength = n.Length; }
                }
                if (directionLength < 1e-9) continue;    // a sliver: there is no plane to cut with
                elements++;
                direction *= 1.0 / directionLength;
                // One entering face is enough, so the remaining faces are not tested.
                if (FaceEnters(loops, direction, centre, half)) return true;
                // Any vertex of the face lies on its plane, so the first one serves as the plane
                // origin for the ray test.
                closed.Add((direction, loops[0][0], loops));
            }
            // With no usable face there is nothing to test against.
            return elements == 0 || Inside(closed, centre);
        }

        static bool FaceEnters(Vec3[][] loops, Vec3 normal, Vec3 centre, Vec3 half)
        {
            var vertices = loops.SelectMany(l => l).ToArray();
            // These four are the face-box axes. The nine box-axis × edge crosses tested below
            // complete the separating-axis set.
            if (Separated(vertices, new Vec3(1, 0, 0), centre, half) || Separated(vertices, new Vec3(0, 1, 0), centre, half)
                || Separated(vertices, new Vec3(0, 0, 1), centre, half) || Separated(vertices, normal, centre, half)) return false;
            foreach (var loop in loops)
                for (int i = 0; i < loop.Length; i++)
                {
                    var edge = loop[(i + 1) % loop.Length] - loop[i];
                    if (edge.Length < 1e-9) continue;
                    foreach (var axis in new[] { new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1) })
                    {
                        var cross = axis.Cross(edge);
                        // An edge parallel to the box axis gives a near-zero cross product. The
                        // bound scales with edge length, so long and short edges are judged alike.
                        if (cross.Length < 1e-9 * edge.Length) continue;
                        if (Separated(vertices, cross.Normalized(), centre, half)) return false;
                    }
                }
            return true;
        }

        static bool Separated(Vec3[] vertices, Vec3 axis, Vec3 centre, Vec3 half)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var v in vertices) { var d = v.Dot(axis); if (d < lo) lo = d; if (d > hi) hi = d; }
            var c = centre.Dot(axis);
            // This is the box's projected radius on the axis. For half (1,2,3) on the x axis it is
            // 1.
            var r = half.X * Math.Abs(axis.X) + half.Y * Math.Abs(axis.Y) + half.Z * Math.Abs(axis.Z);
            // Eps is applied on both sides, so a face merely touching a box side counts as
            // separated.
            return hi <= c - r + Eps || lo >= c + r - Eps;
        }

        // Parity of ray crossings along one fixed, arbitrarily chosen direction: an odd count puts the point inside.
        static bool Inside(List<(Vec3 Normal, Vec3 Origin, Vec3[][] Loops)> planes, Vec3 point)
        {
            var direction = new Vec3(0.5431, 0.6137, 0.5729).Normalized();
            int parity = 0;
            foreach (var (normal, origin, loops) in planes)
            {
                var facing = normal.Dot(direction);
                // A ray parallel to the plane never crosses it.
                if (Math.Abs(facing) < 1e-12) continue;
                var t = normal.Dot(origin - point) / facing;
                // Only hits ahead of the point count. A hit at the point itself does not count.
                if (t <= 0) continue;
                var hit = point + direction * t;
                // A hit inside an odd number of the face's loops is inside the outer loop but not
                // in a hole.
                if (loops.Count(loop => InPolygon(loop, hit, normal)) % 2 == 1) parity++;
            }
            return parity % 2 == 1;
        }

        static bool InPolygon(Vec3[] loop, Vec3 p, Vec3 normal)
        {
            // The dominant normal component is dropped when flattening, so the projected polygon
            // keeps the most area and cannot collapse to a line.
            double ax = Math.Abs(normal.X), ay = Math.Abs(normal.Y), az = Math.Abs(normal.Z);
            Func<Vec3, (double, double)> flat = ax >= ay && ax >= az ? v => (v.Y, v.Z)
                : ay >= az ? v => (v.X, v.Z) : (Func<Vec3, (double, double)>)(v => (v.X, v.Y));
            var (px, py) = flat(p);
            bool inside = false;
            for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
            {
                var (ix, iy) = flat(loop[i]); var (jx, jy) = flat(loop[j]);
                // The half-open rule on y counts a vertex shared by two edges once. The division
                // runs only when iy and jy differ, so it cannot be by zero.
                if (iy > py != jy > py && px < (jx - ix) * (py - iy) / (jy - iy) + ix) inside = !inside;
            }
            return inside;
        }

        // Newell's method collapses to the normal for any loop, convex or not, whereas two successive edge crosses are
        // the zero vector whenever those edges are parallel.
        static Vec3 Newell(Vec3[] loop)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % loop.Length];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vec3(x, y, z);
        }
    }
}

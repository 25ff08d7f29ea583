using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The plane-aware default for a polybeam with no orientation points and no rotation written: where
    /// its points stand in a vertical plane, the rotation <see cref="Rotation"/> is used.
    /// </summary>
    public static class PolyBeamPlaneDefault
    {
        /// <summary>The rotation used where the points stand in a vertical plane.</summary>
        public const string Rotation = "TOP";

        /// <summary>A point of the contour this close to its plane is "in the plane".</summary>
        public const double PlaneToleranceMm = 1.0;

        /// <summary>The plane's normal may lean this many degrees out of horizontal and the plane still counts as vertical.</summary>
        public const double MaxTiltDegrees = 1.0;

        /// <summary>
        /// The points' plane's normal, or null when there is no such plane: fewer than three points, points
        /// that all lie on (or within <see cref="PlaneToleranceMm"/> of) one line, or points that do not lie
        /// in one plane (within <see cref="PlaneToleranceMm"/> of it).
        /// </summary>
        public static (double X, double Y, double Z)? PlaneNormal(IReadOnlyList<PointDto> points)
        {
            if (points == null || points.Count < 3) return null;
            var o = points[0];
            // The point farthest from the first one gives the longest baseline, so the direction
            // of the line is as stable as the points allow.
            var a = points.OrderByDescending(p => Distance2(p, o)).First();
            double ax = a.X - o.X, ay = a.Y - o.Y, az = a.Z - o.Z;
            var length = Math.Sqrt(ax * ax + ay * ay + az * az);
            if (length < 1e-6) return null;
            (double X, double Y, double Z) normal = (0, 0, 0);
            double longest = 0.0;
            foreach (var p in points)
            {
                double bx = p.X - o.X, by = p.Y - o.Y, bz = p.Z - o.Z;
                var cross = (X: ay * bz - az * by, Y: az * bx - ax * bz, Z: ax * by - ay * bx);
                var l = Math.Sqrt(cross.X * cross.X + cross.Y * cross.Y + cross.Z * cross.Z);
                // The longest cross product comes from the point farthest off the baseline, giving
                // the best-conditioned normal.
                if (l > longest) { normal = cross; longest = l; }
            }
            // The cross product's length over the baseline is that point's distance from the line
            // in mm, so points all within PlaneToleranceMm of one line have no plane.
            if (longest / length <= PlaneToleranceMm) return null;
            var n = (X: normal.X / longest, Y: normal.Y / longest, Z: normal.Z / longest);
            foreach (var p in points)
                if (Math.Abs((p.X - o.X) * n.X + (p.Y - o.Y) * n.Y + (p.Z - o.Z) * n.Z) > PlaneToleranceMm)
                    return null;
            return n;
        }

        /// <summary>Whether the points stand in a vertical plane (its normal within <see cref="MaxTiltDegrees"/> of horizontal).</summary>
        public static bool InVerticalPlane(IReadOnlyList<PointDto> points)
            => PlaneNormal(points) is { } n && Math.Abs(n.Z) <= Math.Sin(MaxTiltDegrees * Math.PI / 180.0);

        /// <summary>
        /// Whether a create is a polybeam whose rotation comes from the points' plane: the kind, no
        /// orientation points, nothing written as rotation - an explicit rotation keeps its say - and
        /// points in a vertical plane.
        /// </summary>
        public static bool Applies(string kind, IReadOnlyList<PointDto> points, bool hasOrient, string givenRotation)
            => string.Equals(kind, "polybeam", StringComparison.OrdinalIgnoreCase)
               && !hasOrient && string.IsNullOrWhiteSpace(givenRotation)
               && InVerticalPlane(points);

        private static double Distance2(PointDto a, PointDto b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }
    }
}

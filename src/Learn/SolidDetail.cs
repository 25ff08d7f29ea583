using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Describes a part's shape from its analytic faces, one level below the bounding box. The faces are grouped
    /// into skins by direction. A single dominant skin set reads as a plate, described by its outline and
    /// thickness. A second skin set of comparable area, at a steep angle to the first, reads as an angle section:
    /// two legs, a length along the bend axis and a bend path. Returns false when the faces carry fewer than
    /// three points.
    /// </summary>
    public static class SolidDetail
    {
        /// <summary>Cosine past which two faces count as the same direction; below ~6 deg they are one skin.</summary>
        private const double SameDirection = 0.995;
        /// <summary>The second skin set must be at least this share of the dominant one to count as a second leg.</summary>
        private const double LegShare = 0.20;

        public static bool Describe(ScanDetail detail, IReadOnlyList<SolidFace> faces)
        {
            // The count includes points of zero-area faces, which are dropped from grouping below.
            var points = faces.SelectMany(f => f.Outer).Select(JointGeometry.V).ToList();
            if (points.Count < 3) return false;

            // Group the exterior faces by direction. Each group is one skin, weighted by its area.
            var groups = new List<(Vec3 Normal, double Area, List<SolidFace> Faces)>();
            foreach (var f in faces.Where(f => f.Area > 0).OrderByDescending(f => f.Area))
            {
                var raw = JointGeometry.V(f.Normal);
                var n = raw.Normalized();
                // A zero or unusable normal does not normalise to unit length, so its face joins
                // no group.
                if (n.Length < 0.5) continue;
                // Abs makes opposite faces join one group, so both sides of a plate count as a
                // single skin. The opposite normal is not stored, and the group keeps its first
                // face's normal.
                int j = groups.FindIndex(g => Math.Abs(g.Normal.Dot(n)) >= SameDirection);
                if (j < 0) groups.Add((n, f.Area, new List<SolidFace> { f }));
                else
                {
                    var g = groups[j];
                    g.Faces.Add(f);
                    groups[j] = (g.Normal, g.Area + f.Area, g.Faces);
                }
            }
            // Merging adds area to groups after they were created, so the face-area order no
            // longer ranks the groups. They are sorted again here.
            groups = groups.OrderByDescending(g => g.Area).ToList();

            var lo = new Vec3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            var hi = new Vec3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            // This is the box midpoint of all face points. The plate branch replaces it with the
            // outline centroid.
            detail.Centre = JointGeometry.A((lo + hi) * 0.5);

            if (groups.Count == 0)
            {
                detail.Kind = "other";
                detail.Outline = points.Select(JointGeometry.A).ToList();
                return true;
            }

            var n1 = groups[0].Normal;
            double Extent(Vec3 dir) => points.Max(p => p.Dot(dir)) - points.Min(p => p.Dot(dir));

            // The largest skin group at 60 degrees or more to the first is the candidate second leg. It only
            // counts as a leg when its area is a comparable share of the dominant one.
            var other = groups.Skip(1)
                              .Where(g => Math.Abs(g.Normal.Dot(n1)) <= 0.5)
                              .OrderByDescending(g => g.Area)
                              .FirstOrDefault();

            bool IsAngle()
            {
                // A default tuple has null Faces, which means no group was at 60 degrees or more
                // to the dominant one.
                if (other.Faces == null || other.Area < LegShare * groups[0].Area) return false;

                // The bend axis is common to both legs; each leg's width runs across it in that leg's plane.
                var a = (n1.Cross(other.Normal)).Normalized();
                var w1 = a.Cross(n1).Normalized();
                var w2 = a.Cross(other.Normal).Normalized();
                // The length is the full spread of all points along the bend axis.
                double girth = Extent(a);

                detail.Kind = "angle";
                detail.Axis = JointGeometry.A(a);
                detail.Normal = null;
                detail.Length = Math.Round(girth, 1);
                // A thickness already set on the detail is kept. Only a missing one is measured
                // from the dominant skin.
                detail.Thickness = detail.Thickness ?? Thickness(groups[0].Faces, n1);

                detail.Legs = new List<ScanLeg>
                {
                    new ScanLeg { Normal = JointGeometry.A(n1), Width = Math.Round(Extent(w1), 1) },
                    new ScanLeg { Normal = JointGeometry.A(other.Normal), Width = Math.Round(Extent(w2), 1) }
                };

                // The third direction completes a right-handed frame with the axis and the
                // dominant leg normal.
                detail.Outline = Box(points, a, n1, a.Cross(n1).Normalized());
                detail.Path = BendPath(points, a, groups[0].Faces, n1, other.Faces, other.Normal);
                return true;
            }

            if (IsAngle()) return true;

            // One skin group: a plate. Its thickness is the extent of that group along the skin normal; its
            // outline is the skin's own polygon flattened onto the midplane — the ring the face already
            // carries, so no projection is invented.
            var skinDepths = groups[0].Faces.SelectMany(f => f.Outer).Select(p => JointGeometry.V(p).Dot(n1)).ToList();
            // The midplane depth lies halfway between the skin group's extreme depths along n1.
            double mid = (skinDepths.Min() + skinDepths.Max()) / 2.0;
            // Take the ring of the group's largest face.
            var ring = groups[0].Faces.OrderByDescending(f => f.Area).First().Outer
                           .Select(JointGeometry.V)
                           .ToList();
            detail.Kind = "plate";
            detail.Normal = JointGeometry.A(n1);
            // Each ring point is moved along n1 by its offset from the midplane. For example, with
            // mid = 5 and p.n1 = 10, the point moves 5 back against n1.
            detail.Outline = ring.Select(p => JointGeometry.A(p - n1 * (p.Dot(n1) - mid))).ToList();
            detail.Thickness = detail.Thickness ?? Thickness(groups[0].Faces, n1);
            detail.Centre = JointGeometry.A(JointGeometry.Centroid(detail.Outline));
            return true;
        }

        private static double? Thickness(List<SolidFace> skins, Vec3 n)
        {
            var along = skins
                .SelectMany(f => f.Outer)
                .Select(JointGeometry.V)
                .Select(p => p.Dot(n))
                .ToList();
            double t = along.Count == 0 ? 0 : along.Max() - along.Min();
            // Spreads of 0.5 or less, including no points at all, give null rather than a
            // near-zero thickness.
            return t > 0.5 ? Math.Round(t, 1) : (double?)null;
        }

        /// <summary>
        /// The bend's centre line: the corner where the two legs' midplanes meet, halfway along the axis, and
        /// for each leg the point across that leg farthest from the corner. Three points in all.
        /// </summary>
        private static List<double[]> BendPath(List<Vec3> points, Vec3 axis,
                                               List<SolidFace> leg1, Vec3 n1,
                                               List<SolidFace> leg2, Vec3 n2)
        {
            double Mid(List<SolidFace> skins, Vec3 n)
            {
                var t = skins.SelectMany(f => f.Outer).Select(JointGeometry.V).Select(p => p.Dot(n)).ToList();
                return (t.Min() + t.Max()) / 2.0;
            }

            // The master skins are the largest of each leg. Taking more would reach the curved skin between
            // them, which lies on neither plane and poisons the wall midpoints. Where a leg has too few faces
            // to isolate these skins, the path is simply not reported.
            var master1 = leg1.OrderByDescending(f => f.Area).Take(2).ToList();
            var master2 = leg2.OrderByDescending(f => f.Area).Take(2).ToList();

            double cosine = n1.Dot(n2);
            // With fewer than two faces on either leg, or with near-parallel normals, no path is
            // reported. A zero determinant would make the corner solve divide by nearly nothing.
            if (master1.Count < 2 || master2.Count < 2 || 1 - cosine * cosine < 1e-6) return null;

            double d1 = Mid(master1, n1);
            double d2 = Mid(master2, n2);

            // Solve for the corner point on both planes:  P.n1 = d1,  P.n2 = d2,  P.axis = c.
            double det = 1 - cosine * cosine;
            // The axis is the unit cross product of n1 and n2, so it is orthogonal to both. The
            // axis term added to the corner below therefore leaves P.n1 and P.n2 unchanged. For
            // perpendicular legs the cosine is 0, which gives a = d1 and b = d2.
            double a = (d1 - cosine * d2) / det;
            double b = (d2 - cosine * d1) / det;
            var corner = n1 * a + n2 * b + axis * ((points.Min(p => p.Dot(axis)) + points.Max(p => p.Dot(axis))) / 2.0);

            return new List<double[]>
            {
                JointGeometry.A(WallMidline(master1, n1, axis, corner)),
                JointGeometry.A(corner),
                JointGeometry.A(WallMidline(master2, n2, axis, corner))
            };
        }

        /// <summary>
        /// One leg's end of the bend path: from the corner, along the direction across the leg
        /// (<paramref name="axis"/> × <paramref name="n"/>), out to the skin point whose offset in that
        /// direction is largest in magnitude.
        /// </summary>
        private static Vec3 WallMidline(List<SolidFace> skins, Vec3 n, Vec3 axis, Vec3 corner)
        {
            var across = axis.Cross(n).Normalized();
            // The signed offset is kept, so the end point lies on the leg's side of the corner
            // even when across points the other way.
            double reach = skins.SelectMany(f => f.Outer)
                                .Select(p => (JointGeometry.V(p) - corner).Dot(across))
                                .OrderByDescending(d => Math.Abs(d))
                                .First();
            return corner + across * reach;
        }

        /// <summary>
        /// A solid's faces are not the clean six of a bounding box: corner radii, chamfers and counterbores add
        /// small intermediate faces. Build the envelope from the extreme points along each of the three
        /// directions instead, so a dimension is never understated on account of a round.
        /// </summary>
        private static List<double[]> Box(List<Vec3> points, Vec3 a, Vec3 b, Vec3 c)
        {
            double Lo(Vec3 d) => points.Min(p => p.Dot(d));
            double Hi(Vec3 d) => points.Max(p => p.Dot(d));
            var axes   = new[] { a, b, c };
            var lows   = axes.Select(Lo).ToArray();
            var highs  = axes.Select(Hi).ToArray();
            var signs  = new[] { -1, 1 };

            // Eight corners, low before high on each direction.
            var corners = new List<double[]>();
            // The c sign varies fastest and a slowest, so corner i has bit 2 for a, bit 1 for b
            // and bit 0 for c, set when high.
            foreach (int sa in signs)
                foreach (int sb in signs)
                    foreach (int sc in signs)
                    {
                        double aLo = sa < 0 ? lows[0] : highs[0];
                        double bLo = sb < 0 ? lows[1] : highs[1];
                        double cLo = sc < 0 ? lows[2] : highs[2];
                        corners.Add(JointGeometry.A(a * aLo + b * bLo + c * cLo));
                    }
            return corners;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch
{
    /// <summary>
    /// Profile-section geometry for a sketch member. A member runs along the segment
    /// from <c>start</c> to <c>end</c>; a profile cross-section is drawn in the plane
    /// perpendicular to it, with <c>up</c> giving the web direction.
    /// </summary>
    public static class SketchShapes
    {
        /// <summary>
        /// A doubly-symmetric I section: flanges run along <c>up</c>, the web is
        /// <c>webThickness</c> thick along the bend normal. <paramref name="height"/>
        /// is the overall depth (along <c>up</c>), <paramref name="width"/> the total
        /// flange width (along the bend normal).
        /// </summary>
        public static List<SketchFace> ISection(PointDto start, PointDto end, PointDto up,
            double height, double width, double flangeThickness, double webThickness)
        {
            // Half-depth, half flange width and half web thickness, so the outline is centred on
            // the member axis.
            double half = height / 2, half2 = width / 2, hw = webThickness / 2;
            // The flange is capped at 90% of the half-depth so the two flanges never meet or
            // cross; a 200 deep section keeps at most 90 per flange, leaving at least a 20 web
            // between them.
            double fl = System.Math.Min(flangeThickness, half * 0.9);
            // Clockwise from the lower-left of the profile.
            var outline = new List<(double, double)>
            {
                (-half2, -half), (half2, -half), (half2, -half + fl), (hw, -half + fl),
                (hw, half - fl), (half2, half - fl), (half2, half), (-half2, half),
                (-half2, half - fl), (-hw, half - fl), (-hw, -half + fl), (-half2, -half + fl),
            };
            return Prism(outline, new List<List<(double, double)>>(), start, end, up);
        }

        /// <summary>
        /// A rectangular hollow section. A positive wall thickness cuts a rectangular
        /// void that runs the length of the member, leaving the box shell.
        /// </summary>
        public static List<SketchFace> Rhs(PointDto start, PointDto end, PointDto up,
            double height, double width, double wall)
        {
            double half = height / 2, half2 = width / 2;
            var outline = new List<(double, double)>
            {
                (-half2, -half), (half2, -half), (half2, half), (-half2, half),
            };
            var holes = new List<List<(double, double)>>();
            // A hole is cut only when the wall leaves a void; a zero, negative or too-thick wall
            // gives a solid box instead.
            if (wall > 0 && wall < System.Math.Min(half, half2))
            {
                // The void is listed counter-clockwise, the reverse of the outline, so its side
                // faces point into the void.
                holes.Add(new List<(double, double)>
                {
                    (-half2 + wall, -half + wall), (-half2 + wall, half - wall),
                    (half2 - wall, half - wall), (half2 - wall, -half + wall),
                });
            }
            return Prism(outline, holes, start, end, up);
        }

        /// <summary>
        /// A hollow circular section, approximated as a regular polygon.
        /// </summary>
        public static List<SketchFace> Tube(PointDto start, PointDto end, double diameter, double wall, int sides)
        {
            // The polygon is held to between 8 and 64 sides, so a bad count still gives a
            // round-looking tube of bounded size.
            sides = System.Math.Max(8, System.Math.Min(64, sides));
            double r = diameter / 2, rInner = r - wall;
            var outline = new List<(double, double)>();
            var inner = new List<(double, double)>();
            for (int i = 0; i < sides; i++)
            {
                double angle = 2 * System.Math.PI * i / sides;
                outline.Add((r * System.Math.Cos(angle), r * System.Math.Sin(angle)));
                // The inner ring walks the negated angle, so it runs the opposite way to the outer
                // ring and its side faces point into the bore.
                inner.Add((rInner * System.Math.Cos(-angle), rInner * System.Math.Sin(-angle)));
            }
            // As with the box section, a wall that is not positive or reaches the centre gives a
            // solid bar.
            var holes = wall > 0 && wall < r ? new List<List<(double, double)>> { inner } : new List<List<(double, double)>>();
            Vec3 tangent = (Vec3.From(end) - Vec3.From(start)).Normalized();
            // A round section has no web, so any direction across the axis will do; world X is
            // used for near-vertical members, since world Z would lie almost along the axis.
            PointDto up = System.Math.Abs(tangent.Z) > 0.9 ? new PointDto(1, 0, 0) : new PointDto(0, 0, 1);
            return Prism(outline, holes, start, end, up);
        }

        /// <summary>
        /// A flat plate given its outline on the mid-plane. <paramref name="midOutline"/> lies
        /// in the plate's plane, so the planner can ask for a vertical web or a gusset on an
        /// incline using the same shape.
        /// </summary>
        public static List<SketchFace> Plate(IList<PointDto> midOutline, double thickness)
        {
            var points = midOutline.Select(Vec3.From).ToList();
            // Fewer than three points span no plane, so there is no plate to draw.
            if (points.Count < 3) return new List<SketchFace>();

            Vec3 normal = PlannedGeometryBuilder.Normal(points);
            // The thickness is floored at 0.1, so a zero-thickness plate still has two distinct
            // faces; half of it goes to each side of the mid-plane.
            Vec3 half = normal * (System.Math.Max(thickness, 0.1) / 2);
            var upper = points.Select(p => p + half).ToList();
            var lower = points.Select(p => p - half).ToList();

            // The lower face is reversed so it faces away from the upper one.
            var faces = new List<SketchFace> { Face(upper), Face(lower.AsEnumerable().Reverse().ToList()) };
            for (int i = 0; i < points.Count; i++)
            {
                // The index wraps, so the last edge closes the outline back to its first point.
                int j = (i + 1) % points.Count;
                faces.Add(Face(new List<Vec3> { lower[i], lower[j], upper[j], upper[i] }));
            }
            return faces;
        }

        /// <summary>
        /// An oriented solid box: a point is <c>origin + min.X·axisX + min.Y·axisY +
        /// min.Z·axisZ</c>, so the box inherits whatever angle its axes are given.
        /// </summary>
        public static List<SketchFace> OrientedBox(PointDto origin, PointDto axisX, PointDto axisY, PointDto axisZ,
            PointDto min, PointDto max)
        {
            Vec3 o = Vec3.From(origin), x = Vec3.From(axisX), y = Vec3.From(axisY), z = Vec3.From(axisZ);
            Vec3 P(double lx, double ly, double lz) => o + x * lx + y * ly + z * lz;
            var c = new Vec3[8];
            int k = 0;
            // Corners 0-3 are the min-Z layer and 4-7 the max-Z layer, each going round the same
            // way; the face lists below depend on this order.
            foreach (double iz in new[] { min.Z, max.Z })
                foreach (var (ix, iy) in new[] { (min.X, min.Y), (max.X, min.Y), (max.X, max.Y), (min.X, max.Y) })
                    c[k++] = P(ix, iy, iz);
            return new List<SketchFace>
            {
                Face(new List<Vec3> { c[0], c[3], c[2], c[1] }),
                Face(new List<Vec3> { c[4], c[5], c[6], c[7] }),
                Face(new List<Vec3> { c[0], c[1], c[5], c[4] }),
                Face(new List<Vec3> { c[1], c[2], c[6], c[5] }),
                Face(new List<Vec3> { c[2], c[3], c[7], c[6] }),
                Face(new List<Vec3> { c[3], c[0], c[4], c[7] }),
            };
        }

        internal static List<SketchFace> Prism(List<(double, double)> outline,
            List<List<(double, double)>> holes, PointDto start, PointDto end, PointDto up)
        {
            Vec3 s = Vec3.From(start), e = Vec3.From(end);
            Vec3 tangent = (e - s).Normalized();
            // A zero-length member has no axis at all, so there is nothing to sketch.
            if ((e - s).Length < 1e-6) return new List<SketchFace>();
            Vec3 u = Vec3.From(up);
            // The up hint loses any part along the member, so the profile plane is always square
            // to the axis.
            u = (u - tangent * u.Dot(tangent)).Normalized();
            // A short result means the up hint was nearly parallel to the member, so an axis-based
            // fallback is used instead, as in Tube.
            if (u.Length < 0.5)
            {
                Vec3 fallback = System.Math.Abs(tangent.Z) > 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 0, 1);
                u = (fallback - tangent * fallback.Dot(tangent)).Normalized();
            }
            Vec3 side = tangent.Cross(u).Normalized();
            Vec3 At(Vec3 basePoint, (double a, double b) p) => basePoint + side * p.a + u * p.b;

            var faces = new List<SketchFace>();
            var capStart = new SketchFace { Outer = outline.Select(p => At(s, p).ToPoint()).ToList() };
            // The end cap is reversed so the two caps face away from each other.
            var capEnd = new SketchFace { Outer = outline.Select(p => At(e, p).ToPoint()).Reverse().ToList() };
            foreach (var hole in holes)
            {
                capStart.Holes.Add(hole.Select(p => At(s, p).ToPoint()).ToList());
                capEnd.Holes.Add(hole.Select(p => At(e, p).ToPoint()).Reverse().ToList());
            }
            faces.Add(capStart);
            faces.Add(capEnd);

            // The outline and every hole get side walls, so a hollow section has both its outer
            // and its inner surface.
            foreach (var loop in new[] { outline }.Concat(holes))
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = loop[i];
                    var b = loop[(i + 1) % loop.Count];
                    faces.Add(Face(new List<Vec3> { At(s, a), At(s, b), At(e, b), At(e, a) }));
                }
            }
            return faces;
        }

        private static SketchFace Face(List<Vec3> points) =>
            new SketchFace { Outer = points.Select(p => p.ToPoint()).ToList() };
    }
}

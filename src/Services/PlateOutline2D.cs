// Geometry of a cut plate in its own plane.
//
// The outline is built from contour points and their corner specs: straight
// chamfers, fillets and points on an arc. Arcs are kept as DXF bulges.
//
// The maths is 2D. Every point is in the plate's plane coordinates.

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// 2D point in the plate's own plane.
    /// </summary>
    internal readonly record struct P2(double X, double Y)
    {
        public static P2 operator +(P2 a, P2 b) => new P2(a.X + b.X, a.Y + b.Y);
        public static P2 operator -(P2 a, P2 b) => new P2(a.X - b.X, a.Y - b.Y);
        public static P2 operator *(P2 a, double k) => new P2(a.X * k, a.Y * k);
        public double Dot(P2 b) => (X * b.X) + (Y * b.Y);
        public double Cross(P2 b) => (X * b.Y) - (Y * b.X);
        public double Length => Math.Sqrt((X * X) + (Y * Y));

        public P2 Unit()
        {
            var len = Length;
            // A zero-length edge gets a zero direction. The turn at that corner is then 0, so a
            // fillet there stays a plain corner.
            return len < 1e-12 ? new P2(0, 0) : this * (1 / len);
        }

        /// <summary>90 degrees to the left of the direction.</summary>
        public P2 Left() => new P2(-Y, X);

        /// <summary>Rotation about the origin by the angle whose cos and sin are given.</summary>
        public P2 Rotate(double cos, double sin) => new P2((X * cos) - (Y * sin), (X * sin) + (Y * cos));
    }

    /// <summary>DXF LWPOLYLINE vertex: position and bulge (tan of a quarter of the sweep).</summary>
    internal readonly record struct BulgeVertex(P2 P, double Bulge);

    /// <summary>
    /// One contour point's corner. Type is "none", "line", "rounding" or "arc_point".
    /// </summary>
    internal sealed record CornerSpec(string Type, double X, double Y);

    /// <summary>
    /// A hole in the plate's plane: centre, diameter, and for a slot its axis and extra length.
    /// </summary>
    internal sealed record DxfHole(P2 Centre, double Diameter, P2 SlotAxis, double SlotExtra);

    /// <summary>
    /// The outline of a plate.
    /// </summary>
    internal sealed class PlateOutline
    {
        /// <summary>
        /// The number of arcs in the outline.
        /// </summary>
        public int Arcs { get; set; } = 0;

        /// <summary>
        /// Every outline is a closed loop, each vertex written with its bulge.
        /// </summary>
        public List<BulgeVertex> Vertices { get; } = new List<BulgeVertex>();

        /// <summary>
        /// What made the outline something other than exact. Empty means it
        /// is exact: every curve is in Vertices.
        /// </summary>
        public List<string> Problems { get; } = new List<string>();

        /// <summary>Exact outline: every curve is in the vertices.</summary>
        public bool Exact => this.Problems.Count == 0;

        /// <summary>
        /// Sum over the arcs of the area between each arc and its chord.
        /// </summary>
        public double FacetAreaBound { get; set; }
    }

    internal static class PlateOutline2D
    {
        /// <summary>
        /// Builds the outline from contour points and their corners. 'line' is a
        /// straight chamfer, X along the incoming edge and Y along the outgoing one;
        /// 'rounding' is a fillet of radius X; 'arc_point' is a point on the arc
        /// through its two neighbours; 'none' is a plain corner.
        /// </summary>
        public static PlateOutline Build(IReadOnlyList<P2> points, IReadOnlyList<CornerSpec> corners)
        {
            var o = new PlateOutline();
            int n = points.Count;
            // With too few points or mismatched corners, the outline has no vertices and one
            // problem. Exact is then false.
            if (n < 3 || corners.Count != n)
            {
                o.Problems.Add($"the contour has {n} points and {corners.Count} chamfers; at least 3 matching are needed.");
                return o;
            }

            // Expand each point into its chamfer or fillet points, then close the
            // loop between consecutive points and let the points carry the bulges.
            var expanded = new List<(Kind Kind, P2 Point, double Bulge, int CornerIndex)>();

            // How far each point's chamfer or fillet reaches along its incoming (0)
            // and outgoing (1) edge.
            var milledEdge = new double[n, 2];
            for (int i = 0; i < n; i++)
            {
                // Indices wrap, so the first and last points are neighbours in the closed loop.
                var prev = points[(i - 1 + n) % n];
                var p = points[i];
                var next = points[(i + 1) % n];
                var c = corners[i];
                var inU = (p - prev).Unit();
                var outU = (next - p).Unit();

                switch (c.Type)
                {
                    case "none":
                        expanded.Add((Kind.Plain, p, 0.0, i));
                        break;

                    case "arc_point":
                        foreach (int neighbour in new[] { (i - 1 + n) % n, (i + 1) % n })
                        {
                            // The arc through an arc point runs to its neighbours' contour points.
                            // A chamfered or filleted neighbour moves that end, so the drawn arc
                            // does not match.
                            if (corners[neighbour].Type != "none")
                                o.Problems.Add($"point {i} is an arc_point next to point {neighbour} with a '{corners[neighbour].Type}' chamfer; the arc's ends are not exact there.");
                        }
                        expanded.Add((Kind.ArcPoint, p, 0.0, i));
                        break;

                    // A chamfer with no positive length along either edge is drawn as a plain
                    // corner.
                    case "line" when c.X <= 0 && c.Y <= 0:
                        expanded.Add((Kind.Plain, p, 0.0, i));
                        break;

                    case "line":
                        milledEdge[i, 0] = c.X;
                        milledEdge[i, 1] = c.Y;
                        // The chamfer's points are taken back along the incoming edge and forward
                        // along the outgoing edge.
                        expanded.Add((Kind.Plain, p - inU * c.X, 0.0, i));
                        expanded.Add((Kind.Plain, p + outU * c.Y, 0.0, i));
                        break;

                    case "rounding":
                        // A fillet of radius X; without a radius or a turn the
                        // point stays a plain corner.
                        {
                            double cross = inU.Cross(outU);
                            double turn = Math.Atan2(cross, inU.Dot(outU));
                            if (c.X <= 0 || Math.Abs(turn) < 1e-9)
                            {
                                expanded.Add((Kind.Plain, p, 0.0, i));
                                break;
                            }
                            // The tangent length of a fillet is its radius times tan(turn/2). A
                            // 90-degree turn with radius 10 puts both tangent points 10 from the
                            // corner.
                            double t = c.X * Math.Tan(Math.Abs(turn) / 2);
                            milledEdge[i, 0] = t;
                            milledEdge[i, 1] = t;
                            // The bulge is tan(turn/4) and keeps the turn's sign, so a left turn
                            // gives a counter-clockwise arc. A 90-degree left turn gives
                            // tan(22.5°), about 0.414.
                            expanded.Add((Kind.FilletStart, p - inU * t, Math.Tan(turn / 4), i));
                            expanded.Add((Kind.Plain, p + outU * t, 0.0, i));
                            o.Arcs++;
                            o.FacetAreaBound += SegmentArea(c.X, Math.Abs(turn));
                            break;
                        }

                    default:
                        o.Problems.Add($"point {i} has a '{c.Type}' chamfer, which the exact outline does not draw.");
                        expanded.Add((Kind.Plain, p, 0.0, i));
                        break;
                }
            }

            // The chamfers at both ends of an edge must not overlap along it.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                var edge = points[j] - points[i];
                double length = edge.Length;
                // A tolerance of 0.01 mm lets chamfers that exactly meet pass.
                if (milledEdge[i, 1] + milledEdge[j, 0] > length + 0.01)
                    o.Problems.Add(FormattableString.Invariant($"the chamfers at points {i} and {j} reach {milledEdge[i, 1] + milledEdge[j, 0]:0.#} mm along an edge {length:0.#} mm long."));
            }

            // An arc point splits the arc through its neighbours into two halves:
            // the point before it carries the first half's bulge, the arc point
            // itself the second's.
            var n2 = expanded.Count;
            for (int k = 0; k < n2; k++)
            {
                var cur = expanded[k];
                var nxt = expanded[(k + 1) % n2];

                double bulge = 0;
                if (cur.Kind == Kind.FilletStart)
                    bulge = cur.Bulge;
                else if (nxt.Kind == Kind.ArcPoint)
                {
                    var afterNext = expanded[(k + 2) % n2];
                    // Only this call passes the outline, so each arc point's arc is counted once
                    // in Arcs and FacetAreaBound. The call for the second half passes null.
                    bulge = HalfArcBulges(cur.Point, nxt.Point, afterNext.Point, o).FromStart;
                }
                else if (cur.Kind == Kind.ArcPoint)
                    bulge = HalfArcBulges(expanded[(k - 1 + n2) % n2].Point, cur.Point, nxt.Point, null).ToEnd;

                o.Vertices.Add(new BulgeVertex(cur.Point, bulge));
            }

            return o;
        }

        /// <summary>Bulges of the two halves of the arc a-m-b through its three points; zero when they are in line.</summary>
        internal static (double FromStart, double ToEnd) HalfArcBulges(P2 a, P2 m, P2 b, PlateOutline? count)
        {
            double cross = (m - a).Cross(b - m);
            // The collinearity test scales with the squared chord length, so the tolerance holds
            // at any plate size. Without this return, Circumcentre would divide by a zero
            // determinant.
            if (Math.Abs(cross) < 1e-9 * Math.Max(1, (b - a).Length * (b - a).Length))
                return (0, 0);

            var centre = Circumcentre(a, m, b);
            double radius = (a - centre).Length;
            int dir = Math.Sign(cross);

            double Sweep(P2 from, P2 to)
            {
                // The raw angle difference is folded into (0, 2π] in the arc's own direction. A
                // half can never have zero sweep, and a sweep past π is kept.
                double s = dir * (Math.Atan2((to - centre).Y, (to - centre).X) - Math.Atan2((from - centre).Y, (from - centre).X));
                while (s <= 0) s += Math.PI * 2;
                while (s > Math.PI * 2) s -= Math.PI * 2;
                return s;
            }

            double sweep1 = Sweep(a, m), sweep2 = Sweep(m, b);
            if (count is not null)
            {
                count.Arcs++;
                count.FacetAreaBound += SegmentArea(radius, sweep1) + SegmentArea(radius, sweep2);
            }
            // dir makes both bulges share the sign of the turn a-m-b. Counter-clockwise arcs are
            // positive, as in DXF.
            return (dir * Math.Tan(sweep1 / 4), dir * Math.Tan(sweep2 / 4));
        }

        internal static P2 Circumcentre(P2 a, P2 b, P2 c)
        {
            // d is zero only for collinear points. Callers rule that out before calling.
            double d = 2 * ((a.X * (b.Y - c.Y)) + (b.X * (c.Y - a.Y)) + (c.X * (a.Y - b.Y)));
            double a2 = (a.X * a.X) + (a.Y * a.Y), b2 = (b.X * b.X) + (b.Y * b.Y), c2 = (c.X * c.X) + (c.Y * c.Y);
            return new P2(((a2 * (b.Y - c.Y)) + (b2 * (c.Y - a.Y)) + (c2 * (a.Y - b.Y))) / d,
                          ((a2 * (c.X - b.X)) + (b2 * (a.X - c.X)) + (c2 * (b.X - a.X))) / d);
        }

        /// <summary>
        /// This is the area between an arc and its chord, r²/2 · (θ − sin θ). For r = 10 and θ =
        /// π/2 it is 50 · (1.5708 − 1) ≈ 28.5.
        /// </summary>
        internal static double SegmentArea(double radius, double sweep) => radius * radius / 2 * (sweep - Math.Sin(sweep));

        private enum Kind { Plain, FilletStart, ArcPoint }
    }

    internal static class BulgePolyline
    {
        /// <summary>Centre, radius, start angle and sweep of the arc joining two bulge vertices; null for a straight step.</summary>
        internal static (P2 Centre, double Radius, double StartAngle, double Sweep)? Arc(BulgeVertex a, BulgeVertex b)
        {
            if (Math.Abs(a.Bulge) < 1e-12) return null;
            // The sweep is 4·atan(bulge). A bulge of 1 gives π, a half circle.
            double sweep = 4 * Math.Atan(a.Bulge);
            var d = b.P - a.P;
            double len = d.Length;
            if (len < 1e-12) return null;
            // The radius comes from the chord: len / (2·sin(|θ|/2)). A chord of 10 with bulge 1
            // gives radius 5.
            double radius = len / (2 * Math.Sin(Math.Abs(sweep) / 2));
            var mid = (a.P + b.P) * 0.5;
            // h is the distance from the chord's midpoint to the centre. It is 0 for a half
            // circle.
            double h = radius * Math.Cos(Math.Abs(sweep) / 2);
            var left = d.Unit().Left();
            // The centre lies left of the chord for a positive (counter-clockwise) sweep and right
            // for a negative one.
            var centre = mid + left * (Math.Sign(sweep) * h);
            double start = Math.Atan2((a.P - centre).Y, (a.P - centre).X);
            return (centre, radius, start, sweep);
        }

        /// <summary>Signed area of the loop, bulges included: shoelace plus each curve's circular segment.</summary>
        public static double SignedArea(IReadOnlyList<BulgeVertex> loop)
        {
            double area = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                area += a.P.Cross(b.P) / 2;
                var arc = Arc(a, b);
                if (arc is { } arc2)
                    area += Math.Sign(arc2.Sweep) * PlateOutline2D.SegmentArea(arc2.Radius, Math.Abs(arc2.Sweep));
            }
            return area;
        }

        /// <summary>Bounding box taking each arc's extreme points at the quarter angles.</summary>
        public static (double MinX, double MinY, double MaxX, double MaxY) Bounds(IEnumerable<BulgeVertex> loop)
        {
            var vs = loop.ToList();
            // With an empty loop the bounds keep their starting extremes, so max − min is
            // negative.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            void Add(P2 p) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
            for (int i = 0; i < vs.Count; i++)
            {
                Add(vs[i].P);
                var arc = Arc(vs[i], vs[(i + 1) % vs.Count]);
                if (arc is { } a)
                    for (int k = 0; k < 4; k++)
                    {
                        double angle = k * Math.PI / 2;
                        // An arc can only reach past its end points at the 0, 90, 180 and 270
                        // degree points. Only those inside the sweep are added.
                        if (OnArc(a.StartAngle, a.Sweep, angle))
                            Add(a.Centre + new P2(Math.Cos(angle), Math.Sin(angle)) * a.Radius);
                    }
            }
            return (minX, minY, maxX, maxY);
        }

        /// <summary>Distance from a point to the loop, arcs included (distance to the arc, within its sweep).</summary>
        public static double Distance(IReadOnlyList<BulgeVertex> loop, P2 p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                var arc = Arc(a, b);
                if (arc is { } arc2)
                {
                    double angle = Math.Atan2((p - arc2.Centre).Y, (p - arc2.Centre).X);
                    // Off the sweep, the nearest point of the arc is one of its ends.
                    best = Math.Min(best, OnArc(arc2.StartAngle, arc2.Sweep, angle)
                        ? Math.Abs((p - arc2.Centre).Length - arc2.Radius)
                        : Math.Min((p - a.P).Length, (p - b.P).Length));
                }
                else
                {
                    var ab = b.P - a.P;
                    double d = ab.Dot(ab);
                    // The projection is clamped to the segment. A zero-length step becomes its
                    // start point.
                    double t = d < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a.P).Dot(ab) / d));
                    best = Math.Min(best, (a.P + ab * t - p).Length);
                }
            }
            return best;
        }

        static bool OnArc(double start, double sweep, double angle)
        {
            // The angle is measured from the start in the arc's direction and folded into [0, 2π).
            // The small tolerance keeps the end angle itself on the arc.
            double a = Math.Sign(sweep) * (angle - start);
            while (a < 0) a += Math.PI * 2;
            while (a >= Math.PI * 2) a -= Math.PI * 2;
            return a <= Math.Abs(sweep) + 1e-12;
        }

        /// <summary>
        /// A slotted hole as a four-point bulge loop: the two round ends are
        /// 180-degree arcs, the long sides straight. The straight part is
        /// extra long along the axis.
        /// </summary>
        public static List<BulgeVertex> Obround(P2 centre, P2 axis, double diameter, double extra)
        {
            var u = axis.Unit();
            // Each end is moved by half the extra length, so the straight sides are extra long.
            // Diameter 22 with extra 10 is 32 overall.
            var along = u * (extra / 2);
            var across = u.Left() * (diameter / 2);
            return new List<BulgeVertex>
            {
                new BulgeVertex(centre - along - across, 0),
                new BulgeVertex(centre + along - across, 1), // end-cap arc
                new BulgeVertex(centre + along + across, 0),
                new BulgeVertex(centre - along + across, 1), // end-cap arc
            };
        }
    }

    /// <summary>
    /// A plate in its own plane: outer contour, inner contours, holes and text.
    /// Normalize puts the plate at the origin with its longest straight edge
    /// along the x-axis.
    /// </summary>
    internal sealed class PlateDxfDrawing
    {
        /// <summary>Outer contour as bulge vertices.</summary>
        public List<BulgeVertex> Outer { get; set; } = new List<BulgeVertex>();
        public List<List<BulgeVertex>> Inner { get; } = new List<List<BulgeVertex>>();
        public List<DxfHole> Holes { get; } = new List<DxfHole>();
        public List<string> Text { get; } = new List<string>();

        /// <summary>
        /// Rotates the plate so its longest straight contour edge lies along the
        /// x-axis, then translates it so its bounding box starts at the origin.
        /// </summary>
        public (double Width, double Height) Normalize()
        {
            double best = 0;
            P2? axis = null;
            for (int i = 0; i < Outer.Count; i++)
            {
                var a = Outer[i];
                var b = Outer[(i + 1) % Outer.Count];
                double length = (b.P - a.P).Length;
                // The 1e-6 margin keeps the first of several equal longest edges. Arc steps are
                // never chosen as the axis.
                if (Math.Abs(a.Bulge) < 1e-12 && length > best + 1e-6)
                {
                    best = length;
                    axis = (b.P - a.P).Unit();
                }
            }
            if (axis is { } u)
            {
                // Rotate by minus the edge's angle so it points along x.
                double cos = u.X, sin = -u.Y;
                // Slot axes are rotated too, so slots keep their direction relative to the plate.
                Transform(p => p.Rotate(cos, sin), d => d.Rotate(cos, sin));
            }

            // Bounds are taken after the rotation, so arcs are measured in the final orientation.
            var (minX, minY, maxX, maxY) = BulgePolyline.Bounds(Outer);
            var shift = new P2(-minX, -minY);
            // Directions are vectors, so translation leaves them unchanged.
            Transform(p => p + shift, d => d);
            return (maxX - minX, maxY - minY);
        }

        /// <summary>Holes and contours travel together, so the transform is written once.</summary>
        private void Transform(Func<P2, P2> point, Func<P2, P2> direction)
        {
            // Bulges are copied unchanged. A rotation or translation keeps every arc's sweep and
            // direction.
            Outer = Outer.Select(v => new BulgeVertex(point(v.P), v.Bulge)).ToList();
            for (int i = 0; i < Inner.Count; i++)
                Inner[i] = Inner[i].Select(v => new BulgeVertex(point(v.P), v.Bulge)).ToList();
            for (int i = 0; i < Holes.Count; i++)
            {
                var h = Holes[i];
                Holes[i] = h with { Centre = point(h.Centre), SlotAxis = direction(h.SlotAxis) };
            }
        }
    }
}

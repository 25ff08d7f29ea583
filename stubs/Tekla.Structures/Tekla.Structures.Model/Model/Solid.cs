// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. The solid of a part: its cross-section outline swept along its axis (or a plate's contour
// given its thickness), as planar faces (a tube's with its hollow), less its boolean cuts; boxes, line and plane
// intersections are computed on those faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Solid;

namespace Tekla.Structures.Model
{
    public class Solid
    {
        public enum SolidCreationTypeEnum { RAW, FITTED, NORMAL, HIGH_ACCURACY, PLANECUTTED, NORMAL_WITHOUT_EDGECHAMFERS }

        private readonly List<List<Point>> faces = new List<List<Point>>();
        private readonly Identifier origin;

        private Solid(Identifier origin) { this.origin = origin; }

        public Point MinimumPoint => Corner(Math.Min);
        public Point MaximumPoint => Corner(Math.Max);

        private Point Corner(Func<double, double, double> pick)
        {
            var all = faces.SelectMany(f => f).ToList();
            if (all.Count == 0) return new Point();
            return new Point(all.Select(p => p.X).Aggregate(pick), all.Select(p => p.Y).Aggregate(pick), all.Select(p => p.Z).Aggregate(pick));
        }

        public bool IsValid() => faces.Count > 0;

        /// <summary>
        /// Each face gets exactly one loop, copied from its points. In Tekla a face can carry
        /// further loops after the outer one for openings in it. Here a hollow section's caps come
        /// as separate quads between the outer and inner outline instead.
        /// </summary>
        public FaceEnumerator GetFaceEnumerator() =>
            new FaceEnumerator(faces.Select(f => new Face(PartGeometry.Normal(f), new[] { new Loop(f.Select(p => new Point(p))) }, origin)));

        /// <summary>The points where a segment crosses the faces.</summary>
        public ArrayList Intersect(LineSegment segment)
        {
            var hits = new ArrayList();
            Point a = segment.StartPoint, b = segment.EndPoint;
            var d = new Vector(b - a);
            foreach (var face in faces)
            {
                Vector n = PartGeometry.Normal(face);
                double den = n.Dot(d);
                if (Math.Abs(den) < 1e-12) continue;
                double t = n.Dot(new Vector(face[0] - a)) / den;
                if (t < -1e-9 || t > 1 + 1e-9) continue;
                var p = new Point(a.X + d.X * t, a.Y + d.Y * t, a.Z + d.Z * t);
                if (Inside(face, n, p) && !hits.OfType<Point>().Any(h => Distance.PointToPoint(h, p) < 1e-6)) hits.Add(p);
            }
            return hits;
        }

        /// <summary>The points where the segment between two points crosses the faces.</summary>
        public ArrayList Intersect(Point point1, Point point2) => Intersect(new LineSegment(point1, point2));

        /// <summary>The section of the solid by the plane through three points: loops of points.</summary>
        public ArrayList Intersect(Point point1, Point point2, Point point3) => new ArrayList(Section(point1, point2, point3).Select(l => new ArrayList(l.ToArray())).ToArray());

        /// <summary>The section's loops, as one item of loops.</summary>
        public IEnumerator IntersectAllFaces(Point point1, Point point2, Point point3) =>
            new ArrayList { Intersect(point1, point2, point3) }.GetEnumerator();

        public IEnumerator GetAllIntersectionPoints(Point point1, Point point2, Point point3) =>
            Section(point1, point2, point3).SelectMany(l => l).ToList().GetEnumerator();

        private List<List<Point>> Section(Point p1, Point p2, Point p3)
        {
            Vector n = new Vector(p2 - p1).Cross(new Vector(p3 - p1));
            if (n.GetLength() < 1e-12) return new List<List<Point>>();
            n.Normalize();
            double Side(Point p) => n.Dot(new Vector(p - p1));
            var segments = new List<(Point A, Point B)>();
            foreach (var face in faces)
            {
                var cuts = new List<Point>();
                for (int i = 0; i < face.Count; i++)
                {
                    Point a = face[i], b = face[(i + 1) % face.Count];
                    double sa = Side(a), sb = Side(b);
                    if ((sa > 1e-9 && sb < -1e-9) || (sa < -1e-9 && sb > 1e-9))
                    {
                        double t = sa / (sa - sb);
                        cuts.Add(new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t));
                    }
                    else if (Math.Abs(sa) <= 1e-9) cuts.Add(new Point(a));
                }
                if (cuts.Count < 2) continue;
                // order the cuts along the line the planes share and pair them
                var dir = PartGeometry.Normal(face).Cross(n);
                var ordered = cuts.OrderBy(c => dir.Dot(new Vector(c))).ToList();
                for (int i = 0; i + 1 < ordered.Count; i += 2)
                    if (Distance.PointToPoint(ordered[i], ordered[i + 1]) > 1e-9) segments.Add((ordered[i], ordered[i + 1]));
            }
            // chain the segments into loops
            var loops = new List<List<Point>>();
            while (segments.Count > 0)
            {
                var loop = new List<Point> { segments[0].A, segments[0].B };
                segments.RemoveAt(0);
                bool grew = true;
                while (grew && segments.Count > 0)
                {
                    grew = false;
                    Point end = loop[loop.Count - 1];
                    for (int i = 0; i < segments.Count; i++)
                    {
                        Point next = Distance.PointToPoint(segments[i].A, end) < 1e-6 ? segments[i].B
                            : Distance.PointToPoint(segments[i].B, end) < 1e-6 ? segments[i].A : null;
                        if (next == null) continue;
                        segments.RemoveAt(i);
                        if (Distance.PointToPoint(next, loop[0]) >= 1e-6) loop.Add(next);
                        grew = true;
                        break;
                    }
                }
                loops.Add(loop);
            }
            return loops;
        }

        private static bool Inside(List<Point> face, Vector n, Point p)
        {
            // project on the plane's main axes and count crossings
            int drop = Math.Abs(n.X) >= Math.Abs(n.Y) && Math.Abs(n.X) >= Math.Abs(n.Z) ? 0 : Math.Abs(n.Y) >= Math.Abs(n.Z) ? 1 : 2;
            (double U, double V) P(Point q) => drop == 0 ? (q.Y, q.Z) : drop == 1 ? (q.X, q.Z) : (q.X, q.Y);
            var (pu, pv) = P(p);
            bool inside = false;
            for (int i = 0, j = face.Count - 1; i < face.Count; j = i++)
            {
                var (iu, iv) = P(face[i]);
                var (ju, jv) = P(face[j]);
                if ((iv > pv) != (jv > pv) && pu < (ju - iu) * (pv - iv) / (jv - iv) + iu) inside = !inside;
                // on an edge counts as inside
                double cross = (ju - iu) * (pv - iv) - (jv - iv) * (pu - iu);
                if (Math.Abs(cross) < 1e-6 && pu >= Math.Min(iu, ju) - 1e-6 && pu <= Math.Max(iu, ju) + 1e-6 && pv >= Math.Min(iv, jv) - 1e-6 && pv <= Math.Max(iv, jv) + 1e-6) return true;
            }
            return inside;
        }

        // ---- building ----

        // A hollow section's prism has the inner outline too (as many points as the outer one): its caps are the
        // quads between the two, its inner sides face the hollow.
        private void Prism(List<Point> bottom, Vector along, List<Point> inner = null)
        {
            List<Point> Moved(List<Point> l) => l.Select(p => new Point(p.X + along.X, p.Y + along.Y, p.Z + along.Z)).ToList();
            var top = Moved(bottom);
            // caps face outwards: the bottom against the sweep, the top with it
            foreach (var (cap, sign) in inner == null ? new[] { (bottom.ToList(), 1.0), (top.ToList(), -1.0) }
                : Enumerable.Range(0, bottom.Count).SelectMany(i => new[] { (Quad(bottom, inner, i), 1.0), (Quad(top, Moved(inner), i), -1.0) }))
            {
                if (PartGeometry.Normal(cap).Dot(along) * sign > 0) cap.Reverse();
                faces.Add(cap);
            }
            Sides(bottom, top, PartGeometry.Normal(bottom).Dot(along) < 0);
            if (inner != null) Sides(inner, Moved(inner), PartGeometry.Normal(inner).Dot(along) >= 0);
        }

        private static List<Point> Quad(List<Point> outer, List<Point> inner, int i)
        {
            int j = (i + 1) % outer.Count;
            return new List<Point> { outer[i], outer[j], inner[j], inner[i] };
        }

        private void Sides(List<Point> bottom, List<Point> top, bool reversed)
        {
            for (int i = 0; i < bottom.Count; i++)
            {
                int j = (i + 1) % bottom.Count;
                var side = new List<Point> { bottom[i], bottom[j], top[j], top[i] };
                if (reversed) side.Reverse();
                faces.Add(side);
            }
        }

        /// <summary>True when boolean cuts were taken off the solid.</summary>
        internal bool IsCut { get; private set; }

        /// <summary>The enclosed volume (mm³), from the outward faces.</summary>
        internal double Volume()
        {
            double v = 0;
            foreach (var f in faces)
                for (int i = 1; i + 1 < f.Count; i++)
                    v += new Vector(f[0]).Dot(new Vector(f[i]).Cross(new Vector(f[i + 1])));
            return Math.Abs(v) / 6;
        }

        // Takes off the parts of the boolean cuts hanging on the part (in the store's global terms).
        private void TakeOffCuts(Part part)
        {
            int id = part.Identifier?.ID ?? 0;
            if (id == 0) return;
            string father = "Father@=" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var cutters = ModelStore.WithLine(typeof(BooleanPart), l => l == father).Select(i => ModelStore.Get(i, 1)).OfType<BooleanPart>().Select(b => { b.ToGlobal(); return b; })
                .Where(b => b.Type != BooleanPart.BooleanTypeEnum.BOOLEAN_ADD && b.OperativePart != null).Select(b => Of(b.OperativePart)).ToList();
            if (cutters.Count == 0) return;
            var left = SolidCut.Subtract(faces, cutters.SelectMany(c => c.faces).ToList());
            faces.Clear();
            faces.AddRange(left);
            IsCut = true;
        }

        internal Solid TransformedBy(Matrix matrix)
        {
            var solid = new Solid(origin) { IsCut = IsCut };
            solid.faces.AddRange(faces.Select(f => f.Select(matrix.Transform).ToList()));
            return solid;
        }

        internal static Solid Of(Part part)
        {
            var solid = new Solid(part.Identifier);
            var line = PartGeometry.CenterLine(part);
            if (part is ContourPlate || part is BentPlate)
            {
                var legs = part is BentPlate bent
                    ? bent.Geometry.Sections.Select(s => s.GeometryNode).OfType<PolygonNode>().Select(n => n.Contour.ContourPoints.OfType<Point>().ToList()).ToList()
                    : new List<List<Point>> { line };
                double t = PartGeometry.Thickness(part);
                foreach (var leg in legs.Where(l => l.Count >= 3))
                {
                    Vector n = PartGeometry.Normal(leg);
                    solid.Prism(leg.Select(p => new Point(p.X - n.X * t / 2, p.Y - n.Y * t / 2, p.Z - n.Z * t / 2)).ToList(), n * t);
                }
                solid.TakeOffCuts(part);
                return solid;
            }
            ProfileShape shape = ProfileShape.Parse(part.Profile.ProfileString);
            var outline = shape.Outline();
            var hollow = shape.Hollow();
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var x = new Vector(line[i + 1] - line[i]);
                if (x.GetLength() < 1e-9) continue;
                var xn = x.GetNormal();
                Vector y = PartGeometry.Across(xn, part.Position);
                Vector z = xn.Cross(y);
                Point o = line[i];
                List<Point> At(List<(double Z, double Y)> l) => l.Select(c => new Point(o.X + z.X * c.Z + y.X * c.Y, o.Y + z.Y * c.Z + y.Y * c.Y, o.Z + z.Z * c.Z + y.Z * c.Y)).ToList();
                solid.Prism(At(outline), x, hollow == null ? null : At(hollow));
            }
            solid.TakeOffCuts(part);
            return solid;
        }

        /// <summary>A weld as a small box around the line where its two objects' boxes meet.</summary>
        internal static Solid OfWeld(BaseWeld weld)
        {
            // The weld's solid here is only a box. It spans the overlap of its two parts' bounding
            // boxes, padded on every side by the larger weld size, at least 1 mm. It is empty when
            // either object is not a part or the padded boxes do not meet. Tekla gives the weld
            // bead's own shape.
            var solid = new Solid(weld.Identifier);
            if (!((weld.MainObject != null ? ModelStore.Get(weld.MainObject.Identifier) : null) is Part main)
                || !((weld.SecondaryObject != null ? ModelStore.Get(weld.SecondaryObject.Identifier) : null) is Part second)) return solid;
            Solid a = main.GetSolid(), b = second.GetSolid();
            double size = Math.Max(1, Math.Max(weld.SizeAbove, weld.SizeBelow));
            var lo = new Point(Math.Max(a.MinimumPoint.X, b.MinimumPoint.X) - size, Math.Max(a.MinimumPoint.Y, b.MinimumPoint.Y) - size, Math.Max(a.MinimumPoint.Z, b.MinimumPoint.Z) - size);
            var hi = new Point(Math.Min(a.MaximumPoint.X, b.MaximumPoint.X) + size, Math.Min(a.MaximumPoint.Y, b.MaximumPoint.Y) + size, Math.Min(a.MaximumPoint.Z, b.MaximumPoint.Z) + size);
            if (lo.X > hi.X || lo.Y > hi.Y || lo.Z > hi.Z) return solid;
            solid.Prism(new List<Point> { new Point(lo.X, lo.Y, lo.Z), new Point(hi.X, lo.Y, lo.Z), new Point(hi.X, hi.Y, lo.Z), new Point(lo.X, hi.Y, lo.Z) }, new Vector(0, 0, hi.Z - lo.Z));
            return solid;
        }
    }
}

// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. Boolean cuts of solids: the faces of one solid less another, by the plain binary space
// partition of their faces (each face split by the other solid's face planes, the pieces inside it dropped).
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    internal static class SolidCut
    {
        private const double Eps = 1e-5;

        private sealed class Face
        {
            public readonly List<Point> Points;
            public Vector Normal;
            public double W;

            public Face(List<Point> points)
            {
                Points = points;
                Normal = PartGeometry.Normal(points);
                W = Normal.Dot(new Vector(points[0]));
            }

            public void Flip()
            {
                Points.Reverse();
                Normal = new Vector(-Normal.X, -Normal.Y, -Normal.Z);
                W = -W;
            }
        }

        private sealed class Node
        {
            private Vector normal;
            private double w;
            private Node front, back;
            private List<Face> faces = new List<Face>();

            public void Invert()
            {
                foreach (var f in faces) f.Flip();
                if (normal != null) { normal = new Vector(-normal.X, -normal.Y, -normal.Z); w = -w; }
                front?.Invert();
                back?.Invert();
                (front, back) = (back, front);
            }

            // The pieces of the faces outside this node's solid.
            public List<Face> Clip(List<Face> list)
            {
                if (normal == null) return list.ToList();
                var f = new List<Face>();
                var b = new List<Face>();
                foreach (var face in list) Split(normal, w, face, f, b, f, b);
                f = front != null ? front.Clip(f) : f;
                b = back != null ? back.Clip(b) : new List<Face>();
                return f.Concat(b).ToList();
            }

            public void ClipTo(Node other)
            {
                faces = other.Clip(faces);
                front?.ClipTo(other);
                back?.ClipTo(other);
            }

            public List<Face> All() =>
                faces.Concat(front?.All() ?? new List<Face>()).Concat(back?.All() ?? new List<Face>()).ToList();

            public void Build(List<Face> list)
            {
                if (list.Count == 0) return;
                if (normal == null) { normal = list[0].Normal; w = list[0].W; }
                var f = new List<Face>();
                var b = new List<Face>();
                foreach (var face in list) Split(normal, w, face, faces, faces, f, b);
                if (f.Count > 0) (front ??= new Node()).Build(f);
                if (b.Count > 0) (back ??= new Node()).Build(b);
            }
        }

        private static void Split(Vector n, double w, Face face, List<Face> coplanarFront, List<Face> coplanarBack, List<Face> front, List<Face> back)
        {
            const int Coplanar = 0, Front = 1, Back = 2, Spanning = 3;
            var types = face.Points.Select(p => { double t = n.Dot(new Vector(p)) - w; return t < -Eps ? Back : t > Eps ? Front : Coplanar; }).ToList();
            int kind = types.Aggregate(0, (a, t) => a | t);
            if (kind == Coplanar) (n.Dot(face.Normal) > 0 ? coplanarFront : coplanarBack).Add(face);
            else if (kind == Front) front.Add(face);
            else if (kind == Back) back.Add(face);
            else
            {
                var f = new List<Point>();
                var b = new List<Point>();
                for (int i = 0; i < face.Points.Count; i++)
                {
                    int j = (i + 1) % face.Points.Count;
                    Point a = face.Points[i], c = face.Points[j];
                    if (types[i] != Back) f.Add(a);
                    if (types[i] != Front) b.Add(a);
                    if ((types[i] | types[j]) == Spanning)
                    {
                        double t = (w - n.Dot(new Vector(a))) / n.Dot(new Vector(c - a));
                        var at = new Point(a.X + (c.X - a.X) * t, a.Y + (c.Y - a.Y) * t, a.Z + (c.Z - a.Z) * t);
                        f.Add(at);
                        b.Add(new Point(at));
                    }
                }
                if (f.Count >= 3) front.Add(new Face(f) { Normal = face.Normal, W = face.W });
                if (b.Count >= 3) back.Add(new Face(b) { Normal = face.Normal, W = face.W });
            }
        }

        /// <summary>The faces of the first solid less the second (both outward, as lists of points).</summary>
        public static List<List<Point>> Subtract(List<List<Point>> solid, List<List<Point>> cutter)
        {
            var a = new Node();
            a.Build(Convex(solid));
            var b = new Node();
            b.Build(Convex(cutter));
            a.Invert();
            a.ClipTo(b);
            b.ClipTo(a);
            b.Invert();
            b.ClipTo(a);
            b.Invert();
            a.Build(b.All());
            a.Invert();
            return a.All().Select(f => f.Points).ToList();
        }

        // Faces split into convex pieces (a section's cap into triangles, ear by ear), as the partition needs.
        private static List<Face> Convex(List<List<Point>> faces)
        {
            var result = new List<Face>();
            foreach (var points in faces.Where(f => f.Count >= 3))
            {
                Vector n = PartGeometry.Normal(points);
                bool Left(Point a, Point b, Point c) => new Vector(b - a).Cross(new Vector(c - b)).Dot(n) > -1e-9;
                var left = points.Select(p => new Point(p)).ToList();
                if (Enumerable.Range(0, left.Count).All(i => Left(left[i], left[(i + 1) % left.Count], left[(i + 2) % left.Count])))
                {
                    result.Add(new Face(left));
                    continue;
                }
                while (left.Count > 3)
                {
                    int ear = Enumerable.Range(0, left.Count).FirstOrDefault(i =>
                    {
                        Point a = left[(i + left.Count - 1) % left.Count], b = left[i], c = left[(i + 1) % left.Count];
                        return Left(a, b, c) && !left.Any(p => p != a && p != b && p != c && Left(a, b, p) && Left(b, c, p) && Left(c, a, p));
                    });
                    result.Add(new Face(new List<Point> { left[(ear + left.Count - 1) % left.Count], left[ear], left[(ear + 1) % left.Count] }) { Normal = n, W = n.Dot(new Vector(left[ear])) });
                    left.RemoveAt(ear);
                }
                result.Add(new Face(left) { Normal = n, W = n.Dot(new Vector(left[0])) });
            }
            return result;
        }
    }
}

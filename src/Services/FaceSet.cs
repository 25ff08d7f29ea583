// A part's exterior as a set of planar faces: distances are measured against the faces' planes and outlines, and
// inside/outside is settled by ray parity over the whole set.

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    // A part's exterior, stated as planes that can be measured against.
    internal sealed class FaceSet
    {
        // Away in no particular direction, so that the ray rarely rides a face or grazes an edge.
        static readonly Vec3 RayDirection = new Vec3(0.5773, 0.3101, 0.7549).Normalized();

        FaceSet(List<Face> faces) => Faces = faces;

        public IReadOnlyList<Face> Faces { get; }

        // Null when nothing usable was drawn, so the caller can keep the bodies it had.
        public static FaceSet From(IReadOnlyList<Vec3[]> polygons)
        {
            if (polygons is null) return null;
            // Faces with area at or below 1e-6 are discarded, so every kept face has a unit normal
            // and a U/W frame.
            var faces = polygons.Where(p => p.Length >= 3).Select(p => new Face(p)).Where(f => f.Valid).ToList();
            return faces.Count != 0 ? new FaceSet(faces) : null;
        }

        // Least distance to any face; faces whose bounding box is already farther than the best found are skipped.
        public double DistanceTo(Vec3 p)
        {
            double best = double.MaxValue;
            foreach (var face in Faces)
            {
                // The box distance is a lower bound on the face distance, so a face whose box is
                // already no nearer cannot improve best.
                if (face.BoxDistance(p) >= best) continue;
                best = Math.Min(best, (p - face.ClosestPoint(p)).Length);
            }
            return best;
        }

        // Distance to the surface, or zero when the point lies farther than insideCheckBeyond from it and inside the
        // solid.
        public double SurfaceDistance(Vec3 p, double insideCheckBeyond = 0)
        {
            double distance = DistanceTo(p);
            // Contains is evaluated only past the threshold, which avoids casting rays for points
            // near the surface where parity is least reliable.
            return distance > insideCheckBeyond && Contains(p) ? 0 : distance;
        }

        // Ray parity: an odd number of faces crossed along one fixed direction puts the point inside.
        public bool Contains(Vec3 p)
        {
            int crossings = 0;
            foreach (var face in Faces)
            {
                var toward = face.N.Dot(RayDirection);
                if (Math.Abs(toward) < 1e-9) continue;                  // the ray rides the surface; such contacts
                                                                        // carry no parity information anyway
                var t = face.N.Dot(face.O - p) / toward;
                // Only crossings strictly ahead of p are counted. The outline test is done in the
                // face's own U/W frame.
                if (t > 0 && face.InsidePlanar(p + RayDirection * t)) crossings++;
            }
            return crossings % 2 == 1;
        }

        // The face's normal pointing out of the solid: when a point just off the face along N lies inside, N points
        // inward and is flipped. Computed once per face.
        public Vec3 Outward(Face face)
        {
            return face.OutwardCache(() =>
                Contains(face.InnerPoint() + face.N * 0.5) ? -face.N : face.N);
        }

        // One flat piece of a part's exterior.
        internal sealed class Face
        {
            List<(double, double)[]> _triangles;
            Vec3? _outward;

            public Face(Vec3[] vertices)
            {
                V = vertices;

                // Newell's method: the normal of the loop's common plane, whatever the order or convexity of its
                // vertices; its length is twice the loop's area.
                double nx = 0, ny = 0, nz = 0, cx = 0, cy = 0, cz = 0;
                for (int i = 0; i < vertices.Length; i++)
                {
                    var a = vertices[i]; var b = vertices[(i + 1) % vertices.Length];
                    nx += (a.Y - b.Y) * (a.Z + b.Z);
                    ny += (a.Z - b.Z) * (a.X + b.X);
                    nz += (a.X - b.X) * (a.Y + b.Y);
                    cx += a.X; cy += a.Y; cz += a.Z;
                }
                var raw = new Vec3(nx, ny, nz);
                // Newell's vector is twice the area. A unit square gives length 2, so Area is 1.
                Area = raw.Length / 2;
                Valid = Area > 1e-6;
                N = Valid ? raw.Normalized() : default;
                // For a planar loop, the vertex average lies in the loop's plane, so it serves as
                // the plane origin even when it falls outside the outline.
                O = new Vec3(cx / vertices.Length, cy / vertices.Length, cz / vertices.Length);

                // Any axis not parallel to the normal gives the in-plane U/W frame.
                var hint = Math.Abs(N.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
                U = Valid ? N.Cross(hint).Normalized() : default;
                // N and U are perpendicular unit vectors, so W is unit length without normalising.
                W = Valid ? N.Cross(U) : default;
                X = new double[vertices.Length]; Y = new double[vertices.Length];
                double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
                double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
                for (int i = 0; i < vertices.Length; i++)
                {
                    var d = vertices[i] - O;
                    // X and Y hold the loop in U/W coordinates about O. They feed the 2D outline
                    // test and triangulation.
                    X[i] = d.Dot(U); Y[i] = d.Dot(W);
                    x0 = Math.Min(x0, vertices[i].X); y0 = Math.Min(y0, vertices[i].Y); z0 = Math.Min(z0, vertices[i].Z);
                    x1 = Math.Max(x1, vertices[i].X); y1 = Math.Max(y1, vertices[i].Y); z1 = Math.Max(z1, vertices[i].Z);
                }
                Min = new Vec3(x0, y0, z0); Max = new Vec3(x1, y1, z1);
            }

            public Vec3[] V { get; }
            public bool Valid { get; }
            public double Area { get; }
            public Vec3 N { get; }
            public Vec3 O { get; }
            public Vec3 U { get; }
            public Vec3 W { get; }
            public double[] X { get; }
            public double[] Y { get; }
            public Vec3 Min { get; }
            public Vec3 Max { get; }

            // In this face's own plane: X/Y coordinates relative to O with U/W axes. Triangulated once and reused.
            public List<(double X, double Y)[]> Triangles => _triangles ??= SolidDistance.Triangulate(X, Y);

            // A point inside the loop: the centroid of its largest triangle — the loop's own centroid may fall outside
            // it, on an L. A loop with no triangles reports the vertex centroid.
            public Vec3 InnerPoint()
            {
                var triangle = Triangles.OrderByDescending(t => Math.Abs(SolidDistance.TriangleArea2(t))).FirstOrDefault();
                // A loop that yields no triangle falls back to the vertex centroid.
                if (triangle is null) return O;
                var x = (triangle[0].X + triangle[1].X + triangle[2].X) / 3;
                var y = (triangle[0].Y + triangle[1].Y + triangle[2].Y) / 3;
                return O + U * x + W * y;
            }

            // Computes the outward normal once and keeps it.
            internal Vec3 OutwardCache(Func<Vec3> compute)
            {
                // The first computed value is kept for good. If the face set changes, a face's
                // outward direction is not recomputed.
                if (_outward is { } cached) return cached;
                var value = compute();
                _outward = value;
                return value;
            }

            // Whether a point in this plane lies within its outline.
            public bool InsidePlanar(Vec3 inPlane)
            {
                var d = inPlane - O;
                return Inside2D(d.Dot(U), d.Dot(W));
            }

            public bool Inside2D(double px, double py)
            {
                bool inside = false;
                for (int i = 0, j = X.Length - 1; i < X.Length; j = i++)
                    if (Y[i] > py != Y[j] > py && px < (X[j] - X[i]) * (py - Y[i]) / (Y[j] - Y[i]) + X[i]) inside = !inside;
                return inside;
            }

            // The nearest point of this face: the foot of the perpendicular when it falls within the outline,
            // otherwise the nearest point on the outline's edges.
            public Vec3 ClosestPoint(Vec3 p)
            {
                if (Valid)
                {
                    // The offset is signed along N, so subtracting N × offset lands on the plane
                    // from either side.
                    var offset = N.Dot(p - O);
                    var inPlane = p - N * offset;
                    if (InsidePlanar(inPlane)) return inPlane;
                }
                // Invalid faces and feet that fall outside the outline use the nearest point on
                // the edges. The edges include the closing edge from the last vertex back to the
                // first.
                var best = V[0];
                var distance = double.MaxValue;
                for (int i = 0; i < V.Length; i++)
                {
                    var candidate = SolidDistance.ClosestOnSegment(p, V[i], V[(i + 1) % V.Length]);
                    var got = (p - candidate).Length;
                    if (got < distance) { distance = got; best = candidate; }
                }
                return best;
            }

            public double BoxDistance(Vec3 p)
            {
                // Each axis gap is zero while p lies within that axis's range, so a point inside
                // the box reports zero.
                var dx = Math.Max(0, Math.Max(Min.X - p.X, p.X - Max.X));
                var dy = Math.Max(0, Math.Max(Min.Y - p.Y, p.Y - Max.Y));
                var dz = Math.Max(0, Math.Max(Min.Z - p.Z, p.Z - Max.Z));
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            // Axis-aligned gap between two faces' bounding boxes — a lower bound on their distance. Overlapping boxes
            // report zero.
            public double BoxDistance(Face other)
            {
                var dx = Math.Max(0, Math.Max(Min.X - other.Max.X, other.Min.X - Max.X));
                var dy = Math.Max(0, Math.Max(Min.Y - other.Max.Y, other.Min.Y - Max.Y));
                var dz = Math.Max(0, Math.Max(Min.Z - other.Max.Z, other.Min.Z - Max.Z));
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }
    }
}

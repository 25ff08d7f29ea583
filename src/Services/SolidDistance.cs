namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Closest point between two solids and the contact faces.
/// </summary>
internal static class SolidDistance
{
    /// <summary>Tolerance on the normals' dot product below which two faces count as parallel.</summary>
    private const double ParallelEpsilon = 0.0001;

    /// <summary>
    /// A face-to-face contact must overlap over at least this area (mm2).
    /// </summary>
    internal const double MinOverlapArea = 1.0;

    /// <summary>
    /// The closest point pair between the two solids and the faces it lies on.
    /// </summary>
    internal readonly record struct Closest(
        double Distance,
        Vec3 OnFirst,
        Vec3 OnSecond,
        FaceSet.Face FaceOfFirst,
        FaceSet.Face FaceOfSecond);

    /// <summary>
    /// Closest pair, or null when one of the solids has no faces.
    /// </summary>
    public static Closest? Between(FaceSet first, FaceSet second)
    {
        // Seed a bound from the face pair whose boxes are closest, so most of the
        // face to face work can be skipped.
        double bestSoFar = double.MaxValue;

        // Find a good distance first and then drop anything whose box cannot beat it.
        if ((long)first.Faces.Count * second.Faces.Count > 64)
        {
            FaceSet.Face? fa = null, fb = null;
            double seed = double.MaxValue;
            foreach (var a in first.Faces)
                foreach (var b in second.Faces)
                {
                    double d = a.BoxDistance(b);
                    if (d < seed)
                    {
                        seed = d; fa = a; fb = b;
                    }
                }
            // bestSoFar comes from a real face pair, so at least that pair passes the box test
            // below and best is always set when both solids have faces.
            if (fa != null && fb != null)
                bestSoFar = FaceToFace(fa, fb).Distance;
        }

        Closest? best = null;

        foreach (var fa in first.Faces)
            foreach (var fb in second.Faces)
            {
                double box = fa.BoxDistance(fb);
                // A box distance is a lower bound on the face distance, so a pair whose boxes are
                // farther apart than the seeded bound cannot be closer.
                if (box > bestSoFar)
                    continue;                 // cannot beat what we have
                if (best.HasValue && box >= best.Value.Distance)
                    continue;

                var (d, onFirst, onSecond) = FaceToFace(fa, fb);
                if (best.HasValue && d >= best.Value.Distance)
                    continue;

                best = new Closest(d, onFirst, onSecond, fa, fb);
                // At zero no pair can do better, so the search stops on the first pair that
                // touches.
                if (d <= 1e-9)
                    return best;              // touching, no point going further
            }

        return best;
    }

    /// <summary>
    /// Surface distance between two solids; zero when one solid lies inside the other.
    /// </summary>
    public static double? Distance(FaceSet first, FaceSet second)
    {
        Closest? closest = Between(first, second);
        if (closest is null)
            return null;

        double gap = closest.Value.Distance;
        // A closest distance above zero while a vertex of one solid lies inside the other means
        // full containment, which counts as touching. Testing one vertex of each solid is enough
        // only when the surfaces do not cross, and then Between has already returned zero.
        if (gap > 1e-9 &&
            (second.Contains(first.Faces[0].V[0]) ||
             first.Contains(second.Faces[0].V[0])))
            return 0.0;
        return gap;
    }

    /// <summary>
    /// The surface distance together with the contact side and, for each side, the smallest
    /// gap of the parallel faces that lie within the larger of <paramref name="sideGap"/> and
    /// <paramref name="tolerance"/>. The side comes from the closest contact within
    /// <paramref name="tolerance"/> (the larger area wins a tie), otherwise from the closest
    /// point pair.
    /// </summary>
    public static SolidMeasurement? Measure(FaceSet first, FaceSet second, double tolerance,
                                            double sideGap)
    {
        Closest? closest = Between(first, second);
        if (closest is null) return null;

        double distance = closest.Value.Distance;
        // Same containment rule as Distance, so Measure and Distance agree on the distance they
        // report.
        if (distance > 1e-9 &&
            (second.Contains(first.Faces[0].V[0]) ||
             first.Contains(second.Faces[0].V[0])))
            distance = 0.0;

        // Faces are gathered out to the larger of sideGap and tolerance, so bands can list sides
        // beyond the tolerance that decides the side.
        var touches = Touching(first, second, Math.Max(sideGap, tolerance));

        // bands: (side, smallest gap on that side), ordered by gap.
        var bands = touches.GroupBy(t => t.Side)
            .Select(g => (Side: g.Key, Gap: g.Min(t => t.Gap)))
            .OrderBy(s => s.Gap).ToList();

        // The closest contact within tolerance settles the side; on equal gaps the larger
        // contact area wins.
        var closestBanded = touches
            .Where(t => t.Gap <= tolerance)
            .OrderBy(t => t.Gap)
            .ThenByDescending(t => t.Area)
            .Cast<FaceTouch?>()
            .FirstOrDefault();

        string side;
        if (closestBanded is { } banded)
            side = banded.Side;
        else
        {
            // No face-to-face band. Use the two closest faces so a rod or gusset touching
            // a main plate reports the real plate side.
            var c = closest.Value;
            var delta = c.OnSecond - c.OnFirst;
            if (delta.Length > 1e-6)
            {
                var unit = delta.Normalized();
                // Several faces can share the closest point on an edge or corner; the one whose
                // normal lines up best with the gap direction gives the side. If none matches
                // within 1e-6, the face from the closest pair is used.
                var face = first.Faces
                    .Where(f => (f.ClosestPoint(c.OnFirst) - c.OnFirst).Length < 1e-6)
                    .OrderByDescending(f => Math.Abs(f.N.Dot(unit)))
                    .FirstOrDefault() ?? c.FaceOfFirst;
                // The normal is flipped to point toward the second solid, so the side names the
                // direction from the first solid to the second.
                side = FaceContact.SideName(face.N.Dot(delta) >= 0 ? face.N : -face.N);
            }
            else
            {
                // Same point: contact along an edge or corner. Use the broad box
                // direction instead of arbitrarily choosing the first coordinate axis.
                side = FaceContact.SideName(Centre(second) - Centre(first));
            }
        }

        return new SolidMeasurement(distance, side, bands);
    }

    /// <summary>
    /// Every pair of parallel faces no more than <paramref name="maxGap"/> apart whose overlap
    /// is at least <see cref="MinOverlapArea"/>: the first face's outward direction, the gap,
    /// the overlap area and the first face's origin. Without <paramref name="openCentre"/>,
    /// pairs whose outward normals do not face each other are skipped.
    /// </summary>
    /// <param name="openCentre">Point the first face's normal is oriented away from.
    /// Null uses the first solid's outward normal.</param>
    public static List<FaceTouch> Touching(FaceSet first, FaceSet second, double maxGap,
                                           Vec3? openCentre = null)
    {
        var touches = new List<FaceTouch>();
        foreach (var fa in first.Faces)
            foreach (var fb in second.Faces)
            {
                if (fa.BoxDistance(fb) > maxGap) continue;
                if (Math.Abs(fa.N.Dot(fb.N)) < (1 - ParallelEpsilon)) continue; // not parallel

                // Gap is the smallest distance of any vertex of fb from fa's plane, so a tilted fb
                // within ParallelEpsilon counts by its nearest corner.
                double gap = fb.V.Min(v => Math.Abs(fa.N.Dot(v - fa.O)));
                if (gap > maxGap) continue;

                double area = OverlapArea(fa, fb);
                if (area < MinOverlapArea) continue;

                // With an open centre the normal is flipped so that it points away from that
                // centre, whatever the solid's own orientation.
                var outward = openCentre is { } center
                    ? (fa.N.Dot(fa.O - center) >= 0 ? fa.N : -fa.N)
                    : first.Outward(fa);
                // Only with the solids' own outward normals: faces whose outward directions do not
                // point at each other are not a contact, for example two faces on the same side of
                // a joint.
                if (openCentre is null && outward.Dot(second.Outward(fb)) >= 0)
                    continue;

                touches.Add(new FaceTouch(outward, gap, area, fa.O));
            }
        return touches;
    }

    /// <summary>
    /// Centre of the axis-aligned box around all faces. Faces must not be empty, which holds here
    /// because Between has returned a pair.
    /// </summary>
    private static Vec3 Centre(FaceSet set)
    {
        var lo = new Vec3(set.Faces.Min(f => f.Min.X), set.Faces.Min(f => f.Min.Y),
                          set.Faces.Min(f => f.Min.Z));
        var hi = new Vec3(set.Faces.Max(f => f.Max.X), set.Faces.Max(f => f.Max.Y),
                          set.Faces.Max(f => f.Max.Z));
        return (lo + hi) * 0.5;
    }

    /// <summary>
    /// Distance between two arbitrary faces.
    /// </summary>
    private static (double Distance, Vec3 OnA, Vec3 OnB) FaceToFace(FaceSet.Face a, FaceSet.Face b)
    {
        // edges crossing the other face's plane inside its boundary are where the faces touch
        for (int i = 0; i < a.V.Length; i++)
            if (Pierces(b, a.V[i], a.V[(i + 1) % a.V.Length], out var p))
                return (0, p, p);

        for (int i = 0; i < b.V.Length; i++)
            if (Pierces(a, b.V[i], b.V[(i + 1) % b.V.Length], out var p))
                return (0, p, p);

        // otherwise the answer lies on the boundary of one face and the interior of the
        // other; a vertex of either face is the candidate, measure to the other face and to
        // the nearest point on its boundary when the vertex's projection falls outside.
        (double D, Vec3 P, Vec3 Q) best = (double.MaxValue, a.V[0], b.V[0]);
        void Take(Vec3 pa, Vec3 pb)
        {
            double d = (pa - pb).Length;
            if (d < best.D) best = (d, pa, pb);
        }
        foreach (var v in a.V) Take(v, b.ClosestPoint(v));
        foreach (var v in b.V) Take(a.ClosestPoint(v), v);

        // segment to segment covers the skew-edge case the projections miss
        for (int i = 0; i < a.V.Length; i++)
            for (int j = 0; j < b.V.Length; j++)
            {
                ClosestSegmentSegment(a.V[i], a.V[(i + 1) % a.V.Length], b.V[j],
                                      b.V[(j + 1) % b.V.Length], out var pa, out var pb);
                Take(pa, pb);
            }
        return best;
    }

    /// <summary>
    /// Whether a segment crosses a face's plane inside its boundary.
    /// </summary>
    private static bool Pierces(FaceSet.Face face, Vec3 p0, Vec3 p1, out Vec3 point)
    {
        point = default;
        double d0 = face.N.Dot(p0 - face.O), d1 = face.N.Dot(p1 - face.O);
        // Both endpoints strictly on one side means no crossing. A segment lying in or parallel to
        // the plane (d0 equal to d1) is skipped to avoid a division by zero, and the distance
        // tests below handle it.
        if (d0 * d1 > 0 || Math.Abs(d0 - d1) < 1e-12)
            return false;
        // Linear interpolation to the plane: with d0 = 2 and d1 = -6, the crossing lies at 2 / 8 =
        // 0.25 of the way from p0 to p1.
        point = p0 + (p1 - p0) * (d0 / (d0 - d1));
        return face.InsidePlanar(point);
    }

    internal static Vec3 ClosestOnSegment(Vec3 p, Vec3 a, Vec3 b)
    {
        var ab = b - a;
        double d = ab.Dot(ab);
        // A degenerate segment of near-zero length collapses to its start point.
        double t = d < 1e-12 ? 0.0 : Clamp01(ab.Dot(p - a) / d);
        return a + ab * t;
    }

    /// <summary>
    /// Closest points between two finite segments (Ericson, _Real-Time Collision
    /// Detection_, 5.1.9).
    /// </summary>
    private static void ClosestSegmentSegment(Vec3 p1, Vec3 q1, Vec3 p2, Vec3 q2,
                                              out Vec3 c1, out Vec3 c2)
    {
        var d1 = q1 - p1;
        var d2 = q2 - p2;
        var r = p1 - p2;
        double a = d1.Dot(d1);
        double e = d2.Dot(d2);
        double f = d2.Dot(r);

        double s, t;
        if (a <= 1e-12 && e <= 1e-12)
        {
            s = t = 0.0;
        }
        else if (a <= 1e-12)
        {
            s = 0.0;
            t = Clamp01(f / e);
        }
        else
        {
            double c = d1.Dot(r);
            if (e <= 1e-12)
            {
                t = 0.0;
                s = Clamp01(-c / a);
            }
            else
            {
                double b = d1.Dot(d2);
                double denom = a * e - b * b;
                // A near-zero denominator means the segments are parallel; any s works, so 0 is
                // picked and t is clamped below.
                s = denom > 1e-12 ? Clamp01((b * f - c * e) / denom) : 0.0;
                t = (b * s + f) / e;
                // When t falls outside [0,1], t is clamped and s is recomputed for the clamped end
                // point of the second segment.
                if (t < 0)
                {
                    t = 0;
                    s = Clamp01(-c / a);
                }
                else if (t > 1)
                {
                    t = 1;
                    s = Clamp01((b - c) / a);
                }
            }
        }
        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
    }

    private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

    /// <summary>
    /// Area of the overlap between two parallel faces, in mm2: <paramref name="b"/> is
    /// projected onto the plane of <paramref name="a"/>, triangulated
    /// (<see cref="Triangulate"/>), and every triangle of <paramref name="a"/> is clipped
    /// against every triangle of the projection; the clipped areas are summed.
    /// </summary>
    internal static double OverlapArea(FaceSet.Face a, FaceSet.Face b)
    {
        // b's vertices are projected into a's plane coordinates (U, W), which is only meaningful
        // because the faces are parallel.
        var bx = new double[b.V.Length];
        var by = new double[b.V.Length];
        for (int i = 0; i < b.V.Length; i++)
        {
            var d = b.V[i] - a.O;
            bx[i] = d.Dot(a.U);
            by[i] = d.Dot(a.W);
        }

        var bTriangles = Triangulate(bx, by);

        double area = 0;
        foreach (var u in a.Triangles)
            foreach (var w in bTriangles)
                area += Math.Abs(ClippedArea2(u, w)) / 2;
        return area;
    }

    internal static double TriangleArea2((double X, double Y)[] t) =>
        (t[1].X - t[0].X) * (t[2].Y - t[0].Y) - (t[1].Y - t[0].Y) * (t[2].X - t[0].X);

    /// <summary>
    /// Twice the signed overlap area of two triangles: the subject is clipped against the
    /// other's three half-planes (Sutherland-Hodgman), and the surviving polygon's shoelace
    /// is returned.
    /// </summary>
    private static double ClippedArea2(
        (double X, double Y)[] subject,
        (double X, double Y)[] clip)
    {
        var poly = subject.ToList();
        for (int i = 0; i < 3 && poly.Count > 0; i++)
        {
            var c0 = clip[i];
            var c1 = clip[(i + 1) % 3];
            var next = new List<(double X, double Y)>();
            for (int j = 0; j < poly.Count; j++)
            {
                var p0 = poly[j];
                var p1 = poly[(j + 1) % poly.Count];
                double d0 = Side(p0), d1 = Side(p1);
                // Points within 1e-12 of the clip edge count as inside, so a shared edge does not
                // clip away the whole area.
                bool in0 = d0 >= -1e-12, in1 = d1 >= -1e-12;
                if (in0 != in1)
                {
                    // Crossing parameter along p0 to p1; in0 differing from in1 keeps the
                    // denominator away from zero.
                    double s = d0 / (d0 - d1);
                    next.Add((p0.X + (p1.X - p0.X) * s, p0.Y + (p1.Y - p0.Y) * s));
                }
                // An empty polygon after any clip pass ends the loop early, and its area is zero.
                if (in1) next.Add(p1);
            }
            poly = next;

            double Side((double X, double Y) p) =>
                (c1.X - c0.X) * (p.Y - c0.Y) - (c1.Y - c0.Y) * (p.X - c0.X);
        }
        // twice the signed polygon area
        double sum = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            sum += p.X * q.Y - q.X * p.Y;
        }
        return sum;
    }

    /// <summary>
    /// Plane triangles of <paramref name="x"/>/<paramref name="y"/> in counter-clockwise
    /// order, by ear clipping (O(n²)). Triangles with a negligible area are dropped.
    /// </summary>
    internal static List<(double X, double Y)[]> Triangulate(double[] x, double[] y)
    {
        var triangles = new List<(double X, double Y)[]>();
        var ix = Enumerable.Range(0, x.Length).ToList();

        // ear clipping assumes counter-clockwise vertices; reverse the index order when the
        // polygon is clockwise
        double area = 0;
        // The shoelace sum gives twice the signed area; a negative sum means the polygon is
        // clockwise.
        for (int i = 0; i < x.Length; i++)
        {
            int j = (i + 1) % x.Length;
            area += x[i] * y[j] - x[j] * y[i];
        }
        if (area < 0) ix.Reverse();

        // n-gon -> (n-2) triangles; the pass count is bounded so a degenerate polygon
        // cannot loop forever
        int offenders = x.Length * x.Length + 10;
        while (ix.Count > 3 && offenders-- > 0)
        {
            bool peeled = false;
            for (int i = 0; i < ix.Count; i++)
            {
                int a = ix[(i + ix.Count - 1) % ix.Count];
                int b = ix[i];
                int c = ix[(i + 1) % ix.Count];

                // a collinear vertex is dropped; a reflex vertex is not an ear
                double cross = (x[b] - x[a]) * (y[c] - y[a]) - (y[b] - y[a]) * (x[c] - x[a]);
                if (Math.Abs(cross) < 1e-9)
                {
                    // Removing a collinear vertex loses no area and keeps the cross-product test
                    // from stalling on it.
                    ix.RemoveAt(i);
                    peeled = true;
                    break;
                }
                // A negative cross product in counter-clockwise order marks a reflex vertex, which
                // cannot be cut off as an ear.
                if (cross < 0) continue;

                bool ear = true;
                foreach (int k in ix)
                    if (k != a && k != b && k != c &&
                        InTriangle(x[k], y[k], x[a], y[a], x[b], y[b], x[c], y[c]))
                    {
                        ear = false;
                        break;
                    }
                if (ear)
                {
                    AddTriangle(a, b, c);
                    ix.RemoveAt(i);
                    peeled = true;
                    break;
                }
            }

            // A fan from the first vertex can cover area outside a concave polygon, but it always
            // ends the loop.
            if (!peeled)
            {
                // no ear found: fan the remaining vertices from the first one instead of
                // giving up
                for (int i = 1; i + 1 < ix.Count; i++)
                    AddTriangle(ix[0], ix[i], ix[i + 1]);
                ix.Clear();
                break;
            }
        }
        // Three indices left over form the final triangle.
        if (ix.Count == 3) AddTriangle(ix[0], ix[1], ix[2]);
        return triangles;

        void AddTriangle(int a, int b, int c)
        {
            var t = new[] { (x[a], y[a]), (x[b], y[b]), (x[c], y[c]) };
            // Triangles with almost no area are dropped, so slivers from nearly collinear points
            // add nothing.
            if (Math.Abs(TriangleArea2(t)) > 1e-9)
                triangles.Add(t);
        }
    }

    /// <summary>
    /// Strictly inside a counter-clockwise triangle; points within 1e-9 of an edge count
    /// as outside.
    /// </summary>
    private static bool InTriangle(double px, double py,
        double ax, double ay, double bx, double by, double cx, double cy) =>
        (bx - ax) * (py - ay) - (by - ay) * (px - ax) > 1e-9 &&
        (cx - bx) * (py - by) - (cy - by) * (px - bx) > 1e-9 &&
        (ax - cx) * (py - cy) - (ay - cy) * (px - cx) > 1e-9;
}

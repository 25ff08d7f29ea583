using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Dxf;

/// <summary>
/// 2-D point/vector (DXF XY plane).
/// </summary>
internal readonly record struct DxfVec(double X, double Y)
{
    public static DxfVec operator +(DxfVec a, DxfVec b) => new(a.X + b.X, a.Y + b.Y);
    public static DxfVec operator -(DxfVec a, DxfVec b) => new(a.X - b.X, a.Y - b.Y);
    public static DxfVec operator *(DxfVec a, double s) => new(a.X * s, a.Y * s);
    public double Length => Math.Sqrt(X * X + Y * Y);
    public static double Dot(DxfVec a, DxfVec b) => a.X * b.X + a.Y * b.Y;
    public static double Cross(DxfVec a, DxfVec b) => a.X * b.Y - a.Y * b.X;
}

/// <summary>
/// 2-D affine transform stored as X' = A*x + C*y + E; Y' = B*x + D*y + F.
/// It composes by plain 3×3 matrix multiplication without storing the
/// implicit bottom row.
/// </summary>
internal readonly record struct Affine2(
    double A, double B, double C, double D, double E, double F)
{
    public static readonly Affine2 Identity = new(1, 0, 0, 1, 0, 0);

    public DxfVec Apply(DxfVec p) => new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);
    public DxfVec ApplyVector(DxfVec v) => new(A * v.X + C * v.Y, B * v.X + D * v.Y);

    /// <summary>
    /// The factor uniform scaling buys us: a length/radius in an entity's
    /// LOCAL coordinates times this equals the same length under this
    /// transform. >1 = magnified, <1 = shrunk.
    /// </summary>
    public double LengthFactor => Math.Sqrt(Math.Abs(Determinant));
    /// <summary>
    /// This is negative when the transform mirrors. LengthFactor takes the absolute value, so
    /// mirrored lengths stay positive.
    /// </summary>
    public double Determinant => A * D - B * C;
    /// <summary>
    /// This is an exact comparison, so a transform built from a 360° rotation is not reported as
    /// identity.
    /// </summary>
    public bool IsIdentity => A == 1 && B == 0 && C == 0 && D == 1 && E == 0 && F == 0;

    /// <summary>Outer-after-inner composition: (outer ∘ inner)(p) = outer(inner(p)).</summary>
    public Affine2 Compose(Affine2 inner) => new(
        A * inner.A + C * inner.B, B * inner.A + D * inner.B,
        A * inner.C + C * inner.D, B * inner.C + D * inner.D,
        A * inner.E + C * inner.F + E, B * inner.E + D * inner.F + F);

    public static Affine2 Translation(double x, double y) => new(1, 0, 0, 1, x, y);
    public static Affine2 Rotation(double degrees)
    {
        double r = degrees * Math.PI / 180.0;
        double c = Math.Cos(r), s = Math.Sin(r);
        // This is a counter-clockwise rotation for positive degrees. The columns are (cos, sin)
        // and (-sin, cos).
        return new Affine2(c, s, -s, c, 0, 0);
    }
    public static Affine2 Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

    /// <summary>
    /// Maps an OCS (object coordinate system) given by its extrusion vector
    /// into the world XY plane, offset by the extrusion direction times the
    /// elevation. Only the extrusion's DIRECTION is used: the vector is
    /// normalized first, so its magnitude has no effect. A zero/NaN vector or
    /// one pointing along +Z yields the identity.
    /// </summary>
    public static Affine2 FromExtrusion(double nx, double ny, double nz, double elevation)
    {
        double magnitude = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (magnitude < 1e-12 || double.IsNaN(magnitude)) return Identity;
        nx /= magnitude; ny /= magnitude; nz /= magnitude;
        if (Math.Abs(nx) < 1e-12 && Math.Abs(ny) < 1e-12 && nz > 0) return Identity;
        double maxDist, projX, projY;
        // When the normal lies within 1/64 of the Z axis on both X and Y, the X axis is built from
        // world Y crossed with the normal, otherwise from world Z. This keeps the cross product
        // away from near-zero vectors.
        if (Math.Abs(nx) < 0.015625 && Math.Abs(ny) < 0.015625)
        { maxDist = nz; projX = 0; projY = -nx; }
        else
        { maxDist = -ny; projX = nx; projY = 0; }
        double tn = Math.Sqrt(maxDist * maxDist + projX * projX + projY * projY);
        maxDist /= tn; projX /= tn; projY /= tn;
        double projZ = ny * projY - nz * projX;
        double projW = nz * maxDist - nx * projY;
        double projV = nx * projX - ny * maxDist;
        double pll = Math.Sqrt(projZ * projZ + projW * projW + projV * projV);
        // Only the first two components are normalized; the third is unused because the result
        // keeps only the XY columns.
        projZ /= pll; projW /= pll;
        // The columns are the OCS X axis (maxDist, projX) and the XY part of the OCS Y axis
        // (projZ, projW). The offset is the elevation along the unit normal, projected to XY.
        return new Affine2(maxDist, projX, projZ, projW, elevation * nx, elevation * ny);
    }
}

/// <summary>
/// Axis-aligned bounding box that grows by inclusion, with an explicit
/// empty state.
/// </summary>
internal struct Box2
{
    public double MinX, MinY, MaxX, MaxY;
    public bool IsEmpty;
    /// <summary>
    /// The min/max values are inverted sentinels, so the first Add sets both bounds. IsEmpty is
    /// still needed because a default Box2 has all zeros.
    /// </summary>
    public static Box2 Empty => new()
    {
        IsEmpty = true, MinX = double.MaxValue, MinY = double.MaxValue,
        MaxX = double.MinValue, MaxY = double.MinValue,
    };

    public void Add(DxfVec p)
    {
        // Non-finite points are ignored so that a single bad coordinate cannot turn the whole box
        // into NaN or infinity.
        if (double.IsNaN(p.X) || double.IsNaN(p.Y) ||
            double.IsInfinity(p.X) || double.IsInfinity(p.Y)) return;
        if (p.X < MinX) MinX = p.X; if (p.Y < MinY) MinY = p.Y;
        if (p.X > MaxX) MaxX = p.X; if (p.Y > MaxY) MaxY = p.Y;
        IsEmpty = false;
    }
    public void Add(Box2 other)
    {
        if (other.IsEmpty) return;
        Add(new DxfVec(other.MinX, other.MinY));
        Add(new DxfVec(other.MaxX, other.MaxY));
    }
    public double Width => IsEmpty ? 0 : MaxX - MinX;
    public double Height => IsEmpty ? 0 : MaxY - MinY;
    /// <summary>
    /// This is meaningless on an empty box, because the sentinels cancel to about 0.
    /// </summary>
    public DxfVec Centre => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);
    public bool Intersects(Box2 other) =>
        !IsEmpty && !other.IsEmpty
        && MinX <= other.MaxX && MaxX >= other.MinX
        && MinY <= other.MaxY && MaxY >= other.MinY;
    public bool Inside(Box2 outer) =>
        !IsEmpty && !outer.IsEmpty
        && MinX >= outer.MinX && MaxX <= outer.MaxX
        && MinY >= outer.MinY && MaxY <= outer.MaxY;
}

/// <summary>
/// Shared geometry primitives: angle normalization, arc bounds, bulge-arc
/// centres, segment lengths and polygon areas.
/// </summary>
internal static class DxfMath
{
    public const double Deg = Math.PI / 180.0;

    /// <summary>
    /// C# % keeps the sign of the dividend, so negatives are shifted up by 360. For example, -30
    /// becomes 330.
    /// </summary>
    public static double NormalizeDegrees(double a) { a %= 360; if (a < 0) a += 360; return a; }
    public static double SweepDegrees(double start, double end)
    {
        // The result lies in [0, 360). For example, start 350° and end 10° give 20°.
        double sweep = NormalizeDegrees(end - start);
        // start==end (or a multiple of 360° apart) is treated as a full circle.
        return sweep <= 1e-12 ? 360 : sweep;
    }

    /// <summary>Conservative AABB for a circular arc: both endpoints plus
    /// every cardinal angle (0/90/180/270°) the arc actually sweeps through.</summary>
    public static void AddArc(ref Box2 box, DxfVec centre, double radius,
        double startDeg, double sweepDeg)
    {
        double endDeg = startDeg + sweepDeg;
        box.Add(centre + new DxfVec(Math.Cos(startDeg * Deg), Math.Sin(startDeg * Deg)) * radius);
        box.Add(centre + new DxfVec(Math.Cos(endDeg * Deg), Math.Sin(endDeg * Deg)) * radius);
        double lo = Math.Min(startDeg, endDeg), hi = Math.Max(startDeg, endDeg);
        // Steps through every multiple of 90° inside [lo, hi], with 1e-9 slack so that an endpoint
        // exactly on a cardinal angle is included.
        for (double a = Math.Ceiling(lo / 90.0) * 90.0; a <= hi + 1e-9; a += 90.0)
            box.Add(centre + new DxfVec(Math.Cos(a * Deg), Math.Sin(a * Deg)) * radius);
    }

    /// <summary>Bulge factor → (center, radius, startDeg, sweepDeg).</summary>
    public static (DxfVec center, double radius, double startDeg, double sweepDeg) BulgeArc(
        DxfVec p1, DxfVec p2, double bulge)
    {
        DxfVec diff = p2 - p1;
        double c = diff.Length;
        double s = c / 2.0;
        double sag = bulge * s;
        DxfVec mid = (p1 + p2) * 0.5;
        DxfVec u = c > 0 ? diff * (1.0 / c) : new DxfVec(1, 0);
        DxfVec nl = new(-u.Y, u.X);
        // The centre lies at a signed distance d from the chord midpoint along the left normal,
        // and its sign follows the bulge's sign. With chord 2, bulge 1 gives sag 1 and d = 0, a
        // semicircle centred on the midpoint. A zero bulge divides by zero here, so callers screen
        // it out first.
        double d = (s * s - sag * sag) / (2.0 * sag);
        DxfVec center = mid + nl * d;
        double r = (s * s + sag * sag) / (2.0 * Math.Abs(sag));
        double startDeg = Math.Atan2(p1.Y - center.Y, p1.X - center.X) / Deg;
        // Bulge is tan(sweep/4), so sweep = 4·atan(bulge). It is signed: positive is
        // counter-clockwise. Bulge 1 gives 180°.
        double sweepDeg = 4.0 * Math.Atan(bulge) / Deg;
        return (center, r, startDeg, sweepDeg);
    }

    /// <summary>Arc length of one segment; bulge!=0 segments are arcs, not
    /// chords.</summary>
    public static double SegmentLength(DxfVec p1, DxfVec p2, double bulge)
    {
        double len = (p2 - p1).Length;
        if (Math.Abs(bulge) < 1e-12 || len < 1e-12) return len;
        var (_, r, _, deltaDeg) = BulgeArc(p1, p2, bulge);
        return Math.Abs(deltaDeg * Deg) * r;
    }

    /// <summary>Signed area of a (possibly bulged) polygon boundary. Positive
    /// = counter-clockwise; negative = clockwise.</summary>
    public static double SignedArea(IReadOnlyList<DxfVec> v, IReadOnlyList<double> bulges)
    {
        int n = v.Count;
        double area = 0;
        for (int i = 0; i < n; i++)
        {
            // The last vertex wraps back to the first, so the outline is always treated as closed.
            DxfVec a = v[i], b = v[(i + 1) % n];
            area += DxfVec.Cross(a, b) / 2.0;
            // Missing bulges count as 0, so a shorter bulge list treats the trailing edges as
            // straight.
            double blg = i < bulges.Count ? bulges[i] : 0;
            if (Math.Abs(blg) > 1e-12 && (b - a).Length > 1e-12)
            {
                var (_, r, _, deltaDeg) = BulgeArc(a, b, blg);
                double delta = deltaDeg * Deg;
                // Adds the circular segment between chord and arc, r²(δ − sin δ)/2. It carries δ's
                // sign, so counter-clockwise bulges add area. For a semicircle of radius 1 this is
                // π/2.
                area += 0.5 * r * r * (delta - Math.Sin(delta));
            }
        }
        return area;
    }

    public static Box2 PolylineBox(IReadOnlyList<DxfVec> v, IReadOnlyList<double> bulges, bool closed)
    {
        var box = Box2.Empty;
        for (int i = 0; i < v.Count; i++)
        {
            box.Add(v[i]);
            double blg = i < bulges.Count ? bulges[i] : 0;
            // The closing edge from the last vertex to the first is only bulged when closed is
            // set. Zero-length chords are skipped because BulgeArc would divide by zero.
            if (Math.Abs(blg) > 1e-12 && (i + 1 < v.Count || closed)
                && (v[(i + 1) % v.Count] - v[i]).Length > 1e-12)
            {
                var (c, r, s, e) = BulgeArc(v[i], v[(i + 1) % v.Count], blg);
                // The sweep is signed. AddArc orders the endpoints itself, so clockwise arcs also
                // get their cardinal points.
                AddArc(ref box, c, r, s, e);
            }
        }
        return box;
    }
}

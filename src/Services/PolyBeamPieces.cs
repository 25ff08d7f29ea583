using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What a polybeam's solid is, read back to it: the material's centre line along its contour as one
    /// piece per contour segment, each with the material's section axes and extents around it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each piece is measured from the solid's vertices that lie near the contour segment: the section
    /// axes come from Tekla's own axes of the piece where they are known, else from the dominant edge
    /// direction of the section's convex hull, else (a round section) from global Z square to the piece.
    /// The piece's width and height are the vertices' extents along those axes, and its centre line runs
    /// through the middle of those extents.
    /// </para>
    /// <para>
    /// Where the solid has too few vertices near a piece, the piece is marked in the notes and falls back
    /// to the contour's own line with a default frame - a rough cross-section is better than a throw.
    /// At a chamfered corner the end of the neighbouring piece is judged at the setback distance, so the
    /// corner's material does not count towards the wrong end.
    /// </para>
    /// </remarks>
    internal static class PolyBeamPieces
    {
        /// <summary>A corner of the reported contour this close to the previous one counts as the same corner.</summary>
        public const double SamePointMm = 1.0;

        /// <summary>Axes whose directions agree within this many degrees count as one direction.</summary>
        private const double AxesDegrees = 2.0;

        /// <summary>The share of a piece's length that vertices beyond an inner end may lie and still count; also the least fourfold edge share that makes a section rectilinear.</summary>
        private const double SquareShare = 0.25;

        /// <summary>The slack at the polybeam's first and last end of the measurement, so a chamfer there is caught.</summary>
        private const double EndSlack = 1000.0;

        /// <param name="towards">'start' or 'end'; any other value is a no-op (returns null).</param>
        /// <returns>The normalized end word, or null if <paramref name="towards"/> is neither.</returns>
        public static string EndWord(string towards)
        {
            var norm = towards?.Trim().ToLowerInvariant();
            return norm == "start" || norm == "end" ? towards.Trim().ToLowerInvariant() : null;
        }

        /// <summary>
        /// How far from a piece's line material is looked for: a quarter more than the section's larger
        /// side, plus the offsets and 50 mm; without a known side, the end slack stands in for it.
        /// </summary>
        /// <param name="height">The section's height in mm, or null.</param>
        /// <param name="width">The section's width in mm, or null.</param>
        public static double ReachFor(double? height, double? width, double planeOffset, double depthOffset)
        {
            var side = Math.Max(height ?? 0.0, width ?? 0.0);
            if (side <= 0.0) side = EndSlack;
            return 1.25 * side + Math.Abs(planeOffset) + Math.Abs(depthOffset) + 50.0;
        }

        /// <summary>
        /// Measures each piece of <paramref name="vertices"/> - the solid's vertices, in global mm -
        /// between the straight pieces of <paramref name="contour"/> (its WORKING POINTS, global).
        /// </summary>
        public static PolyBeamShape Measure(IReadOnlyList<PolyBeamPoint> contour, IReadOnlyList<Vec3> vertices,
            IReadOnlyList<PolyBeamAxes> axes, double? height, double reach)
        {
            var shape = new PolyBeamShape();
            var pts = new List<PolyBeamPoint>();
            foreach (var p in contour)
            {
                // Consecutive contour points within SamePointMm collapse into one, so a
                // zero-length segment never yields a direction from normalizing a null vector.
                if (pts.Count > 0 && (p.Point - pts[pts.Count - 1].Point).Length <= SamePointMm)
                    continue;
                pts.Add(p);
            }
            if (pts.Count < 2) { shape.StartProblem = shape.EndProblem = "the polybeam has fewer than two distinct contour points."; return shape; }

            // n is the number of straight pieces; with two distinct points there is exactly one,
            // and it is both first and last.
            int n = pts.Count - 1;
            for (int s = 0; s < n; s++)
            {
                var a = pts[s].Point;
                var b = pts[s + 1].Point;
                var d = (b - a).Normalized();
                double length = (b - a).Length;
                bool curved = pts[s].ArcPoint || pts[s + 1].ArcPoint;
                bool first = s == 0, last = s == n - 1;
                // A corner shared with a neighbour sets back by that corner's chamfer; the
                // polybeam's own first and last ends have no neighbour and none.
                double setbackStart = first ? 0.0 : Setback(pts[s], pts[s - 1].Point, a, b);
                double setbackEnd = last ? 0.0 : Setback(pts[s + 1], a, b, pts[s + 2].Point);
                // Inner ends take only a quarter of the piece beyond them, so a 4000 mm piece
                // looks from -1000 to 5000 mm along itself; the outer ends look EndSlack plus
                // reach further, to catch a chamfer or fitting that stretches the material.
                double lo = first ? -EndSlack - reach : -SquareShare * length;
                double hi = last ? length + EndSlack + reach : length + SquareShare * length;
                var near = new List<(Vec3 V, double T)>();
                foreach (var v in vertices)
                {
                    var rel = v - a;
                    double t = rel.Dot(d);
                    if (t < lo || t > hi) continue;
                    // Vertices farther than reach from the piece's line belong to other pieces or
                    // other material and are dropped.
                    if ((rel - d * t).Length > reach) continue;
                    near.Add((v, t));
                }
                // Fewer than three vertices cannot span a section, so the piece falls back to the
                // contour line with the default frame and a square of side height, or reach where
                // the height is unknown.
                if (near.Count < 3)
                {
                    shape.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                        "piece {0}: only {1} vertices of the solid near it", s + 1, near.Count));
                    if (first && shape.StartProblem == null)
                        shape.StartProblem = "too few vertices of the solid lie near the polybeam's first piece to measure it.";
                    if (last && shape.EndProblem == null)
                        shape.EndProblem = "too few vertices of the solid lie near the polybeam's last piece to measure it.";
                    var th = DefaultAxes(d).Item1;
                    double hw = height ?? reach;
                    shape.Pieces.Add(new PolyBeamPiece(s, a, d, th, d.Cross(th).Normalized(),
                        length, hw, hw, curved, "reference line (no vertices)"));
                    continue;
                }

                // SectionAxes returns X and Y both square to d, so the extents below measure the
                // section only, never the length.
                var (goalX, goalY, sectionNote) = SectionAxes(d, a, near.Select(x => x.V).ToList(), axes, height);

                double xMin = double.MaxValue, xMax = double.MinValue;
                double yMin = double.MaxValue, yMax = double.MinValue;
                foreach (var nv in near)
                {
                    var rel = nv.V - a;
                    double rx = rel.Dot(goalX), ry = rel.Dot(goalY);
                    xMin = Math.Min(xMin, rx); xMax = Math.Max(xMax, rx);
                    yMin = Math.Min(yMin, ry); yMax = Math.Max(yMax, ry);
                }
                double farLo = 0.0, farHi = length;
                if (first)
                {
                    // Start-face vertices are those in the first half of the piece as shortened by
                    // the far corner's setback, so material rounding that corner is not read as
                    // lying at the start.
                    var atStart = near.Where(x => x.T <= (length - setbackEnd) / 2.0).ToList();
                    if (atStart.Count == 0)
                    {
                        if (shape.StartProblem == null)
                            shape.StartProblem = "no vertex of the solid lies at the polybeam's start.";
                    }
                    else { farLo = atStart.Min(x => x.T); shape.StartFaceVertices.AddRange(atStart.Select(x => x.V)); }
                }
                if (last)
                {
                    // Mirrors the start: the half is measured from the near corner's setback, so a
                    // chamfer at the inner end never counts as the end face.
                    var atEnd = near.Where(x => x.T >= (length + setbackStart) / 2.0).ToList();
                    if (atEnd.Count == 0)
                    {
                        if (shape.EndProblem == null)
                            shape.EndProblem = "no vertex of the solid lies at the polybeam's end.";
                    }
                    else { farHi = atEnd.Max(x => x.T); shape.EndFaceVertices.AddRange(atEnd.Select(x => x.V)); }
                }
                // The centre line runs through the middle of the material's extents along each section axis.
                double x1 = (xMin + xMax) / 2.0, y1 = (yMin + yMax) / 2.0;
                // The piece's start lies at the centre of the section, moved along d to the
                // measured start (farLo), which is 0 for every end but the polybeam's first.
                var center = a + goalX * x1 + goalY * y1;
                // Length is clamped at 0 so a negative span from misread ends never leaves a
                // negative length.
                shape.Pieces.Add(new PolyBeamPiece(s, center + d * farLo, d, goalX, goalY,
                    Math.Max(0.0, farHi - farLo), xMax - xMin, yMax - yMin, curved, sectionNote));
            }
            // Problems are written only when none is set yet, so the first reason found for an end
            // is the one reported.
            if (shape.First is { Curved: true } && shape.StartProblem == null)
                shape.StartProblem = "its first piece is an arc (chamfer ARC_POINT at a contour point of it); a member frame needs a straight end piece.";
            if (shape.Last is { Curved: true } && shape.EndProblem == null)
                shape.EndProblem = "its last piece is an arc (chamfer ARC_POINT at a contour point of it); a member frame needs a straight end piece.";
            return shape;
        }

        /// <summary>
        /// The setback of a chamfered contour corner - 0 where <paramref name="corner"/> carries no corner
        /// chamfer. For an arc or rounding chamfer it is the chamfer's larger size times the tangent of half
        /// the angle the contour turns through there (the turn capped at 3 radians); any other chamfer sets
        /// back by its larger size.
        /// </summary>
        internal static double Setback(PolyBeamPoint corner, Vec3 before, Vec3 at, Vec3 after)
        {
            if (!corner.CornerChamfer) return 0.0;
            switch (corner.Chamfer)
            {
                case "CHAMFER_ARC":
                case "CHAMFER_ROUNDING":
                case "CHAMFER_LINE_AND_ARC":
                    var u = (at - before).Normalized();
                    var w = (after - at).Normalized();
                    // The dot product is clamped to [-1, 1] because rounding can push it just
                    // outside and Acos would then return NaN.
                    var turn = Math.Acos(Math.Max(-1.0, Math.Min(1.0, u.Dot(w))));
                    // Capping the turn at 3 radians keeps tan(turn/2) finite where the contour
                    // nearly doubles back; e.g. a 90 degree turn with a 100 mm chamfer sets back
                    // 100 * tan(45°) = 100 mm.
                    var cut = Math.Max(corner.ChamferX, corner.ChamferY) * Math.Tan(Math.Min(turn, 3.0) / 2.0);
                    return cut;
                default:
                    return Math.Max(corner.ChamferX, corner.ChamferY);
            }
        }

        /// <summary>
        /// The section's axes: Tekla's own axes of the piece where one runs along it; otherwise the dominant
        /// edge direction of the convex hull of the near vertices projected into the cut plane; and where the
        /// section has no such direction (a round section), the default frame with up global Z square to the
        /// piece. The returned X axis is the one whose extent is nearer the given height, turned to point up
        /// (or along the positive global axis it mostly runs along when Tekla's axes are not used).
        /// </summary>
        private static (Vec3 X, Vec3 Y, string Note) SectionAxes(Vec3 d, Vec3 a, List<Vec3> near,
            IReadOnlyList<PolyBeamAxes> axes, double? height)
        {
            Vec3 x, y; string note;
            var tekla = TeklaAxes(d, a, axes);
            if (tekla != null)
            {
                var ay = tekla.Value.AxisY;
                var tx = d;
                // Tekla's width axis taken square to the piece.
                ay -= tx * ay.Dot(d);
                x = ay.Normalized();
                y = d.Cross(x).Normalized();
                note = "Tekla's axes of the piece";
            }
            else
            {
                // The default frame: up global Z square to the piece, or global X where the piece is vertical.
                var (def, third) = DefaultAxes(d);
                var hull = Hull(near.Select(v => { var rel = v - a; return (X: rel.Dot(def), Y: rel.Dot(third)); }).ToList());
                // A null angle means the hull's edges show no fourfold direction, so the default
                // frame stands.
                var angle = DominantAngle(hull);
                (x, y, note) = !angle.HasValue
                    ? (def, third, "a round section (up = global Z square to the piece)")
                    : ((def * Math.Cos(angle.Value) + third * Math.Sin(angle.Value)).Normalized(),
                       d.Cross((def * Math.Cos(angle.Value) + third * Math.Sin(angle.Value)).Normalized()).Normalized(),
                       "the section's edges");
            }
            var (xMin, xMax, yMin, yMax) = Extents(near, a, x, y);
            double wx = xMax - xMin, wy = yMax - yMin;
            // Where the height is known and the two extents differ, the axis whose extent is nearer the
            // height is taken as X.
            var narrow = height != null && height > 0.0 && Math.Abs(wx - wy) >= 0.5 && Math.Abs(height.Value - wx) > Math.Abs(height.Value - wy)
                ? y : x;
            // An axis with a clear vertical component points up.
            if (Math.Abs(narrow.Z) > 0.1) { if (narrow.Z < 0) narrow = -narrow; }
            // Otherwise, without Tekla's axes, it points along the positive global axis it mostly runs along.
            else if (tekla == null) { var comp = Math.Abs(narrow.X) >= Math.Abs(narrow.Y) && Math.Abs(narrow.X) >= Math.Abs(narrow.Z) ? narrow.X : Math.Abs(narrow.Y) >= Math.Abs(narrow.Z) ? narrow.Y : narrow.Z; if (comp < 0) narrow = -narrow; }
            var newX = narrow;
            return (newX, d.Cross(narrow).Normalized(), note);
        }

        /// <summary>
        /// The extents the near vertices reach along <paramref name="x"/> and <paramref name="y"/>, measured
        /// from <paramref name="a"/>.
        /// </summary>
        private static (double XMin, double XMax, double YMin, double YMax) Extents(List<Vec3> near, Vec3 a, Vec3 x, Vec3 y)
        {
            double xMin = double.MaxValue, xMax = double.MinValue, yMin = double.MaxValue, yMax = double.MinValue;
            foreach (var v in near)
            {
                var rel = v - a;
                double rx = rel.Dot(x), ry = rel.Dot(y);
                xMin = Math.Min(xMin, rx); xMax = Math.Max(xMax, rx);
                yMin = Math.Min(yMin, ry); yMax = Math.Max(yMax, ry);
            }
            return (xMin, xMax, yMin, yMax);
        }

        /// <summary>
        /// Tekla's own axes of the polybeam's piece: of the given axes whose X runs along the piece (within
        /// <see cref="AxesDegrees"/>) and whose Y is not degenerate, the one whose origin lies nearest the
        /// piece's line; null where there is none.
        /// </summary>
        private static PolyBeamAxes? TeklaAxes(Vec3 d, Vec3 a, IReadOnlyList<PolyBeamAxes> axes)
        {
            if (axes == null || axes.Count == 0) return null;
            // Axes count as running along the piece where the cosine between them is at least cos
            // 2°, in either direction.
            double limit = Math.Cos(AxesDegrees * Math.PI / 180.0);
            PolyBeamAxes? best = null;
            double bestDist = double.MaxValue;
            foreach (var ax in axes)
            {
                var x = ax.AxisX.Normalized();
                var y = ax.AxisY - x * ax.AxisY.Dot(x);
                // Skip degenerate axes and those that do not run along the piece.
                if (ax.AxisX.Length < 1e-9 || y.Length < 1e-9) continue;
                if (Math.Abs(x.Dot(d)) < limit) continue;
                var rel = ax.Origin - a;
                double dist = (rel - d * rel.Dot(d)).Length;
                if (dist < bestDist) { bestDist = dist; best = ax; }
            }
            return best;
        }

        /// <summary>
        /// The default frame of a piece: up global Z square to the piece, or global X square to it where the
        /// piece is (nearly) vertical. <paramref name="d"/> must be unit.
        /// </summary>
        internal static (Vec3 X, Vec3 Y) DefaultAxes(Vec3 d)
        {
            var ez = Math.Abs(d.Z) > 0.999 ? new Vec3(1, 0, 0) : new Vec3(0, 0, 1);
            var x = (ez - d * ez.Dot(d)).Normalized();
            return (x, d.Cross(x).Normalized());
        }

        /// <summary>
        /// The section's silhouette: the convex hull of its vertices' projections into the cut plane
        /// (Andrew's monotone chain over the distinct projected points), in walk order.
        /// </summary>
        internal static List<(double X, double Y)> Hull(IReadOnlyList<(double X, double Y)> points)
        {
            // Duplicates are removed before sorting because repeated points would break the
            // monotone chain's turn tests.
            var p = points.Distinct().OrderBy(v => v.X).ThenBy(v => v.Y).ToList();
            if (p.Count < 3) return p;
            var hull = new List<(double X, double Y)>();
            foreach (var chain in new[] { p, Enumerable.Reverse(p).ToList() })
            {
                int first = hull.Count;
                foreach (var v in chain)
                {
                    // A turn at or below 1e-9 counts as straight or clockwise and is dropped, so
                    // collinear points stay off the hull.
                    while (hull.Count >= first + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], v) <= 1e-9)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(v);
                }
                // Each chain's last point starts the next chain, so it is removed to keep every
                // corner only once.
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        /// <summary>
        /// The direction a rectilinear body runs along around its section (the one that shows up with a
        /// fourfold symmetry, mod 90 degrees) - or null where there is none: a round section, or one too
        /// nearly round to say. Each edge votes through its angle quadrupled, weighted by its length.
        /// </summary>
        internal static double? DominantAngle(IReadOnlyList<(double X, double Y)> hull)
        {
            if (hull.Count < 3) return null;
            double cx = 0, sx = 0, l = 0;
            for (int i = 0; i < hull.Count; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Count];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                double e = Math.Sqrt(ex * ex + ey * ey);
                if (e < 1e-9) continue;
                double angle = Math.Atan2(ey, ex);
                // Quadrupling the angle makes edges 90 degrees apart vote alike, so all four sides
                // of a rectangle agree; a circle's edges cancel out.
                cx += e * Math.Cos(4.0 * angle);
                sx += e * Math.Sin(4.0 * angle);
                l += e;
            }
            // Unless the votes add up to a quarter of the hull's perimeter the section is judged
            // round; the result lies in (-45°, 45°].
            if (l <= 0.0 || Math.Sqrt(cx * cx + sx * sx) < SquareShare * l) return null;
            return Math.Atan2(sx, cx) / 4.0;
        }

        /// <summary>
        /// Whether the end Tekla has just fitted to its plane is on that plane. Evidence either way: the
        /// fitted end's vertices measured along the plane's normal, and the other end, which the fitting
        /// must not have moved. An end that reads exactly as it did before the fitting may not have been
        /// regenerated yet, and is reported as such.
        /// </summary>
        /// <param name="origin">A point of the plane's own surface (the geometric fitting's origin).</param>
        /// <param name="into">The plane's normal - the direction the body runs into it.</param>
        /// <param name="otherFaceBefore">The OTHER end's face vertex (global), to prove the end moved is the one asked for.</param>
        /// <param name="endFaceBefore">The fitted end's own face vertex (global), to spot a fitting Tekla has not yet regenerated.</param>
        /// <returns>A WARNING (the fitting is still there; only its seat is in doubt), or null where the seat holds.</returns>
        internal static string FitCheck(PolyBeamShape after, string end, Vec3 origin, Vec3 into,
            Vec3 otherFaceBefore, Vec3 endFaceBefore, double tolerance = 1.5)
        {
            string other = end == "start" ? "end" : "start";
            var afterEnd = after.PieceAt(end);
            var afterOther = after.PieceAt(other);
            var faceVerts = end == "start" ? after.StartFaceVertices : after.EndFaceVertices;
            if (afterEnd == null || afterOther == null || faceVerts.Count == 0)
                return "WARNING: the polybeam's solid could not be read again after the fitting, so whether Tekla fitted its " + end + " end was not checked.";
            // The fitting must move only the end it was placed at.
            double otherMove = ((other == "start" ? afterOther.Start : afterOther.End) - otherFaceBefore).Length;
            if (otherMove > tolerance)
                return string.Format(CultureInfo.InvariantCulture,
                    "Tekla's fitting moved the polybeam's {0} end by {1:0.#} mm instead of fitting its {2} end: a fitting on this polybeam does not act on the end it was planned for.",
                    other, otherMove, end);
            var normal = into.Normalized();
            // The face vertex least far along the normal counts: a negative gap means material
            // lies past the plane, a positive one that the end stops short of it.
            double gap = faceVerts.Min(v => (v - origin).Dot(normal));
            var faceAfter = end == "start" ? afterEnd.Start : afterEnd.End;
            if (Math.Abs(gap) <= tolerance) return null;
            // An end within 0.5 mm of where it stood before the fitting suggests the solid was not
            // rebuilt rather than that the fitting failed.
            if ((faceAfter - endFaceBefore).Length <= 0.5)
                return string.Format(CultureInfo.InvariantCulture,
                    "WARNING: the polybeam's {0} end reads unchanged after the fitting ({1:0.#} mm from the fitting plane): Tekla may not have regenerated its solid yet; check the end in Tekla.",
                    end, gap);
            return string.Format(CultureInfo.InvariantCulture,
                "the polybeam's {0} end does not lie on the fitting plane after the fitting: its material reaches {1:0.#} mm {2} the plane.",
                end, Math.Abs(gap), gap < 0 ? "beyond" : "short of");
        }

        /// <summary>
        /// Cross product of (a - o) with (b - o): positive where b is counter-clockwise of a around o.
        /// </summary>
        internal static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }
}

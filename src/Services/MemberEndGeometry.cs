using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    internal sealed record EndCandidateMeasure(double SMin, double SMax, bool LateralOverlap,
        MemberEndContactKind Kind, Vec3 Direction, double Thickness)
    {
        public bool NearEnd => LateralOverlap && SMin <= MemberEndGeometry.ContactGap && SMax >= -MemberEndGeometry.ContactGap;
        /// <summary>
        /// Zero when the part does not reach behind the end plane.
        /// </summary>
        public double DepthIntoMember => Math.Max(0.0, -SMin);
    }

    internal static class MemberEndGeometry
    {
        public const double ContactGap = 1.0;
        public const double MaxPlateThickness = 100.0;

        public static EndCandidateMeasure MeasureCandidate(MemberEndFrame end, OrientedBoxResult box, bool isPlatePart)
        {
            var corners = box.Corners();
            var s = corners.Select(end.S).ToList();
            var up = corners.Select(c => (c - end.PlanePoint).Dot(end.Up)).ToList();
            var side = corners.Select(c => (c - end.PlanePoint).Dot(end.Side)).ToList();
            // The box must overlap the end section in both the up and side directions, allowing a
            // 1mm gap.
            bool lateral = up.Min() <= end.UpMax + ContactGap && up.Max() >= end.UpMin - ContactGap
                && side.Min() <= end.SideMax + ContactGap && side.Max() >= end.SideMin - ContactGap;
            var lens = box.Lengths;
            // Sort the box axes by absolute length so that index 0 is the thinnest axis and index
            // 2 is the longest.
            var ordered = new[] { (System.Math.Abs(lens.X), box.AxisX), (System.Math.Abs(lens.Y), box.AxisY), (System.Math.Abs(lens.Z), box.AxisZ) }
                .OrderBy(a => a.Item1).ToArray();
            // An explicit plate declaration stands in for the thin-axis test, but nothing thicker
            // than MaxPlateThickness is treated as a plate.
            bool isPlate = (isPlatePart || ordered[0].Item1 <= ordered[1].Item1 / 4.0) && ordered[0].Item1 <= MaxPlateThickness;
            return new EndCandidateMeasure(
                s.Min(), s.Max(), lateral,
                isPlate ? MemberEndContactKind.PlateContact : MemberEndContactKind.MemberOverlap,
                isPlate ? ordered[0].Item2 : ordered[2].Item2,
                ordered[0].Item1);
        }

        // Least-squares plane through the points, expressed in member-end coordinates. The fit is
        // rejected when its residual stays above 3mm, or when the plane normal is more than
        // 60 deg off the member axis.
        public static (Vec3 Plane, Vec3 Normal)? FitEndPlane(
            IReadOnlyList<Vec3> points, Vec3 axisOut, Vec3 up, Vec3 side)
        {
            var f = Fit(points, axisOut, up, side);
            if (f is null) return null;
            if (f.Value.Residual > 3.0)
            {
                // Retry with only the points within 3mm of the outermost one along the axis.
                var outermost = points.Max(p => p.Dot(axisOut));
                // The refined set can fall below three points, in which case Fit returns null and
                // the whole fit is rejected.
                var refined = Fit(points.Where(p => p.Dot(axisOut) >= outermost - 3.0).ToList(), axisOut, up, side);
                if (refined is null || refined.Value.Residual > 3.0) return null;
                f = refined;
            }
            if (MemberEndClassifier.LineAngleDegrees(f.Value.Normal, axisOut) > 60.0) return null;
            return (f.Value.Centroid, f.Value.Normal);
        }

        private static (Vec3 Centroid, Vec3 Normal, double Residual)? Fit(
            IReadOnlyList<Vec3> points, Vec3 axisOut, Vec3 up, Vec3 side)
        {
            if (points.Count < 3) return null;
            var centroid = new Vec3(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
            double suu = 0, ssi = 0, sii = 0, su = 0, si = 0;
            foreach (var p in points)
            {
                var d = p - centroid;
                double o = d.Dot(axisOut), a = d.Dot(up), b = d.Dot(side);
                suu += a * a; ssi += b * b; sii += a * b;
                su += o * a; si += o * b;
            }
            // The normal comes from a 2x2 least-squares fit of the axial offset against the up and
            // side coordinates. The residual is the largest absolute deviation of any point from
            // the plane, not the RMS.
            double det = suu * ssi - sii * sii;
            double maxv = System.Math.Max(suu, ssi);
            // Reject the fit when the in-plane spread is too small or the points are nearly
            // collinear, since the 2x2 system is then singular or ill-conditioned.
            if (maxv < 1.0 || det < 1e-6 * maxv * maxv) return null;
            // o0 and s0 are the slopes of the axial offset per unit of up and side, solved from
            // the normal equations by Cramer's rule.
            double o0 = (su * ssi - si * sii) / det;
            double s0 = (suu * si - sii * su) / det;
            // Tilting axisOut against both slopes gives the plane normal, so a flat end square to
            // the axis gives o0 = s0 = 0 and the normal is axisOut itself.
            var normal = (axisOut - up * o0 - side * s0).Normalized();
            double resid = points.Max(p => System.Math.Abs((p - centroid).Dot(normal)));
            return (centroid, normal, resid);
        }

        public static Vec3 OnCentreLine(Vec3 lineThrough, Vec3 axis, Vec3 planePoint, Vec3 normal)
        {
            double d = axis.Dot(normal);
            // An axis lying in the plane has no intersection, so the point is returned unchanged.
            return Math.Abs(d) < 1e-9 ? lineThrough : lineThrough + axis * ((planePoint - lineThrough).Dot(normal) / d);
        }

        // Points across the plate where it crosses the member's end plane, kept only inside the section.
        public static List<Vec3> EdgeSamples(MemberEndFrame end, OrientedBoxResult plate, int count = 9)
        {
            var lens = plate.Lengths;
            var ordered = new[] { (System.Math.Abs(lens.X), plate.AxisX), (System.Math.Abs(lens.Y), plate.AxisY), (System.Math.Abs(lens.Z), plate.AxisZ) }
                .OrderBy(a => a.Item1).ToArray();
            bool yFirst = System.Math.Abs(ordered[1].Item2.Dot(end.Outward)) >= System.Math.Abs(ordered[2].Item2.Dot(end.Outward));
            var longA = yFirst ? ordered[1] : ordered[2];
            var longB = yFirst ? ordered[2] : ordered[1];
            double aLen = longA.Item2.Dot(end.Outward);
            var samples = new List<Vec3>();
            // When the chosen long axis is less than about 78 deg off the end plane's normal
            // direction, the plate runs nearly parallel to the plane and no crossing is sampled.
            if (System.Math.Abs(aLen) < 0.2) return samples;
            var centre = plate.Centre;
            double sCentre = end.S(centre);
            double bLen = longB.Item2.Dot(end.Outward);
            // Keep samples 1mm inside the plate's edges. For example, a width of 200 gives a half
            // span of 99, so 9 samples are spaced 24.75 apart.
            double halfSpan = System.Math.Max(0.0, longB.Item1 / 2.0 - 1.0);
            for (int k = 0; k < count; k++)
            {
                double t = count == 1 ? 0.0 : -halfSpan + 2.0 * halfSpan * k / (count - 1);
                // Pick the offset along the long axis so that the outward offset from t cancels
                // the centre's signed distance to the end plane.
                double u = -(sCentre + t * bLen) / aLen;
                // Drop crossings that fall more than 1mm beyond the plate's length.
                if (System.Math.Abs(u) > longA.Item1 / 2.0 + 1.0) continue;
                var p = centre + longB.Item2 * t + longA.Item2 * u;
                if (end.WithinSection(p, 1.0)) samples.Add(p);
            }
            return samples;
        }

        // True when the member's and the plate's samples nearest the end plane lie within -2..1mm of each other.
        public static bool IsEdgeContact(IEnumerable<double> memberS, IEnumerable<double> plateS)
        {
            // Both windows are bounded on both sides.
            var m = memberS.Where(s => s >= -3.0 && s <= 2.0).ToList();
            var p = plateS.Where(s => s >= -2.0 && s <= 3.0).ToList();
            if (m.Count == 0 || p.Count == 0) return false;
            double memberEdge = m.OrderBy(System.Math.Abs).First();
            // Gives the plate's nearest-to-plane sample as an offset from the member's own edge.
            double plateEdge = p.OrderBy(System.Math.Abs).First() - memberEdge;
            return plateEdge <= 1.0 && plateEdge >= -2.0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A channel section: height H, flange width B, web Tw, flange Tf, root radius R.
    /// S = 0 is the web centreline; ToeSign gives the side the flanges point to.
    /// </summary>
    internal sealed record ChannelSection(
        string Profile, double H, double B, double Tw, double Tf, double R, int ToeSign)
    {
        /// <summary>S of the web centreline measured from the middle of the flange width.</summary>
        public double WebOffset => -ToeSign * (B / 2.0 - Tw / 2.0);

        /// <summary>Distance from the web centreline to the flange toe.</summary>
        public double ToeReach => B - Tw / 2.0;

        /// <summary>Larger distance from a lateral datum to the web back or to the flange toe.</summary>
        public double FarEdgeFrom(double lateral) => Math.Max(
            Math.Abs(lateral - ToeSign * Tw / 2.0),
            Math.Abs(lateral + ToeSign * ToeReach));

        /// <summary>
        /// The channel's toe side from hits on the web: the sign of the hits' centre decides.
        /// Null when fewer than two hits are given, when their extent is too narrow or too wide,
        /// or when their centre is too near the web centreline.
        /// </summary>
        public static int? ToeSideFromWebHits(IReadOnlyList<double> hits, double width)
        {
            if (hits == null || hits.Count < 2 || width <= 0) return null;
            double lo = hits.Min(), hi = hits.Max();
            double extent = hi - lo;
            // Hits under 0.5 apart are treated as one point, and hits spread over more than half
            // the width are taken to cover both sides.
            if (extent < 0.5 || extent > width / 2.0) return null;
            double centre = (lo + hi) / 2.0;
            // A centre within a sixth of the width of the web centreline cannot tell the two sides
            // apart. For example, width 100 and hits at -40 and -30 give extent 10 and centre -35,
            // which is past 16.7, so the result is +1.
            if (Math.Abs(centre) < width / 6.0) return null;
            // Hits on the negative side put the toe on the positive side.
            return centre < 0 ? 1 : -1;
        }

        /// <summary>
        /// Distance from a point (height v, lateral s) to the nearest part of the section —
        /// web, flanges or root fillets — together with that part's name.
        /// </summary>
        public (double Gap, string Part) SteelNear(double v, double s)
        {
            // Mirroring s by ToeSign puts the toe always on positive a, so every box and fillet
            // below is laid out for one side only; a runs from the web back at -Tw/2 to the toe at
            // B - Tw/2.
            double a = s * ToeSign;                               // toe-positive
            var best = (Gap: double.MaxValue, Part: string.Empty);
            // Only a strictly smaller gap replaces the current one, so on a tie the part taken
            // first is kept, and the web wins where it overlaps the flanges.
            void Take(double d, string part) { if (d < best.Gap) best = (d, part); }

            // Heights run from 0 at the top of the section down to -H at the bottom.
            Take(ToBox(a, v, -Tw / 2, Tw / 2, -H, 0), "web");
            Take(ToBox(a, v, -Tw / 2, B - Tw / 2, -Tf, 0), "top flange");
            Take(ToBox(a, v, -Tw / 2, B - Tw / 2, -H, -H + Tf), "bottom flange");

            // The root fillets join each flange's inner face to the web.
            if (R > 0)
            {
                // The top flange's inner face is at v = -Tf, with the fillet centre below it. The
                // bottom flange's inner face is at -H + Tf, with the centre above it.
                Take(ToFillet(a, v, Tw / 2, -Tf, -1), "root fillet");
                Take(ToFillet(a, v, Tw / 2, -H + Tf, +1), "root fillet");
            }
            return best;
        }

        /// <summary>Distance from a point to an axis-aligned box (0 inside or on its faces).</summary>
        internal static double ToBox(double u, double v, double u0, double u1, double v0, double v1)
        {
            // Each axis adds nothing while the point lies between that axis's bounds, so the
            // result is 0 on the faces and inside the box.
            double da = Math.Max(0, Math.Max(u0 - u, u - u1));
            double dv = Math.Max(0, Math.Max(v0 - v, v - v1));
            return Math.Sqrt(da * da + dv * dv);
        }

        /// <summary>
        /// Distance from a point to the root fillet between the web face (u = webFace) and a
        /// flange's inner face (v = flangeFace); the arc's centre lies R from both faces, dir
        /// giving the side of the flange face it is on. Inside the fillet's box the result is 0
        /// in the fillet and the distance to its arc otherwise; outside it the nearest sampled
        /// point of the arc counts.
        /// </summary>
        private double ToFillet(double u, double v, double webFace, double flangeFace, int dir)
        {
            double cu = webFace + R;                              // centre = inner corner + R
            double cv = flangeFace + dir * R;
            double vLow = Math.Min(flangeFace, cv), vHigh = Math.Max(flangeFace, cv);
            bool insideBox = u >= webFace && u <= webFace + R &&
                             v >= vLow && v <= vHigh;
            double dist = Math.Sqrt((u - cu) * (u - cu) + (v - cv) * (v - cv));
            if (insideBox)
                return dist >= R ? 0.0 : R - dist;                // in the fillet, or the gap to its arc
            // Outside the box the distance comes from 33 sampled points, each about 2.8° apart, so
            // it is approximate rather than exact.
            const int Steps = 32; // samples along the quarter arc
            double best = double.MaxValue;
            for (int s = 0; s <= Steps; s++)
            {
                double t = Math.PI / 2.0 * s / Steps;
                // At t = 0 the point lies on the web face (cu - R = webFace), and at t = π/2 it
                // lies on the flange face (cv - dir*R = flangeFace).
                double pu = cu - R * Math.Cos(t);                 // centre - R*[cos, dir*sin]
                double pv = cv - dir * R * Math.Sin(t);
                best = Math.Min(best, Math.Sqrt((u - pu) * (u - pu) + (v - pv) * (v - pv)));
            }
            return best;
        }
    }

    /// <summary>Parameters of a seat stiffener plate: length, height, thickness and weld size.</summary>
    public sealed record SeatStiffenerSpec(
        double Length, double Height, double Thickness, double WeldSize);

    /// <summary>Result of planning a seat stiffener.</summary>
    internal sealed class SeatStiffenerPlan
    {
        public double Top { get; init; }
        public double Bottom { get; init; }
        public IReadOnlyList<SidePoint> Outline { get; init; } = Array.Empty<SidePoint>();
        public double Thickness { get; init; }
        public List<string> Problems { get; } = new List<string>();
        public List<string> Checks { get; } = new List<string>();
    }

    /// <summary>Result of planning a channel plate and its bolts.</summary>
    internal sealed class ChannelPlatePlan
    {
        /// <summary>S of the toe-side column.</summary>
        public double ToeColumnS { get; init; }
        public IReadOnlyList<SidePoint> EndPlate { get; init; } = Array.Empty<SidePoint>();
        public IReadOnlyList<(double S, double V)> Bolts { get; init; } = Array.Empty<(double S, double V)>();
        public SeatStiffenerPlan Seat { get; init; }
        public List<string> Problems { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Checks { get; } = new List<string>();
    }
}

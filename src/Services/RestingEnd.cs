using System;
using System.Collections.Generic;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services;

// The frames and the hit records of the resting-end predicate.
//
// A frame is a member's axis and section, or a carrier's. Length runs along
// `Along`, height along `Up`, width along `Side`.

internal readonly record struct RestingFrame(
    Vec3   Start,      // where the axis starts
    Vec3   Along,      // unit vector along the axis
    Vec3   Up,
    Vec3   Side,
    double Length,     // how far the axis runs
    double HalfHeight, // half over Up
    double HalfWidth)  // half over Side
{
    // How much the measured box exceeds the declared section because of a
    // bow, over Up and over Side. Zero for a straight run.
    public double BowUp   { get; init; }
    public double BowSide { get; init; }

    // A bare straight run rests around its own measured axis already and
    // takes no extent at all. Only a member that declares a bow takes it — a
    // cambered rafter, a warped caisson — so the declaration, not the shape
    // of the two numbers, states the tier.
    public static RestingFrame Of(Vec3 start, Vec3 along, Vec3 up, Vec3 side,
                                  double length,
                                  double measuredHeight, double measuredWidth,
                                  double? height, double? width,
                                  double? radius, double? camber, bool warped) {
        // Without a declared bow, the measured box is the section itself, and both bows stay zero.
        if (!StructureGraphBuilder.DeclaresBow(radius, camber, warped)) {
            return new RestingFrame(start, along, up, side, length,
                                    measuredHeight / 2, measuredWidth / 2);
        }

        // The frame carries the declared section; what the measured box has
        // beyond it is the bow.
        (double sectionHeight, double sectionWidth) = StructureGraphBuilder.GapSection(
            measuredHeight, measuredWidth, height, width, radius, camber, warped);

        // Negative differences are clamped, so a measured box smaller than the section never gives
        // a negative bow.
        return new RestingFrame(start, along, up, side, length,
                                sectionHeight / 2, sectionWidth / 2) {
            BowUp   = Math.Max(0, measuredHeight - sectionHeight),
            BowSide = Math.Max(0, measuredWidth  - sectionWidth),
        };
    }
}

// Where a member's end rests on its carrier: the face ("top" or "side"),
// the gap to it, how far the end overhangs it, and the face's normal.
internal readonly record struct RestingEndHit(
    string Face,
    double Gap,
    double Overhang,
    Vec3   Normal);

internal static class RestingEnd {

    // The angle between the member's direction and the carrier's axis, at
    // least.
    public const double MinAngleDegrees = 45;

    // Slack on the crossing test, so the boundary itself is inclusive.
    public const double AngleEpsilon = 1e-9;

    // A face the member runs into more steeply than this is a head, not a
    // face it lies on.
    public const double AlongFaceCos = 0.5;

    // A face whose normal points down by more than this is skipped; one
    // pointing up by at least this is a top face, the others are sides.
    public const double TopNormalZ = 0.3;

    // How far past the face the beam's end may reach is the smaller of the
    // tolerance and this share of what the beam has across the face.
    public const double OverlapShare = 0.2;

    // An overlap deeper than this, with the end at the carrier's far edge,
    // does not count as resting.
    public const double FramingOverlap = 10;

    // The largest cosine between the member's direction and the carrier's
    // axis that still counts as crossing it.
    private static readonly double CrossingCos = Math.Cos(Math.PI / 4);

    // How far the end may overhang the face: the tolerance, or the member's
    // larger section dimension if that is more.
    public static double OverhangReach(double tolerance, RestingFrame member)
        => Math.Max(tolerance, 2 * Math.Max(member.HalfHeight, member.HalfWidth));

    // How far the member may overlap into the carrier past the face.
    public static double MaxOverlap(double tolerance, double memberAcross)
        => Math.Min(tolerance, OverlapShare * Math.Max(0, memberAcross));

    // One prediction per sign of each bow the two frames declare, the
    // member's and the carrier's considered separately. A straight run
    // tests its one prediction. The prediction with the smallest gap stands.
    public static RestingEndHit? Find(Vec3 end, Vec3 into, RestingFrame member,
                                      RestingFrame carrier, double tolerance) {
        RestingEndHit? best = null;
        foreach ((int mu, int ms) in Ways(member)) {
            // The end point and the direction the member arrives on, moved
            // by the member's own bow.
            Vec3 corner = end - member.Up * (mu * member.BowUp / 2)
                              - member.Side * (ms * member.BowSide / 2);
            Vec3 landing = EndTangent(into, member, mu, ms);

            foreach ((int cu, int cs) in Ways(carrier)) {
                RestingEndHit? r = FindOne(corner, landing, member, carrier,
                                           cu, cs, tolerance);
                // Predictions are ranked by the absolute gap, and a tie keeps the one found first.
                if (r != null && (best == null
                                  || Math.Abs(r.Value.Gap) < Math.Abs(best.Value.Gap))) {
                    best = r;
                }
            }
        }
        return best;
    }

    // Which ways the frame can bow: both signs over each direction that
    // declares a bow, none over one that does not.
    private static IEnumerable<(int, int)> Ways(RestingFrame f) {
        // `new int[1]` holds a single 0, so an unbowed direction yields one sign, zero, and a
        // straight run yields exactly one pair.
        int[] ups = f.BowUp > 0 ? new[] { 1, -1 } : new int[1];
        int[] sides = f.BowSide > 0 ? new[] { 1, -1 } : new int[1];
        foreach (int u in ups) {
            foreach (int s in sides) {
                yield return (u, s);
            }
        }
    }

    // The member's direction at the joint: a straight run arrives as it
    // runs, a bowed one at the bow's slope at its end.
    private static Vec3 EndTangent(Vec3 into, RestingFrame member, int mu, int ms) {
        // A zero length would divide by zero below, and sign zero on both axes means there is no
        // bow to tilt by.
        if (member.Length <= 0 || (mu == 0 && ms == 0)) return into;
        double su = mu == 0 ? 0
            : Math.Tan(2 * Math.Atan(2 * member.BowUp / member.Length));
        double ss = ms == 0 ? 0
            : Math.Tan(2 * Math.Atan(2 * member.BowSide / member.Length));
        Vec3 v = into - member.Up * (mu * su) - member.Side * (ms * ss);
        // If the tilt cancels the direction, the unbowed direction is kept rather than normalizing
        // a near-zero vector.
        return v.Length > AngleEpsilon ? v.Normalized() : into;
    }

    // The bow at `t` along a member this long, measured from its mid
    // height and signed with the way the sense points it.
    private static double BowOffset(double rise, double length, double t, int way)
        => way == 0 || rise <= 0
            ? 0 : way * (StructureGraphBuilder.BowAt(rise, length, t) - rise / 2);

    private static RestingEndHit? FindOne(Vec3 end, Vec3 into, RestingFrame member,
                                          RestingFrame carrier, int cu, int cs, double tolerance) {
        // The member must cross the carrier's axis, not run along it.
        if (Math.Abs(into.Dot(carrier.Along)) > CrossingCos + AngleEpsilon)
            return null;

        Vec3 p = end - carrier.Start;
        double along = p.Dot(carrier.Along);
        // The end must project onto the carrier's span, ends included. A point off either end of
        // the carrier never rests.
        if (along < 0 || along > carrier.Length) return null;
        // The height and the side offset are measured from the carrier's
        // bowed axis at the joint.
        double t = carrier.Length > 0 ? along / carrier.Length : 0;
        double height = p.Dot(carrier.Up) - BowOffset(carrier.BowUp, carrier.Length, t, cu);
        double width  = p.Dot(carrier.Side) - BowOffset(carrier.BowSide, carrier.Length, t, cs);

        double reach = OverhangReach(tolerance, member);
        (Vec3 n, double c, double half, Vec3 across, double acrossC, double acrossHalf)[] faces = {
            (carrier.Up,   height,  carrier.HalfHeight, carrier.Side, width,  carrier.HalfWidth),
            (-carrier.Up,  -height, carrier.HalfHeight, carrier.Side, width,  carrier.HalfWidth),
            (carrier.Side, width,   carrier.HalfWidth,  carrier.Up,   height, carrier.HalfHeight),
            (-carrier.Side,-width,  carrier.HalfWidth,  carrier.Up,   height, carrier.HalfHeight),
        };

        RestingEndHit? best = null;
        foreach ((Vec3 n, double c, double half, Vec3 across, double acrossC, double acrossHalf) in faces) {
            // Faces facing down by 0.3 or more in Z are skipped. A face at exactly -0.3 is skipped
            // too.
            if (n.Z <= -TopNormalZ) continue;
            // A cosine above 0.5 means the member meets the face within 60° of its normal, so it
            // would butt into it rather than lie on it.
            if (Math.Abs(into.Dot(n)) > AlongFaceCos) continue;
            // The distance of the end point beyond the face.
            double gap = c - half;
            // An end on or inside the face's plane gives no hit. Only a strictly positive distance
            // continues.
            if (gap <= 0) continue;

            // This is the member's half-extent projected onto the face normal. With half height
            // 150, half width 100 and the normal along the member's Up, it is 150.
            double reachAlong = Math.Abs(n.Dot(member.Up)) * member.HalfHeight
                              + Math.Abs(n.Dot(member.Side)) * member.HalfWidth;
            double bare = gap - reachAlong;
            // `bare` is the clearance of the member's surface. A gap of 160 against a reach of 150
            // gives 10. With tolerance 20, an overlap deeper than min(20, 0.2 × 300) = 20 is
            // rejected.
            if (bare > tolerance || -bare > MaxOverlap(tolerance, 2 * reachAlong)) continue;

            double alongN = into.Dot(across);
            // Almost no travel across the face would make the overhang division below blow up.
            if (Math.Abs(alongN) < 1e-3) continue;
            // The sign is flipped so a positive value lies in the direction the member travels
            // across the face.
            double acrossAt = acrossC * Math.Sign(alongN);
            if (acrossAt < -acrossHalf) continue;

            // The across distance past the edge is turned into distance along the member. 120
            // against a half of 100 at 0.8 gives 25.
            double overhang = Math.Max(0, (acrossAt - acrossHalf) / Math.Abs(alongN));
            if (overhang > reach) continue;
            // A deep overlap with the end at the carrier's far edge is not
            // a resting end.
            if (-bare > FramingOverlap && Math.Abs(acrossAt + acrossHalf) <= tolerance) continue;

            // The stored Gap is the signed clearance `bare`, which Find later compares in absolute
            // value.
            if (best == null || Math.Abs(bare) < Math.Abs(best.Value.Gap))
                best = new RestingEndHit(n.Z >= TopNormalZ ? "top" : "side", bare, overhang, n);
        }

        return best;
    }
}

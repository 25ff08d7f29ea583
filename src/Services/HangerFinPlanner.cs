/*
 * Plans a hollow hanger landing at an angle on a level beam's top flange. The plan has a tab
 * centred on the hanger axis, a cap square to the hanger, and a fin welded to the flange and
 * bolted to the tab. WallOf is a standalone helper. Plan builds a frame from the joint vectors and
 * rejects bad shapes, tilted supports, level hangers and hangers that miss the beam, returning
 * early where needed. It then places the plates, the cap and the bolts along the axis, and
 * PlanBolts adds the spacing and edge checks. Every result is written into one HangerFinPlan:
 * refusals go to Problems, cautions to Warnings, and readable summaries to Checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The hanger-mode build plan. The secondary is a hollow hanger (SHS/RHS/CHS) that
    /// lands at an angle on the top flange of a supporting beam. A tab centred on the
    /// hanger axis ends in a cap welded square to the hanger end; a fin welded to the
    /// flange stands beside the tab and is bolted to it along the hanger axis. Pure
    /// geometry with no Tekla API of its own: the host fills <see cref="HangerFinJoint"/>
    /// and builds what the plan names. A fin wider than its flange is refused, never cut
    /// to fit.
    /// </summary>
    internal static class HangerFinPlanner
    {
        // The hanger section kinds: SHS/RHS and CHS.
        public const string ShapeRectangular = "rectangular";
        /// <summary>
        /// Plan compares the joint's HangerShape to these two strings exactly, so a value in any
        /// other case or spelling is refused as not hollow.
        /// </summary>
        public const string ShapeRound = "round";

        /// <summary>
        /// Plan refuses the joint when the Z component of the normalised SupportUp is below this
        /// value, so world Z is taken as vertical.
        /// </summary>
        const double Square = 0.9998;                     // the support's top must face up within this
        /// <summary>
        /// Used twice: as the smallest hanger rise accepted, and as the shortest up-component
        /// across the hanger that still fixes the plate plane before falling back to the beam axis.
        /// </summary>
        const double MinRise = 0.02;                      // sin of 1.15 degrees
        /// <summary>
        /// BoltSecond is BoltFirst plus D times this length; only the direction between the two
        /// points matters.
        /// </summary>
        const double DirectionStep = 100.0;               // the second bolt-group point only gives the direction

        // The default cap overhang, mm.
        public const double DefaultCapOverhang = 10.0;

        // Where the hanger end may lie relative to the support's top plane, along its axis:
        // up to this much above it, or down to this much below the beam's bottom. Millimetres.
        public const double MaxEndAbove = 300.0;
        /// <summary>
        /// With a support 300 deep, HangerEndNow must lie between -350 and +300 mm, give or take
        /// the 0.05 tolerance.
        /// </summary>
        public const double MaxEndBelowSupport = 50.0;

        /// <summary>
        /// The wall of a hollow profile from its own name: SHS 'A*t' and RHS 'A*B*t' end
        /// in t. Where the name does not say, the web thickness the host read is used,
        /// else the flange's, else 0.
        /// </summary>
        public static double WallOf(string profile, double height, double width,
            double? web, double? flange)
        {
            // A null profile becomes empty, giving no parts and the fallback. For example,
            // "SHS100*5" with height and width 100 splits into "SHS100" and "5", and 5 is accepted
            // because it is positive and under 100/2.
            var parts = (profile ?? "").ToUpperInvariant()
                .Split(new[] { '*', 'X', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The last token must parse with invariant culture and be a plausible wall, thinner
            // than half the smaller side. Otherwise a trailing number that is really a side length
            // is ignored.
            if (parts.Length >= 2 && double.TryParse(parts[parts.Length - 1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out double wall)
                && wall > 0 && wall < Math.Min(height, width) / 2.0)
                return wall;
            // The fallback order is web, then flange, then 0. A result of 0 later turns off the
            // weld-against-wall warning.
            return web ?? flange ?? 0.0;
        }

        /// <summary>
        /// Build what the joint needs: where the hanger meets the beam top at an angle,
        /// the tab and the cap square to it, and the fin standing on the beam's top
        /// flange. A null set of hanger options in <paramref name="spec"/> is treated as
        /// all its defaults.
        /// </summary>
        public static HangerFinPlan Plan(HangerFinJoint j, FinPlateConnectionSpec spec)
        {
            // Each refusal below adds to Problems and returns this plan as far as it has been
            // filled. Later checks that do not return let the plan be completed with its problems
            // listed.
            var plan = new HangerFinPlan();
            // The substitute options leave CapToBolt, CapThickness and CapSize null, so the ??
            // fallbacks below derive them, and BothSides is true.
            var options = spec.Hanger ?? new HangerFinOptions(null, null, null, true);
            double tb = spec.PlateThickness;                 // each plate's thickness
            double pw = spec.PlateWidth;                     // tab and fin width
            double ph = spec.PlateHeight;                    // tab length along the hanger
            double bs = spec.BoltSize; double hole = FinPlatePlanner.HoleOf(spec);
            double minEdge = spec.MinEdgeDistance;
            // This edge-distance basis text is repeated in the bolt chain check and in every
            // edge-distance problem raised in PlanBolts.
            string basis = BoltEdgeDistance.Basis(minEdge, hole, bs);
            plan.Hole = hole; plan.MinEdge = minEdge;

            string shape = j.HangerShape;
            // Only hollow sections go on. The message steers I/H secondaries to the plain fin
            // plate mode.
            if (shape != ShapeRectangular && shape != ShapeRound)
            {
                plan.Problems.Add($"The hanger ({j.HangerProfile}) is not a hollow section " +
                    "(SHS, RHS or CHS); the hanger mode takes those. An I/H secondary takes " +
                    "the fin plate without hanger.");
                return plan;
            }

            Vec3 up = j.SupportUp.Normalized();
            // A support rolled about its axis or sloped tilts its top normal away from world Z,
            // and the geometry below assumes a horizontal top plane.
            if (up.Z < Square)
            {
                plan.Problems.Add($"The support ({j.SupportProfile}) does not have its top " +
                    "flange facing up (it is sloped or turned about its axis); the hanger " +
                    "lands on a level beam with its web vertical.");
                return plan;
            }
            // k and l form the beam's plan frame. LandingAlong and LandingAcross are measured in
            // it, and the flange limits of plus or minus Bs/2 are checked across l.
            Vec3 k = j.SupportAlong.Normalized();            // along the beam
            Vec3 l = k.Cross(up).Normalized();               // across the beam
            // d0 runs from start to end as drawn; it may be reversed below so that it points away
            // from the landing end.
            Vec3 d0 = (j.HangerEnd - j.HangerStart).Normalized();
            // A point on the beam's top plane.
            Vec3 top = j.SupportStart + up * (j.Hs / 2.0);
            // This is the vertical component of the unit hanger direction; its sign shows whether
            // the end point is above or below the start.
            double rawRise = d0.Dot(up);
            // A near-level hanger would also make the division by rawRise below blow up.
            if (Math.Abs(rawRise) < MinRise)
            {
                plan.Problems.Add($"The {j.HangerProfile} is level (it does not rise " +
                    $"from the {j.SupportProfile}): a hanger lands on the beam top at " +
                    $"an angle.");
                return plan;
            }
            // Where the hanger axis crosses the top plane.
            double headBelow = (top - j.HangerStart).Dot(up);
            // headBelow is the signed height from HangerStart up to the top plane. Dividing by the
            // rise per millimetre gives the distance along d0: a start 200 mm below the plane with
            // rawRise 0.5 meets it 400 mm along.
            Vec3 origin = j.HangerStart + d0 * (headBelow / rawRise);

            double headA = (j.HangerStart - origin).Length, endA = (j.HangerEnd - origin).Length;
            // The end nearer the crossing point is taken as the landing end, and d is set to point
            // from it toward the far end.
            bool start = headA <= endA;
            Vec3 lower = start ? j.HangerStart : j.HangerEnd;    // the landing end
            Vec3 d = ((start ? j.HangerEnd : j.HangerStart) - lower).Normalized();
            plan.HangerEnd = start ? "start" : "end";
            plan.Origin = origin;
            plan.D = d;
            // This is the rise per millimetre along d. It is positive only when the far end is
            // higher than the landing end.
            double sinTheta = d.Dot(up);

            // A point's height above the top plane.
            double Height(double a, double across, double w)
            {
                // Heights are signed distances above the top plane through origin. This helper is
                // only called after Q and N are set further down.
                return (plan.G(a, across, w) - origin).Dot(up);
            }
            // How far along the axis a fin edge meets the top plane.
            double FootA(double across, double w)
            {
                // Finds the axis position where a line in the plate plane meets the flange top,
                // taking the rise per unit of a as sinTheta. For example, a corner 6 mm below at a
                // = 0 with sinTheta 0.5 meets it at a = 12.
                return -Height(0.0, across, w) / sinTheta;
            }

            // A hanger whose far end is lower hangs below the beam top rather than landing on it.
            if (sinTheta <= 0.0)
            {
                plan.Problems.Add(Invariant($"The {j.HangerProfile} hangs BELOW the {j.SupportProfile}'s top plane ",
                    $"(its far end is lower): it does not land on the beam's top. The hanger mode builds the end ",
                    $"that lands on a beam's top flange."));
                return plan;
            }
            // The Min guards Asin against rounding that pushes sinTheta just past 1.
            plan.AngleDegrees = Math.Asin(Math.Min(1.0, sinTheta)) * 180.0 / Math.PI;

            // This is the part of up square to the hanger, so the plane spanned by d and q is
            // vertical. When the hanger is near vertical that part almost vanishes and cannot fix
            // the plane.
            Vec3 rising = up - d * sinTheta;
            Vec3 q;
            if (rising.Length >= MinRise)
            {
                q = rising.Normalized();
                double flat = (d - up * sinTheta).Length;
                // flat is the horizontal length of d, which is cosTheta. alongBeam is the cosine
                // between the hanger's plan direction and the beam axis, so a hanger square to the
                // beam in plan gives 0 and an angle of 90 degrees.
                double alongBeam = flat < 1e-9 ? 0.0 : Math.Abs((d - up * sinTheta).Dot(k)) / flat;
                plan.PlanAngleDegrees = Math.Acos(Math.Min(1.0, alongBeam)) * 180.0 / Math.PI;
            }
            else
            {
                // For a near-vertical hanger the beam axis, with its component along d removed,
                // sets the plate plane, and the null plan angle later prints as "vertical".
                q = (k - d * d.Dot(k)).Normalized();
                plan.PlanAngleDegrees = null;
            }
            plan.Q = q;
            // N is the normal to the tab plane. The fin is offset along it, and the bolts point
            // along it.
            plan.N = d.Cross(q).Normalized();
            Vec3 offset = origin - j.SupportStart;
            plan.LandingAlong = offset.Dot(k);
            plan.LandingAcross = offset.Dot(l);
            // This is the signed distance along d from the crossing point to the landing end;
            // negative means the end already runs below the top plane.
            plan.HangerEndNow = (lower - origin).Dot(d);

            bool lands = true;
            // The 0.05 mm slack here recurs in every limit of this planner, so values that exactly
            // meet a limit are not rejected by rounding.
            if (Math.Abs(plan.LandingAcross) > j.Bs / 2.0 + 0.05)
            {
                plan.Problems.Add(Invariant($"The {j.HangerProfile} does not land on the {j.SupportProfile}'s top: ",
                    $"its axis meets the top plane {Math.Abs(plan.LandingAcross):0.#} mm off the web centre, ",
                    $"outside the {j.Bs:0.#} wide flange. Check which member it lands on."));
                lands = false;
            }
            if (plan.LandingAlong < -0.05 || plan.LandingAlong > j.SupportLength + 0.05)
            {
                double past = plan.LandingAlong < 0.0 ? -plan.LandingAlong : plan.LandingAlong - j.SupportLength;
                string beamEnd = plan.LandingAlong < 0.0 ? "start" : "end";
                plan.Problems.Add(Invariant($"The {j.HangerProfile} does not land on the {j.SupportProfile}'s top: ",
                    $"its axis meets the top plane {past:0.#} mm past the beam's {beamEnd}."));
                lands = false;
            }
            // The end may sit somewhat above the top plane or down to MaxEndBelowSupport below the
            // beam's bottom face, both measured along the axis. Further away, the hanger likely
            // belongs to another member.
            if (plan.HangerEndNow > MaxEndAbove + 0.05 || plan.HangerEndNow < -(j.Hs + MaxEndBelowSupport) - 0.05)
            {
                string side = plan.HangerEndNow > 0.0 ? "above" : "below";
                plan.Problems.Add(Invariant($"The {j.HangerProfile} does not land on the {j.SupportProfile}'s top: ",
                    $"its {plan.HangerEnd} is {Math.Abs(plan.HangerEndNow):0.#} mm {side} the top along its axis ") +
                    Invariant($"(at most {MaxEndAbove:0.#} above, or down to {MaxEndBelowSupport:0.#} below the beam's bottom). ",
                    $"Check which member it lands on."));
                lands = false;
            }
            // All three landing checks run before this return, so every reason the hanger misses
            // the beam is reported together.
            if (!lands)
                return plan;

            // The Max keeps Sqrt off small negatives from rounding when sinTheta is close to 1.
            double cosTheta = Math.Sqrt(Math.Max(0.0, 1.0 - sinTheta * sinTheta));
            string planLabel;
            if (!plan.PlanAngleDegrees.HasValue)
                planLabel = "vertical";
            else
            {
                double planAngle = plan.PlanAngleDegrees.Value;
                // Plan angles within half a degree of 90 or 0 are reported as square or along;
                // anything else is printed as skewed with its value.
                planLabel = planAngle > 89.5 ? "square to it in plan"
                    : planAngle < 0.5 ? "along it in plan"
                    : Invariant($"skewed in plan: {planAngle:0.#} degrees to its axis");
            }
            plan.Checks.Add(
                Invariant($"Hanger {j.HangerProfile}: its {plan.HangerEnd} lands on the {j.SupportProfile}'s top at ",
                    $"{plan.AngleDegrees:0.#} degrees to the horizontal, {planLabel}; ") +
                Invariant($"its axis meets the top {plan.LandingAlong:0.#} mm along the beam from its start, ",
                    $"{plan.LandingAcross:0.#} mm off its web centre. ") +
                "Tab and fin stand in the vertical plane through the hanger axis" +
                (!plan.PlanAngleDegrees.HasValue ? " (vertical hanger: the plane holding the beam axis)." : "."));
            plan.Checks.Add("Only this landing end is built: the support at the hanger's other end is not drawn " +
                "(CS-03 L8); detail it with its own call once it is known.");

            // Bolt rows are positions along the hanger axis measured from where it crosses the
            // beam top. The tab, cap and fin positions below use the same a coordinate.
            IReadOnlyList<double> rows = spec.BoltRows;
            plan.BoltA.AddRange(rows);
            double first = rows[0];
            double last = rows[rows.Count - 1];
            double span = last - first;
            // The tab must be longer than the distance from first to last bolt, or no length would
            // remain for the cap and tab-end distances.
            if (ph <= span + 0.05)
            {
                plan.Problems.Add(Invariant($"plateHeight {ph:0.#} (the tab length) does not hold the bolt span ",
                    $"{span:0.#} (boltRows); lengthen the tab."));
                return plan;
            }
            // By default the spare tab length is split evenly. With plateHeight 200 and rows 50
            // and 110, span is 60 and CapToBolt is 70, so CapBottom is 180, TabEnd is -20 and the
            // tab-end distance is 70.
            plan.CapToBolt = options.CapToBolt ?? (ph - span) / 2.0;
            plan.CapThickness = options.CapThickness ?? tb;
            plan.CapBottom = last + plan.CapToBolt;
            plan.CapTop = plan.CapBottom + plan.CapThickness;
            plan.TabEnd = plan.CapBottom - ph;
            // The fin stops Gap below the cap's underside.
            plan.FinTop = plan.CapBottom - spec.Gap;
            // This is how far the hanger end must move along the axis to meet the cap top. A
            // positive value is printed as "shorter" and a negative one as "longer".
            plan.FitDistance = plan.CapTop - plan.HangerEndNow;
            double tabEndDistance = first - plan.TabEnd;
            // This can only happen when an explicit CapToBolt pushes the cap so far out that the
            // tab no longer reaches the first bolt.
            if (tabEndDistance <= 0.0)
            {
                plan.Problems.Add(Invariant($"capToBolt {plan.CapToBolt:0.#} and the tab length {ph:0.#} put the tab end ",
                    $"{-tabEndDistance:0.#} mm past the first bolt: the bolt is not on the tab. Lengthen the tab or lower capToBolt."));
                return plan;
            }

            double hangerHeight = j.HangerHeight;
            double hangerWidth = j.HangerWidth;
            double hangerSize = Math.Max(hangerHeight, hangerWidth);
            // The default cap is 20 mm larger than the bigger side of the section, giving a 10 mm
            // ledge all round on a square section.
            plan.CapSize = options.CapSize ?? hangerSize + 20.0;
            double capHalf = plan.CapSize / 2.0;
            double reachQ, reachN;
            if (j.HangerShape == ShapeRound)
            {
                // A round section reaches its radius in every direction across the axis.
                reachQ = reachN = hangerSize / 2.0;
            }
            else
            {
                Vec3 sectionUp = (j.HangerUp - d * j.HangerUp.Dot(d)).Normalized();
                Vec3 sectionAcross = d.Cross(sectionUp).Normalized();
                // The projection of a rectangle's half sides onto q (and onto N below) gives how
                // far the section extends in that cap direction. When the section is square to q,
                // reachQ is just height/2.
                reachQ = Math.Abs(sectionUp.Dot(q)) * hangerHeight / 2.0 + Math.Abs(sectionAcross.Dot(q)) * hangerWidth / 2.0;
                reachN = Math.Abs(sectionUp.Dot(plan.N)) * hangerHeight / 2.0 + Math.Abs(sectionAcross.Dot(plan.N)) * hangerWidth / 2.0;
            }
            double reach = Math.Max(reachQ, reachN);
            // A section wider than the cap is a problem. A cap only a little wider than the
            // section is only a warning, because the fillet has too small a ledge.
            if (reach > capHalf + 0.05)
            {
                plan.Problems.Add(Invariant($"The cap {plan.CapSize:0.#} x {plan.CapSize:0.#} does not cover the {j.HangerProfile}: ",
                    $"the section reaches {reach:0.#} mm from the axis, the cap only {capHalf:0.#}. Give a larger hanger.capSize."));
            }
            else if (capHalf - reach < spec.WeldSize - 0.05)
            {
                plan.Warnings.Add(Invariant($"The cap stands out only {capHalf - reach:0.#} mm past the {j.HangerProfile}, ",
                    $"less than the {spec.WeldSize:0.#} mm weld round it: the fillet has no ledge to sit on. Give a larger hanger.capSize."));
            }
            if (pw > plan.CapSize + 0.05)
            {
                plan.Problems.Add(Invariant($"plateWidth {pw:0.#} (tab and fin) is wider than the cap {plan.CapSize:0.#}: ",
                    $"the tab would stand out past the cap. Narrow the plates or give a larger hanger.capSize."));
            }

            // Any value other than "left", including null, puts the fin on the negative N side.
            plan.SideSign = spec.PlateSide == "left" ? 1 : -1;
            // The fin's mid-plane sits one plate thickness from the tab's mid-plane, so the two
            // plates touch face to face.
            plan.FinMidW = plan.SideSign * tb;
            if (spec.Gap < 0.0)
                plan.Problems.Add("gap must be 0 or more: the fin's top end stays below the cap.");

            // The tab lies in the mid-plane w = 0, from its end up to the cap underside, across
            // plus or minus half its width.
            plan.TabOutline.AddRange(new[]
            {
                plan.G(plan.TabEnd, -pw / 2.0, 0.0), plan.G(plan.CapBottom, -pw / 2.0, 0.0),
                plan.G(plan.CapBottom, pw / 2.0, 0.0), plan.G(plan.TabEnd, pw / 2.0, 0.0)
            });
            // Each long edge of the fin has its own foot position, because on a skewed or tilted
            // plane the two edges meet the flange at different axis positions. The fin outline is
            // therefore a quadrilateral rather than a rectangle.
            double footLeft = FootA(-pw / 2.0, plan.FinMidW);
            double footRight = FootA(pw / 2.0, plan.FinMidW);
            plan.FinOutline.AddRange(new[]
            {
                plan.G(footLeft, -pw / 2.0, plan.FinMidW), plan.G(plan.FinTop, -pw / 2.0, plan.FinMidW),
                plan.G(plan.FinTop, pw / 2.0, plan.FinMidW), plan.G(footRight, pw / 2.0, plan.FinMidW)
            });
            // The cap outline is drawn at the cap's mid-thickness and is square in the q and N
            // directions.
            double capMid = plan.CapBottom + plan.CapThickness / 2.0;
            plan.CapOutline.AddRange(new[]
            {
                plan.G(capMid, -capHalf, -capHalf), plan.G(capMid, capHalf, -capHalf),
                plan.G(capMid, capHalf, capHalf), plan.G(capMid, -capHalf, capHalf)
            });
            plan.FinSideShort = Math.Min(plan.FinTop - footLeft, plan.FinTop - footRight);
            plan.FinSideLong = Math.Max(plan.FinTop - footLeft, plan.FinTop - footRight);
            // A long side of zero or less means the fin top is already below the flange on that
            // edge.
            if (plan.FinSideShort <= 0.0)
            {
                plan.Problems.Add(Invariant($"The fin's top end ({plan.FinTop:0.#} along the axis) is below the flange on one side: ",
                    $"the cap sits too low over the beam. Move the bolts up the hanger (boltRows)."));
            }

            // All four foot corners, on both fin faces, are projected across the beam, so the fin
            // thickness counts toward the width it takes on the flange.
            var footAcross = new List<double>();
            foreach (double across in new[] { -pw / 2.0, pw / 2.0 })
                foreach (double w in new[] { plan.FinMidW - tb / 2.0, plan.FinMidW + tb / 2.0 })
                    footAcross.Add((plan.G(FootA(across, w), across, w) - j.SupportStart).Dot(l));
            plan.FootAcrossMin = footAcross.Min();
            plan.FootAcrossMax = footAcross.Max();
            // This is the along-beam spread between the two mid-plane foot corners, used below to
            // warn when the foot may overhang a beam end.
            double footAlong = Math.Abs((plan.G(footRight, pw / 2.0, plan.FinMidW) - plan.G(footLeft, -pw / 2.0, plan.FinMidW)).Dot(k));
            double footWidth = plan.FootAcrossMax - plan.FootAcrossMin;
            if (plan.FootAcrossMin < -j.Bs / 2.0 - 0.05 || plan.FootAcrossMax > j.Bs / 2.0 + 0.05)
            {
                plan.Problems.Add(Invariant($"The fin is wider than the {j.SupportProfile}'s flange: its foot reaches ",
                    $"{plan.FootAcrossMin:0.#} to {plan.FootAcrossMax:0.#} mm across the beam from its web centre, ",
                    $"the flange only +/-{j.Bs / 2.0:0.#}. ") +
                    (Math.Abs(plan.LandingAcross) > 1.0
                        ? Invariant($"The hanger axis meets the top {Math.Abs(plan.LandingAcross):0.#} mm off the web centre ",
                            $"(a hanger drawn axis to axis lands off centre): move its end so the axis lands on the web, ",
                            $"or narrow the plates (plateWidth); the fin is never cut to fit.")
                        : "Narrow the plates (plateWidth), or detail the joint another way; the fin is never cut to fit."));
            }
            else
            {
                // Only the part of a weld leg that points across the beam, set by N·l, eats into
                // the room between the fin face and the flange tip.
                double weldAcross = spec.WeldSize * Math.Abs(plan.N.Dot(l));
                double inside = j.Bs / 2.0 - Math.Max(-plan.FootAcrossMin, plan.FootAcrossMax);
                if (inside < weldAcross - 0.05)
                {
                    plan.Warnings.Add(Invariant($"The fin's foot is {inside:0.#} mm inside the flange tip; its ",
                        $"{spec.WeldSize:0.#} mm weld runs off the flange there. Check the weld."));
                }
            }
            if (plan.LandingAlong - footAlong < 0.0 || plan.LandingAlong + footAlong > j.SupportLength)
                plan.Warnings.Add("The fin's foot is near an end of the " + j.SupportProfile + ": check it stands wholly on the flange.");

            string finSide = plan.SideSign > 0 ? "left" : "right";
            string weldSides = options.BothSides ? "both sides" : "one side only (check which face in the model)";
            plan.Checks.Add(
                Invariant($"Fin PL{tb:0.#} {pw:0.#} wide on the {j.SupportProfile}'s top flange, {finSide} of the tab ",
                    $"(looking down the hanger), from the flange to {plan.FinTop:0.#} mm along the axis ") +
                Invariant($"({spec.Gap:0.#} below the cap); long sides {plan.FinSideShort:0.#} and {plan.FinSideLong:0.#}; ",
                    $"its foot {footWidth:0.#} mm across the flange ({plan.FootAcrossMin:0.#} to {plan.FootAcrossMax:0.#} ",
                    $"from the web centre, flange {j.Bs:0.#}). ") +
                Invariant($"Weld {spec.WeldSize:0.#} mm fillet to the flange, {weldSides}, shop."));

            // The tab end is the part of the tab nearest the flange. Its lowest corner, checked on
            // both faces, must stay above the top plane.
            var tabCorners = new List<double>();
            foreach (double across in new[] { -pw / 2.0, pw / 2.0 })
                foreach (double w in new[] { -tb / 2.0, tb / 2.0 })
                    tabCorners.Add(Height(plan.TabEnd, across, w));
            plan.TabClearance = tabCorners.Min();
            if (plan.TabClearance <= 0.05)
            {
                plan.Problems.Add(Invariant($"The hanger is too flat ({plan.AngleDegrees:0.#} degrees) for the tab to clear ",
                    $"the flange: the tab end's lower corner would be {Math.Max(0.0, -plan.TabClearance):0.#} mm below the ",
                    $"{j.SupportProfile}'s top. ") +
                    "Move the bolts up the hanger (boltRows), shorten the tab (plateHeight) or narrow it (plateWidth).");
            }
            else if (options.BothSides && plan.TabClearance < spec.WeldSize - 0.05)
            {
                plan.Warnings.Add(Invariant($"The tab end's lower corner is {plan.TabClearance:0.#} mm above the flange, ",
                    $"inside the {spec.WeldSize:0.#} mm fin weld on the tab side: stop that weld short of the tab, weld ",
                    $"the fin on one side only (hanger.bothSides=false), or move the bolts up."));
            }

            // The cap is checked at its underside corners, which stand out furthest and can dip
            // below the flange on a flat hanger.
            double capLowest = double.MaxValue;
            foreach (double across in new[] { -capHalf, capHalf })
                foreach (double w in new[] { -capHalf, capHalf })
                    capLowest = Math.Min(capLowest, Height(plan.CapBottom, across, w));
            if (capLowest <= 0.05)
            {
                plan.Problems.Add(Invariant($"The cap's lower corner would be {Math.Max(0.0, -capLowest):0.#} mm below the ",
                    $"{j.SupportProfile}'s top: move the bolts up the hanger (boltRows)."));
            }

            string fitted = plan.FitDistance > 0.0 ? "shorter" : "longer";
            plan.Checks.Add(
                Invariant($"Tab PL{tb:0.#} {pw:0.#} x {ph:0.#} centred on the hanger axis, from {plan.TabEnd:0.#} to ",
                    $"{plan.CapBottom:0.#} mm along it from the beam top; its lowest corner {plan.TabClearance:0.#} mm above the flange. ") +
                Invariant($"Cap PL{plan.CapThickness:0.#} {plan.CapSize:0.#} x {plan.CapSize:0.#} square to the hanger from ",
                    $"{plan.CapBottom:0.#} to {plan.CapTop:0.#}; the {j.HangerProfile}'s {plan.HangerEnd} ") +
                (Math.Abs(plan.FitDistance) < 0.05
                    ? "is already there."
                    : Invariant($"is fitted there (now at {plan.HangerEndNow:0.#}: {Math.Abs(plan.FitDistance):0.#} mm {fitted}).")) +
                Invariant($" Welds: hanger to cap all round, cap to tab both sides, {spec.WeldSize:0.#} mm fillets, shop."));

            // The chain reads from the cap down the tab: thickness, cap-to-bolt, each pitch in
            // reverse order, then bolt 1 to the tab end.
            plan.Checks.Add(
                Invariant($"Chain from the cap: {plan.CapThickness:0.#} / {plan.CapToBolt:0.#} / ") +
                string.Join(" / ", Enumerable.Reverse(Pitches(rows)).Select(p => p.ToString("0.#", CultureInfo.InvariantCulture))) +
                Invariant($" / {tabEndDistance:0.#} (cap, cap to bolt, pitch, bolt to the tab end); bolts at ") +
                string.Join(", ", rows.Select(r => r.ToString("0.#", CultureInfo.InvariantCulture))) +
                Invariant($" mm along the hanger axis from the {j.SupportProfile}'s top; hole {hole:0.#} mm; {basis}."));

            // PlanBolts runs even when cap, fin or tab problems were found above, so its checks
            // and bolt geometry are still added.
            PlanBolts(plan, j, spec, rows, hole, minEdge, basis, tabEndDistance, sinTheta, cosTheta, up);

            // Both weld warnings only inform; neither stops the plan.
            if (spec.WeldSize > tb + 0.05)
            {
                plan.Warnings.Add(Invariant($"The weld size ({spec.WeldSize:0.#} mm) is larger than the plate thickness ",
                    $"({tb:0.#} mm); check the drawing."));
            }
            if (j.HangerWall > 0.0 && spec.WeldSize > j.HangerWall + 0.05)
            {
                plan.Warnings.Add(Invariant($"The {spec.WeldSize:0.#} mm weld round the cap is larger than the ",
                    $"{j.HangerProfile}'s {j.HangerWall:0.#} mm wall; check the drawing."));
            }
            // The fit plane sits at the cap top on the axis, with its X along q and its Y along N.
            plan.FitOrigin = plan.G(plan.CapTop, 0.0, 0.0);
            plan.FitAxisX = q;
            plan.FitAxisY = plan.N;
            return plan;
        }

        private static void PlanBolts(
            HangerFinPlan plan, HangerFinJoint j, FinPlateConnectionSpec spec, IReadOnlyList<double> rows,
            double hole, double minEdge, string basis, double tabEndDistance,
            double sinTheta, double cosTheta, Vec3 up)
        {
            // Formats how far short a distance falls of minEdge, for use in the suggested fixes.
            string By(double actual) => BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(minEdge, actual));
            void Edge(double actual, string subject, string edge, string fix)
            {
                // Distances that meet minEdge within the 0.05 slack pass; anything shorter becomes
                // a problem with its fix text.
                if (actual < minEdge - 0.05)
                    plan.Problems.Add(BoltEdgeDistance.Message(subject, actual, edge, basis, fix));
            }
            double bs = spec.BoltSize; double pw = spec.PlateWidth;
            // With a 22 mm hole and M20 bolts, rows 22 apart are a problem because the holes
            // overlap, 40 apart gets a warning for being under 50, and 60 apart passes.
            for (int i = 1; i < rows.Count; i++)
            {
                double along = rows[i] - rows[i - 1];
                if (along <= hole + 0.05)
                    plan.Problems.Add(Invariant($"Bolts {i} and {i + 1} are {along:0.#} mm ",
                        $"apart along the axis: the {hole:0.#} mm holes overlap. Space the boltRows."));
                else if (along < 2.5 * bs - 0.05)
                    plan.Warnings.Add(Invariant($"Bolts {i} and {i + 1} are {along:0.#} mm apart, under 2.5 ",
                        $"x the bolt diameter ({2.5 * bs:0.#})."));
            }
            double z1 = rows[0], zn = rows[rows.Count - 1];
            Edge(tabEndDistance, Invariant($"Bolt 1 ({z1:0.#} along the axis)"), "the tab end",
                "lengthen the tab (plateHeight) by " + By(tabEndDistance) + " or lower capToBolt");
            Edge(plan.CapToBolt, Invariant($"Bolt {rows.Count} ({zn:0.#} along the axis)"), "the cap",
                "raise hanger.capToBolt by " + By(plan.CapToBolt));
            Edge(plan.FinTop - zn, Invariant($"Bolt {rows.Count} ({zn:0.#} along the axis)"), "the fin top end",
                "lower the gap by " + By(plan.FinTop - zn) + " or raise hanger.capToBolt");
            // The bolts lie on the axis, so the distance to each long edge is half the plate
            // width. Widening splits over both sides, which is why the suggested change is twice
            // the shortfall.
            Edge(pw / 2.0, "Every bolt (on the axis)", "the long edges of the tab and the fin",
                "widen the plates (plateWidth) by " + BoltEdgeDistance.Mm(2.0 * BoltEdgeDistance.Shortfall(minEdge, pw / 2.0)));

            // Each bolt's height above the flange, and bolt 1's distance to the fin edge on the flange.
            double dDotUp = plan.D.Dot(up), qDotUp = plan.Q.Dot(up), nDotUp = plan.N.Dot(up);
            // The height formula takes the bolt centre as origin + d·z + N·FinMidW. In the fin
            // plane, height changes fastest at rate slope, so height/slope is the in-plane
            // distance from the bolt to the fin's edge on the flange.
            double slope = Math.Sqrt(dDotUp * dDotUp + qDotUp * qDotUp);
            for (int row = 0; row < rows.Count; row++)
            {
                double z = rows[row];
                double height = z * dDotUp + plan.FinMidW * nDotUp;
                double clear = slope < 1e-9 ? double.MaxValue : height / slope;
                // Only bolt 1 is checked against the fin edge on the flange; the other rows only
                // record their heights.
                if (row == 0)
                    Edge(clear, Invariant($"Bolt 1 ({z:0.#} along the axis)"), "the fin edge on the flange",
                        "move the bolts up the hanger (boltRows) by " + By(clear));
                plan.BoltHeight.Add(height);
                plan.BoltCentres.Add(plan.G(z, 0.0, plan.FinMidW));
            }
            // Nut or head room is taken as 0.9 times the bolt diameter plus the weld leg. Both fit
            // checks below only warn.
            double fitHead = 0.9 * bs, fitWeld = spec.WeldSize;
            if (plan.BoltHeight.Count > 0 && plan.BoltHeight[0] < fitHead + fitWeld - 0.05)
                plan.Warnings.Add(Invariant($"Bolt 1 is {plan.BoltHeight[0]:0.#} mm above the flange; its nut or head ",
                    $"(about {fitHead:0.#} mm from the bolt centre) and the {fitWeld:0.#} mm fin weld need about ",
                    $"{fitHead + fitWeld:0.#}: check it can be fitted."));
            if (plan.CapToBolt < fitHead + fitWeld - 0.05)
                plan.Warnings.Add(Invariant($"Bolt {rows.Count} is {plan.CapToBolt:0.#} mm from the cap; its nut or head ",
                    $"and the {fitWeld:0.#} mm cap weld need about {fitHead + fitWeld:0.#}: check it can be fitted."));

            plan.BoltFirst = plan.BoltCentres[0];
            plan.BoltSecond = plan.BoltFirst + plan.D * DirectionStep;
            // A single bolt gets one zero spacing; otherwise the spacing list is the along-axis
            // pitches.
            plan.SpacingX.AddRange(rows.Count == 1 ? new List<double> { 0.0 } : Pitches(rows));
            // The fin sits on the +SideSign side of N, so this direction points from the fin
            // through to the tab.
            plan.BoltAxis = plan.N * -plan.SideSign;
            // The grip is two plate thicknesses, the fin plus the tab.
            plan.Checks.Add(
                Invariant($"Bolts: {rows.Count} x M{bs:0.#} {spec.BoltStandard} {spec.BoltType} on the hanger axis ",
                    $"through fin and tab (grip {2.0 * spec.PlateThickness:0.#} mm); heights above the flange ") +
                string.Join(", ", plan.BoltHeight.Select(h => h.ToString("0.#", CultureInfo.InvariantCulture))) +
                Invariant($" (sin {sinTheta:0.###}, cos {cosTheta:0.###})."));
        }

        /// <summary>
        /// The along-axis pitches between each adjacent pair of bolt rows (mm).
        /// </summary>
        static List<double> Pitches(IReadOnlyList<double> rows)
        {
            var pitches = new List<double>();
            for (int i = 1; i < rows.Count; i++)
                pitches.Add(Math.Round(rows[i] - rows[i - 1], 3));
            return pitches;
        }

        static string Invariant(params FormattableString[] parts)
        {
            // Each part is formatted with invariant culture, so decimals print with a point
            // whatever the host culture.
            return string.Concat(parts.Select(p => p.ToString(CultureInfo.InvariantCulture)));
        }
    }
}

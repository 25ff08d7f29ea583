using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Planning for a fin plate: a plate shop-welded to a column's flange, a column's web or another beam's web, and bolted to the framing
/// beam's web. It checks that the plate fits the receiving profile, plans the copes the framing beam needs, checks the bolt edge
/// distances and spacings, and collects the checks, warnings and problems together with the geometry to model.
/// </summary>
internal static class FinPlatePlanner
{
    /// <summary>The receiving profile's flange.</summary>
    public const string ColumnFlange = "column-flange";

    /// <summary>The receiving column's web (the plate frames in between its two flanges).</summary>
    public const string ColumnWeb = "column-web";

    /// <summary>Another beam's web (the common case: a fin plate beside a beam).</summary>
    public const string BeamWeb = "beam-web";

    /// <summary>The clear gap between the framing beam's cut end and the face, used when a cope length is suggested.</summary>
    public const double DefaultGap = 10.0;

    /// <summary>The standard hole tolerance added to the bolt size.</summary>
    public const double HoleClearance = 2.0;

    /// <summary>How far a cope's cutter runs past the beam's end and flange.</summary>
    public const double CutterOverrun = 50.0;

    /// <summary>The distance from the bolt group's first point to its second point, which only gives the direction.</summary>
    private const double DirectionStep = 100.0;

    /// <summary>
    /// The smallest edge distance for the given bolt: the standard minimum for its hole (the bolt size plus the tolerance),
    /// rounded to 0.1 mm.
    /// </summary>
    public static double DefaultMinEdge(double boltSize, double tolerance = HoleClearance)
    {
        // The result is rounded to 0.1 mm so that it can be compared against a given minimum to
        // within 0.05 mm.
        return Math.Round(BoltEdgeDistance.Minimum(BoltEdgeDistance.Hole(boltSize, tolerance)), 1);
    }

    /// <summary>The hole diameter the plan assumes: the bolt size plus the tolerance of the resolved bolt settings.</summary>
    internal static double HoleOf(FinPlateConnectionSpec spec)
    {
        return BoltEdgeDistance.Hole(spec.BoltSize, BoltSettings.Resolve(spec.BoltOptions, HoleClearance, DirectionStep).Tolerance);
    }

    /// <summary>
    /// Plans one joint. Fills the plate outline (in the joint's frame), the copes, the bolt lines and rows, and the bolt group's
    /// geometry, and adds the checks, warnings and problems found on the way.
    /// </summary>
    public static FinPlatePlan Plan(FinPlateJoint j, FinPlateConnectionSpec spec)
    {
        var plan = new FinPlatePlan();
        // In this class "primary" names the framing beam (the joint's SecondaryProfile) and
        // "receiving" the profile it frames into. The messages rely on this pairing.
        var primary = j.SecondaryProfile; // the framing beam
        var receiving = j.PrimaryProfile; // the column (or the other beam)
        double tp = spec.PlateThickness;
        double width = spec.PlateWidth;
        double gap = spec.Gap;
        double minEdge = spec.MinEdgeDistance;
        double hole = HoleOf(spec);

        // The plate's heights relative to the framing beam's top, and its faces across the web.
        double side = SideSign(spec); // +1 on the left of the web, -1 on the right
        // Heights are negative below the framing beam's top, so the plate's top lies TopOffset
        // below zero and its bottom PlateHeight lower.
        double vTop = -spec.TopOffset;
        double vBottom = vTop - spec.PlateHeight;
        // The across-web coordinate s is zero at the web centre. Multiplying by side keeps the
        // plate on the chosen side; the outer face is a plate thickness beyond the inner face.
        double sInner = side * j.Tws / 2.0; // the plate's face against the web
        double sOuter = side * (j.Tws / 2.0 + tp);
        double sMid = side * (j.Tws / 2.0 + tp / 2.0);
        plan.SideSign = side;
        plan.PlateMidS = sMid;
        plan.InterfaceS = sInner;

        plan.PlateOutline.AddRange(new[]
        {
            new Vec3(0, vTop, sMid),
            new Vec3(width, vTop, sMid),
            new Vec3(width, vBottom, sMid),
            new Vec3(0, vBottom, sMid),
        });

        string receivingFace = j.Kind switch
        {
            ColumnFlange => "the " + receiving + " column's flange",
            ColumnWeb => "the " + receiving + " column's web",
            _ => "the " + receiving + "'s web",
        };
        plan.Checks.Add(Invariant($"Fin plate {spec.PlateHeight:0.#} high x {width:0.#} projecting from the face x {tp:0.#} thick, on the {(side > 0 ? "left" : "right")} of the {primary}'s web ") +
            Invariant($"(looking along the {primary} towards the {receiving}), top {spec.TopOffset:0.#} mm below the {primary}'s top; shop-welded to {receivingFace} with a {spec.WeldSize:0.#} mm ") +
            Invariant($"fillet weld on both sides (the plate joins the {receiving}'s assembly)."));
        plan.Checks.Add(Invariant($"Fitting: the {primary}'s end is cut square {gap:0.#} mm from the face (it is now {j.EndOffset:0.#} mm from it; negative = past the face)."));
        if (gap < 5)
        {
            plan.Warnings.Add(Invariant($"gap {gap:0.#} mm leaves almost no erection clearance between the {primary}'s end and the face."));
        }

        // The part of the framing beam's web that is clear of its flanges and root radii, relative to its top.
        double windBottom = -(j.Tfs + j.Rs);
        // windBottom is the upper limit of the clear web and windTop the lower one, both negative
        // below the top. Example: Hs 300, Tfs 10, Rs 15 gives windBottom -25 and windTop -275.
        double windTop = -(j.Hs - j.Tfs - j.Rs);
        plan.Checks.Add(Invariant($"The {primary}'s web is clear between its root radii from {windBottom:0.#} to {windTop:0.#} mm (relative to its top); the plate runs from {vBottom:0.#} to {vTop:0.#}."));

        PlanCopes(plan, j, spec, vTop, vBottom, width);
        PlanPrimaryFit(plan, j, spec, sInner, sOuter, vTop, vBottom);

        var topCope = plan.Copes.FirstOrDefault(c => c.Where == "top");
        var bottomCope = plan.Copes.FirstOrDefault(c => c.Where == "bottom");
        // The top fits if it sits at or below the clear window's top. Otherwise a top cope must
        // reach past the plate's free end (gap + cope length >= plate width) and the plate top
        // must sit at or below the cope's floor. All comparisons allow 0.5 mm. Example: gap 10,
        // cope length 90, width 100 gives 100 >= 99.5, which passes.
        bool topFits = vTop <= windBottom + 0.5 || (topCope != null && gap + topCope.Length >= width - 0.5 && vTop <= -topCope.Depth + 0.5);
        // This mirrors the top test. A bottom cope's floor is measured up from the framing beam's
        // bottom at -Hs, so the plate bottom must stay at or above -Hs + depth.
        bool bottomFits = vBottom >= windTop - 0.5 || (bottomCope != null && gap + bottomCope.Length >= width - 0.5 && vBottom >= -j.Hs + bottomCope.Depth - 0.5);
        if (!topFits)
        {
            plan.Problems.Add(Invariant($"the fin plate's top ({vTop:0.#} relative to the {primary}'s top) would clash with the {primary}'s top flange or its root radius (clear from {windBottom:0.#}): ") +
                Invariant($"increase topOffset to at least {-windBottom:0.#}, or shorten the plate."));
        }

        if (!bottomFits)
        {
            plan.Problems.Add(Invariant($"the fin plate's bottom ({vBottom:0.#} relative to the {primary}'s top) would clash with the {primary}'s bottom flange or its root radius (clear to {windTop:0.#}): ") +
                Invariant($"the plate is at most {windBottom - windTop:0.#} mm high between them; shorten it or reduce topOffset."));
        }

        PlanBolts(plan, j, spec, vTop, vBottom, width, hole, minEdge, sMid);

        if (spec.WeldSize > tp)
        {
            plan.Warnings.Add(Invariant($"The weld size ({spec.WeldSize:0.#} mm) is larger than the plate thickness ({tp:0.#} mm); check the drawing."));
        }

        return plan;
    }

    /// <summary>
    /// Plans the top and bottom copes of the framing beam: works out the cope a beam-web joint needs to clear the other beam's
    /// flanges and root radii, checks the copes given against it, and records each given cope with its cutting boundary.
    /// </summary>
    private static void PlanCopes(FinPlatePlan plan, FinPlateJoint j, FinPlateConnectionSpec spec, double vTop, double vBottom, double width)
    {
        var primary = j.SecondaryProfile;
        var receiving = j.PrimaryProfile;
        double erection = spec.Gap; // the clear gap between the cut end and the face

        double hs = j.Hs;
        double needTop = 0, needBottom = 0, lengthTop = 0;
        if (j.Kind == BeamWeb)
        {
            // Unless the gap clears the other beam's flange outstand, the framing beam's flanges run into the other beam's flanges
            // (and into its root radii when the gap is smaller than they are), so they have to be coped.
            double outstand = (j.Bp - j.Twp) / 2;
            // The other beam's root radius is added to the clash zone only when the gap is smaller
            // than that radius. A larger gap already clears the fillet.
            double radiusBudget = erection < j.Rp ? j.Rp : 0;
            double flangeTipBelow = j.PrimaryTop - j.Tfp;
            double flangeBottomAbove = j.PrimaryTop - j.Hp + j.Tfp;
            if (erection < outstand)
            {
                // Example: Bp 200 and Twp 10 give an outstand of 95. A gap of 10 then leaves the
                // flange reaching 85 mm past the cut end. The same length serves both the top and
                // bottom copes.
                lengthTop = outstand - erection; // how far the other beam's flange reaches past the cut end
                // flangeTipBelow is the underside of the other beam's top flange, relative to the
                // framing beam's top. A negative value means it hangs into the framing beam. The
                // second test requires the other beam's top to be above the framing beam's bottom.
                // Example: PrimaryTop 0, Tfp 12, no radius gives needTop 12.
                if (flangeTipBelow - radiusBudget < 0 && j.PrimaryTop > -hs)
                {
                    needTop = -(flangeTipBelow - radiusBudget);
                }

                if (flangeBottomAbove + radiusBudget > -hs && j.PrimaryTop - j.Hp < 0)
                {
                    // needBottom is measured up from the framing beam's bottom (-hs). It is
                    // positive only when the other beam's bottom flange top is above that bottom
                    // and the other beam's bottom is below the framing beam's top.
                    needBottom = flangeBottomAbove + radiusBudget + hs;
                }
            }
        }

        foreach (var (where, need, declaredDepth, declaredLength) in new[]
        {
            ("top", needTop, spec.TopCopeDepth, spec.TopCopeLength),
            ("bottom", needBottom, spec.BottomCopeDepth, spec.BottomCopeLength),
        })
        {
            string passing = where + " flange";
            string depthParam = where + "CopeDepth", lengthParam = where + "CopeLength";
            // A needed cope that is not given is reported and not recorded. The suggested size
            // rounds the depth up to 5 mm and the length plus DefaultGap up to 5 mm. Example: need
            // 12, length 85 gives 15 x 95.
            if (need > 0.5 && declaredDepth <= 0)
            {
                plan.Problems.Add(Invariant($"the {primary}'s {passing} would clash with the {receiving}'s {passing} on its way to the web: it needs a {where} cope at least {need:0.#} mm deep and ") +
                    Invariant($"{lengthTop:0.#} mm long (from its cut end). Pass {depthParam} and {lengthParam} as the drawing shows them (e.g. {RoundUp(need):0} x ") +
                    Invariant($"{RoundUp(lengthTop + DefaultGap):0}); the cope is then cut with a boolean."));
                continue;
            }

            // A cope that is neither given nor needed is skipped. A depth of zero or less means
            // none was given.
            if (declaredDepth <= 0)
            {
                continue;
            }

            if (need > 0.5 && declaredDepth < need - 0.5)
            {
                plan.Problems.Add(Invariant($"{depthParam} {declaredDepth:0.#} is too shallow: the {primary} still reaches {need - declaredDepth:0.#} mm into the {receiving}'s {passing} or root radius (at least {need:0.#} needed)."));
            }

            if (need > 0.5 && declaredLength < lengthTop - 0.5)
            {
                plan.Problems.Add(Invariant($"{lengthParam} {declaredLength:0.#} is too short: the {receiving}'s {passing} reaches {lengthTop:0.#} mm past the {primary}'s cut end."));
            }
            else if (need > 0.5 && declaredLength < lengthTop + 5)
            {
                plan.Warnings.Add(Invariant($"The {where} cope ends {declaredLength - lengthTop:0.#} mm past the {receiving}'s flange tip; little erection clearance."));
            }

            if (need <= 0.5)
            {
                plan.Warnings.Add(Invariant($"A {where} cope ({declaredDepth:0.#} x {declaredLength:0.#}) was given but the geometry does not need one; it is cut as given."));
            }

            // The cutter runs CutterOverrun beyond the cut end and, for the top cope, above the
            // top. For the bottom cope it runs below the bottom. This makes sure the cut goes
            // fully through the beam's end and flange.
            IReadOnlyList<Vec3> boundary = where == "top"
                ? new[] // v positive up
                {
                    new Vec3(erection - CutterOverrun, CutterOverrun, 0),
                    new Vec3(erection + declaredLength, CutterOverrun, 0),
                    new Vec3(erection + declaredLength, -declaredDepth, 0),
                    new Vec3(erection - CutterOverrun, -declaredDepth, 0),
                }
                : new[]
                {
                    new Vec3(erection - CutterOverrun, -hs + declaredDepth, 0),
                    new Vec3(erection + declaredLength, -hs + declaredDepth, 0),
                    new Vec3(erection + declaredLength, -hs - CutterOverrun, 0),
                    new Vec3(erection - CutterOverrun, -hs - CutterOverrun, 0),
                };
            plan.Copes.Add(new FinPlateCopePlan(where, declaredDepth, declaredLength, Math.Round(need, 1), Math.Round(lengthTop, 1), boundary,
                Math.Ceiling(j.Bs + 40)));
            plan.Checks.Add(Invariant($"{(where == "top" ? "Top" : "Bottom")} cope on the {primary}: {declaredDepth:0.#} deep x {declaredLength:0.#} long from its cut end, square corner") +
                (need > 0.5 ? Invariant($" (needed: at least {need:0.#} x {lengthTop:0.#}).") : "."));
        }

        // The test uses the given depths even when no cope is recorded. It flags copes that
        // together leave less than 1 mm of the beam's depth.
        if (spec.TopCopeDepth + spec.BottomCopeDepth >= hs - 1.0)
        {
            plan.Problems.Add(Invariant($"the copes ({spec.TopCopeDepth:0.#} + {spec.BottomCopeDepth:0.#}) would remove the {primary}'s whole {hs:0.#} mm depth at its end."));
        }
    }

    /// <summary>The receiving profile's fit: a column flange must hold the plate within its width, a column web or a beam web must hold it between its flanges and root radii, with room for the bolts.</summary>
    private static void PlanPrimaryFit(FinPlatePlan plan, FinPlateJoint j, FinPlateConnectionSpec spec, double sInner, double sOuter, double vTop, double vBottom)
    {
        var primary = j.SecondaryProfile;
        var receiving = j.PrimaryProfile;
        double gap = spec.Gap;
        // This names the side opposite the current plate side, so the suggestions propose moving
        // the plate across the web.
        string side = SideSign(spec) > 0 ? "right" : "left";

        switch (j.Kind)
        {
            case ColumnFlange:
            {
                double half = j.Bp / 2;
                // The face farther from the column centre decides whether the plate stays on the
                // flange. The lateral offset of the framing beam's web shifts both faces.
                double outerEdge = Math.Max(Math.Abs(j.Lateral + sInner), Math.Abs(j.Lateral + sOuter));
                if (outerEdge > half + 0.5)
                {
                    plan.Problems.Add(Invariant($"the fin plate would hang off the {receiving}'s flange ({j.Bp:0.#} wide): its outer face is {outerEdge:0.#} mm from the column centre ") +
                        Invariant($"(the {primary}'s web is {j.Lateral:0.#} mm off it).") +
                        (Math.Abs(j.Lateral) > 0.5 ? " Try plateSide=" + side + "." : string.Empty));
                }
                else if (half - outerEdge < spec.WeldSize)
                {
                    plan.Warnings.Add(Invariant($"The fin plate is only {half - outerEdge:0.#} mm from the edge of the {receiving}'s flange; the weld there may run off it."));
                }

                plan.Checks.Add(Invariant($"The {primary} frames into the {receiving} column's FLANGE, its web {j.Lateral:0.#} mm off the column centre."));
                break;
            }

            case ColumnWeb:
            {
                double centreZone = j.Hp / 2 - j.Tfp;
                double outstand = (j.Bp - j.Twp) / 2;
                // The clear distance between the web centre zone and a flange inner face is given
                // for each side. On the plate's side the plate thickness also takes room, and the
                // offset sign follows the plate side.
                double left = centreZone - SideSign(spec) * j.Lateral - j.Tws / 2 - spec.PlateThickness;
                double right = centreZone + SideSign(spec) * j.Lateral - j.Tws / 2;
                if (left < j.Rp - 0.5)
                {
                    plan.Problems.Add(Invariant($"the fin plate does not fit between the {receiving} column's flanges: its outer face would be {left:0.#} mm from the flange (the root radius ") +
                        Invariant($"needs {j.Rp:0.#}).") + (right - spec.PlateThickness < j.Rp ? string.Empty : " Try plateSide=" + side + "."));
                }

                // Flanges can only clash when the gap is inside the column flange's outstand. The
                // root radius counts only when the gap is smaller than it.
                if (gap < outstand && Math.Abs(j.Lateral) + j.Bs / 2 > centreZone - (gap < j.Rp ? j.Rp : 0) + 0.5)
                {
                    plan.Problems.Add(Invariant($"the {primary}'s flanges ({j.Bs:0.#} wide, web {j.Lateral:0.#} mm off the column centre) do not fit between the {receiving} column's flanges ") +
                        Invariant($"({2 * centreZone:0.#} mm apart): its flanges would have to be notched, which this tool does not cut."));
                }

                plan.Checks.Add(Invariant($"The {primary} frames into the {receiving} column's WEB, between its flanges; room for the bolts: {left:0.#} mm on the plate's side, {right:0.#} mm on the other."));
                // Only lines within the flange outstand matter, and a single warning is enough.
                // The loop stops at the first one.
                foreach (double line in Lines(spec).Where(a => a < outstand))
                {
                    if (Math.Min(left, right) < 2 * spec.BoltSize)
                    {
                        plan.Warnings.Add(Invariant($"The bolt line {line:0.#} mm from the face lies between the {receiving} column's flanges with only {Math.Min(left, right):0.#} mm to a flange; check the bolts can be inserted and tightened."));
                        break;
                    }
                }

                break;
            }

            default:
            { // beamWeb
                double jointTop = j.PrimaryTop - j.Tfp, jointBottom = j.PrimaryTop - j.Hp + j.Tfp;
                if (vTop > jointTop - j.Rp + 0.5 || vBottom < jointBottom + j.Rp - 0.5)
                {
                    plan.Problems.Add(Invariant($"the fin plate (from {vTop:0.#} to {vBottom:0.#} relative to the {primary}'s top) does not fit on the {receiving}'s web between its flanges and root radii ") +
                        Invariant($"(from {jointTop - j.Rp:0.#} to {jointBottom + j.Rp:0.#}); change topOffset or plateHeight."));
                }

                plan.Checks.Add(Math.Abs(j.PrimaryTop) < 1
                    ? "Tops are flush (the " + receiving + "'s top is level with the " + primary + "'s)."
                    : Invariant($"The {receiving}'s top is {Math.Abs(j.PrimaryTop):0.#} mm {(j.PrimaryTop > 0 ? "above" : "below")} the {primary}'s top."));

                double outstand = (j.Bp - j.Twp) / 2.0;
                // A line counts as under the flange when the near edge of its hole, not its
                // centre, lies within the outstand.
                if (Lines(spec).Any(a => a - HoleOf(spec) / 2 < outstand))
                {
                    // A bolt line lies under the other beam's flanges: check how close the rows come to their inner faces.
                    var rowDepths = spec.BoltRows.Select(r => vTop - r).ToList();
                    // rowDepths are row heights relative to the framing beam's top. The highest
                    // row is checked against the top flange's inner face and the lowest against
                    // the bottom flange's inner face.
                    double reachDown = Math.Min(jointTop - rowDepths.Max(), rowDepths.Min() - jointBottom); // the smallest distance to a flange's inner face
                    if (reachDown < 0.9 * spec.BoltSize)
                    {
                        plan.Warnings.Add(Invariant($"A bolt under the {receiving}'s flange is only {reachDown:0.#} mm from the flange's inner face; check the head and nut fit."));
                    }
                }

                break;
            }
        }
    }

    /// <summary>+1 when the plate is on the left of the framing beam's web, -1 when it is on the right.</summary>
    internal static double SideSign(FinPlateConnectionSpec spec)
    {
        // Any value other than "left", null included, puts the plate on the right.
        return string.Equals(spec.PlateSide, "left", StringComparison.OrdinalIgnoreCase) ? 1 : -1;
    }

    /// <summary>The bolt lines as their distances from the face: one line, or two a gauge apart.</summary>
    internal static List<double> Lines(FinPlateConnectionSpec spec)
    {
        // Any BoltColumns value other than 2 gives a single line.
        return spec.BoltColumns == 2
            ? new List<double> { spec.FirstBoltLineFromFace, spec.FirstBoltLineFromFace + spec.BoltGauge }
            : new List<double> { spec.FirstBoltLineFromFace };
    }

    /// <summary>Plans the bolt lines and rows, checks their edge distances and spacings, and sets the bolt group's points, axis and spacings.</summary>
    private static void PlanBolts(FinPlatePlan plan, FinPlateJoint j, FinPlateConnectionSpec spec, double vTop, double vBottom, double width, double hole, double e, double sMid)
    {
        string ShortBy(double actual)
        {
            return BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(e, actual));
        }

        var primary = j.SecondaryProfile;
        double gap = spec.Gap;
        double height = vTop - vBottom;
        List<double> lines = Lines(spec);

        double boltSize = spec.BoltSize;
        // The tolerance is recovered as hole - boltSize. When minEdgeDistance matches the standard
        // minimum for that hole to within 0.05 mm, the standard basis text is used; otherwise the
        // given minimum is quoted.
        string edgeBasis = Math.Abs(e - DefaultMinEdge(boltSize, hole - boltSize)) < 0.05
            ? BoltEdgeDistance.Basis(e, hole, boltSize)
            : Invariant($"the minimum is {e:0.#} mm (minEdgeDistance; the hole is {hole:0.#} mm for M{boltSize:0.#})");

        // The LINES: distance from the face, from the framing beam's cut end and from the fin plate's free end.
        for (int a = 0; a < lines.Count; a++)
        {
            double line = lines[a];
            double boltEnd = line - gap; // the bolt's distance from the framing beam's cut end
            double edge = width - line;
            plan.Lines.Add(new FinPlateBoltLineDto(a + 1, Math.Round(line, 1), Math.Round(boltEnd, 1), Math.Round(edge, 1)));
            if (edge < e - 0.05)
            {
                // When the free-end distance is at most half the hole, the hole centre falls
                // beyond the plate edge. It is then reported as outside rather than as short.
                plan.Problems.Add(edge <= hole / 2
                    ? Invariant($"bolt line {a + 1} ({line:0.#} mm from the face) is outside the {width:0.#} mm wide fin plate.")
                    : BoltEdgeDistance.Message(Invariant($"bolt line {a + 1} ({line:0.#} mm from the face)"), edge,
                        "the fin plate's free end", edgeBasis,
                        "widen the plate (plateWidth) by " + ShortBy(edge) + " or move the line " + ShortBy(edge) + " closer to the face"));
            }

            if (boltEnd < e - 0.05)
            {
                // In the same way, a bolt end distance of at most half a hole means the hole
                // misses the framing beam's web.
                plan.Problems.Add(boltEnd <= hole / 2
                    ? Invariant($"bolt line {a + 1} ({line:0.#} mm from the face) misses the {primary}: its end will be {gap:0.#} mm from the face (gap).")
                    : BoltEdgeDistance.Message(Invariant($"bolt line {a + 1} ({line:0.#} mm from the face)"), boltEnd,
                        "the " + primary + "'s cut end", edgeBasis,
                        "increase firstBoltLineFromFace by " + ShortBy(boltEnd) + " or reduce gap by " + ShortBy(boltEnd)));
            }
        }

        if (lines.Count == 2 && spec.BoltGauge < 2.5 * boltSize - 0.05)
        {
            (spec.BoltGauge <= hole ? plan.Problems : plan.Warnings).Add(
                Invariant($"boltGauge {spec.BoltGauge:0.#} is under 2.5 x the bolt diameter ({2.5 * boltSize:0.#})") +
                (spec.BoltGauge <= hole ? " and the holes overlap." : "."));
        }

        // The head or nut needs about 0.9 d of room beyond the weld leg measured from the face.
        if (lines[0] - spec.WeldSize < 0.9 * boltSize)
        {
            plan.Warnings.Add(Invariant($"The first bolt line is {lines[0]:0.#} mm from the face: the bolt head or nut may sit on the {spec.WeldSize:0.#} mm weld; check it can be tightened."));
        }

        // The ROWS: each row's height relative to the framing beam's top, its edge distances, spacing and clearance to the copes.
        var copes = plan.Copes;
        for (int a = 0; a < spec.BoltRows.Count; a++)
        {
            double row = spec.BoltRows[a];
            // The row's distance from the plate top becomes a height relative to the framing
            // beam's top. Example: vTop -50, row 40 gives -90.
            double height2 = vTop - row;
            // Rows at or beyond either plate edge are reported as outside. Only rows inside the
            // plate get the edge-distance check.
            if (row <= 0 || row >= height)
            {
                plan.Problems.Add(Invariant($"bolt row {a + 1} ({row:0.#} from the plate top) is outside the {height:0.#} high fin plate."));
            }
            else if (row < e - 0.05 || height - row < e - 0.05)
            {
                // The nearer of the two plate edges is the one reported.
                double toEdge = row < height - row ? row : height - row;
                plan.Problems.Add(BoltEdgeDistance.Message(Invariant($"bolt row {a + 1} ({row:0.#} from the plate top)"), toEdge,
                    "the fin plate's " + (row < height - row ? "top" : "bottom") + " edge", edgeBasis,
                    row < height - row
                        ? "move the row down by " + ShortBy(toEdge)
                        : "move the row up by " + ShortBy(toEdge) + " or make the plate " + ShortBy(toEdge) + " taller (plateHeight)"));
            }

            if (a > 0 && row - spec.BoltRows[a - 1] < 2.5 * boltSize - 0.05)
            {
                double rowGap = row - spec.BoltRows[a - 1];
                (rowGap <= hole ? plan.Problems : plan.Warnings).Add(
                    Invariant($"bolt rows {a} and {a + 1} are {rowGap:0.#} mm apart, under 2.5 x the bolt diameter ({2.5 * boltSize:0.#})") +
                    (rowGap <= hole ? " and the holes overlap." : "."));
            }

            // A cope limits a row only when some hole reaches within the cope's length from the
            // face, that is, inside the coped end of the web.
            foreach (var cope in copes.ToList())
            {
                if (lines.Any(l => l - hole / 2 < gap + cope.Length))
                {
                    // The clearance is measured from the row to the cope's floor. For the top cope
                    // the floor is at -Depth; for the bottom cope it is at -Hs + Depth.
                    double clearance = cope.Where == "top" ? -cope.Depth - height2 : height2 - (-j.Hs + cope.Depth);
                    if (clearance < e - 0.05)
                    {
                        plan.Problems.Add(BoltEdgeDistance.Message(Invariant($"bolt row {a + 1} ({row:0.#} from the plate top)"), clearance,
                            "the " + cope.Where + " cope's edge in the " + primary + "'s web", edgeBasis,
                            "move the row " + (cope.Where == "top" ? "down" : "up") + " by " + ShortBy(clearance) +
                            " or make the cope " + ShortBy(clearance) + " shallower (" + cope.Where + "CopeDepth)"));
                    }
                }
            }

            double flangeInner = j.Tfs, jointBottom = j.Hs;
            string at;
            // This places the row against the framing beam's flanges, with both flange thicknesses
            // counted as inside.
            if (height2 > 0)
            {
                at = Invariant($"{height2:0.#} mm above the {primary}'s top");
            }
            else if (height2 >= -flangeInner)
            {
                at = "INSIDE the " + primary + "'s top flange";
            }
            else if (height2 > -jointBottom + flangeInner)
            {
                at = Invariant($"{-flangeInner - height2:0.#} mm below the {primary}'s top flange inner face, {height2 + jointBottom - flangeInner:0.#} mm above its bottom flange inner face");
            }
            else if (height2 >= -jointBottom)
            {
                at = "INSIDE the " + primary + "'s bottom flange";
            }
            else
            {
                at = Invariant($"{-jointBottom - height2:0.#} mm below the {primary}'s bottom");
            }

            plan.Rows.Add(new PlannedBoltRowDto(a + 1, row, Math.Round(height2, 1), at));
            foreach (double line in lines)
            {
                plan.ExpectedBolts.Add(new ValueTuple<double, double>(height2, line));
            }
        }

        // The bolt group: its first point on the first row, centred between the lines; the second point straight below it;
        // the axis across the web, away from the plate's side.
        double firstY = lines.Count == 2 ? lines[0] + spec.BoltGauge / 2 : lines[0];
        // At least one bolt row is assumed here. An empty list throws.
        double firstZ = vTop - spec.BoltRows[0];
        plan.BoltFirst = new Vec3(firstY, firstZ, sMid);
        // The second point only sets the direction, straight down the rows. DirectionStep is not a
        // spacing.
        plan.BoltSecond = new Vec3(firstY, firstZ - DirectionStep, sMid);
        // The bolt axis points across the web away from the plate's side, so the bolts pass
        // through the plate first and then the web.
        plan.BoltAxis = new Vec3(0, 0, -plan.SideSign);
        // One row gives a single zero spacing. Otherwise each value is the gap to the row above.
        // Example: rows 40, 110, 180 give 70 and 70.
        plan.SpacingX.AddRange(spec.BoltRows.Count == 1 ? new List<double> { 0 }
            : spec.BoltRows.Skip(1).Select((r, i) => r - spec.BoltRows[i])); // the spacing of each row from the one above it
        plan.SpacingY.Add(lines.Count == 2 ? spec.BoltGauge : 0);

        plan.Checks.Add(Invariant($"Bolts: {spec.BoltRows.Count} row(s) x {lines.Count} line(s), M{boltSize:0.#} {spec.BoltStandard} {spec.BoltType}, through the fin plate and the {primary}'s web; ") +
            Invariant($"lines at {string.Join(" and ", lines.Select(a => a.ToString("0.#", CultureInfo.InvariantCulture)))} mm from the face ") +
            Invariant($"({lines[0] - gap:0.#} mm from the {primary}'s cut end, {width - lines[lines.Count - 1]:0.#} mm from the plate's free end); ") +
            edgeBasis + ".");
    }

    private static double RoundUp(double value)
    {
        // Rounds up to the next multiple of 5. Example: 12.3 gives 15, and 15 stays 15.
        return Math.Ceiling(value / 5) * 5;
    }

    private static string Invariant(FormattableString text)
    {
        return text.ToString(CultureInfo.InvariantCulture);
    }
}

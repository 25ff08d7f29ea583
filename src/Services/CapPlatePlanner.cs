/*
 * Plans a steel cap plate on a column top, and optionally a bearing plate on top of it, for a
 * member bearing on the column, and checks the result. Plan sizes the plates from the column
 * section, places them by the member's underside level and measures how far the column top must
 * move. It then calls PlanMember and PlanBolts, which fill the same CapPlatePlan. That plan
 * carries outlines and bolt group points in a local frame: origin at the column centre in plan, x
 * along the column's web, z = 0 at the cap plate's underside. Findings go to three text lists:
 * Problems for blocking faults, Warnings for things to verify, and Checks for descriptive notes.
 */
using System;

using System.Collections.Generic;

using System.Globalization;

using System.Linq;



namespace TeklaMcpServer.Services

{
    // The cap plate: one steel plate welded on top of a column. The member bearing
    // on it either stands on it directly, or stands on a bearing plate that is
    // bolted to the cap plate, with the bolts outside the member's section. The
    // member bears with its UNDERSIDE on the uppermost plate.

    internal static class CapPlatePlanner
    {
        /// <summary>
        /// Compared as an exact string against the member's Axis; any other value, including
        /// "across" in a different case, is planned as across.
        /// </summary>
        public const string AxisAlong = "along";          // member runs parallel to the plate's length axis (along the column's web direction)
        public const string AxisAcross = "across";          // member runs parallel to the plate's width axis (across the column, parallel to its flanges)
        public const string ShapeI = "I";
        /// <summary>
        /// Only an exact "RHS" selects the hollow-section rules; every other shape value is checked
        /// as an I-section.
        /// </summary>
        public const string ShapeRhs = "RHS";

        // defaults.
        public const double HoleClearance = 2.0;
        public const double DefaultOverhang = 10.0;
        public const double DefaultMaxFit = 50.0;
        public const double DefaultMaxEccentricity = 50.0;
        public const double DefaultWeldSize = 6.0;

        // limits of the bolt pattern.
        public const int MaxRows = 10;
        public const int MaxColumns = 6;

        /// <summary>
        /// Distance between the two bolt group points BoltFirst and BoltSecond, and the third
        /// argument HoleOf passes to BoltSettings.Resolve.
        /// </summary>
        const double DirectionStep = 100.0;

        /// <summary>
        /// Hole diameter from the bolt size plus the tolerance BoltSettings resolves from the
        /// bolt's options, with HoleClearance as the fallback clearance.
        /// </summary>
        internal static double HoleOf(CapPlateBoltPattern bolts)
        {
            return BoltEdgeDistance.Hole(bolts.Size, BoltSettings.Resolve(bolts.BoltOptions, HoleClearance, DirectionStep).Tolerance);
        }


        /// <summary>
        /// Builds the whole plan; the only early return is a missing bolt size, otherwise every
        /// check runs and adds to the lists, so a plan can carry several Problems at once.
        /// PlanMember must run before PlanBolts because PlanBolts reads the member direction, the
        /// across vector and the grip that PlanMember sets.
        /// </summary>
        public static CapPlatePlan Plan(CapPlateColumn col, CapPlateMember member, CapPlateConnectionSpec spec)
        {
            var plan = new CapPlatePlan();

            double T = spec.PlateThickness;
            double H = col.H;             // the column's depth
            double B = col.B;             // its flange width

            // The plate.
            double L = spec.PlateLength ?? (H + 2.0 * spec.Overhang);
            double W = spec.PlateWidth ?? (B + 2.0 * spec.Overhang);
            // An omitted size comes from the section plus the overhang on both sides, e.g. H 300,
            // B 150, overhang 10 give a 320 x 170 plate.
            plan.PlateLength = L;
            plan.PlateWidth = W;
            // Local z starts at the cap plate's underside, so its mid plane is half the thickness
            // up; absolute levels go in the separate PlateTopZ and PlateBottomZ.
            plan.PlateMidZ = T / 2.0;
            plan.WeldSize = spec.WeldSize ?? DefaultWeldSize;

            // The bolts: the preset's size, holes and edge distances.
            CapPlateBoltPattern bolts = spec.Bolts;
            // Without a size neither the hole nor the edge distances can be derived, so the plan
            // is returned with only this problem and no geometry.
            if (bolts.Size <= 0)
            {
                plan.Problems.Add("bolts.size is required: give it (16 for M16), or set boltSize once with obdedor_project_standards.");
                return plan;
            }
            double boltDiameter = bolts.Size;
            double hole = HoleOf(bolts);
            // The minimum edge distance and its basis text are reused for every plate edge, flange
            // tip and member end check further down.
            double edgeMinimum = BoltEdgeDistance.Minimum(hole);
            string edgeBasis = BoltEdgeDistance.Basis(edgeMinimum, hole, boltDiameter);

            plan.Hole = hole;
            plan.MinEdge = edgeMinimum;

            // The bearing plate, when there is one: on top of the cap plate, with the
            // member on it.
            CapPlateBearingSpec block = spec.Bearing;
            // With no bearing plate the thickness is 0, so the level formulas below collapse to
            // the cap plate alone.
            double blockThickness = block?.Thickness ?? 0.0;
            plan.BearingThickness = blockThickness;

            // The member bears with its UNDERSIDE. The cap plate's top = underside -
            // bearing thickness; its underside sits on the column's top end, which is
            // moved by the fit distance.
            plan.BearingTopZ = member.UndersideZ;
            plan.PlateTopZ = member.UndersideZ - blockThickness;
            plan.PlateBottomZ = plan.PlateTopZ - T;
            // Positive means the column must be longer. Example: underside 3000, no bearing plate,
            // T 20 gives a plate underside of 2980; with the column top at 2990 the fit distance
            // is -10, i.e. 10 mm shorter.
            plan.FitDistance = plan.PlateBottomZ - col.TopZ;
            // Going over maxFit is reported but planning continues, so the rest of the report is
            // still produced.
            if (Math.Abs(plan.FitDistance) > spec.MaxFit + 1e-6)
            {
                plan.Problems.Add(Inv($"The {member.Profile}'s underside is at z = {member.UndersideZ:0.#} and the {col.Profile}'s top end at z = {col.TopZ:0.#}: a {T:0.#} mm cap plate ")
                    + (block == null ? string.Empty : Inv($"and a {blockThickness:0.#} mm bearing plate "))
                    + "between them "
                    + Inv($"would move the column's top end by {Math.Abs(plan.FitDistance):0.#} mm ({(plan.FitDistance > 0 ? "longer" : "shorter")}), more than maxFit ({spec.MaxFit:0.#}). ")
                    + "Check the member's level and the column's length first (obdedor_modify_part_handles), or raise maxFit if that is really wanted.");
            }

            // Corners go round the plate at its mid plane, centred on the column in plan, with
            // length along x and width along y.
            plan.PlateOutline.AddRange(new[]
            {
                new Vec3(-L / 2.0, -W / 2.0, plan.PlateMidZ),
                new Vec3( L / 2.0, -W / 2.0, plan.PlateMidZ),
                new Vec3( L / 2.0,  W / 2.0, plan.PlateMidZ),
                new Vec3(-L / 2.0,  W / 2.0, plan.PlateMidZ)
            });

            // The section-plus-overhang note is added only when neither plate size was given.
            plan.Checks.Add(Inv($"Cap plate {L:0.#} (along the column's web) x {W:0.#} (across) x {T:0.#} thick, centred on the {col.Profile}")
                + (spec.PlateLength == null && spec.PlateWidth == null
                    ? Inv($" (the section {H:0.#} x {B:0.#} plus {spec.Overhang:0.#} mm each side)")
                    : string.Empty)
                + Inv($"; underside at z = {plan.PlateBottomZ:0.#}, top at z = {plan.PlateTopZ:0.#}")
                + (block == null ? Inv($" (the {member.Profile}'s underside).") : " (the bearing plate's underside)."));

            if (block != null)
            {
                // An omitted bearing plate size takes the cap plate's size, and an omitted bearing
                // weld takes the cap plate weld size.
                double blockLength = block.Length ?? L;
                double blockWidth = block.Width ?? W;
                plan.BearingLength = blockLength;
                plan.BearingWidth = blockWidth;
                plan.BearingWeldSize = block.WeldSize ?? plan.WeldSize;
                // The bearing plate sits directly on the cap plate, so its mid plane is the cap
                // plate thickness plus half its own.
                double blockMidZ = T + blockThickness / 2.0;
                plan.BearingOutline.AddRange(new[]
                {
                    new Vec3(-blockLength / 2.0, -blockWidth / 2.0, blockMidZ),
                    new Vec3( blockLength / 2.0, -blockWidth / 2.0, blockMidZ),
                    new Vec3( blockLength / 2.0,  blockWidth / 2.0, blockMidZ),
                    new Vec3(-blockLength / 2.0,  blockWidth / 2.0, blockMidZ)
                });
                plan.Checks.Add(Inv($"Bearing plate {blockLength:0.#} (along the column's web) x {blockWidth:0.#} (across) x {blockThickness:0.#} thick on the cap plate, centred on the {col.Profile}; ")
                    + Inv($"underside at z = {plan.PlateTopZ:0.#}, top at z = {plan.BearingTopZ:0.#} (the {member.Profile}'s underside). ")
                    + Inv($"Weld: {plan.BearingWeldSize:0.#} mm fillet round the {member.Profile} onto the bearing plate (one plain weld, shop; the bearing plate joins the member's assembly). ")
                    + "The two plates are bolted together, not welded.");
                // a weld thicker than the plate is flagged.
                if (plan.BearingWeldSize > blockThickness + 0.05)
                {
                    plan.Warnings.Add(Inv($"The bearing plate's weld size ({plan.BearingWeldSize:0.#} mm) is larger than its thickness ({blockThickness:0.#} mm); check the drawing."));
                }
            }

            // A fit of under 0.05 mm either way is reported as no change in length.
            plan.Checks.Add(Inv($"Fitting: the {col.Profile}'s top end is at z = {col.TopZ:0.#}; it is fitted square to the plate underside at z = {plan.PlateBottomZ:0.#} ")
                + (Math.Abs(plan.FitDistance) < 0.05 ? "(unchanged in length)." : Inv($"({Math.Abs(plan.FitDistance):0.#} mm {(plan.FitDistance > 0 ? "longer" : "shorter")}).")));

            // the plate's oversize against the column: the column's outline must lie
            // inside the plate, with a ledge the weld can sit on.
            if (L < H - 0.05)
            {
                plan.Problems.Add(Inv($"plateLength {L:0.#} is smaller than the {col.Profile}'s depth {H:0.#}: the column would stand out past the plate. Lengthen the plate."));
            }
            if (W < B - 0.05)
            {
                plan.Problems.Add(Inv($"plateWidth {W:0.#} is smaller than the {col.Profile}'s flange width {B:0.#}: the flanges would stand out past the plate. Widen the plate."));
            }
            // The smaller of the two overhangs governs, e.g. a 320 x 170 plate on a 300 x 150
            // column gives 10 mm.
            double overhangX = Math.Min((L - H) / 2.0, (W - B) / 2.0);
            // The -0.05 lower bound skips plates already reported as too small above, so the same
            // shortfall is not reported twice.
            if (overhangX >= -0.05 && overhangX < plan.WeldSize - 0.05)
            {
                plan.Warnings.Add(Inv($"The plate stands out only {Math.Max(0.0, overhangX):0.#} mm past the column's outer faces, less than the {plan.WeldSize:0.#} mm weld: the fillet on those faces has no ledge to sit on. Give an overhang of at least the weld size."));
            }

            // The member.
            PlanMember(plan, col, member, spec, spec.Bearing == null ? L : plan.BearingLength, spec.Bearing == null ? W : plan.BearingWidth);

            // The bolt pattern (bolts through the plates).
            PlanBolts(plan, col, member, spec, hole, edgeMinimum, edgeBasis);

            plan.Checks.Add(Inv($"Weld: {plan.WeldSize:0.#} mm fillet all round the {col.Profile} under the plate (one plain weld, shop; the cap plate joins the column's assembly)."));
            // a weld thicker than the plate is flagged.
            if (plan.WeldSize > T + 0.05)
            {
                plan.Warnings.Add(Inv($"The weld size ({plan.WeldSize:0.#} mm) is larger than the plate thickness ({T:0.#} mm); check the drawing."));
            }
            // and heavier than the flange it sits on.
            if (plan.WeldSize > col.Tf + 0.05)
            {
                plan.Warnings.Add(Inv($"The weld size ({plan.WeldSize:0.#} mm) is larger than the column's flange thickness ({col.Tf:0.#} mm); check the drawing."));
            }

            return plan;
        }


        /// <summary>
        /// Sets the member's direction in the plate frame and checks, in the member's own axes,
        /// that it sits on the uppermost plate, whose size it receives as l and w. It also sets the
        /// grip, which PlanBolts and the bolt settings use.
        /// </summary>
        static void PlanMember(CapPlatePlan plan, CapPlateColumn col, CapPlateMember m, CapPlateConnectionSpec spec, double l, double w)
        {
            // The member's direction becomes plan x when it runs along the web and plan y
            // otherwise; AcrossMember is the other one.
            bool AlongWeb = m.Axis == AxisAlong;
            plan.MemberDirection = AlongWeb ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
            plan.AcrossMember = AlongWeb ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0);

            // how far the member's axis sits off the column's centre, in plan; and
            // whether the member stands on the plate at all, and whether it reaches over it.
            double halfAlong = AlongWeb ? l / 2.0 : w / 2.0;        // plate half-length along the member's axis
            // A member along the web sees the plate's width across it; a member across the column
            // sees the plate's length across it.
            double halfAcross = AlongWeb ? w / 2.0 : l / 2.0;
            if (Math.Abs(m.Offset) > spec.MaxEccentricity + 1e-6)
            {
                plan.Problems.Add(Inv($"The {m.Profile}'s axis passes {Math.Abs(m.Offset):0.#} mm off the {col.Profile}'s centre in plan, more than maxEccentricity ({spec.MaxEccentricity:0.#}): ")
                    + "a cap plate carries a member bearing centrally on the column. Check the member's position, or raise maxEccentricity if the eccentric bearing is designed.");
            }
            // Intersection of the member's width band, offset by its eccentricity, with the
            // plate's half width. Example: width 200, offset 30, halfAcross 85 gives -70 to 85,
            // 155 mm of 200, so it stands out and is warned.
            double andLo = Math.Max(m.Offset - m.Width / 2.0, -halfAcross);
            double andHi = Math.Min(m.Offset + m.Width / 2.0, halfAcross);
            if (andHi - andLo <= 0.05)
            {
                plan.Problems.Add(Inv($"The {m.Profile} ({m.Width:0.#} wide, its axis {m.Offset:0.#} mm off the column centre) does not stand on the plate at all."));
            }
            else if (andHi - andLo < m.Width - 0.05)
            {
                plan.Warnings.Add(Inv($"The {m.Profile} is {m.Width:0.#} wide but bears on only {andHi - andLo:0.#} mm of the plate's width across it; it stands out past the plate's edge. Check the plate size."));
            }
            // The member's ends are measured from the column centre along its own axis; their
            // overlap with the plate is how much of the member bears on it.
            double alongLo = Math.Max(m.EndMin, -halfAlong);
            double alongHi = Math.Min(m.EndMax, halfAlong);
            double alongOverlap = alongHi - alongLo;     // mm of the member's axis on the plate
            if (alongOverlap <= 0.05)
            {
                plan.Problems.Add(Inv($"The {m.Profile} does not reach over the column: its ends are {m.EndMin:0.#} and {m.EndMax:0.#} mm from the column centre along its axis, the plate only reaches +/-{halfAlong:0.#}."));
            }
            else if (alongOverlap < 2 * halfAlong - 0.05)
            {
                // A member ending over the plate is only noted as a check, not warned; the end
                // shown is EndMax when it falls short of the plate, otherwise EndMin.
                plan.Checks.Add(Inv($"The {m.Profile} ends over the plate: it bears on {alongOverlap:0.#} mm of the plate's {2.0 * halfAlong:0.#} along its axis (its end {(m.EndMax < halfAlong ? m.EndMax : m.EndMin):0.#} mm from the column centre)."));
            }

            // the grip: the cap plate and the member's bottom flange (or its whole
            // hollow section), or the cap plate and the bearing plate when there is one.
            string gripTop = m.Shape == ShapeRhs ? "the whole section" : "its bottom flange";
            // Without a bearing plate a bolt clamps the plate and the member's flange, or the full
            // hollow depth, e.g. 20 + 12 = 32. With one it clamps only the two plates.
            plan.Grip = spec.Bearing == null
                ? spec.PlateThickness + (m.Shape == ShapeRhs ? m.Depth : m.Tf)
                : spec.PlateThickness + spec.Bearing.Thickness;
            plan.Checks.Add(Inv($"Member {m.Profile} ({(m.Shape == ShapeRhs ? "rectangular hollow section" : "I-section")}, {m.Depth:0.#} deep x {m.Width:0.#} wide) runs ")
                + Inv($"{(AlongWeb ? "along the column's web direction" : "across the column (parallel to its flanges)")}, its axis {m.Offset:0.#} mm off the column centre; ")
                + (spec.Bearing == null
                    ? Inv($"its underside at z = {m.UndersideZ:0.#} bears on the plate top. The bolts pass the plate and {gripTop} (grip {plan.Grip:0.#} mm).")
                    : Inv($"its underside at z = {m.UndersideZ:0.#} bears on the bearing plate top. The bolts pass the cap plate and the bearing plate ONLY, outside the member (grip {plan.Grip:0.#} mm).")));
        }


        /// <summary>
        /// Checks the pitch, then lays out Rows x Columns bolts and tests each against every plate
        /// edge, the member's section and the column's flanges and web. It records every bolt and
        /// sets the bolt group's points, spacings and settings on the plan.
        /// </summary>
        static void PlanBolts(CapPlatePlan plan, CapPlateColumn col, CapPlateMember m, CapPlateConnectionSpec spec, double hole, double minEdge, string basis)
        {
            // how far a bolt must move to reach the minimum edge distance, for a message.
            var by = (Func<double, string>)(actual => BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(minEdge, actual)));

            CapPlateBoltPattern bolts = spec.Bolts;
            double boltDiameter = bolts.Size;
            double plateThickness = spec.PlateThickness;
            double L = plan.PlateLength;
            double W = plan.PlateWidth;
            // flangeWidth holds the column depth H and depth holds the flange width B; the column
            // rectangles below use them in those roles.
            double flangeWidth = col.H;       // the column's depth, along its web
            double depth = col.B;             // its flange width
            double tf = col.Tf;
            double webThickness = col.Tw;
            // An unread wall thickness stays 0, so the hollow-section flat check falls back to the
            // full outer width.
            double memberWallThickness = m.Wall > 0.0 ? m.Wall : 0.0;

            bool AlongWeb = m.Axis == AxisAlong;

            // bolts closer than 2.5 x the diameter are flagged; closer than the hole,
            // their holes overlap.
            foreach ((double pitch, string name, int n) in new[] { (bolts.PitchAlong, "pitchAlong", bolts.Rows), (bolts.PitchAcross, "pitchAcross", bolts.Columns) })
            {
                // Only patterns with more than one bolt in that direction are tested. With M16 the
                // limit is 40: a pitch of 35 is a warning, while a pitch at or under the hole,
                // e.g. 18, is a problem.
                if (n > 1 && pitch < 2.5 * boltDiameter - 0.05)
                {
                    (pitch <= hole ? plan.Problems : plan.Warnings).Add(
                        Inv($"bolts.{name} {pitch:0.#} is under 2.5 x the bolt diameter ({2.5 * boltDiameter:0.#})")
                        + (pitch <= hole ? " and the holes overlap." : "."));
                }
            }

            // the plates the bolt passes, as half-dimensions each side of the column
            // centre: the cap plate, then the bearing plate when there is one.
            var faces = new List<(double halfAlong, double halfAcross, string name, string aName, string cName)>
            {
                (L / 2.0, W / 2.0, "cap plate", "plateLength", "plateWidth")
            };
            if (spec.Bearing != null)
            {
                // Half-sizes here are along the column's web and across it, matching the column
                // frame coordinates a and b, not the member's axes.
                faces.Add((plan.BearingLength / 2.0, plan.BearingWidth / 2.0, "bearing plate", "bearingPlate.length", "bearingPlate.width"));
            }

            // The warning is raised only without a bearing plate, because only then do the bolts
            // pass through the hollow section's wall.
            if (m.Shape == ShapeRhs && m.Wall <= 0 && spec.Bearing == null)
            {
                plan.Warnings.Add(
                    "The " + m.Profile + "'s wall thickness could not be read; the bolts were checked against its outer faces only.");
            }

            // The pattern's across offset is measured from the column centre, so the member's own
            // offset is added to it.
            double planOffsetAcross = m.Offset + bolts.OffsetAcross;       // the member's own eccentricity plus the pattern's
            for (int r = 0; r < bolts.Rows; r++)
            {
                // Rows are centred on OffsetAlong, e.g. 3 rows at pitch 80 give -80, 0 and 80 plus
                // the offset.
                double memberAlong = bolts.OffsetAlong + (r - (bolts.Rows - 1) / 2.0) * bolts.PitchAlong;
                for (int c = 0; c < bolts.Columns; c++)
                {
                    double memberAcross = planOffsetAcross + (c - (bolts.Columns - 1) / 2.0) * bolts.PitchAcross;

                    // Member-frame positions are swapped into column-frame coordinates; for a
                    // member across the column its along position becomes b.
                    double a = AlongWeb ? memberAlong : memberAcross;      // along the column's web direction
                    double b = AlongWeb ? memberAcross : memberAlong;      // along the column's flange direction

                    string boltName = Inv($"bolt r{r + 1}c{c + 1} ({memberAlong:0.#} along the member, {memberAcross:0.#} across it from the column centre)");

                    // --- 1. on the plate (every plate the bolt passes)
                    double edgeMargin = double.MaxValue;
                    // Every plate the bolt passes must hold it; edgeMargin keeps the smallest
                    // clearance over all of them and both directions.
                    foreach ((double halfAlong, double halfAcross, string name, string aName, string cName) in faces)
                    {
                        // Margins are measured from the bolt centre to the edge; a negative value
                        // puts the centre outside the plate.
                        double rearEnd = halfAlong - Math.Abs(a);             // < 0: outside
                        double side = halfAcross - Math.Abs(b);
                        edgeMargin = Math.Min(edgeMargin, Math.Min(rearEnd, side));
                        foreach ((double margin, string towards, string plateWidth) in new[] { (rearEnd, a >= 0 ? "+along" : "-along", aName), (side, b >= 0 ? "+across" : "-across", cName) })
                        {
                            // A centre within half a hole of the edge counts as off the plate, so
                            // this reports outside rather than a short edge distance.
                            if (margin <= hole / 2.0)
                            {
                                plan.Problems.Add(Inv($"{boltName} is outside the {halfAlong * 2.0:0.#} x {halfAcross * 2.0:0.#} {name} ({(margin < 0 ? Inv($"{-margin:0.#} mm past") : "on")} its {towards} edge). Enlarge the plate ({plateWidth}) or move the bolts."));
                            }
                            else if (margin < minEdge - 0.05)
                            {
                                // The plate is centred on the column, so moving one edge out by
                                // the shortfall needs twice that added to the plate size.
                                plan.Problems.Add(BoltEdgeDistance.Message(
                                    boltName, margin, $"the {name}'s {towards} edge", basis,
                                    $"make the plate {BoltEdgeDistance.Mm(2.0 * BoltEdgeDistance.Shortfall(minEdge, margin))} larger ({plateWidth}) or move the bolts"));
                            }
                        }
                    }

                    // --- 2. against the member's section.
                    double andOff = Math.Abs(memberAcross - m.Offset);        // across its own width, from its centreline
                    double memberHalfWidth = m.Width / 2.0;
                    // Distance from the bolt to the member's side across its width, from andOff,
                    // the bolt's distance off the member's axis.
                    double flangeTipMargin = memberHalfWidth - andOff;        // from its flange tip
                    // The nearer of the two member ends, measured along the member from the bolt;
                    // a negative value lies past that end.
                    double memberEndMargin = Math.Min(memberAlong - m.EndMin, m.EndMax - memberAlong);   // along its own axis, from its end
                    double memberMargin = 0.0;
                    // With a bearing plate the member is welded to that plate and the bolts must
                    // stand clear of its footprint instead of under it.
                    if (spec.Bearing != null)
                    {
                        // with a bearing plate the bolt must stand outside the member's
                        // section, clear of the washer and the weld round its foot.
                        double overAction = andOff - memberHalfWidth;
                        double endOutside = Math.Max(m.EndMin - memberAlong, memberAlong - m.EndMax);
                        // Plan distance from the bolt to the member's rectangle footprint, 0 when
                        // inside it; the across and along excess combine like a corner distance.
                        memberMargin = Math.Sqrt(Math.Pow(Math.Max(0.0, overAction), 2) + Math.Pow(Math.Max(0.0, endOutside), 2));
                        // Example: M20 with a 6 mm weld needs about 0.9 x 20 + 6 = 24 mm from the
                        // section.
                        double needed = 0.9 * boltDiameter + plan.BearingWeldSize;
                        if (memberMargin < hole / 2.0)
                        {
                            // A margin under half a hole means the bolt is inside or at the edge
                            // of the section; "inside" is used only when both excesses are
                            // negative.
                            plan.Problems.Add(Inv($"{boltName} is {(overAction < 0 && endOutside < 0 ? "inside" : "at the edge of")} the {m.Profile}'s section ({memberMargin:0.#} mm from it in plan): with a bearing plate the bolts pass the two plates only, so they must stand outside the member. ")
                                + "Spread the bolts (pitchAcross, offsetAcross) or move them past its end, or drop bearingPlate to bolt through the member.");
                        }
                        else if (memberMargin < needed - 0.05)
                        {
                            plan.Warnings.Add(Inv($"{boltName} is {memberMargin:0.#} mm from the {m.Profile}'s section; the washer (about {0.9 * boltDiameter:0.#} mm from the bolt centre) and the {plan.BearingWeldSize:0.#} mm weld round the member's foot need about {needed:0.#}: check the nut can be fitted."));
                        }
                    }
                    else if (andOff + hole / 2.0 > memberHalfWidth + 0.05 || memberEndMargin <= hole / 2.0)
                    {
                        // Without a bearing plate each bolt must pass through the member, so a
                        // hole past its side or a centre within half a hole of its end is a
                        // problem.
                        plan.Problems.Add(Inv($"{boltName} is not under the {m.Profile}: ")
                            + (memberEndMargin <= hole / 2.0
                                ? Inv($"it lies {(memberEndMargin < 0 ? -memberEndMargin : 0):0.#} mm beyond the member's end. Move the bolts (offsetAlong, pitchAlong).")
                                : Inv($"it is {andOff:0.#} mm off the member's axis and the member is {m.Width:0.#} wide. Move the bolts (offsetAcross, pitchAcross).")));
                    }
                    else
                    {
                        // --- 2.1 a hollow section: the flat of the bottom wall, across,
                        // less the corners.
                        if (m.Shape == ShapeRhs)
                        {
                            // Two wall thicknesses are taken off for the corner radius. Example:
                            // width 200, wall 10 gives a flat half of 80; a hole of 18 at 75 off
                            // the axis reaches 84 and fails.
                            double flatHalfWidth = memberHalfWidth - 2.0 * memberWallThickness;
                            if (andOff + hole / 2.0 > flatHalfWidth + 0.05)
                            {
                                plan.Problems.Add(Inv($"{boltName}: its {hole:0.#} mm hole reaches {andOff + hole / 2.0:0.#} mm off the {m.Profile}'s axis, past the flat of the bottom wall ({flatHalfWidth:0.#} mm: half the width less 2 x the {memberWallThickness:0.#} mm wall for the corner). ")
                                    + "Bring the bolts closer together (pitchAcross) or use a wider section.");
                            }
                        }

                        // --- 2.2 an I-section: the flange tip and the web root.
                        else
                        {
                            // For an I-section the bolt's distance to the flange tip must meet the
                            // same minimum edge distance as a plate edge.
                            if (flangeTipMargin < minEdge - 0.05)
                            {
                                plan.Problems.Add(BoltEdgeDistance.Message(boltName, flangeTipMargin, $"the {m.Profile}'s flange tip", basis, $"move the bolt {by(flangeTipMargin)} towards the web (pitchAcross)"));
                            }
                            // Example: web 8, root radius 12, hole 18 give 4 + 12 + 10.8 = 26.8 mm
                            // needed from the web centre for the nut.
                            double rootClearance = m.Tw / 2.0 + m.R + 0.6 * hole;
                            if (andOff < rootClearance - 0.05)
                            {
                                plan.Problems.Add(Inv($"{boltName} is {andOff:0.#} mm from the {m.Profile}'s web centre, nearer than half the web plus the root radius plus 0.6 x the hole ({rootClearance:0.#}): the nut cannot be fitted against the web root. ")
                                    + "Spread the bolts (pitchAcross); one bolt per row on the axis cannot pass an I-section's web.");
                            }
                        }

                        // --- 2.3 the end of the member (along its own axis)
                        if (memberEndMargin < minEdge - 0.05)
                        {
                            // The end distance check applies to both shapes and is reached only
                            // when the bolt lies under the member.
                            plan.Problems.Add(BoltEdgeDistance.Message(boltName, memberEndMargin, $"the {m.Profile}'s end", basis, $"move the bolt {by(memberEndMargin)} away from the end (offsetAlong)"));
                        }
                    }

                    // --- 3. over the column's parts (flanges and web)
                    double topFlangeMargin = Rect(a, b, flangeWidth / 2.0 - tf, flangeWidth / 2.0, -depth / 2.0, depth / 2.0);
                    // The two flange rectangles sit at each end of the column depth, tf thick and
                    // across the full flange width. Their "top" and "bot" names mean the +along
                    // and -along flanges.
                    double botFlangeMargin = Rect(a, b, -flangeWidth / 2.0, -flangeWidth / 2.0 + tf, -depth / 2.0, depth / 2.0);
                    // The web spans between the flanges' inner faces and is the web thickness wide
                    // across; the open spaces between the flanges count as clear.
                    double webMargin = Rect(a, b, -(flangeWidth / 2.0 - tf), flangeWidth / 2.0 - tf, -webThickness / 2.0, webThickness / 2.0);
                    // The smallest of the three distances governs.
                    double distToStocky = Math.Min(webMargin, Math.Min(topFlangeMargin, botFlangeMargin));

                    // When the web distance ties with a flange distance, the web is named.
                    string nearestPart = distToStocky == webMargin ? "web" : "flange";
                    string distanceText;
                    // A zero distance means the bolt centre is over the steel of the column, which
                    // is welded under the plate.
                    if (distToStocky <= 0)
                    {
                        distanceText = Inv($"OVER the column's {nearestPart}");
                        plan.Problems.Add($"{boltName} is over the {col.Profile}'s {nearestPart}: the bolt cannot pass the plate there (the column is welded under it). Move the bolts (pitch or offsets).");
                    }
                    else if (distToStocky < hole / 2.0)
                    {
                        distanceText = Inv($"{distToStocky:0.#} mm from the column's {nearestPart}");
                        plan.Problems.Add(Inv($"{boltName} is {distToStocky:0.#} mm from the {col.Profile}'s {nearestPart}: its {hole:0.#} mm hole would cut into the column under the plate. Move the bolts (pitch or offsets)."));
                    }
                    else
                    {
                        // Clear bolts are described by where they lie: past a flange's outer face,
                        // beside the flange tips, or in a space between the flanges.
                        if (Math.Abs(a) > flangeWidth / 2.0)
                        {
                            distanceText = Inv($"outside the {(a > 0 ? "+along" : "-along")} flange, {Math.Abs(a) - flangeWidth / 2.0:0.#} mm from its outer face");
                        }
                        else if (Math.Abs(b) > depth / 2.0)
                        {
                            distanceText = Inv($"beside the flange tips, {Math.Abs(b) - depth / 2.0:0.#} mm past them");
                        }
                        else
                        {
                            distanceText = Inv($"between the flanges, {Math.Abs(b) - webThickness / 2.0:0.#} mm from the web face and {flangeWidth / 2.0 - tf - Math.Abs(a):0.#} mm from the nearer flange's inner face");
                        }
                        // Example: 6 mm weld and M20 need 6 + 16 = 22 mm from the column part for
                        // the bolt head.
                        double weldClear = plan.WeldSize + 0.8 * boltDiameter;
                        if (distToStocky < weldClear - 0.05)
                        {
                            plan.Warnings.Add(Inv($"{boltName} is {distToStocky:0.#} mm from the {col.Profile}'s {nearestPart} under the plate; the bolt head (about {0.8 * boltDiameter:0.#} mm from its centre) and the {plan.WeldSize:0.#} mm weld need about {weldClear:0.#}: check the head can be fitted and held."));
                        }
                    }

                    // the plate edge margin, the member margin and the column margin of each bolt.
                    double emittedMargin = spec.Bearing == null ? Math.Min(flangeTipMargin, memberEndMargin) : memberMargin;
                    // The recorded member margin is the smaller of flange tip and end distance
                    // without a bearing plate, or the footprint distance with one. For a hollow
                    // section the flange tip value is the distance to its outer side.
                    plan.Bolts.Add(new PlannedCapBolt(
                        r + 1, c + 1,
                        Math.Round(a, 3), Math.Round(b, 3),
                        Math.Round(memberAlong, 3), Math.Round(memberAcross, 3),
                        Math.Round(edgeMargin, 1), Math.Round(emittedMargin, 1),
                        Math.Round(distToStocky, 1), distanceText));
                    // Expected positions keep the unrounded member-frame coordinates, unlike the
                    // rounded bolt records.
                    plan.ExpectedBolts.Add((memberAlong, memberAcross));
                }
            }

            // the first point of the bolt group at the plate's middle, and the second
            // point one step along the member.
            double firstMemberAlong = bolts.OffsetAlong - (bolts.Rows - 1) / 2.0 * bolts.PitchAlong;
            // The group's first point is the first row's along position on the pattern's across
            // centre, at the cap plate's mid plane.
            plan.BoltFirst = plan.MemberDirection * firstMemberAlong + plan.AcrossMember * planOffsetAcross + new Vec3(0, 0, plan.PlateMidZ);
            // BoltSecond only sets the direction of the rows, along the member.
            plan.BoltSecond = plan.BoltFirst + plan.MemberDirection * DirectionStep;

            // the spacings: the pitch for each further row and column, 0 for a single one.
            plan.SpacingX.AddRange(bolts.Rows == 1 ? Enumerable.Repeat(0.0, 1) : Enumerable.Repeat(bolts.PitchAlong, bolts.Rows - 1));
            // One row or column gives a single 0 spacing; otherwise one pitch per further bolt,
            // e.g. 3 rows at 80 give 80, 80.
            plan.SpacingY.AddRange(bolts.Columns == 1 ? Enumerable.Repeat(0.0, 1) : Enumerable.Repeat(bolts.PitchAcross, bolts.Columns - 1));
            plan.BoltAxis = new Vec3(0, 0, -1);      // head at the bottom, into the column

            // The third argument works out to 2 x grip - T + 20, e.g. 2 x 32 - 20 + 20 = 64 for a
            // 20 mm plate and 32 mm grip.
            BoltSettings settings = BoltSettings.Resolve(bolts.BoltOptions, HoleClearance, 2.0 * (plateThickness / 2.0 + (plan.Grip - plateThickness)) + 20.0);
            plan.BoltSettings = settings;
            plan.Checks.Add(
                Inv($"Bolts: {bolts.Rows} row(s) along the member x {bolts.Columns} across it, M{bolts.Size:0.#} {bolts.Standard} {bolts.BoltType}, pitch {bolts.PitchAlong:0.#} along x {bolts.PitchAcross:0.#} across, ")
                + Inv($"pattern centre {bolts.OffsetAlong:0.#} mm along the member from the column centre and {planOffsetAcross:0.#} mm across (the member's axis {m.Offset:0.#}); hole {hole:0.#} mm; {basis}; ")
                + (spec.Bearing == null ? "head under the plate, nut on the member." : "head under the cap plate, nut on the bearing plate."));
            // Lists the rounded member-frame positions of all recorded bolts in row then column
            // order.
            plan.Checks.Add("Bolt positions: " + string.Join(", ", plan.Bolts.Select(x => Inv($"r{x.Row}c{x.Column} ({x.MemberAlong:0.#}, {x.MemberAcross:0.#})")).ToArray()) + " (along, across the member from the column centre).");
            plan.Checks.Add(settings.Describe("cap plate bolts"));
        }


        /// <summary>
        /// Distance from point (a, c) to an axis-aligned rectangle: each axis contributes only how
        /// far it lies outside the range, so any point inside returns 0.
        /// </summary>
        static double Rect(double a, double c, double aMin, double aMax, double cMin, double cMax)
        {
            double da = Math.Max(0.0, Math.Max(aMin - a, a - aMax));
            double dc = Math.Max(0.0, Math.Max(cMin - c, c - cMax));
            return Math.Sqrt(da * da + dc * dc);
        }

        /// <summary>
        /// Formats interpolated numbers with the invariant culture, so messages always use a
        /// decimal point whatever the machine's locale.
        /// </summary>
        static string Inv(System.FormattableString text)
        {
            return text.ToString(CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Turns one column and a connection spec into a BasePlatePlan without building anything, and
 * collects every finding in the plan's Problems, Warnings and Checks lists. Plan sets the plate
 * top and the fit distance, outlines the plate and checks its size and any overhang. It then calls
 * PlanRods and PlanGussets, which write into the same plan. PlanGussets reads plan.Rods, so
 * PlanRods must run first. RodOffsets supplies rod positions relative to the pattern centre,
 * BuildRodGroups packs the rods into bolt arrays, and Rect gives the point-to-rectangle clearances
 * that the rod and gusset checks use.
 */
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>Plans a welded steel base plate under a standing column.
    ///     It sets the plate's extent and its fit to the column's bottom end. It lays out a
    ///     pattern of vertical anchor rods as a grid, a perimeter ring, or explicit positions,
    ///     and checks their spacing, edge distances and clearance to the column. It places
    ///     numbered gussets: flangeOutside, webSide, flangeExtension, flangeTip and wing.
    ///     The gussets are checked against the plate and the rods. A plan with problems is
    ///     reported, not built.
    ///
    ///     Geometry is column-local: x runs along the web, y across the flanges and z up.
    ///     The origin is the centre of the column's bottom end.</summary>
    internal static class BasePlatePlanner
    {
        /// <summary>
        /// Gusset position names, matched against each stiffener's Position in PlanGussets and
        /// listed in Positions; any other value falls through to the flange-tip branch there.
        /// </summary>
        public const string FlangeOutside = "flangeOutside";
        public const string WebSide = "webSide";
        public const string FlangeExtension = "flangeExtension";
        public const string FlangeTip = "flangeTip";
        public const string Wing = "wing";
        /// <summary>
        /// Side values: "both" expands to sides +1 and −1, "plus" gives +1, and any other value is
        /// treated as −1.
        /// </summary>
        public const string SidePlus = "plus";
        public const string SideMinus = "minus";
        public const string SideBoth = "both";
        /// <summary>
        /// Rod layout names; any layout other than "positions" goes through the grid loop, and only
        /// "ring" drops interior rods.
        /// </summary>
        public const string LayoutGrid = "grid";
        public const string LayoutRing = "ring";
        public const string LayoutPositions = "positions";

        /// <summary>Max explicit anchor rod positions.</summary>
        public const int MaxPositions = 40;

        /// <summary>Max Tekla bolt arrays for one rod pattern.</summary>
        public const int MaxRodGroups = 12;

        /// <summary>Max stiffener plates.</summary>
        public const int MaxStiffenerPlates = 8;

        /// <summary>Default bolt tolerance, mm.</summary>
        public const double HoleClearance = 2d;

        /// <summary>Default largest distance the column's bottom end may be moved to fit the plate, mm.</summary>
        public const double DefaultMaxFit = 50d;

        /// <summary>Default fillet weld size, mm.</summary>
        public const double DefaultWeldSize = 6d;

        /// <summary>Default anchor rod length below the plate, mm.</summary>
        public const double DefaultRodLength = 400d;

        /// <summary>Max rows along x or columns across y of a rod grid.</summary>
        public const int MaxRodsPerDirection = 10;

        /// <summary>Max gusset specifications in one plan.</summary>
        public const int MaxStiffeners = 4;

        /// <summary>Step from a bolt array's first point to its second point along x.</summary>
        private const double DirectionStep = 100d;

        /// <summary>The (row, column, along, across) of every rod in the pattern, relative to
        ///     the pattern centre, in mm; a ring leaves the grid's interior out.</summary>
        internal static System.Collections.Generic.List<(int Row, int Column, double A, double C)> RodOffsets(BasePlateRodPattern rods)
        {
            // Each entry is a 1-based row and column plus offsets along and across from the
            // pattern centre; PlanRods adds the pattern centre to get column coordinates.
            var rodOffsets = new System.Collections.Generic.List<(int Row, int Column, double A, double C)>();
            // Explicit positions become row i+1, column 1, so rod names read r1c1, r2c1 and so on;
            // a null Positions list yields no rods.
            if (rods.Layout == LayoutPositions)
            {
                System.Collections.Generic.IReadOnlyList<BasePlateRodPosition> locations = rods.Positions ?? System.Array.Empty<BasePlateRodPosition>();
                for (int i = 0; i < locations.Count; i++)
                    rodOffsets.Add((i + 1, 1, locations[i].Along, locations[i].Across));
            }
            else
            {
                // Grid offsets are centred on the pattern centre: with Rows 3 and PitchAlong 100,
                // rows 0, 1 and 2 sit at −100, 0 and +100; with Rows 2 they sit at −50 and +50.
                // Rows or Columns of 0 gives an empty list.
                for (int r = 0; r < rods.Rows; r++)
                    for (int c = 0; c < rods.Columns; c++)
                    {
                        // A rod is on the ring when it lies in the first or last row or column;
                        // with only one or two rows or columns every rod qualifies, so a ring is
                        // then the same as the grid.
                        bool onRing = r == 0 || c == 0 || r == rods.Rows - 1 || c == rods.Columns - 1;
                        if (rods.Layout == LayoutRing && !onRing) continue;
                        // Each offset is (index − (count − 1) / 2) × pitch, so the pattern is
                        // symmetric about its centre.
                        rodOffsets.Add((r + 1, c + 1, (r - (rods.Rows - 1) / 2d) * rods.PitchAlong, (c - (rods.Columns - 1) / 2d) * rods.PitchAcross));
                    }
            }

            // The list comes back in row-major order for grids and rings, or in input order for
            // explicit positions.
            return rodOffsets;
        }

        /// <summary>The hole diameter for the rods: rod size plus the resolved bolt tolerance.</summary>
        internal static double HoleOf(BasePlateRodPattern rods)
        {
            // The hole is the rod size plus the tolerance from the resolved bolt settings, with
            // HoleClearance used as the default tolerance; Plan and PlanRods both take this value,
            // so every rod check and gusset check uses the same hole.
            return BoltEdgeDistance.Hole(rods.Size, BoltSettings.Resolve(rods.BoltOptions, HoleClearance, DirectionStep).Tolerance);
        }

        /// <summary>The plan for one column, plus every problem and check found.
        ///     An unsafe plan is reported, not built.</summary>
        public static BasePlatePlan Plan(BasePlateColumn col, BasePlateConnectionSpec spec)
        {
            // One plan collects geometry, rods, gussets and messages; problems are added to it but
            // never stop the planning.
            var plan = new BasePlatePlan();
            double t = spec.PlateThickness;
            double along = spec.PlateLength, across = spec.PlateWidth;
            double oa = spec.OffsetAlong, oc = spec.OffsetAcross;
            double h = col.H, b = col.B, tf = col.Tf, tw = col.Tw;
            var rods = spec.Rods;
            double d = rods.Size;
            // The hole is computed once here and handed to PlanRods and PlanGussets so that all
            // checks agree.
            double hole = HoleOf(rods);
            // The minimum edge distance depends only on the hole; it is used for the plate size,
            // the rod edges and the rod-to-column checks.
            double minEdge = BoltEdgeDistance.Minimum(hole);
            // basis is the explanatory text appended to every edge-distance message.
            string basis = BoltEdgeDistance.Basis(minEdge, hole, d);
            plan.Hole = hole;
            plan.MinEdge = minEdge;

            // --- The plate's top, and the column fitted to it -----------------
            plan.PlateTopZ = spec.PlateTopLevel ?? (col.BottomZ + (spec.PlateTopOffset ?? 0));
            // Positive means the plate top is above the column's bottom end, so the column is
            // trimmed: bottom at 0 with a plateTopOffset of 20 gives a top at 20 and a fit of 20,
            // reported below as "20 mm shorter".
            plan.FitDistance = plan.PlateTopZ - col.BottomZ;
            // Local z is measured from the fitted bottom end, which sits on the plate top, so the
            // plate's mid-plane is half a thickness below z = 0.
            plan.PlateMidZ = -t / 2;
            // The 0.000001 slack lets a fit exactly equal to MaxFit pass; a larger fit is recorded
            // as a problem, and planning still goes on.
            if (System.Math.Abs(plan.FitDistance) > spec.MaxFit + 0.000001)
                plan.Problems.Add(Invariant($"A plate top at z = {plan.PlateTopZ:0.#} (plateTopLevel / plateTopOffset) would move the {col.Profile}'s bottom end (now at z = {col.BottomZ:0.#}) by {System.Math.Abs(plan.FitDistance):0.#} mm, more than maxFit ({spec.MaxFit:0.#}): ")
                                  + "change the column's end first (obdedor_modify_part_handles), or raise maxFit if that is really wanted.");

            // --- The plate: a rectangle under the column ----------------------
            plan.PlateOutline.AddRange(new[]
            {
                new Vec3(oa - along / 2, oc - across / 2, plan.PlateMidZ),
                new Vec3(oa + along / 2, oc - across / 2, plan.PlateMidZ),
                new Vec3(oa + along / 2, oc + across / 2, plan.PlateMidZ),
                new Vec3(oa - along / 2, oc + across / 2, plan.PlateMidZ),
            });
            // The check reports the plate top, mid-plane and underside in absolute z, while the
            // outline above uses local z.
            plan.Checks.Add(Invariant($"Base plate {along:0.#} (along the web) x {across:0.#} (across) x {t:0.#} thick, its centre {oa:0.#} mm along and {oc:0.#} mm across from the column centre; ")
                            + Invariant($"top face at z = {plan.PlateTopZ:0.#}, mid-plane z = {plan.PlateTopZ - t / 2:0.#}, underside z = {plan.PlateTopZ - t:0.#}."));
            // A fit under 0.05 mm is reported as unchanged; otherwise its sign chooses "shorter"
            // or "longer".
            plan.Checks.Add(Invariant($"Fitting: the {col.Profile}'s bottom end is at z = {col.BottomZ:0.#}; it is fitted square to the plate top at z = {plan.PlateTopZ:0.#} ")
                            + (System.Math.Abs(plan.FitDistance) < 0.05 ? "(unchanged in length)." : Invariant($"({System.Math.Abs(plan.FitDistance):0.#} mm {(plan.FitDistance > 0 ? "shorter" : "longer")}).")));
            // The plate must cover the section depth plus minEdge on each side, less a 0.05 mm
            // slack: with h 300 and minEdge 25 it needs 350, and 349.96 still passes.
            if (along < h + (2 * minEdge) - 0.05)
                plan.Problems.Add(Invariant($"plateLength {along:0.#} is smaller than the {col.Profile}'s depth {h:0.#} plus {minEdge:0.#} mm each side ({h + (2 * minEdge):0.#} needed; {basis})."));
            // The same rule across: flange width plus minEdge on each side.
            if (across < b + (2 * minEdge) - 0.05)
                plan.Problems.Add(Invariant($"plateWidth {across:0.#} is smaller than the {col.Profile}'s flange width {b:0.#} plus {minEdge:0.#} mm each side ({b + (2 * minEdge):0.#} needed; {basis})."));
            // Overhang is how far the column's far face along passes half the plate length: plate
            // 400, h 300, offsetAlong 60 gives 60 + 150 − 200 = 10 mm past the −along edge,
            // because the plate has moved toward +along.
            double overAlong = System.Math.Abs(oa) + h / 2 - along / 2;
            if (overAlong > 0.05)
                plan.Problems.Add(Invariant($"the column overhangs the plate's {(oa > 0 ? "-along" : "+along")} edge by {overAlong:0.#} mm: reduce offsetAlong or lengthen the plate (plateLength)."));
            // The same overhang test across, using the flange width and offsetAcross.
            double overAcross = System.Math.Abs(oc) + b / 2 - across / 2;
            if (overAcross > 0.05)
                plan.Problems.Add(Invariant($"the column overhangs the plate's {(oc > 0 ? "-across" : "+across")} edge by {overAcross:0.#} mm: reduce offsetAcross or widen the plate (plateWidth)."));

            // --- The rod pattern: inside the plate, not in the web or flanges -
            PlanRods(plan, col, spec, hole, minEdge, basis, actual => BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(minEdge, actual)));

            // --- Gussets ------------------------------------------------------
            PlanGussets(plan, col, spec, hole);

            // --- The welds: plate to column ---
            plan.Checks.Add(Invariant($"Weld: {spec.WeldSize:0.#} mm fillet all round the {col.Profile} onto the plate top (one plain weld, shop; the plate joins the column's assembly)."));
            // Weld size above the plate thickness is only a warning, and this test has no slack.
            if (spec.WeldSize > t)
                plan.Warnings.Add(Invariant($"The weld size ({spec.WeldSize:0.#} mm) is larger than the plate thickness ({t:0.#} mm); check the drawing."));
            // The flange test allows 0.05 mm before warning.
            if (spec.WeldSize > tf + 0.05)
                plan.Warnings.Add(Invariant($"The weld size ({spec.WeldSize:0.#} mm) is larger than the column's flange thickness ({tf:0.#} mm); check the drawing."));

            // The plan is returned whatever it contains; callers decide from Problems whether to
            // build it.
            return plan;
        }

        /// <summary>The rods: spacing checks, edge distances to the plate, clearance to the
        ///     column's flanges and web, the Tekla bolt arrays and the bolt settings.</summary>
        private static void PlanRods(BasePlatePlan plan, BasePlateColumn col, BasePlateConnectionSpec spec,
            double hole, double minEdge, string basis, System.Func<double, string> by)
        {
            // by formats how far a clearance falls short of minEdge; Plan passes it so that the
            // column-clearance message can quote the distance to move.
            var rods = spec.Rods;
            double t = spec.PlateThickness, along = spec.PlateLength, across = spec.PlateWidth;
            double oa = spec.OffsetAlong, oc = spec.OffsetAcross;
            double h = col.H, b = col.B, tf = col.Tf, tw = col.Tw;
            double d = rods.Size;
            // Rod offsets are relative to the plate centre (OffsetAlong/OffsetAcross) moved again
            // by the pattern's own offsets, so the pattern can sit off the plate centre.
            double ca = oa + rods.OffsetAlong, cc = oc + rods.OffsetAcross; // rod-pattern centre
            var rodOffsets = RodOffsets(rods);

            // Explicit positions change both the spacing test (pairwise rather than per pitch) and
            // the advice in edge messages (move the rod rather than change a pitch).
            bool explicitPositions = rods.Layout == LayoutPositions;
            if (explicitPositions)
            {
                // Rods closer than 2.5 x d are warned about; overlapping holes are a problem.
                for (int a = 0; a < rodOffsets.Count; a++)
                    for (int c2 = a + 1; c2 < rodOffsets.Count; c2++)
                    {
                        // Straight-line distance between each pair of positions, each pair checked
                        // once; the cost grows with the square of the number of positions.
                        double gap = System.Math.Sqrt(System.Math.Pow(rodOffsets[a].A - rodOffsets[c2].A, 2) + System.Math.Pow(rodOffsets[a].C - rodOffsets[c2].C, 2));
                        // Below 2.5 d is a warning, and at or below the hole diameter the holes
                        // overlap, which is a problem: with d 20 and hole 22 the limit is 50, so a
                        // gap of 40 warns and a gap of 20 is a problem.
                        if (gap < (2.5 * d) - 0.05)
                            (gap <= hole ? plan.Problems : plan.Warnings).Add(Invariant($"anchorRods.positions[{a}] and [{c2}] are {gap:0.#} mm apart, under 2.5 x the rod diameter ({2.5 * d:0.#})") + (gap <= hole ? " and the holes overlap." : "."));
                    }
            }
            else
            {
                // A pitch is checked only when that direction has more than one rod, so a single
                // row along ignores pitchAlong.
                foreach (var (value, label, n) in new[] { (rods.PitchAlong, "pitchAlong", rods.Rows), (rods.PitchAcross, "pitchAcross", rods.Columns) })
                    if (n > 1 && value < (2.5 * d) - 0.05)
                        (value <= hole ? plan.Problems : plan.Warnings).Add(Invariant($"{label} {value:0.#} is under 2.5 x the rod diameter ({2.5 * d:0.#})") + (value <= hole ? " and the holes overlap." : "."));
            }

            // Each rod is checked against the plate edges and the column, so a message names the rod.
            var absolute = new System.Collections.Generic.List<(int Row, int Column, double A, double C)>();
            // Every rod is checked separately and all of its findings are recorded; nothing stops
            // at the first problem.
            foreach (var (row, column, a, c) in rodOffsets)
            {
                // Absolute rod position in column coordinates, which the flange and web rectangles
                // below also use.
                double rodAlong = ca + a, rodAcross = cc + c;
                absolute.Add((row, column, rodAlong, rodAcross));
                // The label names the rod by its row, column and position, so messages can say
                // which rod failed.
                string at = Invariant($"anchor rod r{row}c{column} ({rodAlong:0.#} along, {rodAcross:0.#} across)");
                // Edge distance is half the plate size minus the rod's distance from the plate
                // centre: plate 500 long, offsetAlong 0 and a rod at 200 along leaves 50. A
                // negative value means the rod lies outside the plate.
                double endAlong = (along / 2) - System.Math.Abs(rodAlong - oa), endAcross = (across / 2) - System.Math.Abs(rodAcross - oc);
                foreach (var (gap, edge, plateLen, pitchName, lenName) in new[] {
                    (endAlong, rodAlong - oa > 0 ? "+along" : "-along", along, "pitchAlong", "plateLength"),
                    (endAcross, rodAcross - oc > 0 ? "+across" : "-across", across, "pitchAcross", "plateWidth") })
                {
                    // A hole reaching the edge, at gap ≤ hole/2, means the rod is off or on the
                    // plate, and the edge-distance test for that direction is skipped.
                    if (gap <= hole / 2)
                    {
                        // Negative gaps say how far past the edge the rod is; 0 up to hole/2 is
                        // reported as "on" the edge.
                        string past = gap < 0 ? Invariant($"{-gap:0.#} mm past") : "on";
                        plan.Problems.Add(Invariant($"{at} is outside the {along:0.#} x {across:0.#} base plate ({past} its {edge} edge)."));
                        continue;
                    }
                    // Tolerance is 0.05 mm below minEdge.
                    if (gap < minEdge - 0.05)
                    {
                        // The plate grows on both sides when enlarged about its centre, so twice
                        // the shortfall is suggested: minEdge 30 and a gap of 25 suggest a plate
                        // 10 mm larger.
                        string shortBy = BoltEdgeDistance.Mm(2 * BoltEdgeDistance.Shortfall(minEdge, gap));
                        plan.Problems.Add(BoltEdgeDistance.Message(at, gap, $"the base plate's {edge} edge", basis, explicitPositions
                            ? $"make the plate {shortBy} larger ({lenName}) or move the rod"
                            : $"make the plate {shortBy} larger ({lenName}) or reduce {pitchName} by {shortBy}"));
                    }
                }

                // The rod against each flange and the web of the column.
                double flangeNear = Rect(rodAlong, rodAcross, h / 2 - tf, h / 2, -b / 2, b / 2);
                // flangeNear is the +along flange and flangeFar the −along flange; each rectangle
                // spans the flange thickness along and the full flange width across.
                double flangeFar = Rect(rodAlong, rodAcross, -h / 2, -h / 2 + tf, -b / 2, b / 2);
                // The web rectangle runs between the flanges' inner faces, so it does not overlap
                // either flange.
                double web = Rect(rodAlong, rodAcross, -(h / 2 - tf), h / 2 - tf, -tw / 2, tw / 2);
                // Clearance is the smallest of the three distances and is 0 when the rod centre
                // lies inside any of them.
                double clear = System.Math.Min(web, System.Math.Min(flangeNear, flangeFar));
                // The web is named only when it gives the minimum; when a flange gives the same
                // distance, "web" still wins.
                string whatNear = clear == web ? "web" : "flange";
                string where;
                // A rod centre at or inside the section outline is a problem: the rods may pass
                // only through the plate.
                if (clear <= 0) { where = $"UNDER the column's {whatNear}"; plan.Problems.Add(at + $" is under the {col.Profile}'s {whatNear}: the rods must pass the plate only. Move the pattern (pitch or offsets)."); }
                else if (clear < hole / 2) { where = Invariant($"{clear:0.#} mm from the column's {whatNear}"); plan.Problems.Add(Invariant($"{at} is {clear:0.#} mm from the {col.Profile}'s {whatNear}: its {hole:0.#} mm hole would cut into the column. Move the pattern (pitch or offsets).")); }
                else
                {
                    // Past hole/2 the hole misses the column, but a clearance under minEdge is
                    // still a problem, worded with by(clear).
                    if (clear < minEdge - 0.05)
                        plan.Problems.Add(BoltEdgeDistance.Message(at, clear, "the " + col.Profile + "'s " + whatNear, basis, "move the rod " + by(clear) + " further from the column (pitch or offsets)"));
                    // The description places the rod outside a flange, beside the flange tips, or
                    // between the flanges, tested in that order.
                    if (System.Math.Abs(rodAlong) > h / 2)
                        where = Invariant($"outside the {(rodAlong > 0 ? "+along" : "-along")} flange, {System.Math.Abs(rodAlong) - h / 2:0.#} mm from its outer face");
                    else if (System.Math.Abs(rodAcross) > b / 2)
                        where = Invariant($"beside the flange tips, {System.Math.Abs(rodAcross) - b / 2:0.#} mm past them");
                    else
                    {
                        where = Invariant($"between the flanges, {System.Math.Abs(rodAcross) - tw / 2:0.#} mm from the web face and {h / 2 - tf - System.Math.Abs(rodAlong):0.#} mm from the nearer flange's inner face");
                        // Only rods between the flanges get the nut-access warning, below twice
                        // the rod diameter: d 20 warns under 40 mm.
                        if (clear < 2 * d)
                            plan.Warnings.Add(Invariant($"{at} sits between the flanges only {clear:0.#} mm from the column's {whatNear}: check the nut and washer can be fitted and tightened (root radius {col.R:0.#})."));
                    }
                }

                // Stored positions are rounded to 0.001 mm and edge distances and clearance to 0.1
                // mm; the rod is added even when it has problems.
                plan.Rods.Add(new PlannedRod(row, column, System.Math.Round(rodAlong, 3), System.Math.Round(rodAcross, 3), System.Math.Round(endAlong, 1), System.Math.Round(endAcross, 1), System.Math.Round(clear, 1), where));
                // ExpectedBolts keeps the unrounded positions for comparison with the rods that
                // are built.
                plan.ExpectedBolts.Add((rodAlong, rodAcross));
            }

            // --- Groups: one Tekla bolt array per distinct across pattern ------
            BuildRodGroups(plan, absolute);
            // More arrays than MaxRodGroups is a problem, but every group is still kept in
            // RodGroups.
            if (plan.RodGroups.Count > MaxRodGroups)
                plan.Problems.Add(Invariant($"This rod pattern needs {plan.RodGroups.Count} Tekla bolt arrays (rows with the same across pattern share one); at most {MaxRodGroups}. Use fewer distinct rows, or a regular grid."));
            {
                // The first group's points and spacings fill the plan's single-array fields; with
                // no rods these stay unset.
                var first = plan.RodGroups.Count > 0 ? plan.RodGroups[0] : null;
                if (first != null)
                {
                    // The first array; the full layout is RodGroups.
                    plan.BoltFirst = first.First;
                    plan.BoltSecond = first.Second;
                    plan.SpacingX.AddRange(first.SpacingX);
                    plan.SpacingY.AddRange(first.SpacingY);
                }
            }
            // Rods run along local z, normal to the plate.
            plan.BoltAxis = new Vec3(0, 0, 1);
            // The resolved bolt settings: the default cut length covers the plate, the rods
            // below and above it and the largest fit; unless given, the extra length is the
            // rods' length below the plate plus their projection above it.
            {
                // Example: a plate 30 thick, rods 400 below and 80 above gives a default cut
                // length of 30 + 400 + 80 + 50 = 560.
                plan.BoltSettings = BoltSettings.Resolve(rods.BoltOptions, HoleClearance, t + rods.Length + rods.ProjectionAbove + DefaultMaxFit);
                // The with-expression changes only ExtraLength and keeps the rest of the resolved
                // settings; a given ExtraLength is left alone.
                if (rods.BoltOptions?.ExtraLength is null)
                    plan.BoltSettings = plan.BoltSettings with { ExtraLength = rods.Length + rods.ProjectionAbove };
                // The warning appears only when this code set the extra length and some projection
                // above has been folded into it.
                if (rods.ProjectionAbove > 0 && rods.BoltOptions?.ExtraLength is null)
                    plan.Warnings.Add(Invariant($"Tekla draws a bolt's extra length on one side only (below, with the head standing in for the top nut), so the rods are drawn {rods.Length + rods.ProjectionAbove:0.#} mm below the plate: projectionAbove {rods.ProjectionAbove:0.#} counts in their LENGTH (the bolt list) but is not drawn above the plate."));
                // The layout text uses plan.Rods.Count, so a ring reports its real rod count and
                // not Rows × Columns.
                string how = rods.Layout switch
                {
                    LayoutPositions => Invariant($"{plan.Rods.Count} rod(s) at the given positions"),
                    LayoutRing => Invariant($"a ring of {plan.Rods.Count} rod(s): the perimeter of a {rods.Rows} row x {rods.Columns} column grid, pitch {rods.PitchAlong:0.#} along x {rods.PitchAcross:0.#} across, the interior left out"),
                    _ => Invariant($"{rods.Rows} row(s) along x {rods.Columns} across, pitch {rods.PitchAlong:0.#} along x {rods.PitchAcross:0.#} across"),
                };
                // One summary check covers rod size, standard, type, centre, lengths, the resolved
                // cut and extra length, and the hole.
                plan.Checks.Add(Invariant($"Anchor rods: {how}, M{d:0.#} {rods.Standard} {rods.BoltType}, ")
                                + Invariant($"pattern centre {ca:0.#} along / {cc:0.#} across from the column centre; {rods.Length:0.#} mm below the plate's underside and {rods.ProjectionAbove:0.#} mm above its top ")
                                + Invariant($"(cutLength {plan.BoltSettings.CutLength:0.#}, extraLength {plan.BoltSettings.ExtraLength:0.#}); hole {hole:0.#} mm; {basis}; the rods pass the base plate ONLY (not the column)."));
                // The per-array breakdown is added only when the pattern needs more than one
                // array.
                if (plan.RodGroups.Count > 1)
                    plan.Checks.Add(Invariant($"Tekla builds this pattern as {plan.RodGroups.Count} bolt arrays (rows with the same across pattern share one): ") +
                        string.Join("; ", plan.RodGroups.Select((g, i) => Invariant($"array {i + 1}: {g.Expected.Count} rod(s)"))) + ".");
                // Lists the rounded positions stored in plan.Rods.
                plan.Checks.Add("Rod positions: " + string.Join(", ", plan.Rods.Select(e => Invariant($"r{e.Row}c{e.Column} ({e.A:0.#}, {e.C:0.#})"))) + " (along, across from the column centre).");
                // The bolt settings describe themselves, so the text matches what was resolved.
                plan.Checks.Add(plan.BoltSettings.Describe("anchor rods"));
            }
        }

        /// <summary>Groups anchor rods into Tekla bolt arrays: rows along x that share
        ///     one across pattern form one array, ordered by their first row.</summary>
        private static void BuildRodGroups(BasePlatePlan plan,
            System.Collections.Generic.IReadOnlyList<(int Row, int Column, double A, double C)> rods)
        {
            // The rods by row (same x within 0.5 mm), then rows grouped by identical
            // across values.
            var rowsByX = new System.Collections.Generic.List<(double X, System.Collections.Generic.List<double> Ys)>();
            // Rods are taken in order of x; each joins the first row whose x is within 0.5 mm of
            // its own, measured to that row's first x.
            foreach (var eg in rods.OrderBy(e => e.A))
            {
                // FirstOrDefault on a list of tuples returns a default tuple with a null Ys when
                // no row matches, which the next line tests.
                var row = rowsByX.FirstOrDefault(r => System.Math.Abs(r.X - eg.A) <= 0.5);
                // The list in the tuple is a shared reference, so adding to row.Ys fills the
                // stored row even though the tuple itself is a copy.
                if (row.Ys is null) { row = (eg.A, new System.Collections.Generic.List<double>()); rowsByX.Add(row); }
                // Across values are collected unsorted and sorted per row below.
                row.Ys.Add(eg.C);
            }

            // Each entry pairs one sorted across pattern with the x of every row that has it.
            var byPattern = new System.Collections.Generic.List<(System.Collections.Generic.List<double> Pattern, System.Collections.Generic.List<double> Xs)>();
            foreach (var row in rowsByX)
            {
                // Sorting lets patterns be compared position by position and gives positive
                // spacings.
                var pattern = row.Ys.OrderBy(y => y).ToList();
                // Patterns match when they have the same count and every value agrees within 0.5
                // mm.
                var hit = byPattern.FirstOrDefault(g => g.Pattern.Count == pattern.Count && g.Pattern.Zip(pattern, (x, y) => System.Math.Abs(x - y) <= 0.5).All(ok => ok));
                // A row with a new pattern starts a new group; the same null-Xs test as above
                // detects a miss.
                if (hit.Xs is null) { hit = (pattern, new System.Collections.Generic.List<double>()); byPattern.Add(hit); }
                // x values enter in ascending order because the rows were built from rods sorted
                // by A.
                hit.Xs.Add(row.X);
            }

            // Ring 3×3 at pitch 100: rows −100 and +100 share [−100, 0, 100] and row 0 has [−100,
            // 100], giving two arrays: the first has gx [200] and gy [100, 100], the second has gx
            // [0] and gy [200]. Groups are ordered by their lowest row x.
            foreach (var (pattern, rows) in byPattern.OrderBy(g => g.Xs.Min()))
            {
                var rowsSorted = rows.OrderBy(x => x).ToList();
                // The array's first point sits on the first row, midway across the pattern's
                // extremes.
                double midY = (pattern.Min() + pattern.Max()) / 2;
                var first = new Vec3(rowsSorted[0], midY, plan.PlateMidZ);
                // Spacings: gaps between adjacent rows along x and adjacent rods across.
                var gx = rowsSorted.Count == 1 ? new System.Collections.Generic.List<double> { 0 } : rowsSorted.Zip(rowsSorted.Skip(1), (a, b) => b - a).ToList();
                // A single rod across gives a spacing list of [0], matching the single-row case
                // along.
                var gy = pattern.Count == 1 ? new System.Collections.Generic.List<double> { 0 } : pattern.Zip(pattern.Skip(1), (a, b) => b - a).ToList();
                // exp lists every rod this array should produce, one for each row and across
                // value.
                var exp = new System.Collections.Generic.List<(double X, double Y)>();
                foreach (double x in rowsSorted) exp.AddRange(pattern.Select(y => (x, y)));
                // The second point, DirectionStep further along x, sets the array's direction from
                // the first point.
                plan.RodGroups.Add(new PlannedRodGroup(first, new Vec3(first.X + DirectionStep, first.Y, first.Z), gx, gy, exp));
            }
        }

        /// <summary>The gussets: their outlines, their footprints on the plate, and the
        ///     checks against the plate edges, the column, each other and the anchor rods.
        ///     Wing plates are planned first and flange-tip plates last, so extensions and
        ///     ribs can refer to the plates they stand against.</summary>
        private static void PlanGussets(BasePlatePlan plan, BasePlateColumn col, BasePlateConnectionSpec spec, double hole)
        {
            // Local copies of plate and column sizes; footprints are in column coordinates like
            // the rods.
            double along = spec.PlateLength, plateWidth = spec.PlateWidth;
            double oa = spec.OffsetAlong, oc = spec.OffsetAcross;
            double h = col.H, b = col.B, tf = col.Tf, tw = col.Tw;
            double d = spec.Rods.Size;

            // number counts individual plates, not specs, across all loops, so every name is
            // unique.
            int number = 0;
            // Wing plates by their across side; flange extensions by (along side, across side).
            var extensions = new System.Collections.Generic.Dictionary<(double Side, double Across), (string Name, double OuterFace, double Height, double FlatTop)>();
            // Wings are keyed by their side, which is the across side they close (+1 or −1);
            // extensions and tips look them up by their across value.
            var wings = new System.Collections.Generic.Dictionary<double, (string Name, double Thickness)>();
            // OrderBy is stable, so wings come first, then the other positions, then flange tips,
            // each keeping spec order. Wing and extension lookups therefore find plates planned
            // earlier.
            foreach (var s in spec.Stiffeners.OrderBy(x => x.Position == Wing ? 0 : x.Position == FlangeTip ? 2 : 1))
            foreach (double side in s.Side == SideBoth ? new[] { 1.0, -1.0 } : new[] { s.Side == SidePlus ? 1.0 : -1.0 })
            foreach (double across in (s.Position == FlangeExtension || s.Position == FlangeTip) ? new[] { 1.0, -1.0 } : new[] { 0.0 })
            {
                // One spec with side "both" at flangeExtension yields four plates, side outer and
                // across inner: gusset_1_flangeExtension_plus_acrossPlus, then acrossMinus, then
                // the minus side pair as 3 and 4.
                number++;
                // Only flangeExtension and flangeTip plates carry an across suffix, since only
                // they loop over across ±1.
                string name = Invariant($"gusset_{number}_{s.Position}_{(side > 0 ? SidePlus : SideMinus)}") + (across != 0 ? (across > 0 ? "_acrossPlus" : "_acrossMinus") : string.Empty);

                // Profile points are the plate's outline in column coordinates, z measured up from
                // the plate top.
                var profile = new System.Collections.Generic.List<Vec3>();
                double reachMinAlong, reachMaxAlong, reachMinAcross, reachMaxAcross;
                double t = s.Thickness;
                string where;
                // A null stoodOn means the plate is welded to the column; otherwise it names the
                // plate it stands on.
                string stoodOn = null;
                // flangeOutside and webSide plates check the plate edge themselves; the four-edge
                // footprint loop below runs only for the other positions.
                if (s.Position == FlangeOutside)
                {
                    // Against the outer face of one flange, in the web's plane, widest at the plate top.
                    double faceAlong = side * h / 2, topAlong = faceAlong + side * s.Width;
                    // A right triangle: its base runs from the flange face outward by Width at the
                    // plate top, and its apex stands Height up on the face.
                    profile.AddRange(new[] { new Vec3(faceAlong, 0, 0), new Vec3(topAlong, 0, 0), new Vec3(faceAlong, 0, s.Height) });
                    // The footprint is Width long along the web and one thickness across, centred
                    // on the web's plane.
                    reachMinAlong = System.Math.Min(faceAlong, topAlong);
                    reachMaxAlong = System.Math.Max(faceAlong, topAlong);
                    reachMinAcross = -t / 2;
                    reachMaxAcross = t / 2;
                    // Slack is half the plate length minus the tip's distance from the plate
                    // centre: plate 500, h 300 and width 120 on the + side put the tip at 270 and
                    // 20 mm past the edge.
                    double slack = (along / 2) - System.Math.Abs(topAlong - oa);
                    if (slack < -0.05) plan.Problems.Add(Invariant($"{name}: the gusset reaches {-slack:0.#} mm past the plate's {(side > 0 ? "+along" : "-along")} edge; shorten its width or lengthen the plate."));
                    where = Invariant($"triangular gusset {s.Width:0.#} out x {s.Height:0.#} high x {t:0.#}, on the plate top against the outer face of the {(side > 0 ? "+along" : "-along")} flange, in the web's plane");
                }
                else if (s.Position == WebSide)
                {
                    // Against the web on one side, square to the web.
                    double faceAcross = side * tw / 2, topAcross = faceAcross + side * s.Width;
                    // The same triangle turned to stand on the web face and run across.
                    profile.AddRange(new[] { new Vec3(0, faceAcross, 0), new Vec3(0, topAcross, 0), new Vec3(0, faceAcross, s.Height) });
                    reachMinAlong = -t / 2;
                    reachMaxAlong = t / 2;
                    reachMinAcross = System.Math.Min(faceAcross, topAcross);
                    reachMaxAcross = System.Math.Max(faceAcross, topAcross);
                    // Outstand is the flange overhang beyond the web face; a wider plate pokes
                    // past the flange tips, which is only a warning.
                    double beyond = (b - tw) / 2;
                    if (s.Width > beyond + 0.05) plan.Warnings.Add(Invariant($"{name}: {s.Width:0.#} wide is more than the flange outstand ({beyond:0.#}); it will stick out past the flange tips."));
                    // A width inside the root radius is also only a warning.
                    if (s.Width < col.R + 0.05) plan.Warnings.Add(Invariant($"{name}: {s.Width:0.#} wide is within the root radius ({col.R:0.#}); the plate may not reach the web face flat."));
                    // The edge test across uses the plate's across offset.
                    double slack = (plateWidth / 2) - System.Math.Abs(topAcross - oc);
                    if (slack < -0.05) plan.Problems.Add(Invariant($"{name}: the gusset reaches {-slack:0.#} mm past the plate's {(side > 0 ? "+across" : "-across")} edge; shorten its width or widen the plate."));
                    where = Invariant($"triangular gusset {s.Width:0.#} out x {s.Height:0.#} high x {t:0.#}, on the plate top against the web on its {(side > 0 ? "+across" : "-across")} side, square to the web");
                }
                else
                {
                    // An optional top corner clip: a straight cut at the outer end of the top edge.
                    double cut = System.Math.Min(s.Chamfer, System.Math.Min(s.Width, s.Height));
                    // The chamfer must be at least 0.05 mm smaller than both the width and the
                    // height; otherwise it is a problem and the cut is dropped, so the plate is
                    // outlined unclipped.
                    if (s.Chamfer >= System.Math.Min(s.Width, s.Height) - 0.05)
                    { plan.Problems.Add(Invariant($"{name}: chamfer {s.Chamfer:0.#} must be smaller than the plate's width ({s.Width:0.#}) and height ({s.Height:0.#}).")); cut = 0; }
                    // The remaining positions are rectangles with an optional clip, checked below
                    // against all four plate edges.
                    if (s.Position == Wing)
                    {
                        // A wing plate: one rectangle against both flange tips on one side,
                        // its width the plate's length along the web.
                        double wingAcross = side * (b / 2 + t / 2);
                        // A wing is centred on the column centre along, not on the plate offset,
                        // so its overhang past each flange's outer face is (Width − h)/2.
                        double wingFar = -s.Width / 2, wingNear = s.Width / 2;
                        // Clipping removes both top corners, giving six points; unclipped it has
                        // four.
                        if (cut > 0)
                            profile.AddRange(new[] { new Vec3(wingFar, wingAcross, 0), new Vec3(wingNear, wingAcross, 0), new Vec3(wingNear, wingAcross, s.Height - cut), new Vec3(wingNear - cut, wingAcross, s.Height), new Vec3(wingFar + cut, wingAcross, s.Height), new Vec3(wingFar, wingAcross, s.Height - cut) });
                        else
                            profile.AddRange(new[] { new Vec3(wingFar, wingAcross, 0), new Vec3(wingNear, wingAcross, 0), new Vec3(wingNear, wingAcross, s.Height), new Vec3(wingFar, wingAcross, s.Height) });
                        // The footprint runs along the wing's width and across from the flange
                        // tips out by one thickness.
                        reachMinAlong = wingFar;
                        reachMaxAlong = wingNear;
                        reachMinAcross = System.Math.Min(side * b / 2, side * (b / 2 + t));
                        reachMaxAcross = System.Math.Max(side * b / 2, side * (b / 2 + t));
                        // A wing narrower than the section depth cannot reach both flanges, so it
                        // is a problem.
                        if (s.Width < h - 0.05) plan.Problems.Add(Invariant($"{name}: a wing plate closes the section across both flange tips, so its width (its length along the web, {s.Width:0.#}) must be at least the {col.Profile}'s depth ({h:0.#}); use flangeTip for a rib at single tips."));
                        // A later wing on the same side replaces this entry, so extensions and
                        // tips see only the last one.
                        wings[side] = (name, t);
                        where = Invariant($"wing plate {s.Width:0.#} long along the web x {s.Height:0.#} high x {t:0.#}, against both flange tips on the {(side > 0 ? "+across" : "-across")} side, ")
                                + Invariant($"{System.Math.Max(0, s.Width - h) / 2:0.#} mm past each flange's outer face") + (cut > 0 ? Invariant($", top corners clipped {cut:0.#}") : string.Empty);
                    }
                    else if (s.Position == FlangeExtension)
                    {
                        // A plate in the flange's plane, out past the flange tip, butted
                        // against a wing plate's outer face when there is one.
                        double flangeAlong = side * (h / 2 - tf / 2);
                        // With a wing on this across side, the extension starts at the wing's
                        // outer face, not at the flange tip.
                        bool onWing = wings.TryGetValue(across, out var wing);
                        // Example: flange width 300, wing 15 thick and width 100 put the inner
                        // edge at 165 and the outer edge at 265 across.
                        double acrossFrom = onWing ? b / 2 + wing.Thickness : b / 2;
                        double innerAcross = across * acrossFrom;
                        double outerAcross = across * (acrossFrom + s.Width);
                        // An extension on a wing is welded to the wing rather than the column.
                        stoodOn = onWing ? wing.Name : null;
                        // Only the outer top corner is clipped, so this profile has five points.
                        if (cut > 0)
                            profile.AddRange(new[] { new Vec3(flangeAlong, innerAcross, 0), new Vec3(flangeAlong, outerAcross, 0), new Vec3(flangeAlong, outerAcross, s.Height - cut), new Vec3(flangeAlong, outerAcross - across * cut, s.Height), new Vec3(flangeAlong, innerAcross, s.Height) });
                        else
                            profile.AddRange(new[] { new Vec3(flangeAlong, innerAcross, 0), new Vec3(flangeAlong, outerAcross, 0), new Vec3(flangeAlong, outerAcross, s.Height), new Vec3(flangeAlong, innerAcross, s.Height) });
                        // The extension's thickness is centred on the flange's mid-plane along.
                        reachMinAlong = flangeAlong - t / 2;
                        reachMaxAlong = flangeAlong + t / 2;
                        reachMinAcross = System.Math.Min(innerAcross, outerAcross);
                        reachMaxAcross = System.Math.Max(innerAcross, outerAcross);
                        // An extension thicker than the flange is only a warning.
                        if (t > tf + 0.05)
                            plan.Warnings.Add(Invariant($"{name}: {t:0.#} thick is more than the flange ({tf:0.#}); it stands out past the flange's faces."));
                        // Stores the extension's face away from the column, its height and its
                        // flat top measured from the tip: with a 15 mm wing, width 100 and cut 20,
                        // the flat top is 15 + 100 − 20 = 95. A rib at this tip checks against
                        // these values.
                        extensions[(side, across)] = (name, flangeAlong + side * t / 2, s.Height, acrossFrom - b / 2 + s.Width - cut);
                        where = Invariant($"flange-line extension {s.Width:0.#} out past the {(across > 0 ? "+across" : "-across")} tip of the {(side > 0 ? "+along" : "-along")} flange x {s.Height:0.#} high x {t:0.#}") + (cut > 0 ? Invariant($", outer top corner clipped {cut:0.#}") : string.Empty)
                                + (onWing ? Invariant($", in the flange's plane, butted against the wing plate's outer face ({acrossFrom:0.#} from the column centre)") : ", in the flange's plane, butted against the tip");
                    }
                    else if (s.Offset > 0)
                    {
                        // A rib at a flange tip, offset from the tip, standing on a
                        // flange extension plate's outer face.
                        bool onExtension = extensions.TryGetValue((side, across), out var extension);
                        // The rib's mid-plane lies Offset plus half its thickness beyond the
                        // flange tip.
                        double ribAcross = across * (b / 2 + s.Offset + t / 2);
                        // A rib whose offset is less than the wing thickness would sit inside the
                        // wing, so it is a problem.
                        if (wings.TryGetValue(across, out var wingAtTip) && s.Offset < wingAtTip.Thickness - 0.05)
                            plan.Problems.Add(Invariant($"{name}: offset {s.Offset:0.#} puts the rib inside the wing plate on that side ({wingAtTip.Thickness:0.#} thick); measure offset from the flange tip, past the wing plate."));
                        // Without an extension the rib is drawn from the flange's outer face, and
                        // a problem is recorded below.
                        double ribFrom = onExtension ? extension.OuterFace : side * (h / 2);
                        // The rib's outer end is Width past the flange's outer face, wherever it
                        // starts.
                        double ribTo = side * (h / 2 + s.Width);
                        // Only the first failing condition in this chain is reported: no
                        // extension, then too narrow, then overhanging the extension.
                        if (!onExtension)
                            plan.Problems.Add(name + ": offset puts the rib on a flangeExtension plate, but none covers the " + (side > 0 ? "+along" : "-along") + " flange's " + (across > 0 ? "+across" : "-across") + " tip.");
                        else if ((ribTo - ribFrom) * side <= 0.05)
                            plan.Problems.Add(Invariant($"{name}: width {s.Width:0.#} does not reach out past the extension plate's outer face (at along {ribFrom:0.#}); make it wider."));
                        else if (s.Height > extension.Height + 0.05 || s.Offset + t > extension.FlatTop + 0.05)
                            plan.Warnings.Add(Invariant($"{name}: {s.Height:0.#} high at {s.Offset:0.#} to {s.Offset + t:0.#} mm from the tip, but the extension plate it stands on is {extension.Height:0.#} high with a flat top {extension.FlatTop:0.#} mm out from the tip: part of the rib stands off it."));
                        // The clip moves back toward the column by the cut, multiplied by side so
                        // it works on both flanges.
                        if (cut > 0)
                            profile.AddRange(new[] { new Vec3(ribFrom, ribAcross, 0), new Vec3(ribTo, ribAcross, 0), new Vec3(ribTo, ribAcross, s.Height - cut), new Vec3(ribTo - side * cut, ribAcross, s.Height), new Vec3(ribFrom, ribAcross, s.Height) });
                        else
                            profile.AddRange(new[] { new Vec3(ribFrom, ribAcross, 0), new Vec3(ribTo, ribAcross, 0), new Vec3(ribTo, ribAcross, s.Height), new Vec3(ribFrom, ribAcross, s.Height) });
                        // The footprint runs along from start to end and across by the rib's
                        // thickness, starting at Offset past the tip.
                        reachMinAlong = System.Math.Min(ribFrom, ribTo);
                        reachMaxAlong = System.Math.Max(ribFrom, ribTo);
                        reachMinAcross = System.Math.Min(across * (b / 2 + s.Offset), across * (b / 2 + s.Offset + t));
                        reachMaxAcross = System.Math.Max(across * (b / 2 + s.Offset), across * (b / 2 + s.Offset + t));
                        // The rib is welded to the extension it stands on, when there is one.
                        stoodOn = onExtension ? extension.Name : null;
                        where = Invariant($"flange-tip rib {s.Width:0.#} out past the outer face of the {(side > 0 ? "+along" : "-along")} flange x {s.Height:0.#} high x {t:0.#}") + (cut > 0 ? Invariant($", outer top corner clipped {cut:0.#}") : string.Empty)
                                + Invariant($", standing on the outer face of the extension plate {s.Offset:0.#} mm from the {(across > 0 ? "+across" : "-across")} tip");
                    }
                    else
                    {
                        // A plate against a flange tip, reaching out past the flange's outer face.
                        double faceAcross = across * (b / 2 + t / 2);
                        // A zero-offset plate runs from the flange's inner face out to Width past
                        // its outer face, flat against the tip.
                        double tipFar = side * (h / 2 - tf), tipNear = side * (h / 2 + s.Width);
                        // The same single-corner clip as the rib, oriented by side.
                        if (cut > 0)
                            profile.AddRange(new[] { new Vec3(tipFar, faceAcross, 0), new Vec3(tipNear, faceAcross, 0), new Vec3(tipNear, faceAcross, s.Height - cut), new Vec3(tipNear - side * cut, faceAcross, s.Height), new Vec3(tipFar, faceAcross, s.Height) });
                        else
                            profile.AddRange(new[] { new Vec3(tipFar, faceAcross, 0), new Vec3(tipNear, faceAcross, 0), new Vec3(tipNear, faceAcross, s.Height), new Vec3(tipFar, faceAcross, s.Height) });
                        // The footprint lies along the flange tip and reaches one thickness
                        // outward across from it.
                        reachMinAlong = System.Math.Min(tipFar, tipNear);
                        reachMaxAlong = System.Math.Max(tipFar, tipNear);
                        reachMinAcross = System.Math.Min(across * b / 2, across * (b / 2 + t));
                        reachMaxAcross = System.Math.Max(across * b / 2, across * (b / 2 + t));
                        // A wing on this across side, or an extension at this same flange tip,
                        // already occupies the tip, and either clash is a problem.
                        if (wings.ContainsKey(across))
                            plan.Problems.Add(name + ": stands against a flange tip the wing plate already closes (" + (across > 0 ? "+across" : "-across") + " side); leave the rib out, or give offset to stand it on a flangeExtension plate past the wing plate.");
                        else if (extensions.ContainsKey((side, across)))
                            plan.Problems.Add(name + ": stands against the same flange tip as the flangeExtension plate and would run into it; give offset (the rib's distance from the tip) to stand it on the extension plate's outer face, or use position " + Wing + " for one plate across both flange tips (width = its length along the web) with the extension plates continuing past it.");
                        where = Invariant($"flange-tip plate {s.Width:0.#} out past the outer face of the {(side > 0 ? "+along" : "-along")} flange x {s.Height:0.#} high x {t:0.#}") + (cut > 0 ? Invariant($", outer top corner clipped {cut:0.#}") : string.Empty) + ", standing against the " + (across > 0 ? "+across" : "-across") + " flange tip";
                    }

                    // The plate's footprint against each edge of the base plate.
                    foreach (var (overshoot, edge, plateLen) in new[] {
                        (reachMaxAlong - (oa + along / 2), "+along", "plateLength"),
                        ((oa - along / 2) - reachMinAlong, "-along", "plateLength"),
                        (reachMaxAcross - (oc + plateWidth / 2), "+across", "plateWidth"),
                        ((oc - plateWidth / 2) - reachMinAcross, "-across", "plateWidth") })
                    {
                        // Overshoot is how far the footprint passes each plate edge, measured from
                        // the offset plate: reach 270 against a plate 500 long centred at 0 gives
                        // 20 mm.
                        if (overshoot > 0.05)
                            plan.Problems.Add(Invariant($"{name}: the plate reaches {overshoot:0.#} mm past the base plate's {edge} edge; shorten it (width) or enlarge the base plate ({plateLen})."));
                    }
                }

                // The plate's footprint against every anchor rod.
                foreach (var eg in plan.Rods)
                {
                    // Every plate, whatever its position, is checked against every planned rod
                    // using its rectangular footprint.
                    double clear = Rect(eg.A, eg.C, reachMinAlong, reachMaxAlong, reachMinAcross, reachMaxAcross);
                    // d 20 and hole 22: a clearance under 11 is a problem, and under 30 it is a
                    // warning about nut access.
                    if (clear < hole / 2)
                        plan.Problems.Add(Invariant($"{name} stands on anchor rod r{eg.Row}c{eg.Column} ({eg.A:0.#}, {eg.C:0.#}): move the plate or the rod pattern."));
                    else if (clear < 1.5 * d)
                        plan.Warnings.Add(Invariant($"{name} is {clear:0.#} mm from anchor rod r{eg.Row}c{eg.Column}; check the nut can be fitted."));
                }

                // The gusset is recorded even when it has problems, along with its footprint and
                // the plate it stands on.
                plan.Gussets.Add(new PlannedGusset(name, s.Position, side, t, profile, reachMinAlong, reachMaxAlong, reachMinAcross, reachMaxAcross, stoodOn));
                // Underscores in the name are replaced with spaces in the check text.
                plan.Checks.Add(name + ": " + where + "; welded to " + (stoodOn is null ? "the column" : "the " + stoodOn.Replace('_', ' ')) + " and to the plate.");
            }
        }

        /// <summary>The distance from a point to an axis-aligned rectangle in the plate's
        ///     plane; 0 inside.</summary>
        private static double Rect(double a, double c, double aMin, double aMax, double cMin, double cMax)
        {
            // Along distance is 0 inside [aMin, aMax] and otherwise the gap to the nearer end.
            double da = System.Math.Max(0, System.Math.Max(aMin - a, a - aMax));
            // Across distance is found the same way.
            double dc = System.Math.Max(0, System.Math.Max(cMin - c, c - cMax));
            // Combined as a straight line: point (10, 50) against a rectangle [0, 5] × [0, 40]
            // gives √(5² + 10²) ≈ 11.18. Inside or on the border it is 0, so the result is never
            // negative.
            return System.Math.Sqrt((da * da) + (dc * dc));
        }

        /// <summary>The distance from a value to an interval: 0 inside.</summary>
        private static double Segment(double x, double min, double max) => System.Math.Max(0, System.Math.Max(min - x, x - max));

        // Formats with the invariant culture, never the host's.
        private static string Invariant(System.FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The gusset positions that may be given.</summary>
        public static readonly string[] Positions = new[] { FlangeOutside, WebSide, FlangeExtension, FlangeTip, Wing };

        /// <summary>The gusset sides that may be given.</summary>
        public static readonly string[] Sides = new[] { SideBoth, SidePlus, SideMinus };

        /// <summary>The anchor rod layouts that may be given.</summary>
        public static readonly string[] Layouts = new[] { LayoutGrid, LayoutRing, LayoutPositions };
    }
}

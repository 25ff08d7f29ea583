/*
 * Turns two member sections and a connection spec into a splice plan: cover plates given as corner
 * outlines, bolt groups with positions, edge-distance records, and lists of problems, warnings and
 * checks. Plan checks the profiles and the end gap and picks the larger section as the reference.
 * It then hands the flange and web parts to PlanFlanges and PlanWeb, which both append to the same
 * SplicePlan lists. Coordinates are local to the splice: X runs along the members from the gap
 * centre, Y is height from the axis and Z is across from the web centre. Layout, EdgesAlong, Edge
 * and Pitch are shared by both parts to place bolts and to check spacing and edge distances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    internal static class SplicePlanner
    {
        public const double DefaultGap = 10.0;
        public const double DefaultMaxGap = 100.0;
        public const double DefaultMaxFit = 50.0;
        public const double HoleClearance = 2.0;
        /// <summary>
        /// Largest height difference, in mm, between different profiles that Plan still splices; a
        /// larger step is recorded as a problem.
        /// </summary>
        public const double MaxHeightStep = 10.0;

        private const double Margin = 5.0;
        /// <summary>
        /// Distance from First to Second in every bolt group; these two points only set the group's
        /// direction along X.
        /// </summary>
        private const double DirectionStep = 100.0;

        /// <summary>Nominal hole diameter under the default tolerance.</summary>
        internal static double HoleOf(double size, BoltOptionsDto options)
        {
            // The hole follows from the bolt size and the tolerance in the resolved bolt settings;
            // flange and web planning both take their edge-distance minimum from this value.
            return BoltEdgeDistance.Hole(size, BoltSettings.Resolve(options, 2.0, 100.0).Tolerance);
        }

        /// <summary>
        /// Builds the whole plan; bad input is recorded as problems rather than thrown, and
        /// planning goes on after them, so the caller gets every finding at once.
        /// </summary>
        public static SplicePlan Plan(SpliceJoint j, SpliceConnectionSpec spec)
        {
            SplicePlan plan = new SplicePlan(j);
            SpliceSection first = j.First;
            SpliceSection second = j.Second;
            // Plates take the larger member's dimensions, so the small member's flanges and
            // web sit on a step in the splice.
            bool same = string.Equals(first.Profile, second.Profile, StringComparison.OrdinalIgnoreCase);
            // Different profiles need the spec flag, and even then the heights may differ by at
            // most MaxHeightStep. An accepted mismatch only adds a warning naming the open steps;
            // heights 300 and 294, for example, leave 3 mm at each flange face.
            if (!same)
            {
                if (!spec.AllowDifferentProfiles)
                {
                    plan.Problems.Add("the members have different profiles (" + first.Profile + " and " + second.Profile
                        + "); a splice joins equal sections. Pass allowDifferentProfiles=true to splice them anyway "
                        + "(the cover plates then follow the larger section).");
                }
                else if (Math.Abs(first.H - second.H) > MaxHeightStep)
                {
                    plan.Problems.Add(Invariant($"the members' heights differ by {Math.Abs(first.H - second.H):0.#} mm ({first.Profile} {first.H:0.#}, {second.Profile} {second.H:0.#}); this tool splices sections at most ")
                        + Invariant($"{MaxHeightStep:0} mm apart in height (a larger step needs packs or a transition piece designed by hand)."));
                }
                else
                {
                    plan.Warnings.Add(Invariant($"WARNING: different profiles ({first.Profile} h {first.H:0.#} b {first.B:0.#} tf {first.Tf:0.#} tw {first.Tw:0.#}; ")
                        + Invariant($"{second.Profile} h {second.H:0.#} b {second.B:0.#} tf {second.Tf:0.#} tw {second.Tw:0.#}). ")
                        + Invariant($"The cover plates follow the larger section: steps of {Math.Abs(first.H - second.H) / 2.0:0.#} mm at each flange face and ")
                        + Invariant($"{Math.Abs(first.Tw - second.Tw) / 2.0:0.#} mm at each web face are left open; packing plates are NOT modelled. Check the design."));
                }
            }
            // The larger section sets the plates (height, then flange width).
            SpliceSection reference = first.H > second.H || Math.Abs(first.H - second.H) < 1e-9 && first.B >= second.B
                ? first : second;

            double gap = spec.Gap;
            plan.Gap = gap;
            // Fit is how far each end moves when both are re-cut symmetrically about their
            // midpoint. With ends 4 mm apart and a 10 mm gap, Fit is 3 and each end is shortened
            // by 3; with ends 16 mm apart it is -3 and each end is extended by 3.
            plan.Fit = (gap - j.CurrentGap) / 2.0;
            // A negative CurrentGap means the ends overlap, so both overlap and gap are limited by
            // MaxGap. Only when the ends are close enough is the movement per end checked against
            // MaxFit; the 1e-6 lets values equal to a limit pass.
            if (Math.Abs(j.CurrentGap) > spec.MaxGap + 1e-6)
            {
                plan.Problems.Add(Invariant($"the members' ends are {j.CurrentGap:0.#} mm apart ({(j.CurrentGap < 0 ? "overlapping" : "a gap")}), more than maxGap {spec.MaxGap:0.#}: ")
                    + "they do not meet end to end. Select two members that meet, or raise maxGap.");
            }
            else if (Math.Abs(plan.Fit) > spec.MaxFit + 1e-6)
            {
                plan.Problems.Add(Invariant($"the ends {(j.CurrentGap < 0 ? "overlap by" : "are")} {Math.Abs(j.CurrentGap):0.#} mm{(j.CurrentGap < 0 ? string.Empty : " apart")}; fitting them {gap:0.#} mm apart about their midpoint moves each end {Math.Abs(plan.Fit):0.#} mm, ")
                    + Invariant($"more than maxFit {spec.MaxFit:0.#}. A splice does not reposition members: move or trim them first, or raise maxFit."));
            }
            plan.Checks.Add(Invariant($"Fittings: both ends cut square to the axis {gap:0.#} mm apart, centred on the midpoint between the as-built ends (now {j.CurrentGap:0.#} mm apart); ")
                + Invariant($"each end is {(plan.Fit >= 0.0 ? "shortened" : "extended")} by {Math.Abs(plan.Fit):0.#} mm."));
            // A small gap is allowed and only warned about; 3 mm is the threshold used here.
            if (gap < 3.0)
            {
                plan.Warnings.Add(Invariant($"gap {gap:0.#} mm leaves almost no erection clearance between the two ends."));
            }

            // A null flange or web spec leaves that part out entirely, so either part can be
            // planned on its own.
            SpliceFlangeSpec flange = spec.Flange;
            if (flange != null) PlanFlanges(plan, j, spec, flange, reference, same);

            SpliceWebSpec web = spec.Web;
            if (web != null) PlanWeb(plan, j, spec, web, reference);

            // Every plan ends with this check, whether or not flanges or a web were planned.
            plan.Checks.Add("All bolts are SITE bolts and nothing is welded, so no plate joins a member's assembly (each plate is an assembly of its own, shipped loose). Use obdedor_add_to_assembly if the plates are to be shop-bolted to one member.");
            // When top and bottom flanges are both planned they share the subject "each flange",
            // so their edge messages are word for word the same. Distinct keeps one of each, while
            // Edges still holds a record for every group.
            List<string> unique = plan.Problems.Distinct(StringComparer.Ordinal).ToList();
            plan.Problems.Clear();
            plan.Problems.AddRange(unique);
            return plan;
        }

        /// <summary>
        /// Adds an outer cover plate on each chosen flange, optional inner plates on either side of
        /// the web, and bolt groups for each member, split by web side when there are inner plates,
        /// with their edge and spacing checks. The outer plate follows the reference section, while
        /// the room for inner plates is limited by the narrower flange and the larger root zone of
        /// the two members.
        /// </summary>
        private static void PlanFlanges(SplicePlan plan, SpliceJoint j, SpliceConnectionSpec spec,
                                        SpliceFlangeSpec f, SpliceSection reference, bool same)
        {
            SpliceSection A = j.First;
            SpliceSection B = j.Second;
            double H = reference.H;
            double T = f.Thickness;            // outer cover plate
            double L = f.Length;
            double size = f.Size;
            double gap = spec.Gap;
            // The hole, the minimum edge distance and the text stating its basis are computed once
            // and reused by every edge check below.
            double hole = HoleOf(size, f.BoltOptions);
            double minimum = BoltEdgeDistance.Minimum(hole);
            string basis = BoltEdgeDistance.Basis(minimum, hole, size);

            // The default width is the reference flange less 10 mm. A plate wider than that flange
            // is a problem; with different profiles, one that only overhangs the narrower flange
            // is a warning. The 0.5 mm allows for rounding.
            double W = f.Width ?? (reference.B - 10.0);
            if (W > reference.B + 0.5)
            {
                plan.Problems.Add(Invariant($"the outer flange plate ({W:0.#} wide) is wider than the {reference.Profile}'s {reference.B:0.#} mm flange; make it at most {reference.B:0.#}."));
            }
            else if (!same && W > Math.Min(A.B, B.B) + 0.5)
            {
                plan.Warnings.Add(Invariant($"The outer flange plate ({W:0.#} wide) overhangs the narrower flange ({Math.Min(A.B, B.B):0.#} mm)."));
            }

            // The inner plates sit in the flange outstand between the root radius and the flange tip.
            double rootRadius = Math.Max(A.Tw / 2.0 + A.R, B.Tw / 2.0 + B.R);
            double tipRadius = Math.Min(A.B, B.B) / 2.0;
            double T2 = f.InnerThickness;
            double W2 = 0.0;
            double innerFrom = 0.0;
            double innerTo = 0.0;
            // Inner plates default to the outer plate's length.
            double L2 = f.InnerLength ?? L;
            if (f.HasInner)
            {
                // Example: flanges 200 wide with tw 10 and r 18 give a root at 23 and a tip at 100
                // from the web centre. That makes clear 77 and the default inner width 67, so the
                // plates run from 28 to 95 about their middle at 61.5.
                double clear = tipRadius - rootRadius;
                W2 = f.InnerWidth ?? (clear - 10.0);
                // Both kinds of width problem still set the extents below; the plates themselves
                // are added later only when W2 is positive.
                if (W2 <= 0.0)
                {
                    plan.Problems.Add(Invariant($"there is no room for inner flange plates: the clear flange outstand between the root radius and the tip is {clear:0.#} mm."));
                }
                else if (W2 > clear + 0.05)
                {
                    plan.Problems.Add(Invariant($"the inner flange plates ({W2:0.#} wide) are wider than the clear flange outstand ({clear:0.#} mm between the root radius at {rootRadius:0.#} ")
                        + Invariant($"and the flange tip at {tipRadius:0.#} from the web centre): make them at most {clear:0.#} (default {clear - 10:0.#})."));
                }
                // The inner plates are centred on the clear outstand.
                double middle = (rootRadius + tipRadius) / 2.0;
                innerFrom = middle - W2 / 2.0;
                innerTo = middle + W2 / 2.0;
            }

            IReadOnlyList<double> lines = f.Lines;
            // A nut beside the web needs the bolt line at least the root zone plus 0.6 holes from
            // the web centre. With a 22 mm hole and a root at 23 that is 36.2, so the gauge must
            // be at least 72.4. Lines are signed offsets, so both sides are tested by absolute
            // value.
            double needed = rootRadius + 0.6 * hole;
            List<double> tooClose = lines.Where(s => Math.Abs(s) < needed - 0.05).ToList();
            if (tooClose.Count > 0)
            {
                double nearest = tooClose.Min(s => Math.Abs(s));
                plan.Problems.Add(Invariant($"flange bolt line {nearest:0.#} mm from the web centre is too close to the web: a nut needs at least {needed:0.#} mm ")
                    + Invariant($"(tw/2 + r {rootRadius:0.#} + 0.6 x {hole:0.#} mm hole): widen the gauge to at least {2.0 * needed:0.#} mm."));
            }
            // With inner plates every line must land on them; the 0.05 mm tolerance lets a line
            // lying on a plate edge pass.
            if (f.HasInner && lines.Any(s => Math.Abs(s) < innerFrom - 0.05 || Math.Abs(s) > innerTo + 0.05))
            {
                plan.Problems.Add(Invariant($"a flange bolt line misses the inner plates, which run from {innerFrom:0.#} to {innerTo:0.#} mm from the web centre (lines at ")
                    + string.Join(", ", lines.Select(F)) + "); change the gauge or the inner plates' width.");
            }

            // When both members share one row list it is checked only once, which avoids doubled
            // messages.
            Pitch(plan, f.RowsFirst, "flange bolt rows (first member)", size, hole);
            if (!ReferenceEquals(f.RowsFirst, f.RowsSecond))
            {
                Pitch(plan, f.RowsSecond, "flange bolt rows (second member)", size, hole);
            }
            Pitch(plan, lines, "flange bolt lines", size, hole);

            // Sign +1 puts a flange's plates above the axis and -1 below, so the same formulas
            // mirror for the bottom flange.
            List<(string Name, double Sign)> flanges = new List<(string, double)>();
            if (f.Top) flanges.Add(("top", 1));
            if (f.Bottom) flanges.Add(("bottom", -1));

            // innerZ is the distance from the axis to the underside of the reference flange, where
            // the inner plates sit.
            double innerZ = H / 2.0 - reference.Tf;
            foreach ((string at, double sign) in flanges)
            {
                string outer = at + "-flange-outer";
                // The outer plate's mid-plane lies half its thickness beyond the flange's outer
                // face.
                double faceOuter = sign * (H / 2.0 + T / 2.0);
                plan.Plates.Add(new SplicePlannedPlate(outer, "flange-outer", T,
                    Rectangle(L, faceOuter, W)));

                // Maps a web side (+1 or -1) to that side's inner plate name, so each bolt group
                // can list the plates it passes through.
                Dictionary<int, string> inner = new Dictionary<int, string>();
                if (f.HasInner && W2 > 0.0)
                {
                    // Inner plates hang from the flange underside, so their mid-plane lies half
                    // their own thickness below innerZ.
                    double innerFace = sign * (innerZ - T2 / 2.0);
                    foreach (int side in new[] { +1, -1 })
                    {
                        string name = at + "-flange-inner-" + (side > 0 ? "plus" : "minus");
                        inner[side] = name;
                        // The side factor mirrors the extents to the minus side of the web; Min
                        // and Max keep the corner order the same on both sides.
                        double aInner = side * innerFrom;
                        double bInner = side * innerTo;
                        plan.Plates.Add(new SplicePlannedPlate(name, "flange-inner", T2,
                            new[]
                            {
                                new Vec3(-L2 / 2.0, innerFace, Math.Min(aInner, bInner)),
                                new Vec3(L2 / 2.0, innerFace, Math.Min(aInner, bInner)),
                                new Vec3(L2 / 2.0, innerFace, Math.Max(aInner, bInner)),
                                new Vec3(-L2 / 2.0, innerFace, Math.Max(aInner, bInner))
                            }));
                    }
                }

                // Bolts pass through the stack from the outer face of the cover plate to the
                // underside of the flange, or of the inner plates where there are any.
                double partMid = sign * (H / 2.0 + T);
                // partMid holds the cover plate's outer face. Example: H 400, T 15, Tf 20 and T2
                // 12 give an outer face at 215 and an underside at 168, so the grip is centred at
                // 191.5 and is 47 mm thick.
                double packUnderside = sign * (innerZ - (f.HasInner ? T2 : 0.0));
                double packMid = (partMid + packUnderside) / 2.0;
                double packThickness = T + reference.Tf + (f.HasInner ? T2 : 0.0);
                // The bolt axis points from the cover plate towards the member's centre: down for
                // the top flange and up for the bottom one.
                Vec3 axis = new Vec3(0, -sign, 0);

                // The two members' bolt rows share the flange lines on either side of the gap.
                foreach ((string character, double dir, IReadOnlyList<double> rows, SpliceSection member) in new[]
                {
                    ("first", -1.0, f.RowsFirst, A),
                    ("second", +1.0, f.RowsSecond, B)
                })
                {
                    // with inner plates, the lines on each side of the web also go through that side's inner plate.
                    var groups = !f.HasInner
                        ? new List<(string Tag, List<double> Lines, int Side)> { ("", lines.ToList(), 0) }
                        : new List<(string, List<double>, int)>
                        {
                            ("-plus", lines.Where(s => s > 0).ToList(), +1),
                            ("-minus", lines.Where(s => s < 0).ToList(), -1)
                        }.Where(g => g.Item2.Count > 0).ToList();
                    // With inner plates, a line at zero offset falls in neither side group and is
                    // dropped, and a side with no lines makes no group. Without inner plates, one
                    // group carries every line with side 0.
                    foreach ((string tag, List<double> gLines, int side) in groups)
                    {
                        // Groups for the first member are laid out towards negative X and those
                        // for the second towards positive X. Names combine flange, member and
                        // side, for example top-flange-first-plus.
                        SplicePlannedBolts output = new SplicePlannedBolts
                        {
                            Name = at + "-flange-" + character + tag,
                            Member = character,
                            Axis = axis,
                            Pack = packThickness,
                            Size = size,
                            Standard = f.Standard,
                            Options = f.BoltOptions,
                            CheckV = new Vec3(1, 0, 0),
                            CheckS = new Vec3(0, 0, 1)
                        };
                        output.Plates.Add(outer);
                        // Side 0 has no inner plate, so a group without inner plates lists only
                        // the outer cover plate.
                        if (side != 0 && inner.TryGetValue(side, out string innerPlate))
                        {
                            output.Plates.Add(innerPlate);
                        }
                        Layout(output, dir, rows, gLines, packMid, true);
                        plan.Bolts.Add(output);

                        // When both flanges are planned the subject reads "each flange", so the
                        // top and bottom messages coincide and are collapsed at the end of Plan.
                        string subject = (f.Top && f.Bottom ? "each" : at) + " flange, " + character + " member (" + member.Profile + ")";
                        // The outer plate check passes the gap, so the bolt nearest the gap is
                        // also checked against the member's cut end. The inner plate check passes
                        // null because those same rows have already been checked against the cut
                        // end.
                        EdgesAlong(plan, output.Name, subject, rows, L, "the outer cover plate's end", "flangePlates.length", gap, hole, minimum, basis,
                            "flangePlates.boltRows");
                        if (f.HasInner && W2 > 0.0)
                        {
                            EdgesAlong(plan, output.Name, subject, rows, L2, "the inner plate's end", "flangePlates.inner.length", null, hole, minimum, basis,
                                "flangePlates.boltRows");
                            // Smallest distance from any line in this side's group to either long
                            // edge of the inner plate; a line outside the plate gives a negative
                            // value and fails.
                            double innerEdge = gLines.Min(s => Math.Min(Math.Abs(s) - innerFrom, innerTo - Math.Abs(s)));
                            Edge(plan, output.Name, Invariant($"{subject}, a bolt line"), "the inner plate's long edge",
                                innerEdge, minimum, basis, "move the line (gauge) or change the inner plates' width");
                        }
                        // Only the outermost line governs the cover plate's side edge and the
                        // member's flange tip, and each is checked against its own half-width.
                        double across = gLines.Max(s => Math.Abs(s));
                        Edge(plan, output.Name, Invariant($"{subject}, bolt line {across:0.#} from the web centre"), "the outer cover plate's side edge",
                            W / 2.0 - across, minimum, basis,
                            Invariant($"widen the plate (flangePlates.width) by {Twice(minimum, W / 2.0 - across)} or reduce the gauge"));
                        Edge(plan, output.Name, Invariant($"{subject}, bolt line {across:0.#} from the web centre"), "the " + member.Profile + "'s flange tip",
                            member.B / 2.0 - across, minimum, basis, "reduce the gauge");
                    }
                }
            }

            // The summary wording follows the top and bottom flags.
            string which = f.Top && f.Bottom ? "both flanges" : f.Top ? "the top flange only" : "the bottom flange only";
            plan.Checks.Add(Invariant($"Flange cover plates on {which}: outer {T:0.#} thick x {W:0.#} wide x {L:0.#} long on the flange's OUTER face (mid-plane {H / 2.0 + T / 2.0:0.#} mm from the axis)")
                + (f.HasInner
                    ? Invariant($"; inner plates {T2:0.#} thick x {W2:0.#} wide x {L2:0.#} long under the flange each side of the web, from {innerFrom:0.#} to {innerTo:0.#} mm from the web centre.")
                    : "; no inner plates."));
            // An empty Standard means none was given, and the project standards apply.
            plan.Checks.Add(Invariant($"Flange bolts: M{size:0.#} {(f.Standard.Length == 0 ? "(standard from the project standards)" : f.Standard)} site, rows at {Join(f.RowsFirst)} mm from the gap centre on the first member and ")
                + Invariant($"{Join(f.RowsSecond)} on the second, lines at {Join(lines)} mm from the web centre; nut room needs {needed:0.#} from the web centre; ") + basis + ".");
        }

        /// <summary>
        /// Adds a web plate on the plus face, or one on each face, and one bolt group for each
        /// member on either side of the gap. It also checks the plate's fit between the root radii,
        /// its clash with inner flange plates, the bolt spacing and the edge distances.
        /// </summary>
        private static void PlanWeb(SplicePlan plan, SpliceJoint j, SpliceConnectionSpec spec, SpliceWebSpec w, SpliceSection reference)
        {
            SpliceSection A = j.First;
            SpliceSection B = j.Second;
            double T = w.Thickness;
            double L = w.Length;
            double size = w.Size;
            double gap = spec.Gap;
            double hole = HoleOf(size, w.BoltOptions);
            double minimum = BoltEdgeDistance.Minimum(hole);
            string basis = BoltEdgeDistance.Basis(minimum, hole, size);

            // Clear depth between the two root radii; by default the web plate stays 10 mm
            // clear of each.
            double commonClear = Math.Min(A.H / 2.0 - A.Tf - A.R, B.H / 2.0 - B.Tf - B.R);
            // Example: H 400, Tf 20 and r 18 give a clear half-depth of 162, so the default plate
            // is 304 high. With no height left the method returns early without web plates or
            // bolts; an oversized given height is reported and planning continues.
            double H = w.Height ?? 2.0 * commonClear - 20.0;
            if (H <= 0.0)
            {
                plan.Problems.Add(Invariant($"there is no room for a web plate: the clear depth between the root radii is {2.0 * commonClear:0.#} mm."));
                return;
            }
            if (H / 2.0 > commonClear + 0.05)
            {
                plan.Problems.Add(Invariant($"the web plate ({H:0.#} high) does not fit the clear web depth between the root radii ({2.0 * commonClear:0.#} mm): make it at most ")
                    + Invariant($"{2.0 * commonClear:0.#} (default {2.0 * commonClear - 20:0.#})."));
            }
            // W is the thicker web, which sets how far the plates stand off the web centre and how
            // thick the bolt grip is.
            double W = Math.Max(A.Tw, B.Tw);

            // Rows given from the top are distances below the plate's top edge and become offsets
            // from the axis: on a 304 mm plate, 50 from the top becomes 102. Either way they are
            // sorted ascending, so the first row is the lowest.
            List<double> rows = (w.RowsFrom == "top"
                ? w.Rows.Select(r => H / 2.0 - r).OrderBy(u => u)
                : w.Rows.OrderBy(u => u)).ToList();

            // This repeats PlanFlanges' inner-plate geometry, including its default width, so the
            // two must change together. The web plates clash only when they reach above the inner
            // plates' underside and also stand out past the inner plates' edge nearest the web.
            if (spec.Flange is SpliceFlangeSpec fspec && fspec.HasInner)
            {
                double inZ = reference.H / 2.0 - reference.Tf - fspec.InnerThickness;
                double fromWeb = (Math.Max(A.Tw / 2.0 + A.R, B.Tw / 2.0 + B.R) + Math.Min(A.B, B.B) / 2.0) / 2.0;
                double outToWeb = fspec.InnerWidth ?? (Math.Min(A.B, B.B) / 2.0 - Math.Max(A.Tw / 2.0 + A.R, B.Tw / 2.0 + B.R) - 10.0);
                double from = fromWeb - outToWeb / 2.0;
                if (H / 2.0 > inZ - 0.05 && W / 2.0 + T > from + 0.05)
                {
                    plan.Problems.Add(Invariant($"the web plates (to {H / 2.0:0.#} from the axis, out to {W / 2.0 + T:0.#} from the web centre) run into the inner flange plates ")
                        + Invariant($"(below {inZ:0.#}, from {from:0.#}): make the web plates lower or the inner plates thinner or narrower."));
                }
            }

            // A single web plate always goes on the plus face.
            int[] sides = w.BothSides ? new[] { +1, -1 } : new[] { +1 };
            List<string> faceNames = new List<string>();
            foreach (int side in sides)
            {
                string name = side > 0 ? "web-plus" : "web-minus";
                faceNames.Add(name);
                // faceOuter is the plate's mid-plane across the web, half a plate thickness beyond
                // the thicker web's face.
                double faceOuter = side * (W / 2.0 + T / 2.0);
                plan.Plates.Add(new SplicePlannedPlate(name, "web", T,
                    new[]
                    {
                        new Vec3(-L / 2.0, -H / 2.0, faceOuter),
                        new Vec3(L / 2.0, -H / 2.0, faceOuter),
                        new Vec3(L / 2.0, H / 2.0, faceOuter),
                        new Vec3(-L / 2.0, H / 2.0, faceOuter)
                    }));
            }

            // The grip is the web plus each plate. With two plates it is symmetric about the web
            // centre; with one plate on the plus face it runs from -W/2 to W/2 + T, so its middle
            // is T/2.
            double packMid = w.BothSides ? 0.0 : T / 2.0;
            double packThickness = W + sides.Length * T;

            // Rows are sorted, so their spacing is never negative; columns are checked in their
            // given order, and only once when both members share the list.
            Pitch(plan, rows, "web bolt rows", size, hole);
            // The two members' columns lie on either side of the gap.
            Pitch(plan, w.ColumnsFirst, "web bolt columns (first member)", size, hole);
            if (!ReferenceEquals(w.ColumnsFirst, w.ColumnsSecond))
            {
                Pitch(plan, w.ColumnsSecond, "web bolt columns (second member)", size, hole);
            }

            foreach ((string character, double dir, IReadOnlyList<double> columns, SpliceSection member) in new[]
            {
                ("first", -1.0, w.ColumnsFirst, A),
                ("second", +1.0, w.ColumnsSecond, B)
            })
            {
                // Web bolts run along -Z through both plates, and their check frame uses X along
                // the member and Y up.
                SplicePlannedBolts output = new SplicePlannedBolts
                {
                    Name = "web-" + character,
                    Member = character,
                    Axis = new Vec3(0, 0, -1),
                    Pack = packThickness,
                    Size = size,
                    Standard = w.Standard,
                    Options = w.BoltOptions,
                    CheckV = new Vec3(1, 0, 0),
                    CheckS = new Vec3(0, 1, 0)
                };
                output.Plates.AddRange(faceNames);
                // For the web, columns are the along values and rows the across values, placed at
                // packMid across the web.
                Layout(output, dir, columns, rows, packMid, false);
                plan.Bolts.Add(output);

                string subject = "web, " + character + " member (" + member.Profile + ")";
                // Each member's columns are checked against the plate end and against the member's
                // cut end across the gap.
                EdgesAlong(plan, output.Name, subject, columns, L, "the web plate's end", "webPlates.length", gap, hole, minimum, basis, "webPlates.boltColumns");
                // Rows are offsets from the axis, so the top edge distance is H/2 minus the
                // highest row and the bottom one is H/2 plus the lowest, which is negative below
                // the axis.
                double row = rows.Max();
                double rowLow = rows.Min();
                Edge(plan, output.Name, Invariant($"{subject}, bolt row {row:0.#} from the axis"), "the web plate's top edge",
                    H / 2.0 - row, minimum, basis, Invariant($"move the row down by {Short(minimum, H / 2.0 - row)} or make the plate taller (webPlates.height)"));
                Edge(plan, output.Name, Invariant($"{subject}, bolt row {rowLow:0.#} from the axis"), "the web plate's bottom edge",
                    H / 2.0 + rowLow, minimum, basis, Invariant($"move the row up by {Short(minimum, H / 2.0 + rowLow)} or make the plate taller (webPlates.height)"));
            }

            plan.Checks.Add(Invariant($"Web plates: {(w.BothSides ? "one on each web face" : "one, on the +across web face")}, {T:0.#} thick x {H:0.#} high x {L:0.#} long, centred on the axis ")
                + Invariant($"(mid-planes {W / 2.0 + T / 2.0:0.#} mm from the web centre; the clear web depth is {2.0 * commonClear:0.#})."));
            plan.Checks.Add(Invariant($"Web bolts: M{size:0.#} {(w.Standard.Length == 0 ? "(standard from the project standards)" : w.Standard)} site, rows at {Join(rows)} mm from the axis, columns at ")
                + Invariant($"{Join(w.ColumnsFirst)} mm from the gap centre on the first member and {Join(w.ColumnsSecond)} on the second; ") + basis + ".");
        }

        /// <summary>Lays a bolt group out along X and records its positions and check values.</summary>
        private static void Layout(SplicePlannedBolts bolts, double dir, IReadOnlyList<double> along, IReadOnlyList<double> across, double packMid, bool isFlange)
        {
            // At maps an (along, across) pair to a point: flanges put across in Z and the grip
            // middle in Y, webs the reverse. Along is multiplied by dir, so the first member's
            // bolts lie at negative X.
            Vec3 At(double a, double c) => isFlange
                ? new Vec3(dir * a, packMid, c)
                : new Vec3(dir * a, c, packMid);

            Vec3 ax = new Vec3(dir, 0, 0);
            // ySign orders the across values in the direction of the cross product of the bolt
            // axis and the along direction, so SpacingY runs a consistent way for either member
            // and either flange.
            Vec3 cross = bolts.Axis.Cross(ax);
            int ySign = isFlange ? Math.Sign(cross.Z) : Math.Sign(cross.Y);

            // First lies on the first along value, midway across the group; Second lies
            // DirectionStep further in dir.
            bolts.First = At(along[0], (across.Min() + across.Max()) / 2.0);
            bolts.Second = bolts.First + ax * DirectionStep;
            // SpacingX holds the differences between consecutive along values in their given
            // order, and a single value gives one 0. Example: rows at 45, 115 and 185 give 70 and
            // 70.
            bolts.SpacingX.AddRange(along.Count == 1 ? new List<double> { 0.0 } : along.Skip(1).Select((a, i) => a - along[i]));

            List<double> ordered = across.OrderBy(c => c * ySign).ToList();
            // SpacingY uses absolute differences of the sorted across values.
            bolts.SpacingY.AddRange(ordered.Count == 1 ? new List<double> { 0.0 } : ordered.Skip(1).Select((c, i) => Math.Abs(c - ordered[i])));

            bolts.Along.AddRange(along);
            bolts.Across.AddRange(across);
            // Positions form the full grid with along in the outer loop; Expected holds each
            // position's projections on CheckV and CheckS in the same order.
            foreach (double a in along)
            {
                foreach (double c in across)
                {
                    Vec3 at = At(a, c);
                    bolts.Positions.Add(at);
                    bolts.Expected.Add((at.Dot(bolts.CheckV), at.Dot(bolts.CheckS)));
                }
            }
        }

        /// <summary>Checks the bolt farthest from the gap against the plate's end and, when a gap
        /// is given, the bolt nearest the gap against the member's cut end.</summary>
        private static void EdgesAlong(SplicePlan plan, string group, string label, IReadOnlyList<double> along, double plateLength,
                                       string plateEdge, string lengthName, double? gap, double hole, double minimum, string basis, string rowsName)
        {
            // the plate is centred on the gap
            double farthest = along.Max();
            // The plate is centred on the gap, so its end lies at half its length; with L 300 and
            // the farthest row at 125, the end distance is 25.
            double actual = plateLength / 2.0 - farthest;
            // At or under half a hole, the hole reaches the plate end or the bolt is off the
            // plate. That case gets its own message and a failed record instead of going through
            // Edge.
            if (actual <= hole / 2.0)
            {
                plan.Problems.Add(Invariant($"{label}: the bolt {farthest:0.#} mm from the gap centre is outside {plateEdge.Replace("'s end", string.Empty)} ({plateLength:0.#} long, centred on the gap) ")
                    + Invariant($"or its hole cuts the plate's end ({actual:0.#} mm from it): lengthen the plate ({lengthName}) by at least {Twice(minimum, actual)} or move the bolt towards the gap ({rowsName})."));
                plan.Edges.Add(new SpliceEdgeDistanceDto(group, plateEdge, R1(actual), R1(minimum), false));
            }
            else
            {
                Edge(plan, group, Invariant($"{label}, the bolt {farthest:0.#} mm from the gap centre"), plateEdge, actual, minimum, basis,
                    Invariant($"lengthen the plate ({lengthName}) by {Twice(minimum, actual)} or move the bolt {Short(minimum, actual)} towards the gap ({rowsName})"));
            }

            // Without a gap only the plate end is checked.
            if (gap == null) return;
            double nearest = along.Min();
            // Each member's cut end lies half the gap from the centre, so a 10 mm gap and a
            // nearest row at 45 leave 40.
            double toEnd = nearest - gap.Value / 2.0;
            if (toEnd <= hole / 2.0)
            {
                plan.Problems.Add(Invariant($"{label}: the bolt {nearest:0.#} mm from the gap centre is in the {gap.Value:0.#} mm gap or its hole cuts the member's end ({toEnd:0.#} mm from it): ")
                    + Invariant($"move it at least {Short(minimum, toEnd)} away from the gap ({rowsName})."));
                plan.Edges.Add(new SpliceEdgeDistanceDto(group, "the member's cut end", R1(toEnd), R1(minimum), false));
            }
            else
            {
                Edge(plan, group, Invariant($"{label}, the bolt {nearest:0.#} mm from the gap centre"), "the member's cut end", toEnd, minimum, basis,
                    Invariant($"move it {Short(minimum, toEnd)} away from the gap ({rowsName}) or reduce gap by {Twice(minimum, toEnd)}"));
            }
        }

        private static void Edge(SplicePlan plan, string group, string subject, string edge, double actual, double minimum, string basis, string fix)
        {
            // The 0.05 mm tolerance passes distances that fall short of the minimum only by
            // rounding. The record stores values rounded to 0.1 mm whether or not the check fails.
            bool ok = actual >= minimum - 0.05;
            plan.Edges.Add(new SpliceEdgeDistanceDto(group, edge, R1(actual), R1(minimum), ok));
            if (!ok)
            {
                plan.Problems.Add(BoltEdgeDistance.Message(subject, actual, edge, basis, fix));
            }
        }

        /// <summary>
        /// Spacing below 2.5 bolt diameters is a warning, and a problem when it does not exceed the
        /// hole. With M20 and 22 mm holes, 45 mm is a warning and 20 mm a problem. Neighbours are
        /// compared in list order, so a descending pair gives a negative spacing that counts as
        /// overlapping.
        /// </summary>
        private static void Pitch(SplicePlan plan, IReadOnlyList<double> values, string what, double d, double hole)
        {
            for (int i = 1; i < values.Count; i++)
            {
                double gap = values[i] - values[i - 1];
                if (gap < 2.5 * d - 0.05)
                {
                    (gap <= hole ? plan.Problems : plan.Warnings).Add(Invariant($"{what} {values[i - 1]:0.#} and {values[i]:0.#} are {gap:0.#} mm apart, under 2.5 x the bolt diameter ({2.5 * d:0.#})")
                        + (gap <= hole ? " and the holes overlap." : "."));
                }
            }
        }

        /// <summary>
        /// Returns four corners in order around the plate at height u, with length along X and
        /// width along Z, both centred on zero.
        /// </summary>
        private static List<Vec3> Rectangle(double length, double u, double width)
        {
            return new List<Vec3>(4)
            {
                new Vec3(-length / 2.0, u, -width / 2.0),
                new Vec3(length / 2.0, u, -width / 2.0),
                new Vec3(length / 2.0, u, width / 2.0),
                new Vec3(-length / 2.0, u, width / 2.0)
            };
        }

        /// <summary>
        /// Short gives the shortfall for moving a bolt. Twice doubles it for plate size changes,
        /// because a plate centred on the gap grows at both ends or on both sides.
        /// </summary>
        private static string Short(double minimum, double actual) => BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(minimum, actual));
        private static string Twice(double minimum, double actual) => BoltEdgeDistance.Mm(2.0 * BoltEdgeDistance.Shortfall(minimum, actual));

        private static string Join(IEnumerable<double> values) =>
            string.Join(", ", values.Select(F));
        /// <summary>
        /// Prints at most one decimal with the invariant culture, so 12.0 prints as 12.
        /// </summary>
        private static string F(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
        private static double R1(double value) => Math.Round(value, 1);

        /// <summary>
        /// Formats interpolated text with the invariant culture, so numbers always use a point for
        /// decimals whatever the machine's culture.
        /// </summary>
        private static string Invariant(FormattableString text) =>
            text.ToString(CultureInfo.InvariantCulture);
    }
}

/*
 * Plans the channel side of a bolted end plate connection and checks its bolts against the channel
 * steel, returning plans whose Checks, Warnings and Problems lists hold formatted messages. Plan
 * builds the plate rectangle and the two-column bolt grid and, when a spec is given, the seat
 * stiffener through SeatStiffener. It then merges the stiffener's messages and runs BoltProblems,
 * which grades each bolt's clearance as a hole clash, a nut clash or a washer warning.
 * WebBackBolts covers bolting straight to the back of a channel web, testing rows against the
 * flange root fillets. ValidateSeat and CheckSavedSeat turn seat stiffener input into a checked
 * spec, and the file also declares the ClashCheckRequest record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The channel side of an end plate connection: the plate geometry and the bolt clearance
    /// checks against the channel steel.
    /// </summary>
    internal static class ChannelEndPlate
    {
        /// <summary>
        /// Allowed seatStiffener keys, passed to RejectUnknownKeys so any other key in the input is
        /// refused.
        /// </summary>
        public const string SeatKeys = "length, height, thickness, weldSize";

        /// <summary>
        /// Thrown by CheckSavedSeat when a positive haunchDepth comes with a seat stiffener.
        /// </summary>
        public const string SeatHaunchRefusal =
            "seatStiffener is a triangle under a beam without a haunch; leave out one of seatStiffener and haunchDepth.";

        /// <summary>
        /// Geometry and checks for an end plate on a channel: the plate and the bolt gauge are
        /// centred on the web line, and the bolts are tested against the channel steel and an
        /// optional seat stiffener.
        /// </summary>
        public static ChannelPlatePlan Plan(ChannelSection c, double plateWidth, double plateThickness, double seat,
            double extensionAbove, double extensionBelow, double gauge, IReadOnlyList<double> rowsFromTop,
            double boltSize, double hole, SeatStiffenerSpec stiffener)
        {
            // x is the plate's mid-thickness. y is measured from the channel top with negative
            // values below it, so the plate runs from extensionAbove over the top to
            // extensionBelow under the bottom; H 200 and extensionBelow 20 give yBot -220.
            double x = seat + plateThickness / 2.0, yTop = extensionAbove, yBot = -(c.H + extensionBelow);
            double halfWidth = plateWidth / 2.0;
            // Rows arrive measured down from the plate top and are converted to channel
            // coordinates; with extensionAbove 30, a row at 50 becomes yRow -20, that is 20 mm
            // below the channel top.
            List<double> yRows = rowsFromTop.Select(r => extensionAbove - r).ToList();
            var bolts = new List<(double Y, double Z)>();
            // Each row gets one bolt on each side of the web line at plus and minus half the
            // gauge, so Bolts holds two entries per row, in row order.
            foreach (double yRow in yRows)
            {
                bolts.Add((yRow, -gauge / 2.0));
                bolts.Add((yRow, gauge / 2.0));
            }
            // The stiffener sits against the plate's outer face (seat + plateThickness), and its
            // bottom is compared with yBot; with no spec the plan is null and the later steps
            // treat the joint as having no stiffener.
            SeatStiffenerPlan seat_ = stiffener == null ? null : SeatStiffener(stiffener, c.Profile, c.H, seat + plateThickness, yBot);
            var plan = new ChannelPlatePlan
            {
                EndPlate = new List<SidePoint>
                {
                    new SidePoint(x, yTop, -halfWidth), new SidePoint(x, yTop, halfWidth),
                    new SidePoint(x, yBot, halfWidth), new SidePoint(x, yBot, -halfWidth),
                },
                Bolts = bolts,
                ToeColumnS = c.ToeSign * gauge / 2.0,
                Seat = seat_,
            };
            plan.Checks.Add(
                I($"The {c.Profile} is a channel: the end plate ({plateWidth:0.#} wide) and the bolt gauge ({gauge:0.#}) are centred on its WEB line, ") +
                I($"{Math.Abs(c.WebOffset):0.##} mm from the section centre, toes to the {(c.ToeSign > 0 ? "left" : "right")} seen from the member towards the support; ") +
                I($"the toe-side bolts sit between its flanges ({c.ToeReach:0.##} mm to the toes)."));
            // The 2 mm allowance means only a clear shortfall warns; with ToeReach 70 and
            // plateWidth 130, halfWidth 65 < 68, so the warning reports 5 mm short.
            if (halfWidth < c.ToeReach - 2.0)
            {
                plan.Warnings.Add(
                    I($"The end plate ({plateWidth:0.#} wide, {halfWidth:0.#} each side of the web line) stops {c.ToeReach - halfWidth:0.#} mm short of the {c.Profile} toes ") +
                    I($"({c.ToeReach:0.##} from the web line): the flange welds do not reach the toes."));
            }
            // Stiffener messages are added before the bolt problems, so they come first in the
            // lists.
            if (seat_ != null)
            {
                plan.Problems.AddRange(seat_.Problems);
                plan.Checks.AddRange(seat_.Checks);
            }
            // BoltProblems writes its checks and warnings straight into the plan's lists and
            // returns only the problems; centre stays 0 because here the gauge is centred on the
            // web line.
            plan.Problems.AddRange(BoltProblems(c, gauge, yRows, boltSize, hole, seat_, plan.Checks, plan.Warnings));
            return plan;
        }

        /// <summary>
        /// Each bolt is tested against the channel it runs through: the nearest web, flange or
        /// root fillet and, where present, the seat stiffener in the web plane. The gauge is
        /// centred <paramref name="centre"/> off the web line.
        /// </summary>
        public static List<string> BoltProblems(ChannelSection c, double gauge, IReadOnlyList<double> rows,
            double boltSize, double hole, SeatStiffenerPlan seat, List<string> checks, List<string> warnings,
            double centre = 0)
        {
            var problems = new List<string>();
            double washerReach = EndPlateColumnFace.WasherReach(boltSize);
            double nutReach = NutReach(boltSize);
            // worst starts at MaxValue and is reported only when at least one row exists.
            double worst = double.MaxValue;
            // The cup is flange width minus web thickness, the clear width from the web face to
            // the toes; B 75 and Tw 6 give 69.
            double cup = c.B - c.Tw;
            for (int row = 0; row < rows.Count; row++)
            {
                double Front(double z) => z * c.ToeSign;
                double rowY = rows[row];
                // The toe-side column is tested first and then the back column; a break below ends
                // the row, so a failing toe column leaves the back column untested.
                foreach (double z in new[] { centre + c.ToeSign * gauge / 2.0, centre - c.ToeSign * gauge / 2.0 })
                {
                    string placeFor = Front(z) > 0 ? "toe side" : "back of the web";
                    var (gap, kind) = c.SteelNear(rowY, z);
                    // The stiffener counts only for rows inside its vertical span (with 1e-6
                    // slack). It lies in the web plane z = 0, so its clearance is |z| minus half
                    // its thickness, floored at 0.
                    if (seat != null && rowY <= seat.Top + 1e-6 && rowY >= seat.Bottom - 1e-6)
                    {
                        double toStiffener = Math.Max(0, Math.Abs(z) - seat.Thickness / 2.0);
                        if (toStiffener < gap) { gap = toStiffener; kind = "seat stiffener"; }
                    }
                    worst = Math.Min(worst, gap);
                    // Tiers run from worst to mildest: the hole reaches steel, a nut clash, then a
                    // washer overlap, which only warns. For M20 with a 22 hole, gap 10 is a hole
                    // problem and gap 15 a nut problem asking to move the row 2 mm (17 - 15).
                    if (gap < hole / 2.0 - 1e-6)
                    {
                        problems.Add(
                            I($"bolt row {row + 1} ({rowY:0.#} relative to the {c.Profile} top) on the {placeFor} meets its {kind}: ") +
                            "the bolt behind the end plate would run through it. " +
                            (kind == "web" ? "Widen boltGauge." : "Move the row (boltRows) or change boltGauge."));
                        break;
                    }
                    if (gap < nutReach - 1e-6)
                    {
                        problems.Add(
                            I($"the nut (or bolt head) of bolt row {row + 1} ({rowY:0.#} relative to the {c.Profile} top) on the {placeFor} comes within {gap:0.#} mm of its {kind}; ") +
                            I($"it needs {nutReach:0.#} mm (0.85 x the bolt diameter) from the bolt centre. ") +
                            (kind == "web" || kind == "seat stiffener" ? "Widen boltGauge." : I($"Move the row {nutReach - gap:0.#} mm away from the {kind}.")));
                        break;
                    }
                    if (gap < washerReach - 1e-6)
                    {
                        warnings.Add(
                            I($"Bolt row {row + 1} ({rowY:0.#} relative to the {c.Profile} top) on the {placeFor} is {gap:0.#} mm from its {kind}: the nut fits, but a washer ") +
                            I($"({washerReach:0.#} mm reach, 0.95 x the bolt diameter) overlaps it by {washerReach - gap:0.#} mm; check with the drawing (a smaller washer, or none on that side)."));
                    }
                }
            }
            // The explanation goes on the first problem only, when the gauge is wider than the
            // cup; the wording depends on whether the gauge centre is within 0.5 mm of the web
            // line.
            if (problems.Count > 0 && gauge > cup)
            {
                problems[0] += I($" boltGauge {gauge:0.#} is wider than the {cup:0.#} mm cup between the {c.Profile} web and its toes, so its two ") +
                    "bolt columns cannot both sit in it: " +
                    (Math.Abs(centre) < 0.5 ? "centred on the web line, one column is behind the web."
                    : I($"centred {Math.Abs(centre):0.#} mm off the web line, as here, one column meets the web; this tool centres the gauge on the web line."));
            }
            // Each column's distance from a web face is half the gauge minus half the web; gauge
            // 100 and Tw 6 give 47 mm.
            if (problems.Count == 0 && rows.Count > 0 && gauge > cup && Math.Abs(centre) < 0.5)
            {
                checks.Add(
                    I($"boltGauge {gauge:0.#} is wider than the {cup:0.#} mm cup between the {c.Profile} web and its toes: centred on the web line, ") +
                    I($"one bolt column is in the cup and one behind the web, each {gauge / 2.0 - c.Tw / 2.0:0.#} mm from a web face."));
            }
            // The summary quotes the smallest gap found over all bolts and is added only when no
            // problem was raised.
            if (problems.Count == 0 && rows.Count > 0)
            {
                checks.Add(
                    I($"The bolts clear the {c.Profile} steel: the nearest flange, web, root fillet{(seat == null ? string.Empty : " or seat stiffener")} is {worst:0.#} mm from a bolt centre ") +
                    I($"(a nut needs {nutReach:0.#}, a washer {washerReach:0.#}); the flange taper is not counted."));
            }
            return problems;
        }

        /// <summary>
        /// The seat stiffener plate: a right triangle in the channel's web plane running down
        /// from its bottom flange under the channel, welded to the end plate.
        /// </summary>
        public static SeatStiffenerPlan SeatStiffener(SeatStiffenerSpec spec, string profile, double depth,
            double outerFace, double plateBottom)
        {
            // The stiffener's top is the channel bottom at -depth, and it runs Height further
            // down.
            double top = -depth, bottom = -depth - spec.Height;
            // The right angle is at the top corner on the plate face: one leg runs Length along x
            // under the bottom flange and the other runs Height down the plate, all at z 0.
            var plan = new SeatStiffenerPlan
            {
                Outline = new List<SidePoint>
                {
                    new SidePoint(outerFace, top, 0), new SidePoint(outerFace + spec.Length, top, 0), new SidePoint(outerFace, bottom, 0),
                },
                Top = top,
                Bottom = bottom,
                Thickness = spec.Thickness,
            };
            // Since plateBottom is -(H + extensionBelow) from Plan, this works out to how far the
            // plate reaches below the channel, that is extensionBelow.
            double overJoint = -plateBottom - depth;
            // Allows 0.5 mm. With depth 200, height 100 and plateBottom -260, bottom is -300, so
            // the message reports 40 mm below a plate that ends 60 mm under the channel.
            if (bottom < plateBottom - 0.5)
            {
                plan.Problems.Add(
                    I($"seatStiffener.height {spec.Height:0.#} runs {plateBottom - bottom:0.#} mm below the end plate, which ends {overJoint:0.#} mm under the {profile}: ") +
                    I($"give extensionBelow {spec.Height:0.#} or a lower triangle (it is welded to the end plate)."));
            }
            plan.Checks.Add(
                I($"Seat stiffener {spec.Length:0.#} x {spec.Height:0.#} x {spec.Thickness:0.#}: a triangle under the {profile} in its web plane, ") +
                I($"welded to its bottom flange and the end plate (fillet {spec.WeldSize:0.#})."));
            return plan;
        }

        /// <summary>
        /// Clearance a nut or bolt head needs from the bolt centre; M20 needs 17 mm.
        /// </summary>
        public static double NutReach(double boltSize) => 0.85 * boltSize;

        /// <summary>
        /// The nuts and bolt heads of rows beside the seat stiffener must keep 0.85 x the bolt
        /// diameter from the stiffener in the web plane.
        /// </summary>
        public static List<string> SeatBoltProblems(SeatStiffenerPlan seat, string profile, double gauge,
            IReadOnlyList<double> rows, double boltSize)
        {
            var problems = new List<string>();
            double nutReach = NutReach(boltSize);
            for (int row = 0; row < rows.Count; row++)
            {
                // Same vertical-span test as BoltProblems; both columns are symmetric about the
                // web plane, so one clearance serves both. Gauge 40, thickness 10 and M20 give 15
                // < 17, a problem.
                bool under = rows[row] <= seat.Top + 1e-6 && rows[row] >= seat.Bottom - 1e-6;
                if (under && gauge / 2.0 - seat.Thickness / 2.0 < nutReach - 1e-6)
                {
                    problems.Add(
                        I($"the nuts (or bolt heads) of bolt row {row + 1} ({rows[row]:0.#} relative to the {profile} top) come within {Math.Max(0, gauge / 2.0 - seat.Thickness / 2.0):0.#} mm ") +
                        I($"of the seat stiffener in its web plane; they need {nutReach:0.#} (0.85 x the bolt diameter). Widen boltGauge or move the row."));
                }
            }
            return problems;
        }

        /// <summary>
        /// Bolting to a channel's BACK: no side plate, so the bolt passes the web between the
        /// flanges, its nut on the toe side. Each row is tested against the root fillet of the
        /// nearer flange, first for the hole, then for the nut and washer.
        /// </summary>
        public static (List<string> Problems, List<string> Warnings, List<string> Checks) WebBackBolts(ChannelSection primary,
            IReadOnlyList<double> rows, double boltSize, double hole)
        {
            var problems = new List<string>();
            var warnings = new List<string>();
            var checks = new List<string>();
            double washerReach = EndPlateColumnFace.WasherReach(boltSize);
            double worst = double.MaxValue;
            for (int row = 0; row < rows.Count; row++)
            {
                double rowY = rows[row];
                // The top flange's inner face is at y = -Tf and the bottom one's at -H + Tf;
                // fromBottom is the distance below the former and fromTop the height above the
                // latter. With H 200, Tf 10 and a row at -40, these are 30 and 150, so the top
                // flange is nearer.
                double fromBottom = -primary.Tf - rowY, fromTop = rowY - (-primary.H + primary.Tf);
                double gap = Math.Min(fromBottom, fromTop);
                string flange = fromBottom <= fromTop ? "top" : "bottom";
                worst = Math.Min(worst, gap);
                if (gap < hole / 2.0 - 1e-6) continue;
                // The hole must clear the root fillet radius plus half the hole; R 10 and hole 22
                // need 21 mm.
                if (gap < primary.R + hole / 2.0 - 1e-6)
                {
                    problems.Add(
                        I($"bolt row {row + 1} ({rowY:0.#} relative to the {primary.Profile} top) is {gap:0.#} mm from its {flange} flange's inner face: the hole would cut into the ") +
                        I($"root fillet (r {primary.R:0.#}); it needs {primary.R + hole / 2.0:0.#}. Move the row."));
                    continue;
                }
                // The nut and washer need R plus the washer reach; a shortfall only warns, because
                // they may still seat.
                if (gap < primary.R + washerReach - 1e-6)
                {
                    warnings.Add(
                        I($"Bolt row {row + 1} is {gap:0.#} mm from the {primary.Profile} {flange} flange's inner face: the nut and washer on its toe side ({washerReach:0.#} mm reach) ") +
                        I($"come {primary.R + washerReach - gap:0.#} mm onto the root fillet (r {primary.R:0.#}); check that they seat, or use a smaller washer."));
                }
            }
            // This check is always added, but the clearance sentence appears only when rows exist,
            // since worst stays MaxValue otherwise.
            checks.Add(
                I($"Bolted to the BACK of the {primary.Profile} web (no side plate): the bolts pass its web between the flanges, nuts on its toe side; ") +
                (rows.Count > 0 ? I($"the nearest row is {worst:0.#} mm from a flange's inner face (root fillet r {primary.R:0.#}).") : string.Empty));
            return (problems, warnings, checks);
        }

        public static string ToeSideRefusal(string primary, string secondary) =>
            $"The {secondary} meets the {primary} channel on its toe side (between the flanges): this tool bolts an end plate to the BACK of a channel web only " +
            "(joints_spec Lambda 4). Turn the channel (its toes away from the secondary) or use obdedor_build_plate_connection.";

        public static string WebBackSidePlateRefusal(string primary) =>
            $"The secondary meets the BACK of the {primary} web, which is flat over the full depth: bolt the end plate straight to it (sidePlateThickness 0).";

        public static string HaunchRefusal(string profile) =>
            $"a haunch under the channel {profile} is not planned (its flanges are on one side of the web); build it without haunchDepth, or with seatStiffener.";

        /// <summary>
        /// A null DTO means no stiffener and returns null. Otherwise each dimension must lie in its
        /// millimetre range or Range throws ModelEditValidationException, and an omitted weld size
        /// takes defaultWeld.
        /// </summary>
        public static SeatStiffenerSpec ValidateSeat(SeatStiffenerDto dto, double defaultWeld)
        {
            if (dto == null)
            {
                return null;
            }
            ModelEditValidation.RejectUnknownKeys(dto.UnknownKeys, "seatStiffener", SeatKeys);
            Range(dto.Length, "seatStiffener.length", 1, 1000);
            Range(dto.Height, "seatStiffener.height", 1, 1000);
            Range(dto.Thickness, "seatStiffener.thickness", 1, 50);
            if (dto.WeldSize.HasValue)
            {
                Range(dto.WeldSize.Value, "seatStiffener.weldSize", 1, 30);
            }
            return new SeatStiffenerSpec(dto.Length, dto.Height, dto.Thickness, dto.WeldSize ?? defaultWeld);
        }

        /// <summary>
        /// Validates saved arguments without building anything. A missing or JSON-null
        /// seatStiffener passes; a non-object value or one that fails to deserialize throws
        /// ArgumentException. The values are then range-checked, and a stiffener with a positive
        /// numeric haunchDepth is refused.
        /// </summary>
        public static void CheckSavedSeat(IReadOnlyDictionary<string, JsonElement> arguments)
        {
            if (!arguments.TryGetValue("seatStiffener", out JsonElement seat) || seat.ValueKind == JsonValueKind.Null)
            {
                return;
            }
            if (seat.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("seatStiffener must be an object {length, height, thickness, weldSize}.");
            }
            SeatStiffenerDto dto;
            try
            {
                dto = JsonSerializer.Deserialize<SeatStiffenerDto>(seat.GetRawText(), SavedJson);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("seatStiffener: " + ex.Message);
            }
            // The spec returned is discarded, so the default weld of 1 only fills the constructor;
            // what matters here are the range checks.
            ValidateSeat(dto, 1);
            // Only a number above 0 counts as a haunch; a zero, null or non-numeric haunchDepth
            // passes.
            if (arguments.TryGetValue("haunchDepth", out JsonElement haunch) && haunch.ValueKind == JsonValueKind.Number && haunch.GetDouble() > 0)
            {
                throw new ArgumentException(SeatHaunchRefusal);
            }
        }

        private static void Range(double value, string name, double min, double max)
        {
            // NaN fails every comparison, so without the explicit test it would pass both the min
            // and max checks.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
            {
                throw new ModelEditValidationException(I($"{name} must be {min:0.#} to {max:0.#} mm (got {value:0.###})."));
            }
        }

        /// <summary>
        /// Formats with invariant culture so numbers print with a decimal point whatever the
        /// server's locale.
        /// </summary>
        private static string I(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Case-insensitive matching lets saved keys such as "Length" bind to the DTO properties.
        /// </summary>
        private static readonly JsonSerializerOptions SavedJson = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }

    /// <summary>
    /// Carries the clash check parameters; null optional values mean the option was not given, and
    /// MaxChars defaults to 20000.
    /// </summary>
    internal sealed record ClashCheckRequest(
        List<string> Guids, bool WholeModel, string Method,
        double? MinDistance, bool? BetweenParts, bool? BetweenReferenceModels,
        bool? ObjectsInsideReferenceModels, bool? BetweenReferenceModelsAndComponents,
        int TimeoutSeconds, int MaxClashes, bool IncludeLocation, bool IncludeExpected = false, int MaxChars = 20000)
    {
        /// <summary>
        /// Guids wins: a non-null list gives "guids" even when WholeModel is true; otherwise the
        /// scope is the whole model or the current selection.
        /// </summary>
        public string Scope => Guids != null ? "guids" : (WholeModel ? "wholeModel" : "selection");

        /// <summary>True when any of the five clash check options is given.</summary>
        public bool HasOptions => MinDistance != null || BetweenParts != null || BetweenReferenceModels != null
            || ObjectsInsideReferenceModels != null || BetweenReferenceModelsAndComponents != null;
    }
}

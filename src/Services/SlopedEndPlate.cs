using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    internal readonly record struct SlopedRow(double FromTop, double V, double Clearance, string Flange);

    // SlopedEndPlate plans an end plate that stays vertical in the column face at the end of a sloped beam.
    //
    // Heights (the rows, extensionAbove/Below, a given plateHeight) are measured vertically at the plate, where the
    // beam's vertical depth is h / cos(slope). An optional haunch hangs below the beam at the plate. The plan carries
    // the geometry together with the problems, warnings and checks found on the way.
    internal static class SlopedEndPlate
    {
        // How far the beam may slope. Past it the vertical end plate meets the flanges too far from square, so the
        // build is refused.
        public const double MaxSlopeLimit = 30.0;
        public const double LevelDegrees = 1.0;

        // How much the web may lean off vertical (degrees) -- a rotation about the beam's axis.
        public const double WebLeanDegrees = 1.0;

        // Whether the beam's axis slopes more than LevelDegrees.
        public static bool IsSloped(double axisZ) => Math.Abs(axisZ) > Math.Sin(LevelDegrees * Math.PI / 180);

        // maxSlope caps the slope this tool builds; without it only a level beam passes, and anything past
        // MaxSlopeLimit is refused.
        public static double ValidateMaxSlope(double? maxSlope)
        {
            if (maxSlope == null)
                return LevelDegrees;
            var slope = maxSlope.Value;
            if (double.IsNaN(slope) || double.IsInfinity(slope) || slope <= 0 || slope > MaxSlopeLimit)
                throw new ModelEditValidationException(
                    I($"maxSlope must be more than 0 and at most {MaxSlopeLimit:0} degrees."));
            return slope;
        }

        // Validates a maxSlope argument when one is given.
        public static void CheckSaved(
            IReadOnlyDictionary<string, JsonElement> arguments)
        {
            if (!arguments.TryGetValue("maxSlope", out var value) || value.ValueKind == JsonValueKind.Null)
                return;
            double slope;
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out slope))
                throw new ArgumentException("maxSlope must be a number of degrees.");
            ValidateMaxSlope(slope);
        }

        // Levels are measured vertically from the beam's top at the plate, positive up; the plate runs from
        // extensionAbove above the beam to extensionBelow below the beam (and the haunch, when one is given).
        // rows are measured down from the plate's top; each is checked against the nearest flange (the top, bottom
        // and, when built, haunch flange).
        public static SlopedEndPlatePlan Plan(
            double awayZ,
            double webLean,
            double upZ,
            double maxSlope,
            double h,
            double tf,
            double seat,
            double tp,
            double extensionAbove,
            double extensionBelow,
            double? plateHeight,
            double haunchDepth,
            double haunchLength,
            IReadOnlyList<double> rows)
        {
            // Z is clamped so rounding cannot take asin out of range.
            var z = Math.Max(-1.0, Math.Min(1.0, awayZ));
            var slope = Math.Asin(Math.Abs(z)) * 180 / Math.PI;
            var osZ = Math.Sqrt(1 - z * z);
            // rise is the slope's tangent: z / cos. At 10 degrees, z ≈ 0.1736 and osZ ≈ 0.9848, so
            // rise ≈ 0.176. A vertical axis (osZ near 0) gives 0 rather than dividing by zero.
            var rise = osZ < 1e-9 ? 0.0 : z / osZ; // the slope's tangent: positive for a beam going down into the column, negative for up, 0 level
            // The beam's depth measured vertically at the plate.
            var hv = h / Math.Max(osZ, 1e-9);
            var e = tf / Math.Max(osZ, 1e-9); // a flange's vertical depth at the plate
            var faceA = seat + tp;
            var hasHaunch = haunchDepth > 0 && haunchLength > 0;
            var w = hasHaunch ? haunchDepth : 0.0; // the haunch depth below the beam, vertically at the plate
            var top = extensionAbove;
            var bottom = -(hv + w + extensionBelow);
            // A level beam (rise exactly 0) is described as sloping up. The wording only matters
            // once the slope is past maxSlope, and that is never the case at 0.
            var direction = rise > 0
                ? "sloping down into the column"
                : "sloping up into the column";

            var problems = new List<string>();
            var warnings = new List<string>();
            var checks = new List<string>();

            // The limit check comes first so a beam past MaxSlopeLimit gets that message even when
            // maxSlope is larger. The 1e-9 tolerance stops a beam at exactly the limit from
            // failing on rounding.
            if (slope > MaxSlopeLimit + 1e-9)
                problems.Add(I($"the beam slopes {slope:0.#} degrees; this tool builds sloped beams up to {MaxSlopeLimit:0} degrees (steeper, the vertical end plate meets the flanges too far from square)."));
            else if (slope > maxSlope + 1e-9)
                problems.Add(maxSlope <= 1 + 1e-9
                    ? I($"the beam slopes {slope:0.#} degrees ({direction}); for a sloped beam give maxSlope (up to {MaxSlopeLimit:0}): the end plate stays vertical in the column face and its height and bolt rows are measured vertically.")
                    : I($"the beam slopes {slope:0.#} degrees, more than maxSlope {maxSlope:0.#}."));

            var webLeanAngle = Math.Asin(Math.Min(1, Math.Abs(webLean))) * 180 / Math.PI;
            // When upZ <= 0, the upside-down message wins over the lean message, and only one
            // problem is added.
            if (upZ <= 0 || webLeanAngle > WebLeanDegrees + 1e-9)
                problems.Add(upZ <= 0
                    ? "the beam is upside down (its web points down); a sloped beam is built only with its web vertical and its top up."
                    : I($"the beam's web leans {webLeanAngle:0.#} degrees off vertical (the beam is rotated about its axis); a sloped beam is built only with its web vertical."));

            // Haunch values, filled in below when a haunch is given.
            var haunchSlope = 0.0;
            var haunchCos = 1.0;
            var haunchSin = 0.0;
            var haunchFlange = 0.0; // the haunch flange's vertical span
            var haunchDegrees = 0.0;
            var haunchFaceZ = faceA; // the haunch tip along the beam
            // The haunch web outline (at the plate on the beam's underside, its tip on the beam's underside, at the
            // plate on the haunch flange) and two points on the haunch flange's middle line.
            IReadOnlyList<SidePoint> haunchWeb = Array.Empty<SidePoint>();
            IReadOnlyList<SidePoint> haunchFlangePath = Array.Empty<SidePoint>();
            var haunchBuilt = false;

            if (hasHaunch)
            {
                // The flange's gradient is the beam's rise plus the haunch's own taper. With rise
                // = -0.1, w = 300 and haunchLength = 1000, it is -0.1 + 0.3 = 0.2. At or below
                // 0.01 the haunch's lowest point would move away from the plate.
                haunchSlope = rise + w / haunchLength; // the haunch flange's gradient
                if (haunchSlope <= 0.01) // the haunch would hang lowest away from the end plate
                    problems.Add(I($"haunchDepth {w:0.#} is less than the beam falls over haunchLength {haunchLength:0.#} ({-rise * haunchLength:0.#} mm): the haunch would hang lowest away from the end plate. Deepen or shorten the haunch."));
                else
                {
                    haunchCos = Math.Cos(Math.Atan(haunchSlope));
                    haunchSin = Math.Sin(Math.Atan(haunchSlope));
                    haunchFlange = tf / haunchCos;
                    haunchDegrees = Math.Atan(haunchSlope) * 180 / Math.PI;
                    // The tip sits where the flange's vertical span uses up the whole depth. With
                    // w = 300, haunchFlange = 20 and haunchLength = 1000, it lies 1000 * (1 -
                    // 20/300) ≈ 933 past faceA.
                    haunchFaceZ = faceA + haunchLength * (1 - haunchFlange / w);

                    // The 5 mm margins leave a usable web between the flange and the beam, and
                    // between the tip and the plate. If either is too small, haunchBuilt stays
                    // false and no haunch geometry is produced.
                    if (w <= haunchFlange + 5.0) // a depth the flange never clears
                        problems.Add(I($"haunchDepth {w:0.#} is too small for a haunch flange {tf:0.#} thick ({haunchFlange:0.#} mm vertically at this slope)."));
                    else if (haunchFaceZ <= faceA + 5.0)
                        problems.Add(I($"haunchLength {haunchLength:0.#} is too short for a haunch {w:0.#} deep with a {tf:0.#} flange."));
                    else
                    {
                        haunchBuilt = true;
                        haunchWeb = [new(faceA, -hv, 0), new(haunchFaceZ, Underside(haunchFaceZ), 0), new(faceA, -hv - w + haunchFlange, 0)];
                        var haunchFlangeOut = tf * haunchSlope;
                        // The denominator is positive because haunchSlope > rise here. The flange
                        // rises faster than the beam's underside, so the two lines meet.
                        var haunchFlangeUnder = (w - tf * (haunchCos + rise * haunchSin))
                            / (haunchSin - rise * haunchCos);
                        haunchFlangePath = [Mid(haunchFlangeOut), Mid(haunchFlangeUnder)];
                    }
                }
            }

            if (plateHeight != null &&
                Math.Abs(plateHeight.Value - (top - bottom)) > 0.5)
            {
                // The tolerance is the growth in vertical depth from a level beam to one at 30
                // degrees, plus 0.5. For h = 400 that is 400 * (1/0.866 - 1) + 0.5 ≈ 62. A
                // mismatch within this is read as a height taken at another slope.
                var reading = h * (1 / Math.Cos(30 * Math.PI / 180) - 1) + 0.5;
                var sheet = I($"plateHeight {plateHeight.Value:0.#} does not match extensionAbove {extensionAbove:0.#} + the beam's vertical depth {hv:0.#} (at {slope:0.#} degrees) + haunchDepth {w:0.#} + extensionBelow {extensionBelow:0.#} = {top - bottom:0.#}");
                // In both cases the plate is built from the extensions, never from plateHeight. A
                // mismatch only changes whether a warning or a problem is reported.
                if (Math.Abs(plateHeight.Value - (top - bottom)) <= reading)
                    warnings.Add(sheet + ": read as the height at another slope; built from the extensions (the bolt rows stay measured from the plate top).");
                else
                    problems.Add(sheet + ". Re-read the drawing.");
            }

            // The flanges a bolt row must clear, as their top and bottom levels measured vertically at the plate.
            var surfaces = new List<(double FromTop, double Below, string Flange)>
            {
                (0, -e, "top flange"),
                (-hv + e, -hv, "bottom flange"),
            };
            if (haunchBuilt)
                surfaces.Add((-hv - w + haunchFlange, -hv - w, "haunch flange"));

            var rowWeb = new List<SlopedRow>(); // a row's vertical clearance from the flange nearest it and that flange
            // The tuple names are swapped relative to Select's order: off is the zero-based index
            // and row is the distance from the plate top.
            foreach (var (off, row) in rows.Select((row, i) => (i, row)))
            {
                // This converts the row into a level above the beam's top. With top = 100 and row
                // = 150, the level is -50, inside the beam.
                var distance = top - row;
                // Outside a flange, clearance is the positive gap to its nearer face. Inside, it
                // is minus the distance to the nearer face. Taking the smallest value picks a
                // flange the row is inside, or else the closest one. On a tie, OrderBy keeps list
                // order.
                var (nearest, clearance) = surfaces.Select(s => (s, distance > s.FromTop ? distance - s.FromTop
                    : distance < s.Below ? s.Below - distance
                    : -Math.Min(s.FromTop - distance, distance - s.Below))).OrderBy(x => x.Item2).First();
                if (clearance < 0)
                    problems.Add(I($"bolt row {off + 1} ({row:0.#} from the plate top) is inside the sloped beam's {nearest.Flange}, which spans {nearest.FromTop - nearest.Below:0.#} mm vertically at the plate (from {top - nearest.FromTop:0.#} to {top - nearest.Below:0.#} from the plate top). Move the row."));
                rowWeb.Add(new SlopedRow(row, distance, Math.Round(clearance, 1), nearest.Flange));
            }

            // A haunch that was requested but not built adds nothing to the plate-height sum. Its
            // depth w is still included in bottom, though, so the terms shown can differ from the
            // total.
            var sloped = haunchBuilt ? I($" + haunch {w:0.#}") : string.Empty;
            checks.Add(I($"Sloped beam: {slope:0.#} degrees, {direction}. The end plate stays vertical in the column face and the beam is cut vertically at it; measured vertically at the plate the beam is {hv:0.#} deep (flanges {e:0.#}), so the plate is {top - bottom:0.#} high = {extensionAbove:0.#} above + {hv:0.#}{sloped} + {extensionBelow:0.#} below; bolt rows are measured vertically from its top."));
            if (haunchBuilt)
                checks.Add(I($"Haunch: {w:0.#} deep vertically below the beam at the plate, {haunchLength:0.#} long horizontally; its flange slopes {Math.Atan(haunchSlope) * 180 / Math.PI:0.#} degrees ({Math.Atan(haunchSlope) * 180 / Math.PI - (rise > 0 ? slope : -slope):0.#} to the beam) and spans {haunchFlange:0.#} mm vertically at the plate."));
            if (rowWeb.Count > 0)
                checks.Add("Sloped beam rows, clear of the nearest flange inner face vertically at the plate: " + string.Join("; ", rowWeb.Select((r, i) => I($"row {i + 1} {r.Clearance:0.#} from the {r.Flange}"))) + ".");

            var plan = new SlopedEndPlatePlan
            {
                SlopeDegrees = slope,
                Rise = rise,
                FaceA = faceA,
                VerticalDepth = hv,
                VerticalFlange = e,
                PlateTop = top,
                PlateBottom = bottom,
                HasHaunch = haunchBuilt,
                HaunchFlangeDegrees = haunchDegrees,
                HaunchFlangeSpan = haunchFlange,
                HaunchTipA = haunchFaceZ,
                HaunchWeb = haunchWeb,
                HaunchFlange = haunchFlangePath,
                BeamStiffenerA = faceA + (hasHaunch ? haunchLength : 0),
                BeamStiffenerTop = rise * (hasHaunch ? haunchLength : 0) - e,
                BeamStiffenerBottom = rise * (hasHaunch ? haunchLength : 0) - hv + e,
                StiffenerLevels = [-e / 2, haunchBuilt ? -hv - w + haunchFlange / 2 : -hv + e / 2]
            };
            plan.Rows.AddRange(rowWeb);
            plan.Problems.AddRange(problems);
            plan.Warnings.AddRange(warnings);
            plan.Checks.AddRange(checks);
            return plan;

            // The beam's underside at a distance along the beam, and a point of the haunch flange's middle line.
            double Underside(double awayZ) => -hv + rise * (awayZ - faceA);
            // u is measured along the flange from its plate end. The tf/2 offsets move the point
            // onto the flange's middle line, perpendicular to its gradient.
            SidePoint Mid(double u) => new(faceA + u * haunchCos - haunchSin * tf / 2, -hv - w + u * haunchSin + haunchCos * tf / 2, 0);
        }

        /// <summary>
        /// The invariant culture keeps decimal points in messages independent of the machine's
        /// locale.
        /// </summary>
        private static string I(FormattableString text) =>
            text.ToString(CultureInfo.InvariantCulture);
    }

    internal sealed class SlopedEndPlatePlan
    {
        // How far off horizontal the beam's axis runs (degrees), and the tangent of that slope.
        public double SlopeDegrees { get; init; }
        public double Rise { get; init; }

        // Where the plate sits along the beam and the beam's cross section measured vertically at the plate.
        public double FaceA { get; init; }
        public double VerticalDepth { get; init; }
        public double VerticalFlange { get; init; }

        // Plate bounds, measured vertically from the beam's top at the plate.
        public double PlateTop { get; init; }
        public double PlateBottom { get; init; }
        /// <summary>
        /// This always equals the height built from the extensions, never a given plateHeight.
        /// </summary>
        public double PlateHeight => PlateTop - PlateBottom;

        // The haunch below the beam, when one is built.
        public bool HasHaunch { get; init; }
        public double HaunchFlangeDegrees { get; init; }
        public double HaunchFlangeSpan { get; init; }
        public double HaunchTipA { get; init; }
        public IReadOnlyList<SidePoint> HaunchWeb { get; init; } = [];
        public IReadOnlyList<SidePoint> HaunchFlange { get; init; } = [];

        public double BeamStiffenerA { get; init; }
        /// <summary>
        /// These levels are measured from the beam's top at the plate. At a distance haunchLength
        /// along a sloped beam, the top has moved by rise * haunchLength, so the flange inner faces
        /// shift by that amount.
        /// </summary>
        public double BeamStiffenerTop { get; init; }
        public double BeamStiffenerBottom { get; init; }
        public IReadOnlyList<double> StiffenerLevels { get; init; } = [];

        // Each requested row with its clearance from the flange nearest it, with that flange named.
        public List<SlopedRow> Rows { get; } = [];

        // Checks gathered from the request.
        public List<string> Problems { get; } = [];
        public List<string> Warnings { get; } = [];
        public List<string> Checks { get; } = [];
    }
}

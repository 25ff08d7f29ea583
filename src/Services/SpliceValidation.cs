/*
 * Checks the arguments of a splice-connection call and turns them into a normalised
 * SpliceConnectionSpec, or throws ModelEditValidationException. Validate throws at once if the
 * member ids are unpaired or identical. After that, it and ValidateParts add problems to one
 * shared list instead of throwing. The Required, Optional, Positive, Distances, Offsets and
 * Unknown helpers each add a message and return a placeholder (0, null or an empty list) when a
 * value fails, so checking carries on. Validate then throws a single exception listing every
 * collected problem, which means a spec is only built once the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The pure half of the splice validator: every decision about the
    /// call, made before Tekla is contacted so a refusal changes nothing.
    /// Owns the vocabulary literals (flangePlates, webPlates, rowsFrom,
    /// top/centre) and no Tekla types or runtime state.
    /// </summary>
    internal static class SpliceValidation
    {
        /// <summary>
        /// Bolt-row count limit shared by flange rows and by both flange and web column lists; web
        /// rows have their own larger limit below.
        /// </summary>
        public const int MaxRows = 20;
        public const int MaxLines = 8;
        public const int MaxWebRows = 30;

        /// <summary>
        /// The allowed-key strings are only shown in the unknown-key message; they do not drive any
        /// check.
        /// </summary>
        const string FlangeKeys = "thickness, length, width, inner, boltRows, boltRowsSecond, " +
            "gauge, gaugeLines, size, standard, boltOptions, bothFlanges, flange";
        const string InnerKeys = "thickness, width, length";
        const string WebKeys = "thickness, length, height, boltRows, rowsFrom, boltColumns, " +
            "boltColumnsSecond, size, standard, boltOptions, bothSides";

        /// <summary>
        /// Throws ModelEditValidationException for anything the tool
        /// cannot do safely; on success returns the normalised call.
        /// </summary>
        public static SpliceConnectionSpec Validate(
            string first, string second, double gap, double maxGap, double maxFit,
            bool allowDifferentProfiles, SpliceFlangePlatesDto flangePlates,
            SpliceWebPlatesDto webPlates, string plateMaterial, bool allowExisting, bool preview)
        {
            // Exactly one id given is refused at once, before any other problem is collected, so
            // this message appears on its own.
            if ((first == null) != (second == null))
                throw new ModelEditValidationException(
                    "Give both first and second, or omit both to use the two members selected in Tekla.");

            // Each id is normalised on its own; a null stays null, so both are null when the Tekla
            // selection is to be used.
            string firstGuid = first == null ? null : ModelEditValidation.NormalizeGuids(new[] { first }, 1)[0];
            string secondGuid = second == null ? null : ModelEditValidation.NormalizeGuids(new[] { second }, 1)[0];

            if (firstGuid != null && string.Equals(firstGuid, secondGuid, StringComparison.OrdinalIgnoreCase))
                throw new ModelEditValidationException("first and second are the same member.");

            // From here on nothing throws until the joined check below, so one refusal can report
            // many problems.
            var problems = new List<string>();
            // Bounds are inclusive: a gap of 0 or 200 passes, and 250 is reported.
            Range(gap, nameof(gap), 0.0, 200.0, problems);
            Range(maxGap, nameof(maxGap), 0.0, 1000.0, problems);
            Range(maxFit, nameof(maxFit), 0.0, 500.0, problems);

            if (flangePlates == null && webPlates == null)
                problems.Add("give flangePlates, webPlates or both: a splice needs plates to build.");

            var (flange, web) = ValidateParts(flangePlates, webPlates, problems);

            // Messages are joined with " | ", e.g. "Refused before Tekla was contacted: gap must
            // be ... | flangePlates.thickness is required."
            if (problems.Count > 0)
                throw new ModelEditValidationException(
                    "Refused before Tekla was contacted: " + string.Join(" | ", problems));

            return new SpliceConnectionSpec(firstGuid, secondGuid, gap, maxGap, maxFit,
                allowDifferentProfiles, flange, web, ModelEditValidation.OptionalText(plateMaterial),
                allowExisting, preview, false);
        }

        /// <summary>
        /// The plate validation on its own: adds every problem found to
        /// the list and returns the normalised flange and web plates.
        /// </summary>
        internal static (SpliceFlangeSpec flange, SpliceWebSpec web) ValidateParts(
            SpliceFlangePlatesDto f, SpliceWebPlatesDto w, List<string> problems)
        {
            // Each spec stays null when its DTO is absent, and Validate has already required at
            // least one of them.
            SpliceFlangeSpec flange = null;
            SpliceWebSpec web = null;

            if (f != null)
            {
                Unknown(f.UnknownKeys, "flangePlates", FlangeKeys, problems);
                // A missing or out-of-range value comes back as 0 and the spec is still built.
                // That is harmless because the caller must treat the result as valid only when
                // problems is empty.
                double thickness = Required(f.Thickness, "flangePlates.thickness", 100.0, problems);
                double length = Required(f.Length, "flangePlates.length", 5000.0, problems);
                double? width = Optional(f.Width, "flangePlates.width", 2000.0, problems);

                // Without inner plates the inner thickness is 0 and the inner width and length
                // stay null.
                double innerThickness = 0.0;
                double? innerWidth = null, innerLength = null;
                if (f.Inner is SpliceInnerPlatesDto inner)
                {
                    Unknown(inner.UnknownKeys, "flangePlates.inner", InnerKeys, problems);
                    innerThickness = Required(inner.Thickness, "flangePlates.inner.thickness", 100.0, problems);
                    innerWidth = Optional(inner.Width, "flangePlates.inner.width", 1000.0, problems);
                    innerLength = Optional(inner.Length, "flangePlates.inner.length", 5000.0, problems);
                }

                var rows = Distances(f.BoltRows, "flangePlates.boltRows", MaxRows, true, problems);
                // When boltRowsSecond is omitted, the second side reuses the same list instance as
                // the first.
                var rowsSecond = f.BoltRowsSecond == null
                    ? rows
                    : Distances(f.BoltRowsSecond, "flangePlates.boltRowsSecond", MaxRows, true, problems);

                var gauges = new List<double>();
                // gauge and gaugeLines are mutually exclusive, and giving neither is also a
                // problem, so exactly one must be set.
                if (f.Gauge.HasValue && f.GaugeLines != null)
                    problems.Add("flangePlates: give gauge (two lines at +/- gauge/2) or gaugeLines (explicit offsets), not both.");
                else if (f.Gauge.HasValue)
                {
                    double gauge = Required(f.Gauge, "flangePlates.gauge", 2000.0, problems);
                    // A gauge of 120 gives lines at [-60, 60]. A rejected gauge comes back as 0,
                    // which leaves the list empty.
                    if (gauge > 0) gauges = new List<double> { -gauge / 2.0, gauge / 2.0 };
                }
                else if (f.GaugeLines != null)
                    gauges = Offsets(f.GaugeLines, "flangePlates.gaugeLines", MaxLines, problems);
                else
                    problems.Add("flangePlates needs gauge (the distance between the two bolt lines across the flange) or gaugeLines (offsets from the web centre).");

                // Bolt size is capped at 64 mm, the same cap used for web bolts.
                double size = Required(f.Size, "flangePlates.size", 64.0, problems);
                problems.AddRange(BoltSettings.Problems(f.BoltOptions, "flangePlates.boltOptions"));

                // bothFlanges defaults to true (both flanges); false
                // selects one flange with flange: top or bottom.
                bool below = true, above = true, bothFlanges = f.BothFlanges ?? true;
                // The selection is lower-cased, so "Top" and "TOP" match the cases below.
                string flangeSelection = ModelEditValidation.OptionalText(f.Flange)?.ToLowerInvariant();
                // Naming a flange while bothFlanges is true is reported rather than silently
                // ignored.
                if (bothFlanges && flangeSelection != null)
                    problems.Add("flangePlates.flange is only for bothFlanges=false (one flange); omit it, or set bothFlanges=false.");
                else if (!bothFlanges) switch (flangeSelection)
                {
                    // Only the words top and bottom are accepted; each one clears exactly one of
                    // the two flags.
                    case "top":
                        below = true;
                        above = false;
                        break;
                    case "bottom":
                        below = false;
                        above = true;
                        break;
                    // An omitted flange with bothFlanges=false also lands here, because the switch
                    // sees null.
                    default:
                        problems.Add("flangePlates.bothFlanges=false needs flange: top or bottom (the +up or -up flange; for a column the result names its global direction).");
                        break;
                }

                // An omitted standard becomes an empty string, not null.
                flange = new SpliceFlangeSpec(thickness, length, width, innerThickness, innerWidth,
                    innerLength, rows, rowsSecond, gauges, size,
                    ModelEditValidation.OptionalText(f.Standard) ?? string.Empty,
                    f.BoltOptions, below, above);
            }

            if (w != null)
            {
                Unknown(w.UnknownKeys, "webPlates", WebKeys, problems);
                double thickness = Required(w.Thickness, "webPlates.thickness", 100.0, problems);
                double length = Required(w.Length, "webPlates.length", 5000.0, problems);
                double? height = Optional(w.Height, "webPlates.height", 5000.0, problems);

                // rowsFrom defaults to centre when omitted, and case is ignored.
                string rowsFrom = ModelEditValidation.OptionalText(w.RowsFrom)?.ToLowerInvariant() ?? "centre";
                // The American spelling is folded into the single value the rest of the code
                // compares against.
                if (rowsFrom == "center") rowsFrom = "centre";

                List<double> rows;
                switch (rowsFrom)
                {
                    case "top":
                        // With rowsFrom=top, rows are positive, strictly increasing distances
                        // below the plate's top edge.
                        rows = Distances(w.BoltRows, "webPlates.boltRows", MaxWebRows, true, problems);
                        break;
                    default:
                        // An unrecognised rowsFrom is reported, but its rows are still checked as
                        // centre offsets so their problems are reported too.
                        if (rowsFrom != "centre")
                            problems.Add("webPlates.rowsFrom must be centre (boltRows are offsets from the member axis) or top (distances below the plate's top edge).");
                        // Measured from the member axis both ways, so
                        // signed offsets.
                        rows = (w.BoltRows == null || w.BoltRows.Count == 0)
                            ? Missing("webPlates.boltRows needs 1 to " +
                                MaxWebRows + " rows (offsets from the member axis, e.g. [-80, 0, 80]).", problems)
                            : Offsets(w.BoltRows, "webPlates.boltRows", MaxWebRows, problems);
                        break;
                }

                // Web bolt columns use MaxRows (20), not MaxWebRows.
                var cols = Distances(w.BoltColumns, "webPlates.boltColumns", MaxRows, true, problems);
                // An omitted second column list reuses the first, as for the flange rows.
                var colsSecond = w.BoltColumnsSecond == null
                    ? cols
                    : Distances(w.BoltColumnsSecond, "webPlates.boltColumnsSecond", MaxRows, true, problems);

                double size = Required(w.Size, "webPlates.size", 64.0, problems);
                problems.AddRange(BoltSettings.Problems(w.BoltOptions, "webPlates.boltOptions"));

                // bothSides defaults to true when omitted.
                web = new SpliceWebSpec(thickness, length, height, rows, rowsFrom, cols, colsSecond,
                    size, ModelEditValidation.OptionalText(w.Standard) ?? string.Empty,
                    w.BoltOptions, w.BothSides ?? true);
            }

            return (flange, web);
        }

        /// <summary>
        /// Records the problem and yields an empty list, so it can sit inside the conditional
        /// expression that assigns rows.
        /// </summary>
        private static List<double> Missing(string problem, List<string> problems)
        {
            problems.Add(problem);
            return new List<double>();
        }

        /// <summary>
        /// Extra keys are listed quoted, e.g. "webPlates: unknown key(s) 'rows'. Allowed keys:
        /// ...".
        /// </summary>
        static void Unknown(Dictionary<string, System.Text.Json.JsonElement> unknown, string name, string allowed, List<string> problems)
        {
            if (unknown != null && unknown.Count > 0)
                problems.Add($"{name}: unknown key(s) {string.Join(", ", unknown.Keys.Select(k => "'" + k + "'"))}. Allowed keys: {allowed}.");
        }

        static void Range(double value, string name, double min, double max, List<string> problems)
        {
            // NaN is tested explicitly because comparisons with NaN are false, so it would
            // otherwise pass both bounds.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
                problems.Add(Invariant($"{name} must be between {min:0.#} and {max:0.#} mm (got {value})."));
        }

        static double Required(double? value, string name, double max, List<string> problems)
        {
            // A missing required value is reported and replaced with 0 so validation can continue.
            if (!value.HasValue) { problems.Add($"{name} is required."); return 0.0; }
            return Positive(value.Value, name, max, problems);
        }

        static double? Optional(double? value, string name, double max, List<string> problems)
        {
            // An absent optional value is not a problem and stays null.
            if (!value.HasValue) return null;
            return Positive(value.Value, name, max, problems);
        }

        static double Positive(double v, string name, double max, List<string> problems)
        {
            // The lower bound is exclusive and the upper inclusive: 0 fails, max passes.
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0.0 || v > max)
            {
                problems.Add(Invariant($"{name} must be greater than 0 and at most {max:0.#} mm (got {v}); check the units are mm."));
                return 0.0;
            }
            return v;
        }

        /// <summary>
        /// Increasing distances from the reference line: distance [0] is
        /// the line nearest the reference, each further than the one
        /// before it. Every distance must be greater than 0.
        /// </summary>
        static List<double> Distances(IReadOnlyList<double> values, string name, int max, bool required, List<string> problems)
        {
            if (values == null || values.Count == 0)
            {
                // An empty list that is not required returns empty with no message.
                if (required) problems.Add($"{name} needs 1 to {max} distances, increasing.");
                return new List<double>();
            }
            // Too many entries stops here, so the individual values are not checked.
            if (values.Count > max) { problems.Add($"{name} has {values.Count} entries; at most {max}."); return new List<double>(); }
            for (int i = 0; i < values.Count; i++)
            {
                double v = values[i];
                // Every entry has its own 5000 mm cap, whatever the count limit.
                if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0.0 || v > 5000.0)
                {
                    problems.Add(Invariant($"{name}[{i}] must be greater than 0 and at most 5000 mm (got {v})."));
                    return new List<double>();
                }
                // Increasing is strict: [40, 40] fails at index 1. Checking stops at the first bad
                // entry, so each list gives at most one message.
                if (i > 0 && v <= values[i - 1])
                {
                    problems.Add($"{name} must be increasing distances (each further from the reference than the one before).");
                    return new List<double>();
                }
            }
            // A copy is returned, so later changes to the input do not reach the spec.
            return values.ToList();
        }

        /// <summary>
        /// Callers pass only non-null lists; both call sites check for null first.
        /// </summary>
        static List<double> Offsets(IReadOnlyList<double> values, string name, int max, List<string> problems)
        {
            if (values.Count == 0 || values.Count > max) { problems.Add($"{name} needs 1 to {max} offsets."); return new List<double>(); }
            // Offsets are signed, so -80 and 0 are valid; only the magnitude is capped.
            if (values.Any(v => double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 2500.0))
            { problems.Add($"{name} must be finite offsets of at most 2500 mm."); return new List<double>(); }
            // Input order does not matter: [80, -80, 0] becomes [-80, 0, 80].
            var sorted = values.OrderBy(v => v).ToList();
            for (int i = 1; i < sorted.Count; i++)
                if (sorted[i] - sorted[i - 1] < 1e-6)
                { problems.Add(Invariant($"{name} lists {sorted[i]:0.#} twice.")); return new List<double>(); }
            return sorted;
        }

        /// <summary>
        /// Formats the numbers in messages with the invariant culture, so decimals use "." whatever
        /// the machine's locale.
        /// </summary>
        static string Invariant(FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The rules of obdedor_audit_model, as pure functions of values: how a request is
    /// validated, what one run is remembered as, and what the reply says a call left.
    /// The tool never writes to the model; it reports what to look at next.
    /// </summary>
    internal static class ModelAuditValidation
    {
        /// <summary>
        /// The highest part count one audit takes. Beyond this the answer is a selection,
        /// not a bigger number; the audit itself is continued over calls.
        /// </summary>
        public const int MaxParts = 1000000;

        /// <summary>
        /// The upper bound of one call's time budget, in seconds.
        /// </summary>
        public const int MaxTimeBudgetSeconds = 120;

        /// <summary>
        /// The default time budget of one call, in seconds.
        /// </summary>
        public const int DefaultTimeBudgetSeconds = 30;

        /// <summary>
        /// The default number of findings kept per check.
        /// </summary>
        public const int DefaultMaxFindings = 200;
        /// <summary>
        /// The upper bound for maxFindingsPerCheck, inclusive.
        /// </summary>
        public const int MaxMaxFindings = 1000;

        /// <summary>mm: the default tolerance within which two parts count as duplicates.</summary>
        public const double DefaultDuplicateTolerance = 1.0;
        /// <summary>mm: a member shorter than this is reported as short.</summary>
        public const double DefaultMinMemberLength = 50.0;
        /// <summary>mm: the default weld gap tolerance.</summary>
        public const double DefaultWeldGapTolerance = 2.0;
        /// <summary>mm: the smallest gap that counts as a root gap.</summary>
        public const double RootGapMinMm = 0.5;
        /// <summary>mm: the rounding noise added to the tolerance, so a gap stored as tolerance plus rounding noise is not reported.</summary>
        public const double WeldGapEpsilonMm = 0.05;

        /// <summary>
        /// These names are the check ids that callers pass; matching is case-insensitive, and their
        /// order is taken from AllChecks.
        /// </summary>
        public const string Numbering = "numbering";
        public const string MissingData = "missingData";
        public const string ShortMembers = "shortMembers";
        public const string DuplicateParts = "duplicateParts";
        public const string LooseParts = "looseParts";
        public const string MemberEnds = "memberEnds";
        public const string BoltsThroughOnePart = "boltsThroughOnePart";
        public const string WeldsNotTouching = "weldsNotTouching";

        /// <summary>Every check, in the order the reply reports them.</summary>
        public static readonly string[] AllChecks =
        {
            Numbering, MissingData, ShortMembers, DuplicateParts, LooseParts, MemberEnds,
            BoltsThroughOnePart, WeldsNotTouching,
        };

        /// <summary>
        /// A null count means the model was only known to be above the cap, not counted exactly.
        /// </summary>
        internal static string TooManyParts(int? counted) =>
            (counted.HasValue
                ? "The model has " + counted.Value.ToString("N0", CultureInfo.InvariantCulture) + " parts, more than the " + MaxParts.ToString("N0", CultureInfo.InvariantCulture) + " one audit "
                : "The model has more than " + MaxParts.ToString("N0", CultureInfo.InvariantCulture) + " parts, more than one audit ") +
            "takes (a safety maximum; the audit itself is continued over calls). Nothing was checked. Select a region (a floor, a grid bay) in Tekla and audit the selection instead (omit guids and wholeModel), or pass guids.";

        /// <summary>
        /// The id of one audit run. The same audit on the same model returns the
        /// remembered findings; a whole-model audit and a listed one are different audits.
        /// </summary>
        internal static string RunKey(string modelKey, ModelAuditRequest request, string source,
            IReadOnlyList<string> ids) => ResumableRuns.KeyOf("obdedor_audit_model", modelKey, new[]
            {
                ids == null ? "wholeModel" : source + ":" + string.Join(",",
                    ids.Select(i => (i ?? string.Empty).Trim().ToLowerInvariant()).OrderBy(i => i, StringComparer.Ordinal)),
                string.Join(",", request.Checks),
                request.DuplicateTolerance.ToString("R", CultureInfo.InvariantCulture),
                request.MinMemberLength.ToString("R", CultureInfo.InvariantCulture),
                request.WeldGapTolerance.ToString("R", CultureInfo.InvariantCulture),
                request.MaxFindingsPerCheck.ToString(CultureInfo.InvariantCulture),
            });

        /// <summary>
        /// The kind of a reference that lists fewer than two parts, or null when it lists more.
        /// </summary>
        internal static string OneListedPartKind(int partsListed, bool boltedToItself, bool onlyPartIsPlate, bool holesOnly) =>
            partsListed >= 2 ? null
            : partsListed == 1 && boltedToItself && onlyPartIsPlate ? "anchorRods"
            : partsListed == 1 && holesOnly ? "holesOnly"
            : "onePartListed";

        /// <summary>
        /// Whether a one-listed reference still needs the rod test.
        /// </summary>
        internal static bool NeedsRodTest(string kind, int partsListed, bool holesOnly) =>
            partsListed == 1 && (kind == "holesOnly"
                || (kind == "onePartListed" && !holesOnly));

        /// <summary>
        /// The count one listed reference is filed under, or null when it is filed nowhere.
        /// </summary>
        internal static string OneListedPartCount(string kind, bool onRodAxis) => kind switch
        {
            "anchorRods" => "anchorRods",
            "holesOnly" when onRodAxis => "rodThroughHole",
            "holesOnly" => "holesOnly",
            _ => onRodAxis ? "rodEnds" : null,
        };

        /// <summary>
        /// What a call that had to stop in time is told about the rest: how to continue,
        /// and an estimate of the calls still needed, scaled from what this call measured
        /// (parts read, and each check's time over what it examined) plus the time charged
        /// to checks that had not started.
        /// </summary>
        internal static string ContinueText(int call, int budgetSeconds, bool kept,
            (int Done, int Of, long WallMs, int NamesScanned)? reading, IReadOnlyList<CheckLeft> left)
        {
            var ci = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            var measured = 0.0;
            var unmeasured = false;
            // The reading estimate scales this call's wall time by what is still unread: 4,000 of
            // 10,000 parts read after scanning 4,000 names in 8,000 ms leaves 6,000 × 8 s / 4,000
            // = 12 s. With no names scanned there is no rate, so that part is only flagged as
            // unmeasured.
            if (reading is var (readDone, readOf, readWallMs, readNamesScanned))
            {
                parts.Add(string.Format(ci, "reading the parts {0:N0} of {1:N0}", readDone, readOf));
                if (readNamesScanned > 0)
                    measured += ((readOf - readDone) * (readWallMs / 1000.0)) / readNamesScanned;
                else unmeasured = true;
            }
            var rested = false;
            foreach (var (name, started, checkedCount, of, unit, elapsedMs, phaseMs, restMs) in left)
            {
                // A check counts as not started when it never began or has nothing to examine;
                // only its charged rest time can be added then, and without that the estimate is
                // marked as low.
                if (!started || of <= 0)
                {
                    parts.Add($"{name} not started");
                    if (restMs > 0)
                    {
                        measured += restMs / 1000.0;
                        rested = true;
                    }
                    else unmeasured = true;
                    continue;
                }
                parts.Add(string.Format(ci, "{0} {1:N0} of {2:N0} {3}", name, checkedCount, of, unit));
                if (checkedCount > 0)
                    measured += ((of - checkedCount) * ((phaseMs >= 0 ? phaseMs : elapsedMs) / 1000.0)) / checkedCount;
                else unmeasured = true;
                // Rest time is added on top of the scaled time even for a started check, and it
                // switches the reply to say that typical large-model rates were used.
                if (restMs > 0)
                {
                    measured += restMs / 1000.0;
                    rested = true;
                }
            }
            // Only a kept run can be continued; otherwise the reply points to a smaller audit
            // instead of a next call.
            var next = kept
                ? string.Format(ci, "call obdedor_audit_model again with the SAME arguments to continue (call {0} next; the audit is kept while nothing changes in the model).", call + 1)
                : "this audit cannot be continued here (inside a plan step, or continuing is off: TEKLA_MCP_RESUME_MINUTES=0): audit a selection or run fewer checks.";
            // The call count divides the measured seconds by the budget, rounded up and never
            // below 1: 21 s over a 30 s budget gives 1 call, and 61 s gives 3. With nothing
            // measured, the estimate sentence is left out entirely.
            var estimate = measured > 0
                ? string.Format(ci, " About {0} more call(s) of {1} s for what was measured{2}{3}.",
                    Math.Max(1, (int)Math.Ceiling(measured / Math.Max(1, budgetSeconds))), budgetSeconds,
                    rested ? " and the typical rates of a large model for the rest" : string.Empty,
                    unmeasured ? ", more for what has not started" : string.Empty)
                : string.Empty;
            return $"{next} Left: {string.Join("; ", parts)}.{estimate}";
        }

        /// <summary>
        /// Whether a measured weld gap is over the tolerance: the boundary carries the
        /// rounding noise, so a gap stored as the tolerance plus trailing rounding noise
        /// is not reported.
        /// </summary>
        internal static bool WeldGapOverTolerance(double gap, double tolerance) =>
            gap > tolerance + WeldGapEpsilonMm;

        /// <summary>
        /// The summary sentence for accepted root gaps, or null when there are none.
        /// </summary>
        internal static string RootGapSentence(IReadOnlyCollection<double> gaps, double tolerance)
        {
            if (gaps.Count == 0) return null;
            // Both ends are rounded to 0.1 mm before comparing, so 1.04 and 0.96 both become 1.0
            // and are shown as a single value rather than a range.
            var lo = Math.Round(gaps.Min(), 1);
            var hi = Math.Round(gaps.Max(), 1);
            var range = lo == hi ? FormattableString.Invariant($"{lo:0.0#}") : FormattableString.Invariant($"{lo:0.0#}-{hi:0.0#}");
            return FormattableString.Invariant($"{gaps.Count} weld(s) have a {range} mm root gap, accepted (weldGapTolerance {tolerance:0.##} mm).");
        }

        /// <summary>
        /// Validates the request. Guids and wholeModel are exclusive; checks names
        /// (case-insensitive) that no check matches are refused rather than ignored.
        /// </summary>
        public static ModelAuditRequest Validate(
            IReadOnlyList<string> guids, bool wholeModel, IReadOnlyList<string> checks,
            double duplicateTolerance, double minMemberLength, double weldGapTolerance,
            int maxFindingsPerCheck, int timeBudgetSeconds)
        {
            // The part cap is applied here as well, so a guid list larger than MaxParts cannot get
            // past validation.
            var requestedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxParts);
            if (requestedGuids != null && wholeModel)
                throw new ArgumentException("Pass either guids or wholeModel=true, not both. Nothing was checked.");

            var chosen = AllChecks.ToList();
            if (checks != null)
            {
                // An empty list is refused, because treating it as "run every check" would quietly
                // do the opposite of what was asked.
                if (checks.Count == 0)
                    throw new ArgumentException("checks was given as an empty list. Omit it to run every check, or name some of: " + string.Join(", ", AllChecks) + ".");
                var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var unknown = new List<string>();
                foreach (var check in checks)
                {
                    var name = (check ?? string.Empty).Trim();
                    var match = AllChecks.FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
                    // The raw input is quoted in the error, so a null entry shows as ''. Unknown
                    // names are collected first so one error can list all of them.
                    if (match == null) unknown.Add($"'{check}'");
                    else wanted.Add(match);
                }
                if (unknown.Count > 0)
                    throw new ArgumentException("Unknown check(s) " + string.Join(", ", unknown) + ". The checks are: " + string.Join(", ", AllChecks) + ".");
                // Filtering AllChecks keeps the report order fixed and drops repeated names such
                // as "Numbering" and "numbering".
                chosen = AllChecks.Where(wanted.Contains).ToList();
            }

            RequireRange(duplicateTolerance, 0, 100, nameof(duplicateTolerance), "mm");
            RequireRange(minMemberLength, 0, 10000, nameof(minMemberLength), "mm");
            RequireRange(weldGapTolerance, 0, 100, nameof(weldGapTolerance), "mm");
            // The range is 1 to 1000 inclusive; 0 findings is refused rather than read as meaning
            // no limit.
            if (maxFindingsPerCheck < 1 || maxFindingsPerCheck > MaxMaxFindings)
                throw new ArgumentException($"maxFindingsPerCheck must be from 1 to {MaxMaxFindings}; got {maxFindingsPerCheck}.");
            if (timeBudgetSeconds < 1 || timeBudgetSeconds > MaxTimeBudgetSeconds)
                throw new ArgumentException($"timeBudgetSeconds must be from 1 to {MaxTimeBudgetSeconds}; got {timeBudgetSeconds}. " +
                    "The whole call holds the Tekla lock (every other tool waits), so it is capped; an audit that needs more continues on the next call with the same arguments.");
            return new ModelAuditRequest(requestedGuids, wholeModel, chosen, duplicateTolerance,
                minMemberLength, weldGapTolerance, maxFindingsPerCheck, timeBudgetSeconds);
        }

        private static void RequireRange(double value, double min, double max, string name, string unit)
        {
            // NaN slips through the < and > comparisons, so it has to be rejected explicitly. The
            // bounds themselves are allowed.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
                throw new ArgumentException($"{name} must be a number from {min.ToString(CultureInfo.InvariantCulture)} to {max.ToString(CultureInfo.InvariantCulture)} {unit}; got {value.ToString(CultureInfo.InvariantCulture)}.");
        }

        /// <summary>
        /// PhaseMs of -1 means no phase time was recorded, so elapsed time is used. RestMs is
        /// charged time in milliseconds and adds nothing when it is 0.
        /// </summary>
        internal sealed record CheckLeft(string Name, bool Started, int Checked, int Of, string Unit, long ElapsedMs, long PhaseMs = -1, double RestMs = 0);
    }
}

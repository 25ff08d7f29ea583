using System;
using System.Collections.Concurrent;
using System.Globalization;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Budget for one apply call: once its share of the clock is spent, planning
    /// and building stop and the client is pointed at the call again. Every
    /// client can show a long tool call as frozen and time it out, so a call must
    /// not carry all the work of a run.
    /// </summary>
    internal sealed class ApplyTimeBox
    {
        /// <summary>The setting that caps one apply call's seconds: lower it
        /// below the request timeout where a client times requests out.</summary>
        public const string Setting = "connections.applySecondsPerCall";
        private bool _reported;
        private bool _progressEnded;
        public const double DefaultComponentSeconds = 0.5;
        public const double DefaultBuilderSeconds = 1.5;
        public const double DefaultPlanStepSeconds = 0.5;
        public const double ReuseOverheadSeconds = 1.0;

        public ApplyTimeBox (int budgetSeconds, DateTime startUtc, bool inPlanStep)
        {
            // The budget is at least 1 s. At 1 s, "budget - 1" is 0, so a dry run stops planning
            // as soon as something is measured.
            BudgetSeconds = Math.Max (1, budgetSeconds);
            StartUtc      = startUtc;
            InPlanStep    = inPlanStep;
        }

        /// <summary>A fresh box over the call's budget and clock.</summary>
        public static ApplyTimeBox Start ()
        {
            return new ApplyTimeBox (JointLimits.ApplySecondsPerCall, Clock (), StepDeadline.InStep);
        }
        public int BudgetSeconds { get; }
        public DateTime StartUtc { get; }
        public bool InPlanStep { get; }

        /// <summary>When the first joint's checking or building began. What went
        /// on before it is planning. Null before any joint begins.</summary>
        public DateTime? WorkStartUtc { get; private set; }
        /// <summary>Mark the moment building (or checking, on a dry run) begins.</summary>
        public void BeginWork ()
        {
            // Only the first call counts, so later joints do not move the start of the work.
            if (WorkStartUtc == null) WorkStartUtc = Clock ();
        }
        /// <summary>Seconds from the start of the call to the first joint's work
        /// (or to now, before it).</summary>
        public double PlanningSeconds
        {
            // Before any joint begins, this keeps growing with the clock.
            get { return ((WorkStartUtc ?? Clock ()) - StartUtc).TotalSeconds; }
        }
        public static bool IsSpent (double elapsedSeconds, double workSeconds, int done, int budgetSeconds)
        {
            // Projects one more joint at the average rate so far. With a 60 s budget, 40 s of work
            // over 8 joints (5 s each) and 50 s elapsed, 55 is not over 60 and the call goes on;
            // at 56 s elapsed, 61 is over and it stops. With no joint done there is no rate, so
            // the box is never spent.
            return done > 0 && elapsedSeconds + workSeconds / done > budgetSeconds;
        }
        /// <summary>Whether the next joint, at the measured rate, no longer fits
        /// the box. Below one joint there is no rate to measure.</summary>
        public bool ShouldStop (int done)
        {
            // Within a plan step, that step's own deadline decides instead of this box's budget.
            if (InPlanStep) return StepDeadline.ShouldStop (done);

            DateTime now = Clock ();
            return IsSpent ((now - StartUtc).TotalSeconds,
                            (now - (WorkStartUtc ?? now)).TotalSeconds,
                            done, BudgetSeconds);
        }
        /// <summary>Stop planning, keeping the call's remainder for checking or
        /// building.</summary>
        public bool PlanningSpent (int measured)
        {
            // Planning stops at half the budget, and only after at least one joint is measured, so
            // a call always plans something.
            return !InPlanStep && measured > 0 && (Clock () - StartUtc).TotalSeconds >= BudgetSeconds / 2.0;
        }
        /// <summary>The cap on planning for a dry run.</summary>
        public bool PlanningSpent (int measured, bool dryRun)
        {
            if (!dryRun) return PlanningSpent (measured);

            DateTime now = Clock ();
            return !InPlanStep && DryPlanningSpent ((now - StartUtc).TotalSeconds,
                                                    (now - (TargetsStartUtc ?? now)).TotalSeconds,
                                                    measured, BudgetSeconds);
        }
        /// <summary>Whether a dry run must stop planning with this much of the
        /// box gone.</summary>
        public static bool DryPlanningSpent (double elapsedSeconds, double targetSeconds,
            int measured, int budgetSeconds)
        {
            // The time since the member list was read counts on top of the elapsed time. A
            // negative span counts as 0, and one second of the budget is kept back.
            return measured > 0 &&
                   elapsedSeconds + Math.Max (0.0, targetSeconds) >= budgetSeconds - 1;
        }
        public bool PlanningStop (int examined, int planned, bool dryRun)
        {
            // A plan step never cuts planning by this box's clock.
            if (InPlanStep) return false;

            DateTime now = Clock ();
            return PlanningStopAt ((now - StartUtc).TotalSeconds,
                                   (now - (TargetsStartUtc ?? now)).TotalSeconds,
                                   examined, planned, BudgetSeconds, dryRun);
        }
        public static bool PlanningStopAt (double elapsedSeconds, double readSeconds,
            int examined, int planned, int budgetSeconds, bool dryRun)
        {
            // Nothing examined means there is no measure yet, so planning never stops here.
            if (examined <= 0) return false;
            // One second is kept back so the call can still answer within its budget.
            if (elapsedSeconds >= budgetSeconds - 1) return true;
            // A real run gives planning at most half the budget, and only once something is
            // planned, so the other half is left for building.
            if (!dryRun) return planned > 0 && elapsedSeconds >= budgetSeconds / 2.0;
            // A dry run scales the time spent reading so far by planned/examined to project
            // planning's finish. For example, 20 s elapsed and 10 s read over 5 examined with 10
            // planned gives 20 + 10 * 10 / 5 = 40, below 59 on a 60 s budget, so planning goes on.
            return planned > 0 &&
                   elapsedSeconds + Math.Max (0.0, readSeconds) * planned / examined >= budgetSeconds - 1;
        }
        public DateTime? TargetsStartUtc { get; private set; }
        /// <summary>Mark the moment the member list (pick or guides) has been
        /// read off the model, which is what <see cref="PlanningOnlySeconds"/>
        /// keeps out of the search's time.</summary>
        public void BeginTargets ()
        {
            // Only the first call counts, so the read time is measured from the first member list.
            if (TargetsStartUtc == null) TargetsStartUtc = Clock ();
        }
        /// <summary>Seconds from the start of the call to the member list.</summary>
        public double SearchOnlySeconds
        {
            // Falls back to the work start, then to now, when the member list has no mark. The
            // clamp keeps a clock set before the start from giving a negative time.
            get { return Math.Max (0.0, ((TargetsStartUtc ?? WorkStartUtc ?? Clock ()) - StartUtc).TotalSeconds); }
        }
        /// <summary>Seconds of planning after the search.</summary>
        public double PlanningOnlySeconds
        {
            // Planning after the search. It is clamped at 0 because the search can end after the
            // first joint's work began.
            get { return Math.Max (0.0, PlanningSeconds - SearchOnlySeconds); }
        }

        /// <summary>Whether checking or building has taken this call's work in
        /// hand.</summary>
        public bool Started { get; private set; }
        /// <summary>Note that building has begun.</summary>
        public void MarkStarted ()
        {
            Started = true;
        }
        public static bool EndsWithProgress (bool started, bool reportedBefore, bool ended)
        {
            return started && reportedBefore && !ended;
        }
        /// <summary>Seconds since the call started. Clamped at 0.</summary>
        public double ElapsedSeconds
        {
            get { return Math.Max (0.0, (Clock () - StartUtc).TotalSeconds); }
        }

        /// <summary>Where the call's own share of the overall bar starts.</summary>
        public double ProgressBase { get; set; }

        /// <summary>One line of the run to whoever follows it.</summary>
        public void Progress (double done, double total, string message)
        {
            double overall = ToolProgress.MapInto (ProgressBase, 100.0, done, total);
            // Any progress line also counts as the work having started.
            Started = true;
            _reported = true;
            // Once the bar has reached 100 this stays set, so EndProgress does not send a second
            // closing line.
            _progressEnded |= overall >= 100.0;
            ToolProgress.Report (overall, 100.0, message);
        }
        /// <summary>The run's own closing line for a run that an error ends
        /// with its bar stalled. Reports only when a line has gone out.</summary>
        public void EndProgress (string message)
        {
            // A closing line goes out only when work started, some line was already sent by this
            // box or this call, and the bar has not yet reached 100.
            if (EndsWithProgress (Started, _reported || ToolProgress.SentInThisCall,
                                  _progressEnded))
            {
                _progressEnded = true;
                ToolProgress.Report (100.0, 100.0, message);
            }
        }
        /// <summary>The closing run's own copy.</summary>
        public string FinalText { get; set; }

        public bool ContinuesInCall (bool dryRun, bool hasLimit, bool cutBySize,
            int left, int notRun, int rounds, int maxRounds, int done)
        {
            DateTime now = Clock ();
            return ContinuesInCall (dryRun, InPlanStep, hasLimit, cutBySize, left, notRun, rounds, maxRounds,
                                    (now - StartUtc).TotalSeconds,
                                    (now - (WorkStartUtc ?? now)).TotalSeconds,
                                    done, BudgetSeconds);
        }

        public static bool ContinuesInCall (bool dryRun, bool inPlanStep, bool hasLimit, bool cutBySize,
            int left, int notRun, int rounds, int maxRounds, double elapsedSeconds, double workSeconds,
            int done, int budgetSeconds)
        {
            // Another round runs inside this call only when every condition holds: a real build,
            // not a plan step, no caller limit, a list cut by size with joints left, nothing
            // skipped as not run, rounds under the maximum, at least one joint done, and time left
            // for the next joint at the measured rate.
            return !dryRun && !inPlanStep && !hasLimit && cutBySize && left > 0 && notRun == 0
                && rounds < maxRounds && done > 0 && !IsSpent (elapsedSeconds, workSeconds, done, budgetSeconds);
        }

        public static string PaceText(double? measured, double estimated, string estimateSource)
        {
            // Stays silent while the measured rate is within a factor of 1.5 of the estimate
            // either way. With an estimate of 1 s, a measure from about 0.67 s to 1.5 s adds no
            // text. A missing or non-positive measure or estimate also adds none.
            if (!measured.HasValue || measured.Value <= 0.0 || estimated <= 0.0
                || (measured.Value <= estimated * DefaultBuilderSeconds
                    && measured.Value >= estimated / DefaultBuilderSeconds))
            {
                return string.Empty;
            }
            // This prefix must match the start of the default source text that BuildEstimate
            // writes, or the ", a default" note is lost.
            string basedOn = estimateSource.StartsWith ("an estimate: the default", StringComparison.Ordinal)
                ? ", a default" : string.Empty;
            return string.Format (CultureInfo.InvariantCulture,
                " This call measured ~{0} s per joint to build (the estimate before it was ~{1} s{2}); the estimates and questions from now on use it.",
                Seconds (measured.Value), Seconds (estimated), basedOn);
        }

        /// <summary>Whether the client was already shown a 100 line.</summary>
        internal bool ProgressEnded { get { return _progressEnded; } }
        public double? SecondsPerJoint(int done)
        {
            if (done <= 0 || WorkStartUtc == null) return null;
            // Null before any joint is done or before work began. A clock before the work start
            // counts as 0.
            return Math.Max(0.0, (Clock () - WorkStartUtc.Value).TotalSeconds) / done;
        }

        public static int BatchSize (double secondsPerJoint, int budgetSeconds, double planningSeconds)
        {
            // Planning time comes off the budget first. With a 60 s budget, 10 s of planning and 2
            // s per joint, the batch is floor(50 / 2) = 25.
            double available = Math.Max (0.0, budgetSeconds - planningSeconds);
            // A floor on the rate keeps a zero or negative rate from dividing by zero.
            double rate      = Math.Max (secondsPerJoint, 0.001);
            // At least one joint per call, even when planning ate the whole budget. The clamp to
            // int.MaxValue comes before the cast so the cast cannot overflow.
            return (int) Math.Max (1.0, Math.Min (int.MaxValue, Math.Floor (available / rate)));
        }

        public static int Calls (int total, int batch)
        {
            // Ceiling division: 25 joints in batches of 10 need 3 calls. A batch below 1 counts as
            // 1, and a total of 0 or less needs no call.
            return total > 0 ? (total + Math.Max (1, batch) - 1) / Math.Max (1, batch) : 0;
        }

        public static string Duration(double seconds)
        {
            // Below 5 s only an upper bound is stated.
            if (seconds < 5.0) return "under 5 s";
            // Rounds to the nearest 5 s: 37 s reads "about 35 s".
            if (seconds < 90.0) return string.Format(CultureInfo.InvariantCulture, "about {0:0} s", Math.Round(seconds / 5.0) * 5.0);
            // Rounds up to whole minutes below 90 min: 125 s reads "about 3 min".
            if (seconds < 5400.0) return string.Format(CultureInfo.InvariantCulture, "about {0:0} min", Math.Ceiling(seconds / 60.0));
            // Tenths of an hour: 7200 s reads "about 2 h", 9000 s reads "about 2.5 h".
            return string.Format(CultureInfo.InvariantCulture, "about {0:0.#} h", Math.Round(seconds / 360.0) / 10.0);
        }

        public static string Seconds(double seconds)
        {
            // Whole seconds from 10 s, one decimal from 0.1 s, two decimals below that, so small
            // rates do not show as 0.
            return seconds >= 10.0 ? seconds.ToString("0", CultureInfo.InvariantCulture)
                : seconds >= 0.1 ? seconds.ToString("0.#", CultureInfo.InvariantCulture)
                : seconds.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string EstimateText(int total, string unit, double secondsPerJoint,
            int budgetSeconds, double planningSeconds, string measuredBy)
        {
            return EstimateText (total, unit, secondsPerJoint, budgetSeconds,
                                 planningSeconds, measuredBy, reusedList: false);
        }
        /// <summary>With <paramref name="reusedList"/> the call's planning reuses
        /// the joint list a recent call built: the text says so instead of
        /// repeating "the search took".</summary>
        public static string EstimateText (int total, string unit, double secondsPerJoint,
            int budgetSeconds, double planningSeconds, string measuredBy, bool reusedList)
        {
            int batch = BatchSize(secondsPerJoint, budgetSeconds, planningSeconds);
            string first = string.Format (CultureInfo.InvariantCulture,
                "{0} {1} to build, {2} at ~{3} s each ({4}).",
                total, unit, Duration(total * secondsPerJoint), Seconds(secondsPerJoint), measuredBy);
            // Reuse is stated as at least 1 s. A fresh search is mentioned only from 1 s up.
            string planned = reusedList ? string.Format (CultureInfo.InvariantCulture,
                    "; a call that continues reuses the joint list, about {0:0} s of it, instead of searching again",
                    Math.Max (1.0, planningSeconds)) :
                planningSeconds >= 1.0 ? string.Format (CultureInfo.InvariantCulture,
                    "; the search took {0:0} s of it", planningSeconds) : string.Empty;
            // When one batch covers the whole list, no call count is given.
            if (batch >= total)
            {
                return first + string.Format(CultureInfo.InvariantCulture,
                    " One call builds them all within its {0} s budget ({1}{2}).", budgetSeconds, Setting, planned);
            }
            return first + string.Format(CultureInfo.InvariantCulture,
                " One call builds about {0} of them within its {1} s budget ({2}{3}), so about {4} calls with the same arguments: each continues where the last stopped (the ones already built are skipped).",
                batch, budgetSeconds, Setting, planned, Calls(total, batch));
        }

        /// <summary>The key a call's measured seconds per joint is remembered
        /// under: the tool, and for the run plan also its preset.</summary>
        public static string BuildKey(string tool, string entryName)
        {
            // For the run plan the preset is trimmed and upper-cased, so names that differ only in
            // case or outer spaces share one measure. A null preset gives the key
            // "obdedor_run_plan:".
            return tool == "obdedor_run_plan" ? tool + ":" + (entryName ?? string.Empty).Trim().ToUpperInvariant() : tool;
        }

        /// <summary>A call that really built: what its dry run is measured
        /// against from then on.</summary>
        public static void NoteRealBuild(string key, double? secondsPerJoint)
        {
            if (secondsPerJoint.HasValue)
            {
                double measured = secondsPerJoint.Value;
                // Zero, negative, infinite and NaN rates are not remembered, so a later estimate
                // never rests on them.
                if (measured > 0.0 && !double.IsInfinity (measured))
                    RealBuildSeconds[key] = measured;
            }
        }
        internal static void ClearRealBuilds () { RealBuildSeconds.Clear (); }
        /// <remarks>The default that stands in for a measurement.</remarks>
        public static double DefaultBuildSeconds (string tool, int planSteps)
        {
            return string.Equals (tool, "obdedor_insert_component", StringComparison.Ordinal)
                ? DefaultComponentSeconds
                : string.Equals (tool, "obdedor_run_plan", StringComparison.Ordinal)
                    ? Math.Max (1.0, DefaultPlanStepSeconds * Math.Max (1, planSteps))
                    : DefaultBuilderSeconds;
        }

        /// <summary>Best rate this call can use for its dry run: this call's own
        /// measured real builds, then the last measured real build with the
        /// tool, then a default. The dry run's own measure
        /// (<paramref name="dryRunSeconds"/>) replaces it when it took longer.</summary>
        public static (double Seconds, string EstimateSource) BuildEstimate(
            string key, string tool, int planSteps,
            double? runRealSeconds, double? dryRunSeconds)
        {
            double basis; string source;
            // This apply's own real builds come first, then the last real build remembered under
            // the key, then a default.
            if (runRealSeconds.HasValue && runRealSeconds.Value > 0.0)
            {
                basis = runRealSeconds.Value; source = "measured by the earlier real calls of this apply";
            }
            else if (RealBuildSeconds.TryGetValue(key, out double measured))
            {
                basis = measured; source = "measured by the last real build with " + tool + " in this server";
            }
            else
            {
                basis = DefaultBuildSeconds(tool, planSteps);
                source = "an estimate: the default for " +
                    (string.Equals (tool, "obdedor_insert_component", StringComparison.Ordinal)
                        ? "a component insert"
                        : string.Equals (tool, "obdedor_run_plan", StringComparison.Ordinal)
                            ? "a hand-made joint's steps"
                            : "a builder") +
                    ", since a dry run only checks and no real build was measured yet; a short real call (dryRun=false, confirm=true, limit=2) measures the real time, and the estimates after it use that";
            }
            // A dry run slower than the basis replaces it, so the estimate is never below what was
            // actually seen.
            if (dryRunSeconds is double dry && dry > basis)
            {
                basis = dry;
                source = "measured by the dry run, which took longer than a build is expected to";
            }
            return (basis, source);
        }

        /// <remarks>Empty when the search was no bill or the reuse saves no call.</remarks>
        public static string ReuseText(
            int total, double secondsPerJoint, int budgetSeconds, double searchSeconds,
            bool more)
        {
            // Under 1 s of search, reuse saves nothing worth saying.
            if (total <= 0 || secondsPerJoint <= 0.0 || searchSeconds < 1.0)
            {
                return string.Empty;
            }
            int batch = BatchSize(secondsPerJoint, budgetSeconds, searchSeconds);
            // The continuing calls are sized as if reuse left about 1 s of planning. The text
            // appears only when that needs fewer calls than repeating the search in every call.
            return Calls(total, BatchSize(secondsPerJoint, budgetSeconds, 1.0)) >= Calls(total, batch)
                ? string.Empty
                : string.Format(CultureInfo.InvariantCulture, " The search ({0:0} s) is not repeated: the calls that continue reuse its joint list ({1}); with a search in every call it would be about {2}{3} call(s).",
                    searchSeconds, "connections.applySearchCacheMinutes", Calls(total, batch), more ? " more" : string.Empty);
        }

        public static string LeftText(int done, int left, string unit, bool dryRun,
            bool stoppedOnTime, int budgetSeconds, double planningSeconds,
            double? secondsPerJoint, bool planStep, double? nextPlanningSeconds,
            double? elapsedSeconds, bool planningCut)
        {
            return LeftText (done, left, unit, dryRun, stoppedOnTime, budgetSeconds, planningSeconds,
                             secondsPerJoint, planStep, nextPlanningSeconds, elapsedSeconds, planningCut,
                             null);
        }
        public static string LeftText(int done, int left, string unit, bool dryRun,
            bool stoppedOnTime, int budgetSeconds, double planningSeconds,
            double? secondsPerJoint, bool planStep, double? nextPlanningSeconds,
            double? elapsedSeconds, bool planningCut, double? sizedSecondsPerJoint)
        {
            return LeftText (done, left, unit, dryRun, stoppedOnTime, budgetSeconds, planningSeconds,
                             secondsPerJoint, planStep, nextPlanningSeconds, elapsedSeconds, planningCut,
                             sizedSecondsPerJoint, null, false);
        }
        public static string LeftText(int done, int left, string unit, bool dryRun,
            bool stoppedOnTime, int budgetSeconds, double planningSeconds,
            double? secondsPerJoint, bool planStep, double? nextPlanningSeconds,
            double? elapsedSeconds, bool planningCut,
            double? sizedSecondsPerJoint,
            double? searchSeconds, bool reusedList)
        {
            // Nothing left means no text at all.
            if (left <= 0) return string.Empty;
            // A reused list gives no search share. Otherwise the search share is capped at the
            // planning time, and a missing search time counts the whole planning as search.
            double searchShare   = reusedList ? 0.0 : Math.Min (planningSeconds,
                                   searchSeconds ?? planningSeconds);
            // The part of planning that followed the search, spent reading each joint.
            double readingShare  = planningSeconds - searchShare;
            string planSplit     = reusedList ? planningSeconds >= 1.0
                                       ? string.Format (CultureInfo.InvariantCulture,
                                     "; reading the joints of the reused list took {0:0} s of it, with no new search",
                                     planningSeconds) : string.Empty
                                 : searchShare >= 1.0 && readingShare >= 1.0
                                       ? string.Format (CultureInfo.InvariantCulture,
                                     "; the search took {0:0} s and reading the joints {1:0} s of it",
                                     searchShare, readingShare)
                                 : searchShare >= 1.0 ? string.Format (CultureInfo.InvariantCulture,
                                     "; the search took {0:0} s of it", searchShare)
                                 : readingShare >= 1.0 ? string.Format (CultureInfo.InvariantCulture,
                                     "; reading the joints took {0:0} s of it", readingShare)
                                 : string.Empty;
            // The order of this chain matters: a plan step first, then the planning-cut cases,
            // most specific first, then a plain budget stop. Anything that did not stop on time
            // was cut by the limit.
            string stop          = stoppedOnTime && planStep
                ? "the plan's time budget (maxSeconds) ran out"
                : stoppedOnTime && planningCut && !dryRun && done > 0
                  && sizedSecondsPerJoint.HasValue
                    ? string.Format (CultureInfo.InvariantCulture,
                    "this call planned the {0} it can build within its {1} s budget ({2}) at ~{3} s per joint{4}",
                    done, budgetSeconds, Setting, Seconds(sizedSecondsPerJoint.Value),
                    elapsedSeconds.HasValue ? string.Format (CultureInfo.InvariantCulture,
                        "; the call took {0:0} s", elapsedSeconds.Value) : string.Empty)
                : stoppedOnTime && planningCut && done == 0
                  ? string.Format(CultureInfo.InvariantCulture,
                    "the planning (reading each joint and what already joins it) stopped after {0:0} s of the call's {1} s budget ({2}) before any joint was ready{3}",
                    planningSeconds, budgetSeconds, Setting,
                    elapsedSeconds.HasValue ? string.Format (CultureInfo.InvariantCulture,
                        "; the call took {0:0} s", elapsedSeconds.Value) : string.Empty)
                : stoppedOnTime && planningCut
                  ? string.Format(CultureInfo.InvariantCulture,
                    "the planning stopped after {0:0} s of the call's {1} s budget ({2}) to keep the rest for {3} the {4} planned{5}",
                    planningSeconds, budgetSeconds, Setting,
                    dryRun ? "checking" : "building", done,
                    elapsedSeconds.HasValue ? string.Format (CultureInfo.InvariantCulture,
                        "; the call took {0:0} s", elapsedSeconds.Value) : string.Empty)
                : stoppedOnTime ? string.Format(CultureInfo.InvariantCulture,
                    "the call's time budget ({0} s, {1}{2}) was spent",
                    budgetSeconds, Setting, planSplit)
                : "the limit cut the list";
            string text          = dryRun
                ? string.Format(CultureInfo.InvariantCulture,
                    "This dry run checked the first {0} of {1} {2}: {3} were not checked ({4}). Each is checked as it is built: one that fails is listed and does not stop the others.",
                    done, done + left, unit, left, stop)
                : string.Format(CultureInfo.InvariantCulture,
                    "{0} more {1} are LEFT ({2}). Call again with the same arguments to continue: the ones already built are skipped" + (stoppedOnTime ? "." : " (some of the rest may turn out to be skipped as already connected)."),
                    left, unit, stop);
            if (secondsPerJoint.HasValue && secondsPerJoint.Value > 0.0 && !planStep)
            {
                double rate     = secondsPerJoint.Value;
                int    batch    = BatchSize(rate, budgetSeconds,
                                            nextPlanningSeconds ?? planningSeconds);
                text += string.Format(CultureInfo.InvariantCulture,
                    " At ~{0} s each the {1} left take {2}", Seconds(rate), left, Duration(left * rate))
                    + (stoppedOnTime && batch < left
                        ? string.Format(CultureInfo.InvariantCulture,
                            ", about {0} more call(s) of about {1} {2} each.", Calls(left, batch), batch, unit)
                        : ".");
                // The reuse note is added only when the next call's planning is known and this
                // call did not already reuse a list.
                if (stoppedOnTime && nextPlanningSeconds.HasValue && !reusedList)
                {
                    text += ReuseText (left, rate, budgetSeconds, searchShare, more: true);
                }
            }
            // When the search alone took over 60% of the budget and the list cannot be reused, the
            // text points at narrowing the guids or raising the setting.
            if (stoppedOnTime && !dryRun && !planStep && !nextPlanningSeconds.HasValue
                && searchShare > budgetSeconds * 0.6)
            {
                text += string.Format(CultureInfo.InvariantCulture,
                    " The search alone took {0:0} s of the {1} s: pass guids for one part of the model at a time, or raise {2} if the client allows longer calls.",
                    searchShare, budgetSeconds, Setting);
            }
            return text;
        }
        /// <remarks>Replaceable in tests only.</remarks>
        internal static Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// Shared by every box in the process and kept across calls. The keys come from BuildKey
        /// and are compared ordinally.
        /// </summary>
        private static readonly ConcurrentDictionary<string, double> RealBuildSeconds =
            new ConcurrentDictionary<string, double> (StringComparer.Ordinal);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Services;
// The plan resume store: which runs stopped at a step (onError=stop, nothing rolled back) and what
// those steps were, so a run_plan call can pass resumeFrom, give the same steps again, and have the
// earlier ones replayed from this store instead of run.

namespace TeklaMcpServer.Tools {
    /// <summary>One step of a run's block up to and past where it stopped, as the server ran it: the id, the tool, and
    /// the arguments as given (defaults and $-links only ever add, so a later plan that repeats these arguments is the
    /// same step). Enough to check the next plan against what already ran and to hand the already-answered steps back.</summary>
    internal sealed class PlanResumePoint {
        public PlanResumePoint(string key, DateTime timeUtc, string stopStep, IReadOnlyList<PlanResumeStep> steps, IReadOnlyList<string> created) {
            Key = key;
            TimeUtc = timeUtc;
            StopStep = stopStep;
            Steps = steps;
            Created = created;
        }
        /// <summary>The stopped run's key in the plan history: a resume names it before the step it stopped at
        /// (run_plan resumeFrom=runId/stepId).</summary>
        public string Key { get; }
        public DateTime TimeUtc { get; }
        /// <summary>The step that stopped the run; a resume starts there.</summary>
        public string StopStep { get; }
        /// <summary>The steps that ran before it (it is at index Steps.Count of a resumed plan), by what they were asked.</summary>
        public IReadOnlyList<PlanResumeStep> Steps { get; }
        /// <summary>The created[] of the plan as the server answered it (the stopped plan as the server ran it, a resume as
        /// the server will): the answer for a prior step that produced no references of its own.</summary>
        public IReadOnlyList<string> Created { get; }
        /// <summary>Set, under the store's lock, when a resume of this run starts executing, and kept set after it ends
        /// whatever the outcome: the run's later steps have then run, or may be running, and giving the same steps again
        /// must not run them twice (null on a free point; a second resume of a used point is refused).</summary>
        public DateTime? UsedUtc { get; set; }
        /// <summary>The runId/stepId a later plan's resumeFrom must give to resume this run.</summary>
        public string ResumeFrom { get { return Key + "/" + StopStep; } }
    }

    /// <summary>The resume store: which runs stopped at a step (onError=stop, nothing rolled back) and what those steps were, so a run_plan call
    /// can pass resumeFrom, give the same steps again, and have the earlier ones replayed from here instead of run.</summary>
    internal static class PlanResume {
        /// <summary>How long a stopped run stays resumable. Comparing a handful of overlaps needs the last run or two,
        /// and what a model does after a stop is resume soon or start over.</summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);

        /// <summary>How many points are kept at once; the oldest is dropped first.</summary>
        public const int MaxPoints = 20;

        static readonly object Sync = new object();
        static readonly List<PlanResumePoint> Points = new List<PlanResumePoint>();

        /// <summary>A resumeFrom value as a model gives it: the stopped run's runId and the step it stopped at, as the
        /// last run's answer names them (resumeFrom), e.g. "3f2a9c1b7d4e/weld2".</summary>
        public static (string RunId, string StepId) Parse(string text) {
            // A null resumeFrom becomes empty and is refused below with the same message as any
            // malformed text, never a null exception.
            string value = (text ?? string.Empty).Trim();
            // The last slash splits, so the run id takes everything before it and the step id
            // cannot hold a slash. "3f2a9c1b7d4e/weld2" gives ("3f2a9c1b7d4e", "weld2").
            int slash = value.LastIndexOf('/');
            // A slash first ("/weld2") leaves no run id, and a slash last ("3f2a/") leaves no step
            // id; both are refused.
            if (slash <= 0 || slash == value.Length - 1) {
                throw new ArgumentException("resumeFrom '" + text + "' is not \"<runId>/<stepId>\": a stopped run's answer names it (resumeFrom), e.g. \"3f2a9c1b7d4e/weld2\".");
            }
            string runId = value.Substring(0, slash);
            // The run id is checked against the plan history's own rule, so a resume can only name
            // a key that history could have issued.
            if (!PlanHistory.IsValidRunId(runId)) {
                throw new ArgumentException("resumeFrom '" + text + "': '" + runId + "' is not a run id (1-40 letters, digits, - and _).");
            }
            return (runId, value.Substring(slash + 1));
        }

        /// <summary>A step's arguments as a comparable string: the top-level keys sorted ordinally, each value as it was
        /// given, so two requests for the same arguments compare the same.</summary>
        public static string ArgsText(IReadOnlyDictionary<string, JsonElement> args) {
            // Only the top-level keys are sorted. {"b":1,"a":2} and {"a":2,"b":1} give the same
            // text, but keys inside a nested object keep the order they were given in, so
            // reordering there makes a different step.
            return JsonSerializer.Serialize(
                args.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
        }

        /// <summary>Whether "nothing ran it again" can stop at a prefix: a step that ended without change (refused or not-run)
        /// did nothing; a step that failed says how many items it changed (summary.succeeded), and one that says nothing,
        /// or whose succeeded is not a number, might already have changed something.
        /// (null when resuming past it is safe.)</summary>
        public static string StopLeftNothing(string status, JsonObject result) {
            // These statuses mean the step made no change, so a resume may run it again whatever
            // its answer says.
            if (status == "refused" || status == "not-run") {
                return null;
            }
            // The "summary" and "succeeded" keys are looked up ignoring case. A missing result,
            // summary or succeeded leaves this null and falls through to the refusal below.
            JsonValue succeeded = (result != null
                ? result.FirstOrDefault(p => string.Equals(p.Key, "summary", StringComparison.OrdinalIgnoreCase)).Value as JsonObject
                : null)?.FirstOrDefault(p => string.Equals(p.Key, "succeeded", StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
            // Only a whole int counts. A string, a fraction or a value past int range fails
            // TryGetValue and is treated as "said nothing".
            if (succeeded != null && succeeded.TryGetValue<int>(out int n)) {
                // Zero succeeded items means nothing changed, so a resume is allowed. Three
                // succeeded items means a rerun would repeat those three.
                return n == 0 ? null
                    : "it " + status + " after " + n.ToString(CultureInfo.InvariantCulture) + " of its item(s) succeeded, so running it again would make or change those twice";
            }
            return "it " + status + " without saying what it changed (no summary in its answer), so running it again could make or change something twice";
        }

        /// <summary>Keep the stopped run (replacing an earlier one with the same key), after dropping the points older than
        /// <see cref="MaxAge"/> when it stopped; at most <see cref="MaxPoints"/> are kept, the oldest dropped first.</summary>
        public static void Remember(PlanResumePoint point) {
            lock (Sync) {
                // Pruning is measured from the new point's stop time, not from the clock, so
                // points older than MaxAge relative to this run go first.
                Prune(point.TimeUtc);
                // Keys are unique in the store: a run that stops again under the same key replaces
                // its earlier point, along with that point's UsedUtc.
                Points.RemoveAll(p => p.Key == point.Key);
                Points.Add(point);
                while (Points.Count > MaxPoints) {
                    // Add always appends, so index 0 is the longest-held point. With MaxPoints 20,
                    // adding a 21st drops exactly one.
                    Points.RemoveAt(0); // oldest first
                }
            }
        }

        /// <summary>Remember when a resume of <paramref name="point"/> was first given: after that its later steps run (or
        /// might still be running), and a second resume of it must not run them twice. Under the store's lock; only the
        /// first time is kept.</summary>
        public static void MarkUsed(PlanResumePoint point, DateTime timeUtc) {
            lock (Sync) {
                // ??= keeps the first time. A later mark never moves UsedUtc forward, so the
                // refusal message names when the first resume began.
                point.UsedUtc ??= timeUtc;
            }
        }

        /// <summary>Take <paramref name="point"/> for a resume, marking it used, or refuse it: another resume already took it
        /// (its later steps ran or are running). The store's lock, so two concurrent resumes cannot both take it.</summary>
        public static void Claim(PlanResumePoint point, DateTime timeUtc) {
            lock (Sync) {
                // This check and the set below share one lock, so of two concurrent resumes
                // exactly one sets UsedUtc and the other is refused.
                if (point.UsedUtc != null) {
                    throw new ArgumentException("resumeFrom '" + point.ResumeFrom + "': run '" + point.Key + "' was already resumed at "
                        + point.UsedUtc.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC (or a resume of it is running now), so its later steps ran or are running; resume from the newer run its answer named, if it stopped too. Nothing was run.");
                }
                point.UsedUtc = timeUtc;
            }
        }

        /// <summary>Give <paramref name="point"/> back: a resume that failed before its plan could run (the model, the
        /// connection) took it but left its later steps unrun, so the next resume may take it.</summary>
        public static void Release(PlanResumePoint point) {
            lock (Sync) {
                // This clears UsedUtc whoever set it. It belongs only after a Claim whose plan
                // never started, or a run already under way could be resumed twice.
                point.UsedUtc = null;
            }
        }

        /// <summary>Check a plan against a stopped run and say which prefix the store holds for it: <c>resumeFrom</c> names
        /// the run and the step it stopped at, the plan gives the same leading steps (count, ids, tools, arguments), and
        /// the run was kept and not resumed yet. Else an exception that says what was wrong. The entry point then
        /// replays the prior steps' answers instead of running them, and runs the rest.</summary>
        public static (PlanResumePoint Point, int ResumeIndex) Match(string resumeFrom, IReadOnlyList<PlanStep> plan, DateTime nowUtc) {
            var (key, stepId) = Parse(resumeFrom);
            PlanResumePoint point;
            lock (Sync) {
                // Pruning uses the request's time, so a point past MaxAge is gone before lookup
                // and reported as not kept rather than as expired.
                Prune(nowUtc);
                point = Points.FirstOrDefault(p => p.Key == key);
            }
            if (point == null) {
                throw new ArgumentException("resumeFrom '" + resumeFrom + "': no stopped run '" + key + "' to resume in this server. A stopped run (onError=stop, no rollbackCreated) is kept "
                    + MaxAge.TotalHours.ToString(CultureInfo.InvariantCulture) + " h, in memory only (a server restart forgets it). Run the plan from the start.");
            }
            // This is an early refusal for a resume that came too late. Claim repeats the test
            // under the lock, and that is the check that decides between concurrent resumes.
            if (point.UsedUtc != null) {
                throw new ArgumentException("resumeFrom '" + resumeFrom + "': run '" + key + "' was already resumed at "
                    + point.UsedUtc.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC, so its steps from '" + point.StopStep + "' on ran; resume from the newer run its answer named, if it stopped too.");
            }
            if (!string.Equals(stepId, point.StopStep, StringComparison.Ordinal)) {
                throw new ArgumentException("resumeFrom '" + resumeFrom + "': run '" + key + "' stopped at step '" + point.StopStep + "', not '" + stepId + "'; a resume starts at the step that stopped it (resumeFrom=\"" + point.ResumeFrom + "\").");
            }
            int resumeIndex = -1;
            // The first step with this id is taken. Step ids are compared with == on strings,
            // which is ordinal, the same rule as the StopStep check above.
            for (int i = 0; i < plan.Count; i++) {
                if (plan[i].Id == stepId) {
                    resumeIndex = i;
                    break;
                }
            }
            if (resumeIndex < 0) {
                throw new ArgumentException("resumeFrom '" + resumeFrom + "': this plan has no step '" + stepId + "'. Give the same plan again, with that step fixed.");
            }
            // The stop step must sit right after the recorded prefix. A stored run of 3 steps
            // needs the stop step at plan index 3, so adding or removing an earlier step is
            // refused.
            if (resumeIndex != point.Steps.Count) {
                throw new ArgumentException("resumeFrom '" + resumeFrom + "': run '" + key + "' ran " + point.Steps.Count.ToString(CultureInfo.InvariantCulture)
                    + " step(s) before '" + stepId + "', this plan has " + resumeIndex.ToString(CultureInfo.InvariantCulture)
                    + ". Give the same plan again; only '" + stepId + "' and the steps after it may change.");
            }
            for (int i = 0; i < resumeIndex; i++) {
                PlanResumeStep ran = point.Steps[i];
                PlanStep now = plan[i];
                // Arguments are compared as ArgsText strings. The stored Args must have been made
                // by ArgsText in the same way, or identical steps would not match.
                if (ran.Id != now.Id || ran.Tool != now.Tool.Name || ran.Args != ArgsText(now.Args)) {
                    throw new ArgumentException("resumeFrom '" + resumeFrom + "': step " + i.ToString(CultureInfo.InvariantCulture) + " ('" + now.Id + "', " + now.Tool.Name + ") is not the step '" + ran.Id
                        + "' (" + ran.Tool + ") run '" + key + "' ran, with the same arguments. Only '" + stepId + "' and the steps after it may change.");
                }
            }
            return (point, resumeIndex);
        }

        internal static void Clear() {
            lock (Sync) {
                Points.Clear();
            }
        }

        /// <summary>Drop the points that stopped more than <see cref="MaxAge"/> before <paramref name="nowUtc"/>.</summary>
        static void Prune(DateTime nowUtc) {
            // Strictly greater than MaxAge, so a point exactly two hours old is still kept.
            Points.RemoveAll(p => nowUtc - p.TimeUtc > MaxAge);
        }
    }
}

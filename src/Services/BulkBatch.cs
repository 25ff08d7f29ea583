using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services;

/// <summary>
/// Walks a long list of objects one call at a time. A call stops before it runs out of time and
/// says how far it got, so the caller can call again with the same arguments to continue.
/// </summary>
/// <remarks>
/// Outside a plan step a call's budget is read from <see cref="SecondsVariable"/> (45 seconds by
/// default). Inside one, <see cref="StepDeadline"/> decides when to stop. A walk whose state was
/// kept by an earlier call resumes where that call stopped.
/// </remarks>
internal sealed class BulkBatch
{
    /// <summary>The environment variable that sets the per-call budget in seconds.</summary>
    public const string SecondsVariable = "TEKLA_MCP_BULK_SECONDS_PER_CALL";

    /// <summary>The per-call budget when the variable is unset or invalid.</summary>
    public const int DefaultSecondsPerCall = 45;

    /// <summary>The largest per-call budget the variable may set.</summary>
    public const int HardMaxSecondsPerCall = 3600;

    /// <summary>The most objects one walk may be given.</summary>
    public const int MaxTargets = 2000000;

    /// <summary>
    /// The value of <see cref="SecondsVariable"/>, capped at <see cref="HardMaxSecondsPerCall"/>,
    /// or 45 when it is unset, blank or not a positive whole number.
    /// </summary>
    /// <remarks>
    /// Invalid values fall back to the default rather than being clamped to a floor.
    /// </remarks>
    /// <param name="text">The variable's value.</param>
    internal static int ReadSeconds(string? text)
    {
        // Blank, zero, negative and non-numeric text all give 45; "7200" gives 3600. Leading and
        // trailing spaces are trimmed before parsing.
        return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) && seconds > 0
            ? Math.Min(HardMaxSecondsPerCall, seconds)
            : DefaultSecondsPerCall;
    }

    /// <summary>Where a walk stands; kept between calls so a later call can continue it.</summary>
    internal sealed class State
    {
        /// <summary>How many objects the whole walk covers.</summary>
        public int Total { get; set; }

        /// <summary>The first object not yet worked on - the walk resumes here.</summary>
        public int Next { get; set; }

        /// <summary>How many objects were worked on so far.</summary>
        public int Succeeded { get; set; }

        /// <summary>How many could not be worked on.</summary>
        public int Failed { get; set; }

        /// <summary>The tool's own data, carried with the walk.</summary>
        public object? Extra { get; set; }
    }

    /// <summary>
    /// Null when the walk cannot be resumed; then nothing is stored or removed between calls.
    /// </summary>
    private readonly string? _key;
    /// <summary>
    /// Taken when the walk begins and passed to the store, so a stored walk carries the stamp of
    /// the call that first kept it.
    /// </summary>
    private readonly ResumableRuns.Stamp _stamp;
    /// <summary>Whether the tool that runs this changes the model.</summary>
    private readonly bool _changing;
    private readonly State _state;
    /// <summary>Seconds.</summary>
    private readonly int _budget;
    /// <summary>
    /// Set once the walk's state has been stored, so later calls of the same walk do not store it
    /// again.
    /// </summary>
    private ResumableRuns.Entry? _entry;

    /// <summary>The tool's own data for this walk, created on first use and kept with the walk's state.</summary>
    public T Extra<T>(Func<T> create) where T : class
        => _state.Extra as T ?? (T)(_state.Extra = create());

    private BulkBatch(
        string? key, ResumableRuns.Stamp stamp, bool changing, State state,
        ResumableRuns.Entry? entry, string? startedOver, bool inStep, int budget)
    {
        _key = key;
        _stamp = stamp;
        _changing = changing;
        _state = state;
        _entry = entry;
        StartedOver = startedOver;
        InPlanStep = inStep;
        _budget = budget;
        // Every timing in this call, from the budget check to the reported seconds, counts from
        // here.
        StartUtc = Clock();
        // Captured before any work, so Start stays fixed while the shared state's Next moves on.
        Start = state.Next;
    }

    /// <summary>The first object of this call.</summary>
    public int Start { get; }

    /// <summary>How many objects the whole walk covers.</summary>
    public int Total => _state.Total;

    /// <summary>Whether this runs as a step of a plan, where the step's deadline decides when to stop.</summary>
    public bool InPlanStep { get; }

    /// <summary>Why a stored walk could not be continued and was started again; otherwise null.</summary>
    public string? StartedOver { get; }

    /// <summary>When this call's part of the walk began.</summary>
    public DateTime StartUtc { get; }

    /// <summary>Which call of the walk this is, counting from one.</summary>
    public int Call => _entry?.Calls ?? 1;

    /// <summary>Starts or resumes a walk over <paramref name="targets"/>, looked up by the tool,
    /// the model, the arguments and the objects.</summary>
    public static BulkBatch Begin(
        string tool, string? modelKey, IReadOnlyList<string> targets,
        IEnumerable<string> arguments)
    {
        // Taken before anything is looked up, so it reflects the moment this walk began.
        ResumableRuns.Stamp stamp = ResumableRuns.Take();
        bool inStep = StepDeadline.InStep;
        bool? changes = ParallelCalls.CurrentCallChangesModel;

        // Resumable only outside a plan step, when it is known whether the call changes the model,
        // and for a known model.
        string? key = null;
        ResumableRuns.Entry? entry = null;
        string? startedOver = null;
        // An empty list is never kept: it finishes in its first call with nothing to resume.
        if (!inStep && changes.HasValue && modelKey != null && ResumableRuns.Enabled && targets.Count > 0)
        {
            key = KeyOf(tool, modelKey, targets, arguments);
            entry = ResumableRuns.TryGet(key, changes.Value, out startedOver);
            // A kept walk resumes only when it covers the same number of objects and still has
            // objects left; it never resumes inside a plan step, because the key is always null
            // there.
            if (entry?.State is State kept && kept.Total == targets.Count && kept.Next < kept.Total)
            {
                // The stored entry is passed along, so Call counts this call into the walk and
                // Finish does not store it again.
                return new BulkBatch(key, stamp, changes.Value, kept, entry, null, false, SecondsPerCall());
            }
            if (entry != null)
            {
                // A stored walk that is already finished or covers a different number of objects
                // is dropped.
                ResumableRuns.Remove(key);
                // Cleared so that this call is treated as a fresh first call and its walk is
                // stored anew if it stops early.
                entry = null;
            }
        }
        // A fresh walk from the first object; startedOver says why a kept walk, if there was one,
        // was not continued.
        return new BulkBatch(key, stamp, changes.GetValueOrDefault(), new State { Total = targets.Count }, null, startedOver, inStep, SecondsPerCall());
    }

    /// <summary>The key a resumable walk is looked up by: the same tool, on the same model, with the
    /// same arguments and objects.</summary>
    internal static string KeyOf(string tool, string modelKey, IReadOnlyList<string> targets, IEnumerable<string> arguments)
        => ResumableRuns.KeyOf(tool, modelKey, arguments.Concat(new[] { "targets:" + targets.Count.ToString(CultureInfo.InvariantCulture), string.Join(",", targets) }));

    /// <summary>Sorts a list that came from the selection, so the same objects always come in the
    /// same order; an explicit list keeps the caller's order.</summary>
    public static List<string> Ordered(List<string> resolved, bool fromSelection)
        => fromSelection ? resolved.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList() : resolved;

    /// <summary>
    /// Whether a call that has worked on <paramref name="done"/> objects and has run for
    /// <paramref name="elapsedSeconds"/> has no room left for another.
    /// </summary>
    /// <remarks>
    /// Stops when one more object at the average rate so far would cross the budget.
    /// </remarks>
    public static bool IsSpent(double elapsedSeconds, int done, int budgetSeconds)
        => done > 0 && elapsedSeconds + elapsedSeconds / done > budgetSeconds;

    /// <summary>
    /// Reports progress and says whether the walk should stop before the object at
    /// <paramref name="index"/>.
    /// </summary>
    /// <param name="objects">What the objects are, for the progress message.</param>
    /// <remarks>
    /// Inside a plan step the step's deadline decides; otherwise the call's time budget.
    /// </remarks>
    public bool ShouldStop(int index, string objects = "objects")
    {
        if (ToolProgress.Enabled && Total > 0)
        {
            ToolProgress.Report(index, Total, string.Format(
                CultureInfo.InvariantCulture, "{0} of {1} {2}", index, Total, objects));
        }
        // The count of objects this call handled, not the whole walk's, so the average rate
        // reflects only this call.
        int done = index - Start;
        return InPlanStep
            ? StepDeadline.ShouldStop(done)
            : IsSpent((Clock() - StartUtc).TotalSeconds, done, _budget);
    }

    /// <summary>
    /// Records where the walk got to and returns the batch summary the tool reports back.
    /// <c>null</c> when there is nothing to say: one call handled the whole list from the start.
    /// </summary>
    public BulkBatchDto? Finish(int next, int succeeded, int failed, string objects = "object(s)", bool dryRun = false)
    {
        // Next is overwritten, but the success and failure counts add up across calls; passing
        // this call's counts alone keeps the walk's totals right.
        _state.Next = next;
        _state.Succeeded += succeeded;
        _state.Failed += failed;
        // Clamped so a next past the end reads as finished rather than negative.
        int remaining = Math.Max(0, _state.Total - next);
        double seconds = Math.Max(0.0, (Clock() - StartUtc).TotalSeconds);

        // Objects a plan step left undone are reported to the step's deadline, because a step is
        // not resumed here.
        if (InPlanStep && remaining > 0)
        {
            StepDeadline.NoteNotRun(remaining);
        }

        if (_key != null)
        {
            // A finished walk is removed, so a later call with the same arguments starts over
            // instead of finding nothing left to do.
            if (remaining == 0)
            {
                ResumableRuns.Remove(_key);
            }
            else if (_entry == null)
            {
                _entry = ResumableRuns.Store(_key, _stamp, _changing, _state);
            }
        }
        // A dry run over more than ListAllUpTo objects still gets a summary, so its timing can
        // guide the real run.
        if (remaining == 0 && Call == 1 && StartedOver == null)
        {
            if (!dryRun || _state.Total <= BulkAnswer.ListAllUpTo)
            {
                return null;
            }
        }
        // Kept is true when the walk was stored for a later call, or when nothing is left; only a
        // stopped walk that could not be stored gives the "pass the rest explicitly" message.
        return Describe(_state.Total, Start, next, Call, seconds, InPlanStep ? null : _budget, _state.Succeeded, _state.Failed, objects, _entry != null || remaining == 0, dryRun, StartedOver);
    }

    /// <summary>The batch summary for a call that worked from <paramref name="from"/> to
    /// <paramref name="next"/> of <paramref name="total"/> objects.</summary>
    /// <param name="seconds">How long this call ran.</param>
    /// <param name="budget">The per-call budget in seconds, or <c>null</c> inside a plan step.</param>
    internal static BulkBatchDto Describe(int total, int from, int next, int call, double seconds, int? budget, int succeeded, int failed, string objects, bool kept, bool dryRun, string? startedOver)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // The objects this call handled. The rate and the estimate use only these, not the walk's
        // earlier calls.
        int worked = Math.Max(0, next - from);
        int remaining = Math.Max(0, total - next);
        double? ms = worked > 0 ? Math.Round(1000.0 * seconds / worked, 1) : null;
        // Estimates the calls still needed: 1500 left at 20 ms each over a 45 s budget gives 30 s,
        // so 1 call. Never below 1 while objects remain, and null when this call handled nothing
        // or runs inside a plan step.
        int? more = remaining > 0 && ms is double perObject && budget is int budgetSeconds && perObject > 0
            ? Math.Max(1, (int)Math.Ceiling(remaining * perObject / 1000.0 / Math.Max(1, budgetSeconds)))
            : null;
        string detail;
        if (remaining == 0)
        {
            detail = call > 1
                ? string.Format(c, "Complete: all {0} {1} handled over {2} calls ({3} in this one).", total, objects, call, worked)
                : string.Format(c, "Complete: all {0} {1} handled in one call.", total, objects);
            // Named for the rate it holds: the milliseconds per object in this dry run.
            if (dryRun && ms is double remaining_at_rate)
            {
                detail += string.Format(c, " A real run is time-boxed the same way ({0} s per call); writing takes longer than this dry run's {1} ms per object.", budget ?? DefaultSecondsPerCall, remaining_at_rate);
            }
        }
        else if (budget == null)
        {
            detail = string.Format(
                c, "{0} of {1} {2} handled; {3} were not run: the plan's time budget ran out.",
                next, total, objects, remaining);
        }
        else
        {
            string done = string.Format(
                c, "{0} of {1} {2} handled ({3} in this call, {4:0.0} s, the {5} s budget per call); {6} left: ",
                next, total, objects,
                worked, seconds, budget, remaining);
            // Text for a stopped walk that was not stored for a later call.
            string again = kept ? "call again with the SAME arguments to continue" : "continuing is off (TEKLA_MCP_RESUME_MINUTES=0), so pass the rest explicitly";
            string rate = more is int calls
                ? string.Format(c, " (about {0} more call(s) at this call's rate).", calls)
                : ".";
            detail = done + again + rate;
        }
        if (startedOver is not null)
        {
            detail += " Started again from the first object: " + startedOver + ".";
        }
        return new BulkBatchDto(total, from, next, remaining, remaining == 0, call, Math.Round(seconds, 1), budget, ms, more, succeeded, failed, detail, startedOver);
    }

    /// <summary>The clock calls are timed with; settable so tests can replace it.</summary>
    internal static Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>The most seconds one call (not one plan step) may spend over its objects;
    /// settable so tests can replace it.</summary>
    internal static Func<int> SecondsPerCall { get; set; } =
        () => ReadSeconds(EnvVars.Get(SecondsVariable));
}

/// <summary>
/// Trims a bulk tool's per-object rows so a large answer stays small, keeping every failure and a
/// few successful examples.
/// </summary>
internal static class BulkAnswer
{
    /// <summary>Most rows an answer lists whole before it is trimmed.</summary>
    public const int ListAllUpTo = 200;

    /// <summary>How many successful rows a trimmed answer keeps as examples.</summary>
    public const int ExampleRows = 5;

    /// <summary>How many failure rows a trimmed answer keeps.</summary>
    public const int MaxFailureRows = BulkAnswer.ListAllUpTo;

    /// <summary>The rows worth restating - every failure, up to <see cref="MaxFailureRows"/>, and at
    /// most <see cref="ExampleRows"/> of the first to succeed - and how many others were left
    /// out. Generic, because a write's rows are typed.</summary>
    public static (List<T> Rows, int NotListed) Trim<T>(IReadOnlyList<T> rows, Func<T, bool> success)
    {
        // Short answers go back whole; Cut relies on NotListed being 0 here to skip the history.
        if (rows.Count <= ListAllUpTo)
        {
            return (rows.ToList(), 0);
        }
        List<T> kept = new();
        int examples = 0;
        int failures = 0;
        foreach (T row in rows)
        {
            if (!success(row))
            {
                // Failures are counted even past the cap, but only the first MaxFailureRows are
                // kept; the others add to NotListed.
                if (failures++ < MaxFailureRows)
                {
                    kept.Add(row);
                }
                continue;
            }
            // Examples are the first successes in list order, not a sample.
            if (examples < ExampleRows)
            {
                examples++;
                kept.Add(row);
            }
        }
        return (kept, rows.Count - kept.Count);
    }

    /// <summary>Like <see cref="Trim{T}"/>, but a row may stand for several objects: the answer is
    /// trimmed only when the rows' total weight exceeds <see cref="ListAllUpTo"/>, and that total
    /// is returned too.</summary>
    public static (List<T> Rows, int NotListed, int Instances) TrimWeighted<T>(IReadOnlyList<T> rows, Func<T, bool> success, Func<T, int> weight)
    {
        // Trimming is decided by total weight, so a few rows holding many objects can still be
        // trimmed.
        int instances = rows.Sum(weight);
        if (instances <= ListAllUpTo)
        {
            return (rows.ToList(), 0, instances);
        }
        List<T> kept = new();
        int examples = 0;
        int failures = 0;
        foreach (T row in rows)
        {
            if (!success(row))
            {
                if (failures++ < MaxFailureRows)
                {
                    kept.Add(row);
                }
                continue;
            }
            if (examples < ExampleRows)
            {
                examples++;
                kept.Add(row);
            }
        }
        // NotListed counts rows, not weight; instances carries the weighted total for the note.
        return (kept, rows.Count - kept.Count, instances);
    }

    /// <summary>
    /// Trims rows and, only when some were left out, hands the full result to the history so those
    /// rows can still be found there.
    /// </summary>
    public static (List<T> Rows, int? NotListed) Cut<T>(string tool, object full, IReadOnlyList<T> rows, Func<T, bool> success)
    {
        (List<T> Rows, int NotListed) = Trim(rows, success);
        if (NotListed == 0)
        {
            return (Rows, null);
        }
        HandToHistory(tool, full);
        return (Rows, NotListed);
    }

    /// <summary>
    /// Trims a copy result's per-object rows, weighted by how many copies each row holds, keeping
    /// every failed row and a few successful examples. The ids of every copy created are listed
    /// separately, so none is lost to the trim.
    /// </summary>
    public static CopyObjectsResultDto CutCopies(CopyObjectsResultDto full)
    {
        // Gathered from the full result before trimming, so trimmed rows still name their copies.
        // A blank guid falls back to the numeric id, and copies with neither are skipped.
        List<string> createdGuids = full.Results
            .SelectMany(r => r.Copies)
            .Where(c => c.Success)
            .Select(c => string.IsNullOrWhiteSpace(c.NewGuid)
                ? c.NewId?.ToString(CultureInfo.InvariantCulture)
                : c.NewGuid)
            .Where(id => id != null)
            .Select(id => id!)
            .ToList();
        (List<CopyObjectResultDto> rows, int notListed, int instances) = TrimWeighted(
            full.Results,
            r => r.Success && r.Copies.All(c => c.Success),
            r => Math.Max(1, r.Copies.Count));

        if (notListed == 0)
        {
            // Nothing cut: the result goes back whole, with the created ids when there are any.
            return createdGuids.Count == 0
                ? full
                : full with { CreatedGuids = createdGuids };
        }

        return full with
        {
            Results = rows,
            RowsNotListed = notListed,
            CreatedGuids = createdGuids.Count == 0 ? null : createdGuids,
            RowsNote = Note(instances, rows.Count, notListed) + (createdGuids.Count == 0
                ? string.Empty
                : " createdGuids names every copy created."),
        };
    }

    /// <summary>The sentence every trimmed answer shares.</summary>
    public static string Note(int total, int listed, int notListed)
        => string.Format(CultureInfo.InvariantCulture, "{0} object(s): only the failures and a few examples ({1} rows) are listed, {2} are not (the summary and batch count every object).", total, listed, notListed);

    /// <summary>Hands a read's complete result to the change history, so rows left out of a
    /// trimmed answer can still be found there. A no-op outside a tool call.</summary>
    public static void HandToHistory(string tool, object fullResult)
    {
        if (!HistoryCapture.Active)
        {
            return;
        }
        // Serialised by its runtime type, so the properties of a derived result are kept.
        if (JsonSerializer.SerializeToNode(fullResult, fullResult.GetType(), ToolJson.Options) is JsonObject json)
        {
            HistoryCapture.SetChanges(PlanHistory.ChangesOf(string.Empty, tool, json));
        }
    }
}

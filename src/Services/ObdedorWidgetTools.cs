using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Verdict that a Tekla numbering run marked nothing, with the evidence
/// it rests on.
/// </summary>
public sealed record NumberingNoMarksVerdict(bool NothingAssigned, string Evidence, int? LogChanges, string LogStarted);

/// <summary>
/// Read-only consequences of a Tekla numbering run that left objects
/// without a position mark.
/// </summary>
/// <remarks>
/// A configuration without steel numbering (Graphite, Carbon) delivers
/// the machine calls of a run but assigns no mark, and IS_UP_TO_DATE
/// then stays false though nothing can be changed. Detection uses what
/// Tekla itself recorded: the log numberinghistory.log and the position
/// marks before and after the run. What a run did is never guessed from
/// heuristics such as the user confirmed a numbering warning.
/// </remarks>
public static class NumberingNoMarks
{
    /// <summary>
    /// Clock tolerance between the started value in the log header and
    /// the clock that measured the run.
    /// </summary>
    public const int StartSlackSeconds = 2;

    /// <summary>
    /// The run's log block itself.
    /// </summary>
    /// <remarks>
    /// Tekla writes the operation's head block when it starts and posts
    /// the finish to the same block when it results, so the last block
    /// of the log is the run's. A last block started before the run —
    /// an older run, or neighbour records of the machine's own calls
    /// that left no block behind — is no evidence of this run.
    /// </remarks>
    public static NumberingLogBlock RunsBlock(NumberingLogBlock last, DateTime runStartedLocal)
    {
        // With a run started at 10:00:05, a block started at 10:00:03 is accepted and one at
        // 10:00:02 is rejected. Both sides are compared as plain DateTime values.
        return last is not null && last.Started >= runStartedLocal.AddSeconds(-StartSlackSeconds)
            ? last
            : null;
    }

    /// <summary>
    /// Objects that a numbering run changed, by comparing their
    /// position marks before and after the run.
    /// </summary>
    /// <remarks>
    /// Counted by identity and kind rather than as the size of a set
    /// difference: Tekla can return the same identity more than once in
    /// one search, and entries that exist only after the run are
    /// objects it created.
    /// </remarks>
    public static int CountChanged(IReadOnlyCollection<MarkEntry> before, IReadOnlyCollection<MarkEntry> after)
    {
        // The first entry of a duplicated identity stands for it. Clean is applied on both sides
        // so that only a cleaned difference counts.
        Dictionary<(int Id, string Kind), string> old = before
            .GroupBy(e => (e.Id, e.Kind))
            .ToDictionary(g => g.Key, g => NumberingMarks.Clean(g.First().Mark));
        // Objects present only after the run count as changed. Objects present only before the run
        // are not counted.
        return after
            .GroupBy(e => (e.Id, e.Kind))
            .Select(g => g.First())
            .Count(e => !old.TryGetValue((e.Id, e.Kind), out string was)
                || !string.Equals(was, NumberingMarks.Clean(e.Mark), StringComparison.Ordinal));
    }

    /// <summary>
    /// Verdict on the observed consequences of one numbering run, or
    /// null when the run did not mark nothing (normal completion with
    /// up-to-date leftovers, not up-to-date afterwards, or no run
    /// evidence at all).
    /// </summary>
    /// <param name="marksChanged">
    /// Objects whose mark changed during the run; null when the position
    /// marks could not be read before or after, in which case the log
    /// alone is the measurement.
    /// </param>
    public static NumberingNoMarksVerdict Judge(bool? isUpToDate, int leftCount, NumberingLogBlock runsBlock, int? marksChanged)
    {
        // Unknown or up-to-date state with nothing left over is a normal run, so no verdict is
        // given.
        if (isUpToDate != false && leftCount == 0) return null;
        // A null marksChanged compares false here, so the decision falls to the log.
        if (marksChanged > 0) return null;

        // A log record of the run: nothing changed is a direct finding.
        if (runsBlock is not null)
        {
            // Any nonzero transition count means the run recorded work, so no verdict is given.
            return runsBlock.Transitions != 0
                ? null
                : new NumberingNoMarksVerdict(true, "log", 0, NumberingLog.Show(runsBlock));
        }

        // No log record of this run: the recorded facts are the marks
        // themselves.
        if (marksChanged == 0 && leftCount > 0) return new NumberingNoMarksVerdict(true, "marks", null, null);
        // Without a log block or readable marks there is no evidence, so nothing is claimed.
        return null;
    }

    /// <summary>
    /// Text of an undone numbering run for the tool result and the
    /// widget window.
    /// </summary>
    public static string Text(NumberingNoMarksVerdict verdict, int leftCount, TeklaConfigurationInfo config)
    {
        // The wording names the relevant Tekla configuration rather than
        // assuming one; when it is unknown or numbers steel, the likely
        // causes are given instead of a certain one.
        string because = verdict.Evidence == "log"
            ? $"its log records 0 changes for this run (numberinghistory.log, {verdict.LogStarted})"
            : "no position mark differs after the run";
        // The count is formatted invariantly so the text does not vary with the server culture.
        string left = leftCount > 0
            ? $" and {leftCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} object(s) stay without a final mark"
            : " and numbering is still not up to date";
        // A certain cause is stated only when the definition says the configuration numbers no
        // steel. Otherwise both likely causes are named.
        string cause = config is not null && config.NumbersSteel == false
            ? $" The cause: this Tekla runs the {config.Name} configuration, which numbers no steel or precast assemblies."
            : $" The likely cause: a Tekla configuration without steel numbering (Graphite or Carbon number no steel or precast assemblies; {(config is null ? "the configuration could not be read" : $"this Tekla reads as {config.Name}")}), or numbering settings or series that leave these objects out.";
        // The warning against clearing marks is always appended, because cleared marks could not
        // be restored while numbering assigns nothing.
        return $"Tekla ran numbering but assigned NO mark, so nothing was numbered: {because}{left}.{cause} Never clear marks to work around it (a macro such as CleanUpNumberingBeforeCreatingDrawings): marks cleared cannot be put back while Tekla cannot number.";
    }
}

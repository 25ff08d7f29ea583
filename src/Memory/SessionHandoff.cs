using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Memory;

/// <summary>What the last session on this model left behind, read straight from the activity
/// log.</summary>
public sealed record AutoHandoff(
    DateTimeOffset LastSessionStart,
    DateTimeOffset LastSessionEnd,
    string? Client,
    int Calls,
    IReadOnlyList<string> Uncommitted,
    IReadOnlyList<string> DryRunsNotRun,
    IReadOnlyList<string> Problems);

/// <summary>Finds the previous conversation on a model and turns its traffic into the loose
/// end the next session should not forget.</summary>
public static class SessionHandoff
{
    /// <summary>An uncommitted change is mentioned only while it is at most this many days old.</summary>
    public const int UncommittedDays = 7;

    /// <param name="records">This user's activity records.</param>
    /// <param name="modelName">File name of the open model; only its records are considered.</param>
    /// <param name="currentPid">The running session; its own records are excluded.</param>
    public static AutoHandoff? Build(IReadOnlyList<ActivityRecord> records, string? modelName,
        int currentPid, DateTimeOffset? now = null)
    {
        // The clock can be injected so the seven-day cutoff and the session order can be tested.
        DateTimeOffset clock = now ?? DateTimeOffset.Now;
        var onModel = records
            .Where(r => r != null && string.Equals(StripDb1(r.Model), StripDb1(modelName), StringComparison.OrdinalIgnoreCase)
                        && ActivityHistory.EffectiveTool(r) != "obdedor_memory")
            .OrderBy(r => r.Started).ToList();

        // With no records from another process on this model, there is nothing to hand off and the
        // result is null.
        var others = onModel.Where(r => r.Pid != currentPid).ToList();
        if (others.Count == 0) return null;
        // The previous session is the process that made the latest-started record outside the
        // current one.
        int lastPid = others[others.Count - 1].Pid;
        var session = others.Where(r => r.Pid == lastPid).ToList();

        var uncommitted = new List<string>();
        var cutoff = clock.AddDays(-UncommittedDays);
        // The scan starts just after the last successful commit from any session, the current one
        // included. When there is none, FindLastIndex gives -1 and the scan covers everything.
        for (int i = onModel.FindLastIndex(r => r.Outcome == "ok" && (r.Commit == true || IsCommit(r))) + 1; i < onModel.Count; i++)
        {
            var r = onModel[i];
            if (r.Pid == currentPid || r.Started < cutoff) continue;
            // A change is listed only when it succeeded, was not a dry run, and is explicitly
            // marked uncommitted; a null Commit is skipped.
            if (r.Outcome == "ok" && r.DryRun != true && r.Commit == false)
                uncommitted.Add(Line(r));
        }

        var notRun = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The loop walks newest first, and the seen set keeps only the latest successful dry run
        // of each tool.
        for (int i = session.Count - 1; i >= 0; i--)
        {
            var r = session[i];
            string tool = ActivityHistory.EffectiveTool(r);
            if (r.Outcome != "ok" || r.DryRun != true || !seen.Add(tool)) continue;
            var started = r.Started;
            // A later real run of the same tool in any session on this model, including the
            // current one, means the dry run was carried out.
            if (!onModel.Any(x => x.Started > started && ActivityHistory.EffectiveTool(x) == tool
                                  && x.DryRun == false && x.Outcome == "ok"))
                notRun.Add(Line(r));
        }

        // Keeps the five newest problems, newest first.
        var problems = session.Where(ActivityHistory.IsProblem).Reverse().Take(5).Select(Line).ToList();
        // Start and end are both start times of the session's first and last records; the last
        // record's duration is not added.
        return new AutoHandoff(session[0].Started, session[session.Count - 1].Started,
            session.Select(r => r.Client).LastOrDefault(c => !string.IsNullOrEmpty(c)), session.Count,
            uncommitted.AsEnumerable().Reverse().Take(8).ToList(), notRun.Take(8).ToList(), problems);
    }

    private static bool IsCommit(ActivityRecord r) => ActivityHistory.EffectiveTool(r) == "obdedor_commit_changes";

    private static string Line(ActivityRecord r)
    {
        string message = LessonMiner.CleanMessage(r.Message);
        // The outcome is shown only for failures, for example "error: ...".
        string tail = r.Outcome == "ok" ? string.Empty : r.Outcome + ": ";
        return FormattableString.Invariant(
            $"{r.Started.LocalDateTime:yyyy-MM-dd HH:mm} {ActivityHistory.EffectiveTool(r)} ({r.Id}): {tail}{LessonMiner.Cut(message, 140)}");
    }

    /// <summary>Trims a model name and drops a trailing ".db1" extension.</summary>
    internal static string? StripDb1(string? name)
    {
        string? trimmed = name?.Trim();
        // Only a trailing ".db1" is removed, in any case; "x.DB1" becomes "x".
        return trimmed != null && trimmed.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)
            ? trimmed.Substring(0, trimmed.Length - 4) : trimmed;
    }

    public static string Age(DateTimeOffset when, DateTimeOffset? now = null)
    {
        TimeSpan span = (now ?? DateTimeOffset.Now) - when;
        // Values are truncated and the unit switches at two of each. For example, 90 minutes gives
        // "90 minutes ago" and 47 hours gives "47 hours ago".
        if (span.TotalMinutes < 2) return "just now";
        if (span.TotalHours < 2) return ((int)span.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " minutes ago";
        if (span.TotalDays < 2) return ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture) + " hours ago";
        return ((int)span.TotalDays).ToString(CultureInfo.InvariantCulture) + " days ago";
    }
}

/*
 * Builds a markdown report from activity records, either read through ActivityHistory.Read or
 * passed in directly. It counts refused, failed and error outcomes, pulls unknown argument names
 * out of refusal messages with two regexes, then lists each tool with problems, most problems
 * first. LessonMiner supplies message normalization, cutting and failure/fix pairs keyed by tool
 * and normalized message, so each listed message can note how often the next call of the same tool
 * fixed it. The header expects records sorted oldest first, as ActivityHistory.Read returns them.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Text.RegularExpressions; using TeklaMcpServer.Services;
namespace TeklaMcpServer.Memory
{
    /// <summary>Turns the activity history into a report about where the tools can improve.</summary>
    public static class ImprovementReport
    {
        /// <summary>
        /// Non-greedy, so the list ends at the first ". Nothing was done". For example, "unknown
        /// argument 'x' (did you mean 'y'?). Nothing was done" gives the list "'x' (did you mean
        /// 'y'?)".
        /// </summary>
        private static readonly Regex UnknownArguments = new Regex(
            @"unknown argument (?<list>.+?)\. Nothing was done", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches each quoted name and, if present, only the first suggestion of its "did you
        /// mean" clause: "'x' (did you mean 'y', 'z'?)" gives name x and close y, and z is dropped.
        /// </summary>
        private static readonly Regex OneUnknown = new Regex(
            @"'(?<name>[^']+)'(?: \(did you mean '(?<close>[^']+)'(?:, '[^']+')*\?\))?", RegexOptions.CultureInvariant);

        /// <summary>A markdown report about the tools, written from every server activity journal.</summary>
        public static string Build(int? days = null, string activityFolder = null)
        {
            return Build(ActivityHistory.Read(activityFolder, days));
        }

        public static string Build(IReadOnlyList<ActivityRecord> records, int maxMessagesPerTool = 5, int maxTools = 40)
        {
            var builder = new StringBuilder();
            builder.AppendLine("# Tool improvement report");
            builder.AppendLine();

            var problems = records.Where(ActivityHistory.IsProblem).ToList();
            if (records.Count == 0)
            {
                builder.AppendLine("The activity history is empty: nothing to report.");
                return builder.ToString();
            }
            // The first and last records give the date range only because the list is sorted by
            // Started; an unsorted list passed to this overload would print the wrong bounds.
            builder.AppendLine(FormattableString.Invariant($"Generated {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC from {records.Count} calls between ")
                + FormattableString.Invariant($"{records[0].Started:yyyy-MM-dd} and {records[records.Count - 1].Started:yyyy-MM-dd} ")
                + FormattableString.Invariant($"({records.Select(r => r.Pid).Distinct().Count()} server process(es)): ")
                + FormattableString.Invariant($"{problems.Count(r => r.Outcome == "refused")} refused, {problems.Count(r => r.Outcome == "failed")} failed (success=false), ")
                + FormattableString.Invariant($"{problems.Count(r => r.Outcome == "error")} errors."));
            builder.AppendLine();

            // --- Arguments the tools did not accept ------------------------------------------------------
            var unknown = new List<(string Tool, string Name, string Close)>();
            foreach (var record in problems)
            {
                var match = UnknownArguments.Match(record.Message ?? string.Empty);
                if (!match.Success) continue;
                foreach (Match item in OneUnknown.Matches(match.Groups["list"].Value))
                    unknown.Add((ActivityHistory.EffectiveTool(record), item.Groups["name"].Value,
                        item.Groups["close"].Success ? item.Groups["close"].Value : null));
            }
            builder.AppendLine("## Unknown argument names (candidates for ToolArgumentAliases or a clearer description)");
            builder.AppendLine();
            if (unknown.Count == 0) builder.AppendLine("None.");
            else
            {
                builder.AppendLine("| Tool | Name used | Closest valid name | Times |");
                builder.AppendLine("|---|---|---|---|");
                // Rows are grouped by tool and name, most frequent first, then by tool name. The
                // closest name comes from the group's first entry, so other suggestions within the
                // same group are not shown.
                foreach (var group in unknown.GroupBy(u => (u.Tool, u.Name)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Tool, StringComparer.Ordinal))
                    builder.AppendLine(FormattableString.Invariant($"| {group.Key.Tool} | `{Cell(group.Key.Name)}` | {(group.First().Close != null ? "`" + Cell(group.First().Close) + "`" : "-")} | {group.Count()} |"));
            }
            builder.AppendLine();

            // --- Per tool ------------------------------------------------------------------------------
            var fixedByTool = LessonMiner.Group(LessonMiner.FindPairs(records)).ToDictionary(g => g.Key, StringComparer.Ordinal);
            builder.AppendLine("## Per tool (most problems first)");
            builder.AppendLine();
            // Grouping by the effective tool counts a dispatched sub-call under its target, not
            // under the dispatcher. Tools without a problem are dropped.
            var tools = records.GroupBy(ActivityHistory.EffectiveTool, StringComparer.Ordinal)
                .Select(g => (Tool: g.Key, All: g.ToList(), Bad: g.Where(ActivityHistory.IsProblem).ToList()))
                .Where(t => t.Bad.Count > 0)
                .OrderByDescending(t => t.Bad.Count).ThenBy(t => t.Tool, StringComparer.Ordinal)
                .ToList();
            if (tools.Count == 0) builder.AppendLine("No refused or failed calls.");
            foreach (var tool in tools.Take(maxTools))
            {
                builder.AppendLine(FormattableString.Invariant($"### {tool.Tool}: {tool.All.Count} call(s), {tool.Bad.Count} not ok ")
                    + FormattableString.Invariant($"({tool.Bad.Count(r => r.Outcome == "refused")} refused, {tool.Bad.Count(r => r.Outcome == "failed")} failed, {tool.Bad.Count(r => r.Outcome == "error")} errors)"));
                builder.AppendLine();
                // Messages are grouped by their normalized text, ordered by frequency with ties
                // going to the most recent, and at most maxMessagesPerTool are kept.
                var distinct = tool.Bad.GroupBy(r => LessonMiner.NormalizeMessage(r.Message), StringComparer.Ordinal)
                    .OrderByDescending(m => m.Count()).ThenByDescending(m => m.Max(r => r.Started)).Take(maxMessagesPerTool);
                foreach (var message in distinct)
                {
                    var latest = message.OrderBy(r => r.Started).Last();
                    builder.AppendLine(FormattableString.Invariant($"- {message.Count()}x {latest.Outcome}: \"{LessonMiner.Cut(LessonMiner.CleanMessage(latest.Message), 300)}\" ")
                        + FormattableString.Invariant($"(last {latest.Started:yyyy-MM-dd HH:mm}, client {latest.Client ?? "?"})"));
                    // Prefers the parsed arguments as raw JSON and falls back to the stored text.
                    // Backticks are replaced so they cannot close the inline code span early.
                    var arguments = latest.Args?.GetRawText() ?? latest.ArgsText;
                    if (!string.IsNullOrEmpty(arguments)) builder.AppendLine("  - example arguments: `" + LessonMiner.Cut(arguments.Replace("`", "'"), 400) + "`");
                    if (fixedByTool.TryGetValue(LessonMiner.KeyOf(tool.Tool, message.Key), out var fixedLesson))
                        builder.AppendLine(FormattableString.Invariant($"  - fixed {fixedLesson.Count}x by the next call of the same tool, which {fixedLesson.Change}"));
                }
                builder.AppendLine();
            }
            // For example, 45 tools with problems and maxTools 40 gives "(5 more tool(s) with
            // problems not listed.)".
            if (tools.Count > maxTools)
                builder.AppendLine(FormattableString.Invariant($"({tools.Count - maxTools} more tool(s) with problems not listed.)"));
            return builder.ToString();
        }
        /// <summary>
        /// Pipes are escaped so a value cannot split a table cell, and backticks become quotes so
        /// the surrounding code span stays intact.
        /// </summary>
        private static string Cell(string text) { return text.Replace("|", "\\|").Replace("`", "'"); }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TeklaMcpServer.Config;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Memory
{
    // One mining pass: what was read, what it found, and, in write mode, what it changed. A pass
    // that failed (history folder unreadable, store write failed) reports the reason instead of
    // throwing.
    public sealed record LessonMiningRun(
        DateTime RunUtc, string Mode, int Records, int Pairs, int Groups,
        int NewCandidates, int UpdatedCandidates, int LessonsWritten, string Problem);

    // Mines the tool-call history (ActivityHistory) for a simple pattern: a call fails and, a
    // few calls later, the same tool answers. Such pairs are grouped into lesson candidates.
    public static class LessonMiner
    {
        // How far past a failed call the retry is still looked for.
        public const int LookAhead = 5;

        // A step's error text, trimmed; longer texts are cut in reports.
        public const int MaxMessageChars = 160;

        // The start of the change text for a retry whose arguments did not change.
        public const string SameArgumentsText = "used the same arguments";

        private static readonly Regex GuidPattern = new Regex(
            @"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b",
            RegexOptions.CultureInvariant);
        private static readonly Regex SingleQuoted = new Regex(
            @"'[^'\r\n]{1,120}'", RegexOptions.CultureInvariant);
        private static readonly Regex DoubleQuoted = new Regex(
            "\"[^\"\\r\\n]{1,120}\"", RegexOptions.CultureInvariant);
        private static readonly Regex Number = new Regex(
            @"(?<![A-Za-z_\d.])-?\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant);
        private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.CultureInvariant);
        // A leading tool-name prefix on an error or refusal text, such as "obdedor_command failed: ".
        private static readonly Regex ToolPrefix = new Regex(
            @"^(?:(?:obdedor|tekla)_[a-z0-9_]+|office_[a-z0-9_]+|company_[a-z0-9_]+|project_[a-z0-9_]+|user_[a-z0-9_]+)(?: failed)?:\s*",
            RegexOptions.CultureInvariant);
        // "changed path 'Waste' -> 'Sorted'": a "changed" line between two simple values.
        private static readonly Regex ChangedArgument = new Regex(
            @"^changed (\S+) (?=(?:'[^']*'|-?[\d.]+|true|false|null) -> (?:'[^']*'|-?[\d.]+|true|false|null)$)",
            RegexOptions.CultureInvariant);

        // Every failed call (ActivityHistory.IsProblem) and, if the same tool came back
        // successfully within LookAhead calls, a pair. At most one pair per failed record. Records
        // are grouped by process id and ordered by start time, so a failure is only paired with
        // later calls of its own process.
        public static List<LessonPair> FindPairs(IEnumerable<ActivityRecord> records)
        {
            var pairs = new List<LessonPair>();
            foreach (var group in records.Where(r => r != null).GroupBy(r => r.Pid))
            {
                // Records with equal start times keep their read order, because OrderBy is stable.
                var trace = group.OrderBy(r => r.Started).ToList();
                for (var i = 0; i < trace.Count; i++)
                {
                    var failed = trace[i];
                    if (!ActivityHistory.IsProblem(failed))
                    {
                        continue;
                    }
                    var tool = ActivityHistory.EffectiveTool(failed);
                    // The window counts every later call in the process, including other tools, so
                    // a retry more than LookAhead calls after the failure is never paired.
                    for (var j = i + 1; j < trace.Count && j <= i + LookAhead; j++)
                    {
                        var step = trace[j];
                        if (ActivityHistory.EffectiveTool(step) != tool)
                        {
                            continue;
                        }
                        // The next call of the same tool must have worked, or there is no pair.
                        if (step.Outcome != "ok")
                        {
                            // A later call of the same tool that did not report "ok" ends the
                            // search, even if a success follows it.
                            break;
                        }
                        pairs.Add(new LessonPair(
                            failed, step, tool, NormalizeMessage(failed.Message),
                            DescribeChange(failed, step)));
                        break;
                    }
                }
            }
            return pairs;
        }

        // Groups pairs by tool and normalized error: the same tool failing the same way is one
        // group whatever the file or id was. The change that worked is the most common one for
        // the group, with the share it got; the most recently seen pair's failure text is the one shown.
        public static List<LessonGroup> Group(IEnumerable<LessonPair> pairs)
        {
            var groups = new List<LessonGroup>();
            foreach (var g in pairs.GroupBy(p => KeyOf(p.Tool, p.NormalizedMessage), StringComparer.Ordinal))
            {
                // Ordered oldest first, so all[0] gives FirstSeen and the last element gives
                // LastSeen and the text shown.
                var all = g.OrderBy(p => p.Failed.Started).ToList();
                // The latest pair's error text is the one shown.
                var last = all[all.Count - 1];
                // The fix is the most-repeated change, ties going to the most recent one.
                var chosen = CombineChanges(all.GroupBy(p => p.Change, StringComparer.Ordinal)
                    .OrderByDescending(c => c.Count()).ThenByDescending(c => c.Max(p => p.Failed.Started))
                    .Select(c => (c.Key, c.Count())).ToList(), all.Count);
                groups.Add(new LessonGroup(
                    g.Key, last.Tool, last.NormalizedMessage, CleanMessage(last.Failed.Message),
                    last.Failed.Outcome, chosen, all.Count, all[0].Failed.Started, last.Failed.Started, all));
            }
            return groups.OrderByDescending(g => g.Count).ThenByDescending(g => g.LastSeen).ToList();
        }

        // Pairs to groups, keeping only groups seen at least minRepeats times (a lesson that happens
        // once is noise). A same-arguments pair (SameArguments) is left out: a retry of an identical
        // call that worked says nothing the next user should be warned about.
        public static List<LessonGroup> Mine(IEnumerable<ActivityRecord> records, int minRepeats)
        {
            return Group(FindPairs(records).Where(p => !p.SameArguments))
                .Where(g => g.Count >= Math.Max(1, minRepeats))
                .ToList();
        }

        public static LessonMiningRun Run(int minRepeats, string mode, string activityFolder = null, string client = null)
        {
            var runUtc = DateTime.UtcNow;
            // The mode is normalized before comparing, so only "off", "report" and "write" are
            // acted on here.
            mode = MemorySettings.NormalizeAutoLessons(mode);
            if (mode == "off")
            {
                return new LessonMiningRun(runUtc, mode, 0, 0, 0, 0, 0, 0,
                    "memory.autoLessons is off: the history is not mined.");
            }
            try
            {
                var records = ActivityHistory.Read(activityFolder);
                var pairs = FindPairs(records);
                // Same filters as Mine.
                var groups = Group(pairs.Where(p => !p.SameArguments))
                    .Where(g => g.Count >= Math.Max(1, minRepeats)).ToList();
                // In report mode, lessons are included when the lessons approval area is automatic.
                var lessons = mode == "report" && ApprovalPolicy.IsAuto(ApprovalArea.Lessons);
                var (created, updated, written) = LessonCandidates.Merge(groups, mode == "write", runUtc, client, lessons);
                return new LessonMiningRun(runUtc, mode, records.Count, pairs.Count, groups.Count,
                    created, updated, written, null);
            }
            catch (Exception ex)
            {
                // Any failure, including an unreadable folder or a failed merge, becomes the
                // Problem text with zeroed counts. A partial merge is not reported.
                return new LessonMiningRun(runUtc, mode, 0, 0, 0, 0, 0, 0, ex.Message);
            }
        }

        public static string CombineChanges(IReadOnlyList<(string Key, int Count)> changes, int total)
        {
            // Not reached from Group, which always passes at least one change, but it keeps an
            // empty list from indexing past the end.
            if (changes.Count == 0)
            {
                return "used other arguments";
            }
            var (top, topCount) = changes[0];
            if (changes.Count == 1)
            {
                return top;
            }
            // Every fix seen only once, and all of them changing the same argument: say that
            // argument changed each time, with one example.
            if (topCount == 1)
            {
                var matches = changes.Select(c => ChangedArgument.Match(c.Key)).ToList();
                // The argument name only comes from lines of the form "changed name value ->
                // value" between two simple values. One added, removed or object-valued change
                // anywhere makes the whole list fall through to the general wording.
                if (matches.All(m => m.Success) && matches.Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).Count() == 1)
                {
                    var argument = matches[0].Groups[1].Value;
                    return string.Format(CultureInfo.InvariantCulture,
                        "changed {0} each time to another value ({1} different fixes, e.g. {2})",
                        argument, changes.Count, top.Substring(matches[0].Length));
                }
            }
            // Example: three distinct changes over 5 pairs, the top seen 3 times, gives "<top> (3
            // different fixes seen; this one 3 of 5 times)".
            return top + string.Format(CultureInfo.InvariantCulture, " ({0} different fixes seen; this one {1} of {2} times)", changes.Count, topCount, total);
        }

        public static string KeyOf(string tool, string normalizedMessage)
        {
            return tool + "|" + normalizedMessage;
        }

        // A short id for a group key: the first four bytes of its SHA-256, in lower-case hex.
        public static string IdOf(string key)
        {
            using (var sha = SHA256.Create())
            {
                // Example: the hash bytes 0xAB 0x01 0xFF 0x10 give "ab01ff10", always 8 hex
                // characters. Different keys can share an id.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), 0, 4)
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        // One sentence a host can inject as a system note: what failed, and what made it pass.
        public static string Describe(string tool, string outcome, string message, string change)
        {
            // Any outcome other than "refused" is worded as "failed", including an empty outcome.
            var verb = outcome == "refused" ? "refused" : "failed";
            return tool + ": " + verb + " '" + Cut(message, MaxMessageChars)
                + "'; the call that worked " + change + ".";
        }

        // The error text without the prefixes put around it: a tool-name prefix such as
        // "obdedor_command failed: " and "An error occurred invoking '<tool>': <message>" from the
        // re-raised exception. Whitespace is collapsed and control and hidden characters are
        // dropped, so the same error reads the same whatever path reported it.
        public static string CleanMessage(string message)
        {
            var text = (message ?? string.Empty).Trim();
            // This strips the wrapper of a re-raised exception. If the closing "': " is missing,
            // the text is kept whole.
            if (text.StartsWith("An error occurred invoking '", StringComparison.Ordinal))
            {
                var split = text.IndexOf("': ", StringComparison.Ordinal);
                if (split > 0)
                {
                    text = text.Substring(split + 3);
                }
            }
            // Runs after the unwrapping, so a tool prefix inside the wrapped message is removed
            // too. The pattern is anchored, so only a leading prefix is stripped.
            text = ToolPrefix.Replace(text, string.Empty);
            text = Whitespace.Replace(text, " ").Trim();
            var builder = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                if (!char.IsControl(ch) && !SavedToolValidation.HiddenCharacter(ch.ToString()).HasValue)
                {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        // Ids, GUIDs, numbers and quoted values out, whitespace and case collapsed: "file not
        // found: C:\\a.tmp" and "file not found: D:\\old.dwg" are the same problem.
        public static string NormalizeMessage(string message)
        {
            var text = CleanMessage(message);
            // GUIDs are replaced before numbers. Otherwise their digit runs would become "#" and
            // the GUID would no longer match.
            text = GuidPattern.Replace(text, "<guid>");
            // Quoted values are replaced before numbers, so a quoted path with digits becomes a
            // single placeholder. Quotes longer than 120 characters are left for the number and
            // whitespace passes.
            text = SingleQuoted.Replace(text, "'…'");
            text = DoubleQuoted.Replace(text, "\"…\"");
            text = Number.Replace(text, "#");
            text = Whitespace.Replace(text, " ").Trim().ToLowerInvariant();
            // The key is cut after lower-casing. Two errors that differ only after 159 characters
            // therefore fall into one group.
            return Cut(text, MaxMessageChars);
        }

        // Names the arguments the call that worked changed, e.g. "added path='x'" or
        // "changed point_index 3 -> 5", at most four of them. When neither call has recorded
        // arguments, the retry used the same (none).
        public static string DescribeChange(ActivityRecord failed, ActivityRecord worked)
        {
            var before = ActivityHistory.EffectiveArguments(failed);
            var after = ActivityHistory.EffectiveArguments(worked);
            if (before == null || after == null)
            {
                // "None" is claimed only when neither side had parsed or raw arguments. If one
                // side's arguments exist but cannot be parsed, no comparison is attempted.
                return before == null && after == null && failed.ArgsText == null && worked.ArgsText == null
                    ? "used the same arguments (none; a retry worked)"
                    : "used other arguments (they could not be compared)";
            }
            var items = new List<string>();
            Compare(items, string.Empty, before.Value, after.Value, 0);
            if (items.Count == 0)
            {
                // Starts with SameArgumentsText, as does the "none" case above. Renaming either
                // text breaks the same-arguments filter Mine and Run rely on.
                return "used the same arguments (a retry worked)";
            }
            var shown = items.Take(4).ToList();
            var text = string.Join(", ", shown);
            return items.Count > shown.Count ? text + string.Format(CultureInfo.InvariantCulture, " (+{0} more)", items.Count - shown.Count) : text;
        }

        private static void Compare(List<string> items, string prefix, JsonElement before, JsonElement after, int depth)
        {
            // Duplicate keys keep their first value on both sides, so identical arguments never
            // read as a difference.
            var beforeProps = before.EnumerateObject().GroupBy(p => p.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
            var afterProps = after.EnumerateObject().GroupBy(p => p.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
            foreach (var pair in afterProps)
            {
                JsonElement old;
                if (!beforeProps.TryGetValue(pair.Key, out old))
                {
                    items.Add("added " + prefix + pair.Key + "=" + Show(pair.Value));
                }
                else if (!JsonEqual(old, pair.Value))
                {
                    // Only the first level of nesting is walked. Deeper objects, and objects
                    // replacing non-objects, are reported as one "changed" line showing "{...}".
                    if (depth == 0 && old.ValueKind == JsonValueKind.Object
                        && pair.Value.ValueKind == JsonValueKind.Object)
                    {
                        Compare(items, prefix + pair.Key + ".", old, pair.Value, depth + 1);
                    }
                    else
                    {
                        items.Add("changed " + prefix + pair.Key + " " + Show(old) + " -> " + Show(pair.Value));
                    }
                }
            }
            // Removals come after all additions and changes, so the first four items
            // DescribeChange keeps favour added and changed arguments.
            foreach (var pair in beforeProps.Where(p => !afterProps.ContainsKey(p.Key)))
            {
                items.Add("removed " + prefix + pair.Key);
            }
        }

        private static bool JsonEqual(JsonElement a, JsonElement b)
        {
            // Equality is textual, so 1 and 1.0, or the same object with its keys reordered, count
            // as changed.
            return a.ValueKind == b.ValueKind && a.GetRawText() == b.GetRawText();
        }

        // A value the way a person says it: strings in quotes, numbers bare.
        public static string Show(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    // Strings are cut to 30 characters, so two long values that differ only later
                    // can look the same in a change line.
                    return "'" + Cut(value.GetString() ?? string.Empty, 30) + "'";
                case JsonValueKind.Number:
                    return value.GetRawText();
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                case JsonValueKind.Null:
                    return "null";
                case JsonValueKind.Array:
                    return "[" + value.GetArrayLength().ToString(CultureInfo.InvariantCulture) + " item(s)]";
                case JsonValueKind.Object:
                    return "{...}";
                default:
                    return "?";
            }
        }

        internal static string Cut(string text, int max)
        {
            // Keeps the result at exactly max characters: max - 1 characters plus the ellipsis,
            // e.g. a 200-character text cut to 160 becomes 159 characters and "…". A max below 1
            // throws on a text longer than max.
            return text.Length <= max ? text : text.Substring(0, max - 1) + "…";
        }
    }
}

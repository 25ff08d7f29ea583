using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the numbering history log of a model (numberinghistory.log in its logs folder).
    /// The log holds one block per numbering run. Each block has a header with the date and
    /// the user, the run's settings lines, the mark transitions of parts and assemblies, and
    /// the counts of the numbered objects.
    /// </summary>
    public static class NumberingLog
    {
        public const string HistoryFile = "numberinghistory.log";
        public const string ResultsFile = "numberingresults.log";

        /// <summary>A block names up to this many renumbered marks.</summary>
        public const int ExamplesPerBlock = 10;

        /// <summary>
        /// Pasted into every answer about whether a run was applied or only previewed.
        /// </summary>
        public const string AppliedOrPreview = "applied or preview (not distinguishable from the log)";

        /// <summary>"applied" / "preview" / <see cref="AppliedOrPreview"/>, the way every answer says it.</summary>
        public static string Outcome(NumberingLogBlock block)
            => block.Applied == true ? "applied" : block.Applied == false ? "preview" : AppliedOrPreview;

        /// <summary>The log file a logs folder holds under a given name.</summary>
        public static string PathIn(string modelFolder, string fileName)
            => Path.Combine(modelFolder, "logs", fileName);

        // ---------------------------------------------------------------
        // Reading the history
        // ---------------------------------------------------------------

        private static readonly Regex Header = new Regex(
            @"^\*\*\*NUMBERING_HISTORY Numbering(?:\s*\((?<user>[^)]*)\))?:\s*(?<date>.*)$",
            RegexOptions.CultureInvariant);

        private static readonly Regex Finished = new Regex(
            @"^\*\*\*NUMBERING_HISTORY Operation finished\s*(?<date>.*)$",
            RegexOptions.CultureInvariant);

        private static readonly Regex Transition = new Regex(
            @"^(?<kind>Part|Assembly)\s+guid:\s*(?<guid>\S+)\s+series:(?<series>\S+)\s+(?<from>\S+)\s*->\s*(?<to>\S+)",
            RegexOptions.CultureInvariant);

        // A series can be a list ("A C")
        private static readonly Regex SpacedTransition = new Regex(
            @"^(?<kind>Part|Assembly)\s+guid:\s*(?<guid>\S+)\s+series:(?<series>\S(?:.*?\S)?)\s{2,}(?<from>\S(?:.*?\S)?)\s*->\s*(?<to>\S(?:.*\S)?)\s*$",
            RegexOptions.CultureInvariant);

        private static readonly Regex AppliedLine = new Regex(
            @"\b(accepted|applied|accept(ing)? numbering results)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex RejectedLine = new Regex(
            @"\b(rejected|reject(ing)? numbering results|discarded|preview)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly Regex Count = new Regex(
            @"^Numbering (?<n>\d+) (?<what>parts|reinforcing bars|assemblies)", RegexOptions.CultureInvariant);

        /// <summary>The run's settings lines: <c>ToleranceName: value</c>.</summary>
        private static readonly Regex ToleranceLine = new Regex(
            @"^(?<name>[A-Za-z]*Tolerance):\s*(?<value>[-+0-9.,eE]+)\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the file. <paramref name="keepLast"/> caps the blocks held; the oldest are
        /// dropped first. Transitions about the given objects (by guid) are collected from
        /// every block as read.
        /// </summary>
        public static NumberingLogRead Read(IEnumerable<string> lines, int keepLast, ISet<string>? guids = null)
        {
            NumberingLogRead result = new NumberingLogRead();
            NumberingLogBlock? current = null;

            void Close()
            {
                // Closing with no open block does nothing. This happens on the first header and
                // for a log with no headers at all.
                if (current == null) return;
                // Settings are parsed here, once all of the block's settings lines have been
                // collected.
                current.Settings = ParseSettings(current.SettingLines);
                result.Blocks++;
                result.Last.Add(current);
                // At least one block is always kept, even when keepLast is zero or negative.
                // Blocks counts every block read, while Last holds only the newest ones.
                if (result.Last.Count > Math.Max(1, keepLast)) result.Last.RemoveAt(0);
                current = null;
            }

            int counts = 0;
            foreach (string raw in lines)
            {
                // Trailing carriage returns, spaces and tabs are removed, so input split on "\n"
                // alone still matches the end-anchored patterns.
                string line = (raw ?? string.Empty).TrimEnd('\r', ' ', '\t');
                if (line.Length == 0) continue;

                Match m = Header.Match(line);
                if (m.Success)
                {
                    Close();
                    current = new NumberingLogBlock
                    {
                        StartedText = m.Groups["date"].Value.Trim(),
                        Started = ParseDate(m.Groups["date"].Value),
                        RunBy = m.Groups["user"].Success && m.Groups["user"].Value.Trim().Length > 0
                            ? m.Groups["user"].Value.Trim() : null,
                    };
                    counts = 0;
                    continue;
                }
                // Lines before the first header belong to no block and are ignored.
                if (current == null) continue;

                Match f = Finished.Match(line);
                if (f.Success) { current.FinishedText = f.Groups["date"].Value.Trim(); continue; }

                // The block's settings block: "NUMBERING_HISTORY Automatic cloning considered"
                if (line.StartsWith("NUMBERING_HISTORY ", StringComparison.Ordinal))
                {
                    // Settings lines accumulate over the whole block and are parsed only when the
                    // block closes. The header and finished lines start with "***", so this prefix
                    // does not catch them.
                    current.SettingLines.Add(line.Substring("NUMBERING_HISTORY ".Length).Trim());
                    continue;
                }

                Match t = Transition.Match(line);
                // The spaced pattern is tried only when the strict one fails. The strict pattern
                // takes a single-token series, and the spaced one takes a series list such as "A
                // C". The spaced one needs two or more spaces between the series and the from mark
                // to know where the series ends.
                if (!t.Success) t = SpacedTransition.Match(line);
                if (t.Success)
                {
                    NumberingLogTransition tr = new NumberingLogTransition(
                        t.Groups["kind"].Value.ToLowerInvariant(),
                        t.Groups["guid"].Value,
                        t.Groups["series"].Value,
                        t.Groups["from"].Value,
                        t.Groups["to"].Value);

                    current.Transitions++;
                    // Every transition adds to exactly one of FirstMarks, Renumbered or Kept, so
                    // the three always sum to Transitions.
                    if (tr.IsFirstMark) current.FirstMarks++;
                    else if (tr.IsRenumber)
                    {
                        current.Renumbered++;
                        // Renumbered counts every renumbered mark, but only the first
                        // ExamplesPerBlock of them are named.
                        if (current.RenumberedExamples.Count < ExamplesPerBlock) current.RenumberedExamples.Add(tr);
                    }
                    else current.Kept++;

                    // Transitions for the requested guids come from every block read, including
                    // blocks later dropped from Last.
                    if (guids != null && guids.Contains(tr.Guid)) result.ObjectTransitions.Add((current, tr));
                    continue;
                }

                // A result line: Accepting numbering results:
                if (AppliedLine.IsMatch(line))
                {
                    current.Applied = true;
                    continue;
                }
                if (RejectedLine.IsMatch(line))
                {
                    // A rejected or preview line sets false only when nothing was recorded yet, so
                    // it never overrides an earlier accepted line. An accepted line always sets
                    // true, even after a rejected one. A line matching both patterns counts as
                    // applied, because that pattern is tested first.
                    current.Applied ??= false;
                    continue;
                }

                Match c = Count.Match(line);
                // NumberStyles.None accepts plain digits only, so a count with a sign or
                // separators is skipped.
                if (c.Success && int.TryParse(c.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                {
                    switch (c.Groups["what"].Value)
                    {
                        case "parts": current.Parts = n; break;
                        case "reinforcing bars": current.ReinforcingBars = n; break;
                        default:
                            // Only the first assemblies count line in a block is stored; later
                            // ones are skipped. The counter is reset to zero at every header, so
                            // each block starts fresh.
                            if (counts++ == 0) current.Assemblies = n;
                            break;
                    }
                }
            }
            // Closes the last block, which no following header closes.
            Close();
            return result;
        }

        /// <summary>
        /// Reads the settings of one run out of its settings lines.
        /// </summary>
        public static NumberingLogSettings ParseSettings(IEnumerable<string> settingLines)
        {
            // When a compare key appears twice, the later line wins.
            Dictionary<string, bool> compare = new Dictionary<string, bool>(StringComparer.Ordinal);
            string? newNumber = null, modified = null, scope = null;
            bool? cloning = null, sync = null;
            double? tolerance = null, steel = null, concrete = null, rebar = null, weld = null;
            List<string> other = new List<string>();

            foreach (string raw in settingLines)
            {
                string line = (raw ?? string.Empty).Trim();
                string lower = line.ToLowerInvariant();

                Match tm = ToleranceLine.Match(line);
                // A decimal comma is read as a point, so "0,5" gives 0.5.
                if (tm.Success && double.TryParse(tm.Groups["value"].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    // A tolerance name outside this list falls through to the checks below and
                    // usually ends in the other list.
                    switch (tm.Groups["name"].Value.ToLowerInvariant())
                    {
                        case "tolerance": tolerance = v; continue;
                        case "steeltolerance": steel = v; continue;
                        case "concretetolerance": concrete = v; continue;
                        case "rebartolerance": rebar = v; continue;
                        case "weldseampropertytolerance": weld = v; continue;
                    }
                }

                // Scope is the text after the first colon.
                if (lower.StartsWith("diagnose & repair numbering:", StringComparison.Ordinal))
                {
                    scope = line.Substring(line.IndexOf(':') + 1).Trim();
                    continue;
                }

                // Modified part means
                if (lower.Contains("modified"))
                {
                    string? mode = ModeOf(lower);
                    if (mode != null) { modified = mode; continue; }
                }

                // New part means
                if (lower.Contains("new") && !lower.Contains("new number") && lower.Contains("compare"))
                {
                    newNumber = "compareToOld";
                    continue;
                }
                if (lower.Contains("new") && (lower.Contains("take new number") || lower.Contains("new number"))
                    && !lower.Contains("modified"))
                {
                    newNumber = "takeNewNumber";
                    continue;
                }

                // Automatic cloning considered / Synchronize with master model
                if (lower.StartsWith("automatic cloning ", StringComparison.Ordinal) && OnOff(lower) is bool onOff)
                {
                    cloning = onOff;
                    continue;
                }
                if (lower.StartsWith("synchronize with master model", StringComparison.Ordinal) && OnOff(lower) is bool sOn)
                {
                    sync = sOn;
                    continue;
                }

                // Involve Holes, Involve assembly name, Involve Beam orientation,...
                if (CompareKey(lower) is string key && OnOff(lower) is bool considered)
                {
                    compare[key] = considered;
                    continue;
                }

                // Any line no rule recognises is kept verbatim, so nothing from the log is lost.
                other.Add(line);
            }

            return new NumberingLogSettings(compare, newNumber, modified, cloning, sync,
                tolerance, steel, concrete, rebar, weld, scope, other);
        }

        private static string? ModeOf(string lower)
        {
            // Keep is tested first, so a line mentioning both keep and a new number maps to
            // keepNumberIfPossible.
            if (lower.Contains("keep")) return "keepNumberIfPossible";
            if (lower.Contains("new number") || lower.Contains("take new")) return "takeNewNumber";
            if (lower.Contains("compare")) return "compareToOld";
            return null;
        }

        /// <summary>
        /// True for a line ending in "considered" or "enabled", false for one ending in
        /// "ignored" or "disabled", null otherwise.
        /// </summary>
        private static bool? OnOff(string lower)
        {
            if (lower.EndsWith(" considered", StringComparison.Ordinal) || lower.EndsWith(" enabled", StringComparison.Ordinal)) return true;
            if (lower.EndsWith(" ignored", StringComparison.Ordinal) || lower.EndsWith(" disabled", StringComparison.Ordinal)) return false;
            return null;
        }

        /// <summary>
        /// "Involve Holes considered", "... assembly name considered", "... Beam orientation ...",
        /// "... phase ...", the reinforcing-bar group, the embedded-object group, the
        /// surface-treatment group, the weld group: the compare key the line corresponds to.
        /// </summary>
        private static string? CompareKey(string lower)
        {
            if (lower.Contains("hole")) return "holes";
            if (lower.Contains("assembly name")) return "assemblyName";
            if (lower.Contains("part name")) return "partName";
            if (lower.Contains("beam orientation")) return "beamOrientation";
            if (lower.Contains("column orientation")) return "columnOrientation";
            if (lower.Contains("phase")) return "assemblyPhase";
            if (lower.Contains("reinforc") || lower.Contains("rebar")) return "reinforcingBars";
            if (lower.Contains("embed")) return "embeddedObjects";
            if (lower.Contains("surface")) return "surfaceTreatment";
            if (lower.Contains("weld")) return "welds";
            return null;
        }

        /// <summary>"Jun  6 12:26:49 2025", the date Tekla writes in the header and the footer.</summary>
        public static DateTime? ParseDate(string? text)
        {
            // Runs of whitespace are collapsed first. The log pads a one-digit day with an extra
            // space, and "MMM d" needs a single space.
            string flat = Regex.Replace((text ?? string.Empty).Trim(), @"\s+", " ");
            // The lookahead removes three letters only when another three-letter word follows
            // them, so a month name on its own is never dropped.
            flat = Regex.Replace(flat, @"^[A-Za-z]{3} (?=[A-Za-z]{3} )", string.Empty);   // drops a leading weekday: "Fri Aug 1 ..."
            // An unreadable date gives null. The caller keeps the raw text in StartedText.
            if (DateTime.TryParseExact(flat,
                new[] { "MMM d HH:mm:ss yyyy", "MMM dd HH:mm:ss yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)) return value;
            return null;
        }

        // ---------------------------------------------------------------
        // Presentation
        // ---------------------------------------------------------------

        /// <summary>A header's date in ISO form, or its text when it could not be read.</summary>
        public static string Show(NumberingLogBlock block)
            => block.Started is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : block.StartedText;

        // ---------------------------------------------------------------
        // Differences between the settings of two runs
        // ---------------------------------------------------------------

        /// <summary>
        /// Every setting that differs between two settings objects, as "name older -> newer"
        /// lines ordered by name. A null argument returns nothing.
        /// </summary>
        public static List<string> Differences(NumberingLogSettings? older, NumberingLogSettings? newer)
        {
            List<string> differences = new List<string>();
            if (older == null || newer == null) return differences;

            Dictionary<string, string?> before = Flatten(older);
            Dictionary<string, string?> after = Flatten(newer);

            // The union of both key sets means a setting stated in only one run still shows, with
            // "(not stated)" on the other side. Ordinal ordering keeps the output stable across
            // cultures.
            foreach (string key in before.Keys.Union(after.Keys).OrderBy(k => k, StringComparer.Ordinal))
            {
                before.TryGetValue(key, out string? was);
                after.TryGetValue(key, out string? now);
                // Values are compared as printed text. Tolerances go through ToleranceText, so 0.1
                // and 0.1000000001 compare equal.
                if (!string.Equals(was, now, StringComparison.Ordinal))
                    differences.Add(key + " " + (was ?? "(not stated)") + " -> " + (now ?? "(not stated)"));
            }
            return differences;
        }

        /// <summary>
        /// Every setting flattened to a name and a printed value; the compare toggles are
        /// named "compare.&lt;key&gt;".
        /// </summary>
        private static Dictionary<string, string?> Flatten(NumberingLogSettings s)
        {
            Dictionary<string, string?> values = new Dictionary<string, string?>(StringComparer.Ordinal)
            {
                ["new"] = s.New,
                ["modified"] = s.Modified,
                ["automaticCloning"] = OnOffText(s.AutomaticCloning),
                ["synchronizeWithMasterModel"] = OnOffText(s.SynchronizeWithMasterModel),
                ["tolerance"] = ToleranceText(s.Tolerance),
                ["steelTolerance"] = ToleranceText(s.SteelTolerance),
                ["concreteTolerance"] = ToleranceText(s.ConcreteTolerance),
                ["rebarTolerance"] = ToleranceText(s.RebarTolerance),
                ["weldSeamPropertyTolerance"] = ToleranceText(s.WeldSeamPropertyTolerance),
                ["scope"] = s.Scope,
            };
            // The "compare." prefix keeps these keys apart from the fixed names above, such as
            // "new" or "tolerance".
            foreach (KeyValuePair<string, bool> compare in s.Compare)
                values["compare." + compare.Key] = ConsideredText(compare.Value);
            return values;
        }

        // "considered" / "ignored", and "on" / "off"
        internal static string? ConsideredText(bool? v) => v == true ? "considered" : v == false ? "ignored" : null;
        /// <summary>
        /// Null stays null, so an unstated toggle shows as "(not stated)" in the differences.
        /// </summary>
        internal static string? OnOffText(bool? v) => v == true ? "on" : v == false ? "off" : null;

        // a tolerance without the floating-point noise a double printed as text carries
        internal static string? ToleranceText(double? v) => v == null ? null : v.Value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

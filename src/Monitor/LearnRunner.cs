/*
 * Builds the child's argument line from a LearnRequest, picks its guard time, and hands both to a
 * new LearnRun. As the child runs and exits, LearnRun calls back into CreateStartInfo,
 * TryParseProgress and ReadResult. The child is the current executable, started with
 * --learn-design or --learn-drawings and an --out path to a fresh temp JSON file. Progress arrives
 * as LEARN-PROGRESS lines on standard error, and the JSON file is read into a LearnOutcome holding
 * a drawing scan summary, a count or a design scan summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Monitor;

/// <summary>
/// Starts a learn run as a child process, reads its stream and its result file.
///
/// The heavy work is not raced against a timer here. The child process owns a scan
/// budget (<c>--time-budget</c>) and checkpoints what it read, and a guard covers the
/// child process as a whole. A timeout is distinct from a refusal: the budget is the
/// instrument, the timeout is the last resort.
/// </summary>
internal static class LearnRunner
{
    /// <summary>
    /// Matches LEARN-PROGRESS, whitespace, one to three digits, then optional text. "LEARN-PROGRESS
    /// 42 Reading parts" gives 42 and "Reading parts".
    /// </summary>
    private static readonly Regex ProgressLine = new("^LEARN-PROGRESS\\s+(\\d{1,3})\\s*(.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// When set, it supplies the start info in place of the current executable, and CreateStartInfo
    /// still applies its own stream settings on top.
    /// </summary>
    internal static Func<string, ProcessStartInfo>? StartInfoFactory { get; set; }

    /// <summary>Extra time a scan gets over its own budget, so it writes what it has read.</summary>
    internal static int GuardMarginSeconds { get; set; } = 180;

    /// <summary>The guard for a count-only run.</summary>
    internal static int CountGuardSeconds { get; set; } = 120;

    /// <summary>The current executable.</summary>
    public static string ExePath() => ProgramNames.CurrentExePath ?? Application.ExecutablePath;

    /// <summary>The argument line for the child. Pure, so a test can read it back.</summary>
    public static string BuildArguments(LearnRequest request, string outFile)
    {
        if (request.Drawings)
        {
            return BuildDrawingArguments(request, outFile);
        }

        // The --out path leads every argument line, so the child always knows where to write its
        // result.
        var arguments = new StringBuilder("--learn-design --out=").Append(Quote(outFile));
        // A count-only run passes only the output path and drops scope, library and limits.
        if (request.CountOnly)
        {
            arguments.Append(" --count-only");
            return arguments.ToString();
        }

        arguments.Append(" --scope=").Append(Quote(request.Scope.ToArgument()));
        // --part and --replace are passed only together with a library name and are dropped
        // without one.
        if (!string.IsNullOrWhiteSpace(request.Library))
        {
            arguments.Append(" --library=").Append(Quote(request.Library!.Trim()));
            if (!string.IsNullOrWhiteSpace(request.Part))
            {
                arguments.Append(" --part=").Append(Quote(request.Part!.Trim()));
            }

            if (request.Replace)
            {
                arguments.Append(" --replace");
            }
        }

        // Numbers use the invariant culture, so no locale separators reach the child.
        if (request.MaxParts is { } maxParts)
        {
            arguments.Append(" --max-parts=").Append(maxParts.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        if (request.TimeBudgetSeconds is { } budget)
        {
            arguments.Append(" --time-budget=").Append(budget.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return arguments.ToString();
    }

    private static string BuildDrawingArguments(LearnRequest request, string outFile)
    {
        var arguments = new StringBuilder("--learn-drawings").Append(" --out=").Append(Quote(outFile));
        if (!string.IsNullOrWhiteSpace(request.DrawingType))
        {
            arguments.Append(" --type=").Append(request.DrawingType!.Trim());
        }

        // --deep is added only when a per-family figure is given.
        if (request.DeepPerFamily is { } deep)
        {
            arguments.Append(" --deep=").Append(deep.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        if (request.Refresh)
        {
            arguments.Append(" --refresh");
        }

        // In a drawing run, --replace likewise follows only a library name.
        if (!string.IsNullOrWhiteSpace(request.Library))
        {
            arguments.Append(" --library=").Append(Quote(request.Library!.Trim()));
            if (request.Replace)
            {
                arguments.Append(" --replace");
            }
        }

        if (request.TimeBudgetSeconds is { } budget)
        {
            arguments.Append(" --time-budget=").Append(budget.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return arguments.ToString();
    }

    /// <summary>Quotes one argument the way the Windows command line reads it back.</summary>
    internal static string Quote(string value)
    {
        // A non-empty value with no space, tab or quote is returned as is. An empty value becomes
        // "".
        if (value.Length > 0 && value.IndexOfAny([' ', '\t', '"']) < 0)
        {
            return value;
        }

        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        // Backslashes are counted and held back, because their meaning depends on what follows
        // them.
        foreach (var ch in value)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            if (ch == '"')
            {
                // Before a quote, each backslash is doubled and the quote is escaped. Traced, a\"b
                // becomes a\\\"b inside the quotes.
                quoted.Append('\\', backslashes * 2 + 1).Append('"');
            }
            else
            {
                quoted.Append('\\', backslashes).Append(ch);
            }

            backslashes = 0;
        }

        // Trailing backslashes are doubled so the closing quote stays a quote. C:\tmp dir\ becomes
        // "C:\tmp dir\\".
        quoted.Append('\\', backslashes * 2).Append('"');
        return quoted.ToString();
    }

    public static LearnRun Start(LearnRequest request)
    {
        // A GUID file name gives each run its own result file under TeklaMcpServer\learn in the
        // temp folder.
        var outFile = Path.Combine(Path.Combine(Path.GetTempPath(), "TeklaMcpServer", "learn"), Guid.NewGuid().ToString("N") + ".json");
        var arguments = BuildArguments(request, outFile);
        // A count-only run gets CountGuardSeconds. A drawing run gets its budget plus 60 plus the
        // margin, so with no budget it gets 1800 + 60 + 180 = 2040 s. A design scan gets its
        // budget, or the LearnSettings default, plus the margin.
        var guardSeconds = request.CountOnly
            ? CountGuardSeconds
            : request.Drawings
                ? (request.TimeBudgetSeconds ?? 1800) + 60 + GuardMarginSeconds
                : (request.TimeBudgetSeconds ?? LearnSettings.From(true, 0, 0, string.Empty).TimeBudgetSeconds) + GuardMarginSeconds;
        return new LearnRun(request, outFile, arguments, TimeSpan.FromSeconds(guardSeconds));
    }

    internal static ProcessStartInfo CreateStartInfo(string arguments)
    {
        var startInfo = StartInfoFactory?.Invoke(arguments) ?? new ProcessStartInfo(ExePath(), arguments);
        // These settings come after the factory, so they hold whatever it returned. Redirection
        // needs UseShellExecute off.
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardError = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardInput = true;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        return startInfo;
    }

    /// <summary>Reads a <c>LEARN-PROGRESS 42 …</c> line; false when the line is something else.</summary>
    internal static bool TryParseProgress(string line, out int percent, out string text)
    {
        // The outs are cleared first, so a false return leaves 0 and empty text.
        percent = 0;
        text = string.Empty;
        var match = ProgressLine.Match(line.Trim());
        // NumberStyles.None accepts digits only, and the pattern allows at most three, so the
        // value is at most 999.
        if (!match.Success || !int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out percent))
        {
            return false;
        }

        // A value over 100 is clamped. "LEARN-PROGRESS 150" reports 100.
        percent = Math.Min(100, percent);
        text = match.Groups[2].Value.Trim();
        return true;
    }

    /// <summary>Reads the result file. The child writes message, counts, summary and notes.</summary>
    internal static (LearnOutcome? Outcome, string? Unreadable) ReadResult(string outFile, int exitCode, bool countOnly, string stderrTail)
    {
        // Each return holds either an outcome or a reason text. A null outcome makes LearnRun
        // report Failed with that reason.
        JsonNode? parsed;
        try
        {
            if (!File.Exists(outFile))
            {
                return (null, "The learn process wrote no result file.");
            }

            parsed = JsonNode.Parse(File.ReadAllText(outFile, Encoding.UTF8));
        }
        catch (Exception exception)
        {
            return (null, "The result file could not be read: " + exception.Message);
        }

        if (parsed is not JsonObject result)
        {
            return (null, "The result file is not a JSON object.");
        }

        // Only a JSON true counts as success. A missing, false or non-boolean value takes the
        // failure path.
        var success = Bool(result, "success") == true;
        var message = Text(result, "message");
        if (!success)
        {
            // The run counts as refused when the file says so or the exit code is 2. The file's
            // own message is preferred over the fixed texts.
            var refused = Bool(result, "refused") == true || exitCode == 2;
            var text = !string.IsNullOrWhiteSpace(message)
                ? message!
                : refused ? "The learn run was refused." : "The learn run failed.";
            return (new LearnOutcome(refused ? LearnOutcomeKind.Refused : LearnOutcomeKind.Failed, text, exitCode, null, null, stderrTail) { RefusedParts = Int(result, "parts") }, null);
        }

        // A drawing result is recognised from the file itself, ahead of the count branch.
        // PartsScanned holds the drawings read, and a missing drawing type reads as every drawing.
        if (Bool(result, "drawings") == true)
        {
            var scan = new LearnScanSummary(
                Model: Text(result, "model"),
                Scope: Text(result, "drawingType") is { } type ? "drawing type " + type : "every drawing",
                PartsScanned: Int(result, "drawingsRead") ?? 0,
                DurationSeconds: Double(result, "durationSeconds") ?? 0,
                Truncated: Bool(result, "truncated") == true,
                SectionsSkipped: Array.Empty<string>(),
                Summary: StringList(result["summary"]),
                FindingCounts: Array.Empty<KeyValuePair<string, int>>(),
                ProfileFile: Text(result, "profileFile"),
                LibraryFile: Text(result, "libraryFile"),
                DrawingsTotal: Int(result, "drawingsTotal") ?? 0,
                Notes: StringList(result["notes"]));
            return (new LearnOutcome(LearnOutcomeKind.Done, message ?? "Done.", exitCode, null, scan, stderrTail), null);
        }

        // Counts missing from the file become 0, while limits and the estimate stay null when
        // absent.
        if (countOnly)
        {
            var limits = result["limits"] as JsonObject;
            var phases = new List<LearnPhaseInfo>();
            if (result["phases"] is JsonArray phaseArray)
            {
                foreach (var phase in phaseArray.OfType<JsonObject>())
                {
                    // Phase numbers are kept as text, so a JSON number 3 becomes "3".
                    phases.Add(new LearnPhaseInfo(Text(phase, "number") ?? string.Empty, Text(phase, "name") ?? string.Empty, Int(phase, "parts") ?? 0));
                }
            }

            // Each filter is turned into text, and blank entries are dropped.
            var filters = result["filters"] is JsonArray filterArray
                ? filterArray.Select(node => Scalar(node)).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList()
                : new List<string>();
            var counts = new LearnCounts(
                Model: Text(result, "model"),
                ModelFolder: Text(result, "modelFolder"),
                Parts: Int(result, "parts") ?? 0,
                BoltGroups: Int(result, "boltGroups") ?? 0,
                Welds: Int(result, "welds") ?? 0,
                Components: Int(result, "components") ?? 0,
                Phases: phases,
                SelectionParts: Int(result, "selectionParts") ?? 0,
                Filters: filters,
                MaxParts: limits is null ? null : Int(limits, "maxParts"),
                TimeBudgetSeconds: limits is null ? null : Int(limits, "timeBudgetSeconds"),
                EstimateSeconds: Double(result, "estimateSeconds"));
            return (new LearnOutcome(LearnOutcomeKind.Done, message ?? string.Empty, exitCode, counts, null, stderrTail), null);
        }

        var foundBy = new List<KeyValuePair<string, int>>();
        // Keys keep the file's order. A value that is not a number counts as 0.
        var findingCounts = result["findingCounts"] as JsonObject;
        if (findingCounts is not null)
        {
            foreach (var pair in findingCounts)
            {
                foundBy.Add(new KeyValuePair<string, int>(pair.Key, Int(findingCounts, pair.Key) ?? 0));
            }
        }

        var scanScope = result["scope"] is { } scopeNode ? DescribeScope(scopeNode) : null;
        var outcome = new LearnScanSummary(
            Model: Text(result, "model"),
            Scope: scanScope,
            PartsScanned: Int(result, "partsScanned") ?? 0,
            DurationSeconds: Double(result, "durationSeconds") ?? 0,
            Truncated: Bool(result, "truncated") == true,
            SectionsSkipped: StringList(result["sectionsSkipped"]),
            Summary: StringList(result["summary"]),
            FindingCounts: foundBy,
            ProfileFile: Text(result, "profileFile"),
            LibraryFile: Text(result, "libraryFile"));
        return (new LearnOutcome(LearnOutcomeKind.Done, message ?? "Done.", exitCode, null, outcome, stderrTail), null);
    }

    /// <summary>
    /// A non-object gives its scalar text. An object becomes its pairs joined by commas, with kind
    /// giving only its value. {"kind":"phases","numbers":[1,2]} gives "phases, numbers 1, 2".
    /// </summary>
    private static string? DescribeScope(JsonNode node)
    {
        if (node is not JsonObject obj)
        {
            return Scalar(node);
        }

        var parts = new List<string>();
        foreach (var pair in obj)
        {
            var value = pair.Value is JsonArray array
                ? string.Join(", ", array.Select(n => Scalar(n)))
                : Scalar(pair.Value);
            parts.Add(string.Equals(pair.Key, "kind", StringComparison.OrdinalIgnoreCase) ? (value ?? string.Empty) : pair.Key + " " + value);
        }

        return string.Join(", ", parts);
    }

    private static List<string> StringList(JsonNode? node)
        => node is JsonArray array ? array.Select(n => Scalar(n)).Where(s => s is not null).Select(s => s!).ToList() : new List<string>();

    /// <summary>
    /// A JSON string comes back without quotes. Numbers, booleans, objects and arrays come back as
    /// their JSON text, so true gives "true".
    /// </summary>
    private static string? Scalar(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        if (node is JsonValue value && value.TryGetValue<string>(out var text))
        {
            return text;
        }

        return node.ToJsonString();
    }

    private static string? Text(JsonObject obj, string name)
        => obj.TryGetPropertyValue(name, out var node) ? Scalar(node) : null;

    private static bool? Bool(JsonObject obj, string name)
        => obj.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : null;

    /// <summary>
    /// A whole number is read directly, and a fractional one is rounded with Math.Round's default
    /// to even: 2.5 gives 2 and 3.5 gives 4. A string gives null.
    /// </summary>
    private static int? Int(JsonObject obj, string name)
    {
        if (!obj.TryGetPropertyValue(name, out var node) || node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<int>(out var number))
        {
            return number;
        }

        if (value.TryGetValue<double>(out var fractional))
        {
            return (int)Math.Round(fractional);
        }

        return null;
    }

    /// <summary>
    /// Null when the property is absent or is not a JSON number.
    /// </summary>
    private static double? Double(JsonObject obj, string name)
    {
        if (!obj.TryGetPropertyValue(name, out var node) || node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<double>(out var number))
        {
            return number;
        }

        if (value.TryGetValue<int>(out var whole))
        {
            return whole;
        }

        return null;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services;

/// <summary>
/// Headless "learn the drawings of the open model" mode (--learn-drawings): reads a set of the open model's drawings and
/// fills the drawing profile from what they contain, without the MCP loop. One pass is one drawing profile learn call;
/// the CLI loops calls until every drawing is read or a time budget stops it, and a re-pass resumes where the last one
/// stopped.
/// </summary>
internal static class DrawingLearnCli
{
    /// <summary>The switch that selects this mode.</summary>
    public const string Flag = "--learn-drawings";

    /// <summary>The time budget floor (seconds).</summary>
    public const int MinSeconds = 30;

    /// <summary>The time budget ceiling (seconds): a re-pass can always continue an interrupted learn.</summary>
    public const int MaxSeconds = 4 * 60 * 60;

    /// <summary>The time budget default (seconds): half an hour.</summary>
    public const int DefaultSeconds = 30 * 60;

    /// <summary>One pass asks for at most this many seconds: pass size is bounded by the wall clock, not by a drawing count.</summary>
    internal const int SecondsPerCall = 60;

    /// <summary>True when <paramref name="args"/> ask for this mode.</summary>
    public static bool ShouldRun(string[] args) => args.Any(a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs the learn and returns the process exit code: 0 when the learn ran and its result was written, 1 when it
    /// failed, 2 when it was refused or never ran at all (bad switches, a safety gate, the learn's own refusals).
    /// </summary>
    public static int Run(string[] args, IServiceProvider services, ILogger logger)
    {
        // The result file's path is computed first: every refusal and every failure below writes its result to this path,
        // so a switch the learn then refuses for still leaves its result file behind.
        string outPath;
        try
        {
            // A malformed --out leaves no path to write a result to, so it is reported on standard
            // error only and exits 2 without a result file.
            outPath = DesignLearnCli.OutPath(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine("LEARN-ERROR " + OneLine(ex.Message));
            return 2;
        }

        try
        {
            Options options = Parse(args);
            // The safety gates first, so no switch whatsoever outranks them.
            string? gateRefusal = DesignLearnCli.GateRefusal();
            if (gateRefusal != null)
            {
                throw new ArgumentException(gateRefusal);
            }

            DesignLearnCli.Progress(0, "starting");

            // The same tool the MCP loop uses, so every learn and library rule is not re-derived.
            DrawingProfileTools tool = ActivatorUtilities.CreateInstance<DrawingProfileTools>(services);
            object result = Learn(tool, options, logger);
            DesignLearnCli.Progress(100, "done");
            Write(outPath, result);
            return 0;
        }
        catch (Exception ex) when (IsRefusal(ex))
        {
            // Gates the learn itself refuses with: proper result, exit 2.
            string message = RefusalText(ex);
            logger.LogWarning("--learn-drawings refused: {Message}", message);
            return WriteFailure(outPath, message, refused: true);
        }
        catch (Exception ex)
        {
            // The Tekla error is carried as the inner exception of the MCP wrapper, so diagnostics
            // describe that one rather than the wrapper.
            Exception inner = ex is ModelContextProtocol.McpException mcp && mcp.InnerException is { } tekla ? tekla : ex;
            string text = TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(inner) ? TeklaRuntimeDiagnostics.Describe(inner) : TeklaRuntimeDiagnostics.Message(inner);
            logger.LogError(ex, "--learn-drawings failed.");
            return WriteFailure(outPath, "The drawing learn failed: " + text, refused: false);
        }
    }

    /// <summary>True when the exception is the learn's own refusal, which surfaces to the user rather than as a crash.</summary>
    private static bool IsRefusal(Exception ex)
    {
        // An ArgumentException thrown by Tekla itself is a failure, not a refusal; a model edit
        // validation exception always counts as a refusal.
        Exception target = ex is ModelContextProtocol.McpException mcp && mcp.InnerException != null ? mcp.InnerException : ex;
        return target is ArgumentException argument && (target is ModelEditValidationException || !TeklaRuntimeDiagnostics.IsThrownByTekla(argument));
    }

    /// <summary>The plain refusal text, unwrapped from the MCP exception when it carries one.</summary>
    private static string RefusalText(Exception ex) =>
        ex is ModelContextProtocol.McpException mcp && mcp.InnerException is ArgumentException argument ? argument.Message : ex.Message;

    /// <summary>
    /// Loops the drawing profile tool's learn action until every drawing has been read or the time budget stops it; each
    /// call is given the seconds the run has left, capped at <see cref="SecondsPerCall"/>.
    /// </summary>
    private static object Learn(DrawingProfileTools tool, Options options, ILogger logger)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        int calls = 0;
        DrawingProfileResultDto answer;
        do
        {
            // Elapsed seconds are truncated, so a run 59.9 s into a 60 s budget still counts 1 s
            // left.
            int left = options.TimeBudgetSeconds - (int)clock.Elapsed.TotalSeconds;
            // The floor of 5 keeps a call meaningful even when the budget is nearly spent; with 12
            // s left the slice is 12, with 300 s left it is 60, with 2 s left it is 5.
            int slice = Math.Max(5, Math.Min(SecondsPerCall, left));
            answer = tool.DrawingProfile("learn", null, null, null, null, options.DrawingType, options.DeepPerFamily, slice, options.Refresh,
                                         options.Library, options.Replace, null, null, null);
            ++calls;

            // Proportional progress across the whole multi-call learn: the call's total drawing count is the denominator.
            int total = answer.DrawingsTotal ?? 0;
            int read = answer.DrawingsRead ?? 0;
            // Progress spans 2..97 so that 0 and 100 stay reserved for the start and done markers;
            // 50 of 200 read gives 2 + 23 = 25. With no total known, 50 is shown.
            int percent = total > 0 ? 2 + (int)(95.0 * read / total) : 50;
            DesignLearnCli.Progress(Math.Min(97, percent), read.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " of " + total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " drawings read");
        }
        while (answer.Status == "reading" && clock.Elapsed.TotalSeconds < options.TimeBudgetSeconds);

        // Anything other than "complete", including a "reading" status cut off by the budget, is
        // reported as incomplete so a caller knows to run again.
        bool complete = answer.Status == "complete";
        logger.LogInformation("--learn-drawings: {Status} after {Calls} call(s), {Read} of {Total} drawings, {Seconds:0} s.",
            answer.Status, calls, answer.DrawingsRead, answer.DrawingsTotal, clock.Elapsed.TotalSeconds);

        string note = complete
            ? answer.Message
            : "Stopped at the time budget of " + options.TimeBudgetSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " s with " + (answer.DrawingsRead ?? 0).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + " of " + (answer.DrawingsTotal ?? 0).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + " drawings read. What was read is kept: learn again with the same choices to continue.";

        return new
        {
            Success = true,
            Refused = false,
            Drawings = true,
            Status = answer.Status,
            Message = note,
            // The model's own name, as the learn stated it.
            Model = ModelName(answer),
            DrawingType = options.DrawingType,
            DrawingsTotal = answer.DrawingsTotal,
            DrawingsRead = answer.DrawingsRead,
            DurationSeconds = Math.Round(clock.Elapsed.TotalSeconds, 1),
            Truncated = !complete,
            Summary = answer.Summary ?? Array.Empty<string>(),
            Notes = answer.Notes ?? Array.Empty<string>(),
            // Where the drawing profile now lives.
            ProfileFile = answer.ProfileFile,
            LibraryFile = complete && options.Library != null ? DrawingProfileStore.LibraryPath(DrawingProfileStore.LibraryFolder, options.Library) : null
        };
    }

    /// <summary>The model's name, read from the answer message's "practice of '&lt;name&gt;'" text; null when not stated.</summary>
    private static string? ModelName(DrawingProfileResultDto answer)
    {
        string message = answer.Message ?? string.Empty;
        int start = message.IndexOf("practice of '", StringComparison.Ordinal);
        if (start < 0) return null;
        start += "practice of '".Length;
        int end = message.IndexOf('\'', start);
        // An empty name between the quotes, or a missing closing quote, yields null.
        return end > start ? message.Substring(start, end - start) : null;
    }

    /// <summary>The switches this mode accepts: anything else is a usage error (exit 2), so a typo never runs a learn.</summary>
    private static readonly string[] KnownOptions = ["out", "type", "deep", "refresh", "library", "replace", "time-budget"];

    /// <summary>The parsed switches, defaults applied.</summary>
    /// <param name="DrawingType">One family code ('G'/'A'/'W'/'C'/'M'), or null for every family.</param>
    /// <param name="DeepPerFamily">The per-family deep-read budget, 0..200, default 8.</param>
    /// <param name="Refresh">Empty the profile's drawing sections before reading, so it relearns this model.</param>
    /// <param name="Library">The named library profile to use for this learn.</param>
    /// <param name="Replace">Allow the save to overwrite an existing library profile of that name.</param>
    /// <param name="TimeBudgetSeconds">The wall-clock budget for the whole run; one pass never asks for more than it has left.</param>
    /// <param name="Out">The machine-readable result file the caller's parent process reads.</param>
    internal sealed record Options(string? DrawingType, int DeepPerFamily, bool Refresh, string? Library, bool Replace,
                                   int TimeBudgetSeconds, string Out);

    /// <summary>Reads the switches: presence-is-truth booleans, whole numbers, one family code, a library name.</summary>
    internal static Options Parse(string[] args)
    {
        var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // The mode switch itself is skipped, so it never shows up as an unknown option.
        foreach (string arg in args.Where(a => !string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase)))
        {
            string key;
            string value;
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                int equals = arg.IndexOf('=');
                key = (equals < 0 ? arg.Substring(2) : arg.Substring(2, equals - 2)).Trim().ToLowerInvariant();
                value = equals < 0 ? string.Empty : arg.Substring(equals + 1).Trim().Trim('"');
            }
            else
            {
                // A bare argument without the leading dashes is kept quoted as its own key, which
                // is never known, so it is reported as an unknown option.
                key = "'" + arg + "'";
                value = string.Empty;
            }

            if (!values.TryGetValue(key, out List<string>? list)) values[key] = list = new List<string>();
            list.Add(value);
        }

        var unknown = values.Keys.Where(k => !KnownOptions.Contains(k)).ToList();
        if (unknown.Count > 0)
        {
            // An unknown switch refuses the run rather than running a learn with settings the user did not mean.
            throw new ArgumentException("Unknown option(s) " + string.Join(", ", unknown.Select(u => "--" + u)) +
                ". Known: " + string.Join(", ", KnownOptions.Select(k => "--" + k)) + ".");
        }

        // A value-taking switch must be given once: two of them would silently run one setting.
        var repeated = values.Where(kv => kv.Value.Count > 1).Select(kv => "--" + kv.Key).ToList();
        // Repeating a boolean switch is refused too, because every key's value count is checked,
        // not only value-taking ones.
        if (repeated.Count > 0) throw new ArgumentException("Option(s) given more than once: " + string.Join(", ", repeated) + ".");

        // The family filter: one code.
        string? drawingType = Value("type")?.Trim().ToUpperInvariant();
        // An empty --type= is accepted and means every family, the same as leaving the switch out.
        if (drawingType != null && drawingType is not ("" or "G" or "A" or "W" or "C" or "M"))
        {
            throw new ArgumentException("--type must be G, A, W, C or M; got '" + Value("type") + "'.");
        }

        string? library = Value("library");
        // An empty --library= counts as no library, so a following --replace is refused.
        string? libraryName = library != null && library.Length > 0 ? DesignProfileStore.ValidateLibraryName(library, "--library") : null;
        bool replace = Bool("replace");
        if (replace && libraryName == null) throw new ArgumentException("--replace needs --library (the library copy it overwrites).");

        return new Options(string.IsNullOrEmpty(drawingType) ? null : drawingType,
            Int("deep", 8, 0, 200), Bool("refresh"), libraryName, replace,
            Int("time-budget", DefaultSeconds, MinSeconds, MaxSeconds), DesignLearnCli.OutPath(args));

        string? Value(string key) => values.TryGetValue(key, out List<string>? list) ? list[0] : null;

        bool Bool(string key)
        {
            string? text = Value(key);
            if (text == null) return false;
            // A bare switch or "=true" turns it on; any other value than true or false is refused
            // rather than read as off.
            if (text.Length == 0 || text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            throw new ArgumentException("--" + key + " takes no value (or true/false); got '" + text + "'.");
        }

        int Int(string key, int fallback, int min, int max)
        {
            string? text = Value(key);
            if (text == null) return fallback;
            // Out-of-range values are refused rather than clamped, so --deep=500 fails instead of
            // running with 200.
            if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed) || parsed < min || parsed > max)
            {
                throw new ArgumentException("--" + key + " must be a whole number from " + min.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " to " + max.ToString(System.Globalization.CultureInfo.InvariantCulture) + "; got '" + text + "'.");
            }

            return parsed;
        }
    }

    /// <summary>Writes a refusal or failure result (success false); returns the exit code: 2 for a refusal, 1 for a failure.</summary>
    private static int WriteFailure(string outPath, string message, bool refused)
    {
        try
        {
            Write(outPath, new { Success = false, Refused = refused, Incomplete = true, Message = message });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("LEARN-ERROR the result file could not be written: " + OneLine(ex.Message));
            // When the result file cannot be written, exit 1 is returned even for a refusal, since
            // the caller has no result to read.
            return 1;
        }

        return refused ? 2 : 1;
    }

    /// <summary>Atomic result write: temp file, then replace.</summary>
    private static void Write(string path, object result)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The random suffix keeps two writers to the same path from sharing a temp file.
        string temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        string json = JsonSerializer.Serialize(result, JsonOptions);
        File.WriteAllText(temp, json, new UTF8Encoding(false));
        try
        {
            // File.Replace needs an existing destination, so a first write moves the temp file
            // into place instead.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // Only reached with the temp file still present when the replace or move threw; after
            // success it has already become the result file.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Text on one line: CR/LF become spaces.</summary>
    private static string OneLine(string? text) => (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>camelCase, the names the monitor's <c>LearnRunner.ReadResult</c> reads.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}

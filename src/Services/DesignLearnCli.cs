/*
 * Runs the design scan as a command-line mode that writes its outcome to a JSON result file. Run
 * resolves --out first, so every later outcome has somewhere to be written. It then parses and
 * checks the options, the enabled setting, the terms and licence gate and the library save check.
 * After that it either counts the scope or runs the full learn through the model service. Progress
 * goes to stderr as single-line records, and the result file is written to a temporary name, then
 * moved or replaced into place. Refusals exit with 2 and refused=true, other failures exit with 1,
 * and success exits with 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Licensing;

namespace TeklaMcpServer.Services;

/// <summary>
/// The headless design scan. It runs as its own process, with its own Tekla model
/// connection and its own time budget: `--learn-design --out=&lt;json-file&gt; [options]`.
///
/// The caller gets:
///  - LEARN-PROGRESS lines on stderr while the scan runs (percent + what it is on), and
///  - a result file with the outcome, written when it finishes.
/// </summary>
internal static class DesignLearnCli
{
	/// <summary>
	/// Matched ignoring case by ShouldRun and skipped by Values, so the mode switch itself never
	/// shows up as an unknown option.
	/// </summary>
	public const string Flag = "--learn-design";

	/// <summary>Prefix of the progress lines on stderr: `LEARN-PROGRESS {percent} {text}`.</summary>
	public const string ProgressPrefix = "LEARN-PROGRESS";

	/// <summary>
	/// Exit codes Run returns: 0 after a finished scan or count, 1 on failure (including a refusal
	/// whose result file could not be written), 2 on refused input, limits or gates.
	/// </summary>
	public const int ExitDone = 0;
	public const int ExitFailed = 1;
	public const int ExitRefused = 2;

	/// <summary>
	/// Bounds for --max-parts and --time-budget; the settings values are clamped into them to form
	/// the defaults, while given values outside them are refused.
	/// </summary>
	public const int MinParts = 1;
	public const int MaxParts = 1_000_000;
	public const int MinSeconds = 5;
	public const int MaxSeconds = 3600;

	/// <summary>
	/// True when any argument equals the flag ignoring case, e.g. "--LEARN-DESIGN".
	/// </summary>
	public static bool ShouldRun(string[] args)
		=> args.Any(a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));

	public static int Run(string[] args, LearnSettings settings, TeklaModelService modelService, ILogger logger)
	{
		// The out path is resolved outside the main try: without it there is no file to report
		// into, so a bad or missing --out only prints a LEARN-ERROR line and returns 2.
		string outPath;
		try
		{
			outPath = OutPath(args);
		}
		catch (ArgumentException invalid)
		{
			Console.Error.WriteLine("LEARN-ERROR " + OneLine(invalid.Message));
			return ExitRefused;
		}
		// Start from the raw settings so a refusal thrown by Parse can still report limits; after
		// a successful parse they hold the option values instead.
		var maxParts = settings.MaxParts;
		var seconds = settings.TimeBudgetSeconds;
		try
		{
			var options = Parse(args, settings);
			maxParts = options.MaxParts;
			seconds = options.TimeBudgetSeconds;
			// Order of checks: option errors come first, then the disabled setting, then the terms
			// and licence gate, then the library save check; the first failure becomes the
			// refusal.
			if (!settings.Enabled)
				throw new ArgumentException(settings.DisabledMessage);
			var refusal = GateRefusal();
			if (refusal is not null)
				throw new ArgumentException(refusal);
			// The library save check runs only when a library is named and this is not a
			// count-only run, which never saves anything.
			if (options.Library is not null && !options.CountOnly)
				DesignProfileLibrary.CheckSave(MemoryPaths.Library, options.Library, options.Part, options.Replace,
					"Nothing was learned.");

			Progress(0, "starting");

			if (options.CountOnly)
			{
				Progress(5, "counting the parts in " + options.Scope.Describe());
				var count = ExecuteCount(modelService, options, logger);
				Progress(95, "writing the result");
				Write(outPath, CountResult(count, options));
				Progress(100, "done");
				logger.LogInformation(
					"--learn-design count-only ({Scope}): {Parts} parts, {Bolts} bolt groups, {Welds} welds, {Components} components.",
					options.Scope.Describe(), count.Parts, count.BoltGroups, count.Welds, count.Components);
				return ExitDone;
			}

			// Parse turns pictures on unless --pictures=false is given, so a picture job exists by
			// default, capped by --max-pictures.
			var pictures = options.Pictures
				? new LearnPictureJob(options.MaxPictures)
				: null;

			var result = ExecuteLearn(modelService, options, settings, logger, pictures);
			if (pictures is not null)
			{
				// Finish may hand back a different result, which replaces the one from the learn
				// before it is written.
				result = LearnPictures.Finish(result, pictures, 0, Progress, out var drawn);
			}
			else
			{
				LearnPictures.ClearFor([result.ProfileFile, result.LibraryFile]);
			}

			// Scope falls back to the requested scope with the scanned part count when the learn
			// gave no detail, and missing finding counts become an empty object.
			Write(outPath, new
			{
				success = true,
				result.Message,
				result.Model,
				scope = ScopeJson(result.ScopeDetail ?? options.Scope.ToProfileScope(result.PartsScanned)),
				result.PartsScanned,
				result.DurationSeconds,
				result.Truncated,
				result.SectionsSkipped,
				result.Summary,
				FindingCounts = result.FindingCounts ?? new Dictionary<string, int>(),
				result.ProfileFile,
				result.LibraryFile,
				result.LibraryPart,
				result.Notes,
				pictures = result.Pictures?.Select(p => new { kind = p.Kind, title = p.Title, joints = p.Joints, file = p.File }).ToList()
			});
			Progress(100, "done");
			return ExitDone;
		}
		catch (LearnScopeTooLargeException guard)
		{
			// The scope guard carries the part count it found, which lands in the refusal file's
			// parts field.
			logger.LogWarning("--learn-design refused: {Message}", guard.Message);
			return Refused(outPath, guard.Message, guard.Parts, maxParts, seconds);
		}
		catch (ArgumentException refusal) when (refusal is ModelEditValidationException ||
			!TeklaRuntimeDiagnostics.IsThrownByTekla(refusal))
		{
			logger.LogWarning("--learn-design refused: {Message}", refusal.Message);
			return Refused(outPath, refusal.Message, null, maxParts, seconds);
		}
		catch (Exception ex)
		{
			// Assembly load failures get a described message in place of the raw exception text.
			var why = TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex) ? TeklaRuntimeDiagnostics.Describe(ex) : ex.Message;
			logger.LogError(ex, "--learn-design failed.");
			// If even the failure file cannot be written, the caller learns only from the stderr
			// line and exit code 1.
			try
			{
				Write(outPath, new
				{
					success = false,
					refused = false,
					message = "The design scan failed: " + why,
					limits = Limits(maxParts, seconds)
				});
			}
			catch (Exception writeFailure)
			{
				Console.Error.WriteLine("LEARN-ERROR the result file could not be written: " + OneLine(writeFailure.Message));
			}
			return ExitFailed;
		}
	}

	/// <summary>
	/// Writes refused=true with the part count (null unless it came from the scope guard) and the
	/// limits; if that write fails it returns 1, so exit code 2 always means a refusal file exists.
	/// </summary>
	private static int Refused(string outPath, string message, int? parts, int maxParts, int seconds)
	{
		try
		{
			Write(outPath, new
			{
				success = false,
				refused = true,
				message,
				parts,
				limits = Limits(maxParts, seconds)
			});
		}
		catch (Exception writeFailure)
		{
			Console.Error.WriteLine("LEARN-ERROR the result file could not be written: " + OneLine(writeFailure.Message));
			return ExitFailed;
		}
		return ExitRefused;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static LearnScopeCount ExecuteCount(TeklaModelService modelService, Options options, ILogger logger)
		=> modelService.Execute("--learn-design count-only", model => GlobalPlane.Run(model, () =>
		{
			RequireOpenModel(model);
			// The count is capped at the class limit of 1,000,000, not at --max-parts, so a scope
			// over the user's limit is still counted and then flagged overPartsCap by CountResult.
			return DesignLearnScopeReader.Count(model, options.Scope, MaxParts, logger);
		}));

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static LearnDesignResultDto ExecuteLearn(TeklaModelService modelService, Options options,
		LearnSettings settings, ILogger logger, LearnPictureJob? pictures)
	{
		// Progress is passed in so the learn reports its own percentages through the same stderr
		// records.
		var request = new LearnDesignRequest(
			options.Scope,
			DesignProfileBuilder.AllSections,
			options.MaxParts,
			options.TimeBudgetSeconds,
			true,
			options.Library,
			options.Replace,
			60,
			options.Part,
			Progress,
			settings,
			pictures);
		return modelService.Execute(Flag, model =>
		{
			RequireOpenModel(model);
			return DesignLearnOperations.Learn(model, request, logger);
		});
	}

	// The scan stops here when Tekla Structures runs without an open model.
	private static void RequireOpenModel(Tekla.Structures.Model.Model model)
	{
		// A model counts as open only when the first value of its identity is non-blank.
		if (string.IsNullOrWhiteSpace(DesignLearnOperations.Identity(model).Item1))
			throw new InvalidOperationException(
				"Tekla Structures is running but no model is open. Open the model to learn, then start the scan again.");
	}

	private static object CountResult(LearnScopeCount count, Options options)
	{
		var estimate = LearnEstimate.Seconds(count.Parts, count.BoltGroups, count.Welds, count.Components);
		// Strictly greater: with --max-parts=1000, 1,000 parts pass and 1,001 are over. The
		// over-limit wording wins over the time-budget wording; e.g. 800 parts estimated at 200 s
		// against a 120 s budget get the budget warning.
		var overCap = count.Parts > options.MaxParts;
		var summary = options.Scope.Describe() + " of '" + count.Model + "' holds " +
			count.Parts.ToString("N0", CultureInfo.InvariantCulture) + " part(s), " +
			count.BoltGroups.ToString("N0", CultureInfo.InvariantCulture) + " bolt group(s), " +
			count.Welds.ToString("N0", CultureInfo.InvariantCulture) + " weld(s) and " +
			$"{count.Components.ToString("N0", CultureInfo.InvariantCulture)} component(s); " +
			$"a scan would take about {estimate} s" +
			(overCap
				? ", but it is over the limit of " + options.MaxParts.ToString("N0", CultureInfo.InvariantCulture) +
					" parts and would be REFUSED: narrow the scope (a phase, a filter, a grid range) or raise the limit."
				: estimate > options.TimeBudgetSeconds
					? $", longer than the time budget of {options.TimeBudgetSeconds} s: raise it or narrow the scope, or the later sections are skipped."
					: ".");
		// The summary always holds fixed text, so capitalizing its first character cannot fail on
		// an empty string.
		return new
		{
			success = true,
			message = char.ToUpperInvariant(summary[0]) + summary.Substring(1),
			model = count.Model,
			modelFolder = count.ModelFolder,
			scope = ScopeJson(options.Scope.ToProfileScope(count.Parts)),
			parts = count.Parts,
			boltGroups = count.BoltGroups,
			welds = count.Welds,
			components = count.Components,
			phases = count.Phases.Select(p => new { number = p.Number, name = p.Name, parts = p.Parts }).ToList(),
			selectionParts = count.SelectionParts,
			filters = count.Filters,
			limits = Limits(options.MaxParts, options.TimeBudgetSeconds),
			estimatedSeconds = estimate,
			overPartsCap = overCap,
			notes = count.Notes
		};
	}

	// ------------------------------------------------------------- parsing

	private static readonly string[] KnownOptions =
		["scope", "library", "part", "replace", "max-parts", "time-budget", "count-only", "out", "pictures", "max-pictures"];

	/// <summary>
	/// Two `--out` values are two writers for one file - the kind that leaves half a
	/// JSON document on disk; repeats are refused with the rest.
	/// </summary>
	private static Dictionary<string, List<string>> Values(string[] args)
	{
		// Keys are compared ignoring case and stored lowercased: "--Scope=phase 1" gives key
		// "scope", value "phase 1"; a bare "--replace" gives an empty value. Every value is kept
		// so Parse can detect repeats.
		var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		foreach (var raw in args)
		{
			if (string.Equals(raw, Flag, StringComparison.OrdinalIgnoreCase))
				continue;
			string key, value;
			if (raw.StartsWith("--", StringComparison.Ordinal))
			{
				var eq = raw.IndexOf('=');
				key = (eq < 0 ? raw.Substring(2) : raw.Substring(2, eq - 2)).Trim().ToLowerInvariant();
				value = eq < 0 ? string.Empty : raw.Substring(eq + 1).Trim().Trim('"');
			}
			else
			{
				// An argument without "--" becomes a quoted key such as 'foo', which Parse then
				// reports as the unknown option --'foo'.
				key = "'" + raw + "'";
				value = string.Empty;
			}
			if (!values.TryGetValue(key, out var list))
				values[key] = list = new List<string>();
			list.Add(value);
		}
		return values;
	}

	// The result file has to be given as an absolute path.
	internal static string OutPath(string[] args)
	{
		// Only the first --out value is used here; a repeated --out is refused later by Parse,
		// which runs after OutPath.
		if (!Values(args).TryGetValue("out", out var outValues) || outValues.Count == 0 ||
			string.IsNullOrWhiteSpace(outValues[0]))
			throw new ArgumentException("--out=<path of the result JSON file> is required.");
		return OutputPathValidation.RequireAbsolute(outValues[0], "--out");
	}

	internal static Options Parse(string[] args, LearnSettings settings)
	{
		var values = Values(args);
		// Keys were lowercased in Values, so this case-sensitive lookup still accepts any spelling
		// case.
		var unknown = values.Keys.Where(k => !KnownOptions.Contains(k)).ToList();
		if (unknown.Count > 0)
			throw new ArgumentException("Unknown option(s) " + string.Join(", ", unknown.Select(u => "--" + u)) +
				". Known: " + string.Join(", ", KnownOptions.Select(k => "--" + k)) + ".");
		var repeated = values.Where(kv => kv.Value.Count > 1).Select(kv => "--" + kv.Key).ToList();
		if (repeated.Count > 0)
			throw new ArgumentException("Option(s) given more than once: " + string.Join(", ", repeated) + ".");
		var scope = LearnScopeArguments.FromCommandLine(Single("scope"));
		var library = Single("library") is { } l ? DesignProfileStore.ValidateLibraryName(l, "--library") : null;
		var part = Single("part") is { } p ? DesignProfileLibrary.ValidatePartName(p, "--part") : null;
		// A part name only means something inside a library, so --part alone is refused.
		if (part is not null && library is null)
			throw new ArgumentException(
				"--part needs --library (the library the part belongs to), e.g. --library=stadium_x --part=north_stand.");
		return new Options(
			scope,
			library,
			part,
			Boolean("replace"),
			Int("max-parts", Math.Min(Math.Max(settings.MaxParts, MinParts), MaxParts), MinParts, MaxParts),
			Int("time-budget", Math.Min(Math.Max(settings.TimeBudgetSeconds, MinSeconds), MaxSeconds), MinSeconds, MaxSeconds),
			Boolean("count-only"),
			OutPath(args),
			Single("pictures") is null || Boolean("pictures"),
			Int("max-pictures", 12, 1, 30));

		string? Single(string key)
		{
			if (!values.TryGetValue(key, out var list))
				return null;
			// Repeats were refused above, so the first value is the only one.
			return list[0];
		}

		bool Boolean(string key)
		{
			var value = Single(key);
			if (value is null)
				return false;
			// An empty value is the bare flag form, which means true.
			if (value.Length == 0 || value.Equals("true", StringComparison.OrdinalIgnoreCase))
				return true;
			if (value.Equals("false", StringComparison.OrdinalIgnoreCase))
				return false;
			throw new ArgumentException("--" + key + " takes no value (or true/false); got '" + value + "'.");
		}

		int Int(string key, int fallback, int min, int max)
		{
			var value = Single(key);
			if (value is null)
				return fallback;
			// Integer style accepts a sign but no group separators, so "1,000" is refused; values
			// were already trimmed in Values.
			if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ||
				parsed < min || parsed > max)
				throw new ArgumentException("--" + key + " must be a whole number from " +
					min.ToString("N0", CultureInfo.InvariantCulture) + " to " +
					max.ToString("N0", CultureInfo.InvariantCulture) + "; got '" + value + "'.");
			return parsed;
		}
	}

	/// <summary>
	/// Parse always sets every member, so the defaults only apply when an Options is built
	/// elsewhere.
	/// </summary>
	internal sealed record Options(
		LearnScope Scope,
		string? Library,
		string? Part,
		bool Replace,
		int MaxParts,
		int TimeBudgetSeconds,
		bool CountOnly,
		string Out,
		bool Pictures = false,
		int MaxPictures = 12);

	// -------------------------------------------------------------- result

	private static object ScopeJson(ProfileScope scope) => new
	{
		kind = scope.Kind,
		value = scope.Value,
		parts = scope.Parts
	};

	private static object Limits(int maxParts, int seconds) => new
	{
		maxParts,
		timeBudgetSeconds = seconds
	};

	private static void Write(string path, object result)
	{
		var directory = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);
		// The JSON goes to a sibling temporary file first, then replaces or becomes the target, so
		// a reader of the result path does not see a half-written document.
		var temporary = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
		File.WriteAllText(temporary, JsonSerializer.Serialize(result, JsonOptions), new UTF8Encoding(false));
		try
		{
			if (File.Exists(path))
				File.Replace(temporary, path, null);
			else
				File.Move(temporary, path);
		}
		finally
		{
			// Removes the temporary file when Replace or Move threw and left it behind.
			if (File.Exists(temporary))
				File.Delete(temporary);
		}
	}

	// ------------------------------------------------------------- progress

	internal static void Progress(int percent, string text)
	{
		try
		{
			// Percent is clamped, e.g. 120 becomes 100 and -5 becomes 0; the flush makes each
			// record visible to the watcher at once.
			Console.Error.WriteLine(ProgressPrefix + " " + Math.Max(0, Math.Min(100, percent)).ToString(CultureInfo.InvariantCulture) + " " + OneLine(text));
			Console.Error.Flush();
		}
		catch (Exception)
		{
			// The progress is for an absent watcher at worst; it must never abort
			// the scan.
		}
	}

	/// <summary>
	/// Null becomes empty, and CR and LF become spaces, so a message can never split one stderr
	/// record across lines.
	/// </summary>
	private static string OneLine(string text)
		=> (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();

	// ----------------------------------------------------------- the gates

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		Converters = { new ShortDoubleJsonConverter() }
	};

	/// <summary>
	/// The terms of use and the licence gate.
	/// Returns the refusal text, or null when learning may run.
	/// </summary>
	internal static string? GateRefusal()
	{
		// Gates run in order: load the terms, then acceptance (which may block up to ten minutes
		// while asking), then the licence; the first refusal text is returned.
		var terms = TermsAcceptance.Load(out var termsProblem);
		if (terms is null)
			return "MibeTia cannot start: " + termsProblem + " Reinstall it.";
		if (!TermsAcceptance.IsAccepted(terms) && !TermsAcceptance.AskAndWait(terms, TimeSpan.FromMinutes(10)))
			return "Learn mode runs only after the terms of use (version " + terms.Version + ") are accepted. " +
				"Accept them in the window '" + terms.Title + "' (or the monitor) and run it again.";
		var licence = Licence.Current;
		if (!licence.Valid)
			return "MibeTia has no valid licence on this computer, so learn mode does not run: " + licence.Reason;
		return null;
	}
}

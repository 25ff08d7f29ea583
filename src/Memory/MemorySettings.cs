using System;

namespace TeklaMcpServer.Memory
{
	/// <summary>
	/// Settings of the persistent design memory: whether it is on, what happens with derived lessons, how large the
	/// briefing may be and how many applied attempts a lesson needs. They come from the config's memory section, and the
	/// TEKLA_MCP_MEMORY and TEKLA_MCP_MEMORY_LESSONS environment variables override it.
	/// </summary>
	public sealed record MemorySettings(
		/// <summary>
		/// Whether the memory is on: TEKLA_MCP_MEMORY when it says "true" or "false", otherwise the config's
		/// memory.enabled.
		/// </summary>
		bool Enabled,
		/// <summary>
		/// What happens with derived lessons: "report", "write" or "off"; anything else becomes "report".
		/// </summary>
		string AutoLessons,
		/// <summary>
		/// How much of the briefing is returned, in characters (clamped to 1000 . . 50000, 6000 by default).
		/// </summary>
		int BriefingMaxChars,
		/// <summary>
		/// How many applied attempts must agree before a lesson counts, 2 by default (clamped to 1 . . 1000).
		/// </summary>
		int LessonMinRepeats)
	{
		/// <summary>The environment variable that overrides memory.enabled when it says "true" or "false".</summary>
		public const string EnabledVariable = "TEKLA_MCP_MEMORY";
		/// <summary>The environment variable that overrides memory.autoLessons when it is not empty.</summary>
		public const string LessonsVariable = "TEKLA_MCP_MEMORY_LESSONS";
		/// <summary>The mode names; anything else falls back to <see cref="LessonsReport"/>.</summary>
		public const string LessonsReport = "report";
		public const string LessonsWrite = "write";
		public const string LessonsOff = "off";
		/// <summary>The bounds the briefing size is clamped to, in characters.</summary>
		public const int MinBriefingChars = 1000;
		public const int MaxBriefingChars = 50000;

		/// <summary>Normalization applied to the base config value and the env override; unknown strings become the default.</summary>
		public static string NormalizeAutoLessons(string value)
		{
			// Null is treated as empty, which resolves to "report".
			string mode = (value ?? string.Empty).Trim().ToLowerInvariant();
			return mode == LessonsWrite || mode == LessonsOff ? mode : LessonsReport;
		}

		/// <summary>
		/// Settings from the "memory" section and the two environment variables, raw text as the variables arrived.
		/// An out-of-range briefing or repeat bound is clamped, and an unknown mode falls back to "report" with a warning.
		/// </summary>
		public static MemorySettings From(
			TeklaMcpServer.Config.TeklaMcpServerConfig.MemoryConfig config,
			string enabledVariable,
			string lessonsVariable,
			out string warning)
		{
			warning = null;
			if (config == null) config = new TeklaMcpServer.Config.TeklaMcpServerConfig.MemoryConfig();

			bool flag;
			// Only a case-insensitive "true" or "false" overrides; an empty, unset or other value
			// keeps the config's memory.enabled.
			bool enabled = Boolean.TryParse(enabledVariable, out flag) ? flag : config.Enabled;

			// A blank variable does not override, so an empty TEKLA_MCP_MEMORY_LESSONS still uses
			// the config mode.
			string mode = String.IsNullOrWhiteSpace(lessonsVariable) ? config.AutoLessons : lessonsVariable;
			string resolved = NormalizeAutoLessons(mode);
			// The warning compares the trimmed input with the resolved mode, so " Write " passes
			// silently while "wrte" warns and becomes "report". A blank mode resolves to "report"
			// with no warning.
			if (!String.IsNullOrWhiteSpace(mode) &&
				!String.Equals(mode.Trim(), resolved, StringComparison.OrdinalIgnoreCase))
				warning = "memory.autoLessons \"" + mode + "\" is not report, write or off; using report.";

			// Clamped into 1000 . . 50000, so 200 becomes 1000 and 80000 becomes 50000.
			int briefing = config.BriefingMaxChars < MinBriefingChars
				? MinBriefingChars : (config.BriefingMaxChars > MaxBriefingChars
					? MaxBriefingChars : config.BriefingMaxChars);
			// The repeat bound reuses MinBriefingChars as its upper limit, which makes it 1000;
			// for example 0 becomes 1 and 5000 becomes 1000.
			int repeats = config.LessonMinRepeats < 1 ? 1 : (config.LessonMinRepeats > MinBriefingChars
				? MinBriefingChars : config.LessonMinRepeats);
			return new MemorySettings(enabled, resolved, briefing, repeats);
		}

		/// <summary>
		/// Memory on, lessons reported, a 6000-character briefing and two agreeing attempts per lesson.
		/// </summary>
		public static MemorySettings Default { get; } = new MemorySettings(true, LessonsReport, 6000, 2);
	}
}

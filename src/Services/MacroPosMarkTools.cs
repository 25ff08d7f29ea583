using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Outcome of scanning an Inquire macro text for calls that clear or
/// produce position marks.
/// </summary>
/// <remarks>
/// Purpose-specific because only the two position-mark commands
/// matter, and only three decisions are asked of the result: whether a
/// configuration without steel numbering may run the macro at all,
/// which warning belongs on the result, and what a refusal says.
/// </remarks>
public sealed record MacroNumberingUse(bool ClearsMarks, bool Numbers, IReadOnlyList<string> Commands)
{
    /// <summary> Whether the macro issues either position-mark command.</summary>
    public bool Any => ClearsMarks || Numbers;
}

/// <summary>
/// Scan of an Inquire macro text for the two position-mark commands and
/// the consequences attached to running it.
/// </summary>
/// <remarks>
/// Some macro sets nest their calls in wrapper macros
/// (RunNumberingCommand.inquire sends acmd_numbering), so the scan
/// reads the macro file the machine call names, not only the calling
/// text.
/// </remarks>
public static class MacroNumberingScan
{
    /// <summary>Plausibility bound on the scanned text, in characters.</summary>
    public const int MaxChars = 1000000;

    /// <summary>
    /// Position-mark commands found in the text, in order of
    /// occurrence, clears before runs on ties.
    /// </summary>
    /// <remarks>
    /// Unmuting is not judged: acmd_unmute_unnumbered_selection sets a
    /// setting and only changes how the next numbering run treats the
    /// selection, so it commits nothing.
    /// </remarks>
    public static MacroNumberingUse Find(string text)
    {
        // Null text scans as empty, which yields no commands and Any false.
        string value = text ?? string.Empty;
        if (value.Length > MaxChars)
        {
            // An oversized text is cut, not refused, so commands past the bound go unseen.
            value = value.Substring(0, MaxChars);
        }

        List<(int Index, string Name)> hits = new List<(int, string)>();
        foreach (System.Text.RegularExpressions.Match m in Clears.Matches(value))
        {
            hits.Add((m.Index, m.Value));
        }

        // The clear count is taken before run matches are appended. That count is the only thing
        // that separates the two kinds within the one list.
        bool clears = hits.Count > 0;
        int clearCount = hits.Count;
        foreach (System.Text.RegularExpressions.Match m in Runs.Matches(value))
        {
            hits.Add((m.Index, m.Value));
        }

        // OrderBy is a stable sort, so at an equal index the clear added first stays first. The
        // logged name cleared_selected_numbering is dropped from the listing but still sets
        // ClearsMarks. Distinct keeps the first spelling, so "acmd_numbering … ACMD_NUMBERING"
        // lists once.
        List<string> commands = hits
            .OrderBy(f => f.Index)
            .Select(f => f.Name)
            .Where(n => !n.Equals("cleared_selected_numbering", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Numbers is true only when the run pattern appended at least one hit.
        return new MacroNumberingUse(clears, hits.Count > clearCount, commands);
    }

    /// <summary>
    /// Text of the macro file, with a large macro cut at the scan
    /// bound; null when the file cannot be read. UTF-8: the Tekla
    /// distribution macros are written in UTF-8.
    /// </summary>
    public static string ReadText(string path)
    {
        try
        {
            // The true argument lets a byte order mark in the file override the UTF-8 default.
            using (System.IO.StreamReader reader = new System.IO.StreamReader(
                    SharedFileRead.OpenRead(path), System.Text.Encoding.UTF8, true))
            {
                // The buffer holds exactly the scan bound, so nothing past MaxChars is ever read
                // or scanned.
                char[] buffer = new char[MaxChars];
                int read = 0;
                int n;
                // Read may return fewer characters than asked, so the loop continues until the
                // bound or the end of the file.
                while (read < buffer.Length && (n = reader.Read(buffer, read, buffer.Length - read)) > 0)
                {
                    read += n;
                }

                return new string(buffer, 0, read);
            }
        }
        catch (Exception)
        {
            // Any failure, including a missing file, gives null rather than empty text, so callers
            // can tell an unreadable file from a macro without commands.
            return null;
        }
    }

    /// <summary>
    /// Warning on the result of a macro run that reached position
    /// marks: on a configuration without steel numbering the consequence
    /// is an undone run (marks removed that cannot be put back), so the
    /// result says so. Empty text when there is nothing to warn about.
    /// </summary>
    public static string Warning(MacroNumberingUse use, TeklaConfigurationInfo config)
    {
        if (!use.Any)
        {
            return string.Empty;
        }

        // When both kinds occur, the wording says clearing comes first, which matches the
        // clears-first ordering used on ties.
        string doing = use.ClearsMarks && use.Numbers
            ? "clears position marks and then runs numbering"
            : use.ClearsMarks
                ? "clears position marks"
                : "runs numbering";
        // A null configuration gets its own wording instead of being treated as one that numbers
        // steel.
        string consequence = config is not null && config.NumbersSteel == false
            ? $"this Tekla runs the {config.Name} configuration, which numbers no steel or precast assemblies"
            : config is not null ? $"this Tekla runs the {config.Name} configuration" : "the server could not read this Tekla configuration";

        // The leading space lets the warning be appended directly to an existing result text.
        return $" This macro {doing} ({string.Join(", ", use.Commands)}). Marks it clears cannot be put back if Tekla cannot number them ({consequence}); drawings and reports that use the marks go stale.";
    }

    /// <summary>
    /// Refusal text when a configuration without steel numbering would
    /// run a macro that clears or produces position marks.
    /// </summary>
    public static string Refusal(string macroName, MacroNumberingUse use, TeklaConfigurationInfo config)
    {
        // Config must be non-null. When a macro both clears and runs, the clearing is named,
        // because it is the part that cannot be put back.
        return $"Refusing to run macro '{macroName}': it {(use.ClearsMarks ? "clears position marks" : "runs numbering")} ({string.Join(", ", use.Commands)}) and this Tekla Structures runs the {config.Name} configuration, which numbers no steel or precast assemblies: {(use.ClearsMarks ? "marks it clears could not be put back. " : "the run would assign no mark. ")}Nothing was run. Tell the user; numbering needs a configuration with steel numbering (Diamond).";
    }

    // Whole-word command names. cleared_selected_numbering is itself
    // the evidence logged of a clear, so it counts as a clear.
    private static readonly System.Text.RegularExpressions.Regex Clears = new System.Text.RegularExpressions.Regex(
        @"\bacmd_unnumber_\w*|\bcleared_selected_numbering\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The \w* suffix catches every variant of the prefixed names, while acmd_numbering and
    /// AcceptNumberingResults match only as whole words.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Runs = new System.Text.RegularExpressions.Regex(
        @"\bacmd_partnumbers_\w*|\bacmd_numbering\b|\bRunNumberingCommand\w*|\bAcceptNumberingResults\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

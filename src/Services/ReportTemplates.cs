using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services;

/// <summary>
/// Enumerates the report-template (.rpt) files: the model folder first, then
/// the advanced-option template folders (template directory, project, firm,
/// system).
/// </summary>
internal static class ReportTemplates
{
    /// <summary>Templates returned per answer when only the names are wanted.</summary>
    public const int ListLimit = 100;

    /// <summary>Templates enriched with their page layout per answer.</summary>
    public const int LayoutLimit = 10;

    /// <summary>Largest .rpt read while extracting the layout (bytes).</summary>
    public const long MaxTemplateBytes = 2_000_000;

    /// <summary>Overall budget for one listing; later folders are skipped past it.</summary>
    public static readonly TimeSpan ScanBudget = TimeSpan.FromSeconds(10);

    /// <summary>The locations, in search order.</summary>
    public static readonly (string Scope, string? Option)[] Sources =
    {
        ("model", null),
        ("templateDirectory", "XS_TEMPLATE_DIRECTORY"),
        ("project", "XS_PROJECT"),
        ("firm", "XS_FIRM"),
        ("system", "XS_SYSTEM"),
    };

    /// <summary>One template folder plus who it is reachable to.</summary>
    public sealed record Folder(string Scope, string Path);

    /// <summary>
    /// The distinct template folders, existing or not.
    /// </summary>
    /// <param name="model">Model whose path supplies the first folder.</param>
    /// <param name="logger">Receives a skipped option and the failure.</param>
    /// <returns>The folders and a note when the options could not be read.</returns>
    public static (List<Folder> Folders, string? SourceNote) GetFolders(Model model, ILogger logger)
    {
        List<Folder> folders = new List<Folder>();
        string? note = null;
        // Checked once; after the first failure the remaining options are skipped instead of
        // failing again for each.
        bool readable = TeklaAdvancedOptions.CanUse();
        foreach ((string scope, string? option) in Sources)
        {
            List<string> paths = new List<string>();
            if (option is null)
            {
                // The model folder is always searched, even when the advanced options cannot be
                // read.
                string? modelPath = model.GetInfo()?.ModelPath;
                if (!string.IsNullOrWhiteSpace(modelPath))
                {
                    paths.Add(modelPath!);
                }
            }
            else if (readable)
            {
                try
                {
                    // One option can yield several paths; each is normalized and deduplicated
                    // below.
                    TeklaStructuresSettings.GetAdvancedOptionPaths(option, out List<string>? optionPaths);
                    TeklaAdvancedOptions.MarkOpened();
                    if (optionPaths is not null && optionPaths.Count > 0)
                    {
                        paths.AddRange(optionPaths);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(
                        "GetAdvancedOptionPaths({Option}) failed, skipping that option: {Reason}",
                        option, TeklaAdvancedOptions.Explain(ex));
                    TeklaAdvancedOptions.MarkUnavailable(ex);
                    // Later options are skipped, and the same flag triggers the note returned with
                    // the folders.
                    readable = false;
                }
            }

            foreach (string raw in paths)
            {
                try
                {
                    // Full path with no trailing separator, so C:\T and C:\T\ count as one folder.
                    string full = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // Compared ignoring case; the first scope to name a folder keeps it, following
                    // the search order in Sources.
                    bool known = folders.Any(f => string.Equals(f.Path, full, StringComparison.OrdinalIgnoreCase));
                    if (!known)
                    {
                        folders.Add(new Folder(scope, full));
                    }
                }
                catch (Exception)
                {
                    // A malformed path is skipped; the rest still list.
                }
            }
        }

        if (!readable)
        {
            note = TeklaAdvancedOptions.SkippedNote("the XS_ report template folders")
                ?? "Tekla's advanced options could not be read, so only the model folder was searched.";
        }

        return (folders, note);
    }

    /// <summary>
    /// Lists the templates across the folders, optionally with the page layout
    /// of a few. <paramref name="listFiles"/> and <paramref name="readText"/>
    /// substitute both the share and TeklaStructures for tests; the defaults do
    /// direct reads, skipping a missing folder and noting an unreachable
    /// network folder.
    /// </summary>
    /// <param name="folders">The folders to scan.</param>
    /// <param name="query">Optional case-insensitive substring of the name.</param>
    /// <param name="withLayout">Whether the page rows and fields are extracted too.</param>
    /// <param name="folderNote">A note about how the folders were found.</param>
    /// <param name="listFiles">Replaces the directory listing (tests).</param>
    /// <param name="readText">Replaces the file reading (tests).</param>
    /// <returns>The listing.</returns>
    public static ReportTemplateListDto Scan(
        IReadOnlyList<Folder> folders,
        string? query,
        bool withLayout,
        string? folderNote,
        Func<string, string[]>? listFiles = null,
        Func<string, string?>? readText = null)
    {
        // With a substitute listing the reachability and existence checks are bypassed, so tests
        // need no real folders.
        bool fake = listFiles is not null;
        listFiles ??= folder => Directory.GetFiles(folder, "*.rpt", SearchOption.TopDirectoryOnly);
        readText ??= ReadTemplateText;
        // With the layout only 10 files are read and parsed; names alone allow 100.
        int limit = withLayout ? LayoutLimit : ListLimit;
        string? needle = string.IsNullOrWhiteSpace(query) ? null : query!.Trim();

        List<(string Name, string Scope, string Folder, string File)> matches =
            new List<(string, string, string, string)>();
        List<string> consulted = new List<string>();
        List<string> unreadable = new List<string>();
        Stopwatch elapsed = Stopwatch.StartNew();
        bool truncated = false;

        foreach (Folder folder in folders)
        {
            // The budget is checked only between folders, so one slow folder can run past 10
            // seconds.
            if (elapsed.Elapsed >= ScanBudget)
            {
                truncated = true;
                break;
            }

            string[] files;
            try
            {
                if (!fake)
                {
                    // A missing folder is skipped; an unreachable network share is reported.
                    if (!SharedFolderProbe.IsReachable(folder.Path) || !Directory.Exists(folder.Path))
                    {
                        // Only UNC paths are reported as unreachable; a missing local folder is
                        // skipped quietly.
                        if (folder.Path.StartsWith("\\\\", StringComparison.Ordinal)
                            && !SharedFolderProbe.IsReachable(folder.Path))
                        {
                            unreadable.Add(folder.Path + " (not reachable)");
                        }

                        continue;
                    }
                }

                files = listFiles(folder.Path);
            }
            catch (Exception)
            {
                // A folder that fails to list is noted and skipped; the other folders are still
                // searched.
                unreadable.Add(folder.Path);
                continue;
            }

            consulted.Add(folder.Path);
            // Files are sorted per folder, while folders keep search order, so a model template
            // comes before a same-named firm one.
            foreach (string file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                // A file named only ".rpt" has an empty name and is skipped.
                if (fileName.Length == 0 || (needle is not null
                    && fileName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0))
                {
                    continue;
                }

                // Every match is counted, but only the first limit are described below.
                matches.Add((fileName, folder.Scope, folder.Path, file));
            }
        }

        // Only these matches are read from disk, so the cost stays bounded however many files
        // match.
        List<ReportTemplateDto> templates = matches.Take(limit)
            .Select(t =>
            {
                if (!withLayout)
                {
                    return ReportTemplateReader.Describe(null, t.Name, t.Scope, t.Folder, false)
                        with { ParseNote = null };
                }

                string? text = readText(t.File);
                return text is null
                    ? ReportTemplateReader.Describe(null, t.Name, t.Scope, t.Folder, true)
                        with { ParseNote = "The file could not be read (too large or locked)." }
                    : ReportTemplateReader.Describe(ReportTemplateReader.Parse(text), t.Name, t.Scope, t.Folder, true);
            })
            .ToList();

        List<string> notes = new List<string>();
        if (folderNote is not null)
        {
            notes.Add(folderNote);
        }

        // The count in the note includes matches beyond the limit, for example 140 matches with
        // 100 shown.
        if (matches.Count > limit)
        {
            notes.Add($"{matches.Count} templates match; the first {limit} are shown. Narrow with query"
                + (withLayout ? "." : ", or add fields=true for the rows of a few."));
        }

        if (truncated)
        {
            notes.Add("The " + ScanBudget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s scan time was used up; later folders were not searched.");
        }

        if (unreadable.Count > 0)
        {
            notes.Add($"{unreadable.Count} folder(s) could not be read: {string.Join(", ", unreadable)}.");
        }

        notes.Add("A template name is the file name without .rpt (templateName). Templates are read only here; Tekla Template Editor edits them.");

        return new ReportTemplateListDto(templates, matches.Count, matches.Count > limit, consulted,
            string.Join(" ", notes));
    }

    /// <summary>Reads a template file as UTF-8 within a size limit, else null.</summary>
    /// <param name="file">The .rpt file.</param>
    /// <returns>Its text, or null when it is too large or unreadable.</returns>
    private static string? ReadTemplateText(string file)
    {
        try
        {
            FileInfo info = new FileInfo(file);
            // The size is checked before reading, so a file over 2,000,000 bytes is never loaded.
            if (info.Length > MaxTemplateBytes)
            {
                return null;
            }

            return Encoding.UTF8.GetString(SharedFileRead.ReadAllBytes(file));
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/*
 * Lists filter names found in attribute folders. Candidate folders come from the model's
 * attributes directory and then the XS_PROJECT, XS_FIRM and XS_SYSTEM advanced options, normalised
 * and de-duplicated in that order. ScanFilters passes them to GetOrScan, which reuses a cached
 * ScanCore for 30 seconds or runs Scan. Scan groups the top-level file names of one extension
 * case-insensitively by name. ScanFilters then applies the name query, sorting, the MaxNames cap
 * and the warnings. The cache is static and shared by all callers under CacheLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

internal static class TeklaAttributeFolders
{
    /// <summary>
    /// Caps only the returned items; the reported total still counts every matched name.
    /// </summary>
    public const int MaxNames = 2000;
    /// <summary>
    /// Scan always adds this name, so it is listed even when no folder holds a file for it.
    /// </summary>
    public const string BuiltInFilterName = "standard";
    /// <summary>
    /// Counts file entries across all folders of one scan, not per folder.
    /// </summary>
    public const int MaxFilesPerScan = 20000;

    private static readonly string[] AdvancedOptionNames = { "XS_PROJECT", "XS_FIRM", "XS_SYSTEM" };

    public static readonly TimeSpan ScanTimeBudget = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The key for this cache is the extension plus the ordered folder list, so the same folders in
    /// a different order are cached separately.
    /// </summary>
    private sealed record CacheEntry(DateTime ExpiresUtc, ScanCore Result);
    private sealed record FilterEntry(string Display, IReadOnlyList<string> Folders);
    /// <summary>
    /// Records whether the scan stopped early, so cached results still produce the truncation
    /// warning.
    /// </summary>
    private sealed record ScanCore(
        IReadOnlyDictionary<string, FilterEntry> ByName,
        IReadOnlyList<string> ScannedFolders,
        IReadOnlyList<string> FailedFolders,
        bool TimeBudgetHit,
        bool FileCapHit);

    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, CacheEntry> Cache = new(StringComparer.Ordinal);

    public static IReadOnlyList<string> GetCandidateFolders(string? modelPath, ILogger? logger = null)
    {
        var folders = new List<string>();
        if (!string.IsNullOrWhiteSpace(modelPath))
        {
            // The model folder comes first, so its files head each name's folder list.
            folders.Add(Path.Combine(modelPath, "attributes"));
        }

        var canUseAdvanced = TeklaAdvancedOptions.CanUse();
        if (!canUseAdvanced)
        {
            logger?.LogWarning(
                "Advanced option folders skipped: {Reason}.",
                TeklaAdvancedOptions.Unavailable ?? "Tekla Structures is not running (its settings are not available yet)");
        }

        if (canUseAdvanced)
        {
            foreach (var optionName in AdvancedOptionNames)
            {
                try
                {
                    TeklaStructuresSettings.GetAdvancedOptionPaths(optionName, out var dirs);
                    // Only reached when the call did not throw for this option.
                    TeklaAdvancedOptions.MarkOpened();
                    if (dirs != null && dirs.Count > 0)
                    {
                        folders.AddRange(dirs);
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(
                        "GetAdvancedOptionPaths({Option}) failed, skipping that option: {Reason}",
                        optionName,
                        TeklaAdvancedOptions.Explain(ex));
                    // One failing option is logged and skipped, and the remaining options are
                    // still tried.
                    TeklaAdvancedOptions.MarkUnavailable(ex);
                }
            }
        }

        var normalised = new List<string>(folders.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in folders)
        {
            string full;
            try
            {
                // Trailing separators are trimmed so that "C:\a\" and "C:\a" de-duplicate to one
                // entry.
                full = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Skipping invalid filter folder candidate '{Folder}'.", raw);
                continue;
            }

            // The first occurrence wins, which keeps the priority order built above.
            if (seen.Add(full))
            {
                normalised.Add(full);
            }
        }

        return normalised;
    }

    public static ListFiltersResultDto ScanFilters(
        IReadOnlyList<string> candidateFolders,
        string extension,
        string? nameContains = null,
        bool includeSourceFolders = false,
        ILogger? logger = null,
        bool forceRescan = false)
    {
        var core = GetOrScan(candidateFolders, extension, logger, forceRescan);

        var trimmedQuery = string.IsNullOrWhiteSpace(nameContains) ? null : nameContains.Trim();
        // The query is matched by case-insensitive substring, and a blank query matches every
        // name.
        IEnumerable<string> matchedNamesSeq = core.ByName.Keys;
        if (trimmedQuery is not null)
        {
            matchedNamesSeq = matchedNamesSeq.Where(n => n.IndexOf(trimmedQuery, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        var matchedNames = matchedNamesSeq.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        // Truncation is reported when the MaxNames cap cuts the list and also when the scan
        // stopped early, even if fewer than MaxNames names matched.
        var truncated = matchedNames.Count > MaxNames || core.TimeBudgetHit || core.FileCapHit;

        var items = matchedNames
            .Take(MaxNames)
            .Select(n =>
            {
                var entry = core.ByName[n];
                // Only the entry Scan inserts with no folders counts as implicit; a real
                // "standard" file on disk makes it an ordinary item.
                var implicitBuiltIn = string.Equals(n, BuiltInFilterName, StringComparison.OrdinalIgnoreCase)
                                      && entry.Folders.Count == 0;
                var sourceFolders = includeSourceFolders ? entry.Folders : Array.Empty<string>();
                return new FilterListItemDto(entry.Display, sourceFolders, implicitBuiltIn);
            })
            .ToList();

        var warningParts = new List<string>();
        if (core.TimeBudgetHit || core.FileCapHit)
        {
            var reasons = new List<string>();
            if (core.TimeBudgetHit) reasons.Add($"the {ScanTimeBudget.TotalSeconds}s scan time budget");
            if (core.FileCapHit) reasons.Add($"the {MaxFilesPerScan}-file scan cap");
            warningParts.Add($"Scan stopped early after hitting {string.Join(" and ", reasons)}; the listing below is incomplete and some folders/files may not have been scanned at all.");
        }
        if (core.FailedFolders.Count > 0)
        {
            warningParts.Add($"{core.FailedFolders.Count} folder(s) could not be scanned (see logs for the reason) and may contain " +
                             $"filters not listed here: {string.Join(", ", core.FailedFolders)}.");
        }

        var warning = warningParts.Count > 0 ? string.Join(" ", warningParts) : null;

        return new ListFiltersResultDto(items, matchedNames.Count, truncated, core.ScannedFolders, warning);
    }

    private static ScanCore GetOrScan(IReadOnlyList<string> candidateFolders, string extension, ILogger? logger, bool forceRescan = false)
    {
        // For example, ".x" with folders A and B gives the key ".x|A|B".
        var key = extension + "|" + string.Join("|", candidateFolders);

        if (!forceRescan)
        {
            lock (CacheLock)
            {
                if (Cache.TryGetValue(key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
                {
                    return entry.Result;
                }
            }
        }

        // The scan runs outside the lock, so concurrent misses may both scan, and the last one to
        // finish overwrites the cache entry.
        var scan = Scan(candidateFolders, extension, logger);

        lock (CacheLock)
        {
            // A forced rescan still refreshes the cache for later callers.
            Cache[key] = new CacheEntry(DateTime.UtcNow + CacheDuration, scan);
            PruneExpired();
        }

        return scan;
    }

    private static void PruneExpired()
    {
        // Pruning only starts at 64 entries and removes only expired ones, so the cache can grow
        // past 64 while its entries are fresh.
        if (Cache.Count < 64)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var stale in Cache.Where(kv => kv.Value.ExpiresUtc <= now).Select(kv => kv.Key).ToList())
        {
            Cache.Remove(stale);
        }
    }

    private static ScanCore Scan(IReadOnlyList<string> candidateFolders, string extension, ILogger? logger)
    {
        // Keys ignore case, so "Beams" and "beams" merge; the casing seen first becomes the
        // display name.
        var map = new Dictionary<string, (string Display, List<string> Folders)>(StringComparer.OrdinalIgnoreCase);
        var scannedFolders = new List<string>();
        var failedFolders = new List<string>();
        var sw = Stopwatch.StartNew();
        var filesScanned = 0;
        var timeBudgetHit = false;
        var fileCapHit = false;

        foreach (var folder in candidateFolders)
        {
            // The budget is checked between folders only, so a single large folder can run past
            // five seconds.
            if (sw.Elapsed >= ScanTimeBudget)
            {
                timeBudgetHit = true;
                break;
            }

            // Missing folders are skipped silently and appear in neither the scanned nor the
            // failed list.
            if (!Directory.Exists(folder))
            {
                continue;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(folder, "*" + extension, SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                failedFolders.Add(folder);
                logger?.LogWarning(ex, "Failed to scan '{Folder}' for *{Extension} filter files.", folder, extension);
                continue;
            }

            scannedFolders.Add(folder);

            foreach (var file in files)
            {
                // Checked before counting, so exactly MaxFilesPerScan files are processed before
                // the scan stops.
                if (filesScanned >= MaxFilesPerScan)
                {
                    fileCapHit = true;
                    break;
                }

                filesScanned++;
                string name;
                try
                {
                    name = Path.GetFileNameWithoutExtension(file);
                }
                catch
                {
                    continue;
                }

                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // The tuple is copied out of the dictionary, but its list is shared, so adding to
                // entry.Folders updates the stored entry.
                if (!map.TryGetValue(name, out var entry))
                {
                    entry = (name, new List<string>());
                    map[name] = entry;
                }

                // Because candidate folders are de-duplicated, each folder appears at most once
                // per name, in candidate order.
                entry.Folders.Add(folder);
            }

            // Reaching the file cap ends the whole scan, not just this folder.
            if (fileCapHit) break;

            if (sw.Elapsed >= ScanTimeBudget)
            {
                timeBudgetHit = true;
                break;
            }
        }

        if (!map.ContainsKey(BuiltInFilterName))
        {
            map[BuiltInFilterName] = (BuiltInFilterName, new List<string>());
        }

        var byName = map.ToDictionary(
            kv => kv.Key,
            kv => new FilterEntry(kv.Value.Display, kv.Value.Folders),
            StringComparer.OrdinalIgnoreCase);

        return new ScanCore(byName, scannedFolders, failedFolders, timeBudgetHit, fileCapHit);
    }
}

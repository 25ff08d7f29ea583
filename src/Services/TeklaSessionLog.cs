using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services;

/// <summary>Reads Tekla's own record of which configuration its session started under.</summary>
public static class TeklaSessionLog
{
    public const int MaxLines = 20_000;

    /// <summary>The folders Tekla writes a session's log into. With a known release that
    /// release's `Logs` folder; otherwise every release folder's `Logs`, newest name first.</summary>
    public static IEnumerable<string> LogFolders(string? localAppData, string version)
    {
        // The path is built before the blank check, but nothing is yielded without a local
        // application data folder.
        var tekla = Path.Combine(localAppData ?? string.Empty, "Trimble", "Tekla Structures");
        if (string.IsNullOrWhiteSpace(localAppData))
            yield break;

        // A version with at least two parts names its release folder, so only that folder is
        // searched.
        if (TeklaVersionBinding.Parse(version) is { Length: >= 2 })
        {
            yield return Path.Combine(tekla, TeklaVersionBinding.Release(version), "Logs");
            yield break;
        }

        IEnumerable<string> releases;
        // A missing or unreadable Tekla folder gives no candidates rather than an error.
        try { releases = Directory.Exists(tekla) ? Directory.GetDirectories(tekla) : Array.Empty<string>(); }
        catch (Exception) { releases = Array.Empty<string>(); }

        foreach (var release in releases
            .Where(r => TeklaVersionBinding.Parse(Path.GetFileName(r)) is { Length: >= 2 })
            .OrderByDescending(r => Path.GetFileName(r), StringComparer.Ordinal))
            yield return Path.Combine(release, "Logs");
    }

    /// <summary>The line in which Tekla names the configuration the session is using.</summary>
    static readonly Regex ConfigurationLine = new(
        @"^\s*Info:\s*Configuration:\s*(?<name>[A-Za-z][A-Za-z ]*?)\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>Configurations already read, keyed by process id and start time.</summary>
    static readonly ConcurrentDictionary<string, TeklaConfigurationInfo> Found = new(StringComparer.Ordinal);

    /// <summary>A miss is remembered briefly, so a Tekla still starting up is asked again soon;
    /// the key includes the start moment, so a reused pid does not inherit an earlier answer.</summary>
    static readonly ConcurrentDictionary<string, DateTime> Missed = new(StringComparer.Ordinal);
    public static readonly TimeSpan MissedFor = TimeSpan.FromSeconds(30);

    /// <summary>The edition a running session is using, read from Tekla's own startup
    /// line ("Info: Configuration: &lt;Environment&gt;"). Null when the log is missing,
    /// unreadable, or older than the given start of the process.</summary>
    public static TeklaConfigurationInfo? Edition(int? pid, string version, DateTime? startUtc = null, string? localAppData = null)
    {
        if (pid is not > 0) return null;
        // A missing start time keys as 0, so all calls for that pid without a start time share one
        // cache entry.
        var key = $"{pid}|{startUtc?.Ticks ?? 0}";
        if (Found.TryGetValue(key, out var hit)) return hit;
        // A miss is cached for MissedFor (30 s): a call 10 s after a miss returns null without
        // touching the disk, one 31 s after searches again.
        if (Missed.TryGetValue(key, out var missedAt) && DateTime.UtcNow - missedAt < MissedFor)
            return null;
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var folder in LogFolders(localAppData, version))
        {
            var path = Path.Combine(folder, $"TeklaStructures-{pid}.log");
            try
            {
                if (!File.Exists(path)) continue;
                // A log last written more than a minute before the process start belongs to an
                // earlier process with the same pid and is skipped; the minute absorbs clock and
                // write-time slack.
                if (startUtc is { } t && File.GetLastWriteTimeUtc(path) < t.AddMinutes(-1))
                    continue;
                var edition = TeklaEditions.From(EditionIn(ReadLines(path)), "session log");
                if (edition != null)
                {
                    Found[key] = edition;
                    return edition;
                }
            }
            catch (Exception) { }
        }
        Missed[key] = DateTime.UtcNow;
        return null;
    }

    /// <summary>The first configuration declaration within the scanned prefix of the log.</summary>
    public static string? EditionIn(IEnumerable<string> lines)
    {
        var scanned = 0;
        foreach (var line in lines)
        {
            // Only the first MaxLines lines are scanned, bounding the work on a long log; a
            // declaration after line 20 000 is not found.
            if (++scanned > MaxLines) break;
            var match = ConfigurationLine.Match(line ?? string.Empty);
            if (match.Success) return match.Groups["name"].Value.Trim();
        }
        return null;
    }

    /// <summary>Streamed line by line and closed as soon as reading stops.</summary>
    static IEnumerable<string> ReadLines(string path)
    {
        // The file is opened through SharedFileRead because Tekla keeps writing it; the iterator's
        // using closes it when the caller stops early.
        using var reader = new StreamReader(SharedFileRead.OpenRead(path), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        while (reader.ReadLine() is { } line)
            yield return line;
    }
}

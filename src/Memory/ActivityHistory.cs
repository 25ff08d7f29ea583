using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Memory
{
    /// <summary>Reads the activity journal files into memory.</summary>
    public static class ActivityHistory
    {
        /// <summary>
        /// Only the newest records of one file are kept. Older lines past this count are dropped
        /// while the file is read.
        /// </summary>
        public const int MaxRecordsPerFile = 20000;
        public const int MaxRecordsTotal = 100000;
        /// <summary>
        /// The cache budget across all files. The cache trims down to it, but it always keeps at
        /// least one file even if that file alone is larger.
        /// </summary>
        public const int MaxCachedRecords = 60000;
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by path, case-insensitively. An entry is reused only while both the file length
        /// and the UTC write time still match.
        /// </summary>
        private static readonly Dictionary<string, (long Length, DateTime Modified, List<ActivityRecord> Records)> Cache =
            new Dictionary<string, (long, DateTime, List<ActivityRecord>)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the records of one folder, oldest first. Journal files dated before the last <paramref name="days"/> days
        /// are skipped without being opened.
        /// </summary>
        public static List<ActivityRecord> Read(string folder = null, int? days = null)
        {
            // A blank or null folder means the server's own activity folder.
            folder = string.IsNullOrWhiteSpace(folder) ? ServerPaths.Activity : folder;
            var records = new List<ActivityRecord>();
            if (!Directory.Exists(folder)) return records;
            string[] files;
            try { files = Directory.GetFiles(folder, "*.jsonl"); }
            catch (Exception) { return records; }  // unreadable folder: an empty history, not a broken report
            // With days = 7 on a given day, earliest is the local midnight seven days before.
            // Files named for that day or later are read.
            var earliest = days.HasValue ? DateTime.Now.Date.AddDays(-days.Value) : DateTime.MinValue;

            foreach (var file in files)
            {
                if (days.HasValue)
                {
                    var day = DayOf(file);
                    // A file whose name gives no date is always read, because its age is unknown.
                    if (day.HasValue && day.Value < earliest) continue;   // dated outside the window: skipped without being opened
                }
                records.AddRange(ReadFile(file));
            }
            // Files come back in no fixed order, so records are sorted by start time. Trimming
            // from the front after this drops the oldest records.
            records.Sort((a, b) => a.Started.CompareTo(b.Started));
            // Keep the newest entries if there are too many, so the report stays small.
            if (records.Count > MaxRecordsTotal) records.RemoveRange(0, records.Count - MaxRecordsTotal);
            return records;
        }

        /// <summary>The day named by a journal's file name ("yyyy-MM-dd.jsonl", possibly with a pid suffix), or null.</summary>
        public static DateTime? DayOf(string file)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            // A cut at index 0 is ignored, so "_x" is parsed whole and fails. "2024-01-02_1234" is
            // parsed as its first part.
            var cut = name.IndexOf('_');
            return DateTime.TryParseExact(cut > 0 ? name.Substring(0, cut) : name, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? (DateTime?)date : null;
        }

        /// <summary>
        /// Returns the cached list itself. Callers that change the returned list also change the
        /// cache.
        /// </summary>
        private static List<ActivityRecord> ReadFile(string file)
        {
            try
            {
                var info = new FileInfo(file);
                lock (Sync)
                {
                    // Checked under the lock, but the file is read outside it. Two threads may
                    // read the same file at once, and the last one to finish wins the cache slot.
                    if (Cache.TryGetValue(file, out var cached) && cached.Length == info.Length && cached.Modified == info.LastWriteTimeUtc)
                        return cached.Records;
                }
                var records = new List<ActivityRecord>();
                // Deserialised line by line, not parsed into one big document per file.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 65536))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var trimmed = line.Trim();
                        // Only lines that look like JSON objects are deserialised. Blank lines and
                        // other text are passed over without a parse attempt.
                        if (trimmed.Length == 0 || trimmed[0] != '{') continue;
                        try
                        {
                            var record = JsonSerializer.Deserialize<ActivityRecord>(trimmed, ActivityJournal.Json);
                            if (record != null)
                            {
                                records.Add(record);
                                // Cap while reading: one large file would otherwise sit in memory whole.
                                if (records.Count >= 40000) records.RemoveRange(0, records.Count - MaxRecordsPerFile);
                            }
                        }
                        catch (JsonException) { /* a damaged line is skipped, not fatal */ }
                    }
                }
                // Brings the final count down to MaxRecordsPerFile when the file ended between the
                // two limits.
                if (records.Count > MaxRecordsPerFile) records.RemoveRange(0, records.Count - MaxRecordsPerFile);
                lock (Sync)
                {
                    // Stored under the length and time taken before reading. A write made during
                    // the read causes a fresh read the next time.
                    Cache[file] = (info.Length, info.LastWriteTimeUtc, records);
                    TrimCache();
                }
                return records;
            }
            catch (Exception) { return new List<ActivityRecord>(); }   // gone or locked: counted as nothing rather than failing the report
        }

        /// <summary>
        /// Removes files in order of oldest write time until the total fits. Fewer than two entries
        /// are never trimmed, so the entry just added can survive on its own.
        /// </summary>
        private static void TrimCache()
        {
            var total = Cache.Values.Sum(item => item.Records.Count);
            while (total > MaxCachedRecords && Cache.Count > 1)
            {
                var oldest = Cache.OrderBy(item => item.Value.Modified).First();
                total -= oldest.Value.Records.Count;
                Cache.Remove(oldest.Key);
            }
        }

        /// <summary>The tool the model intended: the target for a dispatched sub-call, otherwise the call itself.</summary>
        public static string EffectiveTool(ActivityRecord r)
        {
            // The dispatcher tool is reported under the tool it dispatched, when it names one.
            // Otherwise it is reported under its own name.
            return IsCallTool(r) && !string.IsNullOrEmpty(r.Target) ? r.Target : r.Tool;
        }

        private static bool IsCallTool(ActivityRecord r)
        {
            return r.Tool == "obdedor_call_tool";
        }

        /// <summary>The tool's own arguments: the nested ones for a dispatched sub-call, otherwise the call's.</summary>
        public static System.Text.Json.JsonElement? EffectiveArguments(ActivityRecord r)
        {
            var args = r.Args;
            if (args == null || args.Value.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            // A dispatched call whose "arguments" is not an object falls back to the outer
            // arguments.
            if (IsCallTool(r) && args.Value.TryGetProperty("arguments", out var nested)
                && nested.ValueKind == System.Text.Json.JsonValueKind.Object) return nested;
            return args;
        }

        public static bool IsProblem(ActivityRecord r)
        {
            // Only these three outcomes count as problems. Any other outcome, including null, is a
            // normal call.
            return r.Outcome == "refused" || r.Outcome == "failed" || r.Outcome == "error";
        }

    }
}

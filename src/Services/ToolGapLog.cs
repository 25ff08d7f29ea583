using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using TeklaMcpServer.Config;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services
{
    // tool-gaps.jsonl: one line per "I wanted this" that the shipped tools could not do.
    public static class ToolGapLog
    {
        // Every free-text field is capped, and so is the number of tools retained.
        public const int MaxFieldChars = 2000;
        public const int MaxTools = 20;

        private const string MutexName = @"Local\MibeTiaToolGaps";

        private static readonly JsonSerializerOptions LineOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = ToolJson.Encoder,
            WriteIndented = false
        };

        public static string Folder
        {
            get { return Path.Combine(ServerPaths.Home, "feedback"); }
        }

        // tekla_mcp_server_home/feedback/tool-gaps.jsonl, resolved per call.
        public static string FilePath
        {
            get { return Path.Combine(Folder, "tool-gaps.jsonl"); }
        }

        // Trims and caps one free-text field. Null and whitespace come back as null so the
        // serializer leaves the key out.
        public static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var trimmed = text.Trim();
            // A 2500-character field becomes its first 2000 characters plus " [cut]", so a capped
            // field is 2006 characters long.
            return trimmed.Length > MaxFieldChars
                ? trimmed.Substring(0, MaxFieldChars) + " [cut]"
                : trimmed;
        }

        // Pure and file-free so the record's fields and its size caps are pinned directly.
        public static Entry Build(
            string wanted, string tried, string missing,
            IReadOnlyList<string> tools, string client)
        {
            // Blank names are dropped, the rest trimmed and deduplicated ordinally, and the first
            // MaxTools kept in input order; 25 distinct names keep the first 20.
            var retained = tools == null
                ? null
                : tools.Where(t => !string.IsNullOrWhiteSpace(t))
                       .Select(t => t.Trim())
                       .Distinct(StringComparer.Ordinal)
                       .Take(MaxTools)
                       .ToList();

            string build = null;
            // Any exception from the stamp lookup is swallowed and Build stays null, which omits
            // the key.
            try { build = TeklaMcpServer.Services.Licensing.BuildInfo.Stamp; }
            catch { /* the version is provenance, never a reason to drop the evidence */ }

            return new Entry
            {
                Utc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Wanted = Clean(wanted) ?? string.Empty,
                Tried = Clean(tried),
                Missing = Clean(missing),
                Tools = retained != null && retained.Count > 0 ? retained : null,
                Client = Clean(client),
                Account = Environment.UserDomainName + "\\" + Environment.UserName,
                Machine = Environment.MachineName,
                Build = build,
                Pid = Process.GetCurrentProcess().Id
            };
        }

        // Appends one JSONL line under a cross-process mutex. Returns the count of records
        // in the file, so the caller can say how much evidence has accumulated.
        public static int Append(Entry entry, string path = null)
        {
            if (path == null) path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Serialized before the mutex is taken so the lock is held only for the write and the
            // count.
            var line = JsonSerializer.Serialize(entry, LineOptions) + "\n";

            using (var mutex = new Mutex(false, MutexName))
            {
                var acquired = false;
                try
                {
                    // If the wait times out, the append still goes ahead without the lock;
                    // acquired stays false so it is not released.
                    try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (AbandonedMutexException) { acquired = true; }

                    // UTF-8 without a BOM, so appends never put a byte-order mark in the middle of
                    // the file.
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                    // Counting inside the lock means the total includes this line and no
                    // concurrent writer's half-written one.
                    return CountLines(path);
                }
                finally
                {
                    if (acquired) mutex.ReleaseMutex();
                }
            }
        }

        // Non-empty lines.
        private static int CountLines(string path)
        {
            try
            {
                return File.ReadLines(path).Count(l => l.Length > 0);
            }
            catch (IOException)
            {
                // Only IOException maps to 0; other failures reach the caller after the line is
                // already written.
                return 0; // a missing file is a count of 0, not a failed record
            }
        }

        // Field order is the line's reading order: the gap first, then attribution.
        public sealed class Entry
        {
            public string Utc { get; set; } = string.Empty;
            public string Wanted { get; set; } = string.Empty;
            public string Tried { get; set; }
            public string Missing { get; set; }
            public IReadOnlyList<string> Tools { get; set; }
            public string Client { get; set; }
            public string Account { get; set; }
            public string Machine { get; set; }
            public string Build { get; set; }
            public int Pid { get; set; }
        }
    }
}

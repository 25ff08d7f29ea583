using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Waits for a report file that Tekla writes asynchronously, then reads what it holds: the rows of a
    /// .csv report, the lines of any other.
    /// </summary>
    internal static class ReportContentReader
    {
        public const int DefaultMaxRows = 200;
        public const int MaxMaxRows = 5000;

        /// <summary>How often the file is looked at while waiting, ms.</summary>
        private const int PollMs = 250;

        /// <summary>The outcome of a wait: whether the file changed from before, how long it took, and whether it settled.</summary>
        public sealed record Wait(bool Changed, bool Stable, double Seconds, OutputFileSnapshot Last);

        /// <summary>The row limit asked for, checked (1 to 5000), or the default.</summary>
        public static int RequireMaxRows(int? maxRows)
        {
            if (maxRows is null) return DefaultMaxRows;
            if (maxRows < 1 || maxRows > MaxMaxRows)
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "maxRows must be 1 to {0}; it was {1}.", MaxMaxRows, maxRows));
            return maxRows.Value;
        }

        public static OutputFileSnapshot Stat(string path)
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new OutputFileSnapshot(path, true, info.LastWriteTimeUtc, info.Length)
                : new OutputFileSnapshot(path, false, DateTime.MinValue, 0);
        }

        /// <summary>
        /// Looks at the file until it differs from <paramref name="before"/> and then reads the same twice in a
        /// row, or <paramref name="maxSeconds"/> have passed.
        /// </summary>
        public static Wait WaitUntilStable(OutputFileSnapshot before, Func<OutputFileSnapshot> stat, Func<DateTime> now,
            Action<int> sleep, double maxSeconds)
        {
            DateTime start = now();
            OutputFileSnapshot last = stat();
            while (true)
            {
                bool changed = Differs(before, last);
                double waited = (now() - start).TotalSeconds;
                if (waited >= maxSeconds) return new Wait(changed, false, waited, last);
                sleep(PollMs);
                OutputFileSnapshot next = stat();
                if (changed && next.Existed && next.Length > 0 && !Differs(last, next))
                    return new Wait(true, true, (now() - start).TotalSeconds, next);
                last = next;
            }
        }

        /// <summary>What the file holds, at most <paramref name="maxRows"/> rows or lines.</summary>
        public static ReportContentDto Read(string path, Wait wait, int maxRows)
        {
            if (!wait.Last.Existed)
                return new ReportContentDto("none", 0, 0, false, wait.Seconds, null, null,
                    "The report file was not written within " + wait.Seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s.");
            string[] lines = File.ReadAllLines(path, Encoding.Default);
            bool truncated = lines.Length > maxRows;
            string? note = wait.Changed ? (wait.Stable ? null : "The file was still being written when it was read.")
                : "The file did not change during the wait: this may be an older report.";
            bool csv = string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);
            return new ReportContentDto(csv ? "csv" : "text", wait.Last.Length, lines.Length, truncated, wait.Seconds,
                csv ? lines.Take(maxRows).Select(SplitCsv).ToList() : null,
                csv ? null : lines.Take(maxRows).ToList(), note);
        }

        private static bool Differs(OutputFileSnapshot a, OutputFileSnapshot b) =>
            a.Existed != b.Existed || (b.Existed && (a.Length != b.Length || a.LastWriteUtc != b.LastWriteUtc));

        // One CSV line into its fields; quotes group a field and "" is a quote inside one.
        private static IReadOnlyList<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
                else field.Append(c);
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}

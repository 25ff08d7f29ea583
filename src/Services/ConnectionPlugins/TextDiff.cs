/*
 * Builds a line diff and renders it as unified-diff text, with no outside dependency. Unified and
 * Count both split their inputs into lines and call Diff, which returns one Op per line: ' ' for
 * kept, '-' for removed, '+' for added. Diff trims the common prefix and suffix, then fills an LCS
 * table over the middle. Unified groups nearby changes into hunks with context lines and 1-based
 * range headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Zero-dependency LCS line diff + unified-diff text renderer.
    /// Cell cap (N*M) bounds worst-case memory/time.
    /// </summary>
    public static class TextDiff
    {
        /// <summary>
        /// Limit on (middle lines of before + 1) * (middle lines of after + 1) after prefix and
        /// suffix trimming; above it Diff skips the LCS table and lists the whole middle as
        /// deletions, then insertions.
        /// </summary>
        public const int MaxCells = 4_000_000;

        public static string Unified(string before, string after, string beforeName, string afterName, int context = 3)
        {
            var a = Lines(before);
            var b = Lines(after);
            var ops = Diff(a, b);
            // Identical line sequences yield an empty string, with no file headers.
            if (ops.All(o => o.Kind == ' '))
                return string.Empty;
            var sb = new StringBuilder();
            sb.Append("--- ").Append(beforeName).Append('\n');
            sb.Append("+++ ").Append(afterName).Append('\n');
            var changeIdx = Enumerable.Range(0, ops.Count).Where(i => ops[i].Kind != ' ').ToList();
            int k = 0;
            while (k < changeIdx.Count)
            {
                int start = Math.Max(0, changeIdx[k] - context);
                int end = changeIdx[k];
                // Changes whose gap is at most 2*context+1 share a hunk; with context 3, changes
                // at ops 10 and 17 (gap 7) are merged.
                while (k + 1 < changeIdx.Count && changeIdx[k + 1] - end <= 2 * context + 1)
                {
                    k++;
                    end = changeIdx[k];
                }
                end = Math.Min(ops.Count - 1, end + context);
                k++;
                // Counts old and new lines consumed before the hunk start to get each side's
                // offset.
                int aPos = 0, bPos = 0;
                for (int i = 0; i < start; i++)
                {
                    if (ops[i].Kind != '+') aPos++;
                    if (ops[i].Kind != '-') bPos++;
                }
                var body = new StringBuilder();
                int aLen = 0, bLen = 0;
                for (int i = start; i <= end; i++)
                {
                    var (kind, line) = ops[i];
                    if (kind != '+') aLen++;
                    if (kind != '-') bLen++;
                    body.Append(kind).Append(line).Append('\n');
                }
                // Starts are 1-based, but a side with zero lines reports the line before the hunk,
                // as unified diff expects.
                sb.Append("@@ -").Append(I(aLen == 0 ? aPos : aPos + 1)).Append(',').Append(I(aLen))
                  .Append(" +").Append(I(bLen == 0 ? bPos : bPos + 1)).Append(',').Append(I(bLen))
                  .Append(" @@\n");
                sb.Append(body);
            }
            return sb.ToString();
        }

        public static (int inserted, int deleted) Count(string before, string after)
        {
            var ops = Diff(Lines(before), Lines(after));
            return (ops.Count(o => o.Kind == '+'), ops.Count(o => o.Kind == '-'));
        }

        private static string[] Lines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Array.Empty<string>();
            // Normalizes CRLF and lone CR to LF; trimming trailing newlines avoids a spurious
            // empty final line.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
        }

        private static string I(int value) => value.ToString(CultureInfo.InvariantCulture);

        private readonly record struct Op(char Kind, string Line);

        private static List<Op> Diff(string[] a, string[] b)
        {
            int n = a.Length, m = b.Length, p = 0;
            while (p < n && p < m && a[p] == b[p]) p++;
            int suffix = 0;
            while (suffix < n - p && suffix < m - p && a[n - 1 - suffix] == b[m - 1 - suffix]) suffix++;
            var ops = new List<Op>();
            for (int i = 0; i < p; i++) ops.Add(new Op(' ', a[i]));
            int n2 = n - p - suffix, m2 = m - p - suffix;
            // Computed in long so large line counts cannot overflow the cap check.
            if ((long)(n2 + 1) * (long)(m2 + 1) > MaxCells)
            {
                for (int i = 0; i < n2; i++) ops.Add(new Op('-', a[p + i]));
                for (int j = 0; j < m2; j++) ops.Add(new Op('+', b[p + j]));
                for (int i = n - suffix; i < n; i++) ops.Add(new Op(' ', a[i]));
                return ops;
            }
            var dp = new int[n2 + 1, m2 + 1];
            // dp[i, j] holds the LCS length of the middle of a from i and of b from j, filled from
            // the end.
            for (int i = n2 - 1; i >= 0; i--)
                for (int j = m2 - 1; j >= 0; j--)
                    dp[i, j] = a[p + i] == b[p + j]
                        ? dp[i + 1, j + 1] + 1
                        : Math.Max(dp[i + 1, j], dp[i, j + 1]);
            int x = 0, y = 0;
            while (x < n2 || y < m2)
            {
                if (x < n2 && y < m2 && a[p + x] == b[p + y])
                {
                    ops.Add(new Op(' ', a[p + x]));
                    x++;
                    y++;
                }
                else if (x < n2 && (y == m2 || dp[x + 1, y] >= dp[x, y + 1]))
                {
                    ops.Add(new Op('-', a[p + x]));
                    x++;
                }
                else
                {
                    ops.Add(new Op('+', b[p + y]));
                    y++;
                }
            }
            for (int i = n - suffix; i < n; i++) ops.Add(new Op(' ', a[i]));
            return ops;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The review wording and the line-level script diff shown by the review dialog.
    /// </summary>
    internal static class SavedToolDiff
    {
        /// <summary>The human-readable change lines: whether the model is changed, the inputs, then the script, line by line.</summary>
        public static List<string> ReviewLines(SavedTools.SavedToolDefinition d)
        {
            var lines = new List<string> { "changes the model: " + (d.Writes ? "yes" : "no") };
            // A null parameter list or script is shown as none rather than failing.
            foreach (var p in d.Parameters ?? new List<SavedTools.SavedToolParameter>()) lines.Add("input " + SavedToolText.InputSummary(p));
            lines.Add("---- script ----");
            lines.AddRange(SplitLines(d.Script ?? string.Empty));
            return lines;
        }

        /// <summary>
        /// CRLF is folded before a lone CR, or each CRLF would give an extra empty line; empty text
        /// gives one empty line.
        /// </summary>
        public static List<string> SplitLines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();

        /// <summary>
        /// Line-level diff of the earlier script against the newly saved one: the common prefix and suffix, then an LCS table over the changed middle.
        /// When the middle would need more than four million table cells, the diff degrades to remove-all/add-all.
        /// </summary>
        public static List<Line> Compute(IReadOnlyList<string> before, IReadOnlyList<string> after)
        {
            int prefix = 0;
            while (prefix < before.Count && prefix < after.Count && before[prefix] == after[prefix]) prefix++;
            int suffix = 0;
            while (suffix < before.Count - prefix && suffix < after.Count - prefix && before[before.Count - 1 - suffix] == after[after.Count - 1 - suffix]) suffix++;
            // Only the middle between the common prefix and suffix goes into the table, so an edit
            // to a few lines of a long script stays cheap.
            var a = before.Skip(prefix).Take(before.Count - prefix - suffix).ToList();
            var b = after.Skip(prefix).Take(after.Count - prefix - suffix).ToList();
            var lines = new List<Line>();
            for (int k = 0; k < prefix; k++) lines.Add(new Line(Kind.Same, before[k]));
            // The product is taken as long so two large middles cannot overflow int, e.g. 3000 by
            // 2000 lines is 6,000,000 cells and falls back.
            if ((long)a.Count * b.Count > 4000000)
            {
                lines.AddRange(a.Select(t => new Line(Kind.Removed, t)));
                lines.AddRange(b.Select(t => new Line(Kind.Added, t)));
            }
            else
            {
                var lcs = new int[a.Count + 1, b.Count + 1];
                // Filled from the end: lcs[i, j] is the longest common run of a[i..] and b[j..],
                // so the walk below can read ahead.
                for (int i = a.Count - 1; i >= 0; i--)
                    for (int j = b.Count - 1; j >= 0; j--) lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
                int x = 0, y = 0;
                while (x < a.Count && y < b.Count)
                {
                    if (a[x] == b[y]) { lines.Add(new Line(Kind.Same, a[x++])); y++; }
                    else if (lcs[x + 1, y] >= lcs[x, y + 1]) lines.Add(new Line(Kind.Removed, a[x++]));
                    else lines.Add(new Line(Kind.Added, b[y++]));
                }
                while (x < a.Count) lines.Add(new Line(Kind.Removed, a[x++]));
                while (y < b.Count) lines.Add(new Line(Kind.Added, b[y++]));
            }
            for (int k = before.Count - suffix; k < before.Count; k++) lines.Add(new Line(Kind.Same, before[k]));
            return lines;
        }

        internal sealed record Line(Kind Kind, string Text);
        internal enum Kind { Same, Added, Removed }
    }
}

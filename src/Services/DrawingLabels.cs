using System;
using System.Collections.Concurrent;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Label registry for drawing handles. Drawing enumeration already reads Mark and Name
    /// while building the index, so the registry records them as a side effect of indexing
    /// and every handle line can carry a readable label. Labels are advisory only; a handle
    /// is never resolved from its label.
    /// </summary>
    internal static class DrawingLabels
    {
        /// <summary>Memory guard — registry size beyond which new handles are not remembered.</summary>
        public const int MaxEntries = 20_000;

        /// <summary>Maps drawing handle text -> rendered label.</summary>
        private static readonly ConcurrentDictionary<string, string> ByHandle =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Remembers one drawing's label for its handle — called from DrawingIndex.Entry
        /// construction. Empty labels and new handles beyond the cap are skipped.
        /// </summary>
        public static void Remember(string handle, string mark, string name)
        {
            string label = Label(mark, name);
            // Handles already present may still be overwritten at the cap, so a relabel after a
            // mark or name change is always stored. Count and ContainsKey are separate reads, so
            // concurrent callers can push the size slightly past MaxEntries.
            if (label.Length == 0 || (ByHandle.Count >= MaxEntries && !ByHandle.ContainsKey(handle)))
            {
                return;
            }
            ByHandle[handle] = label;
        }

        /// <summary>Forgets one handle (mirrors DrawingIndex.Evict).</summary>
        public static void Forget(string handle)
        {
            ByHandle.TryRemove(handle, out _);
        }

        /// <summary>
        /// Renders a handle for an output line: the label followed by the handle in
        /// parentheses when known; the bare handle otherwise.
        /// </summary>
        public static string Describe(string handle)
        {
            // Lookups trim the handle so that handle text with surrounding whitespace still finds
            // its label.
            string trimmed = handle.Trim();
            if (!ByHandle.TryGetValue(trimmed, out string label))
            {
                return trimmed;
            }
            return $"{label} ({trimmed})";
        }

        /// <summary>Mark-first label, name-only when the mark is empty; empty when both are empty.</summary>
        internal static string Label(string mark, string name)
        {
            string markText = (mark ?? string.Empty).Trim();
            string nameText = (name ?? string.Empty).Trim();
            bool hasName = nameText.Length > 0;
            bool hasMark = markText.Length > 0;
            // For example, mark "A1" with name "GA" gives A1 'GA'. Name only gives 'GA', mark only
            // gives A1, and both blank gives "", which Remember skips.
            return hasName
                ? (hasMark ? $"{markText} '{nameText}'" : $"'{nameText}'")
                : markText;
        }
    }
}

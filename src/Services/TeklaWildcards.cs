using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// "?" (one character) and "*" (any sequence) in a mark; case-insensitive
    /// (a hand-rolled matcher).
    /// </summary>
    public static class TeklaWildcards
    {
        /// <summary>True when the text contains a wildcard.</summary>
        public static bool Has(string text)
        {
            return text != null && (text.IndexOf('?') >= 0 || text.IndexOf('*') >= 0);
        }

        /// <summary>
        /// Whole-string match with wildcards (the classical star/backtrack scan).
        /// </summary>
        public static bool IsMatch(string value, string pattern)
        {
            // A null value or pattern never matches, not even "*".
            if (value == null || pattern == null) return false;
            int v = 0, p = 0, star = -1, backtrack = 0;
            while (v < value.Length)
            {
                // Case is folded per character with the invariant culture, so results do not
                // depend on the machine locale.
                if (p < pattern.Length
                    && (pattern[p] == '?'
                        || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(value[v])))
                {
                    v++;
                    p++;
                }
                else if (p < pattern.Length && pattern[p] == '*')
                {
                    // Records the star and first lets it match nothing; later failures retry with
                    // it swallowing one more character.
                    star = p++;
                    backtrack = v;
                }
                else if (star >= 0)
                {
                    // Only the latest star is retried; earlier stars need no retry because any
                    // span they could take the latest can take instead.
                    p = star + 1;
                    v = ++backtrack;
                }
                else return false;
            }
            while (p < pattern.Length && pattern[p] == '*') p++;
            return p == pattern.Length;
        }

        /// <summary>
        /// A mark matches the needed one: with wildcards, whole string; without, equal
        /// when exactMatch is set, otherwise contained.
        /// </summary>
        public static bool MarkMatches(string value, string mark, bool exactMatch)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrEmpty(mark)) return false;
            var v = value.Trim();
            // With wildcards the pattern is trimmed and must match whole; without them the mark is
            // compared untrimmed.
            if (Has(mark)) return IsMatch(v, mark.Trim());
            return exactMatch
                ? string.Equals(v, mark, StringComparison.OrdinalIgnoreCase)
                : v.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The longest literal segment of a pattern: "M*AB?" gives "AB".
        /// </summary>
        public static string LongestLiteral(string pattern)
        {
            string best = string.Empty;
            foreach (var piece in (pattern ?? string.Empty)
                                      .Split(new[] { '?', '*', ' ', '\t', '\r', '\n' },
                                             StringSplitOptions.RemoveEmptyEntries))
            {
                if (piece.Length > best.Length) best = piece;
            }
            return best;
        }
    }
}

using System.Linq;
using System.Collections.Generic;
using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Filter values for Tekla's server-side part, assembly and component name filters: a
    /// space-separated OR list in which each letter of the searched text is spelled in both its cases.
    /// The client filter stays the authority, so a wider search changes nothing in the result.
    /// </summary>
    public static class PositionMarkFilter
    {
        /// <summary>Most cased letters one searched value is spelled out for.</summary>
        public const int MaxCasedLetters = 6;

        /// <summary>Longest spelling list sent as one filter value.</summary>
        public const int MaxFilterChars = 500;

        /// <summary>Characters besides letters and digits that a searched mark may hold.</summary>
        public const string SafePunctuation = "-_./()#+:,?*";

        /// <summary>
        /// The filter text for a mark, whether the search is exact, and whether the searched text was
        /// narrowed from the mark (a wildcard's longest literal run, or a value shortened to fit
        /// <see cref="MaxFilterChars"/>); null when the mark cannot be searched this way.
        /// </summary>
        public static (string Text, bool Exact, bool Searched)? TeklaValue(string mark, bool exactMatch)
        {
            // A null or blank mark cannot be searched server-side and yields null.
            string sought = (mark ?? string.Empty).Trim();
            if (sought.Length == 0) return null;
            // A wildcard mark is searched by its longest literal run, the whole mark still in the
            // caller's client-side pass.
            bool wildcard = TeklaWildcards.Has(sought);
            if (wildcard)
            {
                sought = TeklaWildcards.LongestLiteral(sought) ?? string.Empty;
                // A pattern with no literal run, such as "*", has nothing to search and yields
                // null.
                if (sought.Length == 0) return null;
            }
            int cased = 0;
            foreach (char c in sought)
            {
                // Letters without case, such as many non-Latin scripts, are written once and do
                // not count toward MaxCasedLetters.
                if (char.IsLetter(c))
                {
                    if (char.ToUpperInvariant(c) != char.ToLowerInvariant(c)) cased++;
                }
                else if (!char.IsDigit(c) && SafePunctuation.IndexOf(c) < 0)
                    return null; // punctuation that could close a quoted wildcard expression early
            }
            // More than six cased letters would spell out more than 64 variants, so the mark is
            // not searched this way at all.
            if (cased > MaxCasedLetters) return null;
            // A wildcard search is marked exact because the caller's own pass decides, the server
            // filter only narrows.
            bool exact = exactMatch || wildcard;
            string expanded = Spellings(sought);
            bool searched = wildcard;
            // Each character dropped shrinks the list; a single remaining character is sent even
            // when over the limit.
            while (expanded.Length > MaxFilterChars && sought.Length > 1)
            {
                sought = sought.Substring(0, sought.Length - 1);
                searched = true;
                exact = true; // the shortened caller search is the one that decides
                expanded = Spellings(sought);
            }
            return (expanded, exact, searched);
        }

        /// <summary>The distinct spellings of a text, in one space-separated OR list: every letter that
        /// has a case is spelled in upper and lower case, every other character as written.</summary>
        public static string Spellings(string text)
        {
            // Starts from one empty spelling so the first character seeds the list.
            var result = new List<string> { string.Empty };
            foreach (char c in text)
            {
                char upper = char.ToUpperInvariant(c);
                char lower = char.ToLowerInvariant(c);
                // A character without case is appended to every spelling, so the count only grows
                // with cased letters.
                result = upper == lower
                    ? result.Select(s => s + c).ToList()
                    : result.SelectMany(s => new[] { s + upper, s + lower }).ToList();
            }
            // Distinct removes repeats from characters whose upper and lower forms map back to the
            // same spelling.
            return string.Join(" ", result.Distinct(StringComparer.Ordinal));
        }

        /// <summary>
        /// Counts only letters with distinct upper and lower forms, the same test TeklaValue uses.
        /// </summary>
        public static int CasedLetters(string text) =>
            text.Count(c => char.IsLetter(c) && char.ToUpperInvariant(c) != char.ToLowerInvariant(c));
    }
}

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Lexical helpers shared by the search index build and the query side of the search.
    /// </summary>
    /// <remarks>
    /// Pure string handling: nothing here reads reflection metadata.
    /// </remarks>
    internal static class ApiText
    {
        /// <summary>
        /// The unit a query or a name splits into. PascalCase boundaries come first so "GetPartAll"
        /// becomes Get / Part / All, the acronym pattern keeps "XML" whole instead of reading it
        /// letter by letter, and digits are a unit of their own so "Partition1" hits the member
        /// literally named Partition1.
        /// </summary>
        private static readonly Regex WordPattern = new Regex(@"[A-Z]+(?![a-z])|[A-Z]?[a-z]+|[0-9]+", RegexOptions.Compiled);

        /// <summary>
        /// Words that carry no search signal. Tiny on purpose: dropping a word from a query
        /// would drop part of the name being looked up.
        /// </summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "the", "a", "an", "of", "to", "in", "on", "for", "and", "or", "is", "are", "be", "by",
            "with", "as", "at", "it", "this", "that", "from", "if", "can", "will",
        };

        /// <summary>
        /// The stems of the words in <paramref name="text"/>: lower-cased, suffixes folded (see
        /// <see cref="Stem"/>) and, unless <paramref name="dropStopWords"/> is false, stop words
        /// removed. The one representation both sides of the match speak.
        /// </summary>
        public static IEnumerable<string> Stems(string text, bool dropStopWords = true)
        {
            // Characters outside the pattern, such as punctuation and non-ASCII letters, are
            // skipped entirely, so they never become stems.
            foreach (Match match in WordPattern.Matches(text))
            {
                var word = match.Value.ToLowerInvariant();
                if (dropStopWords && StopWords.Contains(word))
                {
                    continue;
                }
                yield return Stem(word);
            }
        }

        /// <summary>
        /// A suffix-stripped word, ordered so the longest suffix wins ("flanges" → "flang", not
        /// "flange" + "s"; "stringers" → "stringer"; "processing" → "process"). The fold is
        /// deliberately the blunt one.
        /// </summary>
        public static string Stem(string word)
        {
            // Rules are tried in this order and the first hit wins, so "ies" is checked before
            // "es" and "s". Example: "entries" becomes "entry".
            if (word.Length > 4 && word.EndsWith("ies", StringComparison.Ordinal))
            {
                return word.Substring(0, word.Length - 3) + "y";
            }
            // The length guard keeps short words intact: "string" (6) becomes "str", but "ring"
            // stays as it is.
            if (word.Length > 5 && word.EndsWith("ing", StringComparison.Ordinal))
            {
                return word.Substring(0, word.Length - 3);
            }
            if (word.Length > 4 && word.EndsWith("ed", StringComparison.Ordinal))
            {
                return word.Substring(0, word.Length - 2);
            }
            if (word.Length > 4 && word.EndsWith("es", StringComparison.Ordinal))
            {
                return word.Substring(0, word.Length - 2);
            }
            // A double "ss" is kept so "class" is not cut to "clas". The length guard keeps words
            // like "has" whole.
            if (word.Length > 3 && word.EndsWith("s", StringComparison.Ordinal) && !word.EndsWith("ss", StringComparison.Ordinal))
            {
                return word.Substring(0, word.Length - 1);
            }
            return word;
        }
    }
}

using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Name filtering shared by <c>get_objects_overview</c> and every per-object tool whose match is
    /// resolved from a name (list them, count them and modify them by name).
    /// </summary>
    public static class ObjectNameFilter
    {
        /// <summary>
        /// Max Tekla filter matches one call asks for: if more objects match, <see cref=
        /// "DescribeResult(int,int,bool,string)"/> says so, instead of returning a truncated list that
        /// reads like the complete one.
        /// </summary>
        public const int MaxResultsCap = 1000;

        /// <summary>
        /// Most distinct matched names listed with their counts by <see cref="Breakdown"/>.
        /// </summary>
        public const int MaxNamesListed = 10;

        /// <summary>
        /// Whether an object name matches a name filter: a <c>*</c>/<c>?</c> pattern, an exact name, or —
        /// by default — a case-insensitive substring (matched strings such as "bc123" contain "BC12").
        /// </summary>
        public static bool Matches(string objectName, string wanted, bool exactMatch)
        {
            // A blank object name or an empty filter never matches, so an empty request selects
            // nothing rather than everything.
            if (string.IsNullOrWhiteSpace(objectName) || string.IsNullOrEmpty(wanted))
                return false;
            // The object name is trimmed but the substring test uses the wanted text untrimmed, so
            // leading or trailing spaces in it must appear in the name.
            string name = objectName.Trim();
            if (TeklaWildcards.Has(wanted))
                return TeklaWildcards.IsMatch(name, wanted.Trim()); // Tekla's *-and-? pattern
            return exactMatch ? string.Equals(name, wanted.Trim(), StringComparison.OrdinalIgnoreCase)
                              : name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The string pushed to Tekla's server-side name filter, and whether it is exact, for a requested
        /// name: a wildcard is searched by its longest literal run, and a name of several words by its
        /// longest word, so the caller keeps <see cref="Matches"/> as the final test.
        /// </summary>
        public static (string Value, bool Exact) TeklaFilterValue(string wanted, bool exactMatch)
        {
            // A null request is treated as empty, and an empty value goes on with the caller's
            // exact flag.
            string literal = (wanted ?? string.Empty).Trim();
            if (TeklaWildcards.Has(literal))
            {
                // For a pattern made only of wildcards there is no literal run, and the pattern
                // itself is passed on.
                string strongestRun = TeklaWildcards.LongestLiteral(literal) ?? string.Empty;
                // Search by the longest literal; without one, the value goes on as written.
                if (strongestRun.Length > 0) return (strongestRun, false);
            }
            // Tekla's own name filters are space-separated OR lists, so a name of one word is searched
            // as it is, with the caller's exact flag.
            string[] words = literal.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // One word, or none, is returned with the caller's exact flag kept as given.
            if (words.Length <= 1) return (literal, exactMatch);
            // Several words separated by a space are not matched as a phrase by Tekla's filter:
            // search by the longest word and let Matches decide.
            string longestWord = words[0];
            // On equal lengths the first longest word wins, so "AB CD" is searched as "AB".
            foreach (string word in words)
                if (word.Length > longestWord.Length) longestWord = word;
            return (longestWord, false);
        }

        /// <summary>
        /// As <see cref="TeklaFilterValue"/>, then every case spelling of the value is put in the
        /// server-side filter as one space-separated OR list, so the search finds each spelling and
        /// Matches decides which one was asked for.
        /// </summary>
        public static (string Value, bool Exact) TeklaFilterSpellings(string wanted, bool exactMatch)
        {
            (var value, bool exact) = TeklaFilterValue(wanted, exactMatch);
            // A value with more cased letters is cut after the last one that still fits.
            if (PositionMarkFilter.CasedLetters(value) > PositionMarkFilter.MaxCasedLetters)
            {
                // Walks to the first cased letter past MaxCasedLetters and cuts just before it:
                // with a limit of 6, "ABCDEFGH" becomes "ABCDEF" with digits and punctuation
                // before the cut kept.
                int cased = 0;
                int k = 0;
                for (; k < value.Length; k++)
                {
                    char c = value[k];
                    if (char.IsLetter(c) && char.ToUpperInvariant(c) != char.ToLowerInvariant(c)
                        && ++cased > PositionMarkFilter.MaxCasedLetters) break;
                }
                value = value.Substring(0, k);
                // A cut value is only a prefix of the name, so the server-side search can no
                // longer be exact.
                exact = false;
            }
            // Each cased letter doubles the list: "AB1" gives "AB1 Ab1 aB1 ab1".
            string expanded = PositionMarkFilter.Spellings(value);
            // Past the filter limit the searched value is shortened, down to one character at least.
            while (expanded.Length > PositionMarkFilter.MaxFilterChars && value.Length > 1)
            {
                // Dropping the last character roughly halves the list when it is a cased letter; a
                // value of one character is sent even if still over the limit.
                value = value.Substring(0, value.Length - 1);
                exact = false;
                expanded = PositionMarkFilter.Spellings(value);
            }
            // Exact stays as the caller asked only when the value was neither cut nor shortened.
            return (expanded, exact);
        }

        /// <summary>
        /// The name-filter passes one canonical type name is searched with: each entry is one server-side
        /// pass of a kind, with the type names it is limited to (<see cref="NameSearchBranch.TypeIsAny"/>)
        /// and the ones it leaves out (<see cref="NameSearchBranch.TypeIsNone"/>). Without a type name the
        /// part and component passes are searched. Empty when the type filter is switched off or the type
        /// name is none of the known kinds.
        /// </summary>
        public static IReadOnlyList<NameSearchBranch> NameSearchBranches(string canonicalTypeName)
        {
            // When the split is off the caller runs a single name search, not one per kind.
            if (!TypeFilterEnabled)
                return Array.Empty<NameSearchBranch>(); // type filter off: one server-side name search
            var part = new NameSearchBranch(NameKind.Part, Array.Empty<string>(), PartKindExclusions);
            var assembly = new NameSearchBranch(NameKind.Assembly, new[] { "ASSEMBLY" }, Array.Empty<string>());
            var component = new NameSearchBranch(NameKind.Component, new[] { "CONNECTION", "COMPONENT" }, Array.Empty<string>());
            // Without a type name assemblies are not searched, only the part and component passes.
            if (canonicalTypeName == null)
                return new[] { part, component };
            // The name is trimmed and upper-cased, so "beam " and "BEAM" pick the same branch.
            switch (canonicalTypeName.Trim().ToUpperInvariant())
            {
                case "BEAM":
                case "POLYBEAM":
                case "CONTOUR_PLATE":
                case "PLATE":
                case "LOFTED_PLATE":
                    // Every single-part type, including bent plates below, is searched through a
                    // part pass limited to PART rather than through the exclusion list.
                    return new[] { new NameSearchBranch(NameKind.Part, new[] { "PART" }, Array.Empty<string>()) };
                case "BENT_PLATE":
                    return new[] { new NameSearchBranch(NameKind.Part, new[] { "BENT_PLATE", "PART" }, Array.Empty<string>()) };
                case "PART":
                    return new[] { part };
                case "ASSEMBLY":
                    return new[] { assembly };
                case "SEAM":
                case "CONNECTION":
                case "DETAIL":
                case "COMPONENT":
                    return new[] { component };
                // An unknown type name yields no pass, which the caller sees as nothing to search.
                default:
                    return Array.Empty<NameSearchBranch>();
            }
        }

        /// <summary>Whether name searches are split by object type; on unless TEKLA_MCP_NAME_TYPE_FILTER is "false".</summary>
        public static bool TypeFilterEnabled =>
            !string.Equals(EnvVars.Get("TEKLA_MCP_NAME_TYPE_FILTER")?.Trim(), "false", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sentence for one server-side result list: it tells the caller whether there really are more
        /// objects to ask for, and where the most one call returns lies.
        /// </summary>
        public static string DescribeResult(int count, int maxResults, bool moreExist, string scanStopped)
        {
            // The advice depends on whether maxResults can still be raised: below MaxResultsCap
            // the caller is told to raise it, at the cap only to narrow the search.
            string list = moreExist
                ? $"{count} object(s) returned; MORE match: the list stopped at maxResults ({maxResults}). " +
                  (maxResults < MaxResultsCap
                      ? $"Raise maxResults (up to {MaxResultsCap}) or narrow the search with typeName, name or mark."
                      : $"Narrow the search with typeName, name or mark ({MaxResultsCap} is the most one call returns).")
                : $"{count} object(s) found.";
            // A null scan note adds nothing; any other text follows after a space.
            return scanStopped == null ? list : list + " " + scanStopped;
        }

        /// <summary>
        /// Sentence for one page of a paged result: how to get the next page, or that the last page
        /// has been returned.
        /// </summary>
        public static string DescribePage(int count, int total, int offset, int maxResults, int? nextOffset, string scanNote)
        {
            // Invariant formatting keeps numbers free of culture group separators, so 1000 never
            // reads as "1,000" or "1.000".
            var inv = CultureInfo.InvariantCulture;
            string page;
            // The remaining count is total minus nextOffset: 250 matches with nextOffset 100 say
            // "150 more".
            if (nextOffset.HasValue)
                page = $"{count.ToString(inv)} of {total.ToString(inv)} object(s) returned (offset {offset.ToString(inv)}, maxResults {maxResults.ToString(inv)}); " +
                       $"{(total - nextOffset.Value).ToString(inv)} more: call again with offset {nextOffset.Value.ToString(inv)}, or narrow the search with typeName, name or mark.";
            else if (offset > 0)
                page = $"{count.ToString(inv)} object(s) returned (last page; {total.ToString(inv)} matched in all).";
            else
                page = $"{count.ToString(inv)} object(s) found.";
            // A null scan note is left out; any other text follows after a space.
            return scanNote == null ? page : page + " " + scanNote;
        }

        /// <summary>
        /// The distinct matched names with their result counts, ordered by count then name, capped at
        /// <see cref="MaxNamesListed"/>; null when fewer than two distinct names matched.
        /// </summary>
        public static IReadOnlyDictionary<string, int> Breakdown(IEnumerable<string> names)
        {
            // Names differing only in case are counted together under one key.
            var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The first spelling seen of each case-insensitively counted name.
            var exact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in names)
            {
                // Blank names are skipped and take no part in the count.
                if (string.IsNullOrWhiteSpace(n)) continue;
                string name = n.Trim();
                byName[name] = byName.TryGetValue(name, out int c) ? c + 1 : 1;
                // The first spelling seen is the one shown for the whole case-insensitive group.
                if (!exact.ContainsKey(name)) exact[name] = name;
            }
            // A single distinct name needs no breakdown, so null is returned.
            if (byName.Count < 2) return null;
            var keep = new Dictionary<string, int>(StringComparer.Ordinal);
            // Highest counts first and ties by name ignoring case, so the ten listed are the same
            // on every call for the same names.
            foreach (var entry in byName.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Take(MaxNamesListed))
                keep[exact[entry.Key]] = entry.Value;
            return keep;
        }

        /// <summary>
        /// When the listed counts sum below matched, names past MaxNamesListed or blank names were
        /// left out, and the text says "more than" and gives the rest as a count.
        /// </summary>
        public static string DescribeBreakdown(IReadOnlyDictionary<string, int> breakdown, int matched)
        {
            var inv = CultureInfo.InvariantCulture;
            int listed = breakdown.Values.Sum();
            return $"The name matched {(listed < matched ? "more than " + breakdown.Count.ToString(inv) : breakdown.Count.ToString(inv))} different names: " +
                   string.Join(", ", breakdown.Select(p => $"{p.Key} ({p.Value.ToString(inv)})")) +
                   (listed < matched ? $", and {(matched - listed).ToString(inv)} more" : string.Empty) +
                   "; exactMatch=true with one of them gives only that name.";
        }

        /// <summary>
        /// Model object type names that are no part; the part pass of <see cref="NameSearchBranches"/>
        /// leaves them out.
        /// </summary>
        public static readonly IReadOnlyList<string> PartKindExclusions = new[]
        {
            "POINT", "CONNECTION", "COMPONENT", "GRID", "FITTING", "BOLT", "PART_CUT", "PLANE_CUT",
            "WELDING", "ASSEMBLY", "CONSTRUCTION_LINE", "PLANE", "DRAWING", "DB_CONNECTION", "WELD_CUT",
            "CONSTRUCTION_CIRCLE", "CONSTRUCTION_ARC", "DB_COMPONENT", "REBAR", "FOREIGN_OBJECT",
            "LOAD_LOAD", "LOAD_POINT", "LOAD_LINE", "LOAD_AREA", "LOAD_UNIFORM", "LOAD_GROUP",
            "LOAD_TEMPERATURELOAD", "SURFACE_TREATMENT", "REBAR_SPLICE", "ANALYSIS_MODEL",
            "ANALYSIS_PART", "ANALYSIS_NODE", "EDGE_CHAMFER", "TASK", "TASK_DEPENDENCY", "TASK_WORKTYPE",
            "HIERARCHIC_DEFINITION", "HIERARCHIC_OBJECT", "DB_POUR_BREAK", "DB_POUR_OBJECT",
            "REBARSET_ADDITION", "REBARSET_MODIFIER", "SURFACE_OBJECT", "HELIX", "DB_POUR_UNIT",
            "CONSTRUCTION_POLYCURVE", "STOREY", "BUILDING_SITE", "BUILDING", "SPACE",
        };

        /// <summary>One name-filter pass: an object kind, the type names it is limited to (empty = no
        /// limit) and the type names it leaves out.</summary>
        public sealed record NameSearchBranch(NameKind Kind, IReadOnlyList<string> TypeIsAny, IReadOnlyList<string> TypeIsNone);

        /// <summary>The object kinds a name-filter pass searches.</summary>
        public enum NameKind { Part, Assembly, Component }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One searchable thing in the API index: a type (Member == null) or one member of one.
    /// </summary>
    /// <remarks>
    /// Only ever read after construction, so queries are safe to run from more than one thread
    /// at a time.
    /// </remarks>
    internal sealed class ApiSearchEntry
    {
        public ApiSearchEntry(Type type, MemberInfo member, string name, string summary, HashSet<string> ownerStems)
        {
            Type = type;
            Member = member;
            Name = name;
            Summary = summary;
            // Example: "Get_Part2" becomes "getpart2"; this is the form Score compares against the
            // compact query.
            CompactName = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]", string.Empty);
            // Stop words are kept in names so a member named e.g. "IsOn" still matches on all of
            // its parts.
            NameStems = new HashSet<string>(ApiText.Stems(name, dropStopWords: false), StringComparer.Ordinal);
            SummaryStems = summary == null ? null : new HashSet<string>(ApiText.Stems(summary), StringComparer.Ordinal);
            // Owner stems are used only for member entries; a type entry cannot match its own
            // owner.
            OwnerStems = member == null ? null : ownerStems;

            // Internal-namespace and "DO NOT USE" entries rank below everything else.
            Demoted = type.Namespace?.IndexOf("Internal", StringComparison.Ordinal) >= 0
                   || (summary != null && summary.StartsWith("DO NOT USE", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True for internal-namespace and explicitly-discouraged entries: they rank below everything else.</summary>
        public bool Demoted { get; }

        /// <summary>The type itself, or the type a member belongs to.</summary>
        public Type Type { get; }

        /// <summary>Null for a type entry; the matched member otherwise.</summary>
        public MemberInfo Member { get; }

        /// <summary>Display name of the type or member.</summary>
        public string Name { get; }

        /// <summary>The summary text, or null.</summary>
        public string Summary { get; }

        /// <summary>The name lowered and stripped to letters and digits, for exact-name matching.</summary>
        public string CompactName { get; }

        /// <summary><see cref="ApiText.Stems"/> of the name itself (stop words kept): the strongest thing this entry can match.</summary>
        public HashSet<string> NameStems { get; }

        /// <summary><see cref="ApiText.Stems"/> of the summary, or null when there is none.</summary>
        public HashSet<string> SummaryStems { get; }

        /// <summary>Non-null only for member entries: worth something when the query names the owning type.</summary>
        public HashSet<string> OwnerStems { get; }

        /// <summary>
        /// The ranking for one query. 0 means "does not qualify" (less than half the query's
        /// terms matched) and the entry is expected to be left out. Each term scores 3 for an
        /// exact name stem, 2 for a name stem prefix either way round, 1.2 for an owning-type
        /// stem and 1 for a summary stem. Matching all terms adds 4, name matches add up to 2
        /// relative to <see cref="NameStems"/>.Count, <see cref="CompactName"/> equal to the
        /// compact query adds 50 (containing it adds 6), types get 0.5 over members, and demoted
        /// entries keep 0.4 of the total.
        /// </summary>
        public double Score(string[] queryStems, string compact)
        {
            double score = 0;
            int matched = 0, nameMatched = 0;
            foreach (var q in queryStems)
            {
                double credit;
                if (NameStems.Contains(q))
                {
                    credit = 3;
                    nameMatched++;
                }
                else if (q.Length >= 4 && NameStems.Any(n => n.Length >= 4 && (n.StartsWith(q, StringComparison.Ordinal) || q.StartsWith(n, StringComparison.Ordinal))))
                {
                    credit = 2;
                    nameMatched++;
                }
                else if (OwnerStems != null && OwnerStems.Contains(q))
                {
                    credit = 1.2;
                }
                else if (SummaryStems != null && SummaryStems.Contains(q))
                {
                    credit = 1;
                }
                else
                {
                    continue;
                }

                score += credit;
                matched++;
            }

            // Example: with 3 query stems, 2 matches pass and 1 fails. An empty query always
            // scores 0.
            if (matched == 0 || matched * 2 < queryStems.Length)
            {
                return 0;
            }
            if (matched == queryStems.Length)
            {
                score += 4;
            }
            // Rewards covering the name: 2 of 2 name stems matched adds 2, while 2 of 8 adds 0.5.
            score += 2.0 * nameMatched / Math.Max(NameStems.Count, 1);

            if (compact.Length > 0)
            {
                if (CompactName == compact)
                {
                    score += 50;
                }
                else if (compact.Length >= 4 && CompactName.Contains(compact))
                {
                    score += 6;
                }
            }

            score = Member == null ? score + 0.5 : score;
            // Demotion scales the total score, so a strong internal match can still outrank a weak
            // public one.
            return Demoted ? score * 0.4 : score;
        }
    }
}

/*
 * Turns the raw arguments of an API explorer call into an ApiExplorerRequest, or throws
 * ArgumentException with a message for the caller at the first rule broken. Validate checks, in
 * order, that exactly one of type or search is given, the text limits through CheckText, the
 * maxMembers range, the kinds list, and finally that member and kinds are absent with search.
 * Whitespace-only text counts as not given and becomes null, while kept text is trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Pure validation for tekla_api_explorer: loads no Tekla DLL.
    /// </summary>
    internal static class ApiExplorerValidation
    {
        public const int DefaultMaxMembers = 150;
        /// <summary>
        /// Both bounds are inclusive: 500 passes, 501 throws.
        /// </summary>
        public const int MaxMembersLimit = 500;

        /// <summary>Longest accepted type, search or member text.</summary>
        public const int MaxTextLength = 200;

        /// <summary>Section names accepted in "kinds" (member sections, then nestedTypes).</summary>
        public static readonly string[] KindNames =
        {
            "properties", "methods", "fields", "events", "enumValues", "nestedTypes",
        };

        public static ApiExplorerRequest Validate(
            string type,
            string search,
            string member,
            IReadOnlyList<string> kinds,
            bool includeInherited,
            bool includeObsolete,
            int maxMembers)
        {
            bool hasType = !string.IsNullOrWhiteSpace(type);
            bool hasSearch = !string.IsNullOrWhiteSpace(search);
            // Equal flags catch both cases at once: both given, or neither given, where "  "
            // counts as not given.
            if (hasType == hasSearch)
            {
                throw new ArgumentException(hasType
                    ? "Give either type or search, not both: type describes one type (BoltGroup, Tekla.Structures.Model.Beam), search finds types and members by words."
                    : "Give type (a type name such as BoltGroup or Tekla.Structures.Model.Beam) or search (words such as \"weld size\"); one of them is required.");
            }

            // Length is measured before trimming, so surrounding spaces count toward the 200.
            CheckText("type", type);
            CheckText("search", search);
            CheckText("member", member);

            if (maxMembers < 1 || maxMembers > MaxMembersLimit)
            {
                throw new ArgumentException(
                    $"maxMembers must be between 1 and {MaxMembersLimit} (default {DefaultMaxMembers}); got {maxMembers}.");
            }

            // Ordinal is enough because only canonical names from KindNames are added.
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            if (kinds != null)
            {
                if (kinds.Count == 0)
                {
                    throw new ArgumentException(
                        "kinds is empty. Omit it for everything, or list some of: " + string.Join(", ", KindNames) + ".");
                }

                foreach (string kind in kinds)
                {
                    // Matching ignores case after trimming, so " Methods " becomes "methods". A
                    // null entry matches nothing and throws, and repeated kinds collapse into one
                    // set entry.
                    string canonical = KindNames.FirstOrDefault(k => string.Equals(k, kind?.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (canonical == null)
                    {
                        throw new ArgumentException(
                            "Unknown kind '" + kind + "'. Valid kinds: " + string.Join(", ", KindNames) + ".");
                    }

                    wanted.Add(canonical);
                }
            }
            else
            {
                // An omitted kinds list means every section, and KindsGiven stays false so later
                // code can tell this from an explicit full list.
                foreach (string name in KindNames)
                {
                    wanted.Add(name);
                }
            }

            // Any supplied kinds list is rejected with search, even one naming every section.
            // Because this check runs last, a bad kind or a long member is reported first.
            if (hasSearch && (!string.IsNullOrWhiteSpace(member) || kinds != null))
            {
                throw new ArgumentException(
                    "member and kinds apply to type only. With search, put the words in search (they are matched against type names, member names and documentation); to look inside one type call again with type and member.");
            }

            return new ApiExplorerRequest(
                hasType ? type.Trim() : null,
                hasSearch ? search.Trim() : null,
                string.IsNullOrWhiteSpace(member) ? null : member.Trim(),
                wanted,
                kinds != null,
                includeInherited,
                includeObsolete,
                maxMembers);
        }

        private static void CheckText(string name, string value)
        {
            if (value == null)
            {
                return;
            }

            if (value.Length > MaxTextLength)
            {
                throw new ArgumentException($"{name} is too long ({value.Length} characters, at most {MaxTextLength}).");
            }

            // Tabs and newlines are control characters too, so multi-line text is rejected.
            if (value.Any(char.IsControl))
            {
                throw new ArgumentException(name + " must not contain control characters.");
            }
        }
    }
}

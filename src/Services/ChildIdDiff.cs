using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What a rebuild changed in a join's children, by id: how many were kept, how many vanished
    /// and were replaced by new ids, how many were added and how many removed.
    /// </summary>
    public sealed class ChildIdDiff
    {
        public int Kept { get; init; }

        public int Recreated { get; init; }

        public int Added { get; init; }

        public int Removed { get; init; }

        public bool Any => Recreated + Added + Removed > 0;

        /// <summary>Compares the join's children before a rebuild against after, by id.</summary>
        public static ChildIdDiff Compare(IReadOnlyDictionary<int, string> before, IReadOnlyDictionary<int, string> after)
        {
            // Pair what vanished with what appeared: other children first, construction children
            // last, lowest id first within each; what is left over on either side counts as added
            // or removed.
            var recreated = before.Where(kv => !after.ContainsKey(kv.Key))
                .OrderBy(kv => IsConstruction(kv.Value)).ThenBy(kv => kv.Key).ToList();
            var fresh = after.Where(kv => !before.ContainsKey(kv.Key))
                .OrderBy(kv => IsConstruction(kv.Value)).ThenBy(kv => kv.Key).ToList();
            int pairs = Math.Min(recreated.Count, fresh.Count);
            // Only the paired children are described by kind; a kind seen once stays singular and
            // is otherwise given a plain "s".
            string recreatedKinds = string.Join(", ", recreated.Take(pairs).GroupBy(kv => kv.Value)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Count().ToString(CultureInfo.InvariantCulture) + " "
                    + (g.Count() == 1 ? g.Key : g.Key + "s")));
            return new ChildIdDiff
            {
                Kept = before.Count - recreated.Count,
                Recreated = pairs,
                Added = fresh.Count - pairs,
                Removed = recreated.Count - pairs,
                RecreatedKinds = recreatedKinds,
                OldIds = recreated.Take(6).Select(kv => kv.Key).ToList(),
                NewIds = fresh.Take(6).Select(kv => kv.Key).ToList()
            };
        }

        /// <summary>Whether a child's kind is a control point, a control line or other.</summary>
        private static bool IsConstruction(string kind) =>
            kind == "control point" || kind == "control line" || kind == "other";

        /// <summary>The re-created children's kinds, most common first.</summary>
        public string RecreatedKinds { get; init; } = string.Empty;

        /// <summary>A few of the old ids, for the receipt.</summary>
        public List<int> OldIds { get; init; } = new();

        /// <summary>A few of the fresh ids, for the receipt.</summary>
        public List<int> NewIds { get; init; } = new();
    }
}

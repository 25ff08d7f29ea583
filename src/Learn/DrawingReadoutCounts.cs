using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    // The counts one view of a read drawing gives: its marks by content, its dimension sets and the
    // members its marks point at.
    public sealed class DrawingMarkKind
    {
        public string Content { get; set; } = string.Empty;
        /// <summary>The type of the model object the marks point at; null when nothing was looked up.</summary>
        public string? On { get; set; }
        public int Count { get; set; }
    }

    public sealed class DrawingDimensions
    {
        public int Sets { get; set; }
        public int Segments { get; set; }
        public int Horizontal { get; set; }
        public int Vertical { get; set; }
        public int Other { get; set; }
        public double LongestSetMm { get; set; }
        /// <summary>Sets only counted, not read; null when every set was read.</summary>
        public int? SetsNotRead { get; set; }
    }

    /// <summary>What members are grouped by: assembly, name, role and profile.</summary>
    public sealed record DrawingMemberKey(string? Assembly, string? Name, string? Role, string? Profile);

    public sealed class DrawingMemberCount
    {
        public string? Assembly { get; set; }
        public string? Name { get; set; }
        public string? Role { get; set; }
        public string? Profile { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Counts members by their key. Each id is read once however often it is counted, so one tally
    /// passed across the views of a drawing reads a member shared by several views only once.
    /// </summary>
    public sealed class DrawingMemberTally
    {
        private readonly Dictionary<int, DrawingMemberKey?> _keys = new Dictionary<int, DrawingMemberKey?>();

        /// <summary>The ids counted, repeats included.</summary>
        public int Ids { get; private set; }
        /// <summary>The ids read.</summary>
        public int Reads { get; private set; }

        /// <summary>The members of the ids by key, most first; an id whose key reads as null is left out.</summary>
        public List<DrawingMemberCount> Count(IEnumerable<int> ids, Func<int, DrawingMemberKey?> read)
        {
            var counts = new Dictionary<DrawingMemberKey, int>();
            foreach (int id in ids)
            {
                Ids++;
                if (!_keys.TryGetValue(id, out var key))
                {
                    Reads++;
                    _keys[id] = key = read(id);
                }
                if (key != null)
                    counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
            }

            return counts
                .OrderByDescending(c => c.Value)
                .ThenBy(c => c.Key.Name, StringComparer.Ordinal)
                .ThenBy(c => c.Key.Profile, StringComparer.Ordinal)
                .Select(c => new DrawingMemberCount { Assembly = c.Key.Assembly, Name = c.Key.Name, Role = c.Key.Role, Profile = c.Key.Profile, Count = c.Value })
                .ToList();
        }
    }
}

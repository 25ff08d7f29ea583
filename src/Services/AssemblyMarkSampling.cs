using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    // Which positions of a batch read of assembly marks are actually looked up: for
    // each assembly id, its first and its last position in the batch, plus every
    // part with no assembly id. The other parts take the mark their assembly's
    // sampled positions answered. The saving is the point: a batch is usually all
    // one assembly, and without sampling each part costs its own query.
    //
    // When the sampled positions of one assembly disagree, or a position has no
    // sampled answer, Spread returns null and the caller reads the parts one by
    // one: "probably the same" never becomes a mark.
    public static class AssemblyMarkSampling
    {
        // assemblyIds: per position of the batch, the assembly id of the part, or
        // null for a part with no assembly id. Returns the sampled positions in
        // ascending order.
        public static List<int> Representatives(IReadOnlyList<int?> assemblyIds)
        {
            var first = new Dictionary<int, int>();
            var last = new Dictionary<int, int>();
            // A sorted set removes duplicates when first and last coincide, or when one assembly
            // occupies a single position, and gives the ascending order the caller receives.
            var representatives = new SortedSet<int>();

            for (int i = 0; i < assemblyIds.Count; i++)
            {
                // Parts without an assembly id cannot borrow anyone's answer, so each one is
                // sampled itself.
                if (!(assemblyIds[i] is int id))
                {
                    representatives.Add(i);
                    continue;
                }

                if (!first.ContainsKey(id))
                {
                    first[id] = i;
                }

                last[id] = i;
            }

            // Example: ids [7,7,7,null,7] sample positions 0, 3 and 4; positions 1 and 2 are
            // filled from 0.
            representatives.UnionWith(first.Values);
            representatives.UnionWith(last.Values);
            return representatives.ToList();
        }

        // Fills every position of the batch from the sampled ones: a part with no
        // assembly id takes its own sampled answer, any other part takes the answer
        // of its assembly's sampled positions. Null when the counts do not match,
        // when two sampled positions of one assembly disagree, or when a position
        // has no answer to take. `representatives` are positions in the batch and
        // `values` the mark each sampled position reported.
        public static List<string> Spread(
            IReadOnlyList<int?> assemblyIds,
            IReadOnlyList<int> representatives,
            IReadOnlyList<string> values)
        {
            if (representatives.Count != values.Count)
            {
                return null;
            }

            var answered = new Dictionary<int, string>();
            for (int r = 0; r < representatives.Count; r++)
            {
                // A position repeated in `representatives` keeps its last value.
                answered[representatives[r]] = values[r];
            }

            // The mark each assembly's sampled positions agree on.
            var segment = new Dictionary<int, string>();
            var filled = new List<string>(assemblyIds.Count);
            for (int i = 0; i < assemblyIds.Count; i++)
            {
                if (!(assemblyIds[i] is int id))
                {
                    if (!answered.TryGetValue(i, out var sampled))
                    {
                        return null;
                    }

                    filled.Add(sampled);
                    continue;
                }

                // Sampled positions are visited in batch order, so an assembly's first sampled
                // position sets its mark before any unsampled position of it is filled.
                if (answered.TryGetValue(i, out var value))
                {
                    // Ordinal comparison: marks differing only in case or culture count as a
                    // disagreement.
                    if (segment.TryGetValue(id, out var known) && !string.Equals(known, value, System.StringComparison.Ordinal))
                    {
                        return null;
                    }

                    segment[id] = value;
                }

                // An unsampled part before any sampled position of its assembly has nothing to
                // take; with Representatives' output this cannot happen, since the first position
                // is always sampled.
                if (!segment.TryGetValue(id, out var label))
                {
                    return null;
                }

                filled.Add(label);
            }

            return filled;
        }
    }
}

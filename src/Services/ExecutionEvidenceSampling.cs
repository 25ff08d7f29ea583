using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// How a list of model objects is cut down before it is read one at a time:
    /// positions are spread evenly over the whole list.
    /// </summary>
    public static class ExecutionEvidenceSampling
    {
        /// <summary>At most <paramref name="max"/> positions of [0, total), spread over the list.</summary>
        public static IReadOnlyList<int> Spread(int total, int max)
        {
            if (total <= 0 || max <= 0) return Array.Empty<int>();
            // When everything fits, every position is returned in order, so short lists are read
            // in full.
            if (total <= max) return Enumerable.Range(0, total).ToList();
            List<int> indexes = new List<int>(max);
            // Position i is floor(i*total/max); total 10 and max 4 give 0, 2, 5, 7. The long
            // product keeps i*total from overflowing int.
            for (int i = 0; i < max; i++) indexes.Add((int)((long)i * total / max));
            return indexes;
        }
    }
}

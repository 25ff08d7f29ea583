using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// One-dimensional clustering of Z values. A portal frame's eaves and the plates
    /// welded on them are all "1200" yet end up 1199.7 / 1200.0 / 1200.4 because they
    /// were modelled by hand; 2 mm of tolerance absorbs that drift without merging
    /// storeys that genuinely differ.
    /// </summary>
    public sealed class LevelClusters
    {
        /// <summary>
        /// Values at most this far above a cluster's lowest value join that cluster. The span is
        /// measured from the first value, not chained, so 0, 1.5 and 3 give two clusters, [0..1.5]
        /// and [3].
        /// </summary>
        public const double MergeMm = 2;

        private readonly List<(double Min, double Max, double Representative)> _clusters
            = new List<(double, double, double)>();

        public LevelClusters(IEnumerable<double> values)
        {
            // NaN and infinities are dropped so they cannot form clusters or break the ordering.
            // Empty input gives zero clusters, and Snap then returns every z unchanged.
            var sorted = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v))
                               .OrderBy(v => v).ToList();
            int start = 0;
            while (start < sorted.Count)
            {
                int end = start;
                // Compares against sorted[start], not the previous value, so one cluster never
                // spans more than MergeMm.
                while (end + 1 < sorted.Count && sorted[end + 1] - sorted[start] <= MergeMm)
                    end++;
                // The middle value, not the mean: four plates at 2400.0..2402.0 all read
                // "2401" either way, but the median never drifts a plate off its storey.
                int count = end - start + 1;
                // Even counts average the two middle values: 2400.0, 2400.5, 2401.5, 2402.0 give
                // (2400.5 + 2401.5) / 2 = 2401.
                double rep = count % 2 == 1 ? sorted[start + count / 2] : (sorted[start + count / 2 - 1] + sorted[start + count / 2]) / 2;
                _clusters.Add((sorted[start], sorted[end], rep));
                start = end + 1;
            }
        }

        public int Count => _clusters.Count;

        /// <summary>The cluster's middle value, or <paramref name="z"/> itself when far from every cluster.</summary>
        public double Snap(double z)
        {
            // Clusters never overlap because each begins above the previous one's Max, so at most
            // one can match.
            foreach (var c in _clusters)
                if (z >= c.Min && z <= c.Max) return c.Representative;
            // A z in a gap between clusters, or outside all of them, comes back unchanged rather
            // than pulled to the nearest cluster.
            return z;
        }

        /// <summary>
        /// Clusters the top levels the graph builder reports for each member.
        /// </summary>
        public static LevelClusters OfBeamTops(IEnumerable<LearnPart> members)
            => new LevelClusters(members.SelectMany(StructureGraphBuilder.BeamTopValues));
    }
}

using System.Collections.Generic;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>One rod's geometry (mm) in the Tekla coordinate system.</summary>
    internal sealed record RodLine(int Id, double[] Start, double[] End, double Section);

    /// <summary>
    /// The rod lines a model holds, copied out once and indexed by a box grid.
    /// Each line's box is its bounds widened by the 230 mm acceptance reach
    /// (<see cref="Reach"/>).
    /// </summary>
    internal sealed class AuditRodIndex
    {
        public const double Reach = 230d;

        private readonly BoxIndex _index = new BoxIndex(2000);
        private readonly List<RodLine> _lines = new List<RodLine>();

        public int Count => _lines.Count;

        public void Add(RodLine line)
        {
            double[] start = line.Start, end = line.End;

            // Each box reaches Reach past the rod's bounds on every axis, so a bolt up to 230 mm
            // beyond an end still falls inside it; a rod from (0,0,0) to (1000,0,0) boxes
            // (-230,-230,-230)..(1230,230,230).
            _index.Add(_lines.Count,
                System.Math.Min(start[0], end[0]) - Reach, System.Math.Min(start[1], end[1]) - Reach,
                System.Math.Min(start[2], end[2]) - Reach, System.Math.Max(start[0], end[0]) + Reach,
                System.Math.Max(start[1], end[1]) + Reach, System.Math.Max(start[2], end[2]) + Reach);
            // The index stores the list position, not the rod Id, so the line must be appended
            // after Add reads _lines.Count; swapping the two lines would point the box at the next
            // rod.
            _lines.Add(line);
        }

        /// <summary>
        /// True when any STORED rod is end-fixed AT one of <paramref name="bolts"/>
        /// — the geometry test <see cref="RodEndFixing.Fixes"/> answers, asked of
        /// a stored line instead of a <c>ModelObject</c>. A rod's box is its
        /// bounds plus <see cref="Reach"/>, so only rods within that reach of a
        /// bolt are asked. <paramref name="hostId"/> is skipped (a rod never
        /// witnesses a fixing it owns).
        /// </summary>
        public bool FixedAt(System.Collections.Generic.IEnumerable<double[]> bolts, double hole, int hostId)
        {
            foreach (double[] bolt in bolts)
                foreach (int hit in _index.Near(bolt[0], bolt[1], bolt[2], 1d))
                {
                    RodLine rod = _lines[hit];
                    // A box hit only means the rod is close; the exact end-fixing test still
                    // decides, and the host rod is never counted.
                    if (rod.Id != hostId && RodEndFixing.Fixes(rod.Start, rod.End, rod.Section, bolt, hole))
                        return true;
                }

            // Also returned for an empty bolt list or an empty index.
            return false;
        }
    }
}

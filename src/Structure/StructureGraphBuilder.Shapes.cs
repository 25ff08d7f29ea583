/*
 * Indexes member axes in a uniform grid so nearby members can be found without comparing every
 * pair. The constructor reads each reference member once, drops repeats and members under 1.0
 * long, and records its id in every cell its line touches, widened by its reach plus 100.
 * CandidatePairs and Around then read only those cells. PointOf, DistanceTo and Closest work from
 * the stored axes. Ids, pairs and neighbours come back sorted by id, so callers see a stable
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Structure
{
    public static partial class StructureGraphBuilder
    {
        // --------------------------------------------------------------- grid

        private sealed class Shapes
        {
            // One member is asked about at many places, so its measurements are read once and kept.
            private readonly Dictionary<int, MemberAxes> _axes = new Dictionary<int, MemberAxes>();
            /// <summary>
            /// Maps a grid cell to the ids of members whose widened line touches it; one id can sit
            /// in many cells.
            /// </summary>
            private readonly Dictionary<(int, int, int), List<int>> _cells =
                new Dictionary<(int, int, int), List<int>>();

            public Shapes(JointScan scan, Dictionary<int, LearnPart> parts)
            {
                foreach (var source in ReferenceMembers(scan, parts))
                {
                    // A repeated id keeps its first axes and cells.
                    if (_axes.ContainsKey(source.Id)) continue;
                    var f = new MemberAxes(source);
                    if (f.Length < 1.0) continue;
                    // This is stored before Reach is called below, because Reach falls back to
                    // HangerPlaneMm for ids not yet in _axes.
                    _axes[source.Id] = f;
                    // The cells are grown by how far the member can reach from its own line.
                    foreach (var cell in CellsAlong(f, Reach(source.Id) + 100.0))
                    {
                        List<int> here;
                        if (!_cells.TryGetValue(cell, out here)) _cells[cell] = here = new List<int>();
                        here.Add(source.Id);
                    }
                }
            }

            public IEnumerable<int> Ids => _axes.Keys.OrderBy(i => i);

            public bool TryGet(int id, out MemberAxes f) => _axes.TryGetValue(id, out f);

            public double Slack(int id) => 2.0;

            /// <summary>
            /// Half the larger section size times Slack, so with Slack 2 a 300 by 150 section
            /// reaches 300 and is indexed 400 wide; unknown ids get HangerPlaneMm.
            /// </summary>
            public double Reach(int id)
            {
                MemberAxes f;
                if (!_axes.TryGetValue(id, out f)) return HangerPlaneMm;
                return Math.Max(f.H, f.B) / 2.0 * Slack(id);
            }

            // How far a part reaches along a direction from its own axis, across its section.
            public static double Extent(MemberAxes f, Vec3 n)
                => Math.Abs(n.Dot(f.Up)) * f.H / 2.0 + Math.Abs(n.Dot(f.Side)) * f.B / 2.0;

            /// <summary>
            /// Projects p onto the axis and clamps that distance to 0..Length, so points beyond
            /// either end snap to that end.
            /// </summary>
            public static Vec3 Closest(MemberAxes f, Vec3 p)
                => f.Origin + f.Along * Clamp((p - f.Origin).Dot(f.Along), 0, f.Length);

            public double DistanceTo(int id, Vec3 p)
            {
                // An unknown id reports MaxValue so it never counts as near.
                if (!_axes.TryGetValue(id, out var f)) return double.MaxValue;
                return (Closest(f, p) - p).Length;
            }

            public IEnumerable<(int, int)> CandidatePairs()
            {
                var pairs = new HashSet<(int, int)>();
                // Two members become a pair only if they share a cell; the set drops pairs found
                // again in other cells.
                foreach (var here in _cells.Values.Where(b => b.Count > 1))
                    for (int i = 0; i < here.Count; i++)
                        for (int j = i + 1; j < here.Count; j++)
                            if (here[i] != here[j]) pairs.Add(Pair(here[i], here[j]));
                return pairs.OrderBy(p => p.Item1).ThenBy(p => p.Item2);
            }

            // Every member recorded in the point's cell or one of its neighbours.
            public IEnumerable<int> Around(Vec3 p)
            {
                var (cx, cy, cz) = CellOf(p);
                var ids = new HashSet<int>();
                // Searching the 3x3x3 block catches members recorded just over a cell boundary
                // from p.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                            if (_cells.TryGetValue((cx + dx, cy + dy, cz + dz), out var here))
                                ids.UnionWith(here);
                return ids.OrderBy(i => i);
            }

            public Vec3? PointOf(ScanJoint j)
            {
                // An explicit three-component point wins over anything derived from the axes.
                if (j.Point != null && j.Point.Length == 3) return JointGeometry.V(j.Point);
                int other = j.SecondaryId ?? 0;
                // With no secondary member the joint sits at the primary's named end, or has no
                // point if the primary is not indexed.
                if (!j.SecondaryId.HasValue)
                    if (_axes.TryGetValue(j.PrimaryId, out var a)) return a.EndPoint(j.End);
                    else return null;
                if (!_axes.TryGetValue(other, out var b)) return null;
                var p = b.EndPoint(j.End);
                // An end-to-end joint lies between the two end points, so the gap is split between them.
                return j.Kind == "endToEnd" && _axes.TryGetValue(j.PrimaryId, out var a2)
                    ? (p + a2.EndPoint(j.PrimaryEnd ?? "end")) * 0.5 : p;
            }

            /// <summary>
            /// Floor rather than truncation keeps negative coordinates in their own cells, so half
            /// a cell below zero maps to cell -1, not 0.
            /// </summary>
            private static (int, int, int) CellOf(Vec3 p) => (
                (int)Math.Floor(p.X / IndexCell), (int)Math.Floor(p.Y / IndexCell), (int)Math.Floor(p.Z / IndexCell));

            // Every cell the member's own line touches, in segments so a long diagonal is not
            // smeared across the whole of its bounding box.
            private static HashSet<(int, int, int)> CellsAlong(MemberAxes f, double grow)
            {
                var cells = new HashSet<(int, int, int)>();
                int steps = Math.Max(1, (int)Math.Ceiling(f.Length / IndexCell));
                // Each step covers about one cell of length, and each segment's box is widened by
                // grow on every axis before being turned into cells.
                for (int s = 0; s < steps && s < 500; s++)
                {
                    var a = f.Origin + f.Along * (f.Length * s / steps);
                    var b = f.Origin + f.Along * (f.Length * (s + 1) / steps);
                    var lo = CellOf(new Vec3(Math.Min(a.X, b.X) - grow, Math.Min(a.Y, b.Y) - grow, Math.Min(a.Z, b.Z) - grow));
                    var hi = CellOf(new Vec3(Math.Max(a.X, b.X) + grow, Math.Max(a.Y, b.Y) + grow, Math.Max(a.Z, b.Z) + grow));
                    for (int x = lo.Item1; x <= hi.Item1; x++)
                        for (int y = lo.Item2; y <= hi.Item2; y++)
                            for (int z = lo.Item3; z <= hi.Item3; z++) cells.Add((x, y, z));
                }
                return cells;
            }
        }
    }
}

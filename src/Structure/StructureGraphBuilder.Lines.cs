using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Structure
{
    public static partial class StructureGraphBuilder
    {
        /// <summary>Members this many degrees or less apart in plan run the same way; a fly brace may be
        /// this far off a beam's line.</summary>
        private const double BeamSkewMax = 5.0;

        /// <summary>Whether a joint names a part of the set on either side.</summary>
        private static bool AcrossLeftOut(ScanJoint j, ICollection<int> set)
            => set.Contains(j.PrimaryId) || (j.SecondaryId is int s && set.Contains(s));

        /// <summary>A member whose ends lie within <see cref="RiseMinMm"/> of one height.</summary>
        private static bool IsHorizontal(StructureNode n)
            => n.Start is { Length: 3 } && n.End is { Length: 3 } && Math.Abs(n.End[2] - n.Start[2]) < RiseMinMm;

        /// <summary>Whether a supporting member runs along the member's own plan direction; a member
        /// with no plan direction is in line with nothing.</summary>
        private static bool InSameLine(double? own, StructureNode other)
            => own is double a && DirectionAngle(other.PlanDirection) is double b && AngleBetween(a, b) <= BeamSkewMax;

        /// <summary>Adds a grid family's direction, from its normal, unless one within a degree is there.</summary>
        private static void AddGridDirection(List<(string, double)> list, double nx, double ny)
        {
            string name = DirectionName(nx, ny);
            double angle = DirectionAngle(name) ?? 0d;
            if (list.Any(d => AngleBetween(d.Item2, angle) < 1.0)) return;
            list.Add((name, angle));
        }

        /// <summary>A horizontal member at least <see cref="PlanDiagonalMinDegrees"/> off every grid
        /// direction and off its square.</summary>
        private static bool IsPlanDiagonal(StructureNode n, IReadOnlyList<(string, double)> directions)
        {
            if (!IsHorizontal(n) || !(DirectionAngle(n.PlanDirection) is double own)) return false;
            return directions.All(d => { var a = AngleBetween(own, d.Item2); return Math.Min(a, 90d - a) >= PlanDiagonalMinDegrees; });
        }

        /// <summary>Whether the edge is a crossing of the member with another plan diagonal.</summary>
        private static bool CrossesDiagonal(StructureEdge e, StructureNode n, Dictionary<int, StructureNode> diagonals)
        {
            int other = e.Source == n.Id ? e.Target : e.Source;
            return other != n.Id && diagonals.ContainsKey(other) && (e.Kind == "crossing" || e.Type == "crossing");
        }

        /// <summary>Whether a column stands on the member's plan line (start dxs, dys, direction ux, uy,
        /// squared plan length span) within its height range.</summary>
        private static bool IsColinear(StructureNode c, double ux, double uy, double dxs, double dys, double span, double zLo, double zHi)
        {
            if (c.Start is not { Length: 3 } || c.End is not { Length: 3 }) return false;
            double rx = (c.Start[0] + c.End[0]) / 2 - dxs, ry = (c.Start[1] + c.End[1]) / 2 - dys;
            double along = rx * ux + ry * uy, off = Math.Abs(rx * uy - ry * ux);
            double cLo = Math.Min(c.Start[2], c.End[2]), cHi = Math.Max(c.Start[2], c.End[2]);
            return along >= -SupportMerge && along * along <= span + 2 * SupportMerge * Math.Sqrt(span) + SupportMerge * SupportMerge
                && off <= SupportMerge && cHi >= zLo && cLo <= zHi;
        }

        /// <summary>The plan angle between two members, 0 to 90 degrees; null when either has no plan direction.</summary>
        private static double? PlanAngleBetween(StructureNode a, StructureNode b)
            => DirectionAngle(a.PlanDirection) is double x && DirectionAngle(b.PlanDirection) is double y ? AngleBetween(x, y) : (double?)null;

        /// <summary>A beam whose name, description or assembly mark says crane.</summary>
        private static bool IsCraneNamed(StructureNode n) => CraneSignals.HasCraneWord(n.Name, n.Description, n.AssemblyMark);

        /// <summary>Whether the edge carries something on the beam's top: another member bearing on it
        /// from above.</summary>
        private static bool TopContact(LearnPart p, StructureNode n, StructureEdge e, Dictionary<int, LearnPart> parts)
        {
            if (e.Relation != "bearsOn" || e.Target != n.Id || e.Source == 0 || e.Source == n.Id) return false;
            if (n.Start is not { Length: 3 } || n.End is not { Length: 3 } || e.Point is not { Length: 3 }) return false;
            double top = n.TopZ ?? Math.Max(n.Start[2], n.End[2]) + (p?.Height ?? 0) / 2;
            return e.Point[2] >= top - (p?.Height ?? 0) / 2 - ContactTolerance;
        }

        /// <summary>Two members running the same way in plan.</summary>
        private static bool SameLine(StructureNode a, StructureNode b)
            => a.PlanDirection != null && string.Equals(a.PlanDirection, b.PlanDirection, StringComparison.Ordinal);

        /// <summary>Whether the beam bears on at least two columns that each carry a beam running square to it.</summary>
        private static bool RunsBetweenPerpendicularFrames(StructureGraph graph, StructureNode n)
        {
            if (!graph.EdgesOf.TryGetValue(n.Id, out var edges)) return false;
            int frames = 0;
            foreach (var cid in edges.Select(e => e.Source == n.Id ? e.Target : e.Source).Distinct())
            {
                if (!graph.Nodes.TryGetValue(cid, out var column) || column.BaseRole != "column") continue;
                if (!graph.EdgesOf.TryGetValue(cid, out var around)) continue;
                bool square = around.Select(e => e.Source == cid ? e.Target : e.Source).Distinct()
                    .Any(id => id != n.Id && graph.Nodes.TryGetValue(id, out var o) && o.BaseRole == "beam"
                               && PlanAngleBetween(n, o) is double a && a >= 90 - BeamSkewMax - 2);
                if (square) frames++;
            }
            return frames >= 2;
        }

        /// <summary>Whether a point lies at one of the member's ends, within <see cref="CrossingAwayFromEnds"/>.</summary>
        private static bool OnMember(StructureNode m, double[] point)
            => point is { Length: 3 } && new[] { EndPoint(m, "start"), EndPoint(m, "end") }.Any(e => Distance(e, point) <= CrossingAwayFromEnds);

        /// <summary>A part's unit working-line direction, or null without both ends.</summary>
        private static double[] WorkingLineDirection(LearnPart p)
        {
            if (p?.Start is not { Length: 3 } s || p.End is not { Length: 3 } e) return null;
            double length = Distance(s, e);
            return length < 1e-9 ? null : new[] { (e[0] - s[0]) / length, (e[1] - s[1]) / length, (e[2] - s[2]) / length };
        }

        /// <summary>How far back from the member's free end, along its axis, the support's edge lies.</summary>
        private static double LoadPath(StructureEdge edge, StructureNode other, double[] start, double[] axis, double length, string freeEnd)
        {
            var p = edge.Point is { Length: 3 } ? edge.Point : EndPoint(other, "start");
            double t = ((p[0] - start[0]) * axis[0] + (p[1] - start[1]) * axis[1] + (p[2] - start[2]) * axis[2]) / length;
            return freeEnd == "start" ? t : length - t;
        }

        /// <summary>A free end read by the scan.</summary>
        private static bool IsPlateAt(ScanJoint j) => j.Kind == "free";

        /// <summary>Whether a node point of the member lies a little inside the end at station: the end
        /// projects up to <see cref="OverhangMax"/> past it.</summary>
        private static bool Overhangs(MemberAxes axes, double station, Vec3 point)
        {
            double d = Math.Abs(axes.ToFrame(point).Item1 - station);
            return d > TouchTolerance && d <= OverhangMax;
        }

        /// <summary>A short member (a stub or bracket, no longer than <see cref="NodeRadius"/>) that a
        /// local link may step through.</summary>
        private static bool ProjectsPast(Shapes shapes, Dictionary<int, LearnPart> parts, int id)
            => shapes.TryGet(id, out var axes) ? axes.Length <= NodeRadius
               : parts.TryGetValue(id, out var p) && (p.Length ?? double.MaxValue) <= NodeRadius;

        /// <summary>A member the scan left out.</summary>
        private static bool Omitted(JointScan scan, Dictionary<int, LearnPart> parts, int id)
            => !scan.MemberIds.Contains(id) || !parts.ContainsKey(id);

        /// <summary>Asks the scope probe whether a part outside the scope touches the point; calls
        /// <paramref name="found"/> (the other part's id when known, and the point) when one does.
        /// Returns 1 when the probe could not tell (its budget spent or its query failed), else 0.</summary>
        private static int QueryOutsideScope(Func<double[], double, bool?> probe, double x, double y, double z, double halfSection,
            Action<int?, double[]> found)
        {
            var at = new[] { x, y, z };
            var touching = probe(at, halfSection);
            if (touching == null) return 1;
            if (touching.Value) found(null, at);
            return 0;
        }

        /// <summary>Marks the edges of corner joints (two members meeting end to end at an angle): there
        /// one member is carried at the corner, not supported by the other.</summary>
        private static void CarryAtCorners(StructureGraph graph, Links links)
        {
            foreach (var e in graph.Edges.Where(e => e.Type == "corner" && e.SecondaryId.HasValue))
                e.CarriedAtCorner = true;
        }

        private sealed partial class Links
        {
            /// <summary>The other members joined to a member's end near a point, but <paramref name="other"/>.</summary>
            public List<int> JointsOf(int member, string end, Vec3 point, int other)
                => TouchingParts(member).Where(x => x != member && x != other && IsMember(x)
                                                    && JoinedAt(member, x, JointGeometry.A(point), JoinerReach)).Distinct().ToList();
        }
    }
}

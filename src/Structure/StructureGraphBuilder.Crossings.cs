using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Finds the joints between members from their walked axes and drops the ones whose
    /// steel solids are clearly apart with nothing joining them.
    /// </summary>
    public static partial class StructureGraphBuilder
    {
        /// <summary>
        /// The crossing joint of two members that are not parallel: the nearest points of their
        /// working lines must lie within both members (allowing for each member's extent along the
        /// other), and the gap between them must fit within both outlines plus 50 mm. A member
        /// that sits on top of the other rests on it and is the secondary; otherwise the more
        /// important member is the primary.
        /// </summary>
        private static ScanJoint Cross(Shapes shapes, Dictionary<int, LearnPart> parts, int a, int b)
        {
            MemberAxes A, B;
            if (!shapes.TryGet(a, out A) || !shapes.TryGet(b, out B) || Math.Abs(A.Along.Dot(B.Along)) >= CosParallel)
                return null;

            // Each member is tried as A1 in turn, and the first order that passes every test gives
            // the joint; if neither passes, there is no crossing.
            foreach (var (A1, B1) in new[] { (A, B), (B, A) })
            {
                var O = A1.Origin - B1.Origin;
                var p = A1.Along.Dot(B1.Along);
                var p1 = A1.Along.Dot(O);
                var p2 = B1.Along.Dot(O);
                var d = 1.0 - p * p;
                // s and u are the parameters of the nearest points on A1's and B1's lines, from
                // the closest-approach formulas; d is never zero here because near-parallel pairs
                // were rejected above.
                double s = (p * p2 - p1) / d, u = (p2 - p * p1) / d;
                var e1 = Shapes.Extent(B1, A1.Along);
                var e2 = Shapes.Extent(A1, B1.Along);
                // The point on A1 must sit at least B1's extent inside A1's ends, while the point
                // on B1 may overrun its ends by A1's extent, so a member ending against the
                // other's side still counts.
                if (s < e1 || s > A1.Length - e1 || u < -e2 || u > B1.Length + e2)
                    continue;
                var qB = B1.Origin + B1.Along * Clamp(u, 0, B1.Length);
                // qA is recomputed by projecting the clamped qB back onto A1, so both points lie
                // on the actual members rather than their infinite lines.
                var qA = A1.Origin + A1.Along * Clamp((qB - A1.Origin).Dot(A1.Along), 0, A1.Length);
                var sep = qA - qB;
                var gap = sep.Length;
                // Below 1 mm the lines meet and the separation has no usable direction, so the
                // common perpendicular of the two lines is used instead.
                var normal = gap > 1.0 ? sep * (1.0 / gap) : A1.Along.Cross(B1.Along).Normalized();
                // A normal running more than 60 degrees along B1 means the meeting is near B1's
                // end rather than across it, which this kind of joint does not cover.
                if (Math.Abs(normal.Dot(B1.Along)) > 0.5)
                    continue;
                // judge the gap by each member's own outline as well as its lines, or leave it out
                int r1 = A1.Member.Id, r2 = B1.Member.Id;
                // Example: extents of 150 and 100 with slack 1 allow a gap of up to 300 mm.
                if (gap > Shapes.Extent(A1, normal) * shapes.Slack(r1) + Shapes.Extent(B1, normal) * shapes.Slack(r2) + 50.0)
                    continue;
                // a member resting on top of the other - a girder on a column head - is the secondary
                bool restsOn = gap > 1.0 && gap >= 0.5 * (Shapes.Extent(A1, normal) + Shapes.Extent(B1, normal));
                int? upper = null;
                // A mostly vertical normal decides by height alone; otherwise each member's up
                // direction is tried, and the member found on top becomes the secondary.
                if (restsOn && Math.Abs(normal.Z) >= 0.7) upper = qA.Z > qB.Z ? r1 : r2;
                else if (restsOn && OnTopOf(B1, normal) is { } oa) upper = oa ? r1 : r2;
                else if (restsOn && OnTopOf(A1, normal * -1) is { } ob) upper = ob ? r2 : r1;
                int primary, secondary;
                if (upper.HasValue) { primary = upper == r1 ? r2 : r1; secondary = primary == r1 ? r2 : r1; }
                else if (MoreImportant(parts, r1, r2)) { primary = r1; secondary = r2; }
                else { primary = r2; secondary = r1; }
                var mid = (qA + qB) * 0.5;
                shapes.TryGet(secondary, out var sg);
                // The secondary's end nearer the joint point is recorded, and a tie goes to
                // "start".
                var byEnd = (sg.EndPoint("start") - mid).Length <= (sg.EndPoint("end") - mid).Length ? "start" : "end";
                return new ScanJoint { Kind = "crossing", PrimaryId = primary, SecondaryId = secondary,
                    End = byEnd, Point = JointGeometry.A(mid), Type = upper.HasValue ? "resting on" : "crossing",
                    GroupKey = GroupKey("crossing", parts, primary, secondary) };
            }
            return null;
        }

        /// <summary>
        /// Drops the joints between two steel parts whose solids are more than ten millimetres
        /// apart where they meet, with nothing joining them there or within a metre, counts them
        /// on the scan and takes the member ends they leave behind as free ends, once per end.
        /// </summary>
        private static void SetApartPairs(JointScan scan, Shapes shapes, Links links, Dictionary<int, LearnPart> parts, List<string> notes)
        {
            var apart = new HashSet<ScanJoint>();
            var side = new HashSet<ScanJoint>();
            foreach (var joint in scan.Joints.Where(j => j.SecondaryId.HasValue && j.Kind != "component"))
            {
                int primaryId = joint.PrimaryId, secondaryId = joint.SecondaryId.Value;
                if (!parts.TryGetValue(primaryId, out var primary) || !parts.TryGetValue(secondaryId, out var secondary)
                    || MaterialKinds.IsNonSteel(primary) || MaterialKinds.IsNonSteel(secondary))
                    continue;
                if (!(shapes.PointOf(joint) is { } pt))
                    continue;
                var at = JointGeometry.A(pt);
                if (!(ClearGap(primary, secondary, at, EndAxesOf(joint, primary, secondary)) is { } gap))
                    continue;
                if (links.AnyJoin(primaryId, secondaryId, at)
                    || links.LinkedLocally(primaryId, secondaryId, at, id => shapes.DistanceTo(id, pt) <= 1000.0))
                    continue;
                // Candidates are only collected while looping; scan.Joints is changed after the
                // loop ends.
                apart.Add(joint);
                if (gap.Side)
                    side.Add(joint);
            }

            // The count is set even when it is zero, so a later scan never keeps a stale value.
            scan.ApartPairs = apart.Count;
            if (apart.Count == 0)
                return;

            scan.Joints.RemoveAll(apart.Contains);
            // Ends still held by the joints that remain are taken first, so a dropped joint frees
            // an end only when nothing else occupies it.
            var taken = new HashSet<(int, string)>(scan.Joints.SelectMany(j => EndsOf(j)));
            int freed = 0;
            // Ordered by ids and end so the free ends are added in the same order on every run.
            foreach (var joint in apart.OrderBy(j => j.PrimaryId).ThenBy(j => j.SecondaryId.GetValueOrDefault()).ThenBy(j => j.End, StringComparer.Ordinal))
            {
                foreach (var (id, end) in EndsOf(joint))
                {
                    // The set keeps an end that two dropped joints share from being freed twice.
                    if (!taken.Add((id, end)) || !parts.TryGetValue(id, out var part))
                        continue;
                    scan.Joints.Add(new ScanJoint
                    {
                        Kind = "free",
                        PrimaryId = id,
                        End = end,
                        GroupKey = string.Join("|", new[] { "free", DesignRules.RoleOf(part), DesignRules.Squash(part.Profile).ToUpperInvariant(), "end" })
                    });
                    freed++;
                }
            }

            var inv = CultureInfo.InvariantCulture;
            int crossings = apart.Count(j => j.Kind == "crossing" && !side.Contains(j));
            // The three counts split apart exactly: side-by-side joints, non-side crossings, and
            // the remainder, which are joints at a member end.
            int atEnd = apart.Count - side.Count - crossings;
            // Gives at most three examples, one per member pair, with the secondary id listed
            // first.
            var examples = apart.OrderBy(j => j.SecondaryId.GetValueOrDefault()).ThenBy(j => j.PrimaryId)
                .GroupBy(j => Pair(j.PrimaryId, j.SecondaryId.GetValueOrDefault()))
                .Select(g => g.First())
                .Take(3)
                .Select(j => j.SecondaryId.GetValueOrDefault().ToString(inv) + " and " + j.PrimaryId.ToString(inv));
            notes.Add(apart.Count.ToString(inv) + " pair(s) of members whose solids are more than " + 10.0.ToString(inv) + " mm apart "
                + (side.Count > 0 ? "vertically or side by side" : "vertically")
                + " where they meet, with nothing joining them, were not taken as joints ("
                + crossings.ToString(inv) + " crossing or resting on, " + atEnd.ToString(inv) + " at a member end"
                + (side.Count > 0 ? ", " + side.Count.ToString(inv) + " side by side" : string.Empty)
                + (freed > 0 ? "; " + freed.ToString(inv) + " member end(s) were then looked at as free ends" : string.Empty)
                + "; e.g. ids " + string.Join(", ", examples) + ").");
        }

        /// <summary>The member ends a joint occupies: a free end's own, or the secondary's end (and for an end-to-end joint the primary's too); crossings and components occupy none.</summary>
        private static IEnumerable<(int, string)> EndsOf(ScanJoint j)
        {
            if (j.Kind == "free")
            {
                yield return (j.PrimaryId, j.End);
                yield break;
            }
            if (j.Kind == "crossing" || j.Kind == "component" || !(j.SecondaryId is { } secondary))
                yield break;
            yield return (secondary, j.End);
            if (j.Kind == "endToEnd")
                yield return (j.PrimaryId, j.PrimaryEnd ?? "end");
        }

        internal static double? VerticalClearGap(LearnPart a, LearnPart b, double[] at)
        {
            if (VerticalExtent(a, at) is not (var aTop, var aBottom) || VerticalExtent(b, at) is not (var bTop, var bBottom))
                return null;
            // A positive value is the clear space between the lower part's top and the upper
            // part's bottom, whichever part is higher; a negative value means they overlap in
            // height.
            return Math.Max(aBottom - bTop, bBottom - aTop);
        }

        /// <summary>The gap between two parts where they meet when it is more than ten millimetres: the vertical gap unless the side gap is wider, else the side gap, and null when neither is.</summary>
        internal static (double Gap, bool Side)? ClearGap(LearnPart a, LearnPart b, double[] at, IReadOnlyList<double[]> endAxes)
        {
            var vertical = VerticalClearGap(a, b, at);
            var side = SideClearGap(a.PlanBox, b.PlanBox, endAxes);
            // The vertical gap wins unless the side gap is both over the limit and wider.
            if (vertical is > 10.0 && !(side is > 10.0 && side > vertical)) return (vertical.Value, false);
            if (side is > 10.0) return (side.Value, true);
            return null;
        }

        /// <summary>The widest gap between two plan boxes along the plan axes that no end's own direction runs along.</summary>
        internal static double? SideClearGap(double[] a, double[] b, IReadOnlyList<double[]> endAxes)
        {
            if (a == null || a.Length != 4 || b == null || b.Length != 4) return null;
            double? widest = null;
            // a member's outline overlaps another's along the direction it runs, so only the
            // directions the ends' own lengths say nothing about are measured
            for (int axis = 0; axis < 2; axis++)
            {
                // When both plan axes are skipped, the result is null and no side gap is found.
                if (endAxes != null && endAxes.Any(u => AlongAxis(u, axis))) continue;
                // Plan boxes are laid out as minX, minY, maxX, maxY, so axis and axis + 2 give the
                // low and high bounds.
                var gap = Math.Max(a[axis] - b[axis + 2], b[axis] - a[axis + 2]);
                widest = widest is { } w ? Math.Max(w, gap) : gap;
            }
            return widest;
        }

        /// <summary>A part's plan box from its bounds, or null when the bounds are missing, not finite, empty, or do not hold both ends of its working line within its section's diagonal plus 100 mm.</summary>
        internal static double[] PlanBoxOf(LearnPart p, double? minX, double? minY, double? maxX, double? maxY)
        {
            if (minX is not { } x0 || minY is not { } y0 || maxX is not { } x1 || maxY is not { } y1
                || p.Start is not { Length: 3 } start || p.End is not { Length: 3 } end)
                return null;
            // A box whose width plus depth is under 1 mm counts as empty.
            if (new[] { x0, y0, x1, y1 }.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || x1 < x0 || y1 < y0 || x1 - x0 + (y1 - y0) < 1.0)
                return null;
            double height = p.Height.GetValueOrDefault(), width = p.Width.GetValueOrDefault();
            // Example: a 300 x 200 section gives a reach of about 360.6 + 100 = 460.6 mm.
            double reach = Math.Sqrt(height * height + width * width) + 100.0;
            foreach (var point in new[] { start, end })
            {
                if (point[0] < x0 - reach || point[0] > x1 + reach || point[1] < y0 - reach || point[1] > y1 + reach)
                    return null;
            }
            return new[] { x0, y0, x1, y1 };
        }

        private static bool AlongAxis(double[] u, int axis)
        {
            if (u == null || u.Length != 3) return false;
            double length = Math.Sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
            // More than half of the direction lies on this axis, which means it is within 60
            // degrees of it.
            return length > 1e-9 && Math.Abs(u[axis]) / length > 0.5;
        }

        private static IReadOnlyList<double[]> EndAxesOf(ScanJoint j, LearnPart primary, LearnPart secondary)
        {
            var axes = new List<double[]>();
            if (j.Kind == "crossing" || j.Kind == "component")
                return axes;
            if (WorkingLineDirection(secondary) is { } secondaryAxis)
                axes.Add(secondaryAxis);
            if (j.Kind == "endToEnd" && WorkingLineDirection(primary) is { } primaryAxis)
                axes.Add(primaryAxis);
            return axes;
        }

        /// <summary>A part's top and bottom at the point nearest the given one along its working line, for parts no steeper than 60 degrees; bowed parts are handed to BowedExtent.</summary>
        private static (double, double)? VerticalExtent(LearnPart p, double[] at)
        {
            if (at is not { Length: 3 } || TopRise(p) is not { } rise || p.Start is not { Length: 3 } s || p.End is not { Length: 3 } e)
                return null;
            double height = p.Height.GetValueOrDefault(), width = p.Width.GetValueOrDefault();
            if (height <= 0 && width <= 0)
                return null;
            double dx = e[0] - s[0], dy = e[1] - s[1], dz = e[2] - s[2];
            double length2 = dx * dx + dy * dy + dz * dz;
            if (length2 < 1.0)
                return null;
            double flat = Math.Sqrt(dx * dx + dy * dy) / Math.Sqrt(length2);
            // cos 60 degrees is 0.5, so any part whose plan share of length is below half is too
            // steep.
            if (flat < Math.Cos(Math.PI / 3))
                return null;
            double t = Clamp(((at[0] - s[0]) * dx + (at[1] - s[1]) * dy + (at[2] - s[2]) * dz) / length2, 0, 1);
            double top = s[2] + t * dz + rise;
            double diagonal = Math.Sqrt(height * height + width * width);
            // Dividing by flat deepens the section's diagonal as the slope steepens. Example: flat
            // 0.5 doubles it.
            double bottom = top - diagonal / flat;
            double length = Math.Sqrt(length2);
            var bow = BowOf(p, length);
            // A part that has no bow on either side and no straight excess above 1 mm keeps its
            // plain top and bottom.
            if (bow is { } b && b.Item1 <= 0 && b.Item2 <= 0 && !(StraightExcess(p) > 1.0))
                return (top, bottom);
            return BowedExtent(p, bow, top, bottom, rise, t, length, Math.Acos(Math.Min(1.0, flat)), diagonal);
        }

        /// <summary>Whether the other member lies above (true) or below (false) the given one along its up direction, or null when that member is not upright enough or the direction is not clearly along its up.</summary>
        private static bool? OnTopOf(MemberAxes lower, Vec3 fromLower)
        {
            if (lower.Up.Z < 0.3)
                return null;
            double along = fromLower.Dot(lower.Up);
            // Written as a negated test so that a NaN direction also returns null.
            if (!(Math.Abs(along) >= 0.85))
                return null;
            return along > 0;
        }
    }
}

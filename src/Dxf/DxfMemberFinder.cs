/*
 * Turns DXF line segments into structural members by pairing parallel lines that lie a section
 * width apart. Each segment becomes a run: a unit direction, a signed offset of its line from the
 * origin along the left normal, and an interval along the direction. Collinear runs on the same
 * layer are merged first. Widths come from the caller or, when none are given, from a histogram of
 * gaps between well-overlapping parallel runs. Pairs are then matched greedily by overlap so each
 * run joins at most one member, and runs left over are reported as unpaired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Dxf
{
    /// <summary>
    /// Pairs roughly-parallel line runs whose separation matches a section width into members.
    /// </summary>
    internal static class DxfMemberFinder
    {
        /// <summary>
        /// Limit on the absolute cross product of two unit directions, which is the sine of the
        /// angle between them (roughly half a degree).
        /// </summary>
        private const double ParallelSin = 0.0087;
        /// <summary>
        /// Segments beyond this count are ignored, and SegmentsCapped reports when more were
        /// supplied.
        /// </summary>
        private const int MaxSegments = 5000;

        public static Result Find(IReadOnlyList<DxfSegment> segments, IReadOnlyList<double> widths, double minLength, double mergeGap)
        {
            bool capped = segments.Count > MaxSegments;
            // The 1e-09 floor on minLength also drops zero-length segments, which BuildRuns would
            // otherwise divide by.
            List<Run> runs = BuildRuns(
                segments.Take(MaxSegments)
                    .Where(s => (s.B - s.A).Length >= Math.Max(1e-09, minLength))
                    .ToList(),
                mergeGap);

            var detected = new List<double>();
            // Detect fills detected, which is returned as DetectedWidths; when the caller supplies
            // widths it stays empty and those widths are used as given.
            List<double> candidates = widths != null && widths.Count > 0 ? widths.ToList() : Detect(runs, detected);

            var pairs = new List<(int First, int Second, double Width, double Overlap)>();
            for (int i = 0; i < runs.Count; i++)
            {
                for (int j = i + 1; j < runs.Count; j++)
                {
                    Run a = runs[i];
                    Run b = runs[j];
                    if (!Parallel(a, b))
                        continue;

                    double gap = Math.Abs(Gap(a, b));
                    // With no candidates FirstOrDefault yields 0, so the next check relies on the
                    // count test to reject every pair.
                    double width = candidates.OrderBy(w => Math.Abs(w - gap)).FirstOrDefault();
                    // For example, width 200 has tolerance 4, so gaps from 196 to 204 qualify.
                    if (candidates.Count == 0 || Math.Abs(width - gap) > Tolerance(width))
                        continue;

                    // Length shared by a's interval and b's interval projected onto a's direction;
                    // the value is negative when the two do not meet.
                    double overlap = Math.Min(a.Hi, Math.Max(Project(b, a, b.Lo), Project(b, a, b.Hi))) - Math.Max(a.Lo, Math.Min(Project(b, a, b.Lo), Project(b, a, b.Hi)));
                    // Overlap must reach both the width and a quarter of the shorter run, so short
                    // stubs beside long lines are not paired.
                    if (overlap < Math.Max(width, Math.Min(a.Length, b.Length) * 0.25))
                        continue;

                    pairs.Add((i, j, width, overlap));
                }
            }

            var used = new bool[runs.Count];
            var members = new List<DxfMemberDto>();
            // Largest overlaps are taken first and the used flags stop a run from joining a second
            // member.
            foreach (var pair in pairs.OrderByDescending(x => x.Overlap))
            {
                if (used[pair.First] || used[pair.Second])
                    continue;
                used[pair.First] = used[pair.Second] = true;
                members.Add(Member(runs[pair.First], runs[pair.Second], pair.Width));
            }

            var unpaired = new List<DxfUnpairedDto>();
            for (int i = 0; i < runs.Count; i++)
            {
                if (used[i])
                    continue;
                Run run = runs[i];
                DxfVec start = Point(run, run.Lo);
                DxfVec end = Point(run, run.Hi);
                unpaired.Add(new DxfUnpairedDto(
                    new DxfXYDto(Round(start.X), Round(start.Y)),
                    new DxfXYDto(Round(end.X), Round(end.Y)),
                    Round(run.Length),
                    run.Layer,
                    run.Ids));
            }

            // Member builds every member with index 0; the final Index is assigned only after
            // sorting by start Y then X.
            members = members.OrderBy(m => m.Start.Y).ThenBy(m => m.Start.X).ToList();
            for (int i = 0; i < members.Count; i++)
                members[i] = members[i] with { Index = i };

            return new Result(
                members,
                unpaired.OrderByDescending(u => u.Length).ToList(),
                detected,
                segments.Count,
                capped);
        }

        private static double Tolerance(double width)
        {
            // A floor of 0.5 covers narrow widths and 2% applies above 25: width 10 gives 0.5,
            // width 300 gives 6.
            return Math.Max(0.5, 0.02 * width);
        }

        private static double Round(double v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        private static bool Parallel(Run a, Run b)
        {
            return Math.Abs(DxfVec.Cross(a.Dir, b.Dir)) <= ParallelSin;
        }

        private static double Gap(Run a, Run b)
        {
            // Signed distance of b's midpoint from a's line along a's normal; callers take
            // Math.Abs when only the separation matters.
            return DxfVec.Dot(Point(b, (b.Lo + b.Hi) / 2d), a.Normal) - a.Offset;
        }

        private static double Project(Run b, Run a, double t)
        {
            // Converts the point at parameter t along b into a's parameter, so b's extent can be
            // compared with a's Lo and Hi.
            return DxfVec.Dot(b.Dir * t + b.Normal * b.Offset, a.Dir);
        }

        private static DxfVec Point(Run r, double t)
        {
            return r.Dir * t + r.Normal * r.Offset;
        }

        private static List<Run> BuildRuns(List<DxfSegment> segments, double mergeGap)
        {
            var runs = new List<Run>();
            foreach (DxfSegment segment in segments)
            {
                DxfVec delta = segment.B - segment.A;
                double length = delta.Length;
                DxfVec dir = delta * (1d / length);
                // Makes X positive, or Y positive on vertical lines, so segments drawn in opposite
                // directions on one line share a direction and every angle falls between minus and
                // plus half pi.
                if (dir.X < -1e-12 || (Math.Abs(dir.X) <= 1e-12 && dir.Y < 0d))
                    dir *= -1d;

                var normal = new DxfVec(-dir.Y, dir.X);
                // Offset is the signed distance of the line from the origin, and ta and tb place
                // the endpoints along dir; together they let Point rebuild either end.
                double offset = DxfVec.Dot(segment.A, normal);
                double ta = DxfVec.Dot(segment.A, dir);
                double tb = DxfVec.Dot(segment.B, dir);
                runs.Add(new Run
                {
                    Dir = dir,
                    Offset = offset,
                    Lo = Math.Min(ta, tb),
                    Hi = Math.Max(ta, tb),
                    Layer = segment.Layer,
                    Ids = new List<string>(1) { segment.Id },
                    Segments = 1
                });
            }

            // Each pass merges at most one pair, then re-sorts and rescans from the start, until a
            // pass merges nothing.
            bool merged = true;
            while (merged)
            {
                merged = false;
                runs = runs
                    .OrderBy(r => Math.Round(Math.Atan2(r.Dir.Y, r.Dir.X), 2))
                    .ThenBy(r => r.Offset)
                    .ToList();

                for (int i = 0; i < runs.Count && !merged; i++)
                {
                    for (int j = i + 1; j < runs.Count; j++)
                    {
                        Run a = runs[i];
                        Run b = runs[j];
                        if (!Parallel(a, b))
                        {
                            // Later runs in sorted order only turn further, so once the angle
                            // differs by more than 0.05 rad nothing after this can be parallel to
                            // a, unless a lies near minus half pi and wraps round to runs near
                            // plus half pi at the end of the list.
                            double aAngle = Math.Atan2(a.Dir.Y, a.Dir.X);
                            if (Math.Atan2(b.Dir.Y, b.Dir.X) - aAngle > 0.05 && aAngle > -Math.PI / 2d + 0.05)
                                break;
                            continue;
                        }

                        // Merging needs the same layer, compared case-insensitively, and b's
                        // midpoint within 0.25 of a's line.
                        if (Math.Abs(Gap(a, b)) > 0.25 || !string.Equals(a.Layer, b.Layer, StringComparison.OrdinalIgnoreCase))
                            continue;

                        double p = Project(b, a, b.Lo);
                        double q = Project(b, a, b.Hi);
                        // This is the gap between the two intervals; overlapping intervals give a
                        // negative value and always merge, while separated ones merge when up to
                        // mergeGap apart.
                        if (Math.Max(a.Lo, Math.Min(p, q)) - Math.Min(a.Hi, Math.Max(p, q)) > mergeGap)
                            continue;

                        // a keeps its own direction and offset; only its interval grows to cover
                        // b's projected ends.
                        a.Lo = Math.Min(a.Lo, Math.Min(p, q));
                        a.Hi = Math.Max(a.Hi, Math.Max(p, q));
                        a.Ids.AddRange(b.Ids);
                        a.Segments += b.Segments;
                        runs.RemoveAt(j);
                        merged = true;
                        break;
                    }
                }
            }

            return runs;
        }

        private static List<double> Detect(List<Run> runs, List<double> detected)
        {
            var histogram = new Dictionary<double, (int Count, double Overlap)>();
            for (int i = 0; i < runs.Count; i++)
            {
                for (int j = i + 1; j < runs.Count; j++)
                {
                    Run a = runs[i];
                    Run b = runs[j];
                    if (!Parallel(a, b))
                        continue;

                    double gap = Math.Abs(Gap(a, b));
                    // Only gaps from 20 to 600 are considered as possible widths.
                    if (gap < 20d || gap > 600d)
                        continue;

                    double overlap = Math.Min(a.Hi, Math.Max(Project(b, a, b.Lo), Project(b, a, b.Hi))) - Math.Max(a.Lo, Math.Min(Project(b, a, b.Lo), Project(b, a, b.Hi)));
                    // This is stricter than pairing in Find: overlap must reach the gap itself and
                    // half the shorter run.
                    if (overlap < Math.Max(gap, Math.Min(a.Length, b.Length) * 0.5))
                        continue;

                    // Gaps are bucketed to the nearest whole unit, and each bucket accumulates a
                    // pair count and total overlap.
                    double key = Math.Round(gap);
                    histogram.TryGetValue(key, out var entry);
                    histogram[key] = (entry.Count + 1, entry.Overlap + overlap);
                }
            }

            // Buckets with fewer than three pairs are discarded, and the rest are ranked by total
            // overlap.
            var ranked = histogram
                .Where(k => k.Value.Count >= 3)
                .OrderByDescending(k => k.Value.Overlap)
                .ToList();
            if (ranked.Count == 0)
                return detected;

            // For example, with buckets 200 (overlap 5000), 201 (4000) and 300 (600), 201 falls
            // within 200's tolerance of 4 and is skipped, and 300 is below 15% of 5000, so only
            // 200 is kept.
            double best = ranked[0].Value.Overlap;
            foreach (var kv in ranked)
            {
                if (kv.Value.Overlap >= 0.15 * best
                    && detected.Count < 6
                    && !detected.Any(d => Math.Abs(kv.Key - d) <= Tolerance(d)))
                {
                    detected.Add(kv.Key);
                }
            }

            detected.Sort();
            // The caller receives a copy, while detected itself is kept sorted for DetectedWidths.
            return detected.ToList();
        }

        private static DxfMemberDto Member(Run a, Run b, double width)
        {
            // Centreline ends average a's ends with b's projected ends, and the offset lies
            // halfway between a's line and b's midpoint.
            double lo = (a.Lo + Project(b, a, b.Lo)) / 2d;
            double hi = (a.Hi + Project(b, a, b.Hi)) / 2d;
            double offset = a.Offset + Gap(a, b) / 2d;
            DxfVec start = a.Dir * lo + a.Normal * offset;
            DxfVec end = a.Dir * hi + a.Normal * offset;
            // The direction angle is converted from radians to degrees and folded with % 180,
            // because a member has no front or back end.
            double angle = Math.Atan2(a.Dir.Y, a.Dir.X) / (Math.PI / 180d);
            angle = DxfMath.NormalizeDegrees(angle) % 180d;
            List<string> ids = a.Ids.Concat(b.Ids).ToList();
            // When the two runs are on different layers, both names are joined with a slash.
            string layer = string.Equals(a.Layer, b.Layer, StringComparison.OrdinalIgnoreCase) ? a.Layer : a.Layer + "/" + b.Layer;
            return new DxfMemberDto(
                0,
                new DxfXYDto(Round(start.X), Round(start.Y)),
                new DxfXYDto(Round(end.X), Round(end.Y)),
                Round(Math.Abs(hi - lo)),
                Round(width),
                Round(angle),
                layer,
                a.Segments + b.Segments,
                ids,
                null);
        }

        /// <summary>
        /// A line in normal form: Dir is a unit vector, Offset is the line's signed distance along
        /// Normal, and Lo and Hi bound the covered parameters along Dir.
        /// </summary>
        private sealed class Run
        {
            public DxfVec Dir;
            public double Offset;
            public double Lo;
            public double Hi;
            public int Segments;
            public string Layer = string.Empty;
            public List<string> Ids = new List<string>();

            public double Length => Hi - Lo;

            public DxfVec Normal => new DxfVec(-Dir.Y, Dir.X);
        }

        /// <summary>
        /// SegmentsUsed carries segments.Count as passed to Find, and SegmentsCapped is true when
        /// that count exceeded MaxSegments.
        /// </summary>
        public sealed record Result(
            IReadOnlyList<DxfMemberDto> Members,
            IReadOnlyList<DxfUnpairedDto> Unpaired,
            IReadOnlyList<double> DetectedWidths,
            int SegmentsUsed,
            bool SegmentsCapped);
    }
}

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Pure validation and planning for <c>split_member</c> and <c>combine_members</c>.
    /// </summary>
    internal static class MemberSplitValidation
    {
        /// <summary>
        /// Per-call limits and the ranges, in mm, that tolerance and endMargin must fall within.
        /// </summary>
        public const int MaxMembers = 100;
        public const int MaxAtPoints = 50;
        public const int MaxSplitsPerMember = 50;
        public const int MaxPairs = 50;
        public const int ConfirmAboveMembers = 3;
        public const int ConfirmAbovePairs = 1;
        public const double DefaultTolerance = 5.0;
        public const double MaxTolerance = 500.0;
        public const double DefaultEndMargin = 10.0;
        public const double MinEndMargin = 1.0;
        public const double MaxEndMargin = 1000.0;

        public static ValidatedSplit ValidateSplit(
            IReadOnlyList<LocationDto> at,
            bool atGrid, bool atLevels,
            IReadOnlyList<string> gridLines,
            double tolerance, double endMargin)
        {
            ModelEditValidation.RequireFinite(tolerance, "tolerance");
            ModelEditValidation.RequireFinite(endMargin, "endMargin");
            if (tolerance < 0 || tolerance > MaxTolerance)
                throw new ModelEditValidationException(
                    $"tolerance must be between 0 and {MaxTolerance.ToString(CultureInfo.InvariantCulture)} mm.");
            if (endMargin < MinEndMargin || endMargin > MaxEndMargin)
                throw new ModelEditValidationException(
                    $"endMargin must be between {MinEndMargin.ToString(CultureInfo.InvariantCulture)} and "
                    + $"{MaxEndMargin.ToString(CultureInfo.InvariantCulture)} mm.");

            // An empty at list still counts as given, so it is reported as empty below instead of
            // being mistaken for a request to use atGrid or atLevels.
            bool hasAt = at != null;
            if (hasAt && (atGrid || atLevels))
                throw new ModelEditValidationException(
                    "Give EITHER at (explicit split locations) OR atGrid / atLevels (split where each member "
                    + "crosses grid lines or levels), not both.");
            if (!hasAt && !atGrid && !atLevels)
                throw new ModelEditValidationException(
                    "Say where to split: at (a list of locations: coordinates, grid references or "
                    + "member-frame points), or atGrid=true (where each member crosses vertical grid "
                    + "lines), or atLevels=true (where each member crosses grid levels).");

            if (hasAt)
            {
                if (at.Count == 0)
                    throw new ModelEditValidationException(
                        "at was given as an empty list: give at least one location, or use atGrid / atLevels.");
                if (at.Count > MaxAtPoints)
                    throw new ModelEditValidationException(
                        $"at has {at.Count} locations; the limit is {MaxAtPoints} per call.");
                for (int i = 0; i < at.Count; i++)
                    GridSyntax.ValidateLocation(at[i], $"at[{i}]");
            }

            IReadOnlyList<string> lines = null;
            if (gridLines != null)
            {
                // Checked before the list contents, so gridLines alongside at is reported whatever
                // it holds.
                if (!atGrid && !atLevels)
                    throw new ModelEditValidationException(
                        "gridLines only restricts atGrid / atLevels; it has no meaning with at.");
                if (gridLines.Count == 0)
                    throw new ModelEditValidationException(
                        "gridLines was given as an empty list; omit it to use every grid line.");
                // Labels are trimmed, blanks dropped and case-insensitive duplicates removed, so
                // "A", " a " and "" leave the single label "A".
                lines = gridLines
                    .Select(l => (l ?? string.Empty).Trim())
                    .Where(l => l.Length > 0)
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (lines.Count == 0)
                    throw new ModelEditValidationException(
                        "gridLines holds only blank labels.");
            }
            // A missing at becomes an empty list so later code can loop over it without a null
            // check.
            return new ValidatedSplit(at ?? System.Array.Empty<LocationDto>(), atGrid, atLevels,
                lines, tolerance, endMargin);
        }

        public static ValidatedCombine ValidateCombine(
            IReadOnlyList<CombinePairDto> pairs, double tolerance, bool force)
        {
            ModelEditValidation.RequireFinite(tolerance, "tolerance");
            if (tolerance < 0 || tolerance > MaxTolerance)
                throw new ModelEditValidationException(
                    $"tolerance must be between 0 and {MaxTolerance.ToString(CultureInfo.InvariantCulture)} mm.");
            // A null pairs is allowed and passed on as null, because the beams can come from guids
            // or the selection instead; only an explicitly empty list is refused.
            if (pairs == null)
                return new ValidatedCombine(null, tolerance, force);
            if (pairs.Count == 0)
                throw new ModelEditValidationException(
                    "pairs was given as an empty list: give at least one {first, second} pair, or omit it "
                    + "and pass guids (exactly two) or select two beams.");
            if (pairs.Count > MaxPairs)
                throw new ModelEditValidationException(
                    $"pairs has {pairs.Count} entries; the limit is {MaxPairs} per call.");

            var validated = new List<(string, string)>();
            var used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Count; i++)
            {
                CombinePairDto p = pairs[i];
                if (p == null) throw new ModelEditValidationException($"pairs[{i}] is null.");
                ModelEditValidation.RejectUnknownKeys(p.UnknownKeys, $"pairs[{i}]", "first, second");
                string first = ModelEditValidation.RequireIdentifier(p.First, $"pairs[{i}].first");
                string second = ModelEditValidation.RequireIdentifier(p.Second, $"pairs[{i}].second");
                // Compared case-insensitively, like the used set below, so guids that differ only
                // in case count as the same beam.
                if (string.Equals(first, second, System.StringComparison.OrdinalIgnoreCase))
                    throw new ModelEditValidationException($"pairs[{i}]: first and second are the same beam.");
                // A combine keeps only one of its two beams, so a beam may appear in just one
                // pair per call.
                foreach (var g in new[] { first, second })
                    if (!used.Add(g))
                        throw new ModelEditValidationException(
                            $"pairs[{i}]: {g} is already in another pair of this call. A combine keeps one of "
                            + "the two beams and Tekla decides which, so chain several beams in separate "
                            + "calls, one combine at a time.");
                validated.Add((first, second));
            }
            return new ValidatedCombine(validated, tolerance, force);
        }
    }

    /// <summary>
    /// Where one cut belongs on a member, and what stops a cut being made there.
    /// </summary>
    internal sealed record PlannedSplit(
        double T,                 // distance along the member from its start
        Vec3 Point,               // where that is, in the model frame
        string Source,            // "at[2]", "grid E" or "level A", for the response
        double OffLine,            // how far the source is off the member's line; 0 for a level or grid crossing
        int? Vertex = null);      // the polygon corner a plan matched to, or null for a line hit

    /// <summary>
    /// Everything the planner found out about one member, before any cut is made.
    /// </summary>
    internal sealed record MemberSplitPlan(
        List<PlannedSplit> Splits,                   // valid, sorted, merged
        List<string> Problems,                       // each of these stops the cut
        List<string> Notes,                          // reported back, but do not stop it
        HashSet<int> MatchedExplicit,                // indices into 'at' that landed on this member
        Dictionary<int, double> ClosestOff);         // index into 'at' -> how far it was off the line

    internal static class MemberSplitPlanner
    {
        /// <summary>
        /// Cuts closer than this along the member are taken as one requested cut.
        /// </summary>
        private const double SameSpotMm = 1.0;

        /// <summary>
        /// Plans the cuts for one member piece: <paramref name="explicitPoints"/> (null where the
        /// caller pointed off the grid; the index still lines up with <c>at</c>) and
        /// <paramref name="crossings"/> (source and distance along). A member shorter than twice
        /// <paramref name="endMargin"/> cannot keep two pieces, so any cut on it is a problem.
        /// </summary>
        public static MemberSplitPlan Plan(
            Vec3 start, Vec3 end,
            IReadOnlyList<Vec3?> explicitPoints,
            IReadOnlyList<(string Source, double T)> crossings,
            double tolerance, double endMargin)
        {
            Vec3 seg = end - start;
            double length = seg.Length;
            // A zero-length member keeps its zero vector as the direction, so every projection
            // gives t = 0; the length check in the inner Plan reports it before any cut is
            // planned.
            Vec3 dir = length < 1e-9 ? seg : seg * (1.0 / length);
            return Plan(length,
                p =>
                {
                    double t = (p - start).Dot(dir);
                    return (t, start + dir * t);
                },
                t => (start + dir * t, (int?)null),
                explicitPoints, crossings, tolerance, endMargin);
        }

        /// <summary>
        /// The planner against any member shape. The version above measures distance to the
        /// straight line through the start and end points. Other shapes supply their own
        /// <paramref name="project"/> and <paramref name="pointAt"/>, where a point may snap
        /// onto a corner. <paramref name="length"/> is the piece's developed length.
        /// </summary>
        internal static MemberSplitPlan Plan(
            double length,
            System.Func<Vec3, (double T, Vec3 Point)> project,
            System.Func<double, (Vec3 Point, int? Vertex)> pointAt,
            IReadOnlyList<Vec3?> explicitPoints,
            IReadOnlyList<(string Source, double T)> crossings,
            double tolerance, double endMargin)
        {
            var plan = new MemberSplitPlan(
                new List<PlannedSplit>(), new List<string>(), new List<string>(),
                new HashSet<int>(), new Dictionary<int, double>());

            // Two pieces each at least endMargin long need the member to be twice that. With
            // endMargin 10, a 15 mm member is reported and nothing else is checked, so no notes or
            // matches are recorded for it.
            if (length < endMargin * 2.0)
            {
                plan.Problems.Add(
                    "the member is only " + Format(length) + " mm long, which is not enough for two pieces "
                    + "of at least endMargin (" + Format(endMargin) + " mm).");
                return plan;
            }

            var explicitHits = new List<PlannedSplit>();
            for (int i = 0; i < explicitPoints.Count; i++)
            {
                Vec3? p = explicitPoints[i];
                // The slot is kept null rather than removed so that i still equals the index into
                // at.
                if (p == null) continue;           // pointed off the grid; "at[i]" owns the note
                Vec3 exact = p.Value;
                var (t, near) = project(exact);
                double off = (exact - near).Length;
                // The off-line distance is recorded for every point, used or not, so the caller
                // can say which member a point came closest to.
                plan.ClosestOff[i] = off;
                string source = $"at[{i}]";
                if (off > tolerance)
                {
                    plan.Notes.Add(source + " lies " + Format(off) + " mm from this member's reference line "
                        + "(tolerance " + Format(tolerance) + " mm), so it was not used on it.");
                    continue;
                }
                plan.MatchedExplicit.Add(i);
                // A point is counted as matched before the end checks, so a point near an end
                // still reports as landing on this member even though it adds a problem instead of
                // a cut.
                if (t < endMargin)
                {
                    plan.Problems.Add(source + " projects " + Format(t) + " mm from the START of the member "
                        + "(endMargin " + Format(endMargin) + " mm): a split there would leave no piece.");
                    continue;
                }
                if (t > length - endMargin)
                {
                    plan.Problems.Add(source + " projects " + Format(length - t) + " mm from the END of the "
                        + "member (endMargin " + Format(endMargin) + " mm): a split there would leave no piece.");
                    continue;
                }
                var (placed, vertex) = pointAt(t);
                // For a line hit the projected point is kept; when the shape snapped onto a
                // corner, the corner position from pointAt is used instead.
                explicitHits.Add(new PlannedSplit(t, vertex == null ? near : placed, source, off, vertex));
            }

            var all = new List<PlannedSplit>(explicitHits);
            foreach (var (source, t) in crossings)
            {
                // Crossings outside the member (t below zero or past its length) fall into the
                // same skip as those near an end, and only produce a note.
                if (t < endMargin || t > length - endMargin)
                {
                    plan.Notes.Add(source + " crosses the member at " + Format(t) + " mm from its start, within "
                        + "endMargin (" + Format(endMargin) + " mm) of an end or outside it: skipped.");
                    continue;
                }
                var (placed, vertex) = pointAt(t);
                all.Add(new PlannedSplit(t, placed, source, 0.0, vertex));
            }

            // The merge below only compares each candidate with the last kept cut, so the list
            // must be sorted by distance first. Explicit points and crossings are sorted together,
            // which lets one plane asked for both ways merge into a single cut.
            all.Sort((a, b) => a.T.CompareTo(b.T));
            foreach (PlannedSplit candidate in all)
            {
                if (plan.Splits.Count > 0)
                {
                    PlannedSplit last = plan.Splits[plan.Splits.Count - 1];
                    double gap = candidate.T - last.T;
                    // Gaps are measured from the last kept cut, not from a candidate that was
                    // dropped. With cuts at 100, 100.5 and 101.2 mm, the second merges into the
                    // first (gap 0.5), and the third is then 1.2 mm from 100, so it is compared
                    // against endMargin.
                    if (gap < SameSpotMm)
                    {
                        // The same plane or grid crossing asked for twice: one cut, both named.
                        plan.Splits[plan.Splits.Count - 1] = last with { Source = last.Source + ", " + candidate.Source };
                        continue;
                    }
                    // A too-close candidate is dropped and reported, and the earlier cut stays.
                    // Because of that, one bad point stops the whole member through Problems
                    // rather than silently moving a cut.
                    if (gap < endMargin)
                    {
                        plan.Problems.Add(last.Source + " and " + candidate.Source + " are only " + Format(gap)
                            + " mm apart along the member (endMargin " + Format(endMargin) + " mm): "
                            + "the piece between them would be too short.");
                        continue;
                    }
                }
                plan.Splits.Add(candidate);
            }

            // The limit is checked after merging, so duplicates that collapsed into one cut do not
            // count against it.
            if (plan.Splits.Count > MemberSplitValidation.MaxSplitsPerMember)
                plan.Problems.Add($"{plan.Splits.Count} split points on one member exceeds the limit of "
                    + $"{MemberSplitValidation.MaxSplitsPerMember}.");
            return plan;
        }

        /// <summary>
        /// Where a straight segment crosses a vertical plane <c>nx*X + ny*Y = d</c>, as a
        /// distance along it, or null when it runs parallel to the plane (or is a point).
        /// </summary>
        public static double? CrossVerticalPlane(Vec3 start, Vec3 end, double nx, double ny, double d)
        {
            Vec3 seg = end - start;
            double length = seg.Length;
            if (length < 1e-9) return null;
            Vec3 dir = seg * (1.0 / length);
            double denom = nx * dir.X + ny * dir.Y;
            if (System.Math.Abs(denom) < 1e-6) return null;   // parallel to the plane
            // Solves nx*(start.X + t*dir.X) + ny*(start.Y + t*dir.Y) = d for t. The result can be
            // negative or beyond the length; the planner filters that range against endMargin.
            return (d - (nx * start.X + ny * start.Y)) / denom;
        }

        /// <summary>
        /// Where a straight segment crosses the level <c>Z = z</c>, as a distance along it, or
        /// null when it is level already (or is a point).
        /// </summary>
        public static double? CrossLevel(Vec3 start, Vec3 end, double z)
        {
            Vec3 seg = end - start;
            double length = seg.Length;
            if (length < 1e-9) return null;
            double k = seg.Z / length;                        // Z rise per mm along
            // Near-flat members return null rather than a crossing far off the member.
            if (System.Math.Abs(k) < 1e-6) return null;       // level, or near enough
            // k is the Z change per mm along the member. A member rising 1000 mm over 2000 mm has
            // k = 0.5, so a level 300 mm above its start gives t = 600 mm. The value can lie
            // outside the segment.
            return (z - start.Z) / k;
        }

        private static string Format(double value) =>
            value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The geometry of a bolt group, kept free of Tekla so the row/column rule
    /// can be pinned by a test.
    /// </summary>
    internal static class BoltLayout
    {
        /// <summary>The Tekla rule, and the default: rows centred on the line.</summary>
        public const string Centre = "centre";

        /// <summary>The spreadsheet convention: the first row on the line, the others towards +Y.</summary>
        public const string FirstPoint = "firstPoint";

        public const string RowsFromDescription =
            "centre (default) = the Tekla rule: rows centred on the line through the "
            + "two points; " + FirstPoint + " = the first row on it, the others towards positive Y.";

        /// <summary>
        /// The distance, model units, within which a plan and an observation
        /// are the same bolt.
        /// </summary>
        public const double MatchTolerance = 1.0;

        /// <summary>
        /// Reads the <c>rowsFrom</c> choice, tolerating case, underscores and hyphens.
        /// Throws rather than falling back to <see cref="Centre"/>: a misspelled
        /// choice should be refused, not silently become the default.
        /// </summary>
        public static string ParseRowsFrom(string value, string defaultValue = Centre, string name = "rowsFrom")
        {
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            // Underscores and hyphens are removed before matching, so "first_point", "First-Point"
            // and "firstpoint" all read as FirstPoint.
            string v = value.Trim().Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
            switch (v)
            {
                // The lowercase constant is matched here because the input is already lowercased;
                // FirstPoint has an upper-case P, so its lowercase form is matched on its own.
                case Centre: case "center": return Centre;
                case "firstpoint": return FirstPoint;
            }
            throw new ModelEditValidationException($"{name} must be '{Centre}' or '{FirstPoint}' (got '{value}'). {RowsFromDescription}");
        }

        /// <summary>True for a single bolt: no spacing, or only zero spacings.</summary>
        public static bool IsSingle(IReadOnlyList<double> spacing) =>
            spacing.Count == 0 || spacing.All(s => Math.Abs(s) < 1e-9);

        /// <summary>
        /// The offsets along one axis: the spacings accumulated from zero.
        /// <c>[0, s1, s1+s2, ...]</c>.
        /// </summary>
        public static IReadOnlyList<double> Offsets(IReadOnlyList<double> spacing)
        {
            var offsets = new List<double> { 0 };
            // A single bolt gives one offset even when zero spacings are listed; otherwise [0, 0,
            // 0] would plan three bolts at one spot.
            if (IsSingle(spacing)) return offsets;
            double acc = 0;
            foreach (double s in spacing) { acc += s; offsets.Add(acc); }
            return offsets;
        }

        /// <summary>
        /// How far the rows span between their end bolts: the spacings summed.
        /// </summary>
        public static double Extent(IReadOnlyList<double> spacing) =>
            IsSingle(spacing) ? 0 : spacing.Sum();

        /// <summary>
        /// The row offsets along Y with the row line at the origin of its own
        /// axis: <c>o - Extent/2</c> for each <c>o</c> in <see cref="Offsets"/>.
        /// </summary>
        public static IReadOnlyList<double> CentredOffsets(IReadOnlyList<double> spacingY)
        {
            // Example: spacing [60, 80] spans 140, so the offsets [0, 60, 140] become [-70, -10,
            // 70].
            double half = Extent(spacingY) / 2;
            return Offsets(spacingY).Select(o => o - half).ToList();
        }

        /// <summary>
        /// The row offsets relative to the given line, by the chosen rule.
        /// </summary>
        public static IReadOnlyList<double> RowOffsetsFromGivenLine(IReadOnlyList<double> spacingY, string rowsFrom) =>
            rowsFrom == FirstPoint ? Offsets(spacingY) : CentredOffsets(spacingY);

        /// <summary>
        /// The shift of the row line between the two rules: half the extent for
        /// <see cref="FirstPoint"/>, zero for <see cref="Centre"/>.
        /// </summary>
        public static double LineShift(IReadOnlyList<double> spacingY, string rowsFrom) =>
            rowsFrom == FirstPoint ? Extent(spacingY) / 2 : 0;

        /// <summary>The Y of the frame the column axis and the approach define.</summary>
        public static Vec3 YAxis(Vec3 boltAxis, Vec3 xUnit) => boltAxis.Cross(xUnit).Normalized();

        /// <summary>
        /// The X axis of a line delta with the component along the given axis removed.
        /// </summary>
        /// <returns>The unit X axis and the length across the axis, or <c>null</c> for a
        /// line that runs along the axis.</returns>
        public static (Vec3 X, double Length)? SquareX(Vec3 first, Vec3 second, Vec3 axis)
        {
            var a = axis.Normalized();
            var delta = second - first;
            var across = delta - a * delta.Dot(a);
            double magnitude = across.Length;
            // Returns null below 1e-6 across, since a line along the axis has no direction in the
            // plane.
            if (magnitude < 1e-6) return null;
            return (across * (1 / magnitude), magnitude);
        }

        /// <summary>
        /// Every planned position: the Cartesian product of the column offsets
        /// (along X) and the centred row offsets (along Y), on the bolt line
        /// <paramref name="first"/> with column 0 there. Columns vary fastest;
        /// <see cref="Match"/> does not depend on the order.
        /// </summary>
        public static List<Vec3> Positions(Vec3 first, Vec3 xUnit, Vec3 yUnit,
            IReadOnlyList<double> spacingX, IReadOnlyList<double> spacingY)
        {
            var columns = Offsets(spacingX);
            // Rows are always centred here; for FirstPoint the caller passes a line already moved
            // by LineShift.
            var rows = CentredOffsets(spacingY);
            var plan = new List<Vec3>(columns.Count * rows.Count);
            foreach (double oy in rows)
                foreach (double ox in columns)
                    plan.Add(first + xUnit * ox + yUnit * oy);
            return plan;
        }

        /// <summary>
        /// Matches a plan against an observation one to one: the plan is right
        /// only when every planned position has an observed one within
        /// <paramref name="tolerance"/> and none is left over.
        /// </summary>
        /// <remarks>
        /// The returned worst separation is the largest pairing distance.
        /// </remarks>
        public static (bool Ok, int Expected, int Count, double MaxDist) Match(
            IReadOnlyList<Vec3> planned, IReadOnlyList<Vec3> actual, double tolerance = MatchTolerance)
        {
            // One to one needs equal counts; a missing or extra bolt fails at once, with no
            // separation to report.
            if (planned.Count != actual.Count)
                return (false, planned.Count, actual.Count, double.NaN);
            var taken = new bool[actual.Count];
            double worst = 0;
            foreach (Vec3 p in planned)
            {
                int best = -1;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < actual.Count; i++)
                {
                    if (taken[i]) continue;
                    double distance = (actual[i] - p).Length;
                    // Greedy nearest pairing: each planned bolt takes the closest unclaimed
                    // observation, so within tolerance on a regular grid it is one to one. Claimed
                    // bolts are never offered again.
                    if (distance < bestDistance) { bestDistance = distance; best = i; }
                }
                if (best < 0) return (false, planned.Count, actual.Count, double.NaN);
                taken[best] = true;
                worst = Math.Max(worst, bestDistance);
            }
            // The pairing is complete here; the plan holds only if even the worst pair is within
            // the tolerance, which is inclusive.
            return (worst <= tolerance, planned.Count, actual.Count, worst);
        }

        /// <summary>
        /// Which plane the bolts in a group lie in, taken from their positions
        /// or else from the fallback normal, and which side of it the planned
        /// rows match — or <c>null</c> when no plane can be found.
        /// </summary>
        public static BoltFrame DeriveFrame(Vec3 first, Vec3 second, IReadOnlyList<Vec3> actual,
            IReadOnlyList<double> spacingX, IReadOnlyList<double> spacingY, Func<Vec3, Vec3?> fallbackNormal)
        {
            var axis = (second - first).Normalized();
            // A zero-length line normalizes to a vector shorter than 0.5, so coincident points
            // give no axis and no frame.
            if (axis.Length < 0.5 || actual.Count == 0) return null;
            Vec3? normal = null;
            string source = "positions";
            double basis = 0;
            // All pairs are measured from bolt 0; a bolt at the same spot as bolt 0 is skipped,
            // since it gives no direction.
            for (int i = 1; i < actual.Count; i++)
            {
                var u = actual[i] - actual[0];
                if (u.Length < 1e-6) continue;
                for (int j = i + 1; j < actual.Count; j++)
                {
                    var v = actual[j] - actual[0];
                    if (v.Length < 1e-6) continue;
                    var n = u.Cross(v);
                    // A near-collinear pair is the same row read twice: its normal
                    // is rounding.
                    if (n.Length / (u.Length * v.Length) <= 0.05) continue;
                    // Keeps the pair with the largest cross product, the widest spread, so the
                    // normal rests on the best-conditioned triangle rather than on the first pair
                    // found.
                    if (n.Length <= basis) continue;
                    basis = n.Length;
                    normal = n.Normalized();
                }
            }
            // Fewer than three bolts off one line give no plane of their own; only then is the
            // part asked for a normal.
            if (normal == null && fallbackNormal?.Invoke(axis) is Vec3 part)
            {
                normal = part.Normalized();
                source = "part";
            }
            if (normal is not Vec3 n2) return null;
            // Keep only the component at right angles to the bolt axis.
            n2 -= axis * n2.Dot(axis);
            // A fallback normal along the bolt axis leaves almost nothing once projected, and no
            // frame can be built from it.
            if (n2.Length < 0.5) return null;
            n2 = n2.Normalized();
            // Builds the plan both ways round the normal, since the sign of a cross product says
            // nothing about which side the rows go. Both holding means the rows are symmetric, so
            // the side is undecided; neither holding keeps the normal unconfirmed.
            bool firstHolds = Match(Positions(first, axis, YAxis(n2, axis), spacingX, spacingY), actual).Ok;
            bool secondHolds = Match(Positions(first, axis, YAxis(-n2, axis), spacingX, spacingY), actual).Ok;
            if (firstHolds && secondHolds) return new BoltFrame(n2, false, true, source);
            if (firstHolds) return new BoltFrame(n2, true, true, source);
            if (!secondHolds) return new BoltFrame(n2, false, false, source);
            return new BoltFrame(-n2, true, true, source);
        }
    }

    /// <summary>
    /// A planned change to a bolt group: the old and new geometry, the planned
    /// positions and the changes to report.
    /// </summary>
    internal sealed record BoltLayoutPlan(
        global::Tekla.Structures.Model.BoltArray Group,
        Vec3 OldFirst, Vec3 OldSecond,
        IReadOnlyList<double> OldX, IReadOnlyList<double> OldY,
        IReadOnlyList<Vec3> OldPositions,
        BoltFrame Frame,
        string RowsFrom,
        Vec3 NewFirst, Vec3 NewSecond,
        IReadOnlyList<double> NewX, IReadOnlyList<double> NewY,
        bool ChangeX, bool ChangeY,
        IReadOnlyList<Vec3> Planned,
        IReadOnlyList<Vec3> PlannedMirror,
        IReadOnlyList<Models.FieldChangeDto> Changes,
        IReadOnlyList<string> Notes,
        IReadOnlyList<global::Tekla.Structures.Model.Part> Parts)
    {
        /// <summary>
        /// Counts from the offsets, so a single bolt along an axis counts as one whatever zero
        /// spacings it lists. Example: X [75, 75] and Y [80] give 3 × 2 = 6.
        /// </summary>
        public int ExpectedCount => BoltLayout.Offsets(NewX).Count * BoltLayout.Offsets(NewY).Count;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

// Move a bolt group's centre line and/or change its bolt spacings as one edit. The plan predicts
// where the bolts land, the change is applied or restored with one Modify, and the read-back is
// checked against the plan and against the bolted parts.
internal static class BoltLayoutEditOperations
{
    private const double SameTolerance = 1e-6;
    private const string HitHint =
        "Move the group (firstPoint/secondPoint) or change spacingY/rowsFrom.";

    // One planned change: the old and new points and spacings, the predicted bolt positions,
    // the field changes to report and the parts the group bolts.
    public static (BoltLayoutPlan? Plan, string? Error) Plan(
        Model model, BoltArray g, BoltGroupEditSpec spec, PointDto? givenFirst, PointDto? givenSecond)
    {
        var notes = new List<string>();
        var oldFirst = V(g.FirstPosition);
        var oldSecond = V(g.SecondPosition);
        var oldX = Distances(g.GetBoltDistXCount(), g.GetBoltDistX);
        var oldY = Distances(g.GetBoltDistYCount(), g.GetBoltDistY);
        var oldPositions = (BoltGroupEditOperations.Positions(g) ?? new List<Point>()).Select(p => new Vec3(p.X, p.Y, p.Z)).ToList();

        // Null when the group's bolt axis could not be worked out.
        var frame = DeriveFrame(model, g, oldFirst, oldSecond, oldPositions, oldX, oldY);
        var newX = spec.SpacingX ?? oldX;
        var newY = spec.SpacingY ?? oldY;

        // An unchanged list given in the spec counts as no change, so it is not rewritten or
        // reported.
        var moveX = spec.SpacingX != null && !SameList(oldX, spec.SpacingX);
        var moveY = spec.SpacingY != null && !SameList(oldY, spec.SpacingY);
        var rowsFrom = spec.RowsFrom ?? "centre";
        var newFirst = oldFirst;
        var newSecond = oldSecond;

        if (givenFirst != null && givenSecond != null)
        {
            if (frame == null)
                return (null, "cannot move the group's line: its bolt axis cannot be worked out (a single row or unreadable bolt positions, and the bolted part is not a plate), so the new points cannot be squared to it. Change spacingX/spacingY only, or recreate the group with obdedor_create_bolt_group.");

            var first = Vec3.From(givenFirst);
            var second = Vec3.From(givenSecond);
            var sq = BoltLayout.SquareX(first, second, frame.Axis);
            if (sq == null || sq.Value.Length < 1)
                return (null, "firstPoint -> secondPoint runs along the group's bolt axis (or is under 1 mm); the points must cross the axis.");

            // The rows are centred on the line; reading the rows from the first point shifts the
            // given line along +Y.
            var shift = BoltLayout.LineShift(newY, rowsFrom);
            // A shift of zero means the rows stay centred and the sign of +Y does not matter; only
            // a non-zero shift must know which side the rows go to.
            if (shift > 0 && !frame.YSignKnown)
                return (null, "rowsFrom=firstPoint needs to know which way +Y points, and this group's stored rows do not tell (a single row or symmetric spacing), so the first row could land on the wrong side of the line. Use rowsFrom=centre, or recreate the group with obdedor_create_bolt_group.");
            var yDir = BoltLayout.YAxis(frame.Axis, sq.Value.X);
            newFirst = first + yDir * shift;
            newSecond = second + yDir * shift;
        }

        // Where the bolts should land, and the mirrored layout too when the side +Y points to
        // cannot be told from the stored rows.
        IReadOnlyList<Vec3>? predicted = null;
        IReadOnlyList<Vec3>? predictedMirror = null;
        if (frame is { LayoutAsPredicted: true })
        {
            var sq = BoltLayout.SquareX(newFirst, newSecond, frame.Axis);
            if (sq is { } s)
            {
                var yDir = BoltLayout.YAxis(frame.Axis, s.X);
                predicted = BoltLayout.Positions(newFirst, s.X, yDir, newX, newY);
                // A palindromic Y list gives the same positions mirrored, so there is nothing to
                // tell apart; e.g. 60 80 60 mirrors onto itself, while 60 80 does not.
                if (!frame.YSignKnown && !IsPalindrome(newY))
                {
                    predictedMirror = BoltLayout.Positions(newFirst, s.X, -yDir, newX, newY);
                    notes.Add(
                        "Which way +Y points could not be told for this group (single row or symmetric rows), so its rows may come out mirrored: the planned positions assume one side. The read-back after the change decides.");
                }
            }
        }

        if (frame == null)
            notes.Add("The bolt axis could not be worked out, so the new layout is not predicted and the bolts are not checked against the parts; only the bolt count is verified.");
        else if (!frame.LayoutAsPredicted)
            notes.Add("The stored bolts do not follow the centring rule from the group's points and spacings (an offset or a position setting?), so the new layout is not predicted and the bolts are checked against the parts after the change only.");
        else if (frame.Source == "part")
            notes.Add("The bolt axis was taken from the bolted plate's thin direction (the group is a single row).");

        var changes = new List<FieldChangeDto>();
        if (moveX) changes.Add(new FieldChangeDto("spacingX", Join(oldX), Join(newX), null));
        if (moveY) changes.Add(new FieldChangeDto("spacingY", Join(oldY), Join(newY), null));
        // Moves under 0.01 mm are treated as rounding from squaring the points, not as a change to
        // report.
        if ((newFirst - oldFirst).Length > 0.01) changes.Add(new FieldChangeDto("firstPoint", Fmt3(oldFirst), Fmt3(newFirst), null));
        if ((newSecond - oldSecond).Length > 0.01) changes.Add(new FieldChangeDto("secondPoint", Fmt3(oldSecond), Fmt3(newSecond), null));

        // Each spacing list of n values gives n + 1 bolts along that direction, assuming Offsets
        // returns one entry per bolt, so the count is the product of the two.
        var expected = BoltLayout.Offsets(newX).Count * BoltLayout.Offsets(newY).Count;
        // The bolt count is reported only alongside a real change, so an edit that changes nothing
        // reports no fields.
        if (changes.Count > 0 && expected != oldPositions.Count)
            changes.Add(new FieldChangeDto("boltCount", oldPositions.Count.ToString(CultureInfo.InvariantCulture), expected.ToString(CultureInfo.InvariantCulture), null));

        if (moveY)
        {
            // The note applies only when the line was not moved, since a moved line already places
            // the rows explicitly.
            if ((newFirst - oldFirst).Length <= 0.01 && frame is not null)
                notes.Add("The group's line stays where it is and Tekla keeps the rows centred on it, so changing spacingY moves the outer rows (each by half the change in the total).");
        }

        return (new BoltLayoutPlan(
            g,
            oldFirst, oldSecond, oldX, oldY, oldPositions,
            frame, rowsFrom,
            newFirst, newSecond, newX, newY,
            moveX, moveY,
            predicted, predictedMirror,
            changes,
            notes,
            PartsOf(model, g)), null);
    }

    // The notes a dry-run reports, ready to merge into BoltGroupToolResult.Notes.
    public static List<string> DryRunChecks(BoltLayoutPlan plan)
    {
        var notes = new List<string> { DetailOperations.LayoutNote(plan.NewY, plan.RowsFrom) };
        notes.AddRange(plan.Notes);
        if (plan.Planned != null && plan.Frame != null)
            notes.AddRange(DetailOperations.CheckBoltHits(
                plan.Planned.Select(p => new Point(p.X, p.Y, p.Z)).ToList(), plan.Parts, ToVector(plan.Frame.Axis), HitHint));
        else
            notes.Add("The planned bolts were not checked against the parts (their positions cannot be predicted for this group).");
        return notes;
    }

    public static bool Apply(Model model, BoltLayoutPlan plan) =>
        SetLayout(model, plan.Group, plan.Frame, plan.NewFirst, plan.NewSecond, plan.NewX, plan.NewY, plan.ChangeX, plan.ChangeY);

    public static bool Restore(Model model, BoltLayoutPlan plan) =>
        SetLayout(model, plan.Group, plan.Frame, plan.OldFirst, plan.OldSecond, plan.OldX, plan.OldY, plan.ChangeX, plan.ChangeY);

    private static bool SetLayout(Model model, BoltArray g, BoltFrame? frame, Vec3 first, Vec3 second,
        IReadOnlyList<double> x, IReadOnlyList<double> y, bool changeX, bool changeY)
    {
        // Only the lists the edit changes are rewritten, so an unchanged list keeps its stored
        // values exactly instead of being replaced by the copy read into the plan.
        if (changeX) ReplaceDistances(x, g.GetBoltDistXCount(), g.RemoveBoltDistX, g.AddBoltDistX);
        if (changeY) ReplaceDistances(y, g.GetBoltDistYCount(), g.RemoveBoltDistY, g.AddBoltDistY);

        // With a known bolt axis the points are set in a plane squared to it, so the group's own
        // Y axis comes out on the planned side of the line.
        (Vec3 X, double Length)? sq = frame == null ? null : BoltLayout.SquareX(first, second, frame.Axis);
        // Without a frame the points are left as the group already has them and only the spacing
        // changes are written.
        if (sq == null)
            return g.Modify();
        var xDir = ToVector(frame!.Axis);
        var yDir = new Vector(sq.Value.X.X, sq.Value.X.Y, sq.Value.X.Z);
        var plane = new TransformationPlane(new Point(first.X, first.Y, first.Z), yDir, Vector.Cross(xDir, yDir));
        // The rotation and its offset go back to a new group's defaults, so the plane alone sets
        // the orientation.
        var position = new BoltArray().Position;
        // Without resetting these, a rotation left on the group would turn it away from the
        // orientation the local plane gives, and the Y-axis check in Verify would then fail.
        g.Position.Rotation = position.Rotation;
        g.Position.RotationOffset = position.RotationOffset;
        return GlobalPlane.WithLocalPlane(model, plane, "the bolt group's own plane", () =>
        {
            // The point coordinates are read in the local plane set up for this call, so the first
            // point is its origin and the second lies on its X axis at the squared length; the
            // plane's Y is the squared first -> second direction and its normal is axis cross that
            // direction.
            g.FirstPosition = new Point(0, 0, 0);
            g.SecondPosition = new Point(sq.Value.Length, 0, 0);
            return g.Modify();
        });
    }

    // The direction the bolt plane's Y axis should point, from first -> second and the group's
    // frame. Null when there is no frame or the points run along the axis.
    private static double[]? ExpectedY(BoltFrame? frame, Vec3 first, Vec3 second)
    {
        var sq = frame == null ? null : BoltLayout.SquareX(first, second, frame.Axis);
        if (sq == null)
            return null;
        var y = Vector.Cross(ToVector(frame!.Axis), new Vector(sq.Value.X.X, sq.Value.X.Y, sq.Value.X.Z));
        return [y.X, y.Y, y.Z];
    }

    private static void ReplaceDistances(IReadOnlyList<double> values, int existing, Func<int, bool> remove, Func<double, bool> add)
    {
        // Removing from the last index down keeps the indices still to be removed valid; going
        // upward would shift later entries under the loop.
        for (var i = existing - 1; i >= 0; i--)
            remove(i);
        foreach (var value in values)
            add(value);
    }

    // Post-check: does the modified group match the plan? Returns the actual positions too,
    // for the which-bolts-hit-which-parts check when the orientation asked for was not built.
    public static (bool Ok, string Detail, BoltArray? Fresh, List<Vec3>? Actual) Verify(Model model, BoltLayoutPlan plan)
    {
        var fresh = model.SelectModelObject(plan.Group.Identifier) as BoltArray;
        if (fresh == null) return (false, "the group could not be re-selected after the change", null, null);
        var actualPoints = BoltGroupEditOperations.Positions(fresh);
        if (actualPoints == null) return (false, "the bolt positions could not be read after the change", fresh, null);
        var actual = actualPoints.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList();

        // The rebuilt bolt plane's Y axis must point where the planned points put it; a mirrored
        // layout is told from the read-back positions below.
        var expectedY = ExpectedY(plan.Frame, plan.NewFirst, plan.NewSecond);
        if (expectedY != null)
        {
            var axisY = fresh.GetCoordinateSystem()?.AxisY;
            if (axisY != null
                && !BoltFrameCheck.SameDirection(expectedY, [axisY.X, axisY.Y, axisY.Z]))
                return (false, $"the group's frame came out turned (Y axis {BoltFrameCheck.Describe([axisY.X, axisY.Y, axisY.Z])} instead of {BoltFrameCheck.Describe(expectedY)}, so the bolt axis is turned)",
                    fresh, actual);
        }

        // The count is checked before positions so that a wrong count gives a clear message rather
        // than a large distance.
        if (actual.Count != plan.ExpectedCount)
            return (false, $"Tekla built {actual.Count} bolts but the new spacings give {plan.ExpectedCount}", fresh, actual);

        // Without a predicted layout a matching count is the only check, so it passes here.
        if (plan.Planned == null)
            return (true, $"{actual.Count} bolts, as the spacings give (positions not predicted for this group)", fresh, actual);

        // Each bolt must land within 1 mm of a planned bolt for the match to pass.
        var planned = BoltLayout.Match(plan.Planned, actual, 1);
        if (planned.Ok)
            return (true, FormattableString.Invariant($"{actual.Count} bolts, where the plan put them (largest difference {planned.MaxDist:0.##} mm)"), fresh, actual);
        // The mirrored plan is tried only after the straight plan fails, and a mirrored match
        // still counts as success but is reported as such.
        if (plan.PlannedMirror != null)
        {
            var mirrored = BoltLayout.Match(plan.PlannedMirror, actual, 1);
            if (mirrored.Ok)
                return (true, FormattableString.Invariant($"{actual.Count} bolts, but MIRRORED across the line from the plan (+Y pointed the other way; largest difference {mirrored.MaxDist:0.##} mm)"), fresh, actual);
        }
        return (false, FormattableString.Invariant($"the bolts differ from the plan by up to {planned.MaxDist:0.#} mm"), fresh, actual);
    }

    // Verify-restore: the group's frame and its bolts are back where they were.
    public static (bool Ok, string Detail) VerifyRestored(Model model, BoltLayoutPlan plan)
    {
        var fresh = model.SelectModelObject(plan.Group.Identifier) as BoltArray;
        var actualPoints = fresh == null ? null : BoltGroupEditOperations.Positions(fresh);
        if (fresh == null || actualPoints == null)
            return (false, "the group could not be read again");
        var expectedY = ExpectedY(plan.Frame, plan.OldFirst, plan.OldSecond);
        if (expectedY != null)
        {
            var axisY = fresh.GetCoordinateSystem()?.AxisY;
            if (axisY != null
                && !BoltFrameCheck.SameDirection(expectedY, [axisY.X, axisY.Y, axisY.Z]))
                return (false, $"the group's frame is turned (Y axis {BoltFrameCheck.Describe([axisY.X, axisY.Y, axisY.Z])} instead of {BoltFrameCheck.Describe(expectedY)}, so the bolt axis is turned)");
        }
        // The restore is checked against the positions read before the change, not against a
        // prediction, so it also holds for groups whose layout could not be predicted.
        var back = BoltLayout.Match(plan.OldPositions, actualPoints.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList(), 1);
        if (!back.Ok)
            return (false, back.Count != back.Expected
                ? $"{back.Count} bolts instead of the original {back.Expected}"
                : FormattableString.Invariant($"the bolts differ from their old positions by up to {back.MaxDist:0.#} mm"));
        return (true, "the old positions are back");
    }

    // The which-bolts-hit-which-parts checks for the bolts the operation actually built (the
    // dry-run check ran against the planned bolts; an orientation that missed falls back here).
    public static List<string> PostChecks(Model model, BoltLayoutPlan plan, BoltArray fresh, IReadOnlyList<Vec3> actual)
    {
        if (plan.Frame == null)
            return ["Which parts the bolts pass through was not checked: the group's bolt axis could not be worked out."];
        var parts = PartsOf(model, fresh);
        return DetailOperations.CheckBoltHits(
            actual.Select(p => new Point(p.X, p.Y, p.Z)).ToList(), parts, ToVector(plan.Frame.Axis), HitHint);
    }

    // ---------------- the group's frame ----------------

    // The group's bolt axis, from its points, spacings and bolt positions; where those do not
    // tell, the group's stored coordinate system or else the bolted plate's thin direction is
    // used. Null when there are no bolt positions or no axis can be found.
    internal static BoltFrame? DeriveFrame(Model model, BoltGroup g, Vec3 first, Vec3 second,
        IReadOnlyList<Vec3> positions, IReadOnlyList<double> spacingX, IReadOnlyList<double> spacingY)
    {
        if (positions.Count == 0) return null;
        var stored = CoordinateSystemAxis(g);
        var frame = BoltLayout.DeriveFrame(first, second, positions, spacingX, spacingY,
            x => stored ?? ThinAxis(model, g.PartToBeBolted, x));
        // When the stored coordinate system lies along the derived axis it gives the sign, unless
        // the rows already tell the sign and the stored system points the other way: then the
        // rows win.
        if (frame is not { } f || stored is not { } axis || Math.Abs(axis.Dot(f.Axis)) < 0.999)
            return frame;
        var sameWay = axis.Dot(f.Axis) > 0;
        if (f.YSignKnown && !sameWay)
            return f with { Source = f.Source + "; the group's coordinate system points the other way (the rows were used)" };
        // Here the rows did not give the sign, so the stored system supplies it and the sign
        // becomes known.
        return new BoltFrame(sameWay ? f.Axis : -f.Axis, true, f.LayoutAsPredicted, f.Source + "; sign from the group's coordinate system");
    }

    // The bolt axis from the group's stored coordinate system (its X cross Y); null when it
    // cannot be read.
    internal static Vec3? CoordinateSystemAxis(BoltGroup g)
    {
        try
        {
            var c = g.GetCoordinateSystem();
            var x = SolidProbe.ToVec3(c.AxisX).Cross(SolidProbe.ToVec3(c.AxisY)).Normalized();
            // A zero or near-zero cross product (parallel or unreadable axes) normalises to a
            // short vector and is rejected.
            return x.Length > 0.5 ? x : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The bolted plate's thin direction, square to the rows; null when the part is not
    // plate-like or cannot be read.
    private static Vec3? ThinAxis(Model model, Part? bolted, Vec3 rowDirection)
    {
        try
        {
            if (bolted?.Identifier is not { } id || model.SelectModelObject(id) is not Part p)
                return null;
            var box = SolidProbe.OrientedBox(model, p, Solid.SolidCreationTypeEnum.HIGH_ACCURACY);
            if (box == null)
                return null;
            var axes = new[] { (box.AxisX, box.Lengths.X), (box.AxisY, box.Lengths.Y), (box.AxisZ, box.Lengths.Z) };
            var lengths = axes.Select(a => a.Item2).OrderBy(l => l).ToList();
            // Only box axes square to the rows (within about 3 degrees) can be the thin direction,
            // and the thinnest of those is taken.
            var thin = axes.Where(a => Math.Abs(a.Item1.Dot(rowDirection)) < 0.05).OrderBy(a => a.Item2).FirstOrDefault();
            // The part counts as a plate only when that axis is at most half the middle box
            // length; a missing axis leaves a zero default and is rejected.
            return thin.Item1.Length < 0.5 || thin.Item2 > 0.5 * lengths[1] ? null : thin.Item1;
        }
        catch
        {
            return null;
        }
    }

    // ---------------- helpers ----------------

    internal static List<Part> PartsOf(Model model, BoltGroup g)
    {
        var list = new List<Part>();
        void Add(Part? p)
        {
            try
            {
                if (p?.Identifier is { } id && model.SelectModelObject(id) is Part part)
                    list.Add(part);
            }
            catch { /* a part that errors is simply absent */ }
        }
        Add(g.PartToBeBolted);
        Add(g.PartToBoltTo);
        // A part that is listed twice is added twice, so the list can hold duplicates.
        foreach (var p in g.OtherPartsToBolt?.OfType<Part>() ?? [])
            Add(p);
        return list;
    }

    internal static List<double> Distances(int count, Func<int, double> get)
    {
        var list = new List<double>(count);
        for (var i = 0; i < count; i++)
            list.Add(get(i));
        return list;
    }

    internal static Vec3 V(Point p) => new(p.X, p.Y, p.Z);
    internal static Vector ToVector(Vec3 v) => new(v.X, v.Y, v.Z);

    private static bool SameList(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (Math.Abs(a[i] - b[i]) > SameTolerance) return false;
        return true;
    }

    private static bool IsPalindrome(IReadOnlyList<double> values)
    {
        for (var i = 0; i < values.Count / 2; i++)
            if (Math.Abs(values[i] - values[values.Count - 1 - i]) > SameTolerance) return false;
        return true;
    }

    private static string Join(IReadOnlyList<double> values) => string.Join(" ", values.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
    private static string Fmt3(Vec3 p) => FormattableString.Invariant($"({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###})");
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Positioning of drawing views on the sheet, as pure arithmetic so it can be tested
/// without Tekla.
///
/// Paper coordinates are millimetres with the sheet's origin at the bottom left and y
/// growing upwards. A view's frame is [minX, minY, maxX, maxY]. Moving a view never
/// changes its size or its scale: the whole frame moves by the same amount.
/// </summary>
public static class DrawingViewLayout
{
    /// <summary>
    /// A view frame narrower or lower than this, in paper mm, is taken as blank.
    /// </summary>
    public const double BlankFrameMm = 2;

    /// <summary>
    /// Where each moving frame must be placed, relative to the reference frame.
    /// <paramref name="gap"/> is the clear distance between neighbouring views,
    /// in paper mm. Returns the amount to add to the minimum and maximum of each
    /// moving frame, in the same order as <paramref name="moving"/>.
    /// </summary>
    public static IReadOnlyList<(double Dx, double Dy)> Place(
        double[] reference, IReadOnlyList<double[]> moving, string side, double gap)
    {
        // The shifts are returned in the same order as moving, one for each frame.
        var result = new List<(double Dx, double Dy)>();
        // Each frame after the first is lined up against the one placed just before it, so the
        // views form a row or column away from the reference.
        double[]? previous = null;
        foreach (var box in moving)
        {
            double dx, dy;
            switch (side)
            {
                case "below":
                    // Below and above form a row: the first view's left edge is aligned with the
                    // reference's left edge, and each later view starts gap after the previous
                    // right edge. For example, reference minX 10, gap 10, previous maxX 90, so the
                    // next view starts at 100.
                    dx = previous == null ? reference[0] - box[0] : previous[2] + gap - box[0];
                    // dy puts the top edge gap below the reference's bottom edge, the same for
                    // every view in the row.
                    dy = reference[1] - gap - box[3];
                    break;
                case "above":
                    dx = previous == null ? reference[0] - box[0] : previous[2] + gap - box[0];
                    dy = reference[3] + gap - box[1];
                    break;
                case "rightOf":
                    dx = reference[2] + gap - box[0];
                    // Right and left form a column: the first view's top edge is aligned with the
                    // reference's top edge, and each later view goes gap below the previous one.
                    dy = previous == null ? reference[3] - box[3] : previous[1] - gap - box[3];
                    break;
                case "leftOf":
                    dx = reference[0] - gap - box[2];
                    dy = previous == null ? reference[3] - box[3] : previous[1] - gap - box[3];
                    break;
                default:
                    throw new ArgumentException($"Unknown side '{side}'.");
            }

            result.Add((dx, dy));
            // The placed frame, not the original one, becomes the anchor for the next view.
            previous = Shift(box, dx, dy);
        }

        return result;
    }

    public static double[] Shift(double[] box, double dx, double dy) =>
        [box[0] + dx, box[1] + dy, box[2] + dx, box[3] + dy];

    /// <summary>True when the frame sticks out of the sheet.</summary>
    public static bool LeavesSheet(double[] box, double sheetWidth, double sheetHeight) =>
        sheetWidth > 0 && sheetHeight > 0
        && (box[0] < 0 || box[1] < 0 || box[2] > sheetWidth || box[3] > sheetHeight);

    /// <summary>True when two frames share the same area (not merely touch).</summary>
    public static bool Overlap(double[] a, double[] b) =>
        a[0] < b[2] - 0.01 && b[0] < a[2] - 0.01 && a[1] < b[3] - 0.01 && b[1] < a[3] - 0.01;

    /// <summary>
    /// The first of <paramref name="preferred"/> sides whose placement stays on the
    /// sheet and away from <paramref name="others"/>; the first one otherwise.
    /// Returns the side and the shift that puts <paramref name="created"/> there.
    /// </summary>
    public static (string Side, double Dx, double Dy) ChooseSide(
        double[] parent, double[] created, IReadOnlyList<double[]> others,
        double sheetWidth, double sheetHeight, double gap, IReadOnlyList<string> preferred)
    {
        foreach (var side in preferred)
        {
            var (dx, dy) = Place(parent, [created], side, gap)[0];
            var placed = Shift(created, dx, dy);
            if (!LeavesSheet(placed, sheetWidth, sheetHeight)
                && !others.Any(o => Overlap(o, placed)))
                return (side, dx, dy);
        }

        // When no side fits, the first preference is used anyway and may overlap others or leave
        // the sheet. Preferred must hold at least one side.
        var (fallbackDx, fallbackDy) = Place(parent, [created], preferred[0], gap)[0];
        return (preferred[0], fallbackDx, fallbackDy);
    }

    /// <summary>An angle brought into (-180, 180] degrees.</summary>
    public static double NormalizeDegrees(double degrees)
    {
        // The C# % operator keeps the sign of the dividend, so -540 % 360 is -180, which the next
        // step lifts to 180.
        var reduced = degrees % 360;
        if (reduced <= -180) reduced += 360;
        else if (reduced > 180) reduced -= 360;
        return reduced;
    }

    /// <summary>
    /// The turn, in degrees counterclockwise, that takes the direction of a line with the
    /// given two points to horizontal.
    /// </summary>
    public static double TurnToHorizontal(double x1, double y1, double x2, double y2)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
            throw new ArgumentException(
                "The two points are the same: they give no line to turn horizontal. "
                + "Nothing was changed.");
        // A line and its reverse must give the same turn, so the angle is folded into (-90, 90].
        // For example, points going straight down give -90, which folds to 90, so the turn is -90.
        var turn = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        while (turn > 90) turn -= 180;
        while (turn <= -90) turn += 180;
        var result = -turn;
        // This returns 0 instead of a tiny residue or -0.
        return Math.Abs(result) < 1e-9 ? 0 : result;
    }

    /// <summary>
    /// The turn, in degrees, from how the view's x axis pointed and how its x and y axes
    /// point now. Null when a direction is missing or the new axes are square to the old x axis.
    /// </summary>
    public static double? TurnedDegrees(double[]? oldX, double[]? newX, double[]? newY)
    {
        // Only the first three components are read; longer arrays are accepted.
        static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        if (oldX == null || newX == null || newY == null
            || oldX.Length < 3 || newX.Length < 3 || newY.Length < 3)
            return null;
        // The old x axis projected on the new x and y axes.
        var c = Dot(oldX, newX);
        var s = Dot(oldX, newY);
        // For example, old x along the new y axis gives c = 0 and s = 1, which is 90 degrees.
        return Math.Abs(c) < 1e-12 && Math.Abs(s) < 1e-12 ? null
            : NormalizeDegrees(Math.Atan2(s, c) * 180.0 / Math.PI);
    }

    /// <summary>
    /// What a rotation of <paramref name="asked"/> degrees turned the view by, judged
    /// against the turn it actually showed back: unknown, asked, none, opposite or other.
    /// </summary>
    public static string RotationVerdict(double asked, double? turned)
    {
        if (turned == null) return "unknown";
        // The difference is normalized, so 359.8 turned against -0.2 asked still counts as asked.
        // This check comes before "none" so that a tiny asked angle that succeeded is not reported
        // as none.
        if (Math.Abs(NormalizeDegrees(turned.Value - asked)) <= 0.5) return "asked";
        if (Math.Abs(turned.Value) <= 0.05) return "none";
        // A turn matching minus the asked angle, within 0.5 degrees, is reported as opposite. For
        // example, 30 asked and -30 turned.
        return Math.Abs(NormalizeDegrees(turned.Value + asked)) <= 0.5 ? "opposite" : "other";
    }

    /// <summary>
    /// The hidden views after an arrange, in two lists: views placed with zeroFrame go to
    /// hiddenAway, all other hidden views to parked. Views without an id or not known to be
    /// hidden are skipped.
    /// </summary>
    public static (List<int> Parked, List<int> HiddenAway) ParkedAfterArrange(
        IReadOnlyList<(int? Id, bool? Visible, string Placing)> views)
    {
        var parked = new List<int>();
        var hiddenAway = new List<int>();
        foreach (var (id, visible, placing) in views)
        {
            // A visibility of null means unknown, so those views are left out of both lists.
            if (id == null || visible != false) continue;
            (placing == "zeroFrame" ? hiddenAway : parked).Add(id.Value);
        }

        return (parked, hiddenAway);
    }

    /// <summary>
    /// Judges a freshly added view from what is known of it: whether it has a frame on the
    /// open drawing, how large that frame is, and how many of its parts are drawn and visible.
    /// </summary>
    /// <returns>(isEmpty, reason) where isEmpty is null when the proof is missing.</returns>
    public static (bool? Empty, string Reason) NewViewVerdict(
        bool open, double[]? frame, int? parts, int? visibleParts)
    {
        // The missing-frame test counts only when the drawing is open; a closed drawing has no
        // frames to read.
        if (open && frame == null)
            return (true, "it has no frame on the open drawing (Tekla draws nothing in it)");
        // Frame size is checked before parts, so a sliver frame is called empty even when parts
        // are known to be there.
        if (frame != null && (frame[2] - frame[0] < BlankFrameMm
                              || frame[3] - frame[1] < BlankFrameMm))
            return (true, FormattableString.Invariant(
                $"its frame is only {frame[2] - frame[0]:0.#} x {frame[3] - frame[1]:0.#} paper mm"));
        if (parts == 0)
            return (true, "no part is drawn in it");
        // When parts is null but visibleParts is 0, the message prints an empty count.
        if (visibleParts == 0)
            return (true, FormattableString.Invariant($"all {parts} part(s) in it are hidden"));
        // When visibleParts is unknown, it is reported as equal to parts.
        return parts == null
            ? (null, "the parts in it could not be read")
            : (false, FormattableString.Invariant($"{parts} part(s) in it, {visibleParts ?? parts} visible"));
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Checks whether the welds and bolt groups attached to edited parts still reach them. A weld or
/// bolt group is a separate Tekla object that does NOT move with a part's <c>position</c> or handle
/// edits, so an edit can leave a joint behind where it was.
/// </summary>
internal static class AttachedContactCheck
{
    /// <summary>Search reach (mm) around the moved handles.</summary>
    public const double ReachMm = 500;

    /// <summary>Smallest handle displacement (mm) counted as a move; smaller differences are numeric
    /// noise.</summary>
    public const double MinMoveMm = 0.5;

    /// <summary>How far (mm) along a bolt's axis, either side of its position, the bolt is tested
    /// against a plate solid.</summary>
    public const double BoltReachMm = 200;

    /// <summary>Maximum number of attached objects measured per call.</summary>
    public const int MaxObjectsPerCall = 300;

    /// <summary>
    /// Tolerance (mm) passed to SurfaceDistance when measuring weld polygon points.
    /// </summary>
    public static double TouchMm => 2;

    /// <summary>Wall-clock cap on one request's measurements.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(20);

    /// <summary>One handle the request moved: <paramref name="Before"/> is where it was,
    /// <paramref name="After"/> where the request put it. <paramref name="Extra"/> extends the reach
    /// for geometry edits riding this handle (see <see cref="OffsetHandle"/>).</summary>
    public readonly record struct Handle(Vec3 Before, Vec3 After, double Extra = 0);

    /// <summary>A weld, polygon weld or bolt group left behind by an edit.</summary>
    public sealed record Finding(string Kind, int Id, double? GapAfterMm, string Text);

    /// <summary>
    /// The handles that moved by more than <see cref="MinMoveMm"/>, pairing each point before the
    /// edit with the same point after it.
    /// </summary>
    public static List<Handle> MovedHandles(IReadOnlyList<Vec3> before, IReadOnlyList<Vec3> after)
    {
        var handles = new List<Handle>();
        // Points are paired by index; extra points on the longer list are ignored.
        for (var i = 0; i < Math.Min(before.Count, after.Count); i++)
        {
            // Strictly greater than MinMoveMm, so a move of exactly 0.5 mm is not counted.
            if ((after[i] - before[i]).Length > MinMoveMm)
            {
                handles.Add(new Handle(before[i], after[i]));
            }
        }
        return handles;
    }

    /// <summary>Classifies an edit by the fields it sets: "whole" when the profile or position
    /// changes, "ends" when only end offsets change, null otherwise.</summary>
    public static string? EditKind(IEnumerable<string> fields)
    {
        var list = fields.ToList();
        // Profile or position changes win over offset fields when both are present, so the result
        // is "whole".
        if (list.Any(f => f == "profile" || f.StartsWith("position.", StringComparison.Ordinal)))
        {
            return "whole";
        }
        return list.Any(f => f.StartsWith("startOffset.", StringComparison.Ordinal) || f.StartsWith("endOffset.", StringComparison.Ordinal))
            ? "ends"
            : null;
    }

    /// <summary>A handle at <paramref name="end"/> whose extra reach is how far the end offset moves
    /// from <c>(dx0, dy0, dz0)</c> to <c>(dx, dy, dz)</c>; a null component keeps the old value.
    /// Millimetres.</summary>
    public static Handle OffsetHandle(Vec3 end,
        double dx0, double dy0, double dz0, double? dx, double? dy, double? dz) =>
        new(end, end, new Vec3((dx ?? dx0) - dx0, (dy ?? dy0) - dy0, (dz ?? dz0) - dz0).Length);

    /// <summary>
    /// Whether the box <paramref name="min"/>..<paramref name="max"/> lies within
    /// <paramref name="reach"/> mm, grown by each handle's own extra reach, of the path of any handle
    /// (see <see cref="EditKind"/> for the kinds of edit). With no handles every box counts as near.
    /// </summary>
    public static bool NearHandles(IReadOnlyList<Handle>? handles, Vec3 min, Vec3 max, double reach = ReachMm) =>
        handles == null || handles.Any(h => BoxToSegment(min, max, h.Before, h.After) <= reach + h.Extra);

    /// <summary>Distance (mm) from an axis-aligned box (<paramref name="min"/>..<paramref name="max"/>)
    /// to the segment <paramref name="a"/>–<paramref name="b"/>: a convex function of the segment
    /// parameter, so a ternary search settles it, and the endpoint distances cap it.</summary>
    public static double BoxToSegment(Vec3 min, Vec3 max, Vec3 a, Vec3 b)
    {
        double ToBox(Vec3 p)
        {
            // Per-axis distance outside the box; zero on an axis where the point lies between min
            // and max.
            var dx = Math.Max(0, Math.Max(min.X - p.X, p.X - max.X));
            var dy = Math.Max(0, Math.Max(min.Y - p.Y, p.Y - max.Y));
            var dz = Math.Max(0, Math.Max(min.Z - p.Z, p.Z - max.Z));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        double lo = 0, hi = 1;
        for (var iter = 0; iter < 60; iter++)
        {
            var m1 = lo + (hi - lo) / 3;
            var m2 = hi - (hi - lo) / 3;
            // BoxToSegment is convex along the segment, so discarding the third with the larger
            // distance keeps the minimum; 60 rounds shrink the interval by (2/3)^60, about 3e-11.
            if (ToBox(a + (b - a) * m1) <= ToBox(a + (b - a) * m2))
            {
                hi = m2;
            }
            else
            {
                lo = m1;
            }
        }
        // The endpoint distances cap the result in case the search settled short of a minimum at
        // either end.
        return Math.Min(Math.Min(ToBox(a), ToBox(b)), ToBox(a + (b - a) * ((lo + hi) / 2)));
    }

    /// <summary>
    /// Whether a bolt at <paramref name="p"/> pierces the solid: <paramref name="p"/> lies inside it,
    /// or the segment reaching <paramref name="reach"/> mm either side of it along
    /// <paramref name="axis"/> crosses one of its faces or lies on one in its plane.
    /// </summary>
    public static bool Pierces(FaceSet solid, Vec3 p, Vec3 axis, double reach = BoltReachMm)
    {
        // A zero axis is kept as is rather than normalized, so the test reduces to the point p
        // alone.
        var a = axis.Length < 1e-9 ? axis : axis.Normalized();
        var s = p - (a * reach);
        var e = p + (a * reach);
        // A bolt whose position lies inside the solid counts without any face test.
        if (solid.Contains(p))
        {
            return true;
        }
        foreach (var face in solid.Faces)
        {
            var ds = face.N.Dot(s - face.O);
            var de = face.N.Dot(e - face.O);
            // A segment parallel to the face plane (equal signed distances) or wholly on one side
            // cannot cross it; only an end lying in the plane and inside the polygon still counts
            // as touching.
            if (ds * de > 0 || Math.Abs(ds - de) < 1e-12)
            {
                // a segment end lying in the face's plane: inside the polygon touches the solid
                if ((Math.Abs(ds) < 1e-6 && face.InsidePlanar(s)) ||
                    (Math.Abs(de) < 1e-6 && face.InsidePlanar(e)))
                {
                    return true;
                }
                continue;
            }
            // Fraction along s..e where the signed distance reaches zero; for ds = 30 and de = -10
            // the crossing sits at t = 0.75.
            var t = ds / (ds - de);
            if (face.InsidePlanar(s + ((e - s) * t)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>How many of the group's bolts pierce the solid (see <see cref="Pierces"/>, with
    /// <see cref="BoltReachMm"/>).</summary>
    public static int BoltsThrough(FaceSet solid, IReadOnlyList<Vec3> bolts, Vec3 axis)
    {
        return bolts.Count(p => Pierces(solid, p, axis, BoltReachMm));
    }

    /// <summary>The largest surface distance of the weld polygon's points from the solid; null for an
    /// empty polygon.</summary>
    public static double? PolygonOff(FaceSet solid, IReadOnlyList<Vec3> polygon) =>
        polygon.Count == 0 ? null : polygon.Max(p => solid.SurfaceDistance(p, TouchMm));

    /// <summary>
    /// Builds a weld finding from the gap between the two welded parts before and after the edit;
    /// null when the weld is not reported.
    /// </summary>
    public static Finding? Weld(int id, string weldLabel, string partLabel, string otherLabel,
        double? gapBefore, double? gapAfter, double tolerance)
    {
        // Reported only when the gap is over tolerance now and was not already over it before; a
        // joint that was apart before the edit is not blamed on it.
        if (gapAfter is not { } after || !(ModelAuditValidation.WeldGapOverTolerance(after, tolerance) && !WasApart(gapBefore, tolerance)))
        {
            return null;
        }
        return new Finding("weld", id, Math.Round(after, 1),
            FormattableString.Invariant($"{weldLabel} joins {partLabel} (edited) and {otherLabel}, which are now {WriteVerification.Mm(after)} mm apart") +
            (gapBefore is { } b ? FormattableString.Invariant($" ({WriteVerification.Mm(b)} mm before the edit)") : string.Empty) +
            ": the weld no longer joins them. The other part stayed where it was; move it to the new end " +
            "(obdedor_modify_part_handles or obdedor_move_objects) or re-create the weld.");
    }

    public static Finding? PolygonWeld(int id, string weldLabel, string partLabel,
        double? offBefore, double? offAfter, double tolerance)
    {
        // Same rule as Weld: over tolerance after, and not already off before the edit.
        if (offAfter is not { } after || after <= tolerance || WasApart(offBefore, tolerance))
        {
            return null;
        }
        return new Finding("polygonWeld", id, Math.Round(after, 1),
            FormattableString.Invariant($"{weldLabel}: its polygon stayed where it was and now lies up to {WriteVerification.Mm(after)} mm off {partLabel} (edited). ") +
            "Move the polygon (obdedor_modify_welds) or re-create the weld.");
    }

    public static Finding? Bolts(int id, string groupLabel, string partLabel, int bolts, int throughBefore, int throughAfter)
    {
        // A group that never passed through the part has nothing to lose, and a group that passes
        // through as many or more bolts is not reported.
        if (throughBefore == 0 || throughAfter >= throughBefore)
        {
            return null;
        }
        var lost = throughBefore - throughAfter;
        return new Finding("boltGroup", id, null,
            $"{groupLabel}: {lost} of its {bolts} bolt(s) no longer pass through {partLabel} (edited; {throughBefore} did before). " +
            "The bolt group stayed where it was; move it (obdedor_modify_bolt_groups or obdedor_move_objects) or the part.");
    }

    /// <summary>
    /// A missing earlier measurement counts as not apart, so the edit takes the blame for any gap
    /// found after it.
    /// </summary>
    public static bool WasApart(double? before, double tolerance) =>
        before is { } mm && ModelAuditValidation.WeldGapOverTolerance(mm, tolerance);

    public static WriteVerificationDto Verdict(int measured, IReadOnlyList<Finding> findings,
        int notChecked, string? notCheckedReason, IReadOnlyList<string> notes, double tolerance)
    {
        var details = findings.Select(f => f.Text).Concat(notes).ToList();
        // NaN stands for no measured gap, so bolt-only findings give a null maximum gap rather
        // than zero.
        var maxGap = findings.Where(f => f.GapAfterMm is not null).Select(f => f.GapAfterMm!.Value).DefaultIfEmpty(double.NaN).Max();
        // Any finding wins over the measured count; nothing measured and nothing found means the
        // check did not run.
        var status = findings.Count > 0 ? "drifted" : measured > 0 ? "verified" : "notChecked";
        string? reason = null;
        switch (status)
        {
            case "notChecked":
                // The caller's reason is used only when something was skipped; otherwise nothing
                // was attached near the handles.
                reason = notChecked > 0 && notCheckedReason is not null
                    ? notCheckedReason
                    : "no weld or bolt group is attached near the moved handles";
                break;
            // Reached for "verified" or "drifted" with skipped objects, noting them without
            // changing the status.
            case var _ when notChecked > 0:
                reason = $"{notChecked} attached object(s) not measured: {notCheckedReason ?? "their solids could not be read"}";
                break;
        }
        // Only the first eight details are shown, so the warnings stay short; the drifted count
        // still covers every finding.
        var shown = details.Count > 8
            ? details.Take(8).Concat(["... " + (details.Count - 8).ToString(CultureInfo.InvariantCulture) + " more."]).ToList() : details;
        return new(status, double.IsNaN(maxGap) ? null : Math.Round(maxGap, 1), tolerance, measured,
            findings.Count, 0, 0, 0, notChecked, shown.Count == 0 ? null : shown, reason);
    }

    /// <summary>
    /// The " VERIFICATION: ..." sentence for a weld/bolt drift; empty when nothing drifted.
    /// </summary>
    public static string Sentence(WriteVerificationDto verification) =>
        verification is { Status: "drifted" } v
            ? $" VERIFICATION: {v.Drifted} weld(s) or bolt group(s) at the edited geometry no longer reach their parts (a weld or bolt group does not move with a part edit); see verification.details."
            : string.Empty;
}

using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>
/// Where a CAD plane crosses a member's ends, and what fitting it to an end would cost. Pure arithmetic,
/// no Tekla call: the plane crosses the member's reference line, and the two ends are that line shifted
/// by the member's shrinkage.
/// </summary>
internal static class FittingEnds
{
    /// <summary>
    /// Plans fitting a member to a plane: which end the plane is nearer, where it crosses the
    /// reference line, and the signed length change. A null shift measures against the
    /// reference-line end instead of the solid end.
    /// </summary>
    public static Fit Plan(Vec3 origin, Vec3 normal, Vec3 start, Vec3 end, double? startShift, double? endShift)
    {
        var trimmed = PartCutReadOperations.Trim(origin, normal.Normalized(), start, end);
        if (trimmed.Trims == "parallel")
            return new Fit(null, null, null,
                "The plane is parallel to the member's axis (" + F(trimmed.Angle) +
                " degrees off square): it fits no end, and Tekla may reject the fitting.");

        // Any note other than "start" or "end", or a missing crossing parameter, means there is no
        // line to measure on.
        if (trimmed.Trims is not ("start" or "end") || trimmed.TrimsBy is not { } t)
            return new Fit(null, null, null, "The member has no reference line to measure the fit on.");

        var length = (end - start).Length;
        var direction = (end - start).Normalized();
        var refPoint = start + direction * t;
        var atStart = trimmed.Trims == "start";
        var shift = atStart ? startShift : endShift;
        // The solid start sits at -shift and the solid end at length + shift, both measured along
        // the reference line from its start.
        var solidEnd = atStart ? -(shift ?? 0.0) : length + (shift ?? 0.0);
        // Signed so that positive lengthens: for length 3000, end shift 10 and t 3050, the solid
        // end is at 3010 and the change is +40.
        var lengthChange = atStart ? solidEnd - t : t - solidEnd;
        var delta = System.Math.Round(lengthChange, 1);
        var on = shift is null ? "its reference-line end (the solid end could not be measured)" : "its solid end";
        // Anything under 0.05 mm would print as zero after rounding, so it is reported as no
        // change.
        var effect = System.Math.Abs(delta) < 0.05
            ? "changes nothing: " + on + " is already on the plane"
            : (delta > 0 ? "lengthens" : "shortens") + " the member by " +
              F(System.Math.Abs(delta)) + " mm against " + on;

        return new Fit(
            trimmed.Trims,
            refPoint,
            delta,
            "Fits the " + trimmed.Trims + " (the plane crosses the axis at " +
            F(refPoint.X) + ", " + F(refPoint.Y) + ", " + F(refPoint.Z) + ", " + F(t) +
            " mm from the reference start, " + F(trimmed.Angle) + " degrees off square): " + effect + ".");
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale; a null prints
    /// as 0.
    /// </summary>
    private static string F(double? value) => (value ?? 0.0).ToString("0.#", CultureInfo.InvariantCulture);

    /// <param name="End">"start" or "end"; none when the plane misses the member's axis.</param>
    /// <param name="Point">Where the plane crosses the reference line.</param>
    /// <param name="LengthChange">
    /// The member's length change against the measured solid end; fitting the <paramref name="End"/> to the
    /// plane lengthens or shortens the member by this much.
    /// </param>
    internal sealed record Fit(string? End, Vec3? Point, double? LengthChange, string Text);
}

namespace TeklaMcpServer.Services;

/// <summary>
/// Coordinate frame of one member end's cross-section plane:
/// `+Outward` is the plane's outward normal
/// (`s(X) = (X−PlanePoint)·Outward` is negative behind the plane
/// and positive beyond it),
/// `+Axis` is the member axis direction at this end,
/// `+Up` and `+Side` span the cross-section plane, and the
/// [UpMin, UpMax] × [SideMin, SideMax] bounds give the section's extent
/// along them.
/// </summary>
internal sealed record MemberEndFrame(
    Vec3   PlanePoint,
    Vec3   Outward,
    Vec3   Axis,
    Vec3   Up,
    Vec3   Side,
    double UpMin,
    double UpMax,
    double SideMin,
    double SideMax
)
{
    /// <summary>Signed cut-plane (outward-normal) coordinate of `p`.</summary>
    public double S(Vec3 p) => (p - PlanePoint).Dot(Outward);

    /// <summary>
    /// True, when `p` lies within the section bounds (up, side),
    /// inflated by `margin` to tolerate jitter at the boundary.
    /// </summary>
    public bool WithinSection(Vec3 p, double margin)
    {
        // Up and Side are used as given; if they are not unit length, u and sd are scaled and the
        // bounds must match that scale.
        var dp = p - PlanePoint;
        var u = dp.Dot(Up);
        var sd = dp.Dot(Side);
        // The margin widens both ends of both ranges; a negative margin would shrink the section
        // instead.
        return u >= UpMin - margin && u <= UpMax + margin && sd >= SideMin - margin && sd <= SideMax + margin;
    }
}

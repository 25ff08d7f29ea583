namespace TeklaMcpServer.Services
{
    /// <summary>A member's section at the coped end, as far as a cope needs it: the end's centre point,
    /// the directions into the member, up and sideways, the section's height, width, flange and web
    /// thickness, root radius, and the member's length.</summary>
    internal sealed record CopeMemberSection(
        string Profile,
        Vec3 EndCentre,
        Vec3 Into,
        Vec3 Up,
        Vec3 Side,
        double Height,
        double Width,
        double FlangeThickness,
        double WebThickness,
        double RootRadius,
        double Length);

}

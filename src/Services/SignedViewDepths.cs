/*
 * Groups a plane distance with upward and downward view depths.
 */
namespace TeklaMcpServer.Services
{
    internal sealed record SignedViewDepths(double PlaneDistance, double ViewDepthUp, double ViewDepthDown);
}

/*
 * Pairs a plane point with three axis vectors describing a frame.
 */
namespace TeklaMcpServer.Services
{
    internal sealed record ModelViewFrame(Vec3 PlanePoint, Vec3 X, Vec3 Y, Vec3 Z);
}

/*
 * Describes a view as a candidate by its identifier, kind, normal vector and containment flag.
 */
namespace TeklaMcpServer.Structure
{
    public sealed record ErectionViewCandidate(
        int ViewId,
        string Kind,
        double[] Normal,
        bool Contains);
}

/*
 * Immutable record whose OmitsLip defaults to false and Meaning to null.
 */
namespace TeklaMcpServer.Services
{
    public sealed record ParametricCandidate(
        string Name,
        string Prefix,
        string Family,
        bool OmitsLip = false,
        string? Meaning = null);
}

/*
 * Immutable record of one scored profile search result and its type.
 */
namespace TeklaMcpServer.Services
{
    public sealed record ProfileSearchHit(
        string Name,
        string Family,
        string Match,
        double Score,
        string TeklaType,
        string SubType);
}

using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One member asked after in a relative-level read: what was given, its model and
    /// view ids, or why it could not be found.
    /// </summary>
    internal sealed record LevelMarkTarget(
        string Given,
        int? ModelId,
        int? ViewId,
        string? Error);
}

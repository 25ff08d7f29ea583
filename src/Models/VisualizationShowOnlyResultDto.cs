using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of a visualization/show_only_models call: how many of the
    /// requested logical GUIDs were resolved to current modelIds, and
    /// which ones were not found. Empty NotFound list means all requested
    /// models were placed in the show-only filter successfully.
    /// </summary>
    public sealed record VisualizationShowOnlyResultDto(
        int Requested,
        int Resolved,
        int TargetCount,
        int Affected,
        IReadOnlyList<string> NotFound,
        bool Success,
        string Message);
}

using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of a visualization/redraw call: the scope requested, how many
    /// views were considered, how many were redrawn, and their names.
    /// </summary>
    public sealed record VisualizationRedrawResultDto(
        string Scope,
        int ViewCount,
        int Redrawn,
        IReadOnlyList<string> ViewNames);
}

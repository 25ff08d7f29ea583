using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of tekla_get_connected_parts (Phase B Batch 2).
    /// Reports the parts whose axis-line bounding box comes within a gap
    /// radius of the target part — the connecting members (gusset, plate,
    /// weld part) that a joint-level feature needs to discover.
    /// </summary>
    public sealed record GetConnectedPartsResultDto(
        string Guid,
        double GapGiven,
        bool ExpandedForAxisRelation,
        int ConnectedCount,
        int TruncatedCount,
        double Cx,
        double Cy,
        double Cz,
        IReadOnlyList<ConnectedPartDto> Connected,
        string Note);
}

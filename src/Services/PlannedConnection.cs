using System.Collections.Generic;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The geometry of a planned connection in plain numbers, so it can be compared with the
    /// present model: its plates and its bolt groups.
    /// </summary>
    public sealed record PlannedConnectionGeometry(
        IReadOnlyList<PlannedPlate> Plates,
        IReadOnlyList<PlannedBoltGroup> BoltGroups);

    /// <summary>One planned plate: its name, its corners, its thickness and its normal.</summary>
    public sealed record PlannedPlate(string Name, IReadOnlyList<PointDto> Corners, double Thickness, PointDto Normal);
}

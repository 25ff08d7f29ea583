using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A planned shape: its points, bolt positions, thickness, label and bolt length.
    /// </summary>
    public sealed record PlannedShape(
        string Id,
        IReadOnlyList<PointDto> Points,
        IReadOnlyList<PointDto> Bolts,
        double? Thickness,
        string Label,
        double? BoltLength = null);
}

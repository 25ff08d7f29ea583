using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>Full gusset weld report.</summary>
    public sealed record GussetWeldDto(
        string Name,
        string Kind,
        double Size,
        bool Shop,
        IReadOnlyList<PointDto> Points,
        string Description,
        string Guid);
}

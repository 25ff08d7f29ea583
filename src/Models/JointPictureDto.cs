using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>A captioned assembly picture: the matching drawing views, the bolt
    /// schedule lines, and the caption notes.</summary>
    public sealed record JointPictureDto(
        string? Caption, IReadOnlyList<string>? Views, IReadOnlyList<string>? Schedule, IReadOnlyList<string>? Notes);
}

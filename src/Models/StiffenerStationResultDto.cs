using System;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One stiffener station along a parent member: its index, the
    /// source it was derived from, its distance from the start and the
    /// end of the member, and the point on the member centre line.
    /// </summary>
    public sealed record StiffenerStationResultDto(
        int Index,
        string Source,
        double Along,
        double AlongFromEnd,
        PointDto CentreLinePoint);
}

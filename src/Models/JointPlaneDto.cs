namespace TeklaMcpServer.Models
{
    /// <summary>A joint-detail working-plane axis: the member and axis name, its origin point,
    /// its normal vector, and whether it is a global working plane.</summary>
    public sealed record JointPlaneDto(string? Member, string? Name, PointDto? Point, VectorDto? Normal, string? Global);
}

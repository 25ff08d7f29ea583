namespace TeklaMcpServer.Models
{
    /// <summary>A plate the joint's members are linked through, and how it reaches each of them.</summary>
    public sealed record ThroughPlateDto(string Guid, int Id, string Profile, string ToPrimary, string ToSecondary);
}

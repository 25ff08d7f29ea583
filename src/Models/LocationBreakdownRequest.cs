namespace TeklaMcpServer.Models
{
    using System.Collections.Generic;

    /// <summary>Location-breakdown request body.</summary>
    public sealed record LocationBreakdownRequest(
        string SiteName,
        string SiteDescription,
        string BuildingName,
        string BuildingDescription,
        double Margin,
        double? BottomElevation,
        double? TopElevation,
        IReadOnlyList<LocationStoreyInputDto>? Storeys);
}

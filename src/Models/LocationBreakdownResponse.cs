/*
 * Immutable records nest breakdown results: a site lists buildings, and each building lists its
 * storeys with elevations and object counts.
 */
namespace TeklaMcpServer.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>Results of a location-breakdown operation.</summary>
    public sealed record LocationStoreyDto(string Name, double Elevation, int Objects);
    public sealed record LocationBuildingDto(
        string Name, string Guid, double BottomElevation, double TopElevation,
        IReadOnlyList<LocationStoreyDto> Storeys);
    public sealed record LocationSiteDto(
        string Name, string Guid, IReadOnlyList<LocationBuildingDto> Buildings);
    /// <summary>
    /// Same as LocationStoreyDto but without an object count.
    /// </summary>
    public sealed record SuggestedStoreyDto(string Name, double Elevation);
}

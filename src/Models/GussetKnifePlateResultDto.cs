#nullable enable
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Knife-plate result attached to one brace end, with enough geometry for
    /// review and SolidWorks handoff.
    /// </summary>
    /// <param name="Profile">Brace profile</param>
    /// <param name="Width">Measured perpendicular knife-plate work-point width</param>
    /// <param name="Length">Fitting length along the brace centerline</param>
    /// <param name="BraceOffset">Measured offset from brace end to knife start</param>
    /// <param name="FromStation">Station on the brace centerline where the knife plate starts</param>
    /// <param name="ToStation">Station on the brace centerline where the knife plate ends</param>
    /// <param name="Insertion">Friction-bolt insertion distance, mm</param>
    /// <param name="BoltSize">Friction-bolt diameter, mm</param>
    /// <param name="BoltStandard">Tekla standard name, e.g. "FR_FC_B - HEX"</param>
    /// <param name="BoltType">Tekla bolt type, e.g. "Bearing-type bolt" or "Friction-type bolt"</param>
    /// <param name="BoltStations">
    /// Stations, mm from the brace work end, outermost first.
    /// These are construction stations for the resolved BoltStations grid.
    /// </param>
    /// <param name="BoltPositions">
    /// Resolved Tekla world positions for the hole-line bolts. This is the
    /// authoritative location for review and SolidWorks because native and
    /// deep-searched cut/clip ports can differ from construction stations.
    /// </param>
    /// <param name="Hole">Hole-line distance, mm</param>
    public sealed record GussetKnifePlateResultDto(
        string Profile,
        double Width,
        double Length,
        double BraceOffset,
        double FromStation,
        double ToStation,
        double Insertion,
        double BoltSize,
        string BoltStandard,
        string BoltType,
        IReadOnlyList<double> BoltStations,
        IReadOnlyList<PointDto> BoltPositions,
        double Hole,
        string? KnifePlateGuid,
        string? BoltGroupGuid);
}

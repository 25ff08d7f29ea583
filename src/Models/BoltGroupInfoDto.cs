/*
 * Immutable positional record describing one bolt group: its standard, size and length settings,
 * which bolt, nut and washer pieces are on, defining points, spacing, positions, axis vectors,
 * bolted parts and a problem text.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The last three parameters default to null and may be omitted, and the generated equality
    /// compares the list members by reference.
    /// </summary>
    public sealed record BoltGroupInfoDto(
        string Guid,
        int Id,
        string Type,
        string BoltStandard,
        double BoltSize,
        string BoltType,
        double Tolerance,
        double CutLength,
        double ExtraLength,
        bool ThreadInMaterial,
        bool Bolt,
        bool Nut1,
        bool Nut2,
        bool Washer1,
        bool Washer2,
        bool Washer3,
        PointDto FirstPoint,
        PointDto SecondPoint,
        IReadOnlyList<double> SpacingX,
        IReadOnlyList<double> SpacingY,
        double? NumberOfBolts,
        double? CircleDiameter,
        int? BoltCount,
        IReadOnlyList<PointDto> BoltPositions,
        bool PositionsTruncated,
        VectorDto? BoltAxis,
        VectorDto? YDirection,
        IReadOnlyList<BoltedPartDto> Parts,
        string Problem,
        BoltHolesInfoDto Holes = null,
        double? BoltLength = null,
        string? BoltLengthNote = null);
}

using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Bolt pattern for a cap plate.
    /// </summary>
    public sealed record CapPlateBoltPattern(
        int Rows,
        int Columns,
        double PitchAlong,
        double PitchAcross,
        double Size,
        string Standard,
        double OffsetAlong,
        double OffsetAcross,
        string BoltType,
        BoltOptionsDto BoltOptions);

    /// <summary>
    /// Optional bearing piece welded under the cap plate.
    /// </summary>
    public sealed record CapPlateBearingSpec(
        double Thickness,
        double? Length,
        double? Width,
        string Material,
        double? WeldSize);

    /// <summary>
    /// User spec for generating a cap plate connection between a column and a member.
    /// </summary>
    public sealed record CapPlateConnectionSpec(
        string Column,
        string Member,
        double PlateThickness,
        double? PlateLength,
        double? PlateWidth,
        double Overhang,
        string PlateMaterial,
        double MaxFit,
        double MaxEccentricity,
        CapPlateBoltPattern Bolts,
        double? WeldSize,
        bool AllowExisting = false,
        bool Preview = false,
        bool Sketch = false,
        CapPlateBearingSpec Bearing = null);
}

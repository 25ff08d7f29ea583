/*
 * Declares two immutable records: one groups the settings that name two members and give the
 * plate, gap, bolt, haunch and weld values; the other describes one member's profile, dimensions
 * and position.
 */
using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Plate width, plate height and weld size are nullable, so they may be left without a value;
    /// the last three flags default to false, so callers may omit them.
    /// </summary>
    public sealed record HollowSpliceSpec(
        string First,
        string Second,
        double PlateThickness,
        double? PlateWidth,
        double? PlateHeight,
        double PlateOffset,
        string JointPlane,
        double Gap,
        double MaxGap,
        double MaxFit,
        double MaxAngle,
        HollowSpliceBoltPattern Bolts,
        HollowSpliceHaunchSpec Haunches,
        double? WeldSize,
        string PlateMaterial,
        string PlateName,
        string HaunchName,
        bool AllowDifferentProfiles,
        bool AllowExisting = false,
        bool Preview = false,
        bool Sketch = false);

    internal sealed record HollowSpliceMember(
        string Role,
        int Id,
        string Profile,
        string ProfileType,
        double Height,
        double Width,
        double Wall,
        Vec3 Start,
        Vec3 End,
        Vec3 Up,
        string? Guid = null)
    {
        /// <summary>
        /// Flange and web thickness are not constructor parameters, so they stay 0 unless set in an
        /// object initializer or a with expression.
        /// </summary>
        public double FlangeThickness { get; init; }
        public double WebThickness { get; init; }
    }
}

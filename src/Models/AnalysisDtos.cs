using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    // ===================================================================
    // Section-aware analysis DTOs
    //
    // These carry the shape of a part as cut by a section plane.
    // Complete and Truncated report whether the section was taken in full.
    // ===================================================================

    // One section outcome for one part, with its polygons in the plane.
    public sealed record PartSectionDto(
        string Guid,
        int Id,
        string PartType,
        string Profile,
        string SolidType,
        string Method,
        SectionPlaneDto Plane,
        int RegionCount,
        int HoleCount,
        bool Complete,
        bool Truncated,
        int TotalPoints,
        IReadOnlyList<SectionPolygonDto> Polygons,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string Comparison = null,
        string Message = null);

    // As-built outline for one part: outer ring, holes, other regions,
    // the computed area and, where known, thickness and mid-plane offset.
    public sealed record AsBuiltOutlineDto(
        string SolidType,
        string Method,
        bool Complete,
        bool Truncated,
        int RegionCount,
        double Area,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<PointDto> Outer = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<IReadOnlyList<PointDto>> Holes = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<IReadOnlyList<PointDto>> OtherRegions = null,
        double? Thickness = null,
        double? MidPlaneOffset = null,
        string Message = null);
}

namespace TeklaMcpServer.Models
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    /// <summary>
    /// One outward face of a part solid, derived from Tekla's triangulated faceted
    /// brep. Faces that share a normal and plane (the triangles of one big panel)
    /// are merged into a single entry whose <see cref="Area"/> is the real
    /// world-space surface area. Normals are unit vectors outward of the part.
    /// </summary>
    public sealed record PartFaceDto(
        VectorDto Normal,
        double Offset,
        double Area,
        PointDto Centroid,
        int FaceCount,
        int VertexCount,
        int HoleCount,
        // Verbose companions, serialized only when they are set:
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] System.Collections.Generic.IReadOnlyList<PointDto>? Vertices = null);

    /// <summary>Exact geometry of a part from its real Tekla solid brep.</summary>
    public sealed record PartGeometryDto(
        string Guid,
        int Id,
        string PartType,
        string? Profile,
        string? Material,
        string? SolidType,
        // Verbose forensics, serialized only when they are set:
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PartLineDto? ReferenceLine = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PartLineDto? CenterLine = null,
        CoordinateSystemDto? CoordinateSystem = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] OrientedBoxDto? OrientedBox = null,
        BoundingBoxDto? Aabb = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Thickness = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MaterialSide = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? FaceGroupCount = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? FacetedFaces = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? FacesTruncated = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PartFaceDto>? Faces = null,
        string? Message = null);
}

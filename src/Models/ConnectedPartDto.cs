namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One part returned by tekla_get_connected_parts.
    /// Profile/Material/ContactSide are empty strings when not applicable
    /// (never null — matches the peer-DTO convention).
    /// </summary>
    public sealed record ConnectedPartDto(
        string Guid,
        string ObjectType,
        string Kind,
        string Name,
        string Profile,
        string Material,
        string ContactSide,
        double Gap,
        string Relation,
        string TargetFace,
        double? FaceDepth,
        string Detail,
        // Axis overlap in mm; 0.0 when not determined.
        double Overlap = 0.0);
}

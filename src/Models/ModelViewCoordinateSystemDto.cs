namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A model view's coordinate system. Origin lives in model
    /// coordinates; the three axes are unit vectors (Tekla normalises
    /// CoordinateSystem.AxisX/Y/Z already, so we don't re-normalise here).
    ///
    /// Profile objects (Beam.Profile.Position, Beam.Profile.Rotation,
    /// plate/cast unit profile affine) live in the part's local frame,
    /// which is a translate-plus-axis-permutation of model axes (Tekla
    /// picks per-part lcs from default rules unless UDA workflows fight
    /// it). To produce model-frame coordinates an AI can directly drop
    /// into a drawing screenshot, it needs the view this profile is
    /// being shown in. This DTO carries that.
    /// </summary>
    public sealed record ModelViewCoordinateSystemDto(
        PointDto Origin,
        VectorDto AxisX,
        VectorDto AxisY,
        VectorDto AxisZ);
}

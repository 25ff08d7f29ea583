using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>Actual local point chain for a Tekla.Structures.Drawing.DimensionSet.</summary>
    public sealed record DrawingDimensionGeometryDto(
        int? SetId,
        string SetType,
        double? UpX,
        double? UpY,
        double? DistanceModelMm,
        double? DistancePaperMm,
        int? SegmentCount,
        IReadOnlyList<DrawingDimensionSegmentDto> Segments,
        string Note = null);
}

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>One object selected or created in an active Tekla drawing</summary>
    public sealed record DrawingObjectDto(
        string Type,
        int? Id,
        string Guid,
        int? ModelId,
        string ModelGuid,
        DrawingObjectGeometryDto Geometry = null,
        int? ViewId = null,
        DrawingModelObjectDto ModelObject = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string MarkedType = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<int> MarkedAlso = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        DrawingDimensionGeometryDto Dimension = null);
}

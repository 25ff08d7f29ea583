using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result record of one stiffener plate: its station and position,
    /// side, profile, material, corner points, face planes, welds and
    /// notes, plus the created guid and id and, when read back, the
    /// read-back points and their largest deviation.
    /// </summary>
    public sealed record StiffenerPlateDto(
        int Station,
        double Along,
        string Side,
        VectorDto SideDirection,
        string Profile,
        string Material,
        IReadOnlyList<PointDto> Points,
        string FacePlanes,
        IReadOnlyList<StiffenerWeldDto> Welds,
        IReadOnlyList<string> Notes,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string Guid = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        int? Id = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<PointDto> ReadBack = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        double? ReadBackMaxDeviation = null);
}

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One entity inside a <c>dxf.execute</c> bundle's <c>items</c> list.
    /// </summary>
    public sealed record DxfItemDto(
        string Type,
        string Layer,

        // Entity-specific optional fields: populated only for the matching Type (line, arc,
        // angledim, text, etc.).
        DxfXYDto? Start = null,
        DxfXYDto? End = null,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double? Length = null,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double? Angle = null,
        IReadOnlyList<DxfXYDto>? Vertices = null,
        IReadOnlyList<double>? Bulges = null,
        bool? Closed = null,
        DxfXYDto? Centre = null,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double? Radius = null,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double? Diameter = null,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double? StartAngle = null,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double? EndAngle = null,
        DxfExtentsDto? Extents = null,
        string? Block = null,
        int? Insert = null,
        string? Handle = null);

    /// <summary>
    /// One block insert, carrying its placement, attributes and handle.
    /// </summary>
    public sealed record DxfInsertDto(
        int Index,
        string Block,
        string Layer,
        DxfXYDto At,

        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double Rotation,

        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double ScaleX,

        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double ScaleY,

        bool Mirrored,

        DxfExtentsDto Extents,
        int? Columns = null,
        int? Rows = null,
        IReadOnlyDictionary<string, string>? Attributes = null,
        string? Handle = null,
        bool? FarFromBase = null);
}

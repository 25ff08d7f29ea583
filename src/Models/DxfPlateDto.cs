/*
 * Immutable record for one plate entry; its six numeric measurements, Width through Area, use
 * DxfNumberJsonConverter during System.Text.Json serialization instead of the default double
 * handling.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Only the last four parameters are optional and default to null, so an entry can be built without
/// vertices or block, insert and handle references.
/// </summary>
public sealed record DxfPlateDto(
    string Source,
    string Layer,
    string Shape,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
    double Width,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
    double Height,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
    double Length,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
    double Breadth,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
    double Angle,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
    double Area,
    DxfXYDto Centre,
    DxfXYDto Min,
    DxfXYDto Max,
    int VertexCount,
    bool HasArcs,
    IReadOnlyList<DxfXYDto>? Vertices = null,
    string? Block = null,
    int? Insert = null,
    string? Handle = null);

/*
 * Holds one cutter as an immutable JSON record; Origin, Min and Max are left out of the serialized
 * output when null.
 */
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// The property: target puts each JsonIgnore on the generated property, where the serializer reads
/// it, not on the constructor parameter.
/// </summary>
public sealed record PartCutterDto(
    int Id,
    string Name,
    string Profile,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PointDto Origin,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PointDto Min,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PointDto Max);

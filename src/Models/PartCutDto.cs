/*
 * Describes one cut on a part as an immutable record for System.Text.Json output, in which most
 * optional members are left out of the JSON when they are null.
 */
namespace TeklaMcpServer.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Text has no ignore attribute, so it is written even when null; Near and FromEnd default to null,
/// so constructor calls can leave them out.
/// </summary>
public sealed record PartCutDto(
    string Kind,
    string Guid,
    int Id,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointDto? Origin,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] VectorDto? Normal,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? AngleToAxis,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Trims,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Station,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? TrimsBy,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PartCutterDto? Cutter,
    string? Text,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Near = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? FromEnd = null);

/*
 * Groups a part's identity, its profile, its optional reference and as-built geometry and its cuts
 * into one immutable record for JSON output, leaving out null optional values.
 */
namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Cuts has no ignore attribute, so it is always written.
/// </summary>
public sealed record PartCutsDto(
    string Guid,
    int Id,
    string Type,
    string Name,
    string Profile,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointDto? ReferenceStart,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointDto? ReferenceEnd,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Length,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointDto? AsBuiltStart,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointDto? AsBuiltEnd,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? StartShift,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? EndShift,
    IReadOnlyList<PartCutDto> Cuts,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note)
{
    /// <summary>
    /// This is set through an object initializer rather than the constructor, so it stays null and
    /// is left out of the JSON unless it is assigned.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PartSurfaceTreatmentDto>? SurfaceTreatments { get; init; }
}

using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>One surface treatment of a part as it is read: guid (or id), kind, thickness, type name,
    /// material and whether the part's own cuts cut it.</summary>
    public sealed record PartSurfaceTreatmentDto(
        string Guid,
        int Id,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
        string Type,
        double Thickness,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TypeName,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Material,
        bool CutByFatherBooleans);

    /// <summary>One treatment made (or, on a dry run, planned) on a face of a part: its guid once made, the
    /// face and its area in square metres.</summary>
    public sealed record SurfaceTreatmentMadeDto(
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Guid,
        string Face,
        double AreaM2);

    /// <summary>The section factor of a profile (fire protection): heated perimeter (mm), section area (mm2)
    /// and Am/V (1/m, written amV), measured on the end face of the first part of that profile; Note says why
    /// one is missing.</summary>
    public sealed record SectionFactorDto(
        string Profile,
        int Parts,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Perimeter,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Area,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("amV")] double? Amv,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note);
}

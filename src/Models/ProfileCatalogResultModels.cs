using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Section properties of a profile.
    /// </summary>
    public sealed record ProfileSectionPropertiesDto(
        [property: JsonPropertyName("area")] ProfileValueDto Area,
        [property: JsonPropertyName("weightPerLength")] ProfileValueDto WeightPerLength,
        [property: JsonPropertyName("iy")] ProfileValueDto Iy,
        [property: JsonPropertyName("iz")] ProfileValueDto Iz,
        [property: JsonPropertyName("wy")] ProfileValueDto Wy,
        [property: JsonPropertyName("wz")] ProfileValueDto Wz,
        [property: JsonPropertyName("note")] string Note);

    /// <summary>
    /// A profile catalog entry.
    /// </summary>
    public sealed record ProfileEntryDto(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("resolvedName")] string ResolvedName,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("subType")] string SubType,
        [property: JsonPropertyName("shape")] string Shape,
        [property: JsonPropertyName("dimensions")] ProfileDimensionSetDto Dimensions,
        [property: JsonPropertyName("sectionProperties")] ProfileSectionPropertiesDto SectionProperties,
        [property: JsonPropertyName("parameters")] IReadOnlyList<ProfileParameterDto> Parameters,
        [property: JsonPropertyName("suggestions")] IReadOnlyList<string> Suggestions,
        [property: JsonPropertyName("partCount")] int PartCount,
        [property: JsonPropertyName("notes")] IReadOnlyList<string> Notes);
}

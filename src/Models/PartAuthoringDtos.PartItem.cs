using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// One element of the <c>parts</c> array.
/// Every part carries its own <c>Type</c> discriminator.
/// </summary>
public sealed record PartItemDto(
    string Type,
    IReadOnlyList<PartPointDto> Points,
    string Profile,
    string Material,
    double? Height = null,
    string? PartClass = null,
    string? Name = null,
    string? Finish = null,
    PositionInputDto? Position = null,
    PointOffsetInputDto? StartOffset = null,
    PointOffsetInputDto? EndOffset = null,
    OrientInputDto? Orient = null)
{
    /// <summary>Unknown top-level keys, for forward compatibility.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Composite shape result: the part's reflected outline (GLOBAL corners -
/// always on the GA-coincident reference plane) plus, when it has one,
/// the delegated detail-local as-built outline.
/// </summary>
public sealed record PartOutlineResultDto(
    string Guid,
    int Id,
    string PartType,
    string Profile,
    string Material,
    int PointCount,
    IReadOnlyList<PointDto> Points,
    PointDto MinPoint,
    PointDto MaxPoint,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    AsBuiltOutlineDto? AsBuilt)
{
    /// <summary>
    /// Copies every field from the outline unchanged except Message, which gets the extra text
    /// appended after one space; a null or empty extra message keeps the outline's message as is.
    /// AsBuilt passes through, and when null it is left out of the JSON.
    /// </summary>
    public static PartOutlineResultDto From(PartOutlineDto outline, AsBuiltOutlineDto? asBuilt, string extraMessage)
        => new(
            outline.Guid, outline.Id, outline.PartType, outline.Profile, outline.Material,
            outline.PointCount, outline.Points, outline.MinPoint, outline.MaxPoint,
            string.IsNullOrEmpty(extraMessage) ? outline.Message : outline.Message + " " + extraMessage,
            asBuilt);
}

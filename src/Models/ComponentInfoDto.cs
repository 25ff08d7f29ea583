/*
 * Immutable records describe the components found on model objects. A list result holds one entry
 * per object, and each entry lists that object's components. Being records, instances compare by
 * value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    public sealed record ComponentAttributeDto(
        string Name,
        string Value,
        string Type);

    public sealed record ComponentInfoDto(
        string Guid,
        int Id,
        string Type,
        string Name,
        int Number,
        string Status);

    public sealed record ObjectComponentsDto(
        string Guid,
        bool Found,
        string Message,
        string Type,
        IReadOnlyList<ComponentInfoDto> Components,
        bool Truncated);

    /// <summary>
    /// Inventory defaults to null. With JsonIgnore set to WhenWritingNull, it is left out of the
    /// serialized JSON unless a value is supplied.
    /// </summary>
    public sealed record ListComponentsResultDto(
        string Source,
        int ObjectCount,
        int TotalComponents,
        bool Truncated,
        string Message,
        IReadOnlyList<ObjectComponentsDto> Objects,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        ComponentInventoryDto Inventory = null);
}

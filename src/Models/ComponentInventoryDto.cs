/*
 * Immutable records carry a component inventory and component inputs, shaped for System.Text.Json
 * output. The inventory record nests one entry per component type.
 */
namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// The last four members default to null and are left out of the JSON when null, so they appear
/// only when a value is set.
/// </summary>
public sealed record ComponentTypeInventoryDto(
    string Name,
    int Number,
    string Kind,
    string Origin,
    int Count,
    IReadOnlyList<int> ExampleIds,
    IReadOnlyList<string> ProfilePairs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExposedParameters = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Parameters = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, int>? Problems = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note = null);

public sealed record ComponentInventoryDto(
    int Components,
    int Types,
    int InputsRead,
    bool Truncated,
    string Filter,
    IReadOnlyList<ComponentTypeInventoryDto> ComponentTypes);

/// <summary>
/// Both members are optional, so an input may carry a Guid, points, both or neither.
/// </summary>
public sealed record ComponentInputDto(
    string? Guid = null,
    IReadOnlyList<PointDto>? Points = null);

public sealed record ResolvedInputDto(
    string Role,
    string? Guid,
    string? Type,
    IReadOnlyList<PointDto>? Points);

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// One part (plate / profile / pad …) found inside a component.
/// <para><c>Id</c>, <c>Role</c> and <c>At</c> are omitted from the JSON output when they are <c>null</c>.</para>
/// </summary>
public sealed record ComponentPartDto(
    string Guid,
    string ObjectType,
    string Name,
    string Profile,
    string Material,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Id = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Role = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? At = null);

/// <summary>
/// One bolt-group summary: the bolt name, the number of groups, the number of bolts and the group ids.
/// </summary>
public sealed record ComponentBoltGroupsDto(
    string Bolt,
    int Groups,
    int Bolts,
    IReadOnlyList<int> Ids);

/// <summary>
/// One weld summary: the weld name, the number of welds and their ids.
/// </summary>
public sealed record ComponentWeldsDto(
    string Weld,
    int Count,
    IReadOnlyList<int> Ids);

/// <summary>
/// One child-count summary: the child type, the number of children and their ids.
/// </summary>
public sealed record ComponentChildCountDto(
    string Type,
    int Count,
    IReadOnlyList<int> Ids);

/// <summary>
/// One component input, holding either input objects or input points.
/// <para><c>Objects</c> and <c>Points</c> are omitted from the JSON output when they are <c>null</c>.</para>
/// </summary>
public sealed record ComponentInputItemDto(
    int Index,
    string Type,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ObjectSummaryDto>? Objects = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PointDto>? Points = null);

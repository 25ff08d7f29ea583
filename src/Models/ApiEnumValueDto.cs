/*
 * Immutable enum-value record; a null Summary is left out when serialized to JSON.
 */
namespace TeklaMcpServer.Models;

using System.Text.Json.Serialization;

public sealed record ApiEnumValueDto(
    string Name,
    string Value,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Summary,
    bool Obsolete
);

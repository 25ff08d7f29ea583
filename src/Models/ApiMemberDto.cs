/*
 * Immutable record describing one member of a type, with its signature and obsolescence, for JSON
 * output.
 */
namespace TeklaMcpServer.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Settable is a nullable bool, so a null value can be dropped from the JSON along with a null
/// ObsoleteMessage or Summary.
/// </summary>
public sealed record ApiMemberDto(
    string Kind,
    string Name,
    string Signature,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Settable,
    bool Static,
    string DeclaringType,
    bool Obsolete,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ObsoleteMessage,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Summary
);

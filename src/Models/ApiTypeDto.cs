/*
 * Immutable record describing one type, with its base chain, interfaces and obsolescence, for JSON
 * output.
 */
namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// BaseChain and Interfaces are IReadOnlyList, which offers no mutation methods; a null Summary or
/// ObsoleteMessage is left out of the JSON.
/// </summary>
public sealed record ApiTypeDto(
    string Name,
    string FullName,
    string Namespace,
    string Kind,
    string Assembly,
    IReadOnlyList<string> BaseChain,
    IReadOnlyList<string> Interfaces,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Summary,
    bool Obsolete,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ObsoleteMessage,
    string Signature
);

/*
 * Holds plain data for defining a custom component: a settings record with an allow flag and its
 * source, and a request naming objects by Id and Guid.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services;

public sealed record CustomComponentDefineSettings(bool AllowDefine, string Source)
{
    public const string AllowDefineVariable = "TEKLA_MCP_ALLOW_DEFINE_CUSTOM_COMPONENT";
}

/// <summary>One object identity as Id+Guid.</summary>
public readonly record struct DefineObjectRef(int Id, string Guid);
/// <summary>
/// PauseMs defaults to 700 when a caller leaves it out.
/// </summary>
public sealed record CustomComponentDefineRequest(
    string RunId,
    string Name,
    string Description,
    string Identifier,
    int TypeIndex,
    IReadOnlyList<DefineObjectRef> Objects,
    DefineObjectRef Primary,
    IReadOnlyList<DefineObjectRef> Secondaries,
    string ResultFolder,
    int PauseMs = 700);

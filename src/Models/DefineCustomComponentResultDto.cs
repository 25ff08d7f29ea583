/*
 * Holds the result of defining a custom component. The positional values are always set, while the
 * init-only properties default to null and are filled only for instance, export or macro details.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of defining a Tekla custom component definition.
/// </summary>
public sealed record DefineCustomComponentResultDto(
    bool Success,
    bool DryRun,
    string Name,
    string Type,
    DefineMemberDto Primary,
    IReadOnlyList<DefineMemberDto> Secondaries,
    string ObjectSource,
    IReadOnlyList<DefineObjectDto> Objects,
    IReadOnlyList<string> Skipped,
    IReadOnlyList<string> Warnings,
    string Message)
{
    public string? CatalogType { get; init; }
    public int? InstanceId { get; init; }
    public string? InstanceGuid { get; init; }
    public int? InstancePrimaryId { get; init; }
    /// <summary>
    /// Null here can be told apart from an empty list: one means the value was never set, the other
    /// that it was set with no IDs.
    /// </summary>
    public IReadOnlyList<int>? InstanceSecondaryIds { get; init; }
    public IReadOnlyList<string>? NotInInstance { get; init; }
    public string? UelFile { get; init; }
    public string? ExportNote { get; init; }

    public double? MacroSeconds { get; init; }
    public string? MacroFile { get; init; }

    public IReadOnlyList<string>? MacroLog { get; init; }

    public string? MacroResultFolder { get; init; }
}

/*
 * Immutable records that carry macro listing and macro run results; a list result nests one
 * MacroInfoDto per macro beside its directory, allow-list and warning data.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record MacroInfoDto(
    string Name,
    string Subfolder,
    string MacroName,
    int RootIndex,
    string Path,
    bool Allowed,
    bool? HashPinned,
    bool Runnable,
    string Note);

/// <summary>
/// The counts are stored apart from their lists, so nothing here keeps them in step.
/// </summary>
public sealed record ListMacrosResultDto(
    string MacroDirectoryOption,
    int DirectoryCount,
    IReadOnlyList<string> Directories,
    bool RunningEnabled,
    string AllowListSource,
    IReadOnlyList<string> AllowList,
    int AllowListCount,
    int PinnedCount,
    int Total,
    bool Truncated,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<MacroInfoDto> Macros);

/// <summary>
/// HashPinVerified is a plain bool, unlike the nullable HashPinned on MacroInfoDto.
/// </summary>
public sealed record RunMacroResultDto(
    string MacroName,
    int RootIndex,
    string RunMacroArgument,
    string Sha256,
    bool HashPinVerified,
    bool Accepted,
    string Message);

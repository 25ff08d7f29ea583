using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>One "Attribute file saving properties" entry's effective files for a component.</summary>
public sealed record ComponentSettingsFileDto(string AttributesFile, string Scope, string Folder, string Modified);

/// <summary>
/// Settings files found for one component. FoldersSearched counts every folder checked, while
/// FoldersWithSettings lists only those that held files.
/// </summary>
public sealed record ComponentSettingsResultDto(
    int Number,
    string Name,
    IReadOnlyList<ComponentSettingsFileDto> Settings,
    int FoldersSearched,
    IReadOnlyList<string> FoldersWithSettings,
    string Message);

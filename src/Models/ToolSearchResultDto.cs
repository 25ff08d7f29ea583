using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of the tool_search meta-tool.
/// </summary>
public sealed record ToolSearchResultDto(string Query,
    IReadOnlyList<ToolSearchHitDto> Results, int CatalogSize,
    IReadOnlyList<string> GroupsToEnable, string Message,
    IReadOnlyList<SharedLibraryHitDto>? SharedLibrary = null);

namespace TeklaMcpServer.Models;

using System.Collections.Generic;

/// <summary>
/// Result payload for the <c>fit_work_area</c> public MCP tool. Carries one
/// <see cref="ViewWorkAreaRowDto"/> per view plus the global
/// mode/margin/extent context and whether the call was a dry run.
/// </summary>
public sealed record FitWorkAreaResultDto(
    bool Success,
    bool DryRun,
    string Message,
    string Mode,
    double Margin,
    BoundingBoxDto ModelExtent,
    int PartsRead,
    bool ExtentComplete,
    IReadOnlyList<ViewWorkAreaRowDto> Views,
    IReadOnlyList<string> Warnings);

/*
 * Immutable record holding a project-info update's outcome flags, message, listed changes and
 * resulting project info.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record ProjectInfoSetResultDto(
    bool Success,
    bool DryRun,
    bool Committed,
    string Message,
    IReadOnlyList<ProjectInfoChangeDto> Changes,
    ProjectInfoDto ProjectInfo);

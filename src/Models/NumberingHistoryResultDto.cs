using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result shape for the numbering history tool.
    /// </summary>
    public sealed record NumberingHistoryResultDto(
        string Action,
        string LogFile,
        int RunsInLog,
        IReadOnlyList<NumberingRunDto> Runs,
        NumberingSettingsDto LatestSettings,
        IReadOnlyList<NumberingObjectHistoryDto> Objects,
        IReadOnlyList<string> NotFound,
        string Message,
        IReadOnlyList<string>? Notes = null);
}

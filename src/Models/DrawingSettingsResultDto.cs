/*
 * Carries the result of a drawing settings file search: the name filter, matched files, searched
 * extensions and folders, a truncation flag and a message.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Details, Comparison and Notes default to null, so a plain search result can leave them out.
    /// </summary>
    public sealed record DrawingSettingsResultDto(
        string NameContains,
        IReadOnlyList<DrawingSettingsFileDto> Files,
        IReadOnlyList<string> Extensions,
        IReadOnlyList<string> SearchedFolders,
        bool Truncated,
        string Message,
        IReadOnlyList<TeklaMcpServer.Learn.DrawingSettingsDetail> Details = null,
        TeklaMcpServer.Learn.DrawingSettingsComparison Comparison = null,
        IReadOnlyList<string> Notes = null);
}

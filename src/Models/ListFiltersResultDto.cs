/*
 * Immutable result record for a filter listing, with counts, a truncation flag and scanned
 * folders; Warning defaults to null.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record ListFiltersResultDto(
        IReadOnlyList<FilterListItemDto> Filters,
        int TotalFound,
        bool Truncated,
        IReadOnlyList<string> ScannedFolders,
        string Warning = null);
}

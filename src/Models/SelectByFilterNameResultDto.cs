/*
 * Immutable result record for matched object summaries, with paging and selection fields.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Offset and SelectedCount default to zero, and NextOffset and Message default to null.
    /// </summary>
    public sealed record SelectByFilterNameResultDto(
        IReadOnlyList<ObjectSummaryDto> Objects,
        int TotalMatched,
        bool Truncated,
        string TruncatedReason,
        bool Selected,
        string Warning,
        int Offset = 0,
        int? NextOffset = null,
        int SelectedCount = 0,
        string Message = null);
}

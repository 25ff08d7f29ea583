using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result envelope for tekla_get_selected_objects. The returned objects
    /// are paginated via Offset/NextOffset.
    /// </summary>
    public sealed record SelectedObjectsResultDto(
        int TotalSelected,
        int Count,
        int Offset,
        int? NextOffset,
        bool Truncated,
        string? TruncatedReason,
        IReadOnlyList<ObjectSummaryDto> Objects,
        string Message
    );
}

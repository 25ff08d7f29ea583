using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>Result envelope for tekla_get_objects.</summary>
    public sealed record GetObjectsResultDto(
        int Count,
        bool Truncated,
        int MaxResults,
        IReadOnlyList<ObjectSummaryDto> Objects,
        string Message,
        int Offset = 0,
        int? NextOffset = null,
        int? TotalMatched = null,
        IReadOnlyDictionary<string, int>? NamesMatched = null
    );
}

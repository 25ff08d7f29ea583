using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The result of <c>tekla_select_objects_by_filter</c>.
    /// </summary>
    /// <param name="Objects">The matched objects.</param>
    /// <param name="TotalMatched">
    /// How many objects matched the filter. When the read is capped this is a lower
    /// bound, with <see cref="ObjectsScanned"/> the count actually evaluated.
    /// </param>
    /// <param name="ObjectsScanned">See <see cref="TotalMatched"/>.</param>
    /// <param name="Truncated">
    /// True when the result is not the whole answer, and <see cref="TruncatedReason"/>
    /// names why.
    /// </param>
    /// <param name="TruncatedReason">Why the result is partial.</param>
    /// <param name="Offset">
    /// The <c>offset</c> this page starts at.
    /// </param>
    /// <param name="NextOffset">
    /// The <c>offset</c> to pass to the next call, or <c>null</c> when this page is the
    /// last one.
    /// </param>
    /// <param name="SelectedCount">
    /// How many objects were selected in the model as a side effect of the read.
    /// </param>
    /// <param name="Message">Optional plain-text message accompanying the result.</param>
    public sealed record FilterResultDto(
        IReadOnlyList<ObjectSummaryDto> Objects,
        int TotalMatched,
        int ObjectsScanned,
        bool Truncated,
        string TruncatedReason,
        int Offset = 0,
        int? NextOffset = null,
        int SelectedCount = 0,
        string Message = null);
}

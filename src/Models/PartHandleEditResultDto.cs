using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>DTO describing one handle edit's outcome. <paramref name="Target"/> names the
    /// edited part, <paramref name="Outcome"/> and <paramref name="Message"/> describe the result,
    /// and <paramref name="Moved"/> lists the points that changed.
    /// <paramref name="Edges"/> is the optional per-edge clearance report and is omitted from JSON
    /// when null. See <see cref="EdgeClearanceDto"/>.</summary>
    public sealed record PartHandleEditResultDto(
        int Edit,
        string Kind,
        string Target,     // full name of the edited part
        string Outcome,
        string Message,
        IReadOnlyList<HandlePointChangeDto> Moved,  // the points that moved
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<EdgeClearanceDto> Edges = null);  // per-edge clearance
}

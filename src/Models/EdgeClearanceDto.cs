using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>DTO for one plate edge's clearance to the part's surfaces. <paramref name="Edge"/>
    /// identifies the edge and <paramref name="From"/>/<paramref name="To"/> its end points.
    /// <paramref name="Status"/> and <paramref name="Message"/> describe the result.
    /// <paramref name="Clearance"/>, <paramref name="Offset"/> and <paramref name="Samples"/> are
    /// optional and are omitted from JSON when null.</summary>
    public sealed record EdgeClearanceDto(
        int Edge,
        int From,
        int To,
        string Status,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        double? Clearance = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        double? Offset = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<double?> Samples = null);
}

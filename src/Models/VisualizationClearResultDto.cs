using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of a visualization/clear_show_only call. The graphic fields
    /// are optional — by default they are null and get omitted from the
    /// serialized JSON.
    /// </summary>
    public sealed record VisualizationClearResultDto(
        bool Success,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            IReadOnlyList<int>? GraphicIds = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            string? GraphicsMessage = null);
}

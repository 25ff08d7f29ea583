using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The <c>content</c> block of <c>read_report</c>'s response — what the report's file
    /// holds. <c>Rows</c>, <c>Lines</c> and <c>Note</c> are left out of the JSON when null.
    /// </summary>
    public sealed record ReportContentDto(
        string Format,
        long Bytes,
        int TotalLines,
        bool Truncated,
        double WaitedSeconds,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<IReadOnlyList<string>>? Rows,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? Lines,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? Note);
}

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Describes one field (column) inside a report row.
    /// </summary>
    public sealed record ReportFieldDto(
        string Name,
        string Kind,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DataType,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Formula);

    /// <summary>
    /// One bound row of a report template's layout.
    /// </summary>
    public sealed record ReportRowDto(
        string Kind,
        string Name,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ContentType,
        IReadOnlyList<ReportFieldDto> Fields);

    /// <summary>
    /// One Tekla report template definition.
    /// </summary>
    public sealed record ReportTemplateDto(
        string Name,
        string Scope,
        string Folder,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Type,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Notes,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ReportRowDto>? Layout,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ParseNote);

    /// <summary>
    /// Result of an offline scan of Tekla's report-template folders.
    /// </summary>
    public sealed record ReportTemplateListDto(
        IReadOnlyList<ReportTemplateDto> Templates,
        int Total,
        bool Truncated,
        IReadOnlyList<string> FoldersSearched,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note);
}

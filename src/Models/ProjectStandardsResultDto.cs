namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Project standards check / bootstrap / sync result.
/// </summary>
public sealed record ProjectStandardsResultDto(
    string Action,
    bool Success,
    string ModelName,
    string Path,
    bool Exists,
    ProjectStandardsDto Standards,
    IReadOnlyList<string> Changes,
    string? Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ProjectKey = null
)
{
    /// <summary>
    /// For <c>apply_preset</c>: the profiles/materials read from <c>&lt;Company&gt;\Standards\ListX.lst</c>
    /// when an explicit <c>Company</c> was supplied. Omitted from the payload when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? FromCompany { get; init; }

    /// <summary>
    /// Kept on the record but never serialized, so it does not appear in the payload; it holds the
    /// message text as it stood before any suggestion was attached.
    /// </summary>
    [JsonIgnore]
    public string? MessageBeforeSuggestion { get; init; }

    /// <summary>
    /// Omitted from the payload when null, so clients see this field only when a suggestion exists.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TeklaMcpServer.Services.ExecutionSuggestion? ExecutionStandardSuggested { get; init; }
}

namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>One finding, normalized across the checks so the caller can see which objects are involved
/// (a single object is one id; a pattern is every member plus a count and some examples). Serialized as-is.</summary>
public sealed record ModelAuditFindingDto(
    string Detail,
    IReadOnlyList<ObjectSummaryDto> Objects,
    string? Problem = null,
    double? ValueMm = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? End = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointDto? At = null)
{
    // For a pattern, `objects` holds every member, PatternCount the full count and ExampleIds a sample.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PatternCount { get; init; }

    /// <summary>
    /// Null for single-object findings, so the field appears only on patterns; Objects still lists
    /// every member even when this sample is short.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? ExampleIds { get; init; }
}

namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>One bounded audit's findings. Count is the full count of findings the check found; Rows is the
/// capped sample. Complete is false when the sweep was cut short, which Truncated alone cannot say.</summary>
public sealed record ModelAuditCheckDto(
    int Count,
    bool Truncated,
    string? Note,
    IReadOnlyList<ModelAuditFindingDto> Rows,
    long ElapsedMs = 0,
    int? BoltLinesFromFaces = null,
    int? BoltLinesAskedTekla = null)
{
    // Complete: false when this bucket was cut short. Checked/Of are the pre-scan count and the universe it
    // was taken from, so a caller can report "sampled X of Y".
    public bool Complete { get; init; }

    /// <summary>
    /// Omitted from the JSON when null, so a check that did no pre-scan sends no checked count
    /// rather than a zero that would read as "sampled 0".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Checked { get; init; }

    /// <summary>
    /// Left null with Checked when there was no counted universe; Checked without Of cannot be
    /// reported as a fraction.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Of { get; init; }

    // What `of` counts.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Unit { get; init; }

    /// <summary>
    /// Left out of the JSON when null, so only buckets that set it carry the field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RowsListedBefore { get; init; }
}

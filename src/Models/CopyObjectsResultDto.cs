namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Aggregate output for a batch copy: the summary, the translation, how many copies each source got, one
/// row per source and, when rows were cut to keep the answer small, every created copy's guid. Each
/// optional field is omitted from the wire shape when null.
/// </summary>
public sealed record CopyObjectsResultDto(
    EditSummaryDto Summary,
    TranslationDto Translation,
    int Copies,
    IReadOnlyList<CopyObjectResultDto> Results,
    ResolvedRotationDto? Rotation = null,
    int? DuplicateWeldsDeleted = null,
    IReadOnlyList<string>? Warnings = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResolvedRotationDto? Rotation { get; init; } = Rotation;

    /// <summary>How many duplicate welds the copies' reconciliation deleted; null when no copy was made.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DuplicateWeldsDeleted { get; init; } = DuplicateWeldsDeleted;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; } = Warnings;

    /// <summary>Rows cut from <see cref="Results"/>; null when every row is listed.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RowsNotListed { get; init; }

    /// <summary>What the cut left out, and where the created copies are listed.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RowsNote { get; init; }

    /// <summary>Every created copy's guid (its id when it has none).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? CreatedGuids { get; init; }
}

/// <summary>One source of a batch copy: whether all its copies were made, the message and one row per copy.</summary>
public sealed record CopyObjectResultDto(
    string Guid,
    bool Success,
    string Message,
    string? Type,
    IReadOnlyList<CopyInstanceDto> Copies);

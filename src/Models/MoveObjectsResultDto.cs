/*
 * Aggregate result for a batch move: a summary, a translation, one MoveObjectResultDto per object,
 * and an optional rotation, counts and warnings.
 */
namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Aggregate output for a batch move. Each optional field is omitted
/// from the wire shape when null.
/// </summary>
public sealed record MoveObjectsResultDto(
    EditSummaryDto Summary,
    TranslationDto Translation,
    IReadOnlyList<MoveObjectResultDto> Results,
    ResolvedRotationDto? Rotation = null,
    int? BoltGroupsMovedWithParts = null,
    int? CutsChecked = null,
    IReadOnlyList<string>? Warnings = null)
{
    /// <summary>
    /// Redeclaring the positional parameter as a property initialized from it lets the JsonIgnore
    /// attribute attach to the property itself.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BoltGroupsMovedWithParts { get; init; } = BoltGroupsMovedWithParts;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CutsChecked { get; init; } = CutsChecked;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; } = Warnings;

    /// <summary>
    /// Not a constructor parameter, so it stays null and is left out of the JSON unless set through
    /// an initializer or a with-expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RowsNotListed { get; init; }
}

/*
 * Immutable records shaping the input and output of selection tools: assembly selection results,
 * advanced filter conditions and groups, paged filter results, and scored tool search hits.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TeklaMcpServer.Models
{
    public sealed record SelectAssembliesResultDto(
        IReadOnlyList<ObjectSummaryDto> Objects,
        int TotalMatched,
        IReadOnlyList<AssemblyResolutionIssueDto> Issues,
        bool Selected);

    /// <summary>
    /// Value stays a raw JsonElement, so one condition can carry a number, string, array or other
    /// JSON value.
    /// </summary>
    public sealed record AdvancedFilterConditionDto(
        string Field,
        string Operator,
        JsonElement Value);

    public sealed record AdvancedFilterGroupDto(
        IReadOnlyList<AdvancedFilterConditionDto> Conditions,
        string? Logic = null);

    /// <summary>
    /// The trailing members have defaults, so callers may leave out the offsets, selected count and
    /// message.
    /// </summary>
    public sealed record AdvancedFilterResultDto(
        IReadOnlyList<ObjectSummaryDto> Objects,
        int TotalMatched,
        int ObjectsScanned,
        bool Truncated,
        string? TruncatedReason,
        bool Selected,
        int Offset = 0,
        int? NextOffset = null,
        int SelectedCount = 0,
        string? Message = null);

    public sealed record ToolSearchHitDto(
        string Tool,
        string Group,
        bool Loaded,
        string Summary,
        double Score);
}

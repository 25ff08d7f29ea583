using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Geometric position properties of a part: plane, rotation and depth, each with its offset.
/// </summary>
public sealed record PartPositionDto(
    string Plane,
    double PlaneOffset,
    string Rotation,
    double RotationOffset,
    string Depth,
    double DepthOffset);

/// <summary>
/// A single property change. Before/After are stringified.
/// <para>
/// <see cref="ReadBack"/> is the re-queried value of the property; it is omitted from the
/// JSON when not populated.
/// </para>
/// </summary>
public sealed record FieldChangeDto(
    string Field,
    string? Before,
    string? After,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ReadBack = null);

/// <summary>
/// Outcome for one part. Success false still carries Message and Changes, so a caller can see what
/// was attempted. Type is nullable and, unlike Id, is always serialized, appearing as null when
/// unknown. Changes lists one FieldChangeDto per property touched. Id is an init-only property
/// outside the positional parameters, so constructing a result without it leaves it null and drops
/// it from the JSON. Keep any new optional field the same way, with WhenWritingNull, so that
/// existing payloads stay unchanged.
/// </summary>
public sealed record ModifyPartResultDto(
    string Guid,
    bool Success,
    string Message,
    string? Type,
    IReadOnlyList<FieldChangeDto> Changes)
{
    /// <summary>
    /// The model part's numeric id; omitted from the JSON when not set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Id { get; init; }
}

/// <summary>
/// Aggregate envelope for modify_parts.
/// </summary>
/// <param name="Summary">Fixed-count header — see <see cref="EditSummaryDto"/>.</param>
/// <param name="Results">Per-row results.</param>
/// <param name="Resolved">Per resolved item, the exact UDA property name used.</param>
/// <param name="Notes">Optional advisory strings.</param>
public sealed record ModifyPartsResultDto(
    EditSummaryDto Summary,
    IReadOnlyList<ModifyPartResultDto> Results,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<UdaResolutionDto>? Resolved = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Notes = null)
{
    /// <summary>
    /// Top-level human-readable message, placed first in the serialized object regardless of
    /// record declaration order — <see cref="JsonPropertyOrderAttribute"/>.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Message { get; init; }

    /// <summary>
    /// Number of result rows not listed in <see cref="Results"/>; omitted when not set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RowsNotListed { get; init; }

    /// <summary>Batch information; omitted when not set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BulkBatchDto? Batch { get; init; }

    /// <summary>
    /// Write verification receipt; omitted when not set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TeklaMcpServer.Services.WriteVerificationDto? Verification { get; init; }
}

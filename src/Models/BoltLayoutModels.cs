/*
 * Immutable records describing a created bolt group: the layout record holds the row offsets,
 * directions and bolt positions, and the result record pairs it with the generic detail-creation
 * outcome.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record BoltLayoutDto(
    string RowsFrom,
    double YExtent,
    IReadOnlyList<double> RowOffsetsFromLine,
    VectorDto XDirection,
    VectorDto YDirection,
    int BoltCount,
    IReadOnlyList<PointDto> BoltPositions,
    string Source);

/// <summary>
/// The first eight members repeat those of CreateDetailResultDto, so callers get one object holding
/// both the creation outcome and the bolt layout.
/// </summary>
public sealed record CreateBoltGroupResultDto(
    EditSummaryDto Summary,
    bool Success,
    string Message,
    string ObjectType,
    string Guid,
    int? Id,
    IReadOnlyList<PointDto> Points,
    IReadOnlyList<string> Checks,
    BoltLayoutDto Layout)
{
    /// <summary>
    /// Copies each field of the detail result unchanged and attaches the given layout, so the
    /// result keeps the same summary, checks and points.
    /// </summary>
    public static CreateBoltGroupResultDto From(CreateDetailResultDto result, BoltLayoutDto layout) =>
        new(
            result.Summary,
            result.Success,
            result.Message,
            result.ObjectType,
            result.Guid,
            result.Id,
            result.Points,
            result.Checks,
            layout);
}

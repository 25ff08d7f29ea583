/*
 * Immutable positional records that carry a drawing snapshot result: sheet and print sizes, the
 * cropped view, output image size and timings, warnings and stored changes, plus save, close and
 * reopen flags for an open drawing.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record SnapshotOpenDrawingDto(
    string Mark,
    bool Saved,
    bool Closed,
    bool Reopened,
    string Note);

/// <summary>
/// ReusedPrint is the only optional parameter and defaults to null, so callers can construct the
/// record without it.
/// </summary>
public sealed record DrawingSnapshotInfoDto(
    bool Success,
    string Message,
    string DrawingHandle,
    string Mark,
    string Name,
    string DrawingType,
    double SheetWidthMm,
    double SheetHeightMm,
    int PrintWidthPx,
    int PrintHeightPx,
    double PrintPxPerPaperMm,
    string PrintPaper,
    int? ViewId,
    string ViewName,
    DrawingBoxDto Cropped,
    int WidthPx,
    int HeightPx,
    double OutputPxPerPaperMm,
    int PngBytes,
    long PrintMs,
    long TotalMs,
    bool BlackAndWhite,
    SnapshotOpenDrawingDto OpenDrawing,
    List<DrawingStoredChangeDto> StoredChanges,
    List<string> Warnings,
    string? ReusedPrint = null);

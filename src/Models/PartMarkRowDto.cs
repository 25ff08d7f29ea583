/*
 * Defines an immutable result row for one part mark, holding identifiers, outcome flags,
 * positions, bounding boxes with sheet-space variants, a paper-millimetre distance and text
 * fields.
 */
namespace TeklaMcpServer.Models
{
    /// <summary>
    /// As a positional record, its members are init-only, equality compares every value, and the
    /// nullable numbers and flags can be left null.
    /// </summary>
    public sealed record PartMarkRowDto(
        int? PartDrawingId,
        int? ModelId,
        int? ViewId,
        string Status,
        bool Success,
        int? ExistingMarks,
        bool? MainPart,
        int? MarkId,
        DrawingSpacePointDto PartCentre,
        DrawingSpacePointDto InsertionPoint,
        DrawingSpacePointDto InsertionPointOnSheet,
        DrawingBoxDto Box,
        DrawingBoxDto SheetBox,
        double? DistanceFromPartPaperMm,
        string Content,
        bool? Tagged,
        string Message);
}

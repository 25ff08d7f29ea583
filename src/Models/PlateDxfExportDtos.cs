/*
 * Immutable records that carry the result of a plate DXF export: per-file entries, objects skipped
 * with a reason, and warnings.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Thickness, AreaExact and AreaSection are nullable, so consumers must handle missing values.
    /// </summary>
    public sealed record PlateDxfFileDto(
        string Mark,
        string File,
        int Quantity,
        string Guid,
        int Id,
        string Profile,
        string Material,
        double? Thickness,
        double Width,
        double Length,
        string OutlineSource,
        int Arcs,
        int Holes,
        int Slots,
        int CutLoops,
        double? AreaExact,
        double? AreaSection,
        IReadOnlyList<string> Notes);

    public sealed record PlateDxfSkippedDto(string Object, string Reason);

    /// <summary>
    /// Nothing ties PlatesRead to the lengths of Files or Skipped.
    /// </summary>
    public sealed record PlateDxfExportResultDto(
        bool Success,
        string Folder,
        string Message,
        int PlatesRead,
        IReadOnlyList<PlateDxfFileDto> Files,
        IReadOnlyList<PlateDxfSkippedDto> Skipped,
        IReadOnlyList<string> Warnings);
}

/*
 * Immutable records describe the outcomes of drawing actions, drawing creation and PDF export.
 * ExportPdfResultDto gathers per-drawing ExportPdfItemDto entries together with summary counts.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record ActiveDrawingActionResultDto(bool Success, string Mark, string Name, string Message);

    public sealed record CreateDrawingResultDto(
        bool Success,
        string DrawingHandle,
        string Mark,
        string Name,
        string Message,
        string OpenError,
        string ExistingDrawingHandle = null,
        string Replaced = null)
    {
        /// <summary>
        /// These two properties are not constructor parameters, so they stay null unless set with
        /// an object initializer or a `with` expression.
        /// </summary>
        public string Assembly { get; init; }
        public MainPartChangeDto MainPartChange { get; init; }
    }

    public sealed record ExportPdfItemDto(
        string DrawingHandle,
        bool Success,
        string Mark,
        string OutputFile,
        bool FileCreatedOrUpdated,
        string Message,
        bool Skipped = false);

    /// <summary>
    /// The three counts are stored as given and are not computed from Results.
    /// </summary>
    public sealed record ExportPdfResultDto(
        string OutputFolder,
        IReadOnlyList<ExportPdfItemDto> Results,
        int SucceededCount,
        int FailedCount,
        int SkippedCount,
        string Message);
}

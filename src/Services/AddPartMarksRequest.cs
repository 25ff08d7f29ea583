/*
 * Immutable request record whose two computed properties derive the target source and content
 * replacement.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services;

public sealed record AddPartMarksRequest(
    IReadOnlyList<string>? Parts,
    bool WholeDrawing,
    int? ViewId,
    bool OnlyMissing,
    string? MarkSettings,
    IReadOnlyList<string> Fields,
    bool NewLineSeparator,
    string? Text,
    string? Placing,
    double OffsetXPaperMm,
    double OffsetYPaperMm,
    int MaxMarks,
    bool SelectCreated,
    bool DryRun,
    bool Save)
{
    /// <summary>
    /// WholeDrawing outranks Parts; with neither set, this falls back to "selection".
    /// </summary>
    public string Source => WholeDrawing
        ? "wholeDrawing"
        : Parts is not null ? "parts" : "selection";

    /// <summary>
    /// True if any field is listed or Text is non-null, even an empty string.
    /// </summary>
    public bool ReplacesContent => Fields.Count > 0 || Text is not null;
}

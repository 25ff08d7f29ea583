using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Per-element result of a drawing-visibility call. <c>Success=false</c> with a
/// <c>Message</c> is the failure branch. <c>HiddenAfter</c> is the hide state reported
/// after the change; null where no change was attempted. <c>ViewId</c> names the view
/// the element belongs to, or null when there is none.
/// </summary>
public sealed record DrawingVisibilityChangeDto(
    string Type,
    int? Id,
    bool Success,
    bool? HiddenAfter,
    string Message,
    int? ViewId = null);

/// <summary>
/// Overall result of a drawing-visibility call. <c>Committed</c> tells whether the
/// change was saved to the drawing.
/// </summary>
public sealed record SetDrawingVisibilityResultDto(
    string DrawingHandle,
    string Mark,
    bool Hidden,
    bool DryRun,
    bool Saved,
    IReadOnlyList<DrawingVisibilityChangeDto> Results,
    string Message,
    bool Committed = false);

/// <summary>
/// Per-text result of a drawing-text call. Mirrors <see cref="DrawingVisibilityChangeDto"/>:
/// <c>Success=false</c> with a <c>Message</c> is the failure branch; <c>Before</c> and
/// <c>After</c> hold the text before and after the change; <c>ViewId</c> names the view
/// the text belongs to.
/// </summary>
public sealed record DrawingTextChangeDto(
    int? Id,
    bool Success,
    string? Before,
    string? After,
    string Message,
    int? ViewId = null);

/// <summary>
/// Overall result of a drawing-text call. <c>Committed</c> carries the same meaning as
/// <see cref="SetDrawingVisibilityResultDto.Committed"/>.
/// </summary>
public sealed record SetDrawingTextResultDto(
    string DrawingHandle,
    string Mark,
    bool DryRun,
    bool Saved,
    IReadOnlyList<DrawingTextChangeDto> Results,
    string Message,
    bool Committed = false);

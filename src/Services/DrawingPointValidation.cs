namespace TeklaMcpServer.Services;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

using TeklaMcpServer.Models;

/// <summary>
/// A drawing point with its space resolved: exactly what the apply code reads, so
/// an edit plan can validate its points up front and the write path can act on the
/// result without a second parse. Callers that need the wire shape back use
/// <see cref="ToDto"/>.
/// </summary>
public sealed record ValidatedDrawingPoint(double X, double Y, string Space, int? ViewId)
{
    /// <summary>True when the point is in paper mm on the whole sheet.</summary>
    public bool IsSheet => Space == DrawingPointValidation.SheetSpace;

    /// <summary>
    /// Field order differs from the record: the DTO takes space and view id first, then x and y.
    /// </summary>
    public DrawingSpacePointDto ToDto() => new DrawingSpacePointDto(Space, ViewId, X, Y);
}

/// <summary>
/// Shared validation for the <see cref="DrawingPointDto"/> surface and the drawing
/// edit-plan steps, so there is one contract for what a legal point is and the bare
/// tool, the plan step, the preview and the readback can never disagree about it.
///
/// A point says which space it is in. That is the whole point of the type: the same
/// numbers mean a different place on the sheet and in a viewport, so the space is
/// never guessed, and an unknown name is an error rather than a silently wrong read.
/// </summary>
public static class DrawingPointValidation
{
    /// <summary>
    /// Space names. "sheet" is the drawing surface in paper mm; "view" is the model
    /// space of one view in model mm.
    /// </summary>
    public const string ViewSpace = "view";
    public const string SheetSpace = "sheet";

    /// <summary>Shape named in validation errors so the caller can correct it.</summary>
    public const string Shape =
        "{\"x\": 120, \"y\": 80, \"space\": \"sheet\"} (paper mm on the sheet) or " +
        "{\"x\": 1500, \"y\": 300, \"space\": \"view\", \"viewId\": 1234} " +
        "(model mm in that view; ids from obdedor_get_drawing_views)";

    /// <summary>
    /// Resolves and validates one point for the wire's <paramref name="name"/>
    /// (e.g. "items[0].start", used in the message). Throws with the offending
    /// name when the point is missing, unfinite, names no real space, is a view
    /// point without its view id, or carries a sheet point's meaningless view id.
    /// </summary>
    public static ValidatedDrawingPoint Validate(DrawingPointDto? point, string name)
    {
        // A missing point fails with the full shape, since the caller gave nothing to correct.
        if (point is null)
        {
            throw new ModelEditValidationException(
                name + " is required: give " + Shape + ".");
        }

        // Unknown keys are rejected before anything else, so a misspelled "viewID" or "sapce"
        // fails loudly instead of reading as absent.
        var unknown = point.UnknownKeys;
        if (unknown is not null && unknown.Count > 0)
        {
            throw new ModelEditValidationException(
                name + ": unknown key(s) " + string.Join(", ", unknown.Keys.Select(k => "'" + k + "'")) +
                ". A drawing point has exactly x, y, space and (for space \"view\") viewId, e.g. " +
                Shape + ". Nothing was done.");
        }

        // Space is matched case-insensitively and ignoring surrounding blanks: " Sheet " resolves
        // to "sheet", and the resolved point carries this normalized form.
        string? trimmed = point.Space?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(trimmed))
        {
            throw new ModelEditValidationException(
                name + ".space is required: \"sheet\" for paper mm on the sheet, or \"view\" (with viewId) " +
                "for model mm in one view. It is never guessed, because the same numbers mean different " +
                "places in the two spaces. E.g. " + Shape + ".");
        }

        // The message echoes the caller's raw text, not the trimmed one, so they see what they
        // sent.
        if (trimmed != ViewSpace && trimmed != SheetSpace)
        {
            throw new ModelEditValidationException(
                name + ".space '" + point.Space + "' is not valid: use \"sheet\" or \"view\" (global model " +
                "coordinates are not a drawing space; convert a model point to a view first). E.g. " + Shape + ".");
        }

        // Both branches enforce the same rule from opposite sides: a view id is present exactly
        // when the space is "view".
        if (trimmed == ViewSpace)
        {
            if (!point.ViewId.HasValue)
            {
                throw new ModelEditValidationException(
                    name + ".viewId is required when space is \"view\": a view point is only meaningful in one view. " +
                    "Get the ids from obdedor_get_drawing_views, or give the point with space \"sheet\" instead.");
            }

            // Zero and negatives are refused; only positive ids come from the views listing.
            if (point.ViewId.Value <= 0)
            {
                throw new ModelEditValidationException(
                    name + ".viewId must be a positive view id from obdedor_get_drawing_views, not " + point.ViewId.Value + ".");
            }
        }
        else if (point.ViewId.HasValue)
        {
            throw new ModelEditValidationException(
                name + ".viewId must be omitted when space is \"sheet\": a sheet point is in paper mm on the whole " +
                "sheet, not in a view. To give a point in that view, use space \"view\".");
        }

        // Coordinates are checked after the space, so a point with a bad space reports the space
        // first even if x or y is also missing.
        if (!point.X.HasValue || !point.Y.HasValue)
        {
            throw new ModelEditValidationException(name + " needs both x and y, e.g. " + Shape + ".");
        }

        // Finite check per axis, naming ".x" or ".y" so the error points at the one coordinate.
        ModelEditValidation.RequireFinite(point.X.Value, name + ".x");
        ModelEditValidation.RequireFinite(point.Y.Value, name + ".y");
        return new ValidatedDrawingPoint(point.X.Value, point.Y.Value, trimmed, point.ViewId);
    }

    /// <summary>
    /// Resolves a list of points for <paramref name="name"/>, with the per-item
    /// index in each name so the error points at the entry to fix.
    /// </summary>
    public static IReadOnlyList<ValidatedDrawingPoint> ValidateList(
        IReadOnlyList<DrawingPointDto>? points, string name, int min, int max)
    {
        // Null counts as fewer than min, so a missing list and a short list give the same message.
        if (points is null || points.Count < min)
        {
            throw new ModelEditValidationException(
                string.Format(CultureInfo.InvariantCulture, "{0} needs at least {1} point(s), each {2}.", name, min, Shape));
        }

        // The cap is checked before any item is validated, so an oversized list fails without
        // per-item work.
        if (points.Count > max)
        {
            throw new ModelEditValidationException(
                string.Format(CultureInfo.InvariantCulture, "{0} has {1} points; at most {2} are allowed in one call.", name, points.Count, max));
        }

        // Each item is named with its index, e.g. "items[2]", and its own errors read
        // "items[2].space ..."; validation stops at the first bad item because ToList runs them in
        // order.
        return points
            .Select((p, i) => Validate(p, string.Format(CultureInfo.InvariantCulture, "{0}[{1}]", name, i)))
            .ToList();
    }

    /// <summary>
    /// Validates an optional view id the same way a point's own is, for tools that
    /// need one without a point around it (moving a dimension to another view).
    /// </summary>
    public static int? OptionalViewId(int? viewId, string name)
    {
        // Null passes through unchanged; only a given non-positive id is an error, matching a
        // point's own view-id rule.
        if (viewId.HasValue && viewId.Value <= 0)
        {
            throw new ModelEditValidationException(
                string.Format(CultureInfo.InvariantCulture, "{0} must be a positive view id from obdedor_get_drawing_views, not {1}.", name, viewId.Value));
        }

        return viewId;
    }
}

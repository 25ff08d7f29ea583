/*
 * Checks the arguments of a drawing-view edit and packs them into a DrawingViewEditRequest before
 * anything in the drawing is touched. Validate parses the action first, then refuses every
 * parameter that action does not use. It then checks, in order, the view ids, the placement, the
 * view settings, the rotation, the mark points and the depths, throwing
 * ModelEditValidationException with a message ending "Nothing was changed." at the first problem.
 * The small parsers turn free text into canonical words, and RequireRange, FileName and MarkName
 * guard numbers and names; the class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

public static class DrawingViewEditValidation
{
    /// <summary>
    /// Canonical action names. ParseAction returns one of these, so Validate can compare act
    /// against them with plain equality.
    /// </summary>
    public const string Set = "set";
    public const string Move = "move";
    public const string Rotate = "rotate";
    public const string Arrange = "arrange";
    public const string AddSection = "addSection";
    public const string AddDetail = "addDetail";

    /// <summary>
    /// Input limits. MaxViews caps viewIds and MaxPaperMm is the upper bound for at. MaxModelLength
    /// bounds minimumLength, neighbourExtension, radius and both depths, and MinAngle is the
    /// smallest rotation accepted.
    /// </summary>
    public const int MaxViews = 50;
    public const double DefaultGap = 10;
    public const double DefaultDepth = 100;
    public const double MaxScale = 100000;
    public const double MaxModelLength = 1000000;
    public const double MaxPaperMm = 2000;
    public const int MaxMarkName = 20;
    public const int MaxFileName = 80;
    public const double MinAngle = 0.01;

    /// <summary>
    /// The order here is the order given in the refusal messages, and the stored spelling is what
    /// the parsers return, so "ADDSECTION" comes back as "addSection".
    /// </summary>
    private static readonly string[] Actions = [Set, Move, Rotate, Arrange, AddSection, AddDetail];
    private static readonly string[] Sides = ["below", "above", "rightOf", "leftOf"];

    /// <summary>Canonical action name; throws with the reason when there is none.</summary>
    public static string ParseAction(string? action)
    {
        // The input is trimmed and compared ignoring case. A null action matches no entry, so
        // FirstOrDefault yields null and the throw runs.
        return Actions.FirstOrDefault(a => string.Equals(a, action?.Trim(),
                   StringComparison.OrdinalIgnoreCase))
               ?? throw new ModelEditValidationException(
                   "action must be one of " + string.Join(", ", Actions)
                   + " (got '" + action + "'). Nothing was changed.");
    }

    /// <summary>
    /// Works the same way as ParseAction; Validate passes "below" here when the caller gave no
    /// side.
    /// </summary>
    public static string ParseSide(string? side)
    {
        return Sides.FirstOrDefault(s => string.Equals(s, side?.Trim(),
                   StringComparison.OrdinalIgnoreCase))
               ?? throw new ModelEditValidationException(
                   "side must be one of " + string.Join(", ", Sides)
                   + " (got '" + side + "'). Nothing was changed.");
    }

    /// <summary>
    /// A null argument means "not given". allowHidden counts as given only when true, and dryRun
    /// and save are never refused, only passed through to the request.
    /// </summary>
    public static DrawingViewEditRequest Validate(
        string? action,
        IReadOnlyList<int>? viewIds, int? viewId,
        IReadOnlyList<double>? at, int? relativeTo, string? side, double? gap,
        double? scale,
        ViewShorteningDto? shortening,
        string? placing, bool? reflected, bool? undeformed, double? neighbourExtension,
        string? labelPosition,
        IReadOnlyList<DrawingPointDto>? points, double? depthUp, double? depthDown,
        double? radius, string? viewSettings, string? markSettings, string? markName,
        bool allowHidden, bool dryRun, bool save, double? angle = null)
    {
        // The action must be known before the stray-parameter table can be checked, so an unknown
        // action is refused before any other check.
        var act = ParseAction(action);
        // Parameters the chosen action does not use are refused, not ignored.
        var given = new (string name, bool used, string[] allowed)[]
        {
            (nameof(viewIds), viewIds != null, [Set, Move, Rotate]),
            (nameof(viewId), viewId != null, [AddSection, AddDetail]),
            (nameof(at), at != null, [Move, AddSection, AddDetail]),
            (nameof(relativeTo), relativeTo != null, [Move]),
            (nameof(side), side != null, [Move]),
            (nameof(gap), gap != null, [Move, AddSection, AddDetail]),
            (nameof(scale), scale != null, [Set, AddSection, AddDetail]),
            (nameof(shortening), shortening != null, [Set]),
            (nameof(placing), placing != null, [Set, Move]),
            (nameof(reflected), reflected != null, [Set]),
            (nameof(undeformed), undeformed != null, [Set]),
            (nameof(neighbourExtension), neighbourExtension != null, [Set]),
            (nameof(labelPosition), labelPosition != null, [Set]),
            (nameof(points), points != null, [Rotate, AddSection, AddDetail]),
            (nameof(depthUp), depthUp != null, [AddSection]),
            (nameof(depthDown), depthDown != null, [AddSection]),
            (nameof(radius), radius != null, [AddDetail]),
            (nameof(viewSettings), viewSettings != null, [AddSection, AddDetail]),
            (nameof(markSettings), markSettings != null, [AddSection, AddDetail]),
            (nameof(markName), markName != null, [AddSection, AddDetail]),
            (nameof(allowHidden), allowHidden, [Set, Move, Rotate, AddSection, AddDetail]),
            (nameof(angle), angle != null, [Rotate])
        };
        // Lists every given parameter whose allowed actions do not include act. For example,
        // action=arrange with scale=2 fails with "scale does not apply to action=arrange", because
        // no entry allows arrange; that action therefore takes no parameter from this table.
        var stray = given.Where(g => g.used && !g.allowed.Contains(act)).Select(g => g.name).ToList();
        if (stray.Count > 0)
            throw new ModelEditValidationException(
                string.Join(", ", stray) + " " + (stray.Count == 1 ? "does" : "do")
                + " not apply to action=" + act + ". Nothing was changed.");

        // ---- which views are changed -------------------------------------
        var views = new List<int>();
        // Only set, move and rotate work on a list of existing views. The ids are kept in the
        // order given, and views stays empty for every other action.
        if (act == Set || act == Move || act == Rotate)
        {
            if (viewIds == null || viewIds.Count == 0)
                throw new ModelEditValidationException(
                    "action=" + act + " needs viewIds: the views to change (ids from "
                    + "obdedor_get_drawing_views). Nothing was changed.");
            if (viewIds.Count > MaxViews)
                throw new ModelEditValidationException(
                    $"viewIds has {viewIds.Count} ids; at most {MaxViews} in one call. "
                    + "Nothing was changed.");
            foreach (var id in viewIds)
            {
                // Ids must be above zero; the first bad or repeated id stops the whole call.
                if (id <= 0)
                    throw new ModelEditValidationException(
                        $"viewIds must be positive view ids from obdedor_get_drawing_views, not {id}. "
                        + "Nothing was changed.");
                // views.Contains makes each id check linear, which stays small because the count
                // is capped at MaxViews.
                if (views.Contains(id))
                    throw new ModelEditValidationException(
                        $"viewIds names view {id} twice. Nothing was changed.");
                views.Add(id);
            }
        }

        // Adding a section or detail needs the one view the new mark is drawn in.
        if (act == AddSection || act == AddDetail)
        {
            if (viewId == null)
                throw new ModelEditValidationException(
                    "action=" + act + " needs viewId: the view the "
                    + (act == AddSection ? "section" : "detail") + " mark goes in. Nothing was changed.");
            DrawingPointValidation.OptionalViewId(viewId, nameof(viewId));
        }

        // ---- where ---------------------------------------------------------
        double? atX = null, atY = null;
        if (at != null)
        {
            // at is exactly two numbers. Each may lie from -2000 up to MaxPaperMm, so a position
            // below or left of the sheet origin passes.
            if (at.Count != 2)
                throw new ModelEditValidationException(
                    $"at is [x, y] on the sheet, paper mm (got {at.Count} numbers). Nothing was changed.");
            RequireRange(at[0], "at[0]", -2000, MaxPaperMm);
            RequireRange(at[1], "at[1]", -2000, MaxPaperMm);
            atX = at[0];
            atY = at[1];
        }

        string? sideCanon = null;
        if (act == Move)
        {
            // Equal booleans mean both at and relativeTo were given, or neither was; either case
            // is refused.
            if ((at != null) == (relativeTo != null))
                throw new ModelEditValidationException(
                    "action=move needs exactly one of at ([x, y] on the sheet for the view origin) "
                    + "or relativeTo (a view id, with side and gap). Nothing was changed.");
            // A single [x, y] can place only one view's origin.
            if (at != null && views.Count != 1)
                throw new ModelEditValidationException(
                    "at moves ONE view; to place several, use relativeTo with side. Nothing was changed.");
            if (side != null && relativeTo == null)
                throw new ModelEditValidationException("side goes with relativeTo. Nothing was changed.");
            if (relativeTo != null)
            {
                DrawingPointValidation.OptionalViewId(relativeTo, nameof(relativeTo));
                // relativeTo is known to be non-null inside this branch, so the null-forgiving
                // Value is safe to read here.
                if (views.Contains(relativeTo!.Value))
                    throw new ModelEditValidationException(
                        $"relativeTo {relativeTo.Value} is also in viewIds: a view cannot be placed next to "
                        + "itself. Nothing was changed.");
                // With no side given, the views go below the reference view.
                sideCanon = ParseSide(side ?? "below");
            }
        }

        // The gap default of 10 is range-checked for every action, even those that never use it;
        // the default always passes the 0 to 500 check.
        var gapValue = gap ?? DefaultGap;
        RequireRange(gapValue, nameof(gap), 0, 500);

        // Starts from an empty change record; each option the caller gave fills its own fields
        // through a with-expression.
        ViewSettingsChange settings = new();
        if (scale != null)
        {
            RequireRange(scale.Value, nameof(scale), 0.001, MaxScale);
            settings = settings with { Scale = scale.Value };
        }

        if (shortening != null)
        {
            ModelEditValidation.RejectUnknownKeys(shortening.UnknownKeys, nameof(shortening),
                "cutParts, minimumLength, offset, cutSkewParts");
            // A shortening object with none of its four fields set is refused rather than treated
            // as no change.
            if (shortening.CutParts == null && shortening.MinimumLength == null
                                            && shortening.Offset == null
                                            && shortening.CutSkewParts == null)
                throw new ModelEditValidationException(
                    "shortening is empty: give cutParts, minimumLength, offset or cutSkewParts. "
                    + "Nothing was changed.");
            if (shortening.CutParts is { } cutParts)
            {
                // For example, "x" gives (true, "X_Direction") and "no" gives (false, null).
                var (shorten, type) = ParseCutParts(cutParts);
                settings = settings with { CutParts = shorten, CutPartType = type };
            }

            if (shortening.MinimumLength is { } minimum)
            {
                RequireRange(minimum, "shortening.minimumLength", 0, MaxModelLength);
                settings = settings with { MinimumLength = minimum };
            }

            if (shortening.Offset is { } offset)
            {
                RequireRange(offset, "shortening.offset", 0, 1000);
                settings = settings with { OffsetPaperMm = offset };
            }

            // CutSkewParts is copied as given, including null, once shortening is present.
            settings = settings with { CutSkewParts = shortening.CutSkewParts };
        }

        if (placing != null)
        {
            // "Fixed" and " free " are accepted because the value is trimmed and lower-cased; any
            // other word throws inside the switch.
            settings = settings with
            {
                FixedPlacing = placing.Trim().ToLowerInvariant() switch
                {
                    "fixed" => true,
                    "free" => false,
                    _ => throw new ModelEditValidationException(
                        "placing must be fixed or free (got '" + placing + "'). Nothing was changed.")
                }
            };
        }

        // Both values are copied as given; each stays null when the caller left it out.
        settings = settings with { Reflected = reflected, Undeformed = undeformed };

        if (neighbourExtension != null)
        {
            RequireRange(neighbourExtension.Value, nameof(neighbourExtension), 0, MaxModelLength);
            settings = settings with { NeighbourExtension = neighbourExtension.Value };
        }

        if (labelPosition != null)
        {
            var (vertical, horizontal) = ParseLabelPosition(labelPosition);
            settings = settings with { LabelVertical = vertical, LabelHorizontal = horizontal };
        }

        // A set call must carry at least one change; the check relies on the record's Any member.
        if (act == Set && !settings.Any)
            throw new ModelEditValidationException(
                "action=set needs at least one of scale, shortening, placing, reflected, undeformed, "
                + "neighbourExtension or labelPosition. Nothing was changed.");

        // ---- the turn ------------------------------------------------------
        IReadOnlyList<ValidatedDrawingPoint> turn = Array.Empty<ValidatedDrawingPoint>();
        if (act == Rotate)
        {
            // Rotate takes either a numeric angle or two points, never both and never neither.
            if ((angle != null) == (points != null))
                throw new ModelEditValidationException(
                    "action=rotate needs exactly one of angle (degrees in the drawing plane, "
                    + "counterclockwise positive) or points (2 points of a line in the view that is "
                    + "to lie horizontal). Nothing was changed.");
            if (angle != null)
            {
                RequireRange(angle.Value, nameof(angle), -360, 360);
                // The angle must lie within ±360 degrees. Values such as 0.005 or -0.001 are
                // refused as doing nothing, while 0.01 itself passes.
                if (Math.Abs(angle.Value) < MinAngle)
                    throw new ModelEditValidationException(
                        "angle " + angle.Value.ToString(CultureInfo.InvariantCulture)
                        + " turns nothing: give at least " + MinAngle.ToString(CultureInfo.InvariantCulture)
                        + " degrees. Nothing was changed.");
            }
            else
            {
                // The points lie in one view's coordinates, so they can turn only a single view.
                if (views.Count != 1)
                    throw new ModelEditValidationException(
                        "points turn ONE view (the line is in that view); give one id in viewIds, "
                        + "or an angle for several. Nothing was changed.");
                // Exactly two points are needed to define the line.
                turn = DrawingPointValidation.ValidateList(points, nameof(points), 2, 2);
            }
        }

        // ---- the new section / detail mark ----------------------------------
        var mark = turn;
        if (act == AddSection)
            mark = DrawingPointValidation.ValidateList(points, nameof(points), 2, 3);
        else if (act == AddDetail)
        {
            if (radius.HasValue)
                RequireRange(radius.Value, nameof(radius), 1, MaxModelLength);
            // A detail with a radius needs 1 or 2 points, and one without a radius needs 2 or 3.
            // For example, radius=50 gives lower=1 and accepts 1 to 2 points.
            int lower = radius.HasValue ? 1 : 2;
            mark = DrawingPointValidation.ValidateList(points, nameof(points), lower, lower + 1);
        }

        // Both depths default to 100 and are range-checked for every action, but only addSection
        // uses them in the zero-sum check below.
        var depth1 = depthUp ?? DefaultDepth;
        var depth2 = depthDown ?? DefaultDepth;
        RequireRange(depth1, nameof(depthUp), 0, MaxModelLength);
        RequireRange(depth2, nameof(depthDown), 0, MaxModelLength);
        // Both depths are at least 0 after the range check, so the sum is 0 only when both are 0.
        if (act == AddSection && depth1 + depth2 <= 0)
            throw new ModelEditValidationException(
                "depthUp + depthDown must be more than 0: the section would show nothing. Nothing was changed.");

        // The settings file names and the mark name are checked and trimmed here, as the request
        // is built.
        return new DrawingViewEditRequest(
            act, views, viewId, atX, atY, relativeTo, sideCanon, gapValue,
            settings, mark, depth1, depth2, radius,
            FileName(viewSettings, nameof(viewSettings)),
            FileName(markSettings, nameof(markSettings)),
            MarkName(markName), allowHidden, dryRun, save, angle);
    }

    /// <summary>Shortening of the parts in a view: in both directions, in x, in y, or not at all.</summary>
    public static (bool Shorten, string? Type) ParseCutParts(string value) =>
        value.Trim().ToLowerInvariant() switch
        {
            "yes" or "both" or "true" => (true, "BothDirections"),
            "x" => (true, "X_Direction"),
            "y" => (true, "Y_Direction"),
            "no" or "false" => (false, null),
            _ => throw new ModelEditValidationException(
                "shortening.cutParts must be yes, x, y or no (got '" + value + "'). Nothing was changed.")
        };

    /// <summary>
    /// The view label's position, from words: top/bottom and left/center/right
    /// joined by '-', e.g. bottom-center. A word alone sets one axis.
    /// </summary>
    public static (string? Vertical, string? Horizontal) ParseLabelPosition(string value)
    {
        // Each axis may be set once; a null axis is returned when the text never names it.
        string? vertical = null;
        string? horizontal = null;
        // Hyphens, spaces, commas and underscores all separate words. For example, "Bottom_Center"
        // becomes ["bottom", "center"], which gives ("Bottom", "CenteredByViewFrame").
        var words = value.Trim().ToLowerInvariant()
            .Split(['-', ' ', ',', '_'], StringSplitOptions.RemoveEmptyEntries);
        // An empty or blank value and anything with three or more words are refused before the
        // loop.
        if (words.Length is 0 or > 2) throw LabelRefusal(value);
        foreach (var word in words)
            switch (word)
            {
                // The when guards send a second word for the same axis, such as in "top-bottom" or
                // "left-right", to the default case and its throw. Word order is free, so
                // "center-bottom" is accepted.
                case "top" when vertical == null: vertical = "Top"; break;
                case "bottom" when vertical == null: vertical = "Bottom"; break;
                case "left" when horizontal == null: horizontal = "LeftAlignedByViewFrame"; break;
                case "center" or "centre" or "middle" when horizontal == null:
                    horizontal = "CenteredByViewFrame"; break;
                case "right" when horizontal == null: horizontal = "RightAlignedByViewFrame"; break;
                default: throw LabelRefusal(value);
            }

        return (vertical, horizontal);
    }

    /// <summary>
    /// Builds the exception rather than throwing it, so callers can write throw LabelRefusal(value)
    /// from both refusal points.
    /// </summary>
    private static ModelEditValidationException LabelRefusal(string value) =>
        new("labelPosition must be top or bottom, optionally with left, center or right "
            + "(e.g. bottom-center), or one of left, center, right (got '"
            + value + "'). Nothing was changed.");

    private static void RequireRange(double value, string name, double min, double max)
    {
        // NaN fails every comparison, so it is tested on its own; infinities are also named so
        // they are refused. Both bounds are inclusive.
        if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
            throw new ModelEditValidationException(
                name + " must be from " + min.ToString(CultureInfo.InvariantCulture)
                + " to " + max.ToString(CultureInfo.InvariantCulture) + " (got "
                + value.ToString(CultureInfo.InvariantCulture) + "). Nothing was changed.");
    }

    private static string? FileName(string? value, string name)
    {
        if (value == null) return null;
        var trimmed = value.Trim();
        // The trimmed name must be 1 to MaxFileName characters long, with no path separator, drive
        // colon, wildcard, quote, angle bracket, pipe or control character.
        if (trimmed.Length == 0 || trimmed.Length > MaxFileName
                                || trimmed.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0
                                || trimmed.Any(char.IsControl))
            throw new ModelEditValidationException(
                $"{name} must be a settings (attributes file) name of 1-{MaxFileName} characters " +
                "with no path or wildcard, e.g. standard (got '" + value + "'). Nothing was changed.");
        // The trimmed form is what goes into the request.
        return trimmed;
    }

    private static string? MarkName(string? value)
    {
        if (value == null) return null;
        var trimmed = value.Trim();
        // A mark name is 1 to MaxMarkName characters after trimming, with no control characters; a
        // blank name is refused, not dropped.
        if (trimmed.Length == 0 || trimmed.Length > MaxMarkName || trimmed.Any(char.IsControl))
            throw new ModelEditValidationException(
                $"markName must be 1-{MaxMarkName} characters, e.g. A (got '" + value + "'). Nothing was changed.");
        return trimmed;
    }
}

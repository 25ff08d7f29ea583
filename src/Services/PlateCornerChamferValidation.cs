using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// One validated corner-edit item: the edit id, which corner to address
/// (`index`, or `near` a location), whether it applies to the whole polygon (`all`)
/// or that corner, and the planned chamfer - already parse-checked - for one corner (or,
/// with `all`, the same one on every corner).
/// </summary>
public sealed record ValidatedCornerEdit(
    int Edit,
    int? Index,
    LocationDto? Near,
    bool All,
    string Type,
    double X,
    double Y);

/// <summary>
/// One planned corner chamfer: its parse-checked type and distances - x, then y where the type's second
/// distance applies (the two side lengths of line/square/square_parallel/line_and_arc); none and
/// arc_point take no distance.
/// </summary>
public sealed record PointChamfer(string Type, double X, double Y)
{
    /// <summary>A compact "{type}" or "{type} {x} x {y}" description, for the result text.</summary>
    public string Describe() => PlateCornerChamferValidation.TakesNoDistance(Type)
        ? Type
        : PlateCornerChamferValidation.UsesY(Type)
            ? FormattableString.Invariant($"{Type} {X:0.###} x {Y:0.###}")
            : FormattableString.Invariant($"{Type} {X:0.###}");
}

/// <summary>
/// Input validation for the plate corner-chamfer tools: which vocabulary entries are accepted,
/// strict parsing of a chamfer spec ({"type": "rounding", "x": 20}), the batch caps, and the limits
/// for a batch edit's addressing (an index, or a <c>near</c> point) and chamfer. Plain C#, no Tekla references.
/// <para>
/// A chamfer's spec is <c>{"type": "&lt;name&gt;", "x": &lt;mm&gt;}</c> - plus <c>"y": &lt;mm&gt;</c> on
/// <c>line</c>, <c>square</c>, <c>square_parallel</c> and <c>line_and_arc</c>.
/// <c>{"type": "none"}</c> removes the chamfer; <c>{"type": "none"}</c> / <c>{"type": "arc_point"}</c> take
/// no distance. Unknown keys are rejected.
/// </para>
/// </summary>
public static class PlateCornerChamferValidation
{
    /// <summary>
    /// The accepted <c>type</c> vocabulary (line, rounding, arc, arc_point, square, square_parallel,
    /// line_and_arc) plus <c>none</c>.
    /// </summary>
    public static readonly string[] Types =
    {
        "none", "line", "rounding", "arc", "arc_point", "square", "square_parallel", "line_and_arc"
    };

    /// <summary>Maximum number of plates one batch may edit.</summary>
    public const int MaxPlates = 50;

    /// <summary>Maximum number of corner edits in one batch.</summary>
    public const int MaxEdits = 50;

    /// <summary>A corner chamfer distance is at most 5 m.</summary>
    public const double MaxDistance = 5000;

    /// <summary>Default matching tolerance for a <c>near</c> addressing: within 25 mm of the corner's point.</summary>
    public const double DefaultNearTolerance = 25;

    /// <summary>The most a corner's <c>near</c> tolerance can be.</summary>
    public const double MaxNearTolerance = 1000;

    /// <summary>True for the types that take no distance (<c>none</c>, <c>arc_point</c>) - a spec of just the <c>type</c>.</summary>
    public static bool TakesNoDistance(string type) => type is "none" or "arc_point";

    /// <summary>
    /// Parses a <c>type</c> value against <see cref="Types"/> - case-insensitively, accepting the
    /// "CHAMFER_" prefix. Returns the lower-case canonical name; a blank value gives <c>line</c>. Throws
    /// <see cref="ModelEditValidationException"/> (a caller input error).
    /// </summary>
    public static string ParseType(string value, string name)
    {
        // A blank value gives line here, but ValidatePointChamfer rejects a blank type before
        // calling this, so that default only reaches other callers.
        if (string.IsNullOrWhiteSpace(value))
            return "line";
        var trimmed = value.Trim();
        // The prefix is stripped case-insensitively before matching, so "CHAMFER_ROUNDING" and
        // "rounding" both give "rounding".
        if (trimmed.StartsWith("CHAMFER_", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed.Substring("CHAMFER_".Length);
        // Returns the entry from Types, not the input, so callers always get the lower-case
        // canonical spelling that TakesNoDistance and UsesY compare against.
        foreach (var type in Types)
            if (string.Equals(type, trimmed, StringComparison.OrdinalIgnoreCase))
                return type;
        throw new ModelEditValidationException(
            $"Invalid {name} '{value}'. Allowed values: {string.Join(", ", Types)}.");
    }

    /// <summary>True for the types that take a second distance - <c>line</c>, <c>square</c>, <c>square_parallel</c> and <c>line_and_arc</c>.</summary>
    public static bool UsesY(string type) => type is "line" or "square" or "square_parallel" or "line_and_arc";

    /// <summary>
    /// Validates one chamfer spec ({type, x, and y on the types that take it}) into a
    /// <see cref="PointChamfer"/>: the type parses, the types that take no distance reject a non-zero x or y
    /// (<c>none</c> / <c>arc_point</c>), the others require x > 0, take y only on <c>line</c>, <c>square</c>,
    /// <c>square_parallel</c> and <c>line_and_arc</c> (default the side to x), and unknown keys are rejected.
    /// Throws <see cref="ModelEditValidationException"/>.
    /// </summary>
    public static PointChamfer ValidatePointChamfer(PointChamferDto chamfer, string name)
    {
        if (chamfer == null)
            throw new ModelEditValidationException($"{name} is null.");
        // Unknown keys are rejected before any other check, so a misspelt key is reported even
        // when the type is also wrong.
        ModelEditValidation.RejectUnknownKeys(chamfer.UnknownKeys, name, "type, x, y");

        if (string.IsNullOrWhiteSpace(chamfer.Type))
            throw new ModelEditValidationException(
                $"{name}.type is required: one of {string.Join(", ", Types)} (e.g. {{\"type\": \"rounding\", \"x\": 20}} for a 20 mm radius).");
        var type = ParseType(chamfer.Type, name + ".type");

        if (TakesNoDistance(type))
        {
            // Zero is treated as absent here, so {"type": "none", "x": 0} is accepted; only a
            // non-zero x or y on none or arc_point is an error.
            if (chamfer.X is { } x && x != 0 || chamfer.Y is { } y && y != 0)
                throw new ModelEditValidationException(
                    $"{name}: type {type} takes no x or y ({(type == "none" ? "it means no chamfer" : "the point is placed on an arc through its neighbours")}); omit them.");
            // Distances are stored as 0, 0 for these types; Describe prints only the type for
            // them.
            return new PointChamfer(type, 0, 0);
        }

        // Any type that takes a distance needs an explicit x; unlike y, it has no default.
        if (chamfer.X is not { } xIn)
        {
            throw new ModelEditValidationException($"{name}: type {type} needs x (mm, over 0; the radius for rounding and arc).");
        }
        var x1 = RequireDistance(xIn, name + ".x");
        // A y on a single-distance type is tolerated when it is zero or equal to x, so a spec that
        // repeats x as y still passes; any other value is rejected rather than silently dropped.
        if (chamfer.Y is { } would
            && !UsesY(type) && would != x1 && would != 0)
            throw new ModelEditValidationException(
                $"{name}: type {type} takes only x (its radius); y applies to line, square, square_parallel and line_and_arc. Omit y.");
        // For two-distance types an omitted y defaults to x and then goes through the same
        // positive and 5 m checks; single-distance types store y as x, so {"type": "rounding",
        // "x": 20} becomes (rounding, 20, 20).
        var y2 = UsesY(type)
            ? RequireDistance(chamfer.Y ?? x1, name + ".y")
            : x1;
        return new PointChamfer(type, x1, y2);
    }

    /// <summary>
    /// Validates a batch of corner edits: 1 to <see cref="MaxEdits"/> items, each with exactly one of
    /// index (0 or more), near (a location) and all=true, and a chamfer spec (type defaults to line);
    /// and the near tolerance (over 0, at most <see cref="MaxNearTolerance"/> mm). Throws
    /// <see cref="ModelEditValidationException"/>.
    /// </summary>
    public static List<ValidatedCornerEdit> Validate(IReadOnlyList<PlateCornerEditDto> corners, double nearTolerance)
    {
        if (corners == null || corners.Count == 0)
            throw new ModelEditValidationException("corners is required: at least one edit {index | near | all, type, x, y}.");
        if (corners.Count > MaxEdits)
            throw new ModelEditValidationException($"{corners.Count} corner edits exceeds the limit of {MaxEdits} per call.");
        ModelEditValidation.RequireFinite(nearTolerance, "nearTolerance");
        if (nearTolerance <= 0 || nearTolerance > MaxNearTolerance)
            throw new ModelEditValidationException($"nearTolerance must be over 0 and at most {MaxNearTolerance} mm (got {nearTolerance}).");
        var edits = new List<ValidatedCornerEdit>();
        for (var i = 0; i < corners.Count; i++)
        {
            var name = $"corners[{i}]";
            var edit = corners[i] ?? throw new ModelEditValidationException($"{name} is null.");
            ModelEditValidation.RejectUnknownKeys(edit.UnknownKeys, name, "index, near, all, type, x, y");
            var picks = (edit.Index != null ? 1 : 0) + (edit.Near != null ? 1 : 0) + (edit.All == true ? 1 : 0);
            if (picks != 1)
                throw new ModelEditValidationException($"{name}: give exactly one of index, near and all=true (got {picks}).");
            if (edit.Index is < 0)
                throw new ModelEditValidationException($"{name}.index must be 0 or more (got {edit.Index}).");
            if (edit.Near != null) GridSyntax.ValidateLocation(edit.Near, name + ".near");
            var chamfer = ValidatePointChamfer(new PointChamferDto(edit.Type ?? "line", edit.X, edit.Y), name);
            edits.Add(new ValidatedCornerEdit(i, edit.Index, edit.Near, edit.All == true, chamfer.Type, chamfer.X, chamfer.Y));
        }
        return edits;
    }

    private static double RequireDistance(double value, string name)
    {
        // The finiteness check runs first, so NaN and infinity are reported as such instead of
        // reaching the range checks.
        ModelEditValidation.RequireFinite(value, name);
        // Zero and negative distances are rejected; removing a chamfer is done only with type
        // "none".
        if (value <= 0)
            throw new ModelEditValidationException(
                $"{name} must be a positive distance in mm (got {value}); use type \"none\" to remove a chamfer.");
        // Exactly MaxDistance (5000 mm) passes; only larger values fail.
        if (value > MaxDistance)
            throw new ModelEditValidationException(
                $"{name} = {value} is over the {MaxDistance} mm limit for a corner chamfer.");
        return value;
    }
}

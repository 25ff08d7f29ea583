using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The kinds of element <c>obdedor_create_parts</c> can make, and their rules.
    /// Beams, strip footings and panels are built from two 3D points. A column or a pad footing takes two
    /// points, or one base point plus a height. A plate or a slab is built from a contour of points given
    /// in order, and a polybeam from an open run of points.
    /// </summary>
    public static partial class PartKinds
    {
        /// <summary>Tekla part kinds an agent can create, in the order the tool advertises them.</summary>
        public static readonly string[] All =
        {
            "beam", "column", "pad_footing", "strip_footing", "panel", "plate", "slab", "polybeam",
        };

        /// <summary>Hard cap on elements per call; a larger list has to be split into several calls.</summary>
        public const int MaxPartsPerCall = 200;

        /// <summary>Hard cap on a contour's outline points (per plate).</summary>
        public const int MaxPolyPoints = 200;

        // A channel section's name: U, C, PFC, UPN, UNP, UPE or UAP followed by a number.
        private static readonly Regex ChannelName = new Regex(
            @"^\s*(UPN|UNP|UPE|UAP|PFC|U|C)\s*\d",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>True when the kind is the vertical member that takes one point and a height.</summary>
        public static bool IsVertical(string kind)
        {
            return kind == "column" || kind == "pad_footing";
        }

        /// <summary>True when the kind is a contour-built plate taking three or more outline points.</summary>
        public static bool IsContour(string kind)
        {
            return kind == "plate" || kind == "slab";
        }

        /// <summary>
        /// A plate's profile is its thickness and nothing more, e.g. "PL16". A profile that starts with a
        /// size and holds a separator ('x', '*', '×'), or one with no number at all, is refused: the length
        /// and width come from the outline points.
        /// </summary>
        public static void RequirePlateThicknessProfile(string profile)
        {
            string trimmed = profile.Trim();
            // Sized when it starts with a digit and holds a separator, e.g. "16x200", or when it
            // has no digit at all, e.g. "PL". "PL16" passes: it starts with a letter and has a
            // digit.
            bool sized = (trimmed.Length > 0
                          && char.IsDigit(trimmed[0])
                          && trimmed.IndexOfAny(new[] { 'x', 'X', '*', '×' }) >= 0)
                         || !trimmed.Any(char.IsDigit);
            if (sized)
            {
                throw new ModelEditValidationException(
                    $"profile '{profile}': a plate's profile is its THICKNESS only, e.g. \"PL16\" for a 16 mm plate. " +
                    "Its length and width come from the outline points, all in one plane; by default (depth MIDDLE) they are its mid-plane, " +
                    "half the thickness each side.");
            }
        }

        /// <summary>The part's name when the caller gives none: its kind in capitals, the way a modeller names it.</summary>
        public static string DefaultName(string kind)
        {
            switch (kind)
            {
                case "pad_footing": return "PAD FOOTING";
                case "strip_footing": return "STRIP FOOTING";
                default: return kind.ToUpperInvariant();
            }
        }

        /// <summary>
        /// The part's class when the caller gives none: 1 for a beam, 2 for a column, 99 for a plate.
        /// Any other kind gets no class of its own.
        /// </summary>
        public static string DefaultClass(string kind)
        {
            switch (kind)
            {
                case "beam": return "1";
                case "column": return "2";
                case "plate": return "99";
                default: return null;      // footings, panel, slab, polybeam: none
            }
        }

        /// <summary>
        /// The reference position (plane, rotation, depth) a new part gets when the caller gives no
        /// <c>position</c>, or leaves sides of it out:
        ///
        ///   beam        -- MIDDLE, TOP, BEHIND
        ///   column      -- MIDDLE, FRONT, MIDDLE
        ///   pad_footing -- MIDDLE, FRONT, MIDDLE
        ///   panel       -- MIDDLE, FRONT, FRONT
        ///   plate       -- MIDDLE, TOP, MIDDLE
        ///
        /// Strip footings, slabs and polybeams have no default and are left with Tekla's own position.
        /// </summary>
        public static (string Plane, string Rotation, string Depth)? DefaultPosition(string kind)
        {
            switch (kind)
            {
                case "beam":    return ("MIDDLE", "TOP", "BEHIND");
                case "column":  return ("MIDDLE", "FRONT", "MIDDLE");
                case "pad_footing":
                    return ("MIDDLE", "FRONT", "MIDDLE");
                case "panel":   return ("MIDDLE", "FRONT", "FRONT");
                case "plate":   return ("MIDDLE", "TOP", "MIDDLE");
                default:        return null;
            }
        }

        /// <summary>
        /// Validate a batch, returning normalised specs ready to build. Validation completes for the whole
        /// batch BEFORE anything is built, so a malformed part fails the call rather than leaving the
        /// previous parts in the model.
        ///
        /// Every problem is collected into ONE error rather than stopping at the first.
        /// </summary>
        public static List<BatchPartSpec> Validate(IReadOnlyList<PartItemDto> items)
        {
            // A null or empty batch is refused outright rather than treated as nothing to do.
            if (items == null || items.Count == 0)
                throw new ModelEditValidationException("parts must contain at least one part.");
            if (items.Count > MaxPartsPerCall)
                throw new ModelEditValidationException(
                    $"{items.Count} parts exceeds the limit of {MaxPartsPerCall} per call; split the request.");

            var specs = new List<BatchPartSpec>(items.Count);
            var errors = new List<string>();
            // Each item is validated on its own, so one bad part does not hide the faults of the
            // parts after it.
            for (int i = 0; i < items.Count; i++)
            {
                try
                {
                    specs.Add(ValidateOne(i, items[i]));
                }
                catch (ModelEditValidationException ex)
                {
                    // The index prefix ties each message back to the caller's list; it is added
                    // here, so ValidateOne's messages leave it out.
                    errors.Add($"parts[{i}]: {ex.Message}");
                }
            }

            // Only the first 25 messages are listed, to keep the error bounded; with 30 bad parts
            // the text ends "...and 5 more."
            if (errors.Count > 0)
                throw new ModelEditValidationException(
                    $"{errors.Count} part(s) are invalid; nothing was created. " +
                    string.Join(" | ", errors.Take(25)) +
                    (errors.Count > 25 ? $" | ...and {errors.Count - 25} more." : string.Empty));

            // Reached only when every item passed, so specs holds one entry per item, in input
            // order.
            return specs;
        }

        private static BatchPartSpec ValidateOne(int index, PartItemDto item)
        {
            if (item == null)
                throw new ModelEditValidationException("is empty.");

            // An unrecognised key is REJECTED rather than dropped, so a misnamed field fails the call
            // instead of building a part in the wrong place.
            if (item.UnknownKeys is { Count: > 0 } unknownKeys)
                throw new ModelEditValidationException(
                    "unknown key(s) " + string.Join(", ", unknownKeys.Keys.Select(k => $"'{k}'")) +
                    ". A part has type, points, profile, material, height, partClass, name, finish, position, " +
                    "orient, startOffset and endOffset; a plate's thickness is its profile (PL16).");

            // The type is trimmed and lower-cased before matching, so " Beam " is accepted as
            // "beam". An empty default means a missing type comes back as "", caught just below.
            var type = ModelEditValidation.ParseEnum(item.Type?.Trim().ToLowerInvariant(), All, string.Empty, "type");
            if (type.Length == 0)
                throw new ModelEditValidationException(
                    "type is required: one of " + string.Join(", ", All) + ".");

            // A missing points list counts as empty, so the count checks below report "got 0"
            // rather than failing on null.
            var rawPoints = item.Points ?? Array.Empty<PartPointDto>();
            // One chamfer (or null) per point, kept apart from the locations.
            var locations = new List<LocationDto>(rawPoints.Count);
            var chamfers = new List<PointChamfer>(rawPoints.Count);
            for (int i = 0; i < rawPoints.Count; i++)
            {
                var rawPoint = rawPoints[i] ?? throw new ModelEditValidationException($"points[{i}] is null.");
                // A point is a flat object with labelled keys, not an array.
                if (rawPoint.UnknownKeys is { Count: > 0 } pointKeys)
                    throw new ModelEditValidationException(
                        $"points[{i}]: unknown key(s) {string.Join(", ", pointKeys.Keys.Select(k => $"'{k}'"))}. " +
                        "A point is a flat object: {x, y, z}, " +
                        "{grid: \"A/1\", z | level} or {frame: {part, from, along, up, side}}, " +
                        "with optional dx, dy, dz and (plate, slab and polybeam points only) chamfer {type, x, y} - " +
                        "e.g. {\"x\": 1000, \"y\": 0, \"z\": 3000}.");
                var location = rawPoint.ToLocation();
                GridSyntax.ValidateLocation(location, $"points[{i}]");
                locations.Add(location);
                // Chamfers are added even when null, so chamfers[i] always belongs to
                // locations[i].
                chamfers.Add(rawPoint.Chamfer is { } rawChamfer
                    ? PlateCornerChamferValidation.ValidatePointChamfer(rawChamfer, $"points[{i}].chamfer")
                    : null);
            }

            if (IsVertical(type))
            {
                // One point with a height and two points without are the only accepted forms; any
                // other count is refused.
                if (locations.Count == 1)
                {
                    if (!item.Height.HasValue)
                        throw new ModelEditValidationException(
                            $"a {type} with one point needs height (millimetres, upwards).");
                    ModelEditValidation.ValidateHeight(item.Height.Value);
                }
                else if (locations.Count == 2)
                {
                    if (item.Height.HasValue)
                        throw new ModelEditValidationException(
                            $"give a {type} either one point with height, or two points, not both.");
                }
                else
                    throw new ModelEditValidationException(
                        $"a {type} needs one base point with height, or two points (got {locations.Count}).");
            }
            else if (IsContour(type))
            {
                // A contour needs at least three points to enclose an area, and no more than
                // MaxPolyPoints.
                if (locations.Count < 3 || locations.Count > MaxPolyPoints)
                    throw new ModelEditValidationException(
                        $"a {type} needs {3} to {MaxPolyPoints} outline points in order " +
                        $"(got {locations.Count}).");
            }
            else if (type == "polybeam")
            {
                // An open polyline: no closing edge, so it needs at least two points (a line) and has
                // no contour rule -- its points form a run, not a loop. Up to the same cap.
                if (locations.Count < 2 || locations.Count > MaxPolyPoints)
                    throw new ModelEditValidationException(
                        $"a polybeam needs 2 to {MaxPolyPoints} points (got {locations.Count}).");
            }
            else if (locations.Count != 2)
                throw new ModelEditValidationException(
                    $"a {type} needs exactly 2 points, start and end (got {locations.Count}).");

            // A height given to any kind other than column or pad_footing is refused rather than
            // ignored.
            if (!IsVertical(type) && item.Height.HasValue)
                throw new ModelEditValidationException(
                    $"height applies only to column and pad_footing; a {type} takes its geometry from its points.");

            // The geometry is checked here only when every point is given as plain x, y, z.
            var resolvedPoints = new List<PointDto>(locations.Count);
            foreach (var location in locations)
            {
                // A point counts as plain only with all of x, y and z and no grid, frame, level or
                // dx/dy/dz. Any other form is resolved later, so its geometry cannot be checked
                // here.
                if (location.Grid == null && location.Frame == null && location.Level == null &&
                    location.Dx == null && location.Dy == null && location.Dz == null &&
                    location.X.HasValue && location.Y.HasValue && location.Z.HasValue)
                    resolvedPoints.Add(new PointDto(location.X!.Value, location.Y!.Value, location.Z!.Value));
            }
            // The geometry checks run only when every point resolved, so a mix of grid and plain
            // points skips them altogether.
            if (resolvedPoints.Count == locations.Count && locations.Count > 0)
            {
                // A vertical member given a base point and a height is checked as [base, base + height].
                if (IsVertical(type) && locations.Count == 1)
                {
                    var basePoint = resolvedPoints[0];
                    // The top is straight above the base. For example, base (0, 0, 0) with height
                    // 3000 gives top (0, 0, 3000).
                    resolvedPoints.Add(new PointDto(basePoint.X, basePoint.Y, basePoint.Z + item.Height!.Value));
                }

                if (IsContour(type))
                    ModelEditValidation.ValidateContourPoints(resolvedPoints);
                else if (resolvedPoints.Count == 2)
                    ModelEditValidation.ValidateBeamPoints(resolvedPoints[0], resolvedPoints[1]);
            }

            ValidateChamferPlacement(type, chamfers);

            var startOffset = PartPropertyValidation.ValidateOffset(item.StartOffset, "startOffset");
            var endOffset = PartPropertyValidation.ValidateOffset(item.EndOffset, "endOffset");
            if (startOffset != null || endOffset != null)
            {
                // The offsets are validated first, so a malformed offset is reported even on a
                // kind that refuses offsets.
                if (IsContour(type) || type == "polybeam")
                    throw new ModelEditValidationException(
                        $"startOffset/endOffset apply only to beams, columns, footings and panels; a {type} has no " +
                        "start or end point offset (move its points with obdedor_modify_part_handles).");
            }

            PartPositionDto position = null;
            string profile = ModelEditValidation.RequireText(item.Profile, "profile");
            // A plate's length and width belong to its outline; its only size is its thickness, in profile.
            if (type == "plate")
                RequirePlateThicknessProfile(profile);
            // The position is filled from the kind's default on any side the caller left out.
            // Kinds with no default keep Tekla's own position unless the caller gives one.
            var defaultPosition = DefaultPosition(type);
            if (item.Position != null || defaultPosition != null)
            {
                // With no position given but a default known, an empty input stands in, so every
                // side takes the kind's default.
                var given = item.Position ?? new PositionInputDto(null, null, null, null, null, null);
                ModelEditValidation.RejectUnknownKeys(given.UnknownKeys, "position",
                    "plane, planeOffset, rotation, rotationOffset, depth, depthOffset");

                // The fallback applies only when the caller gave a position for a kind with no
                // default: strip footing, slab or polybeam.
                var (defPlane, defRotation, defDepth) = defaultPosition ?? ("MIDDLE", "FRONT", "MIDDLE");
                foreach (var (value, key) in new (double? Value, string Key)[]
                    { (given.PlaneOffset, "planeOffset"), (given.RotationOffset, "rotationOffset"), (given.DepthOffset, "depthOffset") })
                    if (value.HasValue)
                        ModelEditValidation.RequireFinite(value.Value, $"position.{key}");

                var plane = ModelEditValidation.ParseEnum(given.Plane, ModelEditValidation.PlaneValues,
                    defPlane, "position.plane");
                var rotationOffset = given.RotationOffset ?? 0.0;
                var rotation = ModelEditValidation.ParseEnum(given.Rotation, ModelEditValidation.RotationValues,
                    defRotation, "position.rotation");
                var depth = ModelEditValidation.ParseEnum(given.Depth, ModelEditValidation.DepthValues,
                    defDepth, "position.depth");

                position = new PartPositionDto(plane, given.PlaneOffset ?? 0, rotation, rotationOffset, depth,
                    given.DepthOffset ?? 0);
            }

            // This runs after position is built, so the orient can override the rotation that was
            // just resolved.
            var orient = ValidateOrient(type, profile, item);
            // An orient with neither a web angle nor an angle spec takes its rotation from the caller's own
            // position.rotation.
            if (orient != null && orient.WebAngleDegrees is null && orient.Angle is null && position != null)
            {
                // RotationForUp is handed the caller's raw rotation, not the resolved default, so
                // a rotation the caller left out is passed on as null.
                position = position with
                {
                    Rotation = PartOrientation.RotationForUp(item.Position?.Rotation, "position.rotation"),
                };
            }

            return new BatchPartSpec(
                index, type, locations, item.Height, profile,
                ModelEditValidation.RequireText(item.Material, "material"),
                ModelEditValidation.OptionalText(item.PartClass) ?? DefaultClass(type),
                ModelEditValidation.OptionalText(item.Name) ?? DefaultName(type),
                ModelEditValidation.OptionalText(item.Finish),
                position,
                type == "slab" && string.IsNullOrWhiteSpace(item.Position?.Depth),
                startOffset,
                endOffset,
                chamfers.Any(c => c != null) ? (IReadOnlyList<PointChamfer>)chamfers : null,
                orient,
                item.Position?.Rotation,
                !string.IsNullOrWhiteSpace(item.Position?.Depth),
                false);
        }

        /// <summary>
        /// The orient block of a part: null when none is given. A column takes its web angle; a beam or
        /// polybeam its up direction, for an angle section also leg, face and gauge, for a channel the
        /// toes. Any other kind refuses an orient.
        /// </summary>
        private static OrientSpec ValidateOrient(string type, string profile, PartItemDto item)
        {
            var o = item.Orient;
            if (o == null) return null;
            ModelEditValidation.RejectUnknownKeys(o.UnknownKeys, "orient",
                "up, leg, face, gauge, toes, toesToward, webAlong, webAngle");
            if (type == "column") return ValidateColumnOrient(o, item.Position);
            if (type != "beam" && type != "polybeam")
                throw new ModelEditValidationException($"orient is for beams, polybeams and columns; a {type} takes none.");
            if (o.WebAlong != null || o.WebAngle != null)
                throw new ModelEditValidationException("orient.webAlong and orient.webAngle are for a column; a beam takes orient.up.");
            if (item.Position?.RotationOffset != null)
                throw new ModelEditValidationException(
                    "orient computes position.rotationOffset; leave rotationOffset out of position.");
            double ux = 0, uy = 0, uz = 1;
            if (o.Up is { } up)
            {
                ModelEditValidation.RejectUnknownKeys(up.UnknownKeys, "orient.up", "x, y, z");
                foreach (var (value, key) in new[] { (up.X, "x"), (up.Y, "y"), (up.Z, "z") })
                    ModelEditValidation.RequireFinite(value, $"orient.up.{key}");
                if (Math.Abs(up.X) + Math.Abs(up.Y) + Math.Abs(up.Z) < 1e-9)
                    throw new ModelEditValidationException("orient.up must not be the zero vector.");
                (ux, uy, uz) = (up.X, up.Y, up.Z);
            }
            var angle = PartOrientation.TryParseAngle(profile);
            bool wantsAngle = o.Leg != null || o.Face != null || o.Gauge != null;
            if (wantsAngle && angle == null)
                throw new ModelEditValidationException(
                    $"orient.leg, face and gauge are for an angle section (L70*7); '{profile}' is not one.");
            if (angle != null && item.Position?.Rotation != null)
                throw new ModelEditValidationException(
                    "orient sets position.rotation for an angle (leg down = BELOW, up = TOP); leave rotation out of position.");
            string leg = o.Leg == null ? null
                : ModelEditValidation.ParseEnum(o.Leg.Trim().ToLowerInvariant(), new[] { "up", "down" }, "up", "orient.leg");
            string face = o.Face == null ? null
                : ModelEditValidation.ParseEnum(o.Face.Trim().ToLowerInvariant(), new[] { "centre", "top", "bottom" }, "centre", "orient.face");
            if (o.Gauge is double gauge)
            {
                ModelEditValidation.RequireFinite(gauge, "orient.gauge");
                if (gauge <= 0 || gauge > angle!.Value.Leg)
                    throw new ModelEditValidationException(
                        $"orient.gauge must be over 0 and at most the leg, {angle.Value.Leg} mm (got {gauge}).");
            }
            var (toes, toesToward) = ValidateToes(o, profile, angle != null, item.Position);
            return new OrientSpec(ux, uy, uz, angle, leg, face, o.Gauge, toes, toesToward, null);
        }

        /// <summary>
        /// Which way a channel's toes point: either a named direction (left, right, up, down) or a
        /// toesToward vector, never both. Only a channel section takes it, and only with position.rotation
        /// TOP (the default) or BELOW.
        /// </summary>
        private static (string ToesLeftRight, double[] ToesUp) ValidateToes(OrientInputDto o, string profile,
            bool wantsAngle, PositionInputDto position)
        {
            if (o.Toes == null && o.ToesToward == null) return (null, null);
            if (o.Toes != null && o.ToesToward != null)
                throw new ModelEditValidationException(
                    "orient: give toes or toesToward, not both.");
            // Toes only make sense for a channel section. The regex expects a channel prefix
            // followed by a digit, so "UPN160" matches and "HEA200" does not.
            if (wantsAngle || !ChannelName.IsMatch(profile))
                throw new ModelEditValidationException(
                    $"orient.toes/toesToward is for a channel section (UNP160, UPN, UPE, PFC, C); '{profile}' is not one. " +
                    "Mirror an angle with orient.leg.");

            var rotation = position?.Rotation;
            // Only TOP and BELOW are accepted, case-insensitive and trimmed; a null rotation
            // stands for the default TOP.
            if (rotation != null && !rotation.Trim().Equals("TOP", StringComparison.OrdinalIgnoreCase)
                && !rotation.Trim().Equals("BELOW", StringComparison.OrdinalIgnoreCase))
                throw new ModelEditValidationException(
                    "orient.toes is worked out for position.rotation TOP (the default) or BELOW; leave position.rotation out.");

            if (o.Toes != null)
                return (ModelEditValidation.ParseEnum(o.Toes.Trim().ToLowerInvariant(),
                    new[] { "left", "right", "up", "down" }, "left", "orient.toes"), null);

            var v = o.ToesToward!;
            ModelEditValidation.RejectUnknownKeys(v.UnknownKeys, "orient.toesToward", "x, y, z");
            foreach (var (value, key) in new[] { (v.X, "x"), (v.Y, "y"), (v.Z, "z") })
                ModelEditValidation.RequireFinite(value, $"orient.toesToward.{key}");
            // A near-zero vector has no direction to point the toes along. The sum of the absolute
            // components has to reach 1e-9.
            if (Math.Abs(v.X) + Math.Abs(v.Y) + Math.Abs(v.Z) < 1e-9)
                throw new ModelEditValidationException("orient.toesToward must not be the zero vector.");
            return (null, new[] { v.X, v.Y, v.Z });
        }

        /// <summary>
        /// A column's orient is its web angle in plan and nothing else: webAlong (x or y) or webAngle in
        /// degrees. The beam-only settings (up, leg, face, gauge, toes) are refused, and so is a
        /// position.rotation or rotationOffset, which the orient computes.
        /// </summary>
        private static OrientSpec ValidateColumnOrient(OrientInputDto o, PositionInputDto position)
        {
            if (o.Up != null || o.Leg != null || o.Face != null
                || o.Gauge != null || o.Toes != null || o.ToesToward != null)
                throw new ModelEditValidationException(
                    "a column takes orient.webAlong (x or y) or orient.webAngle only; up, leg, face, gauge and toes are for beams.");
            if (o.WebAlong != null && o.WebAngle != null)
                throw new ModelEditValidationException("orient: give webAlong or webAngle, not both.");
            double angle;
            if (o.WebAlong != null)
                angle = ModelEditValidation.ParseEnum(o.WebAlong.Trim().ToLowerInvariant(),
                    new[] { "x", "y" }, "x", "orient.webAlong") == "x" ? 0 : 90;
            else if (o.WebAngle is double webAngle)
            {
                ModelEditValidation.RequireFinite(webAngle, "orient.webAngle");
                angle = webAngle;
            }
            else
                throw new ModelEditValidationException(
                    "a column's orient needs webAlong (\"x\" or \"y\") or webAngle (degrees from global X in plan).");
            // Rotation and rotationOffset are refused only after the web angle is resolved, so a
            // missing angle is reported first.
            if (position?.Rotation != null || position?.RotationOffset != null)
                throw new ModelEditValidationException(
                    "orient computes position.rotation and rotationOffset for a column; leave them out of position.");
            // A column has no up, leg or gauge data, so fixed neutral values fill those fields and
            // only the angle is set.
            return new OrientSpec(0, 0, 0, null, "down", "centre", null, null, null, angle);
        }

        /// <summary>
        /// A corner chamfer is only meaningful on an outline: plate, slab and polybeam points take one. A
        /// polybeam is an open line, so its first and last points have no corner and refuse any chamfer
        /// other than "none".
        /// </summary>
        public static void ValidateChamferPlacement(string kind, IReadOnlyList<PointChamfer> chamfers)
        {
            // The indices of the points that carry a chamfer. With none, every kind passes.
            var present = Enumerable.Range(0, chamfers.Count).Where(i => chamfers[i] != null).ToList();
            if (present.Count == 0) return;
            if (!IsContour(kind) && kind != "polybeam")
                throw new ModelEditValidationException(
                    $"points[{present[0]}].chamfer: only plate, slab and polybeam points take a chamfer; a {kind} " +
                    "takes its shape from its profile, not an outline.");
            if (kind == "polybeam")
                foreach (var p in new[] { 0, chamfers.Count - 1 })
                {
                    var c = chamfers[p];
                    // An explicit "none" is allowed on an end point; any other chamfer type,
                    // arc_point included, is refused.
                    if (c is { Type: not "none" })
                        throw new ModelEditValidationException(
                            $"points[{p}].chamfer: a polybeam is an open line, so its {(p == 0 ? "first" : "last")} point has no corner " +
                            (c.Type == "arc_point" ? "and no neighbour on one side for an arc_point" : "to chamfer") +
                            "; put the chamfer (or arc_point) on an inner point.");
                }
        }
    }

    /// <summary>
    /// Builds Tekla.Structures.Model parts of the kinds in <see cref="PartKinds"/>, unsaved, and applies
    /// their profile, material, name, class, finish, position and end offsets.
    /// </summary>
    public static class PartFactory
    {
        /// <summary>
        /// Build one element of the given kind from its points, UNSAVED. A contour or a polybeam takes the
        /// caller's points in order; every other kind is a beam of the matching type from the first two
        /// points. The caller has already validated the points with
        /// <see cref="ModelEditValidation"/>.
        /// </summary>
        /// <param name="chamfers">
        /// Per outline point, parallel to the points: a corner chamfer, or null for a square corner. Null
        /// for all square corners.
        /// </param>
        public static Tekla.Structures.Model.Part Create(string kind,
            IReadOnlyList<PointDto> points, IReadOnlyList<PointChamfer> chamfers = null)
        {
            if (PartKinds.IsContour(kind))
            {
                var plate = new Tekla.Structures.Model.ContourPlate();
                for (int i = 0; i < points.Count; i++)
                    plate.AddContourPoint(new Tekla.Structures.Model.ContourPoint(ToPoint(points[i]),
                        chamfers is null || i >= chamfers.Count || chamfers[i] == null
                            ? null
                            : new Tekla.Structures.Model.Chamfer
                              {
                                  Type = PlateCornerChamferOperations.ToTekla(chamfers[i].Type),
                                  X = chamfers[i].X,
                                  Y = chamfers[i].Y,
                              }));
                return plate;
            }
            if (kind == "polybeam")
            {
                var polybeam = new Tekla.Structures.Model.PolyBeam(Tekla.Structures.Model.PolyBeam.PolyBeamTypeEnum.BEAM);
                for (int i = 0; i < points.Count; i++)
                    polybeam.AddContourPoint(new Tekla.Structures.Model.ContourPoint(ToPoint(points[i]),
                        chamfers is null || i >= chamfers.Count || chamfers[i] == null
                            ? null
                            : new Tekla.Structures.Model.Chamfer
                              {
                                  Type = PlateCornerChamferOperations.ToTekla(chamfers[i].Type),
                                  X = chamfers[i].X, Y = chamfers[i].Y,
                              }));
                return polybeam;
            }

            // Each remaining kind is a beam of its own type; anything else left is a plain beam.
            Tekla.Structures.Model.Beam.BeamTypeEnum beamType = kind switch
            {
                "column" => Tekla.Structures.Model.Beam.BeamTypeEnum.COLUMN,
                "pad_footing" => Tekla.Structures.Model.Beam.BeamTypeEnum.PAD_FOOTING,
                "strip_footing" => Tekla.Structures.Model.Beam.BeamTypeEnum.STRIP_FOOTING,
                "panel" => Tekla.Structures.Model.Beam.BeamTypeEnum.PANEL,
                _ => Tekla.Structures.Model.Beam.BeamTypeEnum.BEAM,
            };

            // Only the first two points are used; a vertical member given one point has to be
            // handed its top point by the caller.
            return new Tekla.Structures.Model.Beam(beamType)
            {
                StartPoint = ToPoint(points[0]),
                EndPoint = ToPoint(points[1]),
            };
        }

        /// <summary>Apply profile, material and the part's own properties to a part.</summary>
        /// <param name="startOffset">
        /// Merged over the offset the part already has, field by field, not over zero.
        /// </param>
        public static void Apply(Tekla.Structures.Model.Part part, string profile, string material,
            string partClass, string name, string finish, PartPositionDto position,
            OffsetPatch startOffset = null, OffsetPatch endOffset = null)
        {
            part.Profile.ProfileString = profile;
            part.Material.MaterialString = material;
            part.Name = name;
            // A null class or finish leaves the part's existing value in place, whereas the name
            // is always overwritten.
            if (partClass != null) part.Class = partClass;
            if (finish != null) part.Finish = finish;

            if (position != null)
            {
                part.Position = new Tekla.Structures.Model.Position
                {
                    Plane = (Tekla.Structures.Model.Position.PlaneEnum)Enum.Parse(
                        typeof(Tekla.Structures.Model.Position.PlaneEnum), position.Plane),
                    Rotation = (Tekla.Structures.Model.Position.RotationEnum)Enum.Parse(
                        typeof(Tekla.Structures.Model.Position.RotationEnum), position.Rotation),
                    Depth = (Tekla.Structures.Model.Position.DepthEnum)Enum.Parse(
                        typeof(Tekla.Structures.Model.Position.DepthEnum), position.Depth),
                    PlaneOffset = position.PlaneOffset,
                    RotationOffset = position.RotationOffset,
                    DepthOffset = position.DepthOffset,
                };
            }

            // Plates and polybeams are not Beams, so their end offsets are ignored here.
            if (part is Tekla.Structures.Model.Beam beam)
            {
                if (startOffset != null)
                    beam.StartPointOffset = ApplyOffset(beam.StartPointOffset, startOffset);
                if (endOffset != null)
                    beam.EndPointOffset = ApplyOffset(beam.EndPointOffset, endOffset);
            }
        }

        internal static Tekla.Structures.Model.Offset ApplyOffset(Tekla.Structures.Model.Offset current,
            OffsetPatch patch)
        {
            // A field the patch leaves null keeps its current value. For example, current Dx = 50
            // with patch Dx = null and Dy = 20 gives Dx 50 and Dy 20.
            static double Merge(double? given, double fallback)
            {
                return given ?? fallback;
            }
            return new Tekla.Structures.Model.Offset
            {
                Dx = Merge(patch.Dx, current?.Dx ?? 0),
                Dy = Merge(patch.Dy, current?.Dy ?? 0),
                Dz = Merge(patch.Dz, current?.Dz ?? 0),
            };
        }

        internal static Tekla.Structures.Geometry3d.Point ToPoint(PointDto p)
        {
            return new Tekla.Structures.Geometry3d.Point(p.X, p.Y, p.Z);
        }
    }
}

using System;
using System.Collections.Generic;

using System.Linq;
using TeklaMcpServer.Models;



namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The pre-model checks for the model-view tools. Everything here runs before the Tekla model is
    /// opened: the camera, the section's viewing normal, the guid selection, the depth and the margin,
    /// so a bad call never opens a model just to be refused.
    /// </summary>
    internal static class ModelViewValidation
    {
        // The name is the handle: it must be findable again by delete/replace.
        public const int MaxNameLength = 60;

        // The most view names one delete call removes.
        public const int MaxDeleteNames = 20;

        // The around-mode cap: a larger selection is refused, not truncated.
        public const int MaxAroundObjects = 500;

        // The depth defaults: 500 mm either side of the cut plane.
        public const double DefaultDepth = 500.0;

        // The margin around a selection's box.
        public const double DefaultMargin = 500.0;
        /// <summary>
        /// Upper bound in mm for depthUp, depthDown and margin; the lower bound is 0.
        /// </summary>
        public const double MaxLength = 100_000.0;

        // The one box-sizing instruction, appended by every margin refusal.
        public const string TighterFrameHint = "To frame a joint tighter, give only its small parts (gusset, plates) in guids and a margin of about 1000-1500: the frame is the box of ALL the given parts, so a long member in guids frames its whole length, and the view shows every part inside that box.";

        public static readonly string[] Kinds = { "plan", "elevation", "section", "around", "3d" };
        public static readonly string[] Directions = { "front", "top", "plan", "end", "3d" };

        /// <summary>Whether a view name is one this codebase owns: the MCP prefix, case-insensitive,
        /// followed by a space, underscore or dash, so a tool never changes a user's view.</summary>
        public static bool IsServerMadeView(string name)
        {
            // A null name counts as empty and so is never server-made; leading spaces are ignored,
            // trailing ones are not.
            string value = (name ?? string.Empty).TrimStart();
            // Length must exceed 3 so value[3] exists; a bare "MCP" with no separator is a user's
            // name.
            return value.Length > 3
                && value.StartsWith("MCP", StringComparison.OrdinalIgnoreCase)
                && (value[3] == ' ' || value[3] == '_' || value[3] == '-');
        }

        // The title prefix of a snapshot view.
        public const string SnapshotViewPrefix = "MCP snapshot ";

        /// <summary>
        /// The camera of a 3D view, from the raw call: null when no camera instruction was given (the
        /// model's own settings apply), a camera when azimuth and/or elevation was. direction "3d" is the
        /// only slot a camera can be in.
        /// </summary>
        public static ViewCamera3d ValidateCamera(double? azimuth, double? elevation, string direction)
        {
            // Both absent means no camera at all, not a default one; the model's own view settings
            // then apply.
            if (azimuth == null && elevation == null)
            {
                return null;
            }

            // A camera value with any other direction, including a null direction, is refused
            // rather than ignored.
            if (direction != "3d")
            {
                throw new ModelEditValidationException(
                    "azimuth and elevation set the camera of a 3D view: leave direction out or give 3d (got '"
                    + direction + "').");
            }

            // Only one of the two angles need be given; the other takes its default, so azimuth 90
            // alone gives (90, 25).
            double az = azimuth ?? 235.0;
            double el = elevation ?? 25.0;
            // Azimuth is not wrapped here; any value up to ten full turns either way passes and is
            // left to ViewCamera3d.From.
            if (double.IsNaN(az) || double.IsInfinity(az) || Math.Abs(az) > 3600.0)
            {
                throw new ModelEditValidationException(
                    "azimuth must be a finite number of degrees (0 = the camera on the +x side, 90 = on the +y side).");
            }

            // Elevation cannot wrap: beyond straight up or straight down it is refused, and both
            // ends are allowed.
            if (double.IsNaN(el) || double.IsInfinity(el) || el < -90.0 || el > 90.0)
            {
                throw new ModelEditValidationException(
                    "elevation must be between -90 and 90 degrees above the horizon (got "
                    + el.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").");
            }

            return ViewCamera3d.From(az, el);
        }

        /// <summary>
        /// Checks a whole call and builds the validated picture for the edit. Checks the kind, its parts,
        /// and every required option; forbids any option of another kind.
        /// </summary>
        public static ValidatedModelView Validate(
            string kind, string name, string level, string gridLine, string lookFrom,
            LocationDto through, VectorDto normal, IReadOnlyList<string> guids, string direction,
            double? margin, double? depthUp = null, double? depthDown = null,
            string representation = null, string filter = null,
            bool replace = false, bool show = false, bool dryRun = false)
        {
            // The lower-cased kind is what goes into error texts and into the result, so "Plan "
            // is stored as "plan".
            string normalized = (kind ?? string.Empty).Trim().ToLowerInvariant();
            // An option counts as given when it is non-null, so an empty string still trips the
            // refusal.
            void Forbid(bool given, string parameter, string why)
            {
                if (given)
                {
                    throw new ModelEditValidationException(
                        parameter + " does not apply to kind '" + normalized + "'" + why + ".");
                }
            }

            // The kind is checked before the name, so a bad kind is reported first.
            if (!Kinds.Contains(normalized))
            {
                throw new ModelEditValidationException(
                    "kind must be one of " + string.Join(", ", Kinds) + " (got '" + kind + "').");
            }

            string cleanName = RequireText(name, "name", MaxNameLength);
            // Only these three kinds take depthUp and depthDown; around and 3d size their depth
            // another way or not at all.
            bool cutPlane = normalized == "plan" || normalized == "elevation" || normalized == "section";
            Forbid(level != null && normalized != "plan", "level", " (it gives a plan view's height)");
            Forbid(gridLine != null && normalized != "elevation", "gridLine", " (it names an elevation's grid line)");
            Forbid(lookFrom != null && normalized != "elevation", "lookFrom", " (it picks an elevation's side)");
            Forbid(through != null && normalized != "section", "through", " (it locates a section)");
            Forbid(normal != null && normalized != "section", "normal", " (it orients a section)");
            Forbid(guids != null && normalized != "around", "guids", " (it selects the objects an 'around' view frames)");
            Forbid(direction != null && normalized != "around", "direction", " (it sets an 'around' view's direction)");
            Forbid(margin != null && normalized != "around", "margin", " (it pads an 'around' view's box)");
            // The reason text differs by kind because only two non-cut kinds can reach here.
            Forbid(!cutPlane && depthUp != null, "depthUp", normalized == "around"
                ? " (the depth is taken from the objects' box)" : " (a 3D view has no depth setting)");
            Forbid(!cutPlane && depthDown != null, "depthDown", normalized == "around"
                ? " (the depth is taken from the objects' box)" : " (a 3D view has no depth setting)");

            string cleanLevel = null, cleanGridLine = null;
            Vec3? cleanLookFrom = null, sectionNormal = null;
            List<string> cleanGuids = null;
            // An around view with no direction, and every other kind, carries "3d".
            string cleanDirection = "3d";
            switch (normalized)
            {
                case "plan":
                    cleanLevel = RequireText(level, "level", 40);
                    break;
                case "elevation":
                    cleanGridLine = RequireText(gridLine, "gridLine", 40);
                    // lookFrom is optional for an elevation; when absent cleanLookFrom stays null
                    // and the side is chosen later.
                    if (lookFrom != null)
                    {
                        cleanLookFrom = ParseLookFrom(lookFrom);
                    }
                    break;
                case "section":
                    GridSyntax.ValidateLocation(through, "through");
                    if (normal == null)
                    {
                        throw new ModelEditValidationException(
                            "normal is required for a section: {x, y, z}, the direction pointing TOWARD the viewer (the view looks along its opposite).");
                    }

                    ModelEditValidation.RejectUnknownKeys(normal.UnknownKeys, "normal", "x, y, z");
                    ModelEditValidation.RequireFinite(normal.X, "normal.x");
                    ModelEditValidation.RequireFinite(normal.Y, "normal.y");
                    ModelEditValidation.RequireFinite(normal.Z, "normal.z");
                    // The raw vector is checked before normalising, because dividing by a
                    // near-zero length would blow up.
                    Vec3 rawNormal = new Vec3(normal.X, normal.Y, normal.Z);
                    if (rawNormal.Length < 1e-6)
                    {
                        throw new ModelEditValidationException(
                            "normal must not be the zero vector: it is the direction pointing toward the viewer.");
                    }

                    // Stored as a unit vector, so the caller's scale has no effect: (0, 0, 5)
                    // becomes (0, 0, 1).
                    sectionNormal = rawNormal.Normalized();
                    break;
                case "around":
                    // The cap is passed in, so an over-long selection is refused, not cut to 500.
                    cleanGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxAroundObjects);
                    if (direction != null)
                    {
                        cleanDirection = direction.Trim().ToLowerInvariant();
                        if (!Directions.Contains(cleanDirection))
                        {
                            throw new ModelEditValidationException(
                                "direction must be one of " + string.Join(", ", Directions) + " (got '" + direction + "').");
                        }
                    }
                    break;
            }

            // Defaults are filled in for every kind, but they are only checked when a cut plane is
            // involved.
            double depth1 = depthUp ?? DefaultDepth;
            double depth2 = depthDown ?? DefaultDepth;
            if (cutPlane)
            {
                CheckLength(depth1, "depthUp");
                CheckLength(depth2, "depthDown");
                // One side may be 0, e.g. depthUp 0 and depthDown 500 shows only below the cut;
                // both 0 leaves a zero-thick slab.
                if (depth1 + depth2 <= 0)
                {
                    throw new ModelEditValidationException("depthUp and depthDown must not both be 0: the view would show nothing.");
                }
            }

            // The margin is checked for every kind; other kinds get the default 500, which always
            // passes.
            double validatedMargin = margin ?? DefaultMargin;
            // This check runs first so an out-of-range margin gets the framing hint; CheckLength
            // below still refuses NaN, which fails both comparisons here.
            if (validatedMargin < 0 || validatedMargin > MaxLength)
            {
                throw new ModelEditValidationException(
                    "margin = " + validatedMargin.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " must be between 0 and " + MaxLength.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " mm: it pads the box of the given parts and cannot shrink it. " + TighterFrameHint);
            }

            CheckLength(validatedMargin, "margin");
            // Through is passed on only for a section; the camera is always null and false here,
            // so Validate never sets up a 3D camera.
            return new ValidatedModelView(
                normalized, cleanName, replace,
                OptionalText(representation, "representation"), OptionalText(filter, "filter"),
                show, dryRun,
                depth1, depth2,
                cleanLevel, cleanGridLine, cleanLookFrom, normalized == "section" ? through : null, sectionNormal,
                cleanGuids, validatedMargin, cleanDirection, (ViewCamera3d)null, false);
        }

        /// <summary>
        /// Checks a delete call: names plus the recovery confirm. Names are what the reports show them
        /// and what the edit looks up (exact, case-sensitive).
        /// </summary>
        public static List<string> ValidateDeleteNames(IReadOnlyList<string> names, bool confirm)
        {
            if (names == null || names.Count == 0)
            {
                throw new ModelEditValidationException("names must contain at least one view name (see obdedor_get_views).");
            }

            var cleanNames = new List<string>();
            foreach (string raw in names)
            {
                // Each name is trimmed and capped at 100, not MaxNameLength, so names of other
                // lengths can still be deleted.
                string clean = RequireText(raw, "names[]", 100);
                // Duplicates are dropped with an ordinal, case-sensitive compare, so "A" and "a"
                // stay as two names.
                if (!cleanNames.Contains(clean, StringComparer.Ordinal))
                {
                    cleanNames.Add(clean);
                }
            }

            // The limit counts distinct names, so 25 entries with 6 repeats pass.
            if (cleanNames.Count > MaxDeleteNames)
            {
                throw new ModelEditValidationException(string.Format(
                    "{0} view names exceeds the limit of {1} per call.",
                    cleanNames.Count, MaxDeleteNames));
            }

            // The refusal names every view it would delete.
            if (!confirm)
            {
                throw new ModelEditValidationException(DeleteRefusal(cleanNames));
            }

            return cleanNames;
        }

        /// <summary>The one refusal both delete paths return, so the wording never drifts apart.</summary>
        public static string DeleteRefusal(IReadOnlyList<string> names)
        {
            return string.Format(
                "Deleting {0} model view(s) cannot be undone: nothing in Tekla's undo restores a deleted view. "
                + "Pass confirm=true to delete: {1}.",
                names.Count, string.Join(", ", names.Select(r => "'" + r + "'")));
        }

        private static string RequireText(string text, string parameter, int max)
        {
            // Length and emptiness are judged on the trimmed text.
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                throw new ModelEditValidationException(parameter + " is required.");
            }

            if (value.Length > max)
            {
                throw new ModelEditValidationException(string.Format(
                    "{0} is {1} characters; at most {2}.", parameter, value.Length, max));
            }

            // Control characters are searched in the untrimmed text, so a trailing tab or newline
            // is refused even though trimming would remove it.
            if (text.Any(char.IsControl))
            {
                throw new ModelEditValidationException(parameter + " must not contain control characters.");
            }

            return value;
        }

        private static string OptionalText(string text, string parameter)
        {
            // Blank or whitespace-only means "not given" and becomes null rather than an error.
            return string.IsNullOrWhiteSpace(text) ? null : RequireText(text, parameter, 100);
        }

        private static void CheckLength(double value, string parameter)
        {
            ModelEditValidation.RequireFinite(value, parameter);
            // Zero is allowed; only a negative value or one above MaxLength is refused.
            if (value < 0 || value > MaxLength)
            {
                throw new ModelEditValidationException(string.Format(
                    "{0} = {1} must be between 0 and {2} mm.", parameter,
                    value.ToString(System.Globalization.CultureInfo.InvariantCulture), MaxLength));
            }
        }

        // The side of a wall elevation the viewer stands on, as a unit vector along a model axis.
        private static Vec3 ParseLookFrom(string text)
        {
            // Case and surrounding spaces are ignored, so " +X " is accepted; there is no ±z
            // option.
            switch (text.Trim().ToLowerInvariant())
            {
                case "+x": return new Vec3(1, 0, 0);
                case "-x": return new Vec3(-1, 0, 0);
                case "+y": return new Vec3(0, 1, 0);
                case "-y": return new Vec3(0, -1, 0);
                default: throw new ModelEditValidationException(
                    "lookFrom must be \"+x\", \"-x\", \"+y\" or \"-y\" (got '" + text + "').");
            }
        }
    }
}

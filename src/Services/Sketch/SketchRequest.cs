/*
 * Turns the sketch tool's loose arguments into one SketchRequest record, throwing
 * ModelEditValidationException with a message that says what was wrong before any geometry is
 * fetched. Validate normalizes the view kind first, then checks the scope (at most one of guids,
 * gridBox or around), the radius, and which view-specific parameters the kind allows. After that
 * it checks the section's point and normal, the depths, the width and the show switches, and fills
 * a SketchOptions. RequireText and ParseLookFrom are helpers that check the plan level, the grid
 * line and the elevation side. The Scope property reads the record back in the order gridBox,
 * around, guids, then the selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch
{
    /// <summary>
    /// The validated form of <see cref="SketchTool.Execute"/>'s argument bag,
    /// kept apart from the tool so the denials are testable without an MCP server.
    /// A section needs a point and a normal; parameters that do not apply to the
    /// kind are refused rather than quietly ignored.
    /// </summary>
    internal sealed record SketchRequest(
        List<string> Guids,
        LearnGridBox Box,
        string Around,
        double Radius,
        string Kind,
        string Level,
        string GridLine,
        Vec3? LookFrom,
        LocationDto Through,
        Vec3? Normal,
        double? DepthFront,
        double? DepthBehind,
        string Labels,
        SketchOptions Options,
        string Frame = "all")
    {
        /// <summary>Which scope was used: gridBox, around, guids or the selection.</summary>
        public string Scope => Box != null ? "gridBox" : Around != null ? "around" : Guids != null ? "guids" : "selection";
    }

    internal static class SketchValidation
    {
        /// <summary>
        /// Accepted view names, compared after trimming and lowercasing; a null view becomes "iso".
        /// </summary>
        public static readonly string[] Kinds = { "plan", "elevation", "section", "iso" };
        /// <summary>
        /// "none" only switches options.Labels off; the mode string itself still goes into the
        /// request.
        /// </summary>
        public static readonly string[] LabelModes = { "mark", "profile", "name", "none" };

        public static string WholeModelNote(int parts)
            => $"Nothing selected: the whole model, {parts.ToString(CultureInfo.InvariantCulture)} parts.";

        public static string WholeModelTooLarge(int parts)
            => $"Nothing was given or selected, and the model holds {parts.ToString(CultureInfo.InvariantCulture)} parts, more than the {MaxParts} a sketch draws. "
             + "Give a gridBox (a bay or a few grid lines), select the parts to draw in Tekla, or pass guids; nothing was cut off silently.";

        /// <summary>
        /// Zero parts also fails, so an empty model is never sketched; for example, 500 parts fits
        /// and 501 does not.
        /// </summary>
        public static bool WholeModelFits(int parts) => parts > 0 && parts <= MaxParts;

        /// <summary>
        /// The hard ceiling on parts per sketch.
        /// </summary>
        public const int MaxParts = 500;

        /// <summary>Nothing is drawn around more than this much (mm): that is more picture than one view carries.</summary>
        public const double MaxRadius = 50000d;

        /// <summary>
        /// "cut" is the section default; "all" is the only mode the other kinds keep.
        /// </summary>
        public static readonly string[] FrameModes = { "cut", "all" };

        /// <summary>
        /// Checks every argument and builds the request. Denials say what was wrong
        /// and how to ask again, before any geometry is fetched.
        /// </summary>
        public static SketchRequest Validate(
            IReadOnlyList<string> guids,
            LearnGridBoxDto gridBox,
            string around,
            double? radius,
            string view,
            string level,
            string gridLine,
            string lookFrom,
            LocationDto through,
            VectorDto normal,
            double? depthFront,
            double? depthBehind,
            SketchShowDto show,
            int? widthPx,
            string frame = null)
        {
            // For example, " Plan " becomes "plan"; Forbid below captures this value, so its
            // messages name the normalized kind.
            var kind = (view ?? "iso").Trim().ToLowerInvariant();
            // Throws only when the parameter was actually given, so an omitted parameter never
            // fails for the wrong kind.
            void Forbid(bool given, string parameter, string why)
            {
                if (given)
                {
                    throw new ModelEditValidationException(
                        $"{parameter} does not apply to view '{kind}' ({why}).");
                }
            }

            // Checked before any Forbid call, so no message ever names an unknown view.
            if (!Kinds.Contains(kind))
            {
                throw new ModelEditValidationException($"view must be one of {string.Join(", ", Kinds)} (got '{view}').");
            }

            // The scopes are collected first so that the error lists every one given, for example
            // "guids and around".
            var givenScopes = new List<string>();
            if (guids != null)
            {
                givenScopes.Add("guids");
            }

            if (gridBox != null)
            {
                givenScopes.Add("gridBox");
            }

            if (around != null)
            {
                givenScopes.Add("around");
            }

            if (givenScopes.Count > 1)
            {
                throw new ModelEditValidationException(
                    $"Give one scope: guids, gridBox or around (got {string.Join(" and ", givenScopes)}); omit all three to sketch the selection.");
            }

            // MaxParts is passed as the ceiling on the guids list.
            var ids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxParts);
            LearnGridBox box = null;
            if (gridBox != null)
            {
                box = LearnScopeArguments.ValidateBox(gridBox);
            }

            string aroundGuid = null;
            if (around != null)
            {
                aroundGuid = ModelEditValidation.RequireIdentifier(around, "around");
            }

            // A radius without around is refused instead of being ignored.
            if (radius.HasValue && around == null)
            {
                throw new ModelEditValidationException("radius goes with around (the part to sketch around).");
            }

            // The default of 1500 mm is range-checked like a given radius and always passes; the
            // accepted range is above 0 up to 50000 mm.
            var r = radius ?? 1500d;
            ModelEditValidation.RequireFinite(r, "radius");
            if (r <= 0d || r > MaxRadius)
            {
                throw new ModelEditValidationException($"radius must be more than 0 and at most {MaxRadius} mm.");
            }

            // Each rule pairs a parameter with the only kinds it means something for: depthBehind
            // is refused only for iso, while depthFront and lookFrom belong to elevations alone.
            Forbid(level != null && kind != "plan", "level", "it gives a plan's level");
            Forbid(gridLine != null && kind != "elevation", "gridLine", "it names an elevation's grid line");
            Forbid(lookFrom != null && kind != "elevation", "lookFrom", "it picks an elevation's side");
            Forbid(through != null && kind != "section", "through", "it locates a section");
            Forbid(normal != null && kind != "section", "normal", "it orients a section");
            Forbid(depthFront.HasValue && kind != "elevation", "depthFront", "only an elevation keeps parts in front of its plane; a plan and a section leave out what is in front of the cut");
            Forbid(depthBehind.HasValue && kind == "iso", "depthBehind", "a 3D view shows everything");
            // Because of this rule, the frame parsing below runs only for sections.
            Forbid(frame != null && kind != "section", "frame", "only a section is framed on the parts it cuts");

            // The default depends on the view: a section is framed on the parts it
            // cuts; plans, elevations and 3D views keep everything drawn.
            var frameMode = kind == "section" ? "cut" : "all";
            if (frame != null)
            {
                // For example, " CUT " becomes "cut"; anything else outside FrameModes is refused
                // with the raw text echoed.
                frameMode = frame.Trim().ToLowerInvariant();
                if (!FrameModes.Contains(frameMode))
                {
                    throw new ModelEditValidationException("frame must be \"cut\" (frame the section on the parts it cuts) or \"all\" (everything drawn) (got '" + frame + "').");
                }
            }

            // The view's own definition: a plan looks down onto a level, an elevation
            // looks onto a plane, a section cuts through a point with a normal.
            string levelText = null;
            string gridLineText = null;
            Vec3? lookSide = null;
            Vec3? normalVector = null;
            // The kind test repeats the Forbid rule, so levelText stays null for every other kind.
            if (kind == "plan" && level != null)
            {
                levelText = RequireText(level, "level");
            }

            if (kind == "elevation")
            {
                if (gridLine != null)
                {
                    gridLineText = RequireText(gridLine, "gridLine");
                }
                if (lookFrom != null)
                {
                    lookSide = ParseLookFrom(lookFrom);
                }
            }

            if (kind == "section")
            {
                // Both are required together; a section has no default point or direction.
                if (through == null || normal == null)
                {
                    throw new ModelEditValidationException(
                        "A section needs through (a point in any location form) and normal ({x, y, z}, pointing TOWARD the viewer).");
                }
                GridSyntax.ValidateLocation(through, "through");
                // Unknown keys are refused before the numbers are read, so a misspelt key fails
                // rather than leaving a component at its default.
                ModelEditValidation.RejectUnknownKeys(normal.UnknownKeys, "normal", "x, y, z");
                ModelEditValidation.RequireFinite(normal.X, "normal.x");
                ModelEditValidation.RequireFinite(normal.Y, "normal.y");
                ModelEditValidation.RequireFinite(normal.Z, "normal.z");
                var n = new Vec3(normal.X, normal.Y, normal.Z);
                // A length below 1e-6 has no usable direction to normalize, so it is refused
                // rather than divided by.
                if (n.Length < 1e-6)
                {
                    throw new ModelEditValidationException("normal must not be the zero vector: it is the direction pointing toward the viewer.");
                }
                normalVector = n.Normalized();
            }

            // Each depth that is given must be finite and within 0 to 100000 mm, both ends
            // included; an omitted depth stays null so the view planner can choose its own
            // default.
            foreach (var (value, parameter) in new (double? V, string P)[] { (depthFront, "depthFront"), (depthBehind, "depthBehind") })
            {
                if (value.HasValue)
                {
                    ModelEditValidation.RequireFinite(value.Value, parameter);
                    if (value.Value < 0d || value.Value > 100000d)
                    {
                        throw new ModelEditValidationException($"{parameter} must be between 0 and 100000 mm.");
                    }
                }
            }

            // The default of 1200 px lies inside the renderer's 300-1600 bounds; an out-of-range
            // width is refused here rather than clamped later.
            var px = widthPx ?? 1200;
            if (px < SketchRenderer.MinWidthPx || px > SketchRenderer.MaxWidthPx)
            {
                throw new ModelEditValidationException($"widthPx must be between {SketchRenderer.MinWidthPx} and {SketchRenderer.MaxWidthPx}.");
            }

            var labels = "mark";
            // Hidden lines start on for plan, elevation and section, and off for iso.
            var options = new SketchOptions { WidthPx = px, HiddenLines = kind != "iso" };
            if (show != null)
            {
                // The allowed list in the message matches the keys read below.
                ModelEditValidation.RejectUnknownKeys(show.UnknownKeys, "show",
                    "labels, grids, levels, bolts, welds, hiddenLines");
                if (show.Labels != null)
                {
                    labels = show.Labels.Trim().ToLowerInvariant();
                    if (!LabelModes.Contains(labels))
                    {
                        throw new ModelEditValidationException($"show.labels must be one of {string.Join(", ", LabelModes)} (got '{show.Labels}').");
                    }
                }
                // Each switch defaults to true when omitted; when show itself is null, these
                // assignments are skipped and SketchOptions' own values stand.
                options.Grids = show.Grids ?? true;
                options.Levels = show.Levels ?? true;
                options.Bolts = show.Bolts ?? true;
                options.Welds = show.Welds ?? true;
                // An omitted hiddenLines keeps the kind-based default set above.
                options.HiddenLines = show.HiddenLines ?? options.HiddenLines;
            }
            options.Labels = labels != "none";

            // through is passed on only for a section; the same holds for normalVector, which is
            // set only in the section branch.
            return new SketchRequest(ids, box, aroundGuid, r, kind, levelText, gridLineText, lookSide, kind == "section" ? through : null, normalVector, depthFront, depthBehind, labels, options, frameMode);
        }

        /// <summary>
        /// Trims first, so "  " becomes empty and is refused; the trimmed text is returned, with
        /// its length limited to 1-40 characters.
        /// </summary>
        private static string RequireText(string text, string parameter)
        {
            var trimmed = text.Trim();
            if (trimmed.Length == 0 || trimmed.Length > 40 || trimmed.Any(char.IsControl))
            {
                throw new ModelEditValidationException($"{parameter} must be 1-40 characters without control characters.");
            }
            return trimmed;
        }

        /// <summary>
        /// Which way an elevation is seen from, in global axes: "+x", "-x", "+y" or "-y".
        /// </summary>
        private static Vec3 ParseLookFrom(string text)
        {
            // Case and surrounding spaces are ignored, so " +X " is accepted; each side maps to a
            // unit vector along its global axis, for example "-y" to (0, -1, 0).
            switch (text.Trim().ToLowerInvariant())
            {
                case "+x":
                    return new Vec3(1d, 0d, 0d);
                case "-x":
                    return new Vec3(-1d, 0d, 0d);
                case "+y":
                    return new Vec3(0d, 1d, 0d);
                case "-y":
                    return new Vec3(0d, -1d, 0d);
                default:
                    throw new ModelEditValidationException($"lookFrom must be \"+x\", \"-x\", \"+y\" or \"-y\" (got '{text}').");
            }
        }
    }
}

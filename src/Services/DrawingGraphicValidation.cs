/*
 * Turns the raw addGraphic arguments into one AddGraphicRequest, or throws
 * ModelEditValidationException with a message that says what was wrong. Validate runs its checks
 * in a fixed order: the shape name, the point count against PointCount, per-point checks handed to
 * DrawingPointValidation, a zero-size check for circles and rectangles, then colour, line type,
 * fill, the symbol reference and the angle. Arguments that do not fit the chosen shape are
 * rejected rather than ignored, so a request carries only what its shape uses. ParseSymbol and
 * PointCount are public and can also be called on their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Checks for the addGraphic action: a drawing graphic object (line,
    /// arc, circle, rectangle, polygon, cloud) or a symbol on the active drawing.
    /// </summary>
    public static class DrawingGraphicValidation
    {
        /// <summary>
        /// These are the canonical lowercase shape names. The switch statements below compare
        /// against them ordinally, so they should receive the value returned by ParseEnum, as
        /// Validate passes it.
        /// </summary>
        public const string Line = "line";
        public const string Polyline = "polyline";
        public const string Arc = "arc";
        public const string Circle = "circle";
        public const string Rectangle = "rectangle";
        public const string Polygon = "polygon";
        public const string Cloud = "cloud";
        public const string Symbol = "symbol";

        /// <summary>A cloud or polyline can run around a whole outline.</summary>
        public const int MaxPoints = 200;

        /// <summary>Sanity cap on the symbol height; a symbol is an annotation, not a model object.</summary>
        public const double MaxSymbolHeightPaperMm = 100;

        /// <summary>
        /// This order is the order listed in the "shape is required" message.
        /// </summary>
        public static readonly string[] Shapes = { Line, Polyline, Arc, Circle, Rectangle, Polygon, Cloud, Symbol };

        /// <summary>The closed figures, each of which takes a fill.</summary>
        public static readonly string[] ClosedShapes = { Circle, Rectangle, Polygon, Cloud };

        /// <summary>
        /// These are the canonical line type names. Validate also accepts each name without its
        /// trailing "Line", so "dashed" resolves to "DashedLine" and "dashdot" to "DashDot".
        /// </summary>
        public static readonly string[] LineTypeNames =
        {
            "SolidLine", "DashedLine", "SlashedLine", "DashDot", "DottedLine", "DashDoubleDot", "SlashDash",
        };

        /// <summary>(min, max) point count for a shape; max == min for a fixed shape.</summary>
        public static (int Min, int Max) PointCount(string shape)
        {
            // Any shape not named in a case, including polygon and cloud, falls to the default of
            // 3 to MaxPoints.
            switch (shape)
            {
                case Line: return (2, 2);
                case Arc: return (3, 3);
                case Circle: return (2, 2);
                case Rectangle: return (2, 2);
                case Symbol: return (1, 1);
                case Polyline: return (2, MaxPoints);
                default: return (3, MaxPoints); // polygon, cloud
            }
        }

        /// <summary>
        /// This text is used only inside the point-count error, so that the message says what each
        /// point means for the shape.
        /// </summary>
        private static string PointsMeaning(string shape)
        {
            switch (shape)
            {
                case Line: return "start and end";
                case Arc: return "start, end and centre";
                case Circle: return "centre and a point on the circle";
                case Rectangle: return "two opposite corners";
                case Symbol: return "the insertion point";
                case Polyline: return "the vertices in order";
                default: return "the corners in order (closed automatically)";
            }
        }

        /// <summary>Shape, point count, colour, line type, fill and the symbol parameters checked locally. Throws.</summary>
        public static AddGraphicRequest Validate(string shape, IReadOnlyList<DrawingPointDto> points,
            string color, string lineType, string fill, string symbol, double? heightPaperMm, double? angleDeg,
            bool dryRun, bool save)
        {
            if (string.IsNullOrWhiteSpace(shape))
            {
                throw new ModelEditValidationException(
                    "shape is required for action=addGraphic: " + string.Join(", ", Shapes) + ".");
            }
            string canonicalShape = ModelEditValidation.ParseEnum(shape, Shapes, Line, "shape");

            // The count is checked here, before ValidateList, so a wrong number of points gets the
            // shape-specific message; a null list counts as zero. For example, a polyline with 1
            // point yields "takes 2-200 point(s)", and an arc with 2 yields "takes 3 point(s)".
            var (min, max) = PointCount(canonicalShape);
            int count = points != null ? points.Count : 0;
            if (count < min || count > max)
            {
                throw new ModelEditValidationException("A " + canonicalShape + " takes "
                    + (min == max ? min.ToString(CultureInfo.InvariantCulture) : string.Format("{0}-{1}", min, max))
                    + " point(s) (" + PointsMeaning(canonicalShape) + "), got " + count.ToString(CultureInfo.InvariantCulture)
                    + ". Each is a tagged point: {\"x\": 120, \"y\": 80, \"space\": \"sheet\"} (paper mm on the sheet) or"
                    + " {\"x\": 1500, \"y\": 300, \"space\": \"view\", \"viewId\": 1234} (model mm in that view; ids from"
                    + " obdedor_get_drawing_views). Nothing was changed.");
            }
            IReadOnlyList<ValidatedDrawingPoint> checkedPoints = DrawingPointValidation.ValidateList(points, "points", min, max);

            // X and Y are compared within 1e-6 only when both points share space and viewId, so
            // the same coordinates given once in sheet space and once in a view are not treated as
            // equal. Lines, arcs and polygons are not checked here.
            if ((canonicalShape == Circle || canonicalShape == Rectangle) && checkedPoints.Count == 2
                && Math.Abs(checkedPoints[0].X - checkedPoints[1].X) < 1e-6 && Math.Abs(checkedPoints[0].Y - checkedPoints[1].Y) < 1e-6
                && checkedPoints[0].Space == checkedPoints[1].Space && checkedPoints[0].ViewId == checkedPoints[1].ViewId)
            {
                // A circle or rectangle needs two distinct points; the same point twice has no size.
                throw new ModelEditValidationException("The two points of the " + canonicalShape
                    + " are the same point, so it would have no size. Nothing was changed.");
            }

            // A null colour stays null, so the request carries no colour.
            string canonicalColor = Optional(color, DrawingAnnotationValidation.DrawingColorNames, "color");
            string canonicalLineType = null;
            if (lineType != null)
            {
                if (canonicalShape == Symbol)
                {
                    throw new ModelEditValidationException("lineType does not apply to a symbol (its file draws it). Nothing was changed.");
                }
                string lt = lineType.Trim();
                // A name matches when it equals either the trimmed input or the input plus "Line",
                // ignoring case. When nothing matches, the null-coalescing throw reports the
                // allowed list.
                canonicalLineType = Array.Find(LineTypeNames,
                    n => string.Equals(n, lt, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n, lt + "Line", StringComparison.OrdinalIgnoreCase))
                    ?? throw new ModelEditValidationException("Invalid lineType '" + lt + "'. Allowed values: "
                        + string.Join(", ", LineTypeNames) + ".");
            }

            string canonicalFill = null;
            if (fill != null)
            {
                // Only circle, rectangle, polygon and cloud pass. Line, polyline, arc and symbol
                // reject any non-null fill, even empty text.
                if (Array.IndexOf(ClosedShapes, canonicalShape) < 0)
                {
                    throw new ModelEditValidationException("fill applies to a closed shape ("
                        + string.Join(", ", ClosedShapes) + "), not a " + canonicalShape + ". Nothing was changed.");
                }
                // A hatch pattern name.
                canonicalFill = ModelEditValidation.RequireText(fill, "fill");
                // The 40-character cap applies to the text as returned by RequireText.
                if (canonicalFill.Length > 40)
                {
                    throw new ModelEditValidationException(string.Format(
                        "fill is {0} characters; a hatch pattern name has at most 40.", canonicalFill.Length));
                }
            }

            string symbolFile = null;
            int symbolNumber = 0;
            if (canonicalShape == Symbol)
            {
                (symbolFile, symbolNumber) = ParseSymbol(symbol);
                // The height is optional for a symbol. When given, it must be finite and in the
                // range (0, 100] paper mm, so 0, a negative value, NaN or 150 are rejected.
                if (heightPaperMm != null)
                {
                    double h = heightPaperMm.Value;
                    if (double.IsNaN(h) || double.IsInfinity(h) || h <= 0 || h > MaxSymbolHeightPaperMm)
                    {
                        throw new ModelEditValidationException("textHeightPaperMm (the symbol height) must be above 0 and at most "
                            + MaxSymbolHeightPaperMm.ToString(CultureInfo.InvariantCulture) + " paper mm.");
                    }
                }
            }
            else if (symbol != null || heightPaperMm != null || angleDeg != null)
            {
                // Any symbol-only argument on another shape is rejected, even when its value would
                // otherwise be valid.
                throw new ModelEditValidationException(
                    "symbol, textHeightPaperMm and angleDeg apply to shape=symbol only with action=addGraphic. Nothing was changed.");
            }

            // For non-symbol shapes, angleDeg is always null here because the branch above throws
            // otherwise, so their angle is 0. For a symbol, a missing angle also becomes 0.
            double angle = angleDeg ?? 0.0;
            ModelEditValidation.RequireFinite(angle, "angleDeg");
            // The range is inclusive: -360 and 360 pass, while 360.5 throws.
            if (angle < -360 || angle > 360)
            {
                throw new ModelEditValidationException("angleDeg must be between -360 and 360, not " + angle.ToString(CultureInfo.InvariantCulture) + ".");
            }

            // heightPaperMm is passed through as given and may be null. For every non-symbol
            // shape, symbolFile is null and symbolNumber is 0.
            return new AddGraphicRequest(canonicalShape, checkedPoints, canonicalColor, canonicalLineType,
                canonicalFill, symbolFile, symbolNumber, heightPaperMm, angle, dryRun, save);
        }

        /// <summary>
        /// Splits the "file:index" symbol reference into the symbol file name (without .sym) and the symbol number.
        /// </summary>
        public static (string File, int Number) ParseSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                throw new ModelEditValidationException(
                    "symbol is required for shape=symbol: file:index, e.g. xsteel:4 (the symbol file without .sym and the symbol number).");
            }
            string text = symbol.Trim();
            // LastIndexOf lets the file part itself contain colons. For "xsteel:4", split is 6,
            // index is 4 and file is "xsteel".
            int split = text.LastIndexOf(':');
            // split <= 0 rejects ":4" and input with no colon at all (-1), and a split at the last
            // character rejects "xsteel:". NumberStyles.Integer accepts a sign, so "-1" parses and
            // is then rejected by index < 0.
            if (split <= 0 || split == text.Length - 1
                || !int.TryParse(text.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                || index < 0 || index > 10000)
            {
                throw new ModelEditValidationException("symbol '" + text + "' must be file:index with a symbol number 0-10000, e.g. xsteel:4.");
            }
            string file = text.Substring(0, split).Trim();
            // A ".sym" extension is stripped once, so "xsteel.sym:4" yields "xsteel". The
            // 60-character cap is checked after stripping.
            if (file.EndsWith(".sym", StringComparison.OrdinalIgnoreCase))
            {
                file = file.Substring(0, file.Length - 4);
            }
            // A file part that was only ".sym" is empty at this point and is rejected. A
            // backslash, slash or double quote anywhere also rejects it, which keeps the value to
            // a bare file name.
            if (file.Length == 0 || file.Length > 60 || file.IndexOfAny(new[] { '\\', '/', '"' }) >= 0)
            {
                throw new ModelEditValidationException("symbol file '" + file + "' must be a symbol file name (no folder), at most 60 characters.");
            }
            return (file, index);
        }

        /// <summary>
        /// Null passes through unchanged, so an optional argument stays unset. Any other value is
        /// parsed against allowed, with its first entry passed as ParseEnum's default argument.
        /// </summary>
        private static string Optional(string value, string[] allowed, string name)
            => value == null ? null : ModelEditValidation.ParseEnum(value, allowed, allowed[0], name);
    }
}

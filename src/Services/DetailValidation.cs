/*
 * Validates the inputs of detail operations such as welds, bolt rows and planes, and normalizes
 * them. Each method either returns a cleaned value or throws ModelEditValidationException with a
 * message that names the offending parameter. Weld type names are mapped to Tekla WELD_TYPE_*
 * constants, and spacing text is expanded through GridSyntax and then bounded. Numbers are checked
 * for finiteness and sign, direction vectors are scaled to unit length, and two plane axes are
 * reduced to a unit normal. The methods share only the read-only tables and limits and can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Weld inputs normalized to the Tekla constant the operation uses — above
    /// the line = reference part side, below = other part side.
    /// </summary>
    public sealed record WeldSpec(
        string MainPart,
        string SecondaryPart,
        string TypeAbove,
        double SizeAbove,
        string TypeBelow,
        double SizeBelow,
        bool? ShopWeld,
        bool? AroundWeld = null,
        string Position = null,
        IReadOnlyList<LocationDto> Along = null,
        LocationDto NearPoint = null,
        double MaxDistance = 5,
        bool ListContactFaces = false);

    /// <summary>The parts of a plane job with the plane's origin and two axes.</summary>
    public sealed record PlaneSpec(List<string> PartGuids, LocationDto Origin, VectorDto AxisX, VectorDto AxisY);

    /// <summary>Validation shared by the detail operations — named rules, enumerated messages.</summary>
    public static class DetailValidation
    {
        /// <summary>
        /// Also caps how many values ParseSpacing accepts.
        /// </summary>
        public const int MaxPlaneParts = 100;
        public const int MaxBoltsPerAxis = 100;

        /// <summary>Short names agents read.</summary>
        public static readonly string[] BoltTypes = { "site", "workshop" };

        /// <summary>
        /// Keys are matched case-insensitively, so "Fillet" finds "fillet". The keys are also the
        /// list that the unknown-type error message offers.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> WeldTypes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["none"] = "WELD_TYPE_NONE",
                ["fillet"] = "WELD_TYPE_FILLET",
                ["square_butt"] = "WELD_TYPE_SQUARE_GROOVE_SQUARE_BUTT",
                ["bevel_butt"] = "WELD_TYPE_BEVEL_GROOVE_SINGLE_BEVEL_BUTT",
                ["v_butt"] = "WELD_TYPE_BEVEL_GROOVE_SINGLE_V_BUTT",
                ["u_butt"] = "WELD_TYPE_U_GROOVE_SINGLE_U_BUTT",
                ["j_butt"] = "WELD_TYPE_J_GROOVE_J_BUTT",
                ["plug"] = "WELD_TYPE_PLUG",
                ["slot"] = "WELD_TYPE_SLOT",
                ["spot"] = "WELD_TYPE_SPOT",
                ["seam"] = "WELD_TYPE_SEAM",
                ["edge"] = "WELD_TYPE_EDGE",
                ["partial_penetration_bevel_fillet"] = "WELD_TYPE_PARTIAL_PENETRATION_SINGLE_BEVEL_BUTT_PLUS_FILLET",
                ["partial_penetration_square_fillet"] = "WELD_TYPE_PARTIAL_PENETRATION_SQUARE_GROOVE_PLUS_FILLET",
            };

        /// <summary>
        /// Welds are placed at the reference part's face or end on each axis
        /// ("which side of the main part").
        /// </summary>
        public static readonly string[] WeldPositions = { "PLUS_X", "MINUS_X", "PLUS_Y", "MINUS_Y", "PLUS_Z", "MINUS_Z" };

        /// <summary>Accepts a short name or a Tekla WELD_TYPE_* constant.</summary>
        public static string ParseWeldType(string? value, string defaultShortName, string name)
        {
            // Null or whitespace input falls back to the caller's default short name. Other input
            // is trimmed, so " fillet " still matches.
            var text = string.IsNullOrWhiteSpace(value) ? defaultShortName : value.Trim();
            // The short name is tried first.
            if (WeldTypes.TryGetValue(text, out var tekla))
            {
                return tekla;
            }
            // Lets a constant be given with or without its prefix. For example,
            // "bevel_groove_single_v_butt" becomes "WELD_TYPE_bevel_groove_single_v_butt" and then
            // matches a table value regardless of case.
            var candidate = text.StartsWith("WELD_TYPE_", StringComparison.OrdinalIgnoreCase) ? text : "WELD_TYPE_" + text;
            if (WeldTypes.Values.Any(v => string.Equals(v, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                // Returns the table's own upper-case spelling, not the caller's text.
                return WeldTypes.Values.First(v => string.Equals(v, candidate, StringComparison.OrdinalIgnoreCase));
            }
            // Only constants that appear in the table are accepted here, even when prefixed.
            throw new ModelEditValidationException(
                "Unknown " + name + " '" + text + "'. Use one of: " + string.Join(", ", WeldTypes.Keys) +
                ". Tekla's other weld types (WELD_TYPE_EDGE_FLANGE, WELD_TYPE_FLARE_V_GROOVE...) are set on an " +
                "existing weld with obdedor_set_object_properties (path TypeAbove/TypeBelow, the enum name; trial=true first).");
        }

        /// <summary>
        /// Positions expanded via GridSyntax: at least one, at most 100, none negative.
        /// </summary>
        public static IReadOnlyList<double> ParseSpacing(string? text, string name)
        {
            var positions = GridSyntax.Expand(text, name);
            // An empty expansion is rejected. "0" is the suggested way to ask for one row.
            if (positions.Count == 0)
            {
                throw new ModelEditValidationException(name + " needs at least one value; use \"0\" for a single row.");
            }
            // More than 100 values fails, for example a list of 101 positions.
            if (positions.Count > MaxPlaneParts)
            {
                throw new ModelEditValidationException($"{name} has {positions.Count} values; at most {MaxPlaneParts}.");
            }
            // Zero passes and only negative values fail.
            if (positions.Any(v => v < 0))
            {
                throw new ModelEditValidationException(name + " spacings must not be negative.");
            }
            return positions;
        }

        /// <summary>
        /// Line and plane rows run along the part from its first point; only a
        /// plain middle plane keeps its end-face origin.
        /// </summary>
        public static bool RowsFromFirstPointAllowed(PartPositionDto position) =>
            string.Equals(position.Plane, "MIDDLE", StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(position.PlaneOffset) < 1e-9 &&
            Math.Abs(position.RotationOffset) < 1e-9;

        public static void RequirePositive(double value, string name)
        {
            // Finiteness is checked first because NaN <= 0 is false, so NaN would otherwise slip
            // past the sign test.
            ModelEditValidation.RequireFinite(value, name);
            if (value <= 0)
            {
                throw new ModelEditValidationException($"{name} must be greater than 0 (got {value}).");
            }
        }

        public static void RequireNonNegative(double value, string name)
        {
            // Same order as RequirePositive, but zero is allowed here.
            ModelEditValidation.RequireFinite(value, name);
            if (value < 0)
            {
                throw new ModelEditValidationException($"{name} must not be negative (got {value}).");
            }
        }

        /// <summary>A direction with zero length fails naming the parameter.</summary>
        public static VectorDto ValidateDirection(VectorDto direction, string name)
        {
            // A missing direction is not an error and defaults to the unit +Z vector.
            if (direction == null)
            {
                return new VectorDto(0, 0, 1);
            }
            // Extra JSON keys on the vector are refused, with x, y, z listed as the allowed ones.
            ModelEditValidation.RejectUnknownKeys(direction.UnknownKeys, name, "x, y, z");
            ModelEditValidation.RequireFinite(direction.X, name + ".x");
            ModelEditValidation.RequireFinite(direction.Y, name + ".y");
            ModelEditValidation.RequireFinite(direction.Z, name + ".z");
            var length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
            // Treats lengths below 1e-9 as zero, which also keeps the division on the return line
            // from blowing up.
            if (length < 1e-9)
            {
                throw new ModelEditValidationException(name + " must not be zero.");
            }
            // Returns a unit vector; for example (0, 3, 4) has length 5 and becomes (0, 0.6, 0.8).
            return new VectorDto(direction.X / length, direction.Y / length, direction.Z / length);
        }

        /// <summary>
        /// Two axes define the plane: both finite, both non-zero, not parallel;
        /// the returned normal is along X × Y.
        /// </summary>
        public static VectorDto ValidatePlaneAxes(VectorDto axisX, VectorDto axisY)
        {
            // Unlike ValidateDirection, there is no default here: both axes must be supplied.
            if (axisX == null || axisY == null)
            {
                throw new ModelEditValidationException("axisX and axisY are required: two directions lying in the plane, {x, y, z}.");
            }
            // Checks axisX fully before axisY, so the first failing component is the one reported.
            foreach (var (value, name) in new[] { (axisX, "axisX"), (axisY, "axisY") })
            {
                ModelEditValidation.RejectUnknownKeys(value.UnknownKeys, name, "x, y, z");
                ModelEditValidation.RequireFinite(value.X, name + ".x");
                ModelEditValidation.RequireFinite(value.Y, name + ".y");
                ModelEditValidation.RequireFinite(value.Z, name + ".z");
            }
            // Components of X × Y. For example, X = (1, 0, 0) and Y = (0, 1, 0) give (0, 0, 1), so
            // the order of the axes sets which way the normal points.
            var crossX = axisX.Y * axisY.Z - axisX.Z * axisY.Y;
            var crossY = axisX.Z * axisY.X - axisX.X * axisY.Z;
            var crossZ = axisX.X * axisY.Y - axisX.Y * axisY.X;
            // Product of the two axis lengths. Dividing the cross length by it gives the sine of
            // the angle between the axes, independent of their scale.
            var baseLength = Math.Sqrt(axisX.X * axisX.X + axisX.Y * axisX.Y + axisX.Z * axisX.Z) *
                             Math.Sqrt(axisY.X * axisY.X + axisY.Y * axisY.Y + axisY.Z * axisY.Z);
            var crossLength = Math.Sqrt(crossX * crossX + crossY * crossY + crossZ * crossZ);
            // A base below 1e-9 means at least one axis is zero. A sine below 1e-6 means the axes
            // are close enough to parallel to be rejected. Either check also keeps crossLength
            // above zero for the division below.
            if (baseLength < 1e-9 || crossLength / baseLength < 1e-6)
            {
                throw new ModelEditValidationException("axisX and axisY must be non-zero and not parallel; together they define the plane.");
            }
            // The axes need not be unit length or perpendicular. Only the normalized normal comes
            // back, and the axes themselves are returned unchanged to no one.
            return new VectorDto(crossX / crossLength, crossY / crossLength, crossZ / crossLength);
        }
    }
}

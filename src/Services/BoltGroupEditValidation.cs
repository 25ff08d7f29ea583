/*
 * Turns raw bolt group edit arguments into a BoltGroupEditSpec, throwing
 * ModelEditValidationException at the first bad or contradictory value. Checks run in order: the
 * end points are paired and validated, spacings are parsed, rowsFrom is checked against the
 * layout, numeric and text properties are checked, holes are validated and reconciled with the
 * bolt, washer and nut flags, and finally an edit that changes nothing is rejected.
 */
using System;
using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Validates one bolt group edit. Throws ModelEditValidationException on a bad value.
    /// </summary>
    public static class BoltGroupEditValidation
    {
        public const int MaxGroups = 100;

        /// <summary>
        /// Every argument is optional; null, and for the strings also blank, means keep the group's
        /// current value.
        /// </summary>
        public static BoltGroupEditSpec Validate(string? boltStandard, double? boltSize, string? boltType,
            double? tolerance, double? cutLength, double? extraLength, bool? threadInMaterial,
            bool? bolt, bool? washer1, bool? washer2, bool? washer3, bool? nut1, bool? nut2,
            LocationDto? firstPoint = null, LocationDto? secondPoint = null, string? spacingX = null, string? spacingY = null, string? rowsFrom = null,
            BoltHolesDto? holes = null)
        {
            // The points must come together or not at all, because together they define the line
            // and X direction.
            if ((firstPoint is null) != (secondPoint is null))
            {
                throw new ModelEditValidationException(
                    "Give firstPoint and secondPoint together: they set the group's line and X direction. To change only the spacings, give neither.");
            }

            if (firstPoint is not null)
            {
                GridSyntax.ValidateLocation(firstPoint, "firstPoint");
                // The null-forgiving operator holds because the paired check above ensures
                // secondPoint is set whenever firstPoint is.
                GridSyntax.ValidateLocation(secondPoint!, "secondPoint");
            }

            // Blank or whitespace-only spacing text is treated as absent rather than as an error.
            IReadOnlyList<double>? parsedSpacingX = string.IsNullOrWhiteSpace(spacingX) ? null : DetailValidation.ParseSpacing(spacingX, "spacingX");
            IReadOnlyList<double>? parsedSpacingY = string.IsNullOrWhiteSpace(spacingY) ? null : DetailValidation.ParseSpacing(spacingY, "spacingY");
            string? parsedRowsFrom = null;
            if (!string.IsNullOrWhiteSpace(rowsFrom))
            {
                parsedRowsFrom = BoltLayout.ParseRowsFrom(rowsFrom!, "centre", "rowsFrom");
                // rowsFrom is only accepted alongside new points or spacings, so rowsFrom with
                // nothing else throws.
                if (firstPoint is null && parsedSpacingX is null && parsedSpacingY is null)
                {
                    throw new ModelEditValidationException(
                        "rowsFrom only qualifies a layout change: give firstPoint and secondPoint, and/or spacingX, spacingY.");
                }
                // For example, rowsFrom=firstPoint with only spacingX given throws, because the
                // row would have no new line to sit on.
                if (parsedRowsFrom == "firstPoint" && firstPoint is null)
                {
                    throw new ModelEditValidationException(
                        "rowsFrom=firstPoint puts the first row on the line you give, so firstPoint and secondPoint are required with it. Without them the group's own line stays and its rows stay centred on it.");
                }
            }

            string? standard = null;
            if (boltStandard is not null)
            {
                // Only the standard keeps the value returned by its check; size, tolerance and
                // lengths are checked but passed on as given.
                standard = ModelEditValidation.RequireText(boltStandard, "boltStandard");
            }
            if (boltSize is not null)
            {
                DetailValidation.RequirePositive(boltSize.Value, "boltSize");
            }
            if (tolerance is not null)
            {
                DetailValidation.RequireNonNegative(tolerance.Value, "tolerance");
            }
            if (cutLength is not null)
            {
                DetailValidation.RequirePositive(cutLength.Value, "cutLength");
            }
            if (extraLength is not null)
            {
                DetailValidation.RequireNonNegative(extraLength.Value, "extraLength");
            }
            // Input is trimmed and lowercased before matching, so " Site " is matched as "site".
            string? parsedBoltType = string.IsNullOrWhiteSpace(boltType)
                ? null
                : ModelEditValidation.ParseEnum(boltType.Trim().ToLowerInvariant(), DetailValidation.BoltTypes, "site", "boltType");
            BoltHoleSettings? parsedHoles = BoltHoleSettings.Validate(holes, false, "holes");
            // A boltsIncluded value in holes overrides the bolt flag. For example,
            // boltsIncluded=false with bolt=true throws, while with bolt=null, bolt becomes false.
            if (parsedHoles?.BoltsIncluded is { } one)
            {
                if (bolt is { } conflict && conflict != one)
                {
                    throw new ModelEditValidationException(
                        $"holes.boltsIncluded={(one ? "true" : "false")} contradicts bolt={(conflict ? "true" : "false")}. Give one of them.");
                }
                bolt = one;
                if (!one)
                {
                    if (washer1 == true || washer2 == true || washer3 == true || nut1 == true || nut2 == true)
                    {
                        throw new ModelEditValidationException(
                            "holes.boltsIncluded=false (holes only) switches washer1-3 and nut1-2 off; do not ask for one of them to be on.");
                    }
                    // A holes-only group gets every washer and nut set to false, including those
                    // the caller left null.
                    washer1 = washer2 = washer3 = nut1 = nut2 = false;
                }
            }

            var spec = new BoltGroupEditSpec(standard, boltSize, parsedBoltType, tolerance, cutLength, extraLength,
                threadInMaterial, bolt, washer1, washer2, washer3, nut1, nut2, firstPoint, secondPoint,
                parsedSpacingX, parsedSpacingY, parsedRowsFrom, parsedHoles);
            // Checked after the holes reconciliation, so a holes setting alone still counts as a
            // change.
            if (spec.IsEmpty)
            {
                throw new ModelEditValidationException(
                    "Nothing to change: give at least one of boltStandard, boltSize, boltType, tolerance, cutLength, extraLength, threadInMaterial, bolt, washer1, washer2, washer3, nut1, nut2, firstPoint+secondPoint, spacingX, spacingY, holes.");
            }
            return spec;
        }
    }
}

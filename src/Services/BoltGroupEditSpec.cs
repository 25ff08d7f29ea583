/*
 * Bundles a bolt group edit's wanted changes into an immutable record where null means leave
 * unchanged, and reports whether any layout change or any change at all was asked for.
 */
using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    public sealed record BoltGroupEditSpec(
        string? Standard,
        double? Size,
        string? BoltType,
        double? Tolerance,
        double? CutLength,
        double? ExtraLength,
        bool? ThreadInMaterial,
        bool? Bolt,
        bool? Washer1,
        bool? Washer2,
        bool? Washer3,
        bool? Nut1,
        bool? Nut2,
        LocationDto? FirstPoint = null,
        LocationDto? SecondPoint = null,
        IReadOnlyList<double>? SpacingX = null,
        IReadOnlyList<double>? SpacingY = null,
        string? RowsFrom = null,
        BoltHoleSettings? Holes = null)
    {
        /// <summary>
        /// Any endpoint or spacing counts as a layout change; RowsFrom alone does not, since it
        /// only qualifies one.
        /// </summary>
        public bool HasLayout => FirstPoint is not null || SecondPoint is not null || SpacingX is not null || SpacingY is not null;

        /// <summary>
        /// Empty only when every scalar field is null, there is no layout, and Holes is null or
        /// sets neither BoltsIncluded, Type nor slot values; a null Holes makes the final test
        /// true.
        /// </summary>
        public bool IsEmpty => Standard is null && Size is null && BoltType is null && Tolerance is null && CutLength is null
                               && ExtraLength is null && ThreadInMaterial is null && Bolt is null && Washer1 is null && Washer2 is null
                               && Washer3 is null && Nut1 is null && Nut2 is null && !HasLayout
            ? (Holes?.BoltsIncluded is null && Holes?.Type is null && (Holes?.HasSlotValues ?? false) == false)
            : false;
    }
}

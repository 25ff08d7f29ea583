/*
 * Declares immutable records with value equality that carry a parsed profile query, a matched
 * profile with its dimensions, and a parametric profile candidate.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// NameWords and Material may be left out by callers and then stay null.
    /// </summary>
    public sealed record ProfileQueryDto(
        string Family,
        string FamilyWords,
        IReadOnlyList<string> AlternateFamilies,
        string Prefix,
        bool PrefixIsStrict,
        IReadOnlyList<double> Numbers,
        IReadOnlyList<string> Ignored,
        IReadOnlyList<string> NameWords = null,
        string Material = null);

    /// <summary>
    /// Every dimension is nullable, so one record can describe any profile family and fill only
    /// some sizes.
    /// </summary>
    public sealed record ProfileFoundDto(
        string Name,
        string Family,
        string Type,
        string SubType,
        string Match,
        double Score,
        double? Height,
        double? Width,
        double? WebThickness,
        double? FlangeThickness,
        double? Thickness,
        double? WallThickness,
        double? Diameter,
        double? Lip,
        string DimensionSource);

    /// <summary>
    /// Meaning is optional and defaults to null.
    /// </summary>
    public sealed record ParametricProfileCandidateDto(
        string Name,
        string Prefix,
        string Family,
        string Status,
        string Meaning = null);
}

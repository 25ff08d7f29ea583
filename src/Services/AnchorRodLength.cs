using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services;

/// <summary>The anchor rods' length checked against the catalog before building, and the refusal when it would not fit.</summary>
internal sealed record RodLengthAssessment(
    double Plate,
    double ExtraLength,
    double Needed,
    double Hardware,
    double Wanted,
    double? MaxCatalog,
    string Standard,
    double Size,
    bool Fits,
    double? MaxExtraLength)
{
    /// <summary>What the output says: the arithmetic, and a warning when the build came out shorter or will not fit.</summary>
    /// <returns>The text, and whether it warns - about a build that came out short, or a length that will not fit.</returns>
    public (string Text, bool Warning) Describe(bool afterBuild, double? built)
    {
        string arithmetic =
            FormattableString.Invariant($"Rod length: the plate ({Plate:0.#}) + extraLength ({ExtraLength:0.#}) = {Needed:0.#} mm, about {Wanted:0.#} mm with the nut and washers (an estimate)");
        string catalog = MaxCatalog is { } max
            ? FormattableString.Invariant($"{Standard} M{Size:0.#} is listed up to {max:0.#} mm")
            : "the bolt catalog's lengths could not be read";
        string fix = MaxExtraLength is { } cap
            ? FormattableString.Invariant($" Use anchorRods.length + projectionAbove of at most about {cap:0.#} mm, or a rod standard with longer lengths.")
            : " Use a rod standard with longer lengths.";

        // After a build the read-back length decides the message, so Fits is not consulted here;
        // with no read-back the pre-build assessment is used.
        if (afterBuild && built is { } built1)
        {
            // Half a millimetre of slack keeps a built length that only rounds a little under the
            // needed length from raising the warning.
            if (built1 + .5 < Needed)
            {
                return (FormattableString.Invariant(
                            $"WARNING: {arithmetic}; {catalog}, and Tekla built the rods only {built1:0.#} mm long: a bolt shorter than the catalog allows is built without an error.") + fix,
                        true);
            }
            return (FormattableString.Invariant(
                        $"{arithmetic}; {catalog}. Tekla built the rods {built1:0.#} mm long (rounded up to a catalog length). They run DOWN from the plate, the head on top standing in for the nut (checked from Tekla's IFC bolt geometry, 2026-10-09).")
                    , false);
        }
        if (!Fits)
        {
            return (FormattableString.Invariant(
                        $"WARNING: {arithmetic}, but {catalog}: Tekla would build a SHORT rod without an error (live: 85 mm for a 375 mm extraLength against a 400 mm maximum).") + fix,
                    true);
        }
        // A null catalog maximum counts as fitting, so the text says the length was not checked
        // rather than that it fits.
        return (MaxCatalog is null
                    ? arithmetic + "; " + catalog + ", so this was not checked here (the read-back after building tells)."
                    : arithmetic + "; " + catalog + ", so Tekla finds a catalog length for it.",
                false);
    }
}

internal static class AnchorRodLength
{
    private static readonly Regex AnchorName =
        new(@"anchor|anker|ancrage|foundation|fundament|\brod|\bhd\b|\bab\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The length the nuts, washers and rod ends take, as multiples of the bolt size.
    /// </summary>
    public static double Hardware(double size, BoltSettings s)
    {
        // Each nut takes 0.8 times the bolt size, each washer 0.15 and the rod end 0.3 regardless
        // of the settings. Example: M20 with both nuts and one washer gives 16 + 16 + 3 + 6 = 41
        // mm.
        double nut1 = s.Nut1 ? .8 * size : 0;
        double nut2 = s.Nut2 ? .8 * size : 0;
        double washers = .15 * size * ((s.Washer1 ? 1 : 0) + (s.Washer2 ? 1 : 0) + (s.Washer3 ? 1 : 0));
        return nut1 + nut2 + washers + .3 * size;
    }

    /// <param name="maxCatalog">The plan's own bolt standard's longest rod of this size, when the catalog knows it.</param>
    public static RodLengthAssessment Assess(double plate, BoltSettings settings, double size,
                                             string standard, double? maxCatalog)
    {
        double projection = settings.ExtraLength;
        double needed = plate + projection;
        double hardware = Hardware(size, settings);
        double wanted = needed + hardware;
        // The 1e-6 tolerance lets a wanted length equal to the catalog maximum count as fitting
        // despite floating-point error in the sum.
        bool fits = maxCatalog is null || wanted <= maxCatalog.Value + 1e-6;

        // The cap is the largest extraLength that still fits: max minus hardware minus plate,
        // floored and never negative. Example: max 400, plate 20, M24 with one nut and two washers
        // gives hardware 19.2 + 7.2 + 7.2 = 33.6, so the cap is floor(346.4) = 346 mm.
        double? cap = maxCatalog is double max
            ? Math.Max(0, Math.Floor(max - hardware - plate))
            : null;
        return new RodLengthAssessment(plate, projection, needed, hardware, wanted,
                                       maxCatalog, standard, size, fits, cap);
    }

    /// <summary>
    /// The longest rod of the standard and size in the catalog, or null when the catalog lists none.
    /// </summary>
    public static double? LongestOf(IReadOnlyList<BoltCatalogEntry> catalog, string standard, double size)
    {
        // A null catalog is treated as empty, so the result is null rather than an exception.
        var lengths = (catalog ?? Array.Empty<BoltCatalogEntry>())
            .Where(e => string.Equals(e.Standard, standard, StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(e.Size - size) < .1)
            .SelectMany(e => e.Lengths)
            .ToList();
        return lengths.Count == 0 ? null : lengths.Max();
    }

    /// <summary>Up to <paramref name="max"/> other standards in the catalog whose longest rod of this size reaches the wanted length.</summary>
    public static List<(string Standard, double Max)> Alternatives(
        IReadOnlyList<BoltCatalogEntry> catalog, double size, double wanted, string standard, int max = 3)
        => (catalog ?? Array.Empty<BoltCatalogEntry>())
           .Where(e => !string.Equals(e.Standard, standard, StringComparison.OrdinalIgnoreCase)
                       && Math.Abs(e.Size - size) < .1 && e.Lengths.Count > 0)
           .GroupBy(e => e.Standard, StringComparer.OrdinalIgnoreCase)
           .Select(g => (Standard: g.First().Standard, Max: g.SelectMany(e => e.Lengths).Max()))
           .Where(c => c.Max >= wanted - 1e-6)
           .OrderBy(c => AnchorName.IsMatch(c.Standard) ? 0 : 1)
           .ThenBy(c => c.Max)
           .ThenBy(c => c.Standard, StringComparer.OrdinalIgnoreCase)
           .Take(max)
           .ToList();

    /// <summary>The longest rod any standard lists of this size, for the refusal text when no standard fits.</summary>
    public static (string Standard, double Max)? LongestAny(IReadOnlyList<BoltCatalogEntry> catalog, double size)
    {
        var all = (catalog ?? Array.Empty<BoltCatalogEntry>())
            .Where(e => Math.Abs(e.Size - size) < .1 && e.Lengths.Count > 0)
            .Select(e => (Standard: e.Standard, Max: e.Lengths.Max()))
            .OrderByDescending(c => c.Max)
            .ToList();
        // Among equal maxima the first entry in catalog order wins, since OrderByDescending is
        // stable.
        return all.Count == 0 ? null : all[0];
    }

    /// <summary>The refusal: nothing was built, so no rebuild hint; what to set instead, and what exists.</summary>
    public static string Refusal(RodLengthAssessment rule, IReadOnlyList<(string Standard, double Max)> alternatives,
                                 (string Standard, double Max)? longestAny)
    {
        string arithmetic =
            FormattableString.Invariant($"Anchor rods too long for {rule.Standard}: the plate ({rule.Plate:0.#}) + extraLength ({rule.ExtraLength:0.#}, anchorRods.length + projectionAbove) is {rule.Needed:0.#} mm, ") +
            FormattableString.Invariant($"about {rule.Wanted:0.#} mm with the nut and washers, but {rule.Standard} M{rule.Size:0.#} is listed only up to {rule.MaxCatalog ?? 0:0.#} mm, and Tekla would build the rods SHORT without an error ") +
            "(CS-03: 117 mm rods for 1100 mm asked). Nothing was built.";
        // Alternatives take precedence; the longest-any hint only appears when no other standard
        // reaches the wanted length.
        string instead = alternatives.Count > 0
            ? " Use anchorRods.standard " + string.Join(" or ",
                  alternatives.Select(a => FormattableString.Invariant($"'{a.Standard}' (M{rule.Size:0.#} up to {a.Max:0.#} mm)")))
              + " from this model's bolt catalog"
            : longestAny is { } any
                ? FormattableString.Invariant($" No standard in this model's bolt catalog lists M{rule.Size:0.#} that long (the longest is {any.Max:0.#} mm, in '{any.Standard}'); add an anchor rod standard to the bolt catalog")
                : FormattableString.Invariant($" No other standard in this model's bolt catalog lists M{rule.Size:0.#}; add an anchor rod standard to the bolt catalog");
        // A cap of zero means even a zero extraLength does not fit, so shortening is not offered.
        string cap = rule.MaxExtraLength is { } m && m > 0
            ? FormattableString.Invariant($", or shorten anchorRods.length + projectionAbove to at most about {m:0.#} mm")
            : string.Empty;
        return arithmetic + instead + cap + " (obdedor_get_bolt_catalog lists the standards and their lengths).";
    }
}

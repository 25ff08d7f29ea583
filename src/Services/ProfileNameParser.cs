using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Fills the dimensions of a cross-section that the profile (catalogue) assignment did not
/// provide, using the profile string itself.
///
/// The prefix decides which coordinate each number in the name stands for, per profile family.
/// A name whose number count fits no convention of its family gets no guess.
///
/// Plate names are a direct statement: their thickness and width replace the catalogue's. Where
/// the two disagree, the catalogue's value is kept in the source text. For every other family, a
/// value the catalogue did provide is never overwritten.
/// </summary>
public static class ProfileNameParser
{
    /// <summary>
    /// Matches letters or underscores, then numbers joined by '*', 'x' or 'X', each with an
    /// optional decimal point or comma. Any other trailing text fails the whole match, so
    /// "PL10*200" parses but "PL10*200A" does not.
    /// </summary>
    private static readonly Regex NameParts = new(
        @"^\s*(?<prefix>[A-Za-z_]+)\s*(?<numbers>\d+(?:[.,]\d+)?(?:\s*[*xX]\s*\d+(?:[.,]\d+)?)*)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns <paramref name="dims"/> with the dimensions the name states filled in. A name that
    /// cannot be parsed, or whose number count fits no convention of its prefix, is returned as is.
    /// </summary>
    public static ProfileDimensionSetDto Fill(string name, ProfileDimensionSetDto dims)
    {
        // The name must not be null, because Regex.Match throws on null input.
        var match = NameParts.Match(name);
        if (!match.Success) return dims;

        // Upper-casing lets "pl", "Pl" and "PL" all reach the same case below.
        var prefix = match.Groups["prefix"].Value.ToUpperInvariant();
        // numbers are separated by 'x' or '*'
        var numbers = Regex.Split(match.Groups["numbers"].Value, @"\s*[*xX]\s*")
            .Select(n => double.TryParse(n.Replace(',', '.'), NumberStyles.Float,
                                         CultureInfo.InvariantCulture, out var v) ? v : double.NaN)
            .ToList();
        // If any number is unreadable, zero or negative, nothing is filled at all. This avoids a
        // name that fills only some fields.
        if (numbers.Any(double.IsNaN) || numbers.Any(n => n <= 0)) return dims;

        // Each brand has a fixed meaning here, in the order they are written after the prefix.
        switch (prefix)
        {
            // Plates are written thickness first; the name wins over the catalogue.
            case "PL" or "FL" or "BPL" or "FPL":
                // For "PL10*200" the thickness becomes 10 and the width 200, each replacing any
                // catalogue value.
                if (numbers.Count == 2) return dims with { Thickness = Overriding(numbers[0], "thickness", dims.Thickness), Width = Overriding(numbers[1], "width", dims.Width) };
                // With a single number only the thickness is stated, and the catalogue's width is
                // left as it was.
                if (numbers.Count == 1) return dims with { Thickness = Overriding(numbers[0], "thickness", dims.Thickness) };
                // Any other number count leaves the plate unchanged.
                break;

            // Square hollow sections: height x width x wall, or side x wall.
            case "SHS" or "HSQ":
                // The ?? keeps a catalogue value wherever one exists, and the name only fills the
                // gaps.
                if (numbers.Count == 3) return dims with { Height = dims.Height ?? Stated(numbers[0], "height"), Width = dims.Width ?? Stated(numbers[1], "width"), WallThickness = dims.WallThickness ?? Stated(numbers[2], "wall thickness") };
                // In the side x wall form the first number fills both height and width, so
                // "SHS100x5" gives 100, 100 and 5.
                if (numbers.Count == 2) return dims with { Height = dims.Height ?? Stated(numbers[0], "height"), Width = dims.Width ?? Stated(numbers[0], "width"), WallThickness = dims.WallThickness ?? Stated(numbers[1], "wall thickness") };
                break;

            // Rectangular hollow sections: height x width x wall.
            case "RHS" or "HSR":
                if (numbers.Count == 3) return dims with { Height = dims.Height ?? Stated(numbers[0], "height"), Width = dims.Width ?? Stated(numbers[1], "width"), WallThickness = dims.WallThickness ?? Stated(numbers[2], "wall thickness") };
                break;

            // Pipes: diameter x wall thickness, however a brand spells it.
            case "PD" or "CHS" or "TUBE" or "O":
                if (numbers.Count == 2) return dims with { Diameter = dims.Diameter ?? Stated(numbers[0], "diameter"), WallThickness = dims.WallThickness ?? Stated(numbers[1], "wall thickness") };
                break;
            case "RD" or "ROUND" or "D":
                // Solid rounds carry a single number, the diameter.
                if (numbers.Count == 1) return dims with { Diameter = dims.Diameter ?? Stated(numbers[0], "diameter") };
                break;

            // Angles: leg x leg x thickness, or leg x thickness for equal legs.
            case "L":
                if (numbers.Count == 3) return dims with { Height = dims.Height ?? Stated(numbers[0], "leg"), Width = dims.Width ?? Stated(numbers[1], "leg"), Thickness = dims.Thickness ?? Stated(numbers[2], "thickness") };
                // For equal legs, "L100x8" gives both legs 100 and a thickness of 8.
                if (numbers.Count == 2) return dims with { Height = dims.Height ?? Stated(numbers[0], "leg"), Width = dims.Width ?? Stated(numbers[0], "leg"), Thickness = dims.Thickness ?? Stated(numbers[1], "thickness") };
                break;
        }
        // Unknown prefixes, and counts that fit no convention, return the input unchanged.
        return dims;

        // A dimension stated by the profile name itself.
        ProfileValueDto Stated(double value, string role) =>
            new ProfileValueDto(value, $"parsed from the profile string '{name}' ({role}; convention for {prefix})",
                                null);

        // A dimension stated by the name in place of the catalogue's; a differing catalogue value is noted.
        ProfileValueDto Overriding(double value, string role, ProfileValueDto catalog)
        {
            var stated = Stated(value, role);
            // Values within 0.001 count as agreeing, and then the catalogue is not mentioned in
            // the source text.
            if (catalog is not null && !(Math.Abs(catalog.Value - value) < 0.001))
                return stated with { Source = stated.Source + "; the catalog's " + catalog.Source + " gave " + catalog.Value.ToString("0.###", CultureInfo.InvariantCulture) + ", the prefix's default" };
            return stated;
        }
    }
}

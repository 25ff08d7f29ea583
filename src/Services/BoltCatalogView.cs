using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Validates reads of the bolt catalog, so a caller gets the standard string
/// and sizes the catalog accepts before writing rather than learning it from
/// a bolt that fails to create.
/// </summary>
public static class BoltCatalogView
{
    /// <summary>Rows answered when the caller names no limit; nothing is truncated without saying so.</summary>
    public const int DefaultMaxRows = 200;

    /// <summary>Upper bound on rows answered in one call.</summary>
    public const int MaxMaxRows = 2000;

    /// <summary>Longest standard name accepted.</summary>
    public const int MaxStandardLength = 80;

    /// <summary>How far a catalog size may sit from the value asked (mm).</summary>
    public const double SizeTolerance = 0.1;

    /// <summary>The accepted <c>type</c> values, in display order.</summary>
    public static readonly string[] Types = ["bolt", "stud", "all"];

    /// <summary>Checks a read request, trimming the standard and normalising the type.</summary>
    public static BoltCatalogQuery Validate(
        string? standard,
        double? size,
        string? type,
        bool? includeLengths,
        int maxRows)
    {
        string? name = null;
        if (standard is not null)
        {
            var trimmed = standard.Trim();
            // An all-blank standard is rejected rather than treated as no filter, so a caller
            // never gets the whole catalog by accident.
            if (trimmed.Length == 0)
            {
                throw new ModelEditValidationException(
                    "standard is empty; give a bolt standard (or part of one), or omit it to list every standard.");
            }

            // Control characters are refused anywhere in the name, not only at the ends, because
            // Trim removes only whitespace.
            if (trimmed.Length > MaxStandardLength || trimmed.Any(char.IsControl))
            {
                throw new ModelEditValidationException(
                    $"standard must be at most {MaxStandardLength} characters without control characters.");
            }

            name = trimmed;
        }

        // NaN would fail every comparison and slip past the range check, so it is tested
        // explicitly; 500 mm caps the diameter, so 0.5 passes and 501 fails.
        if (size is { } held && (double.IsNaN(held) || double.IsInfinity(held) || held <= 0 || held > 500))
        {
            throw new ModelEditValidationException(
                $"size {held.ToString("0.###", CultureInfo.InvariantCulture)} is out of range; give the bolt diameter in mm (e.g. 20 for M20).");
        }

        // An omitted type becomes "all", so a query with no type matches bolts, studs and unknown
        // rows.
        var kind = ModelEditValidation.ParseEnum(type, Types, "all", "type");

        // Out-of-range limits fail instead of being clamped, so a caller never gets fewer rows
        // than asked for without knowing.
        if (maxRows is < 1 or > MaxMaxRows)
        {
            throw new ModelEditValidationException(
                $"maxRows must be 1-{MaxMaxRows} (default {DefaultMaxRows}); nothing is truncated without saying so.");
        }

        // IncludeLengths stays nullable so the builder can tell "not asked" from an explicit
        // false.
        return new BoltCatalogQuery(name, size, kind, includeLengths, maxRows);
    }

    /// <summary>
    /// Answers the query from the catalog rows: a standard matches by its exact name (any case),
    /// or, when no name is exact, every standard containing it; a size within SizeTolerance.
    /// Lengths are listed when a standard or size is given, unless includeLengths says otherwise.
    /// </summary>
    public static BoltCatalogResultDto Build(List<BoltCatalogEntry> entries, BoltCatalogQuery query)
    {
        var allStandards = entries.Select(e => e.Standard).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        string? match = null;
        IEnumerable<BoltCatalogEntry> rows = entries;
        if (query.Standard is { } wanted)
        {
            bool exact = entries.Any(e => string.Equals(e.Standard, wanted, StringComparison.OrdinalIgnoreCase));
            rows = rows.Where(e => exact
                ? string.Equals(e.Standard, wanted, StringComparison.OrdinalIgnoreCase)
                : e.Standard.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
            match = exact ? "exact" : rows.Any() ? "contains" : "none";
        }

        rows = rows.Where(e => query.Type == "all" || e.Type == query.Type);
        if (query.Size is { } size) rows = rows.Where(e => Math.Abs(e.Size - size) <= SizeTolerance);
        bool lengths = query.IncludeLengths ?? (query.Standard is not null || query.Size is not null);

        // One row per standard, kind and size; a size listed twice has its lengths merged.
        var sizes = rows.GroupBy(e => (e.Standard, e.Type, e.Size))
            .OrderBy(g => g.Key.Standard, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Key.Type, StringComparer.Ordinal).ThenBy(g => g.Key.Size)
            .Select(g => (g.Key, Lengths: g.SelectMany(e => e.Lengths).Distinct().OrderBy(l => l).ToList()))
            .ToList();
        var returned = sizes.Take(query.MaxRows).ToList();
        var standards = returned.GroupBy(s => (s.Key.Standard, s.Key.Type))
            .Select(g => new BoltCatalogStandardDto(g.Key.Standard, g.Key.Type, g.Select(s => new BoltCatalogSizeDto(
                s.Key.Size, s.Lengths.Count, s.Lengths.Count > 0 ? s.Lengths[0] : null, s.Lengths.Count > 0 ? s.Lengths[s.Lengths.Count - 1] : null,
                lengths ? s.Lengths : null)).ToList()))
            .ToList();
        bool truncated = returned.Count < sizes.Count;
        string message = entries.Count == 0
            ? "The bolt catalog is empty."
            : match == "none"
                ? $"No standard contains '{query.Standard}'; allStandards lists every standard in the catalog."
                : $"{sizes.Count} size row(s) in {standards.Count} standard(s) matched"
                  + (truncated ? $"; the first {returned.Count} are listed (raise maxRows or narrow standard, size or type)." : ".");
        return new BoltCatalogResultDto(entries.Count, allStandards, sizes.Count, returned.Count, truncated, standards, match, message);
    }
}

/// <summary>One standard in the bolt catalog, as Tekla reports it.</summary>
/// <param name="Standard">The standard string a bolt is created with.</param>
/// <param name="Type">The catalog row's kind: <c>bolt</c>, <c>stud</c>, or <c>unknown</c>.</param>
/// <param name="Size">The catalog row's nominal size, in millimetres.</param>
/// <param name="Lengths">The lengths the standard offers, in millimetres.</param>
public sealed record BoltCatalogEntry(
    string Standard,
    string Type,
    double Size,
    IReadOnlyList<double> Lengths);

/// <summary>A validated read of the bolt catalog.</summary>
/// <param name="Standard">The standard (or part of one) to filter to, if any.</param>
/// <param name="Size">The bolt diameter in millimetres, if any.</param>
/// <param name="Type"><c>bolt</c>, <c>stud</c> or <c>all</c>.</param>
/// <param name="IncludeLengths">Whether each distinct size carries its lengths.</param>
/// <param name="MaxRows">The cap on rows answered.</param>
public sealed record BoltCatalogQuery(
    string? Standard,
    double? Size,
    string Type,
    bool? IncludeLengths,
    int MaxRows);

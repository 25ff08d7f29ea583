using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Judges which of the model's grids is still the untouched standard grid a new model starts with, so that
/// obdedor_create_grid's replaceDefaultGrid deletes only that one. A grid is the default when its coordinates,
/// labels, extensions, origin, magnetism and font size all equal one of the standard grids' settings (the built-in
/// one, or a standard.grd found with the model); one whose name alone differs was renamed by the user and is kept.
/// </summary>
internal static class DefaultGridCheck
{
    /// <summary>Distance (millimetres) within which two coordinates, extensions or origins are the same.</summary>
    private const double Tolerance = 0.5;

    /// <summary>
    /// The standard grid a new model starts with. The host's own values are not known here (its stand-in makes no
    /// grid), so the plainest one is taken: two lines 4000 mm apart each way and in height, 2000 mm extensions.
    /// A standard.grd found with the model adds the office's own.
    /// </summary>
    internal static readonly IReadOnlyList<GridDefault> BuiltIn = new[]
    {
        new GridDefault("built-in", "0.00 4000.00", "0.00 4000.00", "0.00 4000.00", "1 2", "A B", "+0 +4000",
            new[] { 2000.0, 2000.0, 2000.0, 2000.0, 2000.0, 2000.0 }, new PointDto(0, 0, 0), null, true, 2.5)
    };

    /// <summary>
    /// Reads a grid settings file (standard.grd). Its plainest form is taken: one "Key value" (or "Key=value") a
    /// line, the keys named as the grid's own properties (CoordinateX/Y/Z, LabelX/Y/Z, ExtensionLeftX ...
    /// ExtensionRightZ, OriginX/Y/Z, Name, IsMagnetic, FontSize), case ignored, '#' or "//" lines skipped.
    /// Null when the file gives no X or Y coordinates.
    /// </summary>
    internal static GridDefault? ParseGrd(string text, string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in (text ?? string.Empty).Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("//", StringComparison.Ordinal))
                continue;
            int cut = line.IndexOfAny(new[] { '=', ' ', '\t' });
            if (cut <= 0)
                continue;
            values[line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim().TrimStart('=').Trim().Trim('"');
        }

        string? Text(string key) => values.TryGetValue(key, out string? v) ? v : null;
        double? Number(string key) => double.TryParse(Text(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
        if (string.IsNullOrWhiteSpace(Text("CoordinateX")) || string.IsNullOrWhiteSpace(Text("CoordinateY")))
            return null;
        string? magnetic = Text("IsMagnetic");
        return new GridDefault(path, Text("CoordinateX")!, Text("CoordinateY")!, Text("CoordinateZ"),
            Text("LabelX") ?? string.Empty, Text("LabelY") ?? string.Empty, Text("LabelZ") ?? string.Empty,
            new[] { "LeftX", "RightX", "LeftY", "RightY", "LeftZ", "RightZ" }.Select(k => Number("Extension" + k) ?? 2000.0).ToList(),
            new PointDto(Number("OriginX") ?? 0, Number("OriginY") ?? 0, Number("OriginZ") ?? 0),
            Text("Name"), magnetic is null || magnetic == "1" || magnetic.Equals("true", StringComparison.OrdinalIgnoreCase),
            Number("FontSize"));
    }

    /// <summary>Plans the replacement: the grids that are an untouched default are removed, the rest kept.</summary>
    internal static ReplacePlan Plan(IReadOnlyList<GridFacts> facts, IReadOnlyList<GridDefault> defaults)
    {
        var replace = new List<Verdict>();
        var renamed = new List<(GridFacts, string)>();
        var kept = new List<(GridFacts, string)>();
        foreach (GridFacts grid in facts)
        {
            // The default that differs least decides what the grid is reported as.
            var best = defaults.Select(d => (Default: d, Differences: Differences(grid, d)))
                .OrderBy(x => x.Differences.Count).FirstOrDefault();
            if (best.Default is null)
                kept.Add((grid, "no standard grid settings to compare with"));
            else if (best.Differences.Count == 0)
                replace.Add(new Verdict(grid, best.Default));
            else if (best.Differences.Count == 1 && best.Differences[0] == "name")
                renamed.Add((grid, grid.Name ?? string.Empty));
            else
                kept.Add((grid, "its " + string.Join(", ", best.Differences) + " differ from the standard grid"));
        }

        string? error = facts.Count > 0 && replace.Count == 0
            ? "no grid in the model is the untouched standard grid: "
              + string.Join("; ", kept.Select(k => Describe(k.Item1) + ": " + k.Item2)
                  .Concat(renamed.Select(r => Describe(r.Item1) + ": it was renamed")))
            : null;
        return new ReplacePlan(error, replace, renamed, kept);
    }

    /// <summary>What sets a grid apart from one standard grid's settings (empty: it is that default).</summary>
    private static List<string> Differences(GridFacts grid, GridDefault standard)
    {
        var differences = new List<string>();
        if (!SameNumbers(grid.CoordinateX, standard.CoordinateX) || !SameNumbers(grid.CoordinateY, standard.CoordinateY)
            || (standard.CoordinateZ is not null && !SameNumbers(grid.CoordinateZ, standard.CoordinateZ)))
            differences.Add("coordinates");
        if (!SameWords(grid.LabelX, standard.LabelX) || !SameWords(grid.LabelY, standard.LabelY) || !SameWords(grid.LabelZ, standard.LabelZ))
            differences.Add("labels");
        if (grid.Extensions.Count != standard.Extensions.Count
            || grid.Extensions.Zip(standard.Extensions, (a, b) => Math.Abs(a - b)).Any(d => d > Tolerance))
            differences.Add("extensions");
        if (grid.Origin is null || Math.Abs(grid.Origin.X - standard.Origin.X) > Tolerance
            || Math.Abs(grid.Origin.Y - standard.Origin.Y) > Tolerance || Math.Abs(grid.Origin.Z - standard.Origin.Z) > Tolerance)
            differences.Add("origin");
        // A setting that could not be read is not held against the grid.
        if (grid.IsMagnetic is bool magnetic && magnetic != standard.Magnetic)
            differences.Add("magnetism");
        if (grid.FontSize is double size && standard.FontSize is double font && Math.Abs(size - font) > 0.01)
            differences.Add("font size");
        if (standard.Name is not null && !string.Equals(grid.Name, standard.Name, StringComparison.Ordinal))
            differences.Add("name");
        return differences;
    }

    /// <summary>Two coordinate strings giving the same values once "count*value" is expanded.</summary>
    private static bool SameNumbers(string a, string b)
    {
        try
        {
            List<double> x = GridSyntax.Expand(a, "coordinate"), y = GridSyntax.Expand(b, "coordinate");
            return x.Count == y.Count && x.Zip(y, (p, q) => Math.Abs(p - q)).All(d => d <= Tolerance);
        }
        catch (ModelEditValidationException)
        {
            return false;
        }
    }

    private static bool SameWords(string a, string b)
        => (a ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .SequenceEqual((b ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

    private static string Describe(GridFacts grid)
        => "grid " + grid.Guid + (string.IsNullOrEmpty(grid.Name) ? string.Empty : " '" + grid.Name + "'");

    /// <summary>A grid judged the untouched default, with the settings it matched.</summary>
    internal sealed record Verdict(GridFacts Check, GridDefault Default);

    /// <summary>The outcome of <see cref="Plan"/>: what a replacement deletes, and what it keeps and why.</summary>
    internal sealed class ReplacePlan
    {
        private readonly IReadOnlyList<(GridFacts, string)> kept;

        internal ReplacePlan(string? error, IReadOnlyList<Verdict> replace, IReadOnlyList<(GridFacts, string)> nameChanges,
            IReadOnlyList<(GridFacts, string)> kept)
        {
            Error = error;
            Replace = replace;
            NameChanges = nameChanges;
            this.kept = kept;
        }

        /// <summary>Why nothing may be replaced; null when the plan can go ahead.</summary>
        public string? Error { get; }

        /// <summary>The refusal a run gives for <see cref="Error"/>.</summary>
        public string? Refusal => Error is null ? null : "replaceDefaultGrid: " + Error + ".";

        /// <summary>The grids to delete.</summary>
        public IReadOnlyList<Verdict> Replace { get; }

        /// <summary>The grids to delete, with the settings each matched.</summary>
        public IReadOnlyList<(GridFacts, GridDefault)> Removals => Replace.Select(r => (r.Check, r.Default)).ToList();

        /// <summary>Standard grids whose name alone the user changed, with that name: kept.</summary>
        public IReadOnlyList<(GridFacts, string)> NameChanges { get; }

        /// <summary>One line a grid to delete.</summary>
        public List<string> ReplaceWords()
            => Replace.Select(r => Describe(r.Check) + " (the " + r.Default.Source + " standard grid)").ToList();

        /// <summary>One sentence a grid kept, with the reason.</summary>
        public List<string> KeptWords()
            => NameChanges.Select(n => Describe(n.Item1) + " is kept: it is a standard grid the user renamed")
                .Concat(kept.Select(k => Describe(k.Item1) + " is kept: " + k.Item2)).ToList();
    }
}

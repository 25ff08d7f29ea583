/*
 * Checks a request to generate a bolt standard from the built-in ISO head, nut and washer tables
 * and, if it passes, builds the catalog text, a per-size preview and notes. Generate resolves the
 * geometry, nut and washer tables first, then checks the grade, lengths and names, then picks the
 * sizes, and every failure is added to the caller's problems list instead of being thrown. It then
 * writes the bolt rows for each size and length, followed by the nut rows and the washer rows, and
 * passes them with a single field set to BassText.Write. Describe and the private helpers only
 * format text from the same tables.
 */
namespace TeklaMcpServer.Services.OfficeCatalog;

using System;
using System.Collections.Generic;
using System.Linq;

// `import_bolt_standard` with `geometry` instead of `from`: the bolt, nut and washer standards are proportioned
// from the ISO tables in IsoBoltTables. Validation is exhaustive (it names every bad value and adds nothing).
public static class BoltStandardGenerator
{
    /// <summary>
    /// Caps the number of bolt rows only; it is checked before any nut or washer row is added.
    /// </summary>
    public const int MaxBolts = 2000;

    // The fields `item` may carry that only make sense with `geometry`.
    public static readonly IReadOnlyList<string> GenerateOnlyKeys = new[] { "nut", "washer", "minLength", "maxLength", "nutName", "washerName" };

    /// <summary>
    /// Returns null after adding to problems whenever this call finds anything wrong, so callers
    /// must check the list before using the result.
    /// </summary>
    public static BoltStandardGenerated Generate(string name, OfficeCatalogProperties p, List<string> problems)
    {
        // Only problems added by this call decide failure; entries already in the list neither
        // count nor get removed.
        int errorsAtStart = problems.Count;

        BoltGeometry? geometry = IsoBoltTables.Geometry(p.Geometry);
        if (geometry == null)
        {
            problems.Add("item.geometry must be one of " + string.Join(", ", IsoBoltTables.Geometries.Select(g => g.Key)) + " (got " + p.Geometry + ").");
            // Nothing else can be checked without a geometry, because the default nut and washer
            // come from it.
            return null!;
        }

        // A null item.nut falls back to the geometry's default nut.
        BoltPartTable<NutRow>? nut = IsoBoltTables.Nut(p.Nut ?? geometry.DefaultNut);
        if (nut == null)
        {
            problems.Add("item.nut must be one of " + string.Join(", ", IsoBoltTables.Nuts.Select(n => n.Key)) + " (got " + p.Nut + ").");
            // keep going so a bad washer is reported too; everything below needs a nut
        }

        // The washer text goes through IsoBoltTables.Key before the ordinal comparison with
        // "none"; a null washer is not "none" here and takes the geometry's default on the next
        // line.
        bool noWasher = string.Equals(IsoBoltTables.Key(p.Washer), "none", StringComparison.Ordinal);
        BoltPartTable<WasherRow>? washer = noWasher ? null : IsoBoltTables.Washer(p.Washer ?? geometry.DefaultWasher);
        if (!noWasher && washer == null)
        {
            problems.Add("item.washer must be one of " + string.Join(", ", IsoBoltTables.Washers.Select(w => w.Key)) + " or none (got " + p.Washer + ").");
        }

        if (string.IsNullOrWhiteSpace(p.Grade))
        {
            problems.Add("item.grade is required with geometry (8.8, 10.9 ...): it is part of every bolt, nut and washer name.");
        }
        // Lengths come either as an explicit list or as a min/max range, never both.
        if (p.Lengths is { Count: > 0 } && (p.MinLength != null || p.MaxLength != null))
        {
            problems.Add("give item.lengths or item.minLength/maxLength, not both.");
        }
        // Only checked when both bounds are given; a single bound is combined with the head's own
        // default later.
        if (p.MinLength is { } lo && p.MaxLength is { } hi && lo > hi)
        {
            problems.Add("item.minLength " + IsoBoltTables.N(lo) + " is above item.maxLength " + IsoBoltTables.N(hi) + ".");
        }

        // The standard and part names.
        string shortName = p.ShortName ?? name.Replace('-', '_');
        // The limit holds whether the short name was given or derived; for example, the name "A-B"
        // gives "A_B".
        if (shortName.Length > 20)
        {
            problems.Add("the short name " + shortName + " (from the name) is over 20 characters; give item.shortName (no hyphen).");
        }
        string nutName = p.NutName ?? name + "-NUT";
        string? washerName = noWasher ? null : p.WasherName ?? name + "-WASHER";
        // A null washerName means no washer, so it is skipped.
        foreach ((string? value, string field) in new[] { (nutName, "nutName"), (washerName, "washerName") })
        {
            if (value == null)
            {
                continue;
            }
            string? bad = OfficeCatalogNames.Problem(value, "boltStandards");
            if (bad != null)
            {
                // Tells the user when the bad name is the derived one, for example "<name>-NUT",
                // so they know to set it explicitly.
                bool defaulted = (field == "nutName" && p.NutName == null) || (field == "washerName" && p.WasherName == null);
                problems.Add("item." + field + ": " + bad + (defaulted ? " (the default from the name; give item." + field + ")." : "."));
            }
            else if (string.Equals(value, name, StringComparison.Ordinal))
            {
                problems.Add("item." + field + " must differ from the standard name " + name + ".");
            }
        }
        if (washerName != null && string.Equals(nutName, washerName, StringComparison.Ordinal))
        {
            problems.Add("item.nutName and item.washerName must differ.");
        }

        // Returns only after all the name checks, so their problems are reported together with a
        // bad nut or washer.
        if (nut == null || (!noWasher && washer == null))
        {
            return null!;
        }

        // The sizes: `sizes` is a subset of the bolt's own sizes, else the bolt, nut and washer lists.
        var wanted = new List<double>();
        var leftOut = new List<string>();
        // The chosen sizes are sorted ascending. A size must appear in the head, nut and washer
        // tables, and each bad size is reported along with the tables that lack it.
        if (p.Sizes is { Count: > 0 } chosen)
        {
            foreach (double d in chosen.OrderBy(d => d))
            {
                var lacks = new List<string>();
                if (geometry.Row(d) == null)
                {
                    lacks.Add(geometry.Standard);
                }
                if (!nut.Rows.Any(r => Same(r.D, d)))
                {
                    lacks.Add(nut.Standard);
                }
                if (washer != null && !washer.Rows.Any(r => Same(r.D, d)))
                {
                    lacks.Add(washer.Standard);
                }
                if (lacks.Count > 0)
                {
                    problems.Add("item.sizes: M" + IsoBoltTables.N(d) + " is not in the built-in table of " + string.Join(" and ", lacks) + " (it has " + SizeList(geometry, nut, washer) + ").");
                }
                else
                {
                    wanted.Add(d);
                }
            }
        }
        else
        {
            // Without item.sizes, the result uses every head size that the nut and washer tables
            // also contain, in head-table order; the others are only noted.
            foreach (BoltHeadRow row in geometry.Rows)
            {
                if (nut.Rows.Any(r => Same(r.D, row.D)) && (washer == null || washer.Rows.Any(r => Same(r.D, row.D))))
                {
                    wanted.Add(row.D);
                }
                else
                {
                    leftOut.Add("M" + IsoBoltTables.N(row.D));
                }
            }
        }
        // Catches every problem from this call, including the grade and length checks made
        // earlier.
        if (problems.Count > errorsAtStart)
        {
            return null!;
        }

        var result = new BoltStandardGenerated
        {
            NutStandard = nutName!,
            WasherStandard = washerName,
            ShortName = shortName,
        };
        if (leftOut.Count > 0)
        {
            result.Notes.Add(string.Join(", ", leftOut) + " of " + geometry.Standard + " left out: " + nut.Standard + (washer == null ? string.Empty : " or " + washer.Standard) + " has no such size in the built-in tables.");
        }

        // One BASS row set for the whole catalog: bolts first, then nuts, then washers. A bolt is a head and one thread
        // length together, so each length is its own row.
        string grade = p.Grade!;  // null was reported above
        var rows = new List<BassRow>();
        var noLength = new List<string>();
        foreach (double d in wanted)
        {
            BoltHeadRow head = geometry.Row(d)!;
            // An explicit list is sorted and used for every size. Otherwise the range uses
            // item.minLength/maxLength, and any bound that is missing falls back to that head's
            // From/To.
            List<double> lengths = p.Lengths is { Count: > 0 } l ? l.OrderBy(l2 => l2).ToList() : IsoBoltTables.LengthsBetween(geometry, p.MinLength ?? head.From, p.MaxLength ?? head.To);
            var kept = new List<double>();
            var threads = new List<(double Length, double Thread)>();
            foreach (double length in lengths)
            {
                // A null thread drops that length with threadWords as the reason; this goes into a
                // note, not a problem.
                double? thread = IsoBoltTables.ThreadLength(geometry, head, length, out string threadWords);
                if (thread == null)
                {
                    noLength.Add("M" + IsoBoltTables.N(d) + "x" + IsoBoltTables.N(length) + " (" + threadWords + ")");
                    continue;
                }
                kept.Add(length);
                threads.Add((length, thread.Value));
                // P holds k, b, 0, s, 0 and the head's P6, in the order described in the last
                // note.
                rows.Add(new BassRow
                {
                    Type = 1,
                    Din = name,
                    Name = "BOLT-M" + IsoBoltTables.N(d) + "*" + IsoBoltTables.N(length) + "-" + grade + "-" + shortName,
                    Diameter = d,
                    Length = length,
                    P = [head.K, thread.Value, 0, head.S, 0, head.P6],
                });
            }
            // First always finds a row, because every size in wanted was checked against the nut
            // table (and the washer table) above.
            NutRow nutRow = nut.Rows.First(r => Same(r.D, d));
            WasherRow? washerRow = washer?.Rows.First(r => Same(r.D, d));
            result.Table.Add(new BoltSizeRowDto
            {
                Size = "M" + IsoBoltTables.N(d),
                S = head.S,
                K = head.K,
                E = head.E,
                Pitch = head.Pitch,
                Thread = ThreadWords(threads),
                Lengths = kept,
                NutM = nutRow.M,
                NutS = nutRow.S,
                WasherD1 = washerRow?.D1,
                WasherD2 = washerRow?.D2,
                WasherH = washerRow?.H,
            });
        }
        // Lists at most 12 of the dropped lengths and adds " ..." when there are more.
        if (noLength.Count > 0)
        {
            result.Notes.Add(noLength.Count + " length(s) left out: " + string.Join(", ", noLength.Take(12)) + (noLength.Count > 12 ? " ..." : string.Empty) + ".");
        }
        // Sizes alone do not make a catalog; at least one bolt length must survive the thread
        // check.
        if (rows.Count == 0)
        {
            problems.Add("no bolt is left: every size's lengths were left out (" + string.Join(", ", noLength.Take(6)) + "); check item.lengths, minLength, maxLength.");
            return null!;
        }
        // rows holds only bolts at this point; for example, 10 sizes times 201 lengths gives 2010,
        // which is over the cap.
        if (rows.Count > MaxBolts)
        {
            problems.Add(rows.Count + " bolts (sizes times lengths) is over " + MaxBolts + "; give fewer sizes or lengths.");
            return null!;
        }
        // Nuts and then washers are appended after all bolts, keeping the order bolts, nuts,
        // washers.
        foreach (double d in wanted)
        {
            NutRow nutRow = nut.Rows.First(r => Same(r.D, d));
            rows.Add(new BassRow
            {
                Type = 101,
                Din = nutName!,
                Name = "NUT-M" + IsoBoltTables.N(d) + "-" + grade + "-" + shortName,
                Diameter = d,
                P = [nutRow.M, nutRow.M, d, nutRow.S, 0, 0],
            });
        }
        if (washer != null)
        {
            foreach (double d in wanted)
            {
                WasherRow row = washer.Rows.First(r => Same(r.D, d));
                rows.Add(new BassRow
                {
                    Type = 201,
                    Din = washerName!,
                    Name = "WASHER-M" + IsoBoltTables.N(d) + "-" + grade + "-" + shortName,
                    Diameter = d,
                    P = [row.H, row.H, row.D1, row.D2, 0, 0],
                });
            }
        }

        // There is one field set for the whole catalog. Both nut slots name the same nut standard,
        // and all three washer slots name the washer standard, or are empty when there is no
        // washer.
        var fields = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["add_dist"] = 0,
            ["ass_din"] = name,
            ["din"] = name,
            ["grade"] = grade,
            ["material"] = p.Material ?? string.Empty,
            ["nut1_din"] = nutName!,
            ["nut2_din"] = nutName!,
            ["prod_grade"] = string.Empty,
            ["screw_din"] = name,
            ["short_name"] = shortName,
            ["surf_finish"] = string.Empty,
            ["washer1_din"] = washerName ?? string.Empty,
            ["washer2_din"] = washerName ?? string.Empty,
            ["washer3_din"] = washerName ?? string.Empty,
        };
        result.Text = BassText.Write([fields], rows);
        // Counts only type-1 rows, so nut and washer rows are not included in Bolts.
        result.Bolts = rows.Count(r => r.Type == 1);
        result.Summary = geometry.Standard + " bolts, grade " + grade + ": " + result.Bolts + " bolt(s) in " + wanted.Count + " size(s) (" + SizeRange(wanted) + "), nut " + nut.Standard + " as " + nutName + (washer == null ? ", no washer" : ", washer " + washer.Standard + " as " + washerName) + ".";
        result.Notes.Add("The nut and washer rows are new standards of their own (" + nutName + (washerName == null ? string.Empty : ", " + washerName) + "), so an import never overwrites Tekla's own nut and washer entries; Tekla's Open API cannot list nut and washer standards, so a name already used in the bolt catalog is not detected: keep them unique (item.nutName, item.washerName).");
        result.Notes.Add("p1..p6 follow Tekla's own entries of the same standards (bolt: k, b, 0, s, 0, 2P; nut: m, m, d, s; washer: h, h, d1, d2); the import of a generated file is not yet checked against a live Tekla.");
        return result;
    }

    // `geometry` and the size subset, described for the tool-call echo.
    public static string Describe(OfficeCatalogProperties p)
    {
        // An unknown geometry is echoed as the raw text instead of a standard name.
        BoltGeometry? g = IsoBoltTables.Geometry(p.Geometry);
        string sizes = p.Sizes is { Count: > 0 } s ? SizeRange(s) : "all sizes";
        return "generated " + (g?.Standard ?? p.Geometry) + " " + sizes + ", grade " + p.Grade + (p.Nut == null ? string.Empty : ", nut " + p.Nut) + (p.Washer == null ? string.Empty : ", washer " + p.Washer);
    }

    // The thread column of the preview: each thread length b with the lengths that have it, then the lengths with
    // full thread.
    private static string ThreadWords(List<(double Length, double Thread)> threads)
    {
        var words = new List<string>();
        // A length whose thread equals the length (within 1e-6) has full thread. For example,
        // (40,40), (50,46) and (60,46) give "b 46 (L 50-60), full thread at L 40".
        var own = threads.Where(t => Math.Abs(t.Thread - t.Length) < 1e-6).Select(t => t.Length).ToList();
        // Grouping uses exact equality on the thread value, and the groups keep the order in which
        // they first appear.
        foreach (IGrouping<double, (double Length, double Thread)> group in threads.Where(t => Math.Abs(t.Thread - t.Length) >= 1e-6).GroupBy(t => t.Thread))
        {
            List<double> lengths = group.Select(t => t.Length).ToList();
            words.Add("b " + IsoBoltTables.N(group.Key) + " (L " + IsoBoltTables.N(lengths.Min()) + (lengths.Count > 1 ? "-" + IsoBoltTables.N(lengths.Max()) : string.Empty) + ")");
        }
        if (own.Count > 0)
        {
            words.Add("full thread at L " + IsoBoltTables.N(own.Min()) + (own.Count > 1 ? "-" + IsoBoltTables.N(own.Max()) : string.Empty));
        }
        return string.Join(", ", words);
    }

    /// <summary>
    /// Lists the sizes present in all three tables, for the item.sizes error message.
    /// </summary>
    private static string SizeList(BoltGeometry geometry, BoltPartTable<NutRow> nut, BoltPartTable<WasherRow>? washer)
        => string.Join(" ", geometry.Rows.Where(r => nut.Rows.Any(n => Same(n.D, r.D)) && (washer == null || washer.Rows.Any(w => Same(w.D, r.D)))).Select(r => "M" + IsoBoltTables.N(r.D)));

    /// <summary>
    /// An empty list gives "none", one size gives that size, and more give the smallest to the
    /// largest, whatever order they are in.
    /// </summary>
    private static string SizeRange(IReadOnlyCollection<double> sizes)
        => sizes.Count == 0 ? "none" : sizes.Count == 1 ? "M" + IsoBoltTables.N(sizes.First()) : "M" + IsoBoltTables.N(sizes.Min()) + " to M" + IsoBoltTables.N(sizes.Max());

    /// <summary>
    /// Diameters are compared with a 1e-6 tolerance, so table values that differ by a tiny
    /// floating-point error still match.
    /// </summary>
    private static bool Same(double a, double b) => Math.Abs(a - b) < 1e-6;
}

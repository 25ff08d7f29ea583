/*
 * Turns bolt catalog exports into readable difference lines. AgainstGeometry checks each bolt
 * size's head numbers against a geometry table within 1 mm and reports the sizes it differs on or
 * cannot find. Diff parses an old and a new export of one standard, compares their assembly
 * fields, then hands one shared BoltStandardChanges to CompareRows three times: for bolts keyed by
 * size and length, then for nuts and for washers keyed by size only. Each pass adds to the counts
 * and appends per-size lines, and the dropped-sizes line goes in last at the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    // What re-reading a changed standard would change about the sizes it has.
    public sealed class BoltStandardChanges
    {
        public int Added { get; set; }
        public int Removed { get; set; }
        public int Changed { get; set; }
        public int Unchanged { get; set; }
        public List<string> Lines { get; set; } = new List<string>();
        public List<double> OldSizes { get; set; } = new List<double>();
        public List<double> NewSizes { get; set; } = new List<double>();

        // Sizes the old export has and the new export does not.
        public List<double> SizesDropped { get; set; } = new List<double>();

        /// <summary>
        /// True when rows differ or when any note was written, so an old export without the
        /// standard's assembly makes it true even with identical rows.
        /// </summary>
        public bool Any { get { return Added + Removed + Changed > 0 || Lines.Count > 0; } }
    }

    // Compares a standard's bolt export with a head geometry table, and two exports of the same
    // standard with each other: assembly fields, sizes, and the bolt, nut and washer rows.
    public static class BoltStandardCompare
    {
        /// <summary>
        /// Used only against the geometry table; two exports are compared at 0.0001 instead.
        /// </summary>
        public const double ToleranceMm = 1.0;

        // The export's own bolt heads against the geometry table; sizes the table has nothing to
        // say about are listed apart.
        public static List<string> AgainstGeometry(string text, string standard, BoltGeometry geometry, string source = null)
        {
            return AgainstGeometry(BassText.Parse(text).BoltsOf(standard), standard, geometry, source);
        }

        public static List<string> AgainstGeometry(List<BassRow> bolts, string standard, BoltGeometry geometry, string source = null)
        {
            var wrong = new List<string>();
            var absent = new SortedSet<double>();
            // Groups by the exact diameter and goes up in size, so the reported sizes come out in
            // ascending order.
            foreach (var group in bolts.GroupBy(b => b.Diameter).OrderBy(g => g.Key))
            {
                BoltHeadRow head = geometry.Row(group.Key);
                if (head == null) { absent.Add(group.Key); continue; }

                var differs = new List<string>();
                // A size has one row per length; if any distinct value is off by more than the
                // tolerance, all its distinct values are shown, e.g. flats 24 and 26 against a
                // table value of 24 flag the size.
                var flats = group.Select(b => b.P[3]).Distinct().ToList();
                var heights = group.Select(b => b.P[0]).Distinct().ToList();
                if (flats.Any(v => Math.Abs(v - head.S) > ToleranceMm)) differs.Add("across flats " + string.Join("/", flats.Select(IsoBoltTables.N)) + " instead of " + IsoBoltTables.N(head.S));
                if (heights.Any(v => Math.Abs(v - head.K) > ToleranceMm)) differs.Add("head height " + string.Join("/", heights.Select(IsoBoltTables.N)) + " instead of " + IsoBoltTables.N(head.K));
                if (differs.Count > 0) wrong.Add("M" + IsoBoltTables.N(group.Key) + ": " + string.Join(", ", differs) + " (" + geometry.Standard + ")");
            }
            // With no bolts the loop found nothing, so one line explains why instead; with bolts
            // that all match and sizes the table knows, the result is an empty list.
            if (bolts.Count == 0)
            {
                return new List<string> { (source ?? standard) + " holds no bolt of " + standard + " to compare with " + geometry.Standard + "." };
            }

            var lines = new List<string>();
            // One summary line for all wrong sizes, with their count, rather than one line per
            // size.
            if (wrong.Count > 0) lines.Add(string.Format("The bolt heads of {0} differ from {1} by more than {2} mm in {3} size(s): ", source ?? standard, geometry.Standard, IsoBoltTables.N(ToleranceMm), wrong.Count)
                + string.Join("; ", wrong) + ". The copy keeps them; leave out item.from to generate " + geometry.Standard + " heads from the built-in table.");
            if (absent.Count > 0) lines.Add(string.Join(", ", absent.Select(d => "M" + IsoBoltTables.N(d)))
                + " of " + (source ?? standard) + " not compared: the " + geometry.Standard + " table has no such size.");
            return lines;
        }

        public static BoltStandardChanges Diff(string oldText, string newText, string standard)
        {
            var oldFile = BassText.Parse(oldText);
            var newFile = BassText.Parse(newText);

            var changes = new BoltStandardChanges();
            var oldAssembly = oldFile.AssemblyOf(standard);
            var newAssembly = newFile.AssemblyOf(standard);
            // Fields are compared only when both exports have the assembly; a new export lacking
            // it while the old has it adds no line.
            if (oldAssembly != null && newAssembly != null)
            {
                // Takes the union of both field sets, so a field present on one side only shows as
                // "(empty)" on the other.
                var fields = oldAssembly.Keys.Union(newAssembly.Keys).OrderBy(k => k, StringComparer.Ordinal)
                    .Where(f => !string.Equals(Get(oldAssembly, f), Get(newAssembly, f), StringComparison.Ordinal))
                    .Select(f => f + " " + Shown(Get(oldAssembly, f)) + " -> " + Shown(Get(newAssembly, f))).ToList();
                if (fields.Count > 0) changes.Lines.Add("Assembly: " + string.Join(", ", fields) + ".");
            }
            else if (oldAssembly == null) changes.Lines.Add("The catalog's export holds no assembly of " + standard + ".");

            var oldBolts = oldFile.BoltsOf(standard);
            var newBolts = newFile.BoltsOf(standard);
            changes.OldSizes = oldBolts.Select(b => b.Diameter).Distinct().OrderBy(d => d).ToList();
            changes.NewSizes = newBolts.Select(b => b.Diameter).Distinct().OrderBy(d => d).ToList();
            // Matches sizes within 1e-6, so a diameter that differs only by rounding noise does
            // not count as dropped.
            changes.SizesDropped = changes.OldSizes.Where(d => !changes.NewSizes.Any(n => Math.Abs(n - d) < 1e-6)).ToList();

            // Bolts are keyed by size and length; nuts (type 101) and washers (type 201) by size
            // only, so each nut or washer size is one row.
            CompareRows(changes, "bolt", oldBolts, newBolts, BoltFields, true);
            CompareRows(changes, "nut", oldFile.PartsOf(standard, "nut1_din", 101), newFile.PartsOf(standard, "nut1_din", 101), NutFields, false);
            CompareRows(changes, "washer", oldFile.PartsOf(standard, "washer1_din", 201), newFile.PartsOf(standard, "washer1_din", 201), WasherFields, false);

            // Inserted after all other lines so it leads the list; the 60-line cap in CompareRows
            // was checked before it was added.
            if (changes.SizesDropped.Count > 0)
                changes.Lines.Insert(0, "Sizes the catalog has and the new standard does not: "
                    + string.Join(", ", changes.SizesDropped.Select(d => "M" + IsoBoltTables.N(d))) + ".");
            return changes;
        }

        private static void CompareRows(BoltStandardChanges changes, string what, List<BassRow> oldRows, List<BassRow> newRows, string[] fieldNames, bool withLength)
        {
            // The key is the formatted text, so two diameters that format alike fall on one key;
            // e.g. M20 x 80 gives "20x80", a nut of M20 gives "20".
            string Key(BassRow r) { return withLength ? IsoBoltTables.N(r.Diameter) + "x" + IsoBoltTables.N(r.Length) : IsoBoltTables.N(r.Diameter); }

            // Sorted by diameter so the lines per size come out ascending; the tuple is a value,
            // so State hands back a copy whose lists and dictionary are shared but whose row count
            // is not.
            var perSize = new SortedDictionary<double, (List<double> added, List<double> removed, Dictionary<string, SortedSet<string>> changedFields, int changedRows)>();
            (List<double> added, List<double> removed, Dictionary<string, SortedSet<string>> changedFields, int changedRows) State(double d)
            {
                (List<double> added, List<double> removed, Dictionary<string, SortedSet<string>> changedFields, int changedRows) b;
                if (!perSize.TryGetValue(d, out b))
                    perSize[d] = b = (new List<double>(), new List<double>(), new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal), 0);
                return b;
            }

            // An export holding a key twice is compared by its first row.
            var oldByKey = oldRows.GroupBy(Key).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var newByKey = newRows.GroupBy(Key).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (var pair in newByKey)
            {
                BassRow prev;
                // Records the length even for nuts and washers, though only the word "added" is
                // printed for them.
                if (!oldByKey.TryGetValue(pair.Key, out prev)) { changes.Added++; State(pair.Value.Diameter).added.Add(pair.Value.Length); continue; }
                bool changed = false;
                for (int i = 0; i < 6; i++)
                {
                    // Each differing field keeps an "old -> new" text in a sorted set, so the same
                    // change across many lengths of one size is listed once.
                    if (Math.Abs(prev.P[i] - pair.Value.P[i]) > 0.0001)
                    {
                        changed = true;
                        var s = State(pair.Value.Diameter);
                        SortedSet<string> values;
                        if (!s.changedFields.TryGetValue(fieldNames[i], out values)) s.changedFields[fieldNames[i]] = values = new SortedSet<string>(StringComparer.Ordinal);
                        values.Add(IsoBoltTables.N(prev.P[i]) + " -> " + IsoBoltTables.N(pair.Value.P[i]));
                    }
                }
                // The count in the copy from State cannot be raised in place, so the whole tuple
                // is written back with one more changed row.
                if (changed) { changes.Changed++; var s = State(pair.Value.Diameter); perSize[pair.Value.Diameter] = (s.added, s.removed, s.changedFields, s.changedRows + 1); }
                else changes.Unchanged++;
            }
            // Keys only the old export has are counted as removed.
            foreach (var pair in oldByKey.Where(p => !newByKey.ContainsKey(p.Key)))
            {
                changes.Removed++;
                State(pair.Value.Diameter).removed.Add(pair.Value.Length);
            }

            // One line per size, at most 60 lines in all.
            foreach (var size in perSize)
            {
                var parts = new List<string>();
                // Shows at most three distinct changes per field, then "...", and for bolts the
                // number of lengths that changed.
                if (size.Value.changedFields.Count > 0)
                    parts.Add(string.Join("; ", size.Value.changedFields.Select(f => f.Key + " " + string.Join(", ", f.Value.Take(3)) + (f.Value.Count > 3 ? " ..." : string.Empty)))
                        + (withLength ? string.Format(" ({0} length(s))", size.Value.changedRows) : string.Empty));
                if (size.Value.added.Count > 0) parts.Add(withLength ? "lengths added " + Lengths(size.Value.added) : "added");
                if (size.Value.removed.Count > 0) parts.Add(withLength ? "lengths removed " + Lengths(size.Value.removed) : "removed");
                // The cap counts every line already in the list, including the assembly line and
                // earlier passes, so later passes may get fewer lines.
                if (parts.Count > 0 && changes.Lines.Count < 60)
                    changes.Lines.Add(what + " M" + IsoBoltTables.N(size.Key) + ": " + string.Join("; ", parts) + ".");
            }
        }

        private static string Lengths(List<double> lengths)
        {
            var distinct = lengths.OrderBy(l => l).ToList();
            // More than eight lengths collapse to a range with a count, e.g. ten lengths from 30
            // to 120 show as the first, the last and 10.
            if (distinct.Count > 8) return string.Format("{0} to {1} ({2})", IsoBoltTables.N(distinct[0]), IsoBoltTables.N(distinct[distinct.Count - 1]), distinct.Count);
            return string.Join(", ", distinct.Select(IsoBoltTables.N));
        }

        /// <summary>
        /// Each array labels P[0] to P[5] in order, the label at index i naming the field P[i] in
        /// the change lines.
        /// </summary>
        private static readonly string[] BoltFields = new string[] { "head height k (p1)", "thread length b (p2)", "p3", "across flats s (p4)", "head diameter (p5)", "p6" };
        private static readonly string[] NutFields = new string[] { "height m (p1)", "p2", "diameter (p3)", "across flats s (p4)", "p5", "p6" };
        private static readonly string[] WasherFields = new string[] { "thickness h (p1)", "p2", "hole d1 (p3)", "outside d2 (p4)", "p5", "p6" };

        /// <summary>
        /// Returns null for a field the export does not have.
        /// </summary>
        private static string Get(Dictionary<string, string> fields, string key)
        {
            string value; return fields.TryGetValue(key, out value) ? value : null;
        }

        private static string Shown(string value)
        {
            return string.IsNullOrEmpty(value) ? "(empty)" : value;
        }
    }
}

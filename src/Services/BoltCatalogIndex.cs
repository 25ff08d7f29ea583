using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Tekla.Structures.Catalogs;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The open model's bolt catalog entries grouped by standard (case-insensitive), to check whether a bolt standard, its size
    /// and its length are backed by the catalog.
    /// </summary>
    internal sealed class BoltCatalogIndex
    {
        private readonly Dictionary<string, List<BoltCatalogEntry>> _byStandard = new Dictionary<string, List<BoltCatalogEntry>>(StringComparer.OrdinalIgnoreCase);

        public BoltCatalogIndex(IEnumerable<BoltCatalogEntry> entries)
        {
            foreach (var e in entries)
            {
                // Entries whose standard is blank after trimming are left out, so every bucket
                // holds at least one entry. The keys are trimmed but compared without regard to
                // case, so "m20" and "M20 " land in the same bucket.
                var key = (e.Standard ?? string.Empty).Trim();
                if (key.Length == 0)
                    continue;
                List<BoltCatalogEntry> bucket;
                if (!_byStandard.TryGetValue(key, out bucket))
                    _byStandard[key] = bucket = new List<BoltCatalogEntry>();
                bucket.Add(e);
            }
        }

        public int Standards => _byStandard.Count;

        public bool HasStandard(string standard) =>
            !string.IsNullOrWhiteSpace(standard) && _byStandard.ContainsKey(standard.Trim());

        /// <summary>The catalog's own spelling of the standard (trimmed); the name the input carried when it is not there.</summary>
        public string Spelling(string standard)
        {
            List<BoltCatalogEntry> bucket;
            // The first entry of the bucket gives the spelling, so with mixed-case duplicates the
            // catalog order decides which spelling wins.
            return _byStandard.TryGetValue(standard.Trim(), out bucket) && bucket.Count > 0
                ? bucket[0].Standard.Trim()
                : standard.Trim();
        }

        /// <summary>The sizes a catalog standard defines (empty for a standard it does not have).</summary>
        public IReadOnlyList<double> SizesOf(string standard)
        {
            List<BoltCatalogEntry> bucket;
            return _byStandard.TryGetValue(standard.Trim(), out bucket)
                ? bucket.Select(e => e.Size).Distinct().OrderBy(x => x).ToList()
                : new List<double>();
        }

        /// <summary>
        /// What would be wrong with a bolt the model carries or a plugin writes: its standard missing from the catalog, its size missing
        /// from that standard, or its length beyond the longest length of that size. null when the catalog backs it.
        /// </summary>
        public BoltCatalogProblem Check(string standard, double size, double? length)
        {
            var s = (standard ?? string.Empty).Trim();
            if (s.Length == 0)
                return null;
            List<BoltCatalogEntry> rows;
            // The problem keys use the upper-cased trimmed input, so spellings that differ only in
            // case fold to one key.
            if (!_byStandard.TryGetValue(s, out rows))
                return new BoltCatalogProblem("standard", s, size,
                    "standard '" + s + "' is not in this model's bolt catalog (not part of this environment)",
                    "boltStandard|" + s.ToUpperInvariant(),
                    "bolt groups of standard '" + s + "', which is not in this model's bolt catalog (not part of this environment)");
            // Sizes match within 0.1 here but within 0.01 in BoltCatalogCheck.Require, so a size
            // such as 20.05 passes this check and fails that one.
            var sizeRows = rows.Where(e => Math.Abs(e.Size - size) < 0.1).ToList();
            if (sizeRows.Count == 0)
                return new BoltCatalogProblem("size", rows[0].Standard.Trim(), size,
                    "size " + Fmt(size) + " is not in standard '" + rows[0].Standard.Trim() + "' (its sizes: " +
                    string.Join(", ", SizesOf(s).Select(Fmt)) + ")",
                    "boltSize|" + s.ToUpperInvariant() + "|" + Fmt(size),
                    "bolt groups of standard '" + rows[0].Standard.Trim() + "' with size " + Fmt(size) + ", which that standard does not have");
            var known = sizeRows.SelectMany(e => e.Lengths).Where(l => l > 0).ToList();
            // A length only counts as beyond the catalog when it exceeds the longest known length
            // by more than LengthTolerance (0.5): with a longest of 150, 150.4 passes and 150.6 is
            // reported. No length, a length of zero or less, or a size whose rows list no positive
            // lengths is never reported.
            if (length is double L && L > 0 && known.Count > 0 && L > known.Max() + LengthTolerance)
            {
                var max = known.Max();
                return new BoltCatalogProblem("length", rows[0].Standard.Trim(), size,
                    "length " + Fmt(L) + " is beyond the longest catalog length " + Fmt(max) + " of " + Fmt(size) + " in '" + rows[0].Standard.Trim() + "'",
                    "boltLength|" + s.ToUpperInvariant() + "|" + Fmt(size),
                    "bolt groups of " + Fmt(size) + " in '" + rows[0].Standard.Trim() + "' longer than the catalog's longest (" + Fmt(max) + " mm)");
            }
            return null;
        }

        internal const double LengthTolerance = 0.5;

        internal static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>One wording for the cases where the work cannot be done here: a name stands for a Tekla bolt standard the model's bolt catalog lacks.</summary>
    internal static class BoltStandardWording
    {
        public const string FromEnvironment =
            "Bolt standards come from the Tekla environment; MibeTia does not create them.";

        /// <summary>
        /// Environment folders whose assdb.db or screwdb.db holds the standard's name bounded by non-name characters (letters,
        /// digits, '-', '.', '_' count as name characters, so 'M20' is not inside 'M20-10'). Empty when none holds it, and empty when the
        /// folder cannot be read.
        /// </summary>
        public static IReadOnlyList<string> EnvironmentsHolding(string standard)
        {
            try
            {
                IReadOnlyList<string> holds;
                // Find keys its result by the trimmed name, so the lookup trims too; a standard
                // with surrounding spaces still finds its environments.
                return BoltEnvironmentScan.Find(BoltEnvironmentScan.EnvironmentsFolder(TeklaRuntimeDiagnostics.TeklaBinPath), new[] { standard })
                    .TryGetValue(standard.Trim(), out holds)
                    ? holds
                    : Array.Empty<string>();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>The "what to do" sentence, with the environments on this PC that define the standard when there are any.</summary>
        public static string WhatToDo(IReadOnlyList<string> environments)
        {
            // Only the first four environments are named.
            if (environments.Count == 0)
                return " Open the model in the environment that has it or ask your Tekla administrator to add it.";
            return " Environments on this PC that define it: " + string.Join(", ", environments.Take(4)) +
                   "; open the model in that environment or ask your Tekla administrator to add it.";
        }

        public static string NotPartOfEnvironment(string what, string standard) =>
            what + " '" + standard + "' is not part of this environment (not in this model's bolt catalog). " + FromEnvironment + WhatToDo(EnvironmentsHolding(standard));

        public static string Refusal(string name)
        {
            var n = (name ?? string.Empty).Trim();
            if (n.Length == 0)
                return "A bolt standard cannot be created or imported here. " + FromEnvironment +
                       " A bolt standard the model lacks is not part of this environment. Open the model in the environment that has it or ask your Tekla administrator to add it.";
            return "Bolt standard '" + n + "' cannot be created or imported here. " + FromEnvironment +
                   " '" + n + "' is not part of this environment if the model's bolt catalog lacks it (obdedor_get_bolt_catalog lists what it has)." + WhatToDo(EnvironmentsHolding(n));
        }
    }

    /// <summary>
    /// The hints a report carries when bolt groups use standards that are not in the model's bolt catalog, or lengths beyond the catalog's longest.
    /// </summary>
    internal static class BoltCatalogHint
    {
        public static string Note(
            IReadOnlyDictionary<string, int> groupsPerMissingStandard,
            IReadOnlyDictionary<string, IReadOnlyList<string>> environments)
        {
            if (groupsPerMissingStandard.Count == 0)
                return null;
            // Standards are ranked by group count, highest first, with ties ordered by name, so
            // the listed eight and the four checked for environments are the most used ones.
            var ranked = groupsPerMissingStandard.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
            var sb = new StringBuilder();
            sb.Append(ranked.Count.ToString(CultureInfo.InvariantCulture))
              .Append(" bolt standard(s) used by the model are not in the open environment's bolt catalog: ");
            sb.Append(string.Join(", ", ranked.Take(8).Select(kv => kv.Key + " (" + kv.Value.ToString("N0", CultureInfo.InvariantCulture) + " group(s))")));
            if (ranked.Count > 8)
                sb.Append(", and ").Append((ranked.Count - 8).ToString(CultureInfo.InvariantCulture)).Append(" more");
            sb.Append('.');
            if (ranked.Count >= 2)
                sb.Append(" Two or more missing standards usually mean the model was made in another environment (for example a European one) and is open in one that lacks them: open it with that environment, or copy that environment's assdb.db and screwdb.db (its profil folder) into the model folder; then the bolts show.");
            else
                sb.Append(" If the model came from another environment, open it with that one, or copy its assdb.db and screwdb.db (profil folder) into the model folder; then the bolts show.");
            sb.Append(' ').Append(BoltStandardWording.FromEnvironment)
              .Append(" Ask your Tekla administrator to add the missing ones, or open the model in the environment that has them.");
            if (environments != null)
            {
                var held = ranked.Take(4).Where(kv => environments.TryGetValue(kv.Key, out var e) && e.Count > 0)
                    .Select(kv => kv.Key + ": " + string.Join(", ", environments[kv.Key].Take(4))).ToList();
                if (held.Count > 0)
                    sb.Append(" Environments on this PC that define them: ").Append(string.Join("; ", held)).Append('.');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The note for groups whose LENGTH property is beyond the longest catalog length of their size. A note, never a finding.
        /// </summary>
        public static string LengthNote(IReadOnlyDictionary<string, int> counts)
        {
            // Only counters keyed "lenBeyond|..." are read; the rest of the key after that prefix
            // is shown, with each space turned into " M".
            var rows = counts.Where(kv => kv.Key.StartsWith("lenBeyond|", StringComparison.Ordinal))
                .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
            if (rows.Count == 0)
                return null;
            var total = rows.Sum(kv => kv.Value);
            const string Pfx = "lenBeyond|";
            return "NOTE (not a finding): " + total.ToString(CultureInfo.InvariantCulture)
                + " bolt group(s) report a LENGTH beyond the catalog's longest for their size (" + string.Join(", ", rows.Take(6)
                    .Select(kv => kv.Key.Substring(Pfx.Length).Replace(" ", " M") + " x " + kv.Value.ToString(CultureInfo.InvariantCulture)))
                + (rows.Count > 6 ? ", ..." : string.Empty)
                + "). LENGTH is read with the group's report property, which may be a span or gross length rather than the bolt length; this stays a note until a live check confirms it.";
        }

        /// <summary>
        /// The note for the histogram's 'standardNotInCatalog' case, with the environments that define the missing standards.
        /// </summary>
        public static string HistogramNote(IReadOnlyCollection<string> missingStandards, IReadOnlyDictionary<string, IReadOnlyList<string>> environments)
        {
            var shown = string.Join(", ", missingStandards.Take(6));
            var text = $"inCatalog=false: {missingStandards.Count} standard(s) ({shown}) are not in the open environment's bolt catalog, so Tekla shows no bolts " +
                "for those groups. " + (missingStandards.Count >= 2
                    ? "The model was probably made in another environment (for example a European one): open it with that environment, or copy that environment's assdb.db and screwdb.db (profil folder) into the model folder."
                    : "If the model came from another environment, open it with that one, or copy its assdb.db and screwdb.db (profil folder) into the model folder.");
            text += " " + BoltStandardWording.FromEnvironment;
            if (environments != null)
            {
                var held = missingStandards.Take(4).Where(s => environments.TryGetValue(s, out var e) && e.Count > 0)
                    .Select(s => s + ": " + string.Join(", ", environments[s].Take(4))).ToList();
                if (held.Count > 0)
                    text += " Environments on this PC that define them: " + string.Join("; ", held) + ".";
            }
            return text;
        }
    }

    /// <summary>
    /// Which installed Tekla environments hold a bolt standard, by reading the raw bytes of their assdb.db and screwdb.db files
    /// (in each environment's profil folder and in the profil folders of its subfolders) as Latin-1 text, with no Tekla API.
    /// Best-effort: a locked, changing or unreadable file, a missing Environments folder or a blown time budget is skipped, never thrown.
    /// </summary>
    internal static class BoltEnvironmentScan
    {
        /// <summary>The Environments folder beside the Tekla bin folder, or null when it is not there.</summary>
        public static string EnvironmentsFolder(string teklaBinPath)
        {
            if (string.IsNullOrWhiteSpace(teklaBinPath))
                return null;
            try
            {
                // Trailing separators are trimmed first so that GetDirectoryName returns the
                // parent of the bin folder, not the bin folder itself. For example,
                // ...\Tekla\2xxx\bin\ becomes ...\Tekla\2xxx, and Environments is looked for
                // there.
                var version = Path.GetDirectoryName(teklaBinPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                var folder = version == null ? null : Path.Combine(version, "Environments");
                return folder != null && Directory.Exists(folder) ? folder : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The environments whose files hold each standard: standard name > the environments that hold the name bounded by non-name
        /// characters, in ascending name order. Standards no environment holds are left out. The file contents are cached per folder.
        /// </summary>
        public static Dictionary<string, IReadOnlyList<string>> Find(string environmentsFolder, IEnumerable<string> standards)
        {
            var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(environmentsFolder))
                return result;
            List<(string Environment, string Text)> files;
            try
            {
                files = Load(environmentsFolder);
            }
            catch (Exception)
            {
                return result;
            }
            // Names shorter than MinStandardLength (3) are not searched, because a token that
            // short would match unrelated bytes across the databases. Duplicates that differ only
            // in case are searched once.
            var wanted = standards.Select(s => s.Trim()).Where(s => s.Length >= MinStandardLength).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var standard in wanted)
            {
                var holds = files.Where(f => ContainsToken(f.Text, standard)).Select(f => f.Environment).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                if (holds.Count > 0)
                    result[standard] = holds;
            }
            return result;
        }

        internal static bool ContainsToken(string text, string name)
        {
            if (name.Length == 0)
                return false;
            // Each search restarts one character after the previous hit rather than after its end,
            // so overlapping occurrences are tried too; the first hit bounded by non-name
            // characters on both sides wins.
            for (var i = text.IndexOf(name, StringComparison.Ordinal); i >= 0; i = text.IndexOf(name, i + 1, StringComparison.Ordinal))
            {
                // A match at the start or end of the text counts as bounded: 'M20' is found in
                // "M20;x" and in a text that is just "M20", but not in "M20-10" or "XM20".
                var beforeOk = i == 0 || !IsNameChar(text[i - 1]);
                var end = i + name.Length;
                var afterOk = end >= text.Length || !IsNameChar(text[end]);
                if (beforeOk && afterOk)
                    return true;
            }
            return false;
        }

        private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_';

        /// <summary>IO or access trouble (lock, delete, permissions), which the scan skips silently.</summary>
        private static bool IsFileProblem(Exception ex) =>
            ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException;

        private static List<(string Environment, string Text)> Load(string folder)
        {
            // One lock covers both the cache lookup and the whole disk scan, so concurrent callers
            // wait up to the read budget instead of scanning the same folder twice.
            lock (Gate)
            {
                // A cached read is reused for CacheMinutes (10) after it was taken, so an
                // environment edited during that window is only seen after the entry expires.
                if (Cache.TryGetValue(folder, out var hit) && (DateTime.UtcNow - hit.Loaded).TotalMinutes < CacheMinutes)
                    return hit.Files;
                var files = new List<(string, string)>();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Code page 28591 is Latin-1, which maps every byte to one char. Binary database
                // bytes therefore decode without loss or substitution, and the ASCII standard
                // names stay searchable.
                var latin1 = Encoding.GetEncoding(28591);
                try
                {
                    foreach (var envDir in Directory.EnumerateDirectories(folder))
                    {
                        var name = Path.GetFileName(envDir);
                        // Each environment's own profil folder is scanned, and so is the profil
                        // folder of every direct subfolder. Folders that do not exist are dropped
                        // later by the FileInfo.Exists check.
                        var roots = new List<string> { Path.Combine(envDir, "profil") };
                        try
                        {
                            foreach (var update in Directory.EnumerateDirectories(envDir))
                                roots.Add(Path.Combine(update, "profil"));
                        }
                        catch (Exception ex) when (IsFileProblem(ex))
                        {
                            /* keep the environment's own profil folder */
                        }
                        foreach (var root in roots)
                        {
                            foreach (var file in new[] { "assdb.db", "screwdb.db" })
                            {
                                // The time budget is checked before each file. When it runs out,
                                // the partial list is cached like a full one, so the following ten
                                // minutes of lookups see only the environments read before the
                                // cutoff.
                                if (sw.Elapsed > ReadBudget)
                                {
                                    Cache[folder] = (DateTime.UtcNow, files);
                                    return files;
                                }
                                var path = Path.Combine(root, file);
                                try
                                {
                                    var info = new FileInfo(path);
                                    if (!info.Exists)
                                        continue;
                                    var length = info.Length;
                                    // Empty files and files over MaxFileBytes (20 MiB) are skipped
                                    // rather than loaded whole into memory.
                                    if (length <= 0 || length > MaxFileBytes)
                                        continue;
                                    files.Add((name, latin1.GetString(File.ReadAllBytes(path))));
                                }
                                catch (Exception ex) when (IsFileProblem(ex))
                                {
                                    /* locked, changing or gone: skip silently */
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) when (IsFileProblem(ex))
                {
                    /* the Environments folder vanished or lost its rights mid-enumeration: keep what was read */
                }
                Cache[folder] = (DateTime.UtcNow, files);
                return files;
            }
        }

        public static readonly TimeSpan ReadBudget = TimeSpan.FromSeconds(2);
        public const double CacheMinutes = 10;
        private const long MaxFileBytes = 20L * 1024 * 1024;
        private const int MinStandardLength = 3;
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, (DateTime Loaded, List<(string, string)> Files)> Cache =
            new Dictionary<string, (DateTime, List<(string, string)>)>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the open model's bolt catalog through the Tekla catalog API and checks caller-supplied standards and sizes against it,
    /// naming the closest catalog standards when one is missing.
    /// </summary>
    internal static class BoltCatalogCheck
    {
        public static (Dictionary<string, (string Spelling, List<double> Sizes)> Entries, string ReadError) Read()
        {
            try
            {
                var entries = new Dictionary<string, (string, List<double>)>(StringComparer.OrdinalIgnoreCase);
                var iterator = new CatalogHandler().GetBoltItems();
                while (iterator.MoveNext())
                {
                    var bolt = iterator.Current;
                    // Only rows of type BOLT_STANDARD with a non-blank standard are kept; a size
                    // can appear more than once in a list, and duplicates are removed only when
                    // the sizes are shown.
                    if (bolt == null || bolt.Type != BoltItem.BoltItemTypeEnum.BOLT_STANDARD || string.IsNullOrWhiteSpace(bolt.Standard))
                        continue;
                    var name = bolt.Standard.Trim();
                    if (!entries.TryGetValue(name, out var entry))
                        entries[name] = entry = (name, new List<double>());
                    entry.Item2.Add(bolt.Size);
                }
                // An empty catalog is reported as a read error, so Require treats it like an
                // unreadable catalog and lets the name through.
                return entries.Count == 0
                    ? (null, "the catalog returned no bolt entries")
                    : (entries, null);
            }
            catch (Exception ex)
            {
                return (null, "reading it failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Validates a caller-supplied standard name against the open model's bolt catalog. Returns the catalog's spelling of the standard,
        /// or the name unchanged when the catalog cannot be read. Throws ModelEditValidationException with the closest catalog names when the
        /// standard is missing, and with the standard's sizes when a given size is not among them.
        /// </summary>
        public static string Require(string standard, double? size, string what = "boltStandard")
        {
            var entries = Read().Entries;
            // When the catalog cannot be read or has no entries, the name passes through unchecked
            // instead of blocking the edit.
            if (entries == null)
                return standard;
            // On a miss, TryGetValue leaves the tuple at its default, whose Spelling is null; that
            // null is how a missing standard is detected.
            entries.TryGetValue(standard.Trim(), out var entry);
            if (entry.Spelling == null)
            {
                throw new ModelEditValidationException(BoltStandardWording.NotPartOfEnvironment(what, standard) +
                    " Tekla would insert the group with a made-up length. " +
                    "Closest standards: " + string.Join(", ", Closest(entries.Keys, standard)) + ". obdedor_get_bolt_catalog lists them all with their sizes.");
            }
            if (size is double s && !entry.Sizes.Any(x => Math.Abs(x - s) < 0.01))
            {
                throw new ModelEditValidationException(
                    "Bolt size " + Fmt(s) + " is not in standard '" + entry.Spelling + "'. Its sizes: " +
                    string.Join(", ", entry.Sizes.Distinct().OrderBy(x => x).Select(Fmt)) + ".");
            }
            return entry.Spelling;
        }

        /// <summary>Prefix matches first, then names containing the wanted one, then name-likeness.</summary>
        internal static IReadOnlyList<string> Closest(IEnumerable<string> standards, string wanted)
        {
            var w = wanted.Trim();
            var all = standards.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            var pick = all.Where(x => x.StartsWith(w, StringComparison.OrdinalIgnoreCase)).Concat(
                all.Where(x => !x.StartsWith(w, StringComparison.OrdinalIgnoreCase) && x.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // Name-likeness ordering applies only when no standard starts with or contains the
            // wanted name; within it, ties go to the longer shared prefix and then to alphabetical
            // order.
            if (pick.Count == 0)
                pick = all.OrderBy(x => SelectionFilterOperations.LevenshteinDistance(x, w))
                    .ThenByDescending(x => CommonPrefix(x, w)).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            return pick.Take(8).ToList();
        }

        private static int CommonPrefix(string a, string b)
        {
            var n = 0;
            while (n < a.Length && n < b.Length && char.ToUpperInvariant(a[n]) == char.ToUpperInvariant(b[n]))
                n++;
            return n;
        }

        private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

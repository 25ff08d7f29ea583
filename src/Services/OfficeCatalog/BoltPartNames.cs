using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    // What the bolt import would write next to the standard itself, and what is already there.
    //
    // The import writes items type 101 (nut) and 201 (washer), keyed by their name. Before those
    // rows are written the caller has to know which of that name the catalog already holds, as
    // another kind of item or as the same standard with other numbers.
    public static class BoltPartNames
    {
        /// <summary>
        /// Values closer than this count as the same when an import row is matched against a
        /// catalog row.
        /// </summary>
        public const double Tolerance = 0.01;

        // What a write would put in the catalog: 101 (nut) and 201 (washer) rows, distinct by name.
        public static List<string> Written(string bassText)
        {
            return BassText.Parse(bassText).Rows
                .Where(r => r.Type == 101 || r.Type == 201)
                .Select(r => r.Din).Where(d => d.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        }

        // The names a write would put in the catalog that it would change, and says so for.
        // 101 and 201 only, distinct by name.
        public static List<BoltPartConflict> Conflicts(string bassText, IReadOnlyList<BassRow> existing)
        {
            var conflicts = new List<BoltPartConflict>();
            var bolt = BassText.Parse(bassText);
            var named = bolt.Rows.Where(r => (r.Type == 101 || r.Type == 201) && r.Din.Length > 0).ToList();
            // Grouped by ordinal name, so names differing only in case are separate items here.
            foreach (var group in named.GroupBy(r => r.Din, StringComparer.Ordinal))
            {
                // The kind is taken from the first row; a name the export uses for both a nut and
                // a washer is reported as that first kind.
                int type = group.First().Type;
                string kind = type == 101 ? "nut" : "washer";
                var there = existing.Where(e => string.Equals(e.Din, group.Key, StringComparison.Ordinal)).ToList();
                if (there.Count == 0) continue;                                   // new to the catalog: overwrites nothing

                // A name held as another type is reported once, without comparing values, since
                // the write would replace an item of a different kind.
                if (there.Any(e => e.Type != type))
                {
                    conflicts.Add(new BoltPartConflict(group.Key, kind, "the bolt catalog already has " + group.Key + " as another kind of item"));
                    continue;
                }

                // A row counts as changed when no catalog row of that name has its diameter and
                // all six parameters within Tolerance; each changed size is listed once, e.g.
                // "M20".
                var changed = group.Where(r => !there.Any(e => Same(e, r)))
                    .Select(r => "M" + IsoBoltTables.N(r.Diameter)).Distinct().ToList();
                if (changed.Count == 0) continue;                                 // the same values the catalog holds already

                var sizes = there.Select(e => e.Diameter).Distinct().Count();
                // At most eight changed sizes are named; the count shows how many sizes the
                // catalog holds under that name.
                conflicts.Add(new BoltPartConflict(group.Key, kind,
                    "the bolt catalog already has the " + kind + " standard " + group.Key + " with other values or without " + string.Join(", ", changed.Take(8))
                    + "; " + string.Format("the import would overwrite it for every bolt standard that uses it ({0} size(s) there)", sizes)));
            }
            return conflicts;
        }

        private static bool Same(BassRow a, BassRow b)
        {
            if (Math.Abs(a.Diameter - b.Diameter) > Tolerance) return false;
            // Only diameter and the six parameters are compared; length and other fields play no
            // part.
            for (int i = 0; i < 6; i++) if (Math.Abs(a.P[i] - b.P[i]) > Tolerance) return false;
            return true;
        }

        // Remembers what this model's import wrote, per name, so a later one that agrees is no
        // conflict; a second call with changed values replaces what the first recorded for the
        // same name.
        private static readonly object SessionGate = new object();
        private static readonly Dictionary<string, List<BassRow>> SessionRows = new Dictionary<string, List<BassRow>>(StringComparer.OrdinalIgnoreCase);

        public static void NoteImported(string modelPath, string bassText)
        {
            List<BassRow> written;
            // An export that cannot be parsed records nothing, and the previous record for this
            // model stays as it was.
            try { written = BassText.Parse(bassText).Rows.Where(r => r.Type == 101 || r.Type == 201).ToList(); }
            catch (ArgumentException) { return; }

            lock (SessionGate)
            {
                List<BassRow> had;
                // Keyed by model path ignoring case, so two spellings of one folder share a
                // record.
                if (!SessionRows.TryGetValue(modelPath, out had)) SessionRows[modelPath] = had = new List<BassRow>();
                var names = new HashSet<string>(written.Select(r => r.Din), StringComparer.Ordinal);
                // Rows are replaced by name as a whole, so sizes the new write leaves out are
                // dropped for that name too.
                had.RemoveAll(r => names.Contains(r.Din));
                had.AddRange(written);
            }
        }

        // The catalog as this model has it: the file, then what its import has written since.
        public static List<BassRow> Merge(string modelPath, IReadOnlyList<BassRow> fileRows)
        {
            lock (SessionGate)
            {
                List<BassRow> had;
                // With nothing recorded for the model the file rows come back as a copy.
                if (!SessionRows.TryGetValue(modelPath, out had) || had.Count == 0) return fileRows.ToList();
                var names = new HashSet<string>(had.Select(r => r.Din), StringComparer.Ordinal);
                // A recorded name hides every file row of that name, including sizes the session
                // write did not hold.
                return fileRows.Where(r => !names.Contains(r.Din)).Concat(had).ToList();
            }
        }

        // The bolt catalog for this model: the first screwdb.db in the model's own folder, then
        // in the search folders.
        public static string CatalogFile(string modelPath, IEnumerable<string> searchFolders)
        {
            return CandidateFiles(modelPath, searchFolders).FirstOrDefault();
        }

        // Every screwdb.db in the model folder and the search folders, in the order they are tried.
        public static List<string> CandidateFiles(string modelPath, IEnumerable<string> searchFolders)
        {
            var files = new List<string>();
            // Each search setting may hold several folders separated by ';'; a null setting adds
            // nothing.
            var folders = new[] { modelPath }.Concat(searchFolders.SelectMany(f => (f ?? string.Empty).Split(';')));
            foreach (var folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                try
                {
                    string file = Path.Combine(folder.Trim(), "screwdb.db");
                    // The same file reached through two settings is listed once, at its first
                    // place.
                    if (File.Exists(file) && !files.Contains(file, StringComparer.OrdinalIgnoreCase)) files.Add(file);
                }
                catch (ArgumentException) { }                                   // a folder setting with characters the file system refuses
            }
            return files;
        }

        // Reads the first candidate file. `notRead` keeps the reason `EnvironmentBolts.TryRead`
        // gave when that file could not be read.
        public static List<BassRow> ReadCatalog(string modelPath, IEnumerable<string> searchFolders, out string file, out List<string> notRead)
        {
            file = null;
            notRead = new List<string>();
            // Only the first candidate is read; if it fails, no later file is tried.
            string path = CandidateFiles(modelPath, searchFolders).FirstOrDefault();
            if (path == null) return null;
            List<BassRow> rows;
            string reason;
            if (EnvironmentBolts.TryRead(path, out rows, out reason)) { file = path; return rows; }
            notRead.Add(reason ?? (path + " could not be read."));
            return null;
        }

        public static string NotReadText(IReadOnlyList<string> notRead, string fileRead)
        {
            // The text starts with the recorded reason, so its wording has to end as a sentence.
            if (notRead.Count > 0) return string.Join(" ", notRead) + " Tekla reads that file before any screwdb.db in a later folder of XS_PROJECT, XS_FIRM or XS_SYSTEM, so a later one is not compared instead";
            if (fileRead == null) return "no screwdb.db in the model folder, XS_PROJECT, XS_FIRM or XS_SYSTEM";
            return fileRead + " was read but holds no bolt items";
        }
    }
}

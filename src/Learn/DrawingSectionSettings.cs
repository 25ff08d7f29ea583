using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    // Which section settings belong to a type of drawing: reported for
    // confirmation, never set. The model's own drawings are asked
    // first, then the usual settings of a fresh distribution. Every
    // candidate is reported with why it is one.
    public static class DrawingSectionSettings
    {
        // The section marker's code, for every drawing type.
        public const string SectionCode = "7";

        // How many files of each type are read at most.
        public const int MaxFilesPerType = 40;

        public const int DrawingFileLookupMs = 2000;

        // The usual section settings of a fresh distribution: named
        // only after what the model itself shows.
        public static string DefaultFor(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case "ad": return "a_section";
                case "wd": return "w_section";
                case "cud": return "c_section";
                default: return null;
            }
        }

        // What a drawings file's own metadata says the section settings
        // are. A file that does not name them says nothing about this.
        public static string SectionSettingsOf(string drawingViews)
        {
            if (string.IsNullOrWhiteSpace(drawingViews))
            {
                return null;
            }
            // The whole value may come wrapped in quotes. A final group with fewer than four
            // fields is ignored.
            string[] p = drawingViews.Trim().Trim('"').Split(',');
            // code, value, list name, settings name; section being 7.
            for (int i = 0; i + 3 < p.Length; i += 4)
            {
                if (p[i].Trim() == SectionCode)
                {
                    string settings = p[i + 3].Trim();
                    // A section entry whose settings name is empty counts as naming none, and no
                    // later entry is looked at.
                    return settings.Length > 0 ? settings : null;
                }
            }
            return null;
        }

        // One settings name and the reason it is named.
        public sealed record Candidate(string Name, string Source);

        // The candidates in preference order: the standard file first,
        // then the model's own drawings, then the distribution's usual
        // settings last.
        public static List<Candidate> Rank(IReadOnlyList<(string File, string Extension, string Metadata)> files, string extension)
        {
            string ext = extension.ToLowerInvariant();
            List<(string File, string Named)> own = files
                .Where(f => string.Equals(f.Extension, ext, StringComparison.OrdinalIgnoreCase))
                .Select(f => (f.File, Named: SectionSettingsOf(f.Metadata)))
                .Where(f => f.Named != null)
                .ToList();

            var list = new List<Candidate>();
            void add(string name, string source)
            {
                // Names are kept unique ignoring case, so the first source to add a name is the
                // one reported.
                if (!list.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(new Candidate(name, source));
                }
            }

            // The standard file is what a new drawing of this extension
            // takes.
            foreach (var standard in own.Where(f => string.Equals(f.File, "standard", StringComparison.OrdinalIgnoreCase)))
            {
                // Where a model has more than one standard file of this extension, each of them is
                // added in turn.
                add(standard.Named, "named for sections by standard." + ext);
            }

            // Which settings the model's own drawings use, most of
            // them first, ties by name.
            foreach (var group in own.GroupBy(f => f.Named, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The alphabetically first file is the example given in the reason; the name's
                // spelling comes from the group's first member.
                string nameHere = group.Select(f => f.File).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
                int occurs = group.Count();
                add(group.First().Named,
                    occurs == 1
                        ? "named for sections by " + nameHere + "." + ext
                        : string.Format("named for sections by {0} .{1} files ({2} and others)", occurs, ext, nameHere));
            }

            string fresh = DefaultFor(ext);
            if (fresh != null)
            {
                add(fresh, "the usual section settings of ." + ext + " drawings");
            }
            return list;
        }

        // The ones named in the drawing's own file first; the ranking
        // after them.
        public static List<Candidate> Order(IReadOnlyList<Candidate> ranked, IReadOnlyCollection<string> seenInDrawing)
        {
            if (seenInDrawing == null || seenInDrawing.Count == 0)
            {
                return ranked.ToList();
            }
            // Candidates the drawing names keep their ranked order among themselves, and so do the
            // rest.
            return ranked.Where(c => seenInDrawing.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
                .Select(c => c with { Source = "named in this drawing's own file; " + c.Source })
                .Concat(ranked.Where(c => !seenInDrawing.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
                .ToList();
        }

        // Read from this model's own drawings settings files, per
        // extension.
        public static Dictionary<string, List<Candidate>> Read(IReadOnlyList<(string Folder, string Source)> folders)
        {
            var rows = new List<(string File, string Extension, string Metadata)>();
            try
            {
                foreach (var group in DrawingSettingsDetails.Scan(folders, null)
                    .Where(f => Extensions.Contains(f.Extension))
                    .GroupBy(f => f.Extension))
                {
                    // Scan order decides which 40 files of each extension are read.
                    foreach (DrawingSettingsDetails.FoundFile found in group.Take(MaxFilesPerType))
                    {
                        try
                        {
                            // A file this large is not read.
                            if (new System.IO.FileInfo(found.Path).Length > 4 * 1024 * 1024)
                            {
                                continue;
                            }
                            var keys = DrawingSettingsFiles.Keys(System.IO.File.ReadAllBytes(found.Path));
                            rows.Add((found.Name, found.Extension, DrawingSettingsFiles.Text(keys, "dv.aDrawingViews")));
                        }
                        catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex)) { }
                    }
                }
            }
            catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex)) { }

            // Every known extension gets an entry, even one with no candidates at all.
            return Extensions.ToDictionary(e => e, e => Rank(rows, e), StringComparer.OrdinalIgnoreCase);
        }

        // The file of one drawing among its model's drawings files,
        // found from its own metadata. Null when none says so. Bounded
        // in time, because a model's folder runs to thousands of them.
        public static string DrawingFileOf(string modelFolder, string drawingGuid, int budgetMs = 2000)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(modelFolder) || string.IsNullOrWhiteSpace(drawingGuid))
                {
                    return null;
                }
                string folder = System.IO.Path.Combine(modelFolder, "drawings");
                if (!System.IO.Directory.Exists(folder))
                {
                    return null;
                }
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Where several files name the drawing, the most
                // recently written one is taken.
                string answer = null;
                var at = System.DateTime.MinValue;
                foreach (string meta in System.IO.Directory.EnumerateFiles(folder, "*.dg.metadata"))
                {
                    // The budget is checked only between files, so a single slow read can overrun
                    // it. When it runs out, the best match found so far is returned.
                    if (clock.ElapsedMilliseconds > budgetMs)
                    {
                        break;
                    }
                    string text;
                    try
                    {
                        // Windows-1252 decoding cannot fail on any byte, so any content reads
                        // through as text.
                        text = System.IO.File.ReadAllText(meta, System.Text.Encoding.GetEncoding(1252));
                    }
                    catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex)) { continue; }
                    // A quick text search first; the answer still has to
                    // be the file's own DrawingGuid.
                    if (text.IndexOf(drawingGuid, StringComparison.OrdinalIgnoreCase) < 0
                        || !IsDrawingGuidOf(text, drawingGuid))
                    {
                        continue;
                    }
                    string file = meta.Substring(0, meta.Length - ".metadata".Length);
                    DateTime written = System.IO.File.Exists(file) ? System.IO.File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
                    // With >=, the later of two files with the same write time wins; a missing
                    // drawing file counts as the oldest.
                    if (answer == null || written >= at)
                    {
                        answer = file;
                        at = written;
                    }
                }
                // A chosen file may have been deleted during the scan, so it is checked once more.
                return answer != null && System.IO.File.Exists(answer) ? answer : null;
            }
            catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex)) { return null; }
        }

        // Whether the metadata's DrawingGuid element is the given guid.
        public static bool IsDrawingGuidOf(string metadata, string guid)
        {
            int open = metadata.IndexOf("<DrawingGuid>", StringComparison.OrdinalIgnoreCase);
            int shut = open < 0 ? -1 : metadata.IndexOf("</DrawingGuid>", open, StringComparison.OrdinalIgnoreCase);
            // 13 is the length of "<DrawingGuid>". Searching for the closing tag from the opening
            // one keeps a stray earlier closing tag from matching.
            return shut > open && string.Equals(
                metadata.Substring(open + 13, shut - open - 13).Trim(), guid.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The extensions read and ranked. Only ad, wd and cud have a usual default.
        /// </summary>
        public static readonly string[] Extensions = { "ad", "wd", "cud", "gd", "md" };
    }
}

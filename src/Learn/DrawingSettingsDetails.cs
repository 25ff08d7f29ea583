using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// What a named drawing settings file actually contains (TASK164).
    /// DrawingSettingsFiles reads the model's own save (Tekla has no API for it); the settings folders
    /// hold the same ones as plain .ad/.wd/.gd/.cud/.md/.vi files, which this reads directly.
    /// Keys:  description, dd.in_file, dl.layout, dl.width, dl.height, dl.view_scales, dl.cut_scales,
    ///        dl.size_searching_mode (0 loose / 1 fit), dl.autoscale,
    ///        dv.aDrawingViews, dv.main_scale, dv.cre_front_view, dv.cre_back_view, dv.cre_top_view,
    ///        dv.cre_bottom_view, dv.cre_cuts, dv.cre_end_views, dv.Create3dView, dv.CreateDetailViews,
    ///        dwel.create, dwel.in_file, dwel.min_filter, dwel.in_all_views, DrawingWeld.Create,
    ///        dpm.create, dpm.in_file, view_scale, cut_min_dist, vwel.Weld.
    /// A '.vi' is one saved view, described by its own small set of keys; a key ending in '_en' is a dialog enable state.
    /// </summary>
    public static class DrawingSettingsDetails
    {
        /// <summary>How many files one whole-library describe reads at most (the rest are counted, and its notes say how to narrow).</summary>
        public const int MaxDetails = 40;

        /// <summary>How many differences one compare send back at most.</summary>
        public const int MaxDifferences = 150;

        /// <summary>How many settings files one compare lays side by side at least and at most.</summary>
        public const int MinCompare = 2;
        public const int MaxCompare = 6;

        /// <summary>How much of one value reaches the reply (the .ad label string is the only real one).</summary>
        private const int MaxValueChars = 100;

        /// <summary>One settings file larger than this is never parsed (the real ones are a few kilobytes).</summary>
        private const long MaxFileBytes = 4L * 1024 * 1024;

        /// <summary>The drawing types one named settings file can be saved for, by file extension.</summary>
        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ad"] = "assembly", ["wd"] = "part", ["gd"] = "GA", ["cud"] = "castUnit", ["md"] = "multi", ["vi"] = "view"
        };

        /// <summary>The scopes a settings file can come from, narrowest first.</summary>
        private static readonly string[] ScopeOrder = { "model", "project", "firm", "system" };

        /// <summary>The view codes of a settings file's own view list (dv.aDrawingViews), with the name each view gets when the list leaves it empty.</summary>
        private static readonly (string Code, string Meaning)[] ViewCodes =
        {
            ("1", "Front view"), ("2", "Top view"), ("3", "Back view"), ("4", "Bottom view"),
            ("5", "End views"), ("7", "Sections"), ("16", "3D view")
        };

        /// <summary>How each view creation setting spells for the reader (0 off, 1 automatic, 2 on).</summary>
        private static readonly (string Key, string Name)[] CreationKeys =
        {
            ("dv.cre_front_view", "front"), ("dv.cre_top_view", "top"), ("dv.cre_back_view", "back"),
            ("dv.cre_bottom_view", "bottom"), ("dv.cre_cuts", "sections"), ("dv.cre_end_views", "endViews"),
            ("dv.Create3dView", "3D"), ("dv.CreateDetailViews", "details")
        };

        public sealed record FoundFile(string Path, string Name, string Extension, string Scope);

        /// <summary>Checks the names to compare (2..6, no '\\' '/' ':' and spares) and drops the repeats; what sits on disk is Resolve's part.</summary>
        public static List<string> ValidateCompareNames(IReadOnlyList<string> names)
        {
            if (names == null || names.Count < MinCompare || names.Count > MaxCompare)
                throw new ArgumentException($"compare takes {MinCompare} to {MaxCompare} settings names, for example [\"standard\", \"column\", \"beam\"]. Nothing was read.");
            var resolved = new List<string>();
            foreach (var raw in names)
            {
                var name = (raw ?? string.Empty).Trim();
                // Names are limited to 80 characters. Any path or wildcard character is refused,
                // so a name cannot reach outside the scanned folders.
                if (name.Length == 0 || name.Length > 80 || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                    throw new ArgumentException("'" + raw + "' is not a settings name: give the name as the dialog lists it, without a folder (write beam.ad when beam exists for more than one drawing type). Nothing was read.");
                if (!resolved.Contains(name, StringComparer.OrdinalIgnoreCase)) resolved.Add(name);
            }
            // Duplicates are dropped ignoring case, so ["Beam", "beam"] leaves one name and is
            // refused here.
            if (resolved.Count < MinCompare) throw new ArgumentException("compare needs at least two different names. Nothing was read.");
            return resolved;
        }

        /// <summary>
        /// Every settings file matching the filter, narrowest scope first
        /// (model, project, firm, system), each folder once. The match works whatever the letter
        /// case, because one settings name exists in every drawing type while the folders keep the
        /// save's own case (Standard.ad next to standard.wd). An unreadable folder is skipped: the
        /// drawings still draw.
        /// </summary>
        public static List<FoundFile> Scan(IEnumerable<(string Folder, string Scope)> folders, string nameContains = null)
        {
            var found = new List<FoundFile>();
            var doneFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (folder, scope) in folders)
            {
                // Folders are compared after trimming and ignoring case, so the same folder given
                // for two scopes is read only once, under the first scope listed. The folder order
                // passed in therefore decides which scope a shared folder reports.
                if (string.IsNullOrWhiteSpace(folder) || !doneFolders.Add(folder.Trim()) || !Directory.Exists(folder.Trim()))
                    continue;
                string[] paths;
                try { paths = Directory.GetFiles(folder.Trim()); }
                catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex)) { continue; }
                foreach (var path in paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    var extension = Path.GetExtension(path).TrimStart('.');
                    var name = Path.GetFileNameWithoutExtension(path);
                    if (!Kinds.ContainsKey(extension) || name.Length == 0) continue;
                    if (!string.IsNullOrWhiteSpace(nameContains) && name.IndexOf(nameContains.Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;
                    found.Add(new FoundFile(path, name, extension.ToLowerInvariant(), scope));
                }
            }
            // Files come out grouped by scope from model to system, then by name, then by
            // extension. An unknown scope sorts after system, because ScopeRank gives it
            // ScopeOrder.Length. Take(MaxDetails) in Build relies on this order to keep the
            // narrowest scopes.
            return found.OrderBy(f => ScopeRank(f.Scope)).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Extension, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The description rows for what the settings folders hold (no names asks for every file
        /// there: MaxDetails of them), plus — over two to six names — how they differ.
        /// </summary>
        public static DrawingSettingsDetailsResult Build(IReadOnlyList<(string Folder, string Scope)> folders, string nameContains, IReadOnlyList<string> compare)
        {
            var result = new DrawingSettingsDetailsResult();
            var all = Scan(folders);
            // This maps view settings names to their .vi file in the narrowest scope, so a view
            // list entry shows the scale the model would use. The map is built from every scanned
            // file, not only the filtered ones, because a view can name a file the filter leaves
            // out.
            var byName = all.Where(f => f.Extension == "vi").GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderBy(f => ScopeRank(f.Scope)).First(), StringComparer.OrdinalIgnoreCase);

            List<FoundFile> files;
            List<string> compareNames = null;
            if (compare != null)
            {
                compareNames = ValidateCompareNames(compare);
                files = compareNames.Select(n => Resolve(all, n)).ToList();
                // Resolve can map two different names to one file, e.g. "beam" and "beam.ad" when
                // beam exists only as an assembly file. Comparing a file with itself would show no
                // differences, so the request is refused rather than answered.
                if (files.Select(c => c.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() < files.Count)
                    throw new ArgumentException("Two of the names are the same file. Nothing was compared.");
            }
            else
            {
                files = all.Where(f => string.IsNullOrWhiteSpace(nameContains) || f.Name.IndexOf(nameContains.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // The cap applies only without compare. A compare always reads at most MaxCompare
                // files.
                if (files.Count > MaxDetails)
                {
                    result.Notes.Add($"{files.Count} settings files match; the first {MaxDetails} are described (model, project, firm, then system). Narrow with nameContains.");
                    files = files.Take(MaxDetails).ToList();
                }
            }
            foreach (var found in files) result.Details.Add(ReadDetail(found, byName));
            if (compareNames != null)
            {
                result.Comparison = CompareFiles(files);
                if (files.Select(c => c.Extension).Distinct().Count() > 1)
                    result.Notes.Add($"The files are for different drawing types ({string.Join(", ", files.Select(c => $"{c.Name}.{c.Extension}"))}): keys that only one type has show as not set in the others.");
            }
            // Problems from every file are repeated as notes, after the type-mix note.
            foreach (var d in result.Details.Where(d => d.Problem != null)) result.Notes.Add(d.File + ": " + d.Problem);
            return result;
        }

        /// <summary>Whether the part drawing settings say "Create part weld marks" (dwel.create > 0); null when no part settings file exists in any scope or it does not set it.</summary>
        public static bool? PartDrawingsCreateWeldMarks(IReadOnlyList<(string Folder, string Scope)> folders)
        {
            // BUK158: one settings name exists per drawing type, so only the part drawing file
            // may answer, not whichever type's file comes first.
            var file = Scan(folders, "standard").Where(f => f.Extension == "wd" && string.Equals(f.Name, "standard", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => ScopeRank(f.Scope)).FirstOrDefault();
            if (file == null) return null;
            var weldMark = ReadDetail(file, null).WeldMark;
            // This returns null both when the file leaves dwel.create unset and when the file is
            // not readable, because ReadDetail leaves WeldMark null in both cases.
            return weldMark?.Create == null ? (bool?)null : weldMark.Create.Value > 0;
        }

        /// <summary>
        /// The one settings file one compare name is (a trailing .ad/.wd/.gd/.cud/.md/.vi picks the drawing type).
        /// Nothing and two-different-types are REFUSED here, never settled by folder order: "exists for
        /// more than one type, name it with its extension instead" is a reply with a way forward, where
        /// BUK158's first pick let a part drawing compare as the assembly one.
        /// </summary>
        public static FoundFile Resolve(IReadOnlyList<FoundFile> all, string name)
        {
            var dot = name.LastIndexOf('.');
            // The check needs dot > 0, so a name like ".ad" stays a plain name and is not read as
            // an empty name with an extension. An unknown suffix such as "v1.2" is also kept whole
            // as the name.
            var withExtension = dot > 0 && Kinds.ContainsKey(name.Substring(dot + 1));
            var baseName = withExtension ? name.Substring(0, dot) : name;
            var matches = all.Where(f => string.Equals(f.Name, baseName, StringComparison.OrdinalIgnoreCase) &&
                (!withExtension || string.Equals(f.Extension, name.Substring(dot + 1), StringComparison.OrdinalIgnoreCase))).ToList();
            if (matches.Count == 0)
                throw new ArgumentException($"No saved drawing settings file is named '{name}' in the model, project, firm or system folders (obdedor_find_drawing_settings lists what is there). Nothing was compared.");
            var extensions = matches.Select(m => m.Extension).Distinct().ToList();
            if (extensions.Count > 1 && !withExtension)
            {
                // The same name often exists as a view file next to one drawing type, e.g. beam.vi
                // and beam.ad. The drawing settings file wins in that case. Two or more drawing
                // types still need the extension to choose between them.
                var kinds = extensions.Where(e => e != "vi").ToList();
                if (kinds.Count == 1) extensions = kinds;
                else throw new ArgumentException($"'{name}' exists as {string.Join(", ", extensions.Select(e => baseName + "." + e))}: write the name with its extension. Nothing was compared.");
            }
            return matches.Where(m => m.Extension == extensions[0]).OrderBy(m => ScopeRank(m.Scope)).First();
        }

        /// <summary>Reads one settings file's described keys; one that cannot be read is reported, never fatal.</summary>
        public static DrawingSettingsDetail ReadDetail(FoundFile file, IReadOnlyDictionary<string, FoundFile> viewFiles)
        {
            var kind = Kinds[file.Extension];
            var detail = new DrawingSettingsDetail { File = Path.GetFileName(file.Path), Name = file.Name, Extension = file.Extension, Kind = kind, Scope = file.Scope };
            Dictionary<string, string> keys;
            try
            {
                // The size is checked before reading, so an oversized file is never loaded into
                // memory.
                if (new FileInfo(file.Path).Length > MaxFileBytes) { detail.Problem = "not read: the file is over 4 MB"; return detail; }
                keys = DrawingSettingsFiles.Keys(File.ReadAllBytes(file.Path));
            }
            catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex)) { detail.Problem = "not readable: " + ex.Message; return detail; }
            FillDetail(detail, keys, viewFiles);
            return detail;
        }

        /// <summary>Fills one detail from one file's keys (a view describes its own small set; the rest describe their drawing).</summary>
        public static void FillDetail(DrawingSettingsDetail detail, IReadOnlyDictionary<string, string> keys, IReadOnlyDictionary<string, FoundFile> viewFiles)
        {
            detail.Description = DrawingSettingsFiles.Text(keys, "description");
            if (detail.Kind == "view")
            {
                detail.ViewScale = DrawingSettingsFiles.Number(keys, "view_scale");
                detail.SectionMinDistance = DrawingSettingsFiles.Number(keys, "cut_min_dist");
                // Any nonzero number means visible, and an absent or non-numeric value gives null.
                detail.WeldsVisible = DrawingSettingsFiles.Number(keys, "vwel.Weld") is double w ? w != 0 : (bool?)null;
                return;
            }
            // A drawing file without dl.layout stops here with Problem set. Its other fields stay
            // null, and the problem is added to the notes by Build.
            if (!keys.ContainsKey("dl.layout"))
            {
                // A drawing-type extension that holds view_scale is reported as view settings
                // saved under the wrong type.
                detail.Problem = keys.ContainsKey("view_scale") ? "holds view settings, not drawing settings" : "holds no drawing layout";
                return;
            }
            detail.Layout = DrawingSettingsFiles.Text(keys, "dl.layout");
            detail.SheetWidth = DrawingSettingsFiles.Number(keys, "dl.width");
            detail.SheetHeight = DrawingSettingsFiles.Number(keys, "dl.height");
            detail.AutoSize = DrawingSettingsFiles.Number(keys, "dl.size_searching_mode") is double sizing ? sizing != 0 : (bool?)null;
            detail.AutoScale = DrawingSettingsFiles.Number(keys, "dl.autoscale") is double autoscale ? autoscale != 0 : (bool?)null;
            detail.ViewScales = Blank(DrawingSettingsFiles.Text(keys, "dl.view_scales"));
            detail.SectionScales = Blank(DrawingSettingsFiles.Text(keys, "dl.cut_scales"));
            detail.MainScale = DrawingSettingsFiles.Number(keys, "dv.main_scale");
            detail.DimensionSettings = Blank(DrawingSettingsFiles.Text(keys, "dd.in_file"));
            detail.DrawingWeldCreate = Int(keys, "DrawingWeld.Create");
            var creation = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, name) in CreationKeys)
                if (Int(keys, key) is int code) creation[name] = CreationWord(code);
            detail.ViewCreation = creation.Count > 0 ? creation : null;
            detail.Views = ViewEntries(DrawingSettingsFiles.Text(keys, "dv.aDrawingViews"), viewFiles);
            detail.WeldMark = new DrawingMarkSettings { Create = Int(keys, "dwel.create"), SettingsFile = Blank(DrawingSettingsFiles.Text(keys, "dwel.in_file")), MinWeldSize = DrawingSettingsFiles.Number(keys, "dwel.min_filter"), InAllViews = Int(keys, "dwel.in_all_views") is int all ? all != 0 : (bool?)null };
            detail.PartMark = new DrawingMarkSettings { Create = Int(keys, "dpm.create"), SettingsFile = Blank(DrawingSettingsFiles.Text(keys, "dpm.in_file")) };
        }

        /// <summary>The view list, four fields per view: code, creation, name, view settings file; an empty name is named after the code.</summary>
        public static List<DrawingSettingsView> ViewEntries(string value, IReadOnlyDictionary<string, FoundFile> viewFiles)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var parts = value.Split(',');
            var views = new List<DrawingSettingsView>();
            // The value is read four fields at a time: code, creation, name and settings file. A
            // trailing group with fewer than four fields is dropped, and "1,2,,x" gives one view
            // named after code 1.
            for (var i = 0; i + 3 < parts.Length; i += 4)
            {
                var code = parts[i].Trim();
                var name = parts[i + 2].Trim();
                // A code missing from ViewCodes becomes "view <code>", for example "view 9".
                if (name.Length == 0) name = ViewCodes.Where(c => c.Code == code).Select(c => c.Meaning).FirstOrDefault() ?? ("view " + code);
                var settings = parts[i + 3].Trim();
                // A creation field that is not an integer is passed through as text instead of
                // failing the whole list.
                var view = new DrawingSettingsView { Name = name, Creation = int.TryParse(parts[i + 1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? CreationWord(c) : parts[i + 1].Trim(), ViewSettings = settings.Length > 0 ? settings : null };
                if (settings.Length > 0 && viewFiles != null && viewFiles.TryGetValue(settings, out var viewFile))
                    view.ViewScale = ReadViewScale(viewFile);
                views.Add(view);
            }
            return views;
        }

        /// <summary>How Tekla spells a view creation setting (0 off, 1 only when it will look right, 2 on).</summary>
        public static string CreationWord(int value) => value == 0 ? "off" : value == 1 ? "auto" : value == 2 ? "on" : value.ToString(CultureInfo.InvariantCulture);

        /// <summary>Compares the read files, in the order given, over the union of their keys.</summary>
        public static DrawingSettingsComparison CompareFiles(IReadOnlyList<FoundFile> files)
        {
            var maps = new List<Dictionary<string, string>>();
            var labels = new List<string>();
            foreach (var file in files)
            {
                var label = file.Name + "." + file.Extension;
                // When the same name and type comes from two scopes, the later label gets its
                // scope added. The labels are the keys of each difference's Values, so a repeated
                // label would overwrite the earlier file's value.
                labels.Add(labels.Contains(label, StringComparer.Ordinal) ? label + " (" + file.Scope + ")" : label);
                // A file that cannot be read still takes its place with an empty map. This keeps
                // maps aligned with labels, and every key then shows as "(not set)" for that file.
                try { maps.Add(DrawingSettingsFiles.Keys(File.ReadAllBytes(file.Path))); }
                catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex)) { maps.Add(new Dictionary<string, string>(StringComparer.Ordinal)); }
            }
            var comparison = Compare(labels, maps);
            // Files lists every label with its scope, including labels that already carry one.
            // Keep the index pairing with labels, because both lists follow the order of files.
            comparison.Files = files.Select((f, i) => labels[i] + " (" + f.Scope + ")").ToList();
            return comparison;
        }

        /// <summary>
        /// Compares the keys of the maps, in the order given (the settings only: a file's own in_file
        /// and out_file are not settings, and a key ending in _en is the dialog's enable state).
        /// </summary>
        public static DrawingSettingsComparison Compare(IReadOnlyList<string> labels, IReadOnlyList<Dictionary<string, string>> maps)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var map in maps) foreach (var key in map.Keys)
                if (!key.EndsWith("_en", StringComparison.Ordinal) && key != "in_file" && key != "out_file") keys.Add(key);
            var differences = new List<DrawingSettingDifference>();
            var same = 0;
            foreach (var key in keys.OrderBy(k => Priority(k)).ThenBy(k => k, StringComparer.Ordinal))
            {
                var values = maps.Select(m => m.TryGetValue(key, out var v) ? v.Trim() : null).ToList();
                // A missing key counts as "\0" so that a file without the key differs from one
                // that sets it to an empty string. Values are trimmed first, so trailing spaces
                // alone never make a difference.
                if (values.Select(v => v ?? "\0").Distinct(StringComparer.Ordinal).Count() == 1)
                {
                    same++;
                    continue;
                }
                var diff = new DrawingSettingDifference { Key = key };
                for (var i = 0; i < labels.Count; i++) diff.Values[labels[i]] = values[i] == null ? "(not set)" : Cut(values[i]);
                differences.Add(diff);
            }
            // Differing and Same count every key, while Differences keeps at most MaxDifferences
            // of them. Priority order decides which ones survive the cut.
            return new DrawingSettingsComparison { Differing = differences.Count, Same = same, Truncated = differences.Count > MaxDifferences, Differences = differences.Take(MaxDifferences).ToList() };
        }

        /// <summary>What a reader of "what is different" mostly wants first: the sheet, then what is on it, then the marks.</summary>
        private static int Priority(string key)
        {
            if (key.StartsWith("dl.", StringComparison.Ordinal)) return 0;
            // The dv.in_file prefix also matches longer keys that begin with it.
            if (key.StartsWith("dv.cre_", StringComparison.Ordinal) || key == "dv.aDrawingViews" || key == "dv.main_scale" || key.StartsWith("dv.in_file", StringComparison.Ordinal)) return 1;
            if (key.StartsWith("dwel.", StringComparison.Ordinal) || key.StartsWith("DrawingWeld.", StringComparison.Ordinal) || key.StartsWith("dpm.", StringComparison.Ordinal)) return 2;
            if (key.StartsWith("dd.", StringComparison.Ordinal)) return 3;
            return 4;
        }

        /// <summary>A view's scale from its own small vi file; an unreadable one just leaves the scale out.</summary>
        private static double? ReadViewScale(FoundFile viewFile)
        {
            try { return DrawingSettingsFiles.Number(DrawingSettingsFiles.Keys(File.ReadAllBytes(viewFile.Path)), "view_scale"); }
            catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex)) { return null; }
        }

        /// <summary>
        /// An unrecognised scope ranks 4, after every known scope.
        /// </summary>
        private static int ScopeRank(string scope) { var i = Array.IndexOf(ScopeOrder, scope); return i >= 0 ? i : ScopeOrder.Length; }

        /// <summary>
        /// The number is rounded to the nearest integer, with halves going to even: 1.5 gives 2 and
        /// 2.5 gives 2.
        /// </summary>
        private static int? Int(IReadOnlyDictionary<string, string> keys, string key) => DrawingSettingsFiles.Number(keys, key) is double d ? (int)Math.Round(d) : (int?)null;
        private static string Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        private static string Cut(string value) => value.Length <= MaxValueChars ? value : value.Substring(0, MaxValueChars) + "...";
    }
}

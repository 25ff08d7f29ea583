using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TeklaMcpServer.Learn {
    /// <summary>One library name, in one of two forms: a single profile (one file at &lt;name&gt;.json
    /// directly in the library folder) or a set of parts (a folder of the same name holding one profile per
    /// part and an index.json). Asking for a part loads that part, asking for the bare name of a set combines
    /// the parts, asking for a single profile loads the file. Listing shows both. Which form a name is is
    /// known from what is on disk: a file wins (the saver picks the form before writing anything, see
    /// CheckSave).</summary>
    public static class DesignProfileLibrary {
        /// <summary>The file inside a library folder that lists its parts.</summary>
        public const string IndexFileName = "index.json";

        // Paths and names.

        /// <summary>The folder a name keeps its parts in, inside the library folder.</summary>
        public static string FolderOf(string libraryFolder, string name)
            => Path.Combine(libraryFolder, name);

        /// <summary>The profile file for one part of a library entry.</summary>
        public static string PartPath(string libraryFolder, string name, string part)
            => Path.Combine(libraryFolder, name, part + ".json");

        /// <summary>Validates a part name the way library names are validated, plus this one's own reservation.</summary>
        public static string ValidatePartName(string part, string parameter) {
            // Part names pass the same checks as library names, so a part file name is as safe as
            // an entry name.
            string safe = DesignProfileStore.ValidateLibraryName(part, parameter);
            // index.json is the library's own bookkeeping file; a part named that way would collide with it.
            if (safe == "index")
                throw new ArgumentException($"{parameter} 'index' is reserved (the library's index file); choose another part name.");
            // The cleaned name is returned, and callers build paths from it rather than from the
            // raw input.
            return safe;
        }

        // Reads the library's current shape.

        /// <summary>True when the library holds the name as a single profile.</summary>
        public static bool IsSingle(string libraryFolder, string name)
            => File.Exists(DesignProfileStore.LibraryPath(libraryFolder, name));

        /// <summary>The names of a library's parts, sorted; empty when the name has no parts folder.</summary>
        public static List<string> PartNames(string libraryFolder, string name) {
            // A set of parts lives in a folder named after the entry, beside any single-profile
            // file of the same name.
            string folder = FolderOf(libraryFolder, name);
            // A missing folder means no parts, not an error; CheckSave and Load rely on an empty
            // list here.
            if (!Directory.Exists(folder)) return new List<string>();
            // index.json is this library's own bookkeeping file, not a part.
            return Directory.GetFiles(folder, "*.json")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => !string.Equals(n, "index", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }

        // Saving.

        /// <summary>Every integrity check a save should pass BEFORE it writes anything: a name kept in parts
        /// is not saved as a single profile, a single-profile name never becomes a multi-part library, and
        /// nothing is overwritten without replace.</summary>
        public static void CheckSave(string libraryFolder, string name, string? part, bool replace, string consequence = "Nothing was learned.") {
            // Both forms are read before anything is decided, because the rules below depend on
            // which form already holds the name.
            bool isSingle = IsSingle(libraryFolder, name);
            List<string> existing = PartNames(libraryFolder, name);
            // A save without a part means a single profile, which must not sit beside a set of
            // parts of the same name.
            if (part is null) {
                if (existing.Count > 0)
                    throw new ArgumentException($"The library entry '{name}' is kept in parts ({string.Join(", ", existing)}). Save another part with part=<name>, or choose another library name. {consequence}");
                if (isSingle && !replace)
                    throw new ArgumentException($"The library already has '{name}'{Describe(DesignProfileStore.LibraryPath(libraryFolder, name))} ({DesignProfileStore.LibraryPath(libraryFolder, name)}). Pass replace=true to overwrite it, or choose another name. {consequence}");
                return;
            }
            // A single profile never gains parts, so a name can never hold both forms at once.
            if (isSingle)
                throw new ArgumentException($"The library entry '{name}' is a single profile, not a set of parts. Choose another library name for the parts (or delete '{name}' in the monitor first). {consequence}");
            // The file itself is also asked for, since the file system may treat two names that
            // differ only in case as one file.
            if ((existing.Contains(part) || File.Exists(PartPath(libraryFolder, name, part))) && !replace)
                throw new ArgumentException($"The library entry '{name}' already has the part '{part}'{Describe(PartPath(libraryFolder, name, part))} ({PartPath(libraryFolder, name, part)}). Pass replace=true to overwrite it, or choose another part name. {consequence}");
        }

        /// <summary>What is already stored at a file, quoted back so the caller sees
        /// where it came from and when: " (learned from model 'Train-Build A' on 2026-05-06, 5 part(s))". Empty
        /// when the file cannot be read.</summary>
        public static string Describe(string profileFile) {
            // Describe only decorates an error or note message, so a file it cannot read gives an
            // empty string rather than an exception.
            try {
                DesignProfile? existing = DesignProfileStore.Load(profileFile);
                if (existing != null)
                    return $" (learned from model '{existing.Model}' on {(existing.LearnedUtc.Length >= 10 ? existing.LearnedUtc.Substring(0, 10) : existing.LearnedUtc)}, {existing.PartsScanned} part(s))";
            } catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException) { }
            // Also returned when Load gives null, so callers can always concatenate the result.
            return string.Empty;
        }

        /// <summary>What a save would put where another model's profile was: the first time one entry or
        /// one part ends up holding two models' detailing, the answer says so, naming both. Null when the model
        /// is the same, when nothing is kept there yet, or when what is there came from no model at all.</summary>
        public static string? SourceNote(string libraryFolder, string name, string? part, string newModel, bool replacing) {
            // For a single profile, only a change of model on the same file is reported.
            if (part is null) {
                string file = DesignProfileStore.LibraryPath(libraryFolder, name);
                if (File.Exists(file)) {
                    string? previous = SourceModelAt(file);
                    // An empty or missing previous model is not a different project, so no note is
                    // given for it.
                    if (previous is { Length: > 0 } && !newModel.Equals(previous, StringComparison.OrdinalIgnoreCase))
                        return $"'{name}' already held a profile learned from model '{previous}'{Describe(file).Replace($"learned from model '{previous}' on ", string.Empty)}; {(replacing ? "replaced" : "kept")} by this one, learned from '{newModel}'. A library name should mean one project; use another name to keep both.";
                }
                // Null also covers a new name and a model that matches regardless of case.
                return null;
            }
            // For a part, a replaced part's model is reported first, and then a clash with the
            // entry's other parts.
            string partFile = PartPath(libraryFolder, name, part);
            if (File.Exists(partFile)) {
                string? previous = SourceModelAt(partFile);
                if (previous is { Length: > 0 } && !newModel.Equals(previous, StringComparison.OrdinalIgnoreCase))
                    return $"The part '{part}' of library '{name}' already held a profile learned from model '{previous}'; replaced by this one, learned from '{newModel}'.";
            }
            // The part being saved is left out so that its own old model does not count as another
            // project.
            List<string> other = PartNames(libraryFolder, name).Where(p => p != part)
                .Select(p => SourceModelAt(PartPath(libraryFolder, name, p))).Where(m => !string.IsNullOrEmpty(m))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The note is given only when no other part shares the new model: parts from A and B
            // plus a new one from A give null.
            return other.Count > 0 && !other.Any(m => newModel.Equals(m, StringComparison.OrdinalIgnoreCase))
                ? $"The library '{name}' holds parts learned from model '{string.Join("', '", other)}'; this part is from '{newModel}', so the library now mixes projects."
                : null;
        }

        /// <summary>The model a profile file was learned from, or null when it cannot be read.</summary>
        private static string? SourceModelAt(string file) {
            // Read errors become null, so an unreadable file counts as having no source model.
            try { return DesignProfileStore.Load(file)?.Model; }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException) { return null; }
        }

        /// <summary>Renames a library entry, or one part of a multi-part entry when `part` is given. The
        /// pictures kept beside a profile move with it.</summary>
        public static string Rename(string libraryFolder, string from, string to, string? part = null) {
            string cleanFrom = DesignProfileStore.ValidateLibraryName(from, "from");
            if (part != null) {
                string p = ValidatePartName(part, "part");
                string newName = ValidatePartName(to, "to");
                // A renamed part stays inside the same entry folder; only its file name changes.
                string src = PartPath(libraryFolder, cleanFrom, p), dst = PartPath(libraryFolder, cleanFrom, newName);
                if (!File.Exists(src)) throw new ArgumentException($"The library entry '{cleanFrom}' has no part '{p}'.");
                // The pictures folder is checked too, so a move cannot land on pictures left
                // behind by an earlier part.
                if (File.Exists(dst) || Directory.Exists(LearnPictures.PicturesFolder(dst)))
                    throw new ArgumentException($"The library entry '{cleanFrom}' already has a part '{newName}'; choose another name.");
                // The file moves first; if the pictures move fails afterwards, the part keeps its
                // new name and the index is not rebuilt.
                File.Move(src, dst); // the part's pictures follow their part
                MoveFolderIfThere(LearnPictures.PicturesFolder(src), LearnPictures.PicturesFolder(dst));
                // The index lists parts by name, so it is rebuilt after a part rename to drop the
                // old name.
                WriteIndex(libraryFolder, cleanFrom);
                return dst;
            }
            string cleanTo = DesignProfileStore.ValidateLibraryName(to, "to");
            // This check compares cleaned names, so two spellings that clean to the same name
            // count as one.
            if (cleanFrom == cleanTo) throw new ArgumentException("The new name is the same as the old one.");
            string fromFile = DesignProfileStore.LibraryPath(libraryFolder, cleanFrom), toFile = DesignProfileStore.LibraryPath(libraryFolder, cleanTo);
            string fromFolder = FolderOf(libraryFolder, cleanFrom), toFolder = FolderOf(libraryFolder, cleanTo);
            // Any trace of the target name blocks the rename: its file, its parts folder or its
            // pictures folder.
            if (File.Exists(toFile) || Directory.Exists(toFolder) || Directory.Exists(LearnPictures.PicturesFolder(toFile)))
                throw new ArgumentException($"The library already has an entry '{cleanTo}'; choose another name or delete that one first.");
            // A single profile wins over a parts folder of the same name, matching Load and
            // IsSingle.
            if (File.Exists(fromFile)) {
                File.Move(fromFile, toFile);
                MoveFolderIfThere(LearnPictures.PicturesFolder(fromFile), LearnPictures.PicturesFolder(toFile));
                return toFile;
            }
            // The whole parts folder moves; the index is rewritten because it records the library
            // name.
            if (PartNames(libraryFolder, cleanFrom).Count > 0) { Directory.Move(fromFolder, toFolder); WriteIndex(libraryFolder, cleanTo); return toFolder; }
            // A folder with no part files is not treated as an entry and is not moved.
            throw new ArgumentException($"The office library has no entry '{cleanFrom}' ({libraryFolder}).");
        }

        /// <summary>
        /// An entry with no pictures has no folder to move, and that is not an error.
        /// </summary>
        private static void MoveFolderIfThere(string from, string to) { if (Directory.Exists(from)) Directory.Move(from, to); }

        /// <summary>Saves one entry (name only) or one part of a library (name + part), refreshing the
        /// library's index.json in the second form.</summary>
        public static string Save(string libraryFolder, string name, string? part, DesignProfile profile) {
            // Save checks nothing itself; CheckSave must run first, or this may overwrite a file
            // or mix the two forms.
            if (part is null) {
                string file = DesignProfileStore.LibraryPath(libraryFolder, name);
                DesignProfileStore.Save(file, profile);
                return file;
            }
            string partFile = PartPath(libraryFolder, name, part);
            DesignProfileStore.Save(partFile, profile);
            // The index is rebuilt after every part write, so a reader never sees a part missing
            // from it for long.
            WriteIndex(libraryFolder, name);
            return partFile;
        }

        /// <summary>Rebuilds a library folder's index.json from the parts inside it: one line per part (name,
        /// file, the model it came from, when, how many parts that scan covered, what it covered) plus the
        /// library name and a timestamp. Called after every part save, so the file never lags the parts; a part
        /// whose profile cannot be read is still listed, with the reason, so the index does not quietly
        /// forget a file that is there.</summary>
        public static LibraryIndex WriteIndex(string libraryFolder, string name) {
            // The name is stored as passed, so after a folder rename the index carries the new
            // name.
            var index = new LibraryIndex {
                Name = name,
                UpdatedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            };
            // The index is rebuilt from whatever part files are on disk, not added to the old
            // index.
            foreach (string part in PartNames(libraryFolder, name)) {
                string file = PartPath(libraryFolder, name, part);
                try {
                    DesignProfile? profile = DesignProfileStore.Load(file);
                    index.Parts.Add(new LibraryIndexPart {
                        Name = part,
                        File = Path.GetFileName(file),
                        Model = profile?.Model,
                        LearnedUtc = profile?.LearnedUtc,
                        PartsScanned = profile?.PartsScanned ?? 0,
                        Scope = profile?.ScopeDetail
                    });
                } catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException) {
                    // The error message is kept in place of model data, so the index still lists a
                    // file that is there but broken.
                    index.Parts.Add(new LibraryIndexPart { Name = part, File = Path.GetFileName(file), Error = ex.Message });
                }
            }
            // One file on disk is always the whole answer: a reader finds either the old index or the new one,
            // never half of either.
            string folder = FolderOf(libraryFolder, name);
            // This also creates the folder for the first part's index; Save has already written
            // the part file there.
            Directory.CreateDirectory(folder);
            string indexFile = Path.Combine(folder, IndexFileName);
            // A random suffix keeps two writers from sharing one temp file; eight hex digits
            // suffice for that.
            string temp = indexFile + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(index, DesignProfileStore.Options), new UTF8Encoding(false));
            try {
                // File.Replace swaps in the new file in one step when an index exists; a first
                // index is simply moved into place.
                if (File.Exists(indexFile)) File.Replace(temp, indexFile, null);
                else File.Move(temp, indexFile);
            } finally {
                // When Replace or Move throws, the temp file is removed rather than left beside
                // the index.
                if (File.Exists(temp)) File.Delete(temp);
            }
            // The built index is returned so the caller can report it without reading the file
            // again.
            return index;
        }

        // Loading.

        /// <summary>Loads a library entry the way a caller asks for it: a single profile when there are no
        /// parts, one part when `part` is given, otherwise every readable part merged into one profile, with
        /// notes on the parts that were left out.</summary>
        public static LibraryProfile Load(string libraryFolder, string name, string? part) {
            // The parts are listed first so the error messages below can name them.
            List<string> parts = PartNames(libraryFolder, name);
            // A single profile takes precedence over any parts folder with the same name.
            if (IsSingle(libraryFolder, name)) {
                if (part != null) throw new ArgumentException($"The library entry '{name}' is a single profile, it has no parts; omit part.");
                string file = DesignProfileStore.LibraryPath(libraryFolder, name);
                // A null load here means the file disappeared between the check and the read.
                return new LibraryProfile(DesignProfileStore.Load(file) ?? throw new ArgumentException($"The office library has no profile '{name}' ({file})."), $"library {name}", Array.Empty<string>(), Combined: false, Array.Empty<string>());
            }
            // Neither a file nor any part: the name is unknown.
            if (parts.Count == 0) throw new ArgumentException($"The office library has no profile '{name}' ({libraryFolder}). action=list shows what it holds.");
            if (part != null) {
                if (!parts.Contains(part)) throw new ArgumentException($"The library entry '{name}' has no part '{part}'; its parts are {string.Join(", ", parts)}.");
                // The full part list goes with it so the caller knows this is one part of a larger
                // set.
                return new LibraryProfile(DesignProfileStore.Load(PartPath(libraryFolder, name, part)) ?? throw new ArgumentException($"The part '{part}' of library '{name}' is gone."), $"library {name}, part {part}", parts, Combined: false, Array.Empty<string>());
            }
            // The parts are merged in ordinal name order, the order PartNames returns.
            var contributions = new List<(string Part, DesignProfile Profile)>();
            var skipped = new List<string>();
            foreach (string p in parts) {
                // A part that cannot be read is left out with the reason, not a reason to refuse the whole merge.
                try { if (DesignProfileStore.Load(PartPath(libraryFolder, name, p)) is { } profile) contributions.Add((p, profile)); }
                catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException) {
                    skipped.Add($"The part '{p}' was left out: {ex.Message}");
                }
            }
            // A merge of nothing is refused; one readable part is enough.
            if (contributions.Count == 0) throw new InvalidOperationException($"None of the parts of library '{name}' could be read: {string.Join(" ", skipped)}");
            DesignProfile merged = DesignProfileMerge.Merge(contributions, name);
            // The skip notes are placed before the merge notes so they are read first.
            merged.Notes.InsertRange(0, skipped); // the caller sees what was left out as well as what won
            return new LibraryProfile(merged, $"library {name} ({contributions.Count} part(s) combined)", parts, Combined: true, skipped);
        }

        /// <summary>The office's profiles and their parts, for the monitor and the summary.</summary>
        public static List<LibraryEntry> List(string libraryFolder) {
            // Single profiles come from the store; entries kept in parts are added to them below.
            var entries = DesignProfileStore.List(libraryFolder);
            if (!Directory.Exists(libraryFolder)) return entries;
            foreach (string folder in Directory.GetDirectories(libraryFolder)) {
                string name = Path.GetFileName(folder);
                List<string> parts = PartNames(libraryFolder, name);
                // Folders with no part files, such as picture folders, are not entries.
                if (parts.Count == 0) continue;
                var partEntries = new List<LibraryEntry>();
                foreach (string part in parts) {
                    string file = PartPath(libraryFolder, name, part);
                    // The size is read outside the try, so a file deleted mid-listing throws out
                    // of List.
                    long size = new FileInfo(file).Length;
                    try {
                        DesignProfile? profile = DesignProfileStore.Load(file);
                        partEntries.Add(new LibraryEntry(part, file, profile?.Model, profile?.LearnedUtc, profile?.PartsScanned, size, null, null, LearnPictures.Resolve(file, profile).Count));
                    } catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException) {
                        // An unreadable part still counts toward the size and is reported, with
                        // zero pictures.
                        partEntries.Add(new LibraryEntry(part, file, null, null, null, size, ex.Message, null, 0));
                    }
                }
                // Distinct models, regardless of case, joined with " + " show at a glance that an
                // entry mixes projects.
                var models = partEntries.Select(p => p.Model).Where(m => !string.IsNullOrEmpty(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                entries.Add(new LibraryEntry(
                    name, folder,
                    models.Count == 0 ? null : string.Join(" + ", models),
                    partEntries.Select(p => p.LearnedUtc).Where(t => t != null).OrderByDescending(t => t, StringComparer.Ordinal).FirstOrDefault(),
                    partEntries.Any(p => p.PartsScanned != null) ? partEntries.Sum(p => p.PartsScanned ?? 0) : null,
                    partEntries.Sum(p => p.SizeBytes),
                    partEntries.Any(p => p.Error != null) ? $"{partEntries.Count(p => p.Error != null)} part(s) cannot be read." : null,
                    partEntries,
                    partEntries.Sum(p => p.Pictures)));
            }
            // Newest first, comparing LearnedUtc as text; this orders correctly only while the
            // timestamps share one sortable format. Entries without a date go last, then ties are
            // ordered by name.
            return entries.OrderByDescending(e => e.LearnedUtc ?? string.Empty, StringComparer.Ordinal).ThenBy(e => e.Name, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>A profile loaded from the library, with where it came from, the entry's parts, whether it
    /// was combined from them, and what was left out.</summary>
    public sealed record LibraryProfile(DesignProfile Profile, string Source, System.Collections.Generic.IReadOnlyList<string> Parts, bool Combined, System.Collections.Generic.IReadOnlyList<string> Notes);
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Config;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Everything the viewer knows about memory files and the patterns learned from the
    /// views you open. It reads the same helpers the MCP servers use, nothing copied or
    /// re-invented: where the files live, how they are checked, how the config is read and
    /// written, where a model's memory lives. A malformed note is listed, not dropped, so
    /// you can see that something is wrong and read its text.
    /// </summary>
    internal sealed partial class MemoryCatalog
    {
        /// <summary>
        /// Path given by the caller; ConfigPath maps it through ConfigFileEditor.TargetPath, and
        /// that mapped path is the one read, stamped and watched.
        /// </summary>
        readonly string _configFile;
        TeklaMcpServerConfig _config = new TeklaMcpServerConfig();
        /// <summary>
        /// MinValue also stands for "no config file", so a missing file at first load matches the
        /// stamp and keeps the default config with no error.
        /// </summary>
        DateTime _configStamp = DateTime.MinValue;
        string _configError;

        public MemoryCatalog(string configFile)
        {
            _configFile = configFile;
            // Registered here once so the approval policy follows the same config file the viewer
            // reads.
            ApprovalPolicy.Follow(configFile);
        }

        public MemorySettings Settings
        {
            get
            {
                // The unknown word is read and dropped; the viewer shows the settings as they
                // resolve, not what was misspelt.
                string unknownWord;
                return MemorySettings.From(
                    Config().Memory,
                    EnvVars.Get("TEKLA_MCP_MEMORY"),
                    EnvVars.Get("TEKLA_MCP_MEMORY_LESSONS"),
                    out unknownWord);
            }
        }

        /// <summary>The environment wins over the config for the learning toggle.</summary>
        public bool LearnEnabled
        {
            get
            {
                bool enabled;
                // Only a value bool.TryParse accepts ("true"/"false", any case) overrides the
                // config; anything else, or an unset variable, falls through to the config.
                if (bool.TryParse(EnvVars.Get("TEKLA_MCP_LEARN"), out enabled))
                    return enabled;
                return Config().Learn.Enabled;
            }
        }

        public (int MaxParts, int TimeBudgetSeconds) LearnLimits()
        {
            TeklaMcpServerConfig.LearnConfig learn = Config().Learn;
            // Passes the raw config numbers through LearnSettings so the viewer shows the same
            // clamped or defaulted limits the learn service would use.
            LearnSettings settings = LearnSettings.From(
                learn.Enabled, learn.MaxParts, learn.TimeBudgetSeconds,
                ConfigPath);
            return (settings.MaxParts, settings.TimeBudgetSeconds);
        }

        public string ConfigPath
        {
            get { return ConfigFileEditor.TargetPath(_configFile); }
        }

        public string ConfigError
        {
            // Calls Config() first so the error reflects the file as it is on disk now, not as of
            // the last read.
            get { Config(); return _configError; }
        }

        /// <summary>
        /// User notes first, then one file per open model, then one per model that was worked
        /// on before but is not open now. Two open views of the same model are one pair of
        /// folders, so the same working folder appears once.
        /// </summary>
        public List<MemoryScopeItem> Scopes(IEnumerable<InstanceView> instances)
        {
            var result = new List<MemoryScopeItem>
            {
                new MemoryScopeItem("Your notes", MemoryPaths.UserFile, true, null),
            };
            // The user file is marked seen up front, so no later scope can list it a second time
            // under a model name.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { FullPath(MemoryPaths.UserFile) };

            foreach (InstanceView instance in instances.Where(i => i.Alive))
            {
                InstanceStatusDto status = instance.Status;
                string model = ModelName(status);
                if (string.IsNullOrWhiteSpace(model))
                    continue;
                // A model whose folder cannot be worked out is skipped, so one odd path does not
                // empty the whole list.
                try
                {
                    // Open models come before the folder scan, so an open model keeps its own name
                    // as label and carries its ModelName, while the scan's copy of the same path
                    // is dropped by Add.
                    Add(result, seen, new MemoryScopeItem("Model: " + model, MemoryPaths.ProjectFile(model, status.ModelPath ?? string.Empty, false), false, model));
                }
                catch (Exception)
                {
                }
            }

            // A model whose view is closed now is exactly when it helps, so do not hide its file.
            foreach (MemoryProjectFile file in MemoryStore.ProjectFiles())
                Add(result, seen, new MemoryScopeItem(
                    "Model: " + ModelFolderKey.Label(Path.GetDirectoryName(file.Path) ?? file.Folder),
                    file.Path, false, null));
            return result;
        }

        /// <summary>
        /// User-made decisions about a model's drawings. The user scope has nothing in it (a
        /// decision is always about one model), and a closed model with no decision file yet is
        /// left out: offering somewhere to read what is not recorded there asks the user to look
        /// at nothing.
        /// </summary>
        public List<MemoryScopeItem> DecisionScopes(IEnumerable<InstanceView> instances)
        {
            var result = new List<MemoryScopeItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (InstanceView instance in instances.Where(i => i.Alive))
            {
                InstanceStatusDto status = instance.Status;
                string model = ModelName(status);
                if (string.IsNullOrWhiteSpace(model))
                    continue;
                try
                {
                    // The decisions path of an open model is offered even when the file does not
                    // exist yet.
                    string folder = MemoryPaths.ProjectFolder(model, status.ModelPath ?? string.Empty, false);
                    Add(result, seen, new MemoryScopeItem("Model: " + model, Path.Combine(folder, "decisions.json"), false, model));
                }
                catch (Exception)
                {
                }
            }

            try
            {
                string projects = Path.Combine(ServerPaths.Memory, "projects");
                if (Directory.Exists(projects))
                    foreach (string folder in Directory.GetDirectories(projects).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    {
                        string path = Path.Combine(folder, "decisions.json");
                        if (File.Exists(path))
                            Add(result, seen, new MemoryScopeItem("Model: " + ModelFolderKey.Label(folder), path, false, null));
                    }
            }
            catch (Exception) { }
            return result;
        }

        public (List<DecisionRow> Rows, string Error) Decisions(MemoryScopeItem scope)
        {
            string error;
            // The rows are built even when an error comes back, so whatever Load returned is still
            // shown beside the message.
            IReadOnlyList<DecisionRecord> records = DecisionMemory.Load(scope.Path, out error);
            var rows = records.Select(d => new DecisionRow(d, scope)).ToList();
            return (
                rows,
                error == null
                    ? null
                    : "The decisions file " + scope.Path + " " + error + ". It is never overwritten; the servers refuse writes to it until you fix or delete it.");
        }

        /// <summary>
        /// The notes in one scope. A scope that cannot be used says why; nothing is invented by
        /// reading other files instead. Newest pinned first.
        /// </summary>
        public (List<MemoryRow> Rows, string Error) Rows(MemoryScopeItem scope)
        {
            MemoryLoadResult loaded = MemoryStore.Load(scope.Path);
            if (loaded.Error != null)
                return (new List<MemoryRow>(),
                    "The memory file " + scope.Path + " " + loaded.Error +
                    ". It is never overwritten; the servers refuse writes to it until you fix or delete it.");

            // Invalid entries stay in the list with their problems attached; only a file-level
            // error empties it.
            var rows = loaded.Entries
                .Select(e => new MemoryRow(e, scope,
                    loaded.Invalid.Contains(e) ? ProblemsOf(e, scope) : (IReadOnlyList<string>)Array.Empty<string>()))
                .OrderByDescending(r => r.Entry.Pinned)
                .ThenByDescending(r => r.Entry.UpdatedUtc)
                .ToList();
            return (rows, null);
        }

        static IReadOnlyList<string> ProblemsOf(MemoryEntry entry, MemoryScopeItem scope)
        {
            var problems = new List<string>(MemoryValidation.Validate(entry));
            string expected = scope.IsUser ? "user" : "project";
            if (entry.Scope != expected)
                problems.Add("note " + entry.Id + ": a " + entry.Scope + " note is in the " + expected + " file.");
            // An entry in Invalid that passes validation and is in the right file can only be
            // flagged for its id, so that is the reason given.
            if (problems.Count == 0)
                problems.Add("note " + entry.Id + ": the id is used twice in this file.");
            return problems;
        }

        /// <summary>The model a project scope belongs to: its recorded name, or its folder.</summary>
        public static string ModelNameFor(MemoryScopeItem scope)
        {
            if (!string.IsNullOrWhiteSpace(scope.ModelName))
                return scope.ModelName;
            try
            {
                // Falls back to the first note naming a model; a file that fails to load lands in
                // the catch below and the folder name is used instead.
                string name = MemoryStore.Load(scope.Path).Entries.Select(e => e.Model)
                    .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
                if (name != null)
                    return name;
            }
            catch (Exception) { }
            // The folder that holds the file, for example "…\projects\Bridge\memory.json" gives
            // "Bridge".
            return Path.GetFileName(Path.GetDirectoryName(scope.Path) ?? string.Empty);
        }

        public (List<LessonCandidate> Candidates, string Error, DateTime? LastMined) Candidates()
        {
            LessonCandidatesFile file = LessonCandidates.Load(out string error);
            List<LessonCandidate> candidates = file == null
                ? null
                : file.Candidates.OrderBy(c => c.Status == "new" ? 0 :
                        c.Status == "kept" ? 1 : 2)
                    .ThenByDescending(c => c.LastSeen).ToList();
            // A missing file gives an empty list and a null LastMined, never a null list.
            return (candidates ?? new List<LessonCandidate>(), error, file?.LastMinedUtc);
        }

        public List<DesignProfileRow> DesignProfiles()
        {
            var rows = new List<DesignProfileRow>();
            try
            {
                string projects = Path.Combine(ServerPaths.Memory, "projects");
                if (Directory.Exists(projects))
                    foreach (string folder in Directory.GetDirectories(projects).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    {
                        string file = Path.Combine(folder, "design-profile.json");
                        if (File.Exists(file))
                            rows.Add(RowOf(file, ModelFolderKey.Label(folder), false));
                    }
            }
            catch (Exception) { }

            // An entry whose file could not be read comes back with its error and nothing else,
            // and says so here rather than disappearing.
            foreach (LibraryEntry entry in DesignProfileLibrary.List(MemoryPaths.Library))
            {
                IReadOnlyList<LibraryEntry> parts = entry.Parts;
                // A zero-part entry is a plain single profile, or one that failed to load and
                // carries only its Error.
                if (parts == null || parts.Count <= 0)
                {
                    rows.Add(new DesignProfileRow(true, entry.Name, entry.Path, entry.Model, entry.LearnedUtc, entry.PartsScanned, entry.SizeBytes, entry.Error, entry.Pictures));
                }
                else
                {
                    // A combined entry is listed once as a whole, then each of its parts below it.
                    rows.Add(new DesignProfileRow(
                        true,
                        string.Format("{0} ({1} parts combined)", entry.Name, parts.Count),
                        entry.Path,
                        entry.Model,
                        entry.LearnedUtc,
                        parts.Sum(p => (int?)p.PartsScanned),
                        parts.Sum(p => p.SizeBytes),
                        entry.Error,
                        entry.Pictures));
                    foreach (LibraryEntry part in parts)
                        rows.Add(new DesignProfileRow(true, entry.Name + " / " + part.Name, part.Path, part.Model, part.LearnedUtc, part.PartsScanned, part.SizeBytes, part.Error,
                            part.Pictures));
                }
            }
            return rows;
        }

        static DesignProfileRow RowOf(string file, string name, bool isLibrary)
        {
            // Declared outside the try so a read that fails after the size is known still shows
            // that size.
            long size = 0;
            try
            {
                size = new FileInfo(file).Length;
                DesignProfile profile = DesignProfileStore.Load(file);
                return new DesignProfileRow(isLibrary, name, file, profile?.Model, profile?.LearnedUtc,
                    profile?.PartsScanned, size, null,
                    LearnPictures.Resolve(file, profile).Count);
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException || e is UnauthorizedAccessException)
            {
                // A file that cannot be read is still a file to show, with its error on the row.
                return new DesignProfileRow(isLibrary, name, file, null, null, null, size, e.Message, 0);
            }
        }

        /// <summary>The full document, for its fine rules and where they came from.</summary>
        public static (DesignProfile Profile, string Error) LoadProfile(DesignProfileRow row)
        {
            try
            {
                // A combined library entry's Path is a folder, which is how it is told apart from
                // a single-file entry.
                if (row.IsLibrary && Directory.Exists(row.Path))
                {
                    // A combined row is its folder: load THAT, not the first part, which would
                    // show one database's rules under a name that claims several.
                    DesignProfile combined = DesignProfileLibrary
                        .Load(MemoryPaths.Library, Path.GetFileName(row.Path), null)
                        .Profile;
                    return (combined, null);
                }
                DesignProfile profile = DesignProfileStore.Load(row.Path);
                // A null from the store means the file has gone since the list was built.
                return profile == null
                    ? ((DesignProfile)null, "The file is gone.")
                    : (profile, null);
            }
            catch (Exception e)
            {
                return (null, e.Message);
            }
        }

        /// <summary>
        /// Everything the lists on the Memory page are read from, so one check can answer
        /// "has anything changed on disk since I last looked". The config is part of it too.
        /// </summary>
        public string Fingerprint(IEnumerable<MemoryScopeItem> scopes)
        {
            var text = new StringBuilder();
            // Each line is path, write time in ticks and length, so the result is only compared as
            // text and never parsed.
            foreach (MemoryScopeItem item in scopes)
                text.Append(Stamp(item.Path)).Append('\n');
            text.Append(Stamp(MemoryPaths.LessonCandidatesFile)).Append('\n');
            text.Append(Stamp(ConfigPath)).Append('\n');
            // A learned design profile lives in a file inside its model's folder, so one check
            // over those files is the whole watch.
            try
            {
                string projects = Path.Combine(ServerPaths.Memory, "projects");
                if (Directory.Exists(projects))
                    foreach (string folder in Directory.GetDirectories(projects))
                    {
                        text.Append(Stamp(Path.Combine(folder, "design-profile.json"))).Append('\n');
                        // Decisions are recorded in their own file within this model's folder, so
                        // the page watches it here like any other change.
                        text.Append(Stamp(Path.Combine(folder, "decisions.json"))).Append('\n');
                    }
                // Only top-level *.json in the library is watched; a change inside a combined
                // entry's folder does not show here.
                if (Directory.Exists(MemoryPaths.Library))
                    foreach (string file in Directory.GetFiles(MemoryPaths.Library, "*.json"))
                        text.Append(Stamp(file)).Append('\n');
            }
            catch (Exception)
            {
                // If the folder cannot be listed, a change with it is not visible; that is no
                // reason to give up on refreshing the files that can be listed.
                text.Append("unreadable\n");
            }
            return text.ToString();
        }

        TeklaMcpServerConfig Config()
        {
            string path = ConfigPath;
            // The file is read again only when its write time changes; for example a save that
            // keeps the same timestamp is not noticed.
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (stamp != _configStamp)
            {
                _configStamp = stamp;
                // On failure the editor's result replaces the previous config, and the error is
                // kept for ConfigError.
                _config = ConfigFileEditor.Load(path, out _configError);
            }
            return _config;
        }

        static string ModelName(InstanceStatusDto status)
        {
            string name = status.ModelName;
            if (string.IsNullOrWhiteSpace(name))
                name = Path.GetFileName((status.ModelPath ?? string.Empty).TrimEnd('\\', '/'));
            name = (name ?? string.Empty).Trim();
            // "Bridge.db1" becomes "Bridge", so a name taken from a file and a recorded name give
            // the same scope.
            return name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 4)
                : name;
        }

        static string Stamp(string file)
        {
            try
            {
                return File.Exists(file)
                    ? file + ":" + File.GetLastWriteTimeUtc(file).Ticks + ":" + new FileInfo(file).Length
                    : file + ":none";
            }
            catch (Exception) { return file + ":unreadable"; }
        }

        static string FullPath(string path)
        {
            // Trailing separators are trimmed so "X\" and "X" count as one path in the seen set; a
            // path GetFullPath rejects is compared as given.
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch (Exception) { return path; }
        }

        public static string Age(DateTime utc)
        {
            // default(DateTime) means "never set" and shows as blank rather than as year 1.
            return utc == default(DateTime) ? string.Empty
                : utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text as it can be shown: control and format characters (zero-width, direction marks)
        /// are written as [U+XXXX], so nothing in a stored note stays hidden from the reader; line
        /// breaks and tabs stay only when <paramref name="keepLines"/> is set.
        /// </summary>
        public static string Visible(string text, bool keepLines = true)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                UnicodeCategory category = char.GetUnicodeCategory(c);
                if (keepLines && (c == '\r' || c == '\n' || c == '\t')) result.Append(c);
                else if (category == UnicodeCategory.Control || category == UnicodeCategory.Format)
                    result.Append("[U+").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture)).Append(']');
                else result.Append(c);
            }
            return result.ToString();
        }

        public static string OneLine(string text, int max = 220)
        {
            // Line breaks and tabs become spaces before Visible, so a multi-line note fits a
            // single grid cell.
            string value = Visible(text.Replace("\r", " ").Replace("\n", " ").Replace("\t", " "), false);
            // The cut keeps max - 1 characters and adds the ellipsis, so the result is exactly max
            // long; for example with max 220 it is 219 characters plus "…".
            return value.Length <= max ? value : value.Substring(0, max - 1) + "…";
        }

        public static string Bytes(long size)
        {
            // Below 1024 the exact byte count is shown; above it one decimal at most, for example
            // 1536 shows as "1.5 KB".
            return size < 1024 ? size.ToString(CultureInfo.InvariantCulture) + " B"
                : (size / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
        }

        /// <summary>Learn services write <c>DateTime.UtcNow.ToString("o")</c>, so parsing it returns UTC; display it with the same age rule as memory notes.</summary>
        public static string LearnedTime(string utc)
        {
            // A string that does not parse is shown as is, and null shows as blank.
            return DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed)
                ? Age(parsed)
                : utc ?? string.Empty;
        }

        static void Add(List<MemoryScopeItem> result, HashSet<string> seen, MemoryScopeItem item)
        {
            // Compared by full path regardless of case, so the first item added for a file wins
            // and keeps its label.
            if (seen.Add(FullPath(item.Path)))
                result.Add(item);
        }
    }
}

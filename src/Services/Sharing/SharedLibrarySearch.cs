using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.OfficeCatalog;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>
    /// Finds the plug-ins, catalog entries, saved tools and saved connections a colleague has shared - in
    /// the currently open model's shared project folder, in the shared office folder, or both - so a plain
    /// question ("is there a connection that welds a finplate", "do we have a bolt set that includes bolt
    /// washers") has an answer with somebody's name on it rather than a guess.
    ///
    /// Two paths, one candidate list:
    ///   - <see cref="Collect"/>    reads the live folders.
    ///   - <see cref="QuickHits"/>  reads the local copy only, so it never waits on a network drive.
    /// </summary>
    internal static class SharedLibrarySearch
    {
        public const string PluginKind = "plugin";
        public const string CatalogKind = "catalog";
        public const string SavedToolKind = "savedtool";
        public const string ConnectionKind = "connection";
        public const string OfficeScope = "office";
        public const string ProjectScope = "project";
        public const int DefaultLimit = 20;
        public const int MaxLimit = 200;
        public const int MaxDescription = 160;

        public static readonly string[] KindFilters = new[] { "plugins", "catalog", "savedtools", "connections", "project", "all" };

        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a", "an", "the", "for", "of", "to", "in", "on", "with", "and", "or", "is", "are", "there", "any",
            "do", "does", "did", "we", "our", "my", "me", "you", "your", "who", "what", "which", "has", "have",
            "had", "find", "show", "list", "share", "shared", "shares", "sharing", "colleague", "colleagues",
            "office", "library", "s", "from", "by", "that", "this", "some", "one", "made", "make", "use",
            "can", "i"
        };

        public const string OffMessage =
            "Sharing is off on this PC: set sharing.folder in config.json (or TEKLA_MCP_SHARING_FOLDER) to the " +
            "office folder every detailer can reach, then restart the server. See docs/sharing.md.";

        private static readonly object QuickSync = new object();

        /// <summary>What the quick search last read, keyed on the copy and the project it resolves to.</summary>
        private static (string Key, List<Candidate> Candidates)? _quick;

        /// <summary>One row under consideration, kept with everything that scored it.</summary>
        internal sealed class Candidate
        {
            public Candidate(SharedLibraryRowDto row, string text, Action<SharedLibraryRowDto> enrich)
            {
                Row = row;
                Text = text;
                Enrich = enrich;
            }

            public SharedLibraryRowDto Row { get; }
            public string Text { get; }
            public Action<SharedLibraryRowDto> Enrich { get; }
            public double Score { get; set; }
        }

        /// <summary>Kind words a user might type, folded onto the kind filters.</summary>
        public static string NormalizeKind(string kind)
        {
            if (string.IsNullOrWhiteSpace(kind)) return "all";
            // Everything but letters is dropped before matching, so "Connection-Plugins", "saved
            // tools" and "saved_tools" all fold to one word. An unknown word gives null, not
            // "all", so the caller can reject it instead of widening the search.
            string folded = new string(kind.Trim().ToLowerInvariant().Where(char.IsLetter).ToArray());
            switch (folded)
            {
                case "plugin": case "plugins": case "connectionplugin": case "connectionplugins":
                    return "plugins";
                case "catalog": case "catalogs": case "officecatalog": case "material": case "materials":
                    // Catalog words fold to the bare catalog kind, which is the same text as its
                    // filter; every other filter is the plural of its kind.
                    return CatalogKind;
                case "savedtool": case "savedtools": case "tool": case "tools":
                    return "savedtools";
                case "connection": case "connections":
                    return "connections";
                case "project":
                    return ProjectScope;
                case "all": case "any":
                    return "all";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The shared project folder the open model resolves to. Null when no model is known yet or the
        /// project could not be resolved.
        /// </summary>
        public static ProjectFolders CurrentProject(ConnectionLibrarySettings library, out string note)
        {
            note = null;
            var ids = OpenModelMemory.Known();
            // The open model comes from memory only, so this never calls Tekla; with no path yet
            // there is no project to resolve.
            if (ids == null || string.IsNullOrWhiteSpace(ids.Value.ModelPath)) {
                note = "No open model is known yet (this tool does not call Tekla), so the shared project " +
                       "is left out; call any model tool, then ask again.";
                return null;
            }
            try {
                var project = ProjectFolders.FromCache(library, ids.Value.ModelName, ids.Value.ModelPath);
                if (!project.IsShared) {
                    // A note the shared folder gives wins. Otherwise the missing project number is
                    // mentioned only when the cache lacks it, since then the project key could not
                    // have been worked out yet.
                    note = project.Shared.Note ?? (ProjectNumberCache.TryGet(
                            ids.Value.ModelPath, ProjectNumberCache.KnownFor, out _, out _)
                        ? null
                        : "The project number of " + ids.Value.ModelName + " was not read from Tekla yet, so " +
                          "its shared project is not known; call any model tool, then ask again.");
                }
                // A project that is not shared is still returned, so the status can report its key
                // and the reason it is not shared.
                return project;
            } catch (Exception ex) {
                note = "The project of " + ids.Value.ModelName + " could not be resolved: " + ex.Message;
                return null;
            }
        }

        /// <summary>How sharing looks to whoever asks: where it points, whether it is reachable, and what you are.</summary>
        public static SharedLibraryStatusDto Status(SharedLibrarySources sources, ProjectFolders project,
            out bool reachable)
        {
            var sharing = SharingSettings.Current;
            var me = SharingIdentity.Current;
            var policy = ApprovalPolicy.Current;
            // The probe is skipped when no folder is configured, so an unconfigured PC reports
            // unreachable without touching the disk.
            reachable = sharing.Folder != null && SharedFolderProbe.IsReachable(sharing.Folder);
            var status = new SharedLibraryStatusDto
            {
                Folder = sharing.Folder,
                Reachable = reachable,
                CopyUtc = SharedMirror.LastCopyUtc(sharing),
                Account = me.Account,
                DisplayName = me.DisplayName,
                Machine = me.Machine,
                AutoApproveOthers = policy.AutoApproveOthers,
                TrustedAuthors = policy.TrustedAuthors.Count == 0 ? null : policy.TrustedAuthors.ToList(),
                Approvals = policy.Describe(),
                Folders = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["plugins"] = sources.Plugins.LibraryFolder,
                    [CatalogKind] = sources.Catalog.Folder,
                    ["savedTools"] = sharing.SavedToolsOfficeFolder,
                    ["connections"] = sharing.ConnectionsOfficeFolder,
                }
            };
            if (project != null) {
                status.Model = project.ModelName;
                status.ProjectKey = project.Shared.Key;
                status.ProjectKeySource = project.Shared.Source;
                status.ProjectFolder = project.Shared.Folder;
            } else {
                // With no project, the key source is still filled in, so the reply says plainly
                // that the project is unknown.
                status.ProjectKeySource = "unknown";
            }
            return status;
        }

        /// <summary>
        /// Every item the two scopes hold that the kind filter allows, each as a candidate that knows how
        /// to enrich and score itself. The project folder only counts when the project is shared; what
        /// could not be located or read is explained in <paramref name="notes"/>.
        /// </summary>
        public static List<Candidate> Collect(SharedLibrarySources sources, ProjectFolders project,
            string kindFilter, string owner, List<string> notes)
        {
            // The filter is matched against both kind and scope. Under "project" every kind
            // passes, but only from the project scope. Any filter not listed here falls to
            // connections, so callers pass only values NormalizeKind returns.
            bool atOffice(string kind, string scope)
            {
                switch (kindFilter) {
                    case "all": return true;
                    case ProjectScope: return scope == ProjectScope;
                    case "plugins": return kind == PluginKind;
                    case CatalogKind: return kind == CatalogKind;
                    case "savedtools": return kind == SavedToolKind;
                    default: return kind == ConnectionKind;
                }
            }

            var candidates = new List<Candidate>();
            // A resolved project that is not shared counts the same as no project: none of its
            // stores are read.
            var shared = project != null && project.IsShared ? project : null;

            // Plug-ins: office every open model, the project only from a shared project.
            if (atOffice(PluginKind, OfficeScope) || atOffice(PluginKind, ProjectScope)) {
                var locations = new List<PluginLocation>();
                if (atOffice(PluginKind, OfficeScope))
                    locations.Add(Safe(() => ConnectionPluginService.Office(sources.Plugins), notes, "office plug-ins"));
                if (shared != null && atOffice(PluginKind, ProjectScope))
                    locations.Add(Safe(() => PluginStore.Located(ProjectScope,
                        shared.StoreFolder("connection-plugins", "connection-plugins"), shared.ModelName), notes,
                        "project plug-ins"));
                // A store that cannot be located or read only adds a note and yields no rows, so
                // one failing store never empties the whole answer.
                foreach (var location in locations.OfType<PluginLocation>()) {
                    Note(notes, location.OfflineNote);
                    candidates.AddRange(Read(() => PluginStore.List(location), notes, "the " + location.Scope + " plug-ins")
                        .Select(e => PluginCandidate(e, sources.Plugins)));
                }
            }

            // Catalog entries: the office catalog only.
            if (atOffice(CatalogKind, OfficeScope)) {
                var location = Safe(() => OfficeCatalogService.OfficeForRead(sources.Catalog), notes, "office catalog");
                if (location != null) {
                    Note(notes, location.OfflineNote);
                    candidates.AddRange(Read(() => OfficeCatalogStore.List(location), notes, "the office catalog")
                        .Select(e => CatalogCandidate(e, sources.Catalog)));
                }
            }

            // Saved tools: office every open model; a project's only from a shared project.
            if (atOffice(SavedToolKind, OfficeScope) || atOffice(SavedToolKind, ProjectScope)) {
                var locations = new List<SavedToolLocation>();
                if (atOffice(SavedToolKind, OfficeScope)) {
                    var location = Safe(() => SavedToolStore.OfficeLocation(), notes, "office saved tools");
                    if (location != null)
                        locations.Add(location);
                }
                if (shared != null && atOffice(SavedToolKind, ProjectScope)) {
                    var folder = shared.StoreFolder("saved-tools", "tools");
                    // Passing null as the notes list keeps the copy's own notes quiet here; its
                    // offline note is carried on the location and added once in the loop below.
                    var read = SharedMirror.ReadRoot(folder, notes: null);
                    // When the live folder is offline, the location points its read folder at the
                    // local copy, so saved tools are still listed, marked offline.
                    locations.Add(read.Offline
                        ? new SavedToolLocation(ProjectScope, shared.ModelName, folder) { ReadFolder = read.Folder, Offline = true, OfflineNote = read.OfflineNote }
                        : new SavedToolLocation(ProjectScope, shared.ModelName, folder));
                }
                foreach (var location in locations) {
                    Note(notes, location.OfflineNote);
                    candidates.AddRange(Read(() => SavedToolStore.List(location), notes, "the " + location.Scope + " saved tools")
                        .Select(SavedToolCandidate));
                }
            }

            // Saved connections: office every open model, a project's only from a shared project.
            if (atOffice(ConnectionKind, OfficeScope) || atOffice(ConnectionKind, ProjectScope)) {
                var locations = new List<ConnectionStoreLocation>();
                if (atOffice(ConnectionKind, OfficeScope)) {
                    var location = Safe(() => ConnectionStore.Office(), notes, "office connections");
                    if (location != null)
                        locations.Add(location);
                }
                if (shared != null && atOffice(ConnectionKind, ProjectScope)) {
                    var location = Safe(() => ConnectionStore.Project(shared), notes, "project connections");
                    if (location != null)
                        locations.Add(location);
                }
                foreach (var location in locations) {
                    // Connections keep their offline note on Note rather than OfflineNote, and it
                    // is only shown when the store really is offline.
                    if (location.Offline)
                        Note(notes, location.Note);
                    // Each store gets its own load notes, and at most three are carried over, so
                    // one store with many bad files cannot flood the reply.
                    var loadNotes = new List<string>();
                    var entries = Read(() => ConnectionStore.Load(location, loadNotes), notes,
                        "the " + location.Scope + " connections");
                    foreach (var carried in loadNotes.Take(3))
                        Note(notes, carried);
                    candidates.AddRange(entries.Select(e => ConnectionCandidate(e, location)));
                }
            }

            // The owner filter is applied last, to every kind at once. What it does with a null or
            // empty owner is up to SharingIdentity.Matches.
            return candidates.Where(c => SharingIdentity.Matches(c.Row.Owner, c.Row.OwnerName, owner)).ToList();
        }

        private static Candidate PluginCandidate(PluginEntry entry, ConnectionPluginSettings settings)
        {
            var definition = entry.Definition;
            string scope = Scope(entry.Location.Scope);
            // Any definition kind other than "component", or no definition at all, is shown as a
            // connection plug-in.
            string type = definition?.Kind == "component" ? "component" : ConnectionKind;
            var row = new SharedLibraryRowDto
            {
                Kind = PluginKind,
                Type = type,
                Scope = scope,
                Name = entry.Name,
                Title = definition?.Title,
                Description = Cut(definition?.Description),
                Owner = PluginStore.OwnerOf(entry),
                OwnerName = PluginStore.OwnerNameOf(entry),
                Revision = definition?.Revision,
                Error = entry.LoadError,
            };
            // The fixed leading words let a generic question such as "plugin" match every plug-in,
            // but only at the lowest text weight of 1.
            string text = Join("plugin plug-in connection plugins", type, definition?.Description,
                definition?.Primary, definition?.Secondaries == null ? null : string.Join(" ", definition.Secondaries),
                definition?.Parameters == null ? null : string.Join(" ", definition.Parameters.Select(x => x.Name)));
            // Enrich runs only for rows that are chosen. The author check and state read files,
            // and an offline entry's author is reported as unknown instead of being checked
            // against the copy.
            return new Candidate(row, text, r => {
                if (definition == null)
                    r.State = "unreadable";
                else {
                    r.AuthorCheck = AuthorCheck.Word(entry.Location.Offline ? AuthorCheckResult.Unknown : PluginStore.CheckAuthor(entry));
                    r.State = ConnectionPluginService.StateWord(entry, settings);
                    string install = "obdedor_connection_plugin action=install name=" + entry.Name + " scope=" + entry.Location.Scope;
                    // A row waiting for approval is told to be approved in the monitor first,
                    // naming its author, so the install command is never offered on its own.
                    r.Use = r.State.StartsWith("waiting", StringComparison.Ordinal)
                        ? "approve it in the monitor (tab Connection plug-ins, written by " + ConnectionPluginService.AuthorWords(entry) + "), then " + install
                        : install;
                    // Duplicating keeps the same name but moves it to the user scope.
                    r.Copy = "obdedor_connection_plugin action=duplicate name=" + entry.Name + " scope=" + entry.Location.Scope +
                             " newName=" + entry.Name + " toScope=user";
                }
            });
        }

        private static Candidate CatalogCandidate(OfficeCatalogEntry entry, OfficeCatalogSettings settings)
        {
            var owner = OfficeCatalogStore.OwnerOf(entry);
            // A failing summary gives null without a note, because both the notes list and the
            // label are null, and the row falls back to the source text alone.
            string summary = entry.File == null ? null : Safe(
                () => OfficeCatalogService.Summary(entry.Kind, entry.File.Properties, entry.File.Files), null, null);
            var row = new SharedLibraryRowDto
            {
                Kind = CatalogKind,
                Type = entry.Kind,
                Scope = OfficeScope,
                Name = entry.Name,
                Description = Cut(summary == null ? entry.File?.Source : summary + (entry.File?.Source == null ? "" : "; " + entry.File.Source)),
                Owner = owner.Owner,
                OwnerName = owner.OwnerName,
                Revision = entry.File?.Revision,
                Error = entry.LoadError,
            };
            // The singular form is added so "material" matches a "materials" entry. Any kind not
            // listed, including bolt kinds, adds bolt words instead.
            string text = Join("catalog office catalog", entry.Kind, Singular(entry.Kind), summary, entry.File?.Source);
            return new Candidate(row, text, r => {
                if (entry.File == null)
                    r.State = "unreadable";
                else {
                    r.AuthorCheck = AuthorCheck.Word(entry.Location.Offline ? AuthorCheckResult.Unknown : OfficeCatalogApprovals.CheckOf(entry));
                    r.State = OfficeCatalogService.StateWord(entry, OfficeCatalogApprovals.State(entry, settings.RequireApproval));
                    string ensure = "obdedor_office_catalog action=ensure kind=" + entry.Kind + " name=" + entry.Name;
                    r.Use = r.State.StartsWith("waiting", StringComparison.Ordinal)
                        ? "approve it in the monitor (tab Office catalog), then " + ensure
                        : ensure + " (a dry run; dryRun=false adds it to the open model)";
                    r.Copy = "obdedor_office_catalog action=duplicate kind=" + entry.Kind + " name=" + entry.Name +
                             " scope=office newName=" + entry.Name + " toScope=user";
                }
            });
        }

        private static Candidate SavedToolCandidate(SavedToolEntry entry)
        {
            var definition = entry.Definition;
            var (account, displayName) = SavedToolStore.OwnerOf(entry);
            var row = new SharedLibraryRowDto
            {
                Kind = SavedToolKind,
                Type = definition?.Category,
                Scope = Scope(entry.Location.Scope),
                Name = entry.Name,
                Title = definition?.Title,
                Description = Cut(definition?.Description),
                Owner = account,
                OwnerName = displayName,
                Revision = definition?.Revision,
                Error = entry.LoadError,
            };
            string text = Join("saved tool tools script", definition?.Category, definition?.Description,
                entry.McpToolName, definition?.Parameters == null ? null : string.Join(" ", definition.Parameters.Select(x => x.Name)));
            return new Candidate(row, text, r => {
                if (definition == null)
                    r.State = "unreadable";
                else {
                    var approval = SavedToolApprovals.State(entry);
                    r.AuthorCheck = AuthorCheck.Word(SavedToolStore.CheckAuthor(entry));
                    r.State = SavedToolService.RowState(entry, approval);
                    string run = "obdedor_run_saved_tool name=" + entry.Name + " scope=" + entry.Location.Scope;
                    // Any state other than Approved, pending or otherwise, sends the user to the
                    // monitor first. The author is named only when AuthorWho gives a string.
                    r.Use = approval != SavedToolApprovalState.Approved
                        ? "approve it in the monitor (tab Saved tools" +
                          (SavedToolService.AuthorWho(entry) is string w ? ", written by " + w : "") + "), then " + run
                        : run + " (also offered as " + entry.McpToolName + " while scripts are on)";
                    r.Copy = "obdedor_list_saved_tools name=" + entry.Name + " scope=" + entry.Location.Scope +
                             ", then obdedor_save_tool with its script and scope=user";
                }
            });
        }

        private static Candidate ConnectionCandidate(ConnectionLibraryEntry entry, ConnectionStoreLocation location)
        {
            string scope = Scope(location.Scope);
            var row = new SharedLibraryRowDto
            {
                Kind = ConnectionKind,
                Type = entry.Tool,
                Scope = scope,
                Name = entry.Name,
                Title = entry.PrimaryProfile == null && entry.SecondaryProfile == null
                    ? null
                    : (entry.SecondaryProfile ?? "?") + " into " + (entry.PrimaryProfile ?? "?"),
                Description = Cut(entry.Description),
                Owner = SharedOwnership.EffectiveOwner(entry.Owner, entry.Author),
                OwnerName = entry.OwnerName,
                Revision = entry.Revision,
            };
            string text = Join("connection connections saved connection joint", entry.Tool, entry.Description,
                entry.PrimaryProfile, entry.SecondaryProfile, entry.Source, entry.Component?.Kind);
            return new Candidate(row, text, r => {
                // The author check is skipped (null, not "unknown") when offline, when author,
                // revision or path is missing, or when the entry comes from a combined
                // connections.json file instead of a file of its own.
                r.AuthorCheck = location.Offline || entry.Author == null || entry.Revision == null ||
                                 entry.StoredPath == null || entry.StoredPath.EndsWith(
                                     "connections.json", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : AuthorCheck.Word(AuthorCheck.Verify(entry.StoredPath, entry.Author));
                r.State = location.Offline ? "offline copy" : "usable";
                r.Use = "obdedor_apply_connection name=" + entry.Name + " (a dry run on the selected members; " +
                        "allJoints=true for every joint among them)" +
                        (scope == OfficeScope ? "; a project entry of the same name is applied first" : "");
                // Only office entries offer a copy into the project library; a project entry is
                // already there.
                r.Copy = scope == OfficeScope
                    ? "obdedor_edit_connection name=" + entry.Name + " scope=office copyTo=" + entry.Name +
                      " (your copy in the project library)"
                    : null;
            });
        }

        /// <summary>
        /// Every scope other than "project" is reported as office, so a store's own scope names
        /// never reach the rows.
        /// </summary>
        private static string Scope(string scope) => scope == ProjectScope ? ProjectScope : OfficeScope;

        /// <summary>Plug-ins first, then connections, then saved tools, then the rest.</summary>
        private static int KindOrder(string kind)
        {
            switch (kind) {
                case PluginKind: return 0;
                case ConnectionKind: return 1;
                case SavedToolKind: return 2;
                default: return 3;
            }
        }

        /// <summary>Whether the owner text is exactly <paramref name="word"/>, not a longer word starting with it.</summary>
        private static bool OwnerHas(string owner, string word) =>
            owner.Split(' ', '\\', '(', ')').Any(part => part == word);

        private static string Singular(string kind)
        {
            switch (kind) {
                case "materials": return "material";
                case "shapes": return "shape";
                case "profiles": return "profile";
                // Every catalog kind not listed above is treated as a bolt kind.
                default: return "bolt standard bolts";
            }
        }

        private static string Join(params string[] parts) =>
            string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

        /// <summary>A description short enough to read in a list.</summary>
        public static string Cut(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string clean = text.Trim().Replace("\r", " ").Replace("\n", " ");
            // Example: a 200-character text keeps 157 characters, trimmed, then "...", so the
            // result is never longer than 160.
            return clean.Length <= MaxDescription ? clean : clean.Substring(0, MaxDescription - 3).TrimEnd() + "...";
        }

        private static void Note(List<string> notes, string note)
        {
            // Notes are deduplicated by exact text, so the same offline warning from several
            // stores shows once. A null list quietly drops notes.
            if (notes != null && !string.IsNullOrWhiteSpace(note) && !notes.Contains(note))
                notes.Add(note);
        }

        /// <summary>Turns the words of <paramref name="query"/> into the lower-case keywords to score on.</summary>
        public static List<string> Words(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<string>();
            var words = new List<string>();
            var current = new StringBuilder();
            // The space added at the end flushes the last word. Underscores stay inside words so
            // tool names like obdedor_run stay whole. Duplicates and stop words are dropped, so
            // "the bolt bolt" gives one keyword.
            foreach (char c in query.ToLowerInvariant() + " ") {
                if (char.IsLetterOrDigit(c) || c == '_') current.Append(c);
                else if (current.Length > 0) {
                    string word = current.ToString();
                    if (!StopWords.Contains(word) && !words.Contains(word)) words.Add(word);
                    current.Clear();
                }
            }
            return words;
        }

        /// <summary>
        /// Scores each candidate: an exact name beats a name hit, found in the title beats found in the
        /// description, and a word that names the person who shared it stands on its own rather than being
        /// dragged down by a long description. Rows with no score are left out - asking about something
        /// nobody shared is an empty answer, not the first arbitrary row.
        /// </summary>
        public static List<Candidate> Rank(IEnumerable<Candidate> candidates, string query)
        {
            var words = Words(query);
            string exact = (query ?? string.Empty).Trim();
            var scored = new List<Candidate>();
            foreach (var candidate in candidates) {
                double score = 0;
                // With no keywords every candidate scores 1, so an empty question lists
                // everything, in kind and name order.
                if (words.Count == 0) {
                    score = 1;
                } else {
                    string name = candidate.Row.Name.ToLowerInvariant();
                    string title = (candidate.Row.Title ?? string.Empty).ToLowerInvariant();
                    // The owner text joins the account, the user part of the account and the
                    // display name, so any one of them can match a word.
                    string owner = (candidate.Row.Owner ?? string.Empty) + " " +
                                   (candidate.Row.Owner == null ? string.Empty : SharingIdentity.UserOf(candidate.Row.Owner)) + " " +
                                   (candidate.Row.OwnerName ?? string.Empty);
                    owner = owner.ToLowerInvariant();
                    string text = candidate.Text.ToLowerInvariant();
                    foreach (string word in words)
                        score += name == word ? 6 : name.Contains(word) ? 4 : title.Contains(word) ? 3 :
                                 OwnerHas(owner, word) ? 3 : text.Contains(word) ? 1 : 0;
                    // The whole question found in the name adds 4 more. Queries of two letters or
                    // fewer are left out, since they would turn up inside almost any name.
                    if (exact.Length > 2 && name.IndexOf(exact, StringComparison.OrdinalIgnoreCase) >= 0)
                        score += 4;
                }
                // Candidates scoring zero are dropped. Score is set only on kept rows, so a
                // candidate reused from the cache keeps its last score until it is ranked again.
                if (score > 0) {
                    candidate.Score = score;
                    scored.Add(candidate);
                }
            }
            // Ties go to kind order and then to name, ignoring case, so the same question always
            // lists rows in the same order.
            return scored
                .OrderByDescending(c => c.Score)
                .ThenBy(c => KindOrder(c.Row.Kind))
                .ThenBy(c => c.Row.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Enriches the chosen candidates - the expensive part, a read of each entry's file - and returns
        /// the rows, carrying what could not be read as "unreadable" rather than dropping it.
        /// </summary>
        public static List<SharedLibraryRowDto> Finish(IEnumerable<Candidate> chosen, List<string> notes)
        {
            var rows = new List<SharedLibraryRowDto>();
            foreach (var candidate in chosen) {
                try {
                    candidate.Enrich?.Invoke(candidate.Row);
                } catch (Exception ex) {
                    // A state the enrich step already set survives a later exception; only a row
                    // with no state is marked unreadable.
                    candidate.Row.State = candidate.Row.State ?? "unreadable";
                    Note(notes, candidate.Row.Kind + " " + candidate.Row.Name + ": " + ex.Message);
                }
                // Load errors are reported as notes but the row is still returned.
                if (candidate.Row.Error != null)
                    Note(notes, candidate.Row.Kind + " " + candidate.Row.Name + " could not be read: " + Cut(candidate.Row.Error));
                rows.Add(candidate.Row);
            }
            return rows;
        }

        /// <summary>
        /// Who is in the shared folder: one row per person's identity file, plus one per share on its face -
        /// somebody's entry is shown even without an identity file, so "who shares the most" does not miss
        /// someone only because their identity file has not been written.
        /// </summary>
        public static List<SharedLibraryPersonDto> People(IReadOnlyList<SharedPersonFile> files,
            IEnumerable<Candidate> entries, string owner)
        {
            var people = new Dictionary<string, SharedLibraryPersonDto>(StringComparer.OrdinalIgnoreCase);
            // Identity files go in first, keyed on account without case. A later file with the
            // same account replaces the earlier one.
            foreach (var file in files)
                people[file.Account] = new SharedLibraryPersonDto
                {
                    Account = file.Account,
                    DisplayName = file.DisplayName,
                    Machines = file.Machines.Count == 0 ? null : file.Machines.ToList(),
                    LastSeenUtc = file.LastSeenUtc is DateTime when ? DateTime.SpecifyKind(when, DateTimeKind.Utc) : (DateTime?)null,
                };
            foreach (var candidate in entries) {
                // Shares with no owner are not counted for anyone.
                if (string.IsNullOrWhiteSpace(candidate.Row.Owner)) continue;
                if (!people.TryGetValue(candidate.Row.Owner, out var person))
                    people[candidate.Row.Owner] = person = new SharedLibraryPersonDto
                    {
                        Account = candidate.Row.Owner,
                        DisplayName = candidate.Row.OwnerName,
                    };
                // An identity file with no display name borrows the name from the first share that
                // has one.
                if (person.DisplayName == null) person.DisplayName = candidate.Row.OwnerName;
                switch (candidate.Row.Kind) {
                    case PluginKind: person.Plugins++; break;
                    case CatalogKind: person.Catalog++; break;
                    case SavedToolKind: person.SavedTools++; break;
                    // Every kind not listed above is counted as a connection.
                    default: person.Connections++; break;
                }
            }
            foreach (var person in people.Values)
                person.You = SharingIdentity.IsMe(person.Account) ? true : (bool?)null;
            return people.Values
                .Where(p => SharingIdentity.Matches(p.Account, p.DisplayName, owner))
                .OrderByDescending(p => p.LastSeenUtc ?? DateTime.MinValue)
                .ThenBy(p => p.DisplayName ?? p.Account, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The project folder the open model resolves to right now, read from the two caches the tool
        /// maintains as it goes - nothing that calls Tekla. Null when nothing is known yet.
        /// </summary>
        private static string ProjectFolderFromCache(SharingSettings sharing)
        {
            var ids = OpenModelMemory.Known();
            // The key is worked out from cached ids only. A missing project number is passed on as
            // null, and ProjectKey.Resolve decides whether the path alone is enough for a key.
            if (!sharing.Projects || ids == null || string.IsNullOrWhiteSpace(ids.Value.ModelPath))
                return null;
            ProjectNumberCache.TryGet(ids.Value.ModelPath, ProjectNumberCache.KnownFor, out string number, out _);
            string key = ProjectKey.Resolve(ids.Value.ModelPath, number).Key;
            return key == null ? null : sharing.ProjectFolder(key);
        }

        /// <summary>
        /// Every shared store under the local copy, each as a candidate that knows how to enrich and score
        /// itself. Built from the copy alone (no network path is tried); the folders are found relative to
        /// the configured shared folder, because the copy mirrors the shared folder rather than being it.
        /// </summary>
        private static List<Candidate> CollectFromCopy(SharedLibrarySources sources, SharingSettings sharing)
        {
            var candidates = new List<Candidate>();
            var notes = new List<string>();
            string shared = sharing.Folder;
            string projectFolder = ProjectFolderFromCache(sharing);
            string Local(string folder)
            {
                if (folder == null) return null;
                // A live store outside the shared folder has no relative path, so it has no copy
                // and is skipped.
                string relative = SharedMirror.RelativeTo(shared, folder);
                return relative == null ? null : Path.Combine(SharedMirror.MirrorFolderFor(shared), relative);
            }

            // Plug-ins: office, and the project when the open model resolved to one. A store that is not
            // under the shared folder is simply not in the copy.
            foreach (var (scope, folder) in new[] {
                (OfficeScope, Local(sources.Plugins.LibraryFolder)),
                (ProjectScope, projectFolder == null ? null : Local(Path.Combine(projectFolder, "connection-plugins"))),
            }) {
                if (folder == null || !Directory.Exists(folder)) continue;
                // Rows read from the copy are always marked offline, so Enrich never checks
                // authors against files from the copy.
                var location = new PluginLocation(scope, folder) { Shared = true, Offline = true };
                // A null label means read failures are silent here. The local notes list is never
                // returned.
                candidates.AddRange(Read(() => PluginStore.List(location), notes, null)
                    .Select(e => PluginCandidate(e, sources.Plugins)));
            }

            {
                string folder = Local(sources.Catalog.Folder);
                if (folder != null && Directory.Exists(folder)) {
                    var location = new OfficeCatalogLocation(OfficeScope, folder) { Offline = true, LiveFolder = sources.Catalog.Folder };
                    candidates.AddRange(Read(() => OfficeCatalogStore.List(location), notes, null)
                        .Select(e => CatalogCandidate(e, sources.Catalog)));
                }
            }

            foreach (var (scope, folder) in new[] {
                (OfficeScope, sharing.SavedToolsOfficeFolder),
                (ProjectScope, projectFolder == null ? null : Path.Combine(projectFolder, "saved-tools")),
            }) {
                if (folder == null) continue;
                string local = Local(folder);
                if (local == null || !Directory.Exists(local)) continue;
                // The location keeps the live folder as its path and reads from the copy, so scope
                // and later commands refer to the shared store.
                var location = new SavedToolLocation(scope, null, folder) { ReadFolder = local, Offline = true };
                candidates.AddRange(Read(() => SavedToolStore.List(location), notes, null).Select(SavedToolCandidate));
            }

            foreach (var (scope, folder) in new[] {
                (OfficeScope, sharing.ConnectionsOfficeFolder),
                (ProjectScope, projectFolder == null ? null : Path.Combine(projectFolder, "connections")),
            }) {
                if (folder == null) continue;
                string local = Local(folder);
                if (local == null || !Directory.Exists(local)) continue;
                var location = new ConnectionStoreLocation(scope, true, folder, local, true, true, null);
                candidates.AddRange(Read(() => ConnectionStore.Load(location), notes, null)
                    .Select(e => ConnectionCandidate(e, location)));
            }

            return candidates;
        }

        /// <summary>
        /// One pass over the local copy for <c>obdedor_find_tools</c>: the best-scoring shares for the request,
        /// each with the tool it is used through. Built only from the copy, so it never blocks on a network
        /// drive. The scan is cached on the copy's stamp and the project, so asking twice reads nothing on
        /// the second go. Empty when sharing is off, nothing was copied yet or the request has no keywords.
        /// </summary>
        public static List<SharedLibraryHitDto> QuickHits(SharedLibrarySources sources, string query, int max = 3)
        {
            try {
                var sharing = SharingSettings.Current;
                // Nothing is read until a copy exists and the question has keywords. The copy time
                // goes into the cache key, so a new copy invalidates the scan.
                if (sharing.Folder == null || SharedMirror.LastCopyUtc(sharing) is not DateTime copied || Words(query).Count == 0)
                    return new List<SharedLibraryHitDto>();
                // The key uses invariant ticks, so it does not depend on culture. A change of open
                // project also changes the key.
                string key = sharing.Folder + "|" + copied.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                             "|" + (ProjectFolderFromCache(sharing) ?? string.Empty);
                List<Candidate> candidates;
                // The scan runs under the lock, so two searches at once never both rebuild it.
                // Cached Candidate objects are shared, and Rank writes their Score.
                lock (QuickSync) {
                    if (_quick is var cached && cached != null && cached.Value.Key == key)
                        candidates = cached.Value.Candidates;
                    else
                        _quick = (key, candidates = CollectFromCopy(sources, sharing));
                }
                return Rank(candidates, query)
                    .Where(c => c.Score >= 3)
                    .Take(max)
                    .Select(c => new SharedLibraryHitDto(c.Row.Name, c.Row.Kind,
                        c.Row.OwnerName ?? c.Row.Owner, QuickUse(c.Row)))
                    .ToList();
            } catch (Exception ex) {
                SharingLog.Warn("The shared library could not be searched for obdedor_find_tools: " + ex.Message);
                return new List<SharedLibraryHitDto>();
            }
        }

        /// <summary>Forgets what a quick search last read.</summary>
        public static void ForgetQuick()
        {
            lock (QuickSync)
                _quick = null;
        }

        /// <summary>The tool a share is used through.</summary>
        private static string QuickUse(SharedLibraryRowDto row)
        {
            switch (row.Kind) {
                case PluginKind:
                    // The plug-in and saved-tool commands carry the row's scope; the catalog
                    // command carries its kind.
                    return "obdedor_connection_plugin action=install name=" + row.Name + " scope=" + row.Scope;
                case CatalogKind:
                    return "obdedor_office_catalog action=ensure kind=" + row.Type + " name=" + row.Name;
                case SavedToolKind:
                    return "obdedor_run_saved_tool name=" + row.Name + " scope=" + row.Scope;
                default:
                    return "obdedor_apply_connection name=" + row.Name;
            }
        }

        /// <summary>
        /// One pass of the shared mirror. Forgets what the reachability probe last learned about the folder
        /// first, writes the identity file when the folder was reachable, and forgets the quick-search scan
        /// so the next search reads the fresh copy.
        /// </summary>
        public static SharedLibrarySyncDto Sync(SharingSettings sharing)
        {
            // The probe's cached answer is cleared first, so this sync and later status checks
            // look at the folder afresh.
            SharedFolderProbe.Forget(sharing.Folder);
            var result = SharedMirror.SyncNow(sharing);
            // The identity file is only touched after a reachable sync, and even then only when it
            // is due.
            bool peopleWritten = result.Reachable && SharingPeople.TouchIfDue(sharing, force: false);
            // The quick scan is dropped even when the sync failed; the next search rebuilds it
            // against the copy stamp.
            ForgetQuick();
            return new SharedLibrarySyncDto
            {
                Ran = result.Ran,
                Reachable = result.Reachable,
                Copied = result.Copied,
                Removed = result.Removed,
                Unchanged = result.Unchanged,
                CopyUtc = result.CopyUtc,
                Error = result.Error,
                PeopleFileWritten = peopleWritten,
            };
        }

        private static T Safe<T>(Func<T> read, List<string> notes, string what) where T : class
        {
            try { return read(); }
            catch (Exception ex) { if (what != null) Note(notes, "The " + what + " could not be located: " + ex.Message); return null; }
        }

        private static IEnumerable<T> Read<T>(Func<IEnumerable<T>> read, List<string> notes, string what)
        {
            // The list is made inside the try, so a lazy sequence that fails partway is caught
            // here and does not fail later in the caller.
            try { return read().ToList(); }
            catch (Exception ex) {
                // The label is capitalised because it starts the note sentence. When the label is
                // null, the failure is swallowed with no note.
                if (what != null) Note(notes, char.ToUpperInvariant(what[0]) + what.Substring(1) + " could not be read: " + ex.Message);
                return Array.Empty<T>();
            }
        }
    }
}

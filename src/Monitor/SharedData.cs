using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor
{
    // The Monitor's read layer for the shared folder. Every number on the
    // sharing page comes from here: the storage line, the sync chip and the
    // people list all come from one result computed once.

    // A folder's worth of shared things, for the Monitor. People and waiting
    // are the two things the user acts on, so they lead; the catalog follows,
    // with publisher and last-edited on every row.
    internal sealed class SharedSnapshot
    {
        public SharedStatus Status { get; init; }
        public List<SharedPersonRow> People { get; init; } = new List<SharedPersonRow>();
        public List<SharedWaiting> Waiting { get; init; } = new List<SharedWaiting>();
        public List<SharedItem> Items { get; init; } = new List<SharedItem>();
        public List<SharedProjectInfo> Projects { get; init; } = new List<SharedProjectInfo>();
        public List<string> Problems { get; init; } = new List<string>();
        // When this was read, so the page can say how current it is without
        // re-reading. UTC, like the items' own timestamps.
        public DateTime ReadUtc { get; init; } = DateTime.UtcNow;
    }

    /// <summary>
    /// The page's catalog sections: Kinds lists them in display order, and the constants name the
    /// same strings so items and the list cannot drift apart.
    /// </summary>
    internal sealed class SharedCatalog
    {
        public static readonly string[] Kinds = { "Plug-ins", "Catalog", "Saved tools", "Connections", "Standards" };
        public const string PluginsKind = "Plug-ins";
        public const string CatalogKind = "Catalog";
        public const string SavedToolsKind = "Saved tools";
        public const string ConnectionsKind = "Connections";
        public const string StandardsKind = "Standards";

        private readonly string _configFile;

        // The last read of the shared projects: the key it was read for, when,
        // and what it found.
        private static (string, DateTime, List<SharedProjectInfo>)? _cache;

        public SharedCatalog(string configFile)
        {
            _configFile = configFile;
        }

        public string ConfigFile { get { return ConfigFileEditor.TargetPath(_configFile); } }

        public SharedStatus ReadStatus()
        {
            // Reloads the approval policy from this Monitor's config file before it is read below,
            // so auto-approve and trusted authors reflect the file as it is now.
            ApprovalPolicy.Follow(_configFile);
            var settings = SharingSettings.Current;
            var me = SharingIdentity.Current;
            var policy = ApprovalPolicy.Current;
            if (!settings.Enabled)
            {
                return new SharedStatus(false, null, false, null, null, me.Account, me.DisplayName,
                    policy.AutoApproveOthers, policy.TrustedAuthors, settings.Projects, settings.MirrorSeconds, settings.Problem, ConfigFile);
            }

            // Reachability is probed every time the status is read; an unreachable share keeps its
            // folder and adds an offline note built from the last mirror copy.
            bool reachable = SharedFolderProbe.IsReachable(settings.Folder);
            DateTime? lastCopyUtc = SharedMirror.LastCopyUtc(settings);
            return new SharedStatus(true, settings.Folder, reachable, lastCopyUtc, reachable ? null : SharedMirror.OfflineNote(lastCopyUtc), me.Account, me.DisplayName,
                policy.AutoApproveOthers, policy.TrustedAuthors, settings.Projects, settings.MirrorSeconds, settings.Problem, ConfigFile);
        }

        public SharedSnapshot Load()
        {
            var status = ReadStatus();
            var problems = new List<string>();
            // With sharing off there is nothing to list, so the snapshot carries only the status
            // and empty lists.
            if (!status.Enabled) return new SharedSnapshot { Status = status };

            var settings = SharingSettings.Current;
            var items = new List<SharedItem>();
            var waiting = new List<SharedWaiting>();
            // Project folders found once; the fresh flag lets the page's
            // Refresh button reach past the cache.
            var projects = SharedProjects(settings, fresh: true);

            string readErr;
            // A failed config load is not checked here; any section that then throws is caught by
            // Guard and shown as a problem line.
            var config = ConfigFileEditor.Load(ConfigFileEditor.TargetPath(_configFile), out readErr);

            // The sections run in this order and all append into the same items and waiting lists,
            // so people, read after them, can count what each published.
            Guard(what: "connection plug-ins", problems, () => ReadPlugins(config, projects, items, waiting));
            Guard(what: "saved tools", problems, () => ReadSavedTools(projects, items, waiting));
            Guard(what: "the office catalog", problems, () => ReadOfficeCatalog(config, items, waiting));
            Guard(what: "connections", problems, () => ReadConnections(projects, items));
            Guard(what: "project standards", problems, () => ReadStandards(projects, items));

            var people = new List<SharedPersonRow>();
            Guard(what: "people", problems, () =>
            {
                foreach (var person in SharingPeople.List(settings))
                {
                    // Publishing counts per owner from the same items that are
                    // listed above.
                    var publishing = new Dictionary<string, int>(StringComparer.Ordinal);
                    // Accounts are matched trimmed and case-insensitively, so "Ann " and "ann"
                    // count as one owner; items with no owner are never counted.
                    foreach (var item in items.Where(i => string.Equals(i.OwnerAccount?.Trim(), person.Account.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        int count;
                        publishing[item.Kind] = publishing.TryGetValue(item.Kind, out count) ? count + 1 : 1;
                    }
                    people.Add(new SharedPersonRow(person, SharingIdentity.IsMe(person.Account), publishing));
                }
            });

            return new SharedSnapshot
            {
                Status = status,
                People = people,
                // Each kind is its own approval (a plug-in is not approved by a
                // saved tool of the same name), so waiting is grouped by kind.
                Waiting = waiting.OrderBy(w => w.Kind).ThenBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                Items = items,
                Projects = projects,
                Problems = problems
            };
        }

        // --- shared projects ---

        internal static void ResetCache()
        {
            lock (CacheSync)
            {
                _cache = null;
            }
        }

        // The projects on the share, one per folder, in folder-name order. An
        // offline share is read from its last mirror, marked. A read is reused
        // for a short while unless a fresh one is asked for.
        public static List<SharedProjectInfo> SharedProjects(SharingSettings settings = null, bool fresh = false)
        {
            var projects = new List<SharedProjectInfo>();
            try
            {
                settings = settings ?? SharingSettings.Current;
                if (!settings.Enabled || !settings.Projects) return projects;
                string root = settings.FolderFor("projects");
                if (root == null) return projects;

                // The key includes the forced-offline flag, so switching it never serves a read
                // made in the other mode.
                string cacheKey = root + "|" + (SharedFolderProbe.ForcedOffline ? "forced" : "live");
                lock (CacheSync)
                {
                    // A cached read is used only for the same key and within CacheFor; e.g. a read
                    // at 10:00:00 is reused until 10:00:20.
                    if (!fresh && _cache.HasValue)
                    {
                        var hit = _cache.Value;
                        if (hit.Item1 == cacheKey && DateTime.UtcNow - hit.Item2 < CacheFor)
                            return hit.Item3.ToList();
                    }
                }

                var read = SharedMirror.ReadRoot(root, settings);
                // A missing read folder returns an empty list and is not cached, so the next call
                // tries again.
                if (!Directory.Exists(read.Folder)) return projects;

                foreach (string dir in Directory.GetDirectories(read.Folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    string key = Path.GetFileName(dir);
                    // Housekeeping folders on the share are not projects and are skipped.
                    if (string.IsNullOrEmpty(key) || SharedWrite.IsHousekeeping(key)) continue;

                    // The project file is read through the share path, while the row also keeps
                    // dir, the folder actually listed, which is the mirror when offline.
                    var file = SharedProject.ReadFile(Path.Combine(root, key), settings);
                    projects.Add(new SharedProjectInfo(key, file?.ProjectName,
                        file?.ModelNamesSeen ?? Array.Empty<string>(),
                        Path.Combine(root, key), dir, read.Offline, file?.CreatedByName ?? (file?.CreatedBy != null ? SharingIdentity.UserOf(file.CreatedBy) : null),
                        file?.UpdatedUtc));
                }

                lock (CacheSync)
                {
                    _cache = (cacheKey, DateTime.UtcNow, projects.ToList());
                }
            }
            catch (Exception)
            {
            }
            return projects;
        }

        // The shared project a model belongs to. The project id file in the
        // model's folder decides, so the project is recognised after the model
        // is renamed; its name is only the fallback, and only while exactly one
        // shared project carries that name. An ambiguous name answers null
        // (project-less) rather than guessing between two projects' things.
        public static SharedProjectInfo ProjectOf(IReadOnlyList<SharedProjectInfo> projects, string modelName, string modelFolder, out string source)
        {
            source = null;
            // With no projects and project sharing off, there is nothing to match against, so the
            // answer is null without reading the model folder.
            if (projects.Count == 0)
            {
                // No project listed. With project sharing on, the model's own
                // project id is still read, so a project whose folders could
                // not be listed is still recognised.
                var s = SharingSettings.Current;
                if (s == null || !s.Enabled || !s.Projects) return null;
            }
            string key = ProjectKey.ReadFileKey(modelFolder);
            if (key != null)
            {
                source = "project-id.json";
                var known = projects.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
                // A project id that matches no listed project still yields a bare project with
                // that key and empty folders, so the model keeps its project.
                return known ?? new SharedProjectInfo(key, null, Array.Empty<string>(), string.Empty, string.Empty, false, null, null);
            }

            string wanted = NormalModelName(modelName);
            if (wanted.Length == 0) return null;
            var matches = projects.Where(p => p.ModelNames.Any(n => string.Equals(NormalModelName(n), wanted, StringComparison.OrdinalIgnoreCase))).ToList();
            if (matches.Count != 1) return null; // a name is only a guess; none or several answer null
            source = "model name in project.json";
            return matches[0];
        }
        private static string NormalModelName(string name)
        {
            string value = (name ?? string.Empty).Trim();
            // "Frame.db1" and "Frame" compare equal; only a trailing ".db1" is removed, after
            // trimming.
            return value.EndsWith(".db1", StringComparison.OrdinalIgnoreCase) ? value.Substring(0, value.Length - 4) : value;
        }

        // Where a shared project's plug-ins live, as the rest of the service
        // knows that store.
        public static PluginLocation PluginLocationOf(SharedProjectInfo project)
        {
            return PluginStore.Located("project", Path.Combine(project.Folder, "connection-plugins"), project.Label);
        }

        // Where a shared project's saved tools live: their home is their shared
        // place, their reads fall back to this Monitor's copy of it while the
        // share is unreachable.
        public static SavedToolLocation SavedToolLocationOf(SharedProjectInfo project)
        {
            string home = Path.Combine(project.Folder, "saved-tools");
            string under = Path.Combine(project.ReadFolder, "saved-tools");
            // Offline, writes still aim at the shared place while reads come from the mirror, with
            // a note from the last copy time.
            return project.Offline
                ? new SavedToolLocation("project", project.Label, home) { ReadFolder = under, Offline = true, OfflineNote = SharedMirror.OfflineNote(SharedMirror.LastCopyUtc(null)) }
                : new SavedToolLocation("project", project.Label, home);
        }

        // --- the sections ---

        private void ReadPlugins(TeklaMcpServerConfig config, List<SharedProjectInfo> projects, List<SharedItem> items, List<SharedWaiting> waiting)
        {
            var settings = ConnectionPluginSettings.Resolve(config.ConnectionPlugins, BinPath(config), _configFile, EnvVars.Get);
            // The office store and every shared project's.
            var locations = new List<PluginLocation>();
            locations.Add(ConnectionPluginService.Office(settings));
            locations.AddRange(projects.Select(PluginLocationOf));

            foreach (var entry in locations.SelectMany(PluginStore.List))
            {
                // Entries whose definition could not be read are neither listed nor offered for
                // approval.
                if (entry.Definition == null) continue;
                string owner = PluginStore.OwnerOf(entry);
                items.Add(new SharedItem(PluginsKind, entry.Name, ScopeOf(entry.Location), owner, PluginStore.OwnerNameOf(entry)));

                // A revoked entry is never offered again, even when it still waits for approval.
                if (PluginApprovals.WaitsForYou(entry) && !PluginApprovals.IsRevoked(entry))
                {
                    string author = PluginStore.AuthorOf(entry);
                    waiting.Add(new SharedWaiting(SharedKind.Plugin, entry.Name, ScopeOf(entry.Location), entry.Definition.Revision,
                        author, ConnectionPluginService.AuthorWords(entry), AuthorCheck.Word(PluginStore.CheckAuthor(entry)), TrustedAuthors.IsTrusted(author), author != null, entry));
                }
            }
        }

        private void ReadSavedTools(List<SharedProjectInfo> projects, List<SharedItem> items, List<SharedWaiting> waiting)
        {
            // The office store and every shared project's.
            var locations = new List<SavedToolLocation>();
            var office = SavedToolStore.OfficeLocation();
            if (office != null) locations.Add(office);
            locations.AddRange(projects.Select(SavedToolLocationOf));

            foreach (var row in SavedToolsCatalog.Load(locations))
            {
                if (row.Entry.Definition == null) continue;
                var owner = SavedToolStore.OwnerOf(row.Entry);
                var scope = row.Entry.Location.IsOffice ? "office" : row.Entry.Location.Project ?? "project";
                items.Add(new SharedItem(SavedToolsKind, row.Entry.Name, scope, owner.Item1, owner.Item2));

                // Rows without author text are listed but not offered for approval.
                if (row.NeedsApproval && !row.Revoked && row.AuthorText != null)
                {
                    string author = SavedToolStore.AuthorOf(row.Entry);
                    waiting.Add(new SharedWaiting(SharedKind.SavedTool, row.Entry.Name, scope, row.Entry.Definition.Revision,
                        author, row.AuthorText, row.AuthorCheckText, TrustedAuthors.IsTrusted(author), author != null, row));
                }
            }
        }

        private void ReadOfficeCatalog(TeklaMcpServerConfig config, List<SharedItem> items, List<SharedWaiting> waiting)
        {
            var settings = OfficeCatalogSettings.Resolve(config.OfficeCatalog, BinPath(config), _configFile, EnvVars.Get);
            foreach (var entry in OfficeCatalogService.All(settings, "office", null))
            {
                if (entry.File == null) continue;
                var owner = OfficeCatalogStore.OwnerOf(entry);
                items.Add(new SharedItem(CatalogKind, OfficeCatalogKinds.Singular(entry.Kind) + " " + entry.Name, "office", owner.Item1, owner.Item2));

                var status = OfficeCatalogApprovals.State(entry, settings.RequireApproval);
                var author = entry.File?.Author;
                // Only pending or changed entries by an author other than the current user are
                // offered; entries without an author are never offered.
                if ((status == OfficeCatalogApprovalState.Pending || status == OfficeCatalogApprovalState.Changed) && !string.IsNullOrWhiteSpace(author)
                    && !SharingIdentity.IsMe(author) && !OfficeCatalogApprovals.IsRevoked(entry))
                {
                    waiting.Add(new SharedWaiting(SharedKind.OfficeCatalog, OfficeCatalogKinds.Singular(entry.Kind) + " " + entry.Name, "office", entry.File.Revision,
                        author, SharingIdentity.UserOf(author), AuthorCheck.Word(OfficeCatalogApprovals.CheckOf(entry)), TrustedAuthors.IsTrusted(author), false, entry));
                }
            }
        }

        private static void ReadConnections(List<SharedProjectInfo> projects, List<SharedItem> items)
        {
            var office = ConnectionStore.Office(null);
            if (office != null)
            {
                foreach (var c in ConnectionStore.Load(office, null))
                    items.Add(new SharedItem(ConnectionsKind, c.Name, "office", SharedOwnership.EffectiveOwner(c.Owner, c.Author), c.OwnerName));
            }
            foreach (var project in projects)
            {
                foreach (var c in ConnectionStore.LoadFolder(Path.Combine(project.ReadFolder, "connections"), null))
                    items.Add(new SharedItem(ConnectionsKind, c.Name, project.Label, SharedOwnership.EffectiveOwner(c.Owner, c.Author), c.OwnerName));
            }
        }

        private static void ReadStandards(List<SharedProjectInfo> projects, List<SharedItem> items)
        {
            foreach (var project in projects)
            {
                string file = ProjectStandards.PathIn(project.ReadFolder);
                if (!File.Exists(file)) continue;
                var standards = ProjectStandards.Load(file);
                if (standards == null) continue;
                // At most one standards row per project, named by its key.
                items.Add(new SharedItem(StandardsKind, "standards of " + project.Key, project.Label, SharedOwnership.EffectiveOwner(standards.Owner, standards.Author), standards.OwnerName));
            }
        }

        // --- row actions ---

        // Approve the exact revision the row was read from, through the item's
        // own surface's approvals - nothing here fabricates approval state.
        // Returns a problem line when the entry changed on the share since it
        // was listed, null on success.
        public static string Approve(SharedWaiting item)
        {
            try
            {
                object entry = item.Entry;
                if (entry is PluginEntry p)
                {
                    // The entry is re-read and its content hash compared, so only the exact
                    // revision that was listed is approved; any change since then refuses.
                    var now = PluginStore.Read(p.Location, p.Folder);
                    if (now.Definition == null || now.ContentHash != p.ContentHash)
                        return "The definition changed on the share since it was listed; refresh and read it again before approving.";
                    PluginApprovals.Approve(p);
                }
                else if (entry is SavedToolRow t)
                {
                    var now = SavedToolsCatalog.Reread(t);
                    if (now.Entry.Definition == null || now.Entry.ContentHash != t.Entry.ContentHash)
                        return "The tool changed on the share since it was listed; refresh and read it again before approving.";
                    SavedToolApprovals.Approve(t.Entry);
                }
                else if (entry is OfficeCatalogEntry c)
                {
                    var now = OfficeCatalogStore.Read(c.Location, c.Kind, c.Folder);
                    if (now.File == null || now.ContentHash != c.ContentHash)
                        return "The entry changed on the share since it was listed; refresh and read it again before approving.";
                    OfficeCatalogApprovals.Approve(c);
                }
                else return "Nothing to approve.";
                return null;
            }
            catch (Exception e)
            {
                // A failure while saving is returned as a problem line rather than thrown to the
                // page.
                return "The approval could not be saved: " + e.Message;
            }
        }

        // --- generic helpers ---

        private static string ScopeOf(PluginLocation location)
        {
            // Office items show "office"; project items show the project name, or the scope when
            // the name is missing.
            return location.Scope == "office" ? "office" : (location.ProjectName ?? location.Scope);
        }

        private static string BinPath(TeklaMcpServerConfig config)
        {
            // The environment variable is passed first to the locator; any failure means no bin
            // path, not a failed section.
            try { return TeklaInstallLocator.Resolve(EnvVars.Get("TEKLA_MCP_TEKLA_BIN_PATH"), config.TeklaBinPath).Path; }
            catch (Exception) { return null; }
        }

        // One section failing must not hide what the others read cleanly.
        private static void Guard(string what, List<string> problems, Action read)
        {
            try { read(); }
            catch (Exception e) { problems.Add("Could not read " + what + ": " + e.Message); }
        }

        // How long a read of the shared projects is reused.
        public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(20);
        private static readonly object CacheSync = new object();
    }


}

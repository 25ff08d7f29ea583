using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Config;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// What the page shows for one saved tool: its file, where it stands, and whose folder it sits
    /// in. The row carries the entry it was read from, the status, and the approval on record
    /// behind that status.
    /// </summary>
    internal sealed record SavedToolRow(
        TeklaMcpServer.SavedTools.SavedToolEntry Entry,
        SavedToolStatus Status,
        TeklaMcpServer.SavedTools.SavedToolApproval? Approval)
    {
        /// <summary>
        /// True when the approval on record was withdrawn; the tool then reads as waiting for
        /// approval again.
        /// </summary>
        public bool Revoked { get; init; }

        /// <summary>True when it will not run until someone approves it — new, changed, or revoked.</summary>
        public bool NeedsApproval => Status == SavedToolStatus.ToApprove || Status == SavedToolStatus.Changed;

        /// <summary>True when the tool's recipe writes or edits instead of just reading.</summary>
        public bool Writes => Entry.Definition?.Writes ?? false;

        /// <summary>A stable id for selecting the row across refreshes.</summary>
        public string Key => Entry.Location.Scope + "|" + Path.GetFullPath(Entry.Path).ToLowerInvariant();

        /// <summary>
        /// This is the place label the page shows, with the offline-copy note added only for office
        /// and shared-project places read from a copy.
        /// </summary>
        public string Where
        {
            get
            {
                if (Entry.Location.IsProject)
                {
                    if (!SavedToolsCatalog.IsSharedProject(Entry.Location)) return "Project " + Entry.Location.Project;
                    // Where relies on Project holding the shared prefix, which IsSharedProject has
                    // just checked. For example, "shared project Bridge" shows as "Shared project
                    // Bridge".
                    var name = Entry.Location.Project!.Substring(SavedToolsCatalog.SharedProjectPrefix.Length);
                    return "Shared project " + name + (Entry.FromCopy ? " (offline copy)" : string.Empty);
                }
                if (Entry.Location.IsOffice) return Entry.FromCopy ? "Office (offline copy)" : "Office";
                if (Entry.Location.IsCompany) return "Company (read-only)";
                return "User";
            }
        }

        /// <summary>Who answers for the folder this tool sits in — empty when nobody is on record.</summary>
        public string OwnerText
        {
            get
            {
                var (id, name) = SavedToolStore.OwnerOf(Entry);
                // A folder with no owner on record shows an empty cell, not "unknown".
                if (id == null) return string.Empty;
                return SharingIdentity.IsMe(id) ? "you" : SharingIdentity.Describe(id, name);
            }
        }

        /// <summary>Who wrote the tool, or null when that is not known.</summary>
        public string AuthorText => SavedToolService.AuthorWho(Entry);

        /// <summary>The word for the outcome of checking the tool's author.</summary>
        public string AuthorCheckText => AuthorCheck.Word(SavedToolStore.CheckAuthor(Entry));

        /// <summary>
        /// This is the wording for each status. A tool waiting for approval shows its author when
        /// one is known, and an auto approval is marked as such.
        /// </summary>
        public string StatusText => Status switch
        {
            SavedToolStatus.ToApprove => Revoked
                ? "Revoked"
                : AuthorText is { } who ? "Waiting for you (by " + who + ")" : "To approve",
            SavedToolStatus.Approved => Entry.Location.IsCompany
                ? "Company edition"
                : Approval?.Auto == true ? "Approved (auto)" : "Approved",
            SavedToolStatus.Changed => "Changed since approval",
            _ => "Unreadable",
        };
    }

    /// <summary>
    /// Everything off the page thread that the saved tools page shows: where the tools live — yours,
    /// the office's, the company's, the shared projects', and the project behind each model a bridge
    /// has open — and the fingerprint that says the folders behind those places changed.
    /// </summary>
    internal sealed class SavedToolsCatalog
    {
        /// <summary>
        /// Project names that start with this exact, case-sensitive text are treated as shared
        /// projects.
        /// </summary>
        public const string SharedProjectPrefix = "shared project ";

        private readonly string _configFile;
        private readonly Dictionary<string, (DateTime At, string Fingerprint)> _remote = new Dictionary<string, (DateTime At, string Fingerprint)>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan RemoteEvery = TimeSpan.FromSeconds(20);

        private DateTime _configStamp = DateTime.MinValue;
        private TeklaMcpServerConfig _config = new TeklaMcpServerConfig();
        private string? _lastFingerprint;

        public SavedToolsCatalog(string configFile)
        {
            _configFile = configFile;
            ApprovalPolicy.Follow(configFile);
        }

        /// <summary>The projects folder, re-read when the config changes — where project-local tools sit.</summary>
        public string ProjectsFolder => Config().ResolveProjectsFolder();

        /// <summary>Every place a saved tool can live, whether or not it holds anything yet.</summary>
        public List<SavedToolLocation> Locations(IEnumerable<InstanceView> instances)
        {
            var result = new List<SavedToolLocation>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The duplicate check uses the full path, trimmed of trailing slashes and compared
            // without regard to case, so one folder reached two ways is listed once. The first
            // place added keeps its scope and label.
            void add(SavedToolLocation location) { if (seen.Add(FullPath(location.Folder))) result.Add(location); }

            // Adding in this order means a folder that is both user or office and something later
            // keeps the earlier, broader place.
            add(SavedToolStore.UserLocation);
            var office = SavedToolStore.OfficeLocation();
            if (office != null) add(office);
            var company = SavedToolStore.CompanyLocation();
            if (company != null) add(company);

            try
            {
                foreach (var location in SavedToolStore.ProjectLocationsUnder(ProjectsFolder)) add(location);
            }
            catch (Exception)
            {
                // The projects folder unreadable — just not browsable.
            }

            // Every shared project's Tools folder.
            foreach (var project in SharedCatalog.SharedProjects())
                add(SharedCatalog.SavedToolLocationOf(project));

            // The tools folder beside each model a bridge reports, when it exists.
            foreach (var instance in instances)
            {
                var path = instance.Status.ModelPath;
                if (string.IsNullOrWhiteSpace(path)) continue;
                var folder = ModelToolsFolder(path);
                if (folder != null && Directory.Exists(folder))
                    add(SavedToolStore.ProjectLocation(Path.GetDirectoryName(folder), ModelName(instance.Status)));
            }
            return result;
        }

        /// <summary>
        /// Where a saved tool can be saved to in a project: the project folder the connection library
        /// resolves for every model a bridge has open, the project places already known, and each
        /// folder under the projects folder — resolved from the config each time.
        /// </summary>
        public List<SavedToolLocation> ProjectTargets(IEnumerable<InstanceView> instances)
        {
            var result = new List<SavedToolLocation>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void add(SavedToolLocation location) { if (seen.Add(FullPath(location.Folder))) result.Add(location); }

            // The project folder behind each live bridge's model, named after the model.
            var connections = new ConnectionLibrarySettings(Config().Connections.Location, ProjectsFolder);
            // Only live bridges are asked for a project folder, because resolving it goes through
            // the connection library settings of a model that is open now.
            foreach (var instance in instances.Where(i => i.Alive))
            {
                var status = instance.Status;
                if (string.IsNullOrWhiteSpace(status.ModelPath)) continue;
                try
                {
                    add(SavedToolStore.ProjectLocation(
                        ConnectionLibrary.ProjectFolderFor(
                            connections, status.ModelName ?? string.Empty, status.ModelPath, migrate: false),
                        ModelName(status)));
                }
                catch (Exception)
                {
                    // Not resolvable right now — the place is just not offered this round.
                }
            }

            // Then every project place already listed, then each folder under the projects folder.
            foreach (var location in Locations(instances).Where(l => l.IsProject)) add(location);
            try
            {
                if (Directory.Exists(ProjectsFolder))
                    foreach (var dir in Directory.GetDirectories(ProjectsFolder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                        add(SavedToolStore.ProjectLocation(dir, ModelFolderKey.Label(dir)));
            }
            catch (Exception)
            {
                // The projects folder unreadable — just not browsable.
            }
            return result;
        }

        /// <summary>True when a saved tool file in the given places, or the approvals file, changed since the last call.</summary>
        public bool HasChanged(IReadOnlyList<SavedToolLocation> locations)
        {
            var text = new StringBuilder();
            foreach (var location in locations)
            {
                text.Append(location.Folder).Append('|').Append(location.Scope).Append('|')
                    .Append(location.Offline ? "offline" : "online").Append('\n');
                // Shared places take their slice of the fingerprint from the cache in
                // RemoteFragment, so a change on a share can show up as much as twenty seconds
                // late.
                if (IsRemote(location)) { text.Append(RemoteFragment(location)); continue; }
                try
                {
                    var listed = location.ListFolder;
                    if (listed == null || !Directory.Exists(listed)) continue;
                    // Files are sorted by name, because the order GetFiles returns is not
                    // guaranteed, and a different order would look like a change.
                    foreach (var file in new DirectoryInfo(listed).GetFiles("*.json").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                        text.Append(file.Name).Append(':').Append(file.LastWriteTimeUtc.Ticks).Append(':').Append(file.Length).Append('\n');
                }
                catch (Exception)
                {
                    // Failing to read a folder still changes the fingerprint, so a place becoming
                    // unreadable, or readable again, triggers a refresh.
                    text.Append("unreadable\n");
                }
            }
            text.Append(StampOf(SavedToolApprovals.FilePath));
            var fingerprint = text.ToString();
            // The fingerprint is compared as a whole string, so any change in folder order, file
            // name, write time, length or the approvals file stamp counts as a change. The first
            // call always reports a change, because the stored fingerprint starts as null.
            if (fingerprint == _lastFingerprint) return false;
            _lastFingerprint = fingerprint;
            return true;
        }

        /// <summary>True for a project place that is a shared project.</summary>
        public static bool IsSharedProject(SavedToolLocation location)
            => location.IsProject && location.Project?.StartsWith(SharedProjectPrefix, StringComparison.Ordinal) == true;

        /// <summary>True for a place in a shared folder — a shared project, or the office folder.</summary>
        private static bool IsRemote(SavedToolLocation location) => location.IsOffice || IsSharedProject(location);

        /// <summary>
        /// The shared folder's answer for the fingerprint, kept for a few seconds so the page's
        /// quick refresh does not read the share on every one of them.
        /// </summary>
        private string RemoteFragment(SavedToolLocation location)
        {
            var key = location.Folder + "|" + location.Scope + "|" + (location.Offline ? "offline" : "online");
            // A cached answer is reused only while it is younger than RemoteEvery. The key holds
            // folder, scope and offline state, so an offline copy and the live share of one folder
            // are cached apart.
            if (_remote.TryGetValue(key, out var entry) && DateTime.UtcNow - entry.At < RemoteEvery)
                return entry.Fingerprint;
            var text = new StringBuilder();
            try
            {
                var listed = location.ListFolder;
                if (listed != null && Directory.Exists(listed))
                    foreach (var file in new DirectoryInfo(listed).GetFiles("*.json").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                        text.Append(file.Name).Append(':').Append(file.LastWriteTimeUtc.Ticks).Append(':').Append(file.Length).Append('\n');
            }
            catch (Exception)
            {
                text.Append("unreadable\n");
            }
            // A failed listing is cached too, so an unreachable share is not retried until the
            // twenty seconds pass or Invalidate clears the cache.
            _remote[key] = (DateTime.UtcNow, text.ToString());
            return text.ToString();
        }

        /// <summary>Forces the next refresh to rescan, whatever the fingerprint holds.</summary>
        public void Invalidate()
        {
            _lastFingerprint = null;
            // Clearing the shared-folder cache matters as much as clearing the fingerprint;
            // without it, the next scan would read stale share contents and could miss the change.
            _remote.Clear();
        }

        /// <summary>Loads and reads every tool in one place.</summary>
        public static List<SavedToolRow> Load(SavedToolLocation location) => Load(new[] { location });

        /// <summary>
        /// Loads and reads every tool in the given places. A place that cannot be listed is skipped —
        /// it has nothing to show until it is back. Auto-approval, when on, is applied first.
        /// </summary>
        public static List<SavedToolRow> Load(IEnumerable<SavedToolLocation> locations)
        {
            var entries = new List<SavedToolEntry>();
            foreach (var location in locations)
            {
                try
                {
                    entries.AddRange(SavedToolStore.List(location));
                }
                catch (Exception)
                {
                    // An unreachable place is just nothing to show.
                }
            }
            // Auto-approval writes before the approvals are loaded, so rows built here already see
            // what it approved.
            SavedToolApprovals.AutoApproveIfOn(entries);
            var approvals = SavedToolApprovals.Load();
            return entries.Select(e => MakeRow(e, approvals)).ToList();
        }

        /// <summary>
        /// The row for one entry against the approvals on record — unreadable, new, changed, approved
        /// or revoked.
        /// </summary>
        public static SavedToolRow MakeRow(SavedToolEntry entry, List<SavedToolApproval> approvals)
        {
            if (entry.Definition == null) return new SavedToolRow(entry, SavedToolStatus.Unreadable, null);
            // Company tools are always shown as approved, with no approval looked up, whatever the
            // approvals file holds.
            if (entry.Location.IsCompany) return new SavedToolRow(entry, SavedToolStatus.Approved, null);
            var folder = FullPath(entry.Location.Folder);
            // An approval matches on name, scope and the normalised folder, with the folder
            // compared without regard to case. The same tool name in two folders needs two
            // approvals.
            var approval = approvals.FirstOrDefault(a =>
                a.Name == entry.Name && a.Scope == entry.Location.Scope
                && string.Equals(FullPath(a.Folder), folder, StringComparison.OrdinalIgnoreCase));
            // A revoked approval wins over any hash match. The row carries no approval, so
            // StatusText shows "Revoked" and not "Approved (auto)".
            var revoked = approval is { Revoked: true };
            if (revoked) return new SavedToolRow(entry, SavedToolStatus.ToApprove, null) { Revoked = true };
            // A hash match ignores case, so a hash stored in upper case still approves content
            // hashed in lower case.
            var status = approval == null ? SavedToolStatus.ToApprove
                : string.Equals(approval.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase)
                    ? SavedToolStatus.Approved : SavedToolStatus.Changed;
            return new SavedToolRow(entry, status, approval);
        }

        /// <summary>
        /// Reads one tool fresh — for after approve, reject or revoke, so the row matches what is
        /// now on disk and its approval.
        /// </summary>
        public static SavedToolRow Reread(SavedToolRow row)
            => MakeRow(SavedToolStore.Read(row.Entry.Location, row.Entry.Path), SavedToolApprovals.Load());

        /// <summary>The folders in a semicolon-separated macro directory list that exist, in order.</summary>
        public static List<string> ExistingMacroFolders(string? macroDirectories) =>
            (macroDirectories ?? string.Empty).Split(';')
            .Select(d => d.Trim().Trim('"'))
            .Where(d => d.Length > 0 && Directory.Exists(d))
            .ToList();

        /// <summary>
        /// First existing macro folder any instance reports. Alive ones are tried first; the others
        /// are kept as the fallback.
        /// </summary>
        public static string? FirstMacroFolder(IEnumerable<InstanceView> instances) =>
            instances.OrderByDescending(i => i.Alive)
                .Select(i => ExistingMacroFolders(i.Status.MacroDirectory).FirstOrDefault())
                .FirstOrDefault(f => f != null);

        private TeklaMcpServerConfig Config()
        {
            // The config is reloaded only when the target file's write time changes. A missing
            // file keeps the stamp at MinValue, so the first call after start-up loads nothing new
            // if the file is absent.
            var target = ConfigFileEditor.TargetPath(_configFile);
            var stamp = File.Exists(target) ? File.GetLastWriteTimeUtc(target) : DateTime.MinValue;
            if (stamp != _configStamp)
            {
                _configStamp = stamp;
                // Load errors are dropped here. A file that does not load still moves the stamp
                // forward, so it is not retried until it is written again.
                _config = ConfigFileEditor.Load(target, out _);
            }
            return _config;
        }

        /// <summary>Where a model's own saved tools sit, under its folder.</summary>
        private static string? ModelToolsFolder(string modelPath)
        {
            // Path.Combine throws on illegal path characters. Such a model path yields null, and
            // the model is skipped instead of breaking the whole listing.
            try { return Path.Combine(modelPath, "TeklaMcpServer", "tools"); }
            catch (Exception) { return null; }
        }

        /// <summary>The instance's model name, falling back to its folder's.</summary>
        private static string ModelName(InstanceStatusDto status)
        {
            var name = status.ModelName;
            if (string.IsNullOrWhiteSpace(name))
                name = Path.GetFileName((status.ModelPath ?? string.Empty).TrimEnd('\\', '/'));
            name = name.Trim();
            // For example, "Tower.db1" becomes "Tower", which matches the name a model reports
            // without its extension.
            return name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - ".db1".Length) : name;
        }

        private static string StampOf(string file)
        {
            try
            {
                return File.Exists(file)
                    ? $"{file}:{File.GetLastWriteTimeUtc(file).Ticks}:{new FileInfo(file).Length}"
                    : $"{file}:none";
            }
            catch (Exception)
            {
                return file + ":unreadable";
            }
        }

        private static string FullPath(string path)
        {
            // A path that cannot be made full is compared as given, so two spellings of the same
            // bad path may not be merged.
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch (Exception) { return path; }
        }
    }
}

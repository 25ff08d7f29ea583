using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TeklaMcpServer.Config;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor;

/// <summary>
/// The folders the server keeps on disk for each model project, shown as a
/// tree: the project folder under <c>ProjectsRoot</c>, the memory folder
/// under <c>MemoryProjectsRoot</c>, the model's own data folder when the
/// model is open, and the shared copy of the project when there is one.
/// Also plans and performs deleting a project's folders, with the checks
/// that keep a delete inside the server's own roots.
/// </summary>
internal sealed class ProjectCatalog
{
    /// <summary>The learned-design profile, a model's file in its memory
    /// folder.</summary>
    public const string ProfileFileName = "design-profile.json";

    private readonly string _configFile;

    public ProjectCatalog(string configFile)
    {
        _configFile = configFile;
    }

    /// <summary>
    /// Each read goes through Config(), so a change to the projects folder in the config file takes
    /// effect on the next refresh.
    /// </summary>
    public string ProjectsRoot => Config().ResolveProjectsFolder();

    public static string MemoryProjectsRoot => Path.Combine(ServerPaths.Memory, "projects");

    // The default projects root, and the configured one when it differs: a
    // delete's safety check needs to know every folder the server might have
    // written to, so a project left under the default must still delete.
    public IEnumerable<string> AllowedProjectRoots()
    {
        yield return ServerPaths.Projects;
        var configured = ProjectsRoot;
        // The configured root is listed only when it resolves to a different folder, so the
        // default is never checked twice.
        if (!SamePath(configured, ServerPaths.Projects))
            yield return configured;
    }

    // The config file's write stamp, and what it holds: every tree and delete
    // answer asks ResolveProjectsFolder, which would otherwise re-parse the
    // same unchanged file on every row of every refresh.
    private DateTime _configStamp = DateTime.MinValue;
    private TeklaMcpServerConfig _config = new();
    private TeklaMcpServerConfig Config()
    {
        var file = ConfigFileEditor.TargetPath(_configFile);
        // A missing file gives DateTime.MinValue, which equals the initial stamp. A server with no
        // config file therefore keeps the default config without ever calling Load.
        var stamp = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
        if (stamp != _configStamp)
        {
            _configStamp = stamp;
            _config = ConfigFileEditor.Load(file, out _);
        }
        return _config;
    }

    public List<ProjectRow> Load(IEnumerable<InstanceView> instances)
    {
        var root = ProjectsRoot;
        // Every folder under either root, by folder name: the model name it
        // was recorded for, and the recorded model path when there is one.
        var diskNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var recordedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var base_ in new[] { root, MemoryProjectsRoot })
        {
            // An unreadable root contributes no rows, and the other root is still listed.
            try
            {
                if (Directory.Exists(base_))
                    foreach (var dir in Directory.GetDirectories(base_))
                    {
                        var name = Path.GetFileName(dir);
                        var (model, recorded) = Services.ModelFolderKey.Describe(dir);
                        // The projects root is walked before the memory root, so for a folder
                        // present under both, the project folder's recorded model name wins.
                        if (!diskNames.ContainsKey(name))
                            diskNames[name] = model;
                        if (recorded != null && !recordedPaths.ContainsKey(name))
                            recordedPaths[name] = recorded;
                    }
            }
            catch (Exception) { }
        }

        // Every running instance adds its model's folder key, and which
        // instances have it open. A hashed folder whose readable name is the
        // only other copy falls back to that readable folder.
        var openIn = new Dictionary<string, List<(string Client, string ModelPath)>>(StringComparer.OrdinalIgnoreCase);
        var openEdited = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var instance in instances.Where(i => i.Alive))
        {
            var s = instance.Status;
            var name = ModelNameOf(s);
            if (string.IsNullOrWhiteSpace(name)) continue;
            string folder;
            // A name or path that cannot form a folder key drops that instance from the list
            // instead of failing the whole refresh.
            try { folder = KeyFor(name, s.ModelPath ?? string.Empty); }
            catch (Exception) { continue; }
            // A running instance overrides the name read from disk, because the live model name is
            // the current one.
            diskNames[folder] = name;
            if (!openIn.TryGetValue(folder, out var list)) openIn[folder] = list = new List<(string, string)>();
            list.Add(("pid " + s.Pid.ToString(CultureInfo.InvariantCulture)
                      + (string.IsNullOrWhiteSpace(s.Client) ? string.Empty : ", " + s.Client),
                      s.ModelPath));
            var read = Services.ModelFolderKey.ReadableName(folder);
            // The readable folder is merged into the hashed one only when this hashed key is the
            // sole hashed folder for that name under both roots. With two hashed copies, the
            // readable folder stays its own row.
            if (Services.ModelFolderKey.IsHashed(folder) && diskNames.ContainsKey(read)
                && Services.ModelFolderKey.HashedFoldersOf(root, read)
                    .Concat(Services.ModelFolderKey.HashedFoldersOf(MemoryProjectsRoot, read))
                       .All(d => string.Equals(Path.GetFileName(d), folder, StringComparison.OrdinalIgnoreCase)))
                openEdited[folder] = read;
        }
        // The readable folder is then shown through its hashed key only.
        foreach (var edited in openEdited.Values) diskNames.Remove(edited);

        // Two projects with one name are told apart by their model path, or
        // by their folder key when no path is known.
        var duplicatedKeys = new HashSet<string>(diskNames
            .GroupBy(k => k.Value, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key), StringComparer.OrdinalIgnoreCase);

        var rows = new List<ProjectRow>();
        // The shared-project list is read once per refresh and passed to every row, not re-read
        // per row.
        var sharedSnapshot = SharedCatalog.SharedProjects(null, false);
        foreach (var kv in diskNames.OrderBy(k => k.Value, StringComparer.OrdinalIgnoreCase))
        {
            openIn.TryGetValue(kv.Key, out var usedBy);
            recordedPaths.TryGetValue(kv.Key, out var recorded);
            openEdited.TryGetValue(kv.Key, out var legacyKey);
            var display = kv.Value;
            if (duplicatedKeys.Contains(kv.Value))
            {
                // A name shared by two rows gets a suffix. For example, two "Bridge" rows become
                // "Bridge (D:\Models\Bridge)" and "Bridge (bridge-3f2a)" when the second has no
                // known path.
                var path = usedBy?.Select(o => o.ModelPath).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? recorded;
                display += path is null ? " (" + kv.Key + ")" : " (" + path + ")";
            }
            rows.Add(Build(kv.Key, display, root, usedBy, recorded, legacyKey, kv.Value, sharedSnapshot));
        }
        return rows;
    }

    private ProjectRow Build(string key, string name, string projectsRoot,
        List<(string Client, string ModelPath)>? openIn, string? recordedPath = null, string? legacyKey = null,
        string? modelName = null, IReadOnlyList<SharedProjectInfo>? sharedProjects = null)
    {
        var projectFolder = Path.Combine(projectsRoot, key);
        var memoryFolder = Path.Combine(MemoryProjectsRoot, key);
        if (legacyKey is not null)
        {
            // A hashed key whose own folder does not exist yet falls back to the legacy readable
            // folder. This keeps the readable folder's files visible after it was removed from the
            // list.
            projectFolder = Directory.Exists(projectFolder) ? projectFolder : Path.Combine(projectsRoot, legacyKey);
            memoryFolder = Directory.Exists(memoryFolder) ? memoryFolder : Path.Combine(MemoryProjectsRoot, legacyKey);
        }
        var openPath = openIn?.Select(o => o.ModelPath).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
        var modelPath = openPath ?? recordedPath;
        // The model's own data folder, found from the path of the open model.
        // Read but never removed here.
        string? modelDataFolder = null;
        if (openPath is not null)
        {
            try
            {
                var candidate = Path.Combine(openPath, "TeklaMcpServer");
                modelDataFolder = Directory.Exists(candidate) ? candidate : null;
            }
            catch (Exception) { }
        }

        var files = new List<ProjectFile>();
        AddFiles(files, "Project files", projectFolder);
        AddFiles(files, "Memory", memoryFolder);
        var projectFileCount = files.Count;
        // The model's own folder rides along after the project's files; size
        // and last change count the project's files only.
        if (modelDataFolder is not null)
            AddFiles(files, "Model folder", modelDataFolder);
        // Only the first entries, from the project and memory areas, feed size and last change.
        // The model folder and shared files appended later are excluded.
        var filesForSignals = files.Take(projectFileCount).ToList();

        var hasProject = Directory.Exists(projectFolder);
        var hasMemoryFolder = Directory.Exists(memoryFolder);

        int? notes = null;
        string? notesProblem = null;
        var notesPath = Path.Combine(memoryFolder, "memory.json");
        if (File.Exists(notesPath))
        {
            var result = MemoryStore.Load(notesPath);
            if (result.Error is not null) notesProblem = result.Error;
            else notes = result.Entries.Count;
        }

        var hasProfile = false;
        string? profileLearnedUtc = null;
        int? profileParts = null;
        string? profileProblem = null;
        var profilePath = Path.Combine(memoryFolder, ProfileFileName);
        if (File.Exists(profilePath))
        {
            hasProfile = true;
            try
            {
                var profile = DesignProfileStore.Load(profilePath);
                profileLearnedUtc = profile?.LearnedUtc;
                profileParts = profile?.PartsScanned;
            }
            catch (Exception ex) { profileProblem = ex.Message; }
        }

        int? connections = null;
        string? connectionsProblem = null;
        var connectionsPath = Path.Combine(projectFolder, "connections.json");
        if (File.Exists(connectionsPath))
        {
            try { connections = ConnectionLibrary.Load(connectionsPath).Count; }
            catch (Exception ex) { connectionsProblem = ex.Message; }
        }

        var hasStandards = false;
        string? standardsProblem = null;
        var standardsPath = ProjectStandards.PathIn(projectFolder);
        if (File.Exists(standardsPath))
        {
            try { hasStandards = ProjectStandards.Load(standardsPath) is not null; }
            catch (Exception ex) { standardsProblem = ex.Message; }
        }

        // The tools saved for the project, and how many of them are approved.
        var tools = 0;
        var toolsApproved = 0;
        if (hasProject)
        {
            try
            {
                var toolRows = SavedToolsCatalog.Load(
                    SavedToolStore.ProjectLocation(projectFolder, name));
                tools = toolRows.Count;
                toolsApproved = toolRows.Count(r => r.Status == SavedToolStatus.Approved);
            }
            catch (Exception) { }
        }

        // The shared project this model belongs to, if any, with what it
        // holds: connections, standards, saved tools and plugins.
        var sharedFiles = new List<ProjectFile>();
        var sharedConnections = 0;
        var sharedStandards = false;
        var sharedTools = 0;
        var sharedToolsApproved = 0;
        var sharedPlugins = 0;
        var sharedSource = (string?)null;
        // The undecorated model name is preferred, because name may carry a " (path)" suffix that
        // would not match a shared project.
        var sharedProject = SharedCatalog.ProjectOf(sharedProjects ?? Array.Empty<SharedProjectInfo>(), modelName ?? name, modelPath, out sharedSource);
        if (sharedProject is { ReadFolder: { Length: > 0 } readFolder })
        {
            try
            {
                sharedConnections = ConnectionStore.LoadFolder(Path.Combine(readFolder, "connections"), null).Count;
                sharedStandards = File.Exists(ProjectStandards.PathIn(readFolder));
                var toolRows = SavedToolsCatalog.Load(
                    SharedCatalog.SavedToolLocationOf(sharedProject));
                sharedTools = toolRows.Count;
                sharedToolsApproved = toolRows.Count(r => r.Status == SavedToolStatus.Approved);
                sharedPlugins = Services.ConnectionPlugins.PluginStore.List(
                    SharedCatalog.PluginLocationOf(sharedProject)).Count;
            }
            catch (Exception) { }
            // The shared listing is capped at MaxSharedFiles. The project's own areas are listed
            // in full.
            AddFiles(sharedFiles, "Shared project", readFolder, MaxSharedFiles);
            files.AddRange(sharedFiles);
        }

        var row = new ProjectRow
        {
            Key = key,
            Name = name,
            ProjectFolder = projectFolder,
            MemoryFolder = memoryFolder,
            ModelDataFolder = modelDataFolder,
            ModelPath = modelPath,
            OpenIn = openIn?.Select(o => o.Client).ToList() ?? new(),
            SharedProject = sharedProject,
            SharedSource = sharedSource,
            SharedConnections = sharedConnections,
            SharedStandards = sharedStandards,
            SharedTools = sharedTools,
            SharedToolsApproved = sharedToolsApproved,
            SharedPlugins = sharedPlugins,
            HasProjectFolder = hasProject,
            HasMemoryFolder = hasMemoryFolder,
            Notes = notes,
            NotesProblem = notesProblem,
            HasProfile = hasProfile,
            ProfileLearnedUtc = profileLearnedUtc,
            ProfileParts = profileParts,
            ProfileProblem = profileProblem,
            Connections = connections,
            ConnectionsProblem = connectionsProblem,
            HasStandards = hasStandards,
            StandardsProblem = standardsProblem,
            Tools = tools,
            ToolsApproved = toolsApproved,
            TotalSize = filesForSignals.Sum(f => f.Size),
            LastChangedUtc = filesForSignals.Count == 0
                ? DateTime.MinValue
                : filesForSignals.Max(f => f.ModifiedUtc),
            Files = files,
        };
        return row;
    }

    // The shared copy can be a large tree, so its listing is capped: a huge
    // one must not hang the Monitor or balloon memory.
    private const int MaxSharedFiles = 200;

    private static void AddFiles(List<ProjectFile> files, string area, string folder, int max = int.MaxValue)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            var root = new DirectoryInfo(folder);
            foreach (var f in root.EnumerateFiles("*", SearchOption.AllDirectories)
                                  .Take(max)
                                  .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase))
            {
                files.Add(new ProjectFile(area, f.FullName,
                    f.FullName.Substring(root.FullName.TrimEnd('\\').Length + 1),
                    f.Length, f.LastWriteTimeUtc));
            }
        }
        catch (Exception) { /* locked or access-denied file: skip it */ }
    }

    // Everything the project list is drawn from: the project and memory
    // folders, the saved-tool approvals, the sharing settings and the
    // running instances. Cheap to read (directory listings, no file
    // contents) and changes exactly when the list would.
    public string Fingerprint(IEnumerable<InstanceView> instances)
    {
        var sb = new StringBuilder();
        void walk(string base_)
        {
            try
            {
                // A missing root still writes a line, so the root being created or deleted changes
                // the fingerprint.
                if (!Directory.Exists(base_)) { sb.Append(base_).Append(":none\n"); return; }
                var dir = new DirectoryInfo(base_);
                foreach (var f in dir.GetFiles("*", SearchOption.AllDirectories)
                                     .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase))
                    sb.Append(f.FullName).Append(':').Append(f.LastWriteTimeUtc.Ticks).Append(':').Append(f.Length).Append('\n');
                // Subfolder names are added so that an empty new project folder, which has no
                // files, still changes the fingerprint.
                foreach (var d in dir.GetDirectories()
                                     .OrderBy(d => d.FullName, StringComparer.OrdinalIgnoreCase))
                    sb.Append(d.Name).Append('\n');
            }
            catch (Exception) { sb.Append("unreadable\n"); }
        }
        walk(ProjectsRoot);
        walk(MemoryProjectsRoot);
        sb.Append(Stamp(SavedTools.SavedToolApprovals.FilePath));
        sb.Append(SharingSettings.Current.Folder).Append('|')
          .Append(SharedMirror.LastCopyUtc(null)?.Ticks).Append('\n');
        foreach (var i in instances.Where(i => i.Alive))
            sb.Append(i.Status.Pid).Append('|').Append(i.Status.ModelName).Append('|')
              .Append(i.Status.ModelPath).Append('\n');
        return sb.ToString();
    }

    /// <summary>What a deletion would remove, listed before the admin
    /// confirms it.</summary>
    public ProjectDeletePlan Plan(ProjectRow row, ProjectDeleteKind kind)
    {
        var targets = new List<string>();
        var lines = new List<string>();
        switch (kind)
        {
            case ProjectDeleteKind.Everything:
                if (row.HasProjectFolder)
                {
                    targets.Add(row.ProjectFolder);
                    lines.Add("Project folder: " + row.ProjectFolder);
                    lines.Add("    " + Contents(row, "Project files"));
                }
                if (row.HasMemoryFolder)
                {
                    targets.Add(row.MemoryFolder);
                    lines.Add("Memory folder: " + row.MemoryFolder);
                    lines.Add("    " + Contents(row, "Memory"));
                }
                // The model's own folder and the shared copy of the project
                // are never delete targets.
                break;
            case ProjectDeleteKind.MemoryOnly:
                if (row.HasMemoryFolder)
                {
                    targets.Add(row.MemoryFolder);
                    lines.Add("Memory folder: " + row.MemoryFolder);
                    lines.Add("    " + Contents(row, "Memory"));
                }
                break;
            case ProjectDeleteKind.ProfileOnly:
                if (row.HasProfile)
                {
                    targets.Add(row.ProfilePath);
                    lines.Add("Design profile: " + row.ProfilePath);
                }
                break;
        }
        if (targets.Count == 0)
        {
            // No targets means there is nothing to delete. This reason is returned as the refusal,
            // so Delete does nothing.
            return new ProjectDeletePlan(kind, targets, lines, kind switch
            {
                ProjectDeleteKind.MemoryOnly => row.Name + " has no memory folder.",
                ProjectDeleteKind.ProfileOnly => row.Name + " has no design profile.",
                _ => "The server keeps no files for " + row.Name + ".",
            });
        }
        foreach (var target in targets)
        {
            var problem = CheckTarget(target, kind == ProjectDeleteKind.ProfileOnly);
            // A single unsafe target refuses the whole plan. The targets come back empty while the
            // listing lines are kept for display.
            if (problem is not null) return new ProjectDeletePlan(kind, new List<string>(), lines, problem);
        }
        return new ProjectDeletePlan(kind, targets, lines, null);
    }

    // What the server keeps for one project, by area, in the same words the
    // tree uses.
    private static string Contents(ProjectRow row, string area)
    {
        var files = row.Files.Where(f => f.Area == area).ToList();
        return files.Count == 0
            ? "(empty)"
            : files.Count.ToString(CultureInfo.InvariantCulture) + " file(s), " + MemoryCatalog.Bytes(files.Sum(f => f.Size))
              + ": " + string.Join(", ", files.Take(8).Select(f => f.Relative))
              + (files.Count > 8 ? ", ..." : string.Empty);
    }

    /// <summary>Why a path is NOT a safe delete target, or null when it is.
    /// Safe means a plain (no reparse point / symlink) folder that sits
    /// directly inside a projects root or directly inside MemoryProjectsRoot,
    /// or a file with the design-profile name inside a memory folder.
    /// Checked at plan time AND again at delete time, because the tree can
    /// sit for a long time before the admin confirms.</summary>
    public string? CheckTarget(string path, bool isProfileFile = false)
    {
        string full;
        // Trailing separators are trimmed so GetDirectoryName returns the real parent. Without
        // this, "...\projects\A\" would give "...\projects\A" rather than "...\projects".
        try { full = Path.GetFullPath(path).TrimEnd('\\', '/'); }
        catch (Exception ex) { return path + " is not a usable path (" + ex.Message + "); nothing was deleted."; }
        var parent = Path.GetDirectoryName(full);
        // GetDirectoryName returns null for a root path, so a drive root never reaches the root
        // comparison below.
        if (string.IsNullOrEmpty(parent))
            return full + " is a drive root; nothing was deleted.";
        if (isProfileFile)
        {
            if (!string.Equals(Path.GetFileName(full), ProfileFileName, StringComparison.OrdinalIgnoreCase))
                return full + " is not a design-profile.json; nothing was deleted.";
            // The profile must sit in a folder directly under MemoryProjectsRoot. For example,
            // "<memory>\projects\Bridge\design-profile.json" passes, while a profile one folder
            // deeper fails.
            if (!IsChildOf(parent, MemoryProjectsRoot))
                return full + " is not in a model's memory folder (" +
                       MemoryProjectsRoot + "); nothing was deleted.";
            return ReparseProblem(full);
        }
        // Project and memory roots only; a root that is itself a drive root
        // never qualifies.
        var allowed = new List<string>(AllowedProjectRoots()) { MemoryProjectsRoot };
        foreach (var root in allowed)
        {
            var r = FullOrNull(root);
            // A configured root that is a whole drive is skipped. Otherwise any top-level folder
            // on that drive would count as inside a root.
            if (r is null || (Path.GetPathRoot(r)?.TrimEnd('\\', '/').Equals(r, StringComparison.OrdinalIgnoreCase) ?? false))
                continue;
            // Only an exact parent match is allowed, never a deeper descendant. That keeps every
            // delete to one project folder directly under a root.
            if (string.Equals(parent, r, StringComparison.OrdinalIgnoreCase))
                return ReparseProblem(full);
        }
        return full + " is not directly inside the projects folder or the memory folder (" +
            string.Join("; ", allowed) + "); nothing was deleted.";
    }

    /// <summary>Null for an ordinary file or folder, else an explanation.
    /// A reparse point (junction / symlink) may lead anywhere on the disk,
    /// so it is never deleted through.</summary>
    private static string? ReparseProblem(string full)
    {
        try
        {
            // A junction or symlink is refused even when its parent checks out, because recycling
            // through it could reach whatever it points at.
            return (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0
                ? full + " is a link, not a plain folder or file; nothing was deleted."
                : null;
        }
        catch (FileNotFoundException) { return null; }   // already gone: nothing to delete
        catch (DirectoryNotFoundException) { return null; }
        catch (Exception ex)
        {
            return full + " could not be checked (" + ex.Message + "); nothing was deleted.";
        }
    }

    private static bool IsChildOf(string path, string root)
    {
        var full = FullOrNull(path);
        var rootFull = FullOrNull(root);
        return full is not null && rootFull is not null
            && string.Equals(Path.GetDirectoryName(full), rootFull, StringComparison.OrdinalIgnoreCase);
    }

    public ProjectDeleteResult Delete(ProjectDeletePlan plan)
    {
        var removed = new List<string>();
        if (plan.Refusal is not null) return new ProjectDeleteResult(false, removed, plan.Refusal);
        // A running server may be writing a memory folder right now, so a
        // memory or profile deletion takes the same machine-wide memory lock
        // the server holds while it writes.
        Mutex? memoryLock = null;
        var lockHeld = false;
        try
        {
        // A target is either a memory folder, whose parent is MemoryProjectsRoot, or a profile
        // file inside one, whose grandparent is. Either case needs the memory lock. Project-folder
        // targets match neither test and delete without it.
        if (plan.Targets.Any(t => IsChildOf(t, MemoryProjectsRoot)
                                  || IsChildOf(Path.GetDirectoryName(t) ?? t, MemoryProjectsRoot)))
        {
            // The name must be the same one the server uses for its memory writes, or this lock
            // would not exclude them. The "Local\" prefix scopes it to the current session.
            memoryLock = new Mutex(false, "Local\\TeklaMcpServerMemory");
            try { lockHeld = memoryLock.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { lockHeld = true; }
            if (!lockHeld)
                return new ProjectDeleteResult(false, removed,
                    "A server is writing memory right now; try again in a moment. Nothing was deleted.");
        }
        // Re-checked per target at the moment of the delete, so a plan whose
        // roots moved between listing and confirming cannot remove files
        // that are no longer ours.
        foreach (var target in plan.Targets)
        {
            // This uses the same rule as Plan, with the profile variant for ProfileOnly, so a plan
            // cannot remove more at delete time than it could have planned.
            var problem = CheckTarget(target, plan.Kind == ProjectDeleteKind.ProfileOnly);
            if (problem is not null) return new ProjectDeleteResult(false, removed, problem);
            try
            {
                if (Directory.Exists(target)) RecycleBin.DeleteDirectory(target);
                else if (File.Exists(target)) RecycleBin.DeleteFile(target);
                else continue;
                removed.Add(target);
            }
            catch (Exception ex)
            {
                // Deletion stops at the first failure. Earlier targets are already in the Recycle
                // Bin, so the message lists them to show the partial result.
                return new ProjectDeleteResult(false, removed,
                    target + " could not be moved to the Recycle Bin: " + ex.Message +
                    (removed.Count > 0 ? " Already moved: " + string.Join(", ", removed) + "." : string.Empty));
            }
        }
        return new ProjectDeleteResult(true, removed, null);
        }
        finally
        {
            // Every way out lets go of the lock, so later memory writes do
            // not wait out their timeout.
            if (memoryLock is not null)
            {
                // Releasing is attempted only when this thread owns the mutex. The Dispose below
                // runs in every case.
                if (lockHeld)
                {
                    try { memoryLock.ReleaseMutex(); }
                    catch (Exception) { }
                }
                memoryLock.Dispose();
            }
        }
    }

    private static string KeyFor(string modelName, string modelFolder)
        => ModelFolderKey.FolderName(modelName, modelFolder);

    // The model name may be path-shaped or missing; reduce it to the leaf
    // of the model path, without the database's ".db1" extension.
    private static string ModelNameOf(Services.InstanceStatusDto status)
    {
        var name = status.ModelName;
        if (string.IsNullOrWhiteSpace(name))
            name = Path.GetFileName((status.ModelPath ?? string.Empty)
                .TrimEnd('\\', '/'));
        name = (name ?? string.Empty).Trim();
        // ".db1" is cut case-insensitively. For example, "Bridge.DB1" gives "Bridge", the same key
        // as "Bridge".
        return name.EndsWith(".db1",
            StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - 4)
            : name;
    }

    private static string? FullOrNull(string path)
    {
        try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
        catch (Exception) { return null; }
    }

    private static bool SamePath(string a, string b)
        => string.Equals(FullOrNull(a), FullOrNull(b), StringComparison.OrdinalIgnoreCase);

    private static string Stamp(string file)
    {
        try
        {
            return File.Exists(file)
                ? $"{file}:{File.GetLastWriteTimeUtc(file).Ticks}:{new FileInfo(file).Length}\n"
                : $"{file}:none\n";
        }
        catch (Exception) { return file + ":unreadable\n"; }
    }
}

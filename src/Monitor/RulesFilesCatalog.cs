using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;
using static TeklaMcpServer.Services.RulesFiles;

namespace TeklaMcpServer.Monitor;

/// <summary>
/// One rules.md or skills.md at one scope, as shown in the Standing rules list.
/// </summary>
internal sealed record RulesFileRow(RulesFile File)
{
    public ScopeLocation Location => File.Location;

    /// <summary>
    /// Key falls back to the label when the file has no path, so rows of absent scopes still get
    /// distinct keys.
    /// </summary>
    public string Key => Location.Scope + "|" + (File.Path ?? Location.Label) + "|" + File.Kind;

    public string FileName => Location.Present ? RulesFiles.FileNameOf(File.Kind) : "rules.md, skills.md";

    public string ScopeText =>
        (Location.Label.Length == 0 ? Location.Scope : char.ToUpperInvariant(Location.Label[0]) + Location.Label.Substring(1))
        + (Location.ReadOnly ? " (read-only)" : string.Empty)
        + (Location.Offline ? " (offline copy)" : string.Empty);

    public string StateText
    {
        get
        {
            if (!File.Exists)
            {
                return "Not written";
            }

            if (File.Problem != null)
            {
                return "Skipped";
            }

            if (File.Lines.Count == 0)
            {
                return "Empty (comments only)";
            }

            return File.Kind == "skills"
                ? RulesFiles.SkillTitles(File.Text).Count + " recipe(s)"
                : RulesFiles.RuleLines(File.Text).Count + " rule line(s)";
        }
    }

    public string WrittenText => File.WrittenUtc is {} at ? MemoryCatalog.Age(at) : string.Empty;

    /// <summary>
    /// A shared, online file with no recorded writer is attributed to the current user; offline
    /// copies and local scopes show nothing.
    /// </summary>
    public string WriterText => File.WrittenBy ?? (File.Exists && Location.Shared && !Location.Offline ? "you" : string.Empty);

    /// <summary>Whether an empty scope can get the file: somewhere to write it, and not read-only.</summary>
    public bool CanCreate => !File.Exists && Location.Present && !Location.ReadOnly && !Location.Offline;
}

/// <summary>One line of the approved-macros list this PC would enforce.</summary>
internal sealed record ApprovedRow(string Kind, string Name, string Where, string Detail);

/// <summary>
/// The data the Standing rules section works from: every scope where a rules.md or
/// skills.md may live, whether each file is present and what it says, and the allow-lists that
/// gate what may run.
/// </summary>
internal sealed class RulesFilesCatalog
{
    private readonly string _configFile;
    private DateTime _configStamp = DateTime.MinValue;
    private TeklaMcpServerConfig _config = new TeklaMcpServerConfig();
    private string? _configError;

    public RulesFilesCatalog(string configFile)
    {
        _configFile = configFile;
    }

    /// <summary>Path of the config file this catalog reads.</summary>
    public string ConfigPath => ConfigFileEditor.TargetPath(_configFile);

    private TeklaMcpServerConfig Config()
    {
        try
        {
            var path = ConfigPath;
            var stamp = System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            // The config is reloaded only when its last-write time changes; a missing file stamps
            // as MinValue, so a file that never existed keeps the default config and no reload
            // happens.
            if (stamp != _configStamp)
            {
                _configStamp = stamp;
                _config = TeklaMcpServerConfig.Load(path, out _configError);
            }
        }
        catch (Exception ex)
        {
            // On failure the previous config stays in use and only the error text is replaced, so
            // the allow-list keeps the last good settings and reports the error through
            // ParseAllowList.
            _configError = ex.Message;
        }

        return _config;
    }

    private ConnectionLibrarySettings LibrarySettings() => new ConnectionLibrarySettings("server", Config().ResolveProjectsFolder());

    /// <summary>Every scope a rules file may live in: model scopes first, then shared
    /// projects, office, company and user.</summary>
    public List<ScopeLocation> Locations(IEnumerable<InstanceView> instances)
    {
        var result = new List<ScopeLocation>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(ScopeLocation location)
        {
            // Scopes are deduplicated case-insensitively on scope plus full folder path (trailing
            // slashes trimmed), or on scope plus label when there is no folder, so a model listed
            // by a live instance and again by the projects-folder scan appears once, first as
            // added.
            if (seen.Add(location.Scope + "|" + (location.Folder is null ? location.Label : FullPath(location.Folder))))
            {
                result.Add(location);
            }
        }

        var settings = LibrarySettings();
        var sharing = TeklaMcpServer.Services.Sharing.SharingSettings.Current;
        var shared = SharedCatalog.SharedProjects(sharing);
        // Only live instances contribute model scopes; the projects-folder scan below keeps
        // folders of models that are closed.
        foreach (var instance in instances.Where(i => i.Alive))
        {
            var status = instance.Status;
            var model = ModelName(status);
            if (model.Length > 0)
            {
                try
                {
                    Add(RulesFiles.ModelLocation(settings, model, status.ModelPath ?? string.Empty));
                }
                catch (Exception)
                {
                    // A misconfigured projects folder must not blank the whole tab.
                }

                var project = SharedCatalog.ProjectOf(shared, model, status.ModelPath, out _);
                if (project is not null && project.Folder.Length > 0)
                {
                    Add(RulesFiles.SharedProjectLocation(project.Key, project.Folder, sharing));
                }
            }
        }

        // Folders in the projects folder that already hold a rules file: a team's project
        // folders keep their rules when nobody has a live model of that project right now.
        try
        {
            var root = settings.ProjectsFolder;
            if (System.IO.Directory.Exists(root))
            {
                // Directories are sorted so the order of these rows stays stable between
                // refreshes.
                foreach (var dir in System.IO.Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var has = RulesFiles.Kinds.Any(kind => System.IO.File.Exists(System.IO.Path.Combine(dir, RulesFiles.FileNameOf(kind))));
                    if (has)
                    {
                        var key = ModelFolderKey.Label(dir);
                        Add(new ScopeLocation("model", "model " + key, dir, dir) { Name = key });
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        foreach (var project in shared)
        {
            Add(RulesFiles.SharedProjectLocation(project.Key, project.Folder, sharing));
        }

        Add(RulesFiles.OfficeLocation(sharing));
        Add(RulesFiles.CompanyLocation());
        Add(RulesFiles.UserLocation());
        return result;
    }

    /// <summary>One row per (scope, kind) for every present scope, plus one "not written"
    /// row per scope that is not present.</summary>
    public List<RulesFileRow> Rows(IEnumerable<ScopeLocation> locations)
    {
        var rows = new List<RulesFileRow>();
        foreach (var location in locations)
        {
            if (!location.Present)
            {
                // A scope with no folder gets a single placeholder row; its kind is "rules" only
                // to fill the record, and FileName shows both names because Present is false.
                rows.Add(new RulesFileRow(new RulesFile(location, "rules", null, false, null, 0, null, null, null)));
                continue;
            }

            foreach (var kind in RulesFiles.Kinds)
            {
                rows.Add(new RulesFileRow(RulesFiles.ReadFile(location, kind)));
            }
        }

        return rows;
    }

    /// <summary>The approved saved tools and macros on this PC, and the warnings about the
    /// allow-list.</summary>
    public (List<ApprovedRow> Approved, List<string> Warnings) Approved(IEnumerable<InstanceView> instances)
    {
        var approved = new List<ApprovedRow>();
        var warnings = new List<string>();

        // Saved tools first, then the macros.allowed entries.
        try
        {
            var savedCatalog = new SavedToolsCatalog(_configFile);
            var allSaved = new List<TeklaMcpServer.SavedTools.SavedToolEntry>();
            foreach (var location in savedCatalog.Locations(instances))
            {
                try
                {
                    // One unreadable saved-tool location is skipped so the others are still
                    // listed.
                    allSaved.AddRange(TeklaMcpServer.SavedTools.SavedToolStore.List(location));
                }
                catch (Exception)
                {
                }
            }

            var approvals = TeklaMcpServer.SavedTools.SavedToolApprovals.Load();
            foreach (var row in allSaved
                .Select(e => SavedToolsCatalog.MakeRow(e, approvals))
                .Where(r => r.Status == SavedToolStatus.Approved)
                .OrderBy(r => r.Entry.McpToolName, StringComparer.OrdinalIgnoreCase))
            {
                var def = row.Entry.Definition;
                approved.Add(new ApprovedRow(
                    "Saved tool",
                    row.Entry.McpToolName,
                    row.Where,
                    (def.Writes ? "writes; " : "read-only; ") + row.StatusText
                    + (string.IsNullOrWhiteSpace(def.Title) ? string.Empty : "; " + def.Title)));
            }
        }
        catch (Exception ex)
        {
            warnings.Add("The saved tools could not be listed: " + ex.Message);
        }

        try
        {
            var config = Config();
            // The environment variable and config entries are both handed to the parser; which one
            // wins is reported back in list.Source.
            var list = MacroCatalog.ParseAllowList(EnvVars.Get("TEKLA_MCP_ALLOWED_MACROS"), config.Macros?.Allowed, _configError);
            foreach (var entry in list.Entries)
            {
                approved.Add(entry.IsWildcard
                    ? new ApprovedRow("Macro", "* (any macro)", list.Source, "every macro in the first macro folder may run")
                    : new ApprovedRow("Macro", entry.MacroName, list.Source, entry.Sha256 is null ? "any content" : "pinned to sha256 " + entry.Sha256.Substring(0, 12) + "..."));
            }

            // An empty allow-list means no macro may run, so it is surfaced as a warning rather
            // than left as an empty table.
            if (list.Entries.Count == 0)
            {
                warnings.Add("No macro may run: " + list.Source + " is empty.");
            }

            warnings.AddRange(list.Warnings);
        }
        catch (Exception ex)
        {
            warnings.Add("macros.allowed could not be read: " + ex.Message);
        }

        return (approved, warnings);
    }

    /// <summary>A cheap signature of what the Standing rules section would show: every scope
    /// file's size/stamp, the saved-tool approvals file and the config file.</summary>
    public string Fingerprint(IReadOnlyList<ScopeLocation> locations)
    {
        var sb = new StringBuilder();
        // Local scopes are stamped on every call; shared scopes are left to the cached fragment
        // below so the watcher does not touch the server folder on each tick.
        foreach (var location in locations.Where(l => !l.Shared))
        {
            sb.Append(location.Scope).Append('|').Append(location.Folder).Append('\n');
            foreach (var kind in RulesFiles.Kinds)
            {
                sb.Append(StampOf(location.ReadPathOf(kind)));
            }
        }

        // The approvals file and the config decide which saved tools and macros may run, so the
        // watcher rebuilds the tab when either of them changes.
        sb.Append(StampOf(TeklaMcpServer.SavedTools.SavedToolApprovals.FilePath)).Append(StampOf(ConfigPath));

        // The shared legs stat a server folder: refresh that part on SharedEvery, not on every
        // watcher tick, so an installed host does not re-read its shared copies every few seconds.
        if (_sharedFragment is not {} fragment || DateTime.UtcNow - fragment.At >= SharedEvery)
        {
            var built = new StringBuilder();
            foreach (var location in locations.Where(l => l.Shared))
            {
                // Offline state is part of the shared signature, so a scope going offline or
                // coming back changes the fingerprint even when no file stamp changes.
                built.Append(location.Scope).Append('|').Append(location.Folder).Append('|').Append(location.Offline ? "offline" : "online").Append('\n');
                foreach (var kind in RulesFiles.Kinds)
                {
                    built.Append(StampOf(location.ReadPathOf(kind)));
                }
            }

            _sharedFragment = (DateTime.UtcNow, built.ToString());
        }

        sb.Append(_sharedFragment.Value.Fragment);
        return sb.ToString();
    }

    private (DateTime At, string Fragment)? _sharedFragment;
    private static readonly TimeSpan SharedEvery = TimeSpan.FromSeconds(20);

    /// <summary>Drop the cached shared leg on the next fingerprint, e.g. after a write.</summary>
    public void Invalidate() => _sharedFragment = null;

    /// <summary>Create the starter rules.md or skills.md for an empty row. Never overwrites a
    /// file that exists: the file is opened with CreateNew.</summary>
    public static string Create(RulesFileRow row)
    {
        var location = row.Location;
        if (location.ReadOnly)
        {
            throw new InvalidOperationException("The " + location.Label + " scope is read-only: it comes with the company edition.");
        }

        var path = location.PathOf(row.File.Kind)
            ?? throw new InvalidOperationException(location.Note ?? "The " + location.Label + " scope has no folder.");
        // Reachability is probed right before writing, because the Offline flag may be stale by
        // the time the user clicks.
        if (location.Shared && (location.Offline || !TeklaMcpServer.Services.Sharing.SharedFolderProbe.IsReachable(TeklaMcpServer.Services.Sharing.SharingSettings.Current.Folder)))
        {
            throw new InvalidOperationException("The shared folder is offline; save to your user scope and share it later.");
        }

        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // UTF-8 without a byte-order mark, so the starter file begins with its text and no BOM.
        var bytes = new UTF8Encoding(false).GetBytes(RulesFiles.Starter(row.File.Kind, location.Label));
        // CreateNew throws if the file appeared since the row was built, so a file written by
        // someone else meanwhile is never replaced.
        using (var stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        return path;
    }

    private static string StampOf(string? path)
    {
        if (path is null)
        {
            // Each stamp ends in a newline and null, missing and unreadable files get distinct
            // markers, so the concatenated fingerprint cannot confuse one state with another.
            return "-\n";
        }

        try
        {
            var info = new System.IO.FileInfo(path);
            // Size plus UTC write ticks, e.g. "812:638..." ; an edit that keeps both the same is
            // not detected.
            return info.Exists
                ? info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
                : "none\n";
        }
        catch (Exception)
        {
            return "unreadable\n";
        }
    }

    private static string ModelName(TeklaMcpServer.Services.InstanceStatusDto status)
    {
        var name = status.ModelName;
        if (string.IsNullOrWhiteSpace(name))
        {
            // Without a model name the last folder of the model path is used, with trailing
            // separators trimmed so "C:\\Models\\Bridge\\" gives "Bridge".
            name = (System.IO.Path.GetFileName((status.ModelPath ?? string.Empty).TrimEnd('\\', '/')) ?? string.Empty);
        }

        name = (name ?? string.Empty).Trim();
        // A trailing ".db1" is dropped, so "Bridge.db1" and "Bridge" map to the same model scope.
        return name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - 4)
            : name;
    }

    private static string FullPath(string path)
    {
        try
        {
            // When the path cannot be normalized the raw path is used as the dedup key, which may
            // let one folder appear twice under different spellings.
            return System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch (Exception)
        {
            return path;
        }
    }
}

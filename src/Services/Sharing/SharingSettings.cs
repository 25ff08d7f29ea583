using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.Sharing;

/// <summary>
/// Where the shared teamwork folder is, and how often the working copy is brought up
/// to it.
///
/// The shared folder is the source of truth for every team item; each computer keeps a
/// working copy. These settings say which folder the shared source is in, how far
/// behind the copy is allowed to run (the refresh interval), whether the conflict-free
/// project folders are in use, and where the OFFICE copies of the saved tools and the
/// connections live.
///
/// PRECEDENCE: an environment value for the whole process wins over the loaded config
/// file's section, which wins over an unset setting, and an invalid value never turns
/// the guard off - it is reported and the setting falls back to what was already valid.
/// </summary>
public sealed record SharingSettings(string? Folder, string? DisplayName, int MirrorSeconds, bool Projects)
{
    /// <summary>
    /// People are looked up here - <c>people/&lt;user&gt;.json</c>, one file each, one
    /// writer.
    /// </summary>
    public const string PeopleKind = "people";

    /// <summary>Consumer connection plugins - one folder per plugin.</summary>
    public const string ConnectionPluginsKind = "connection-plugins";

    /// <summary>Type connection assignments for every product.</summary>
    public const string OfficeCatalogKind = "office-catalog";

    /// <summary>The office copy of every exported saved-tool application.</summary>
    public const string SavedToolsKind = "saved-tools";

    /// <summary>The office copy of every saved consumer connection.</summary>
    public const string ConnectionsKind = "connections";

    /// <summary>The per-project shared knowledge: a folder per project, named by its project key.</summary>
    public const string ProjectsKind = "projects";

    /// <summary>Product knowledge rules.</summary>
    public const string RulesKind = "rules";

    /// <summary>The subfolders the shared folder uses for the shared kinds.</summary>
    public static readonly IReadOnlyList<string> Kinds = new[]
    {
        PeopleKind,
        ConnectionPluginsKind,
        OfficeCatalogKind,
        SavedToolsKind,
        ConnectionsKind,
        ProjectsKind,
        RulesKind,
    };

    public const string FolderVariable = "TEKLA_MCP_SHARING_FOLDER";
    public const string DisplayNameVariable = "TEKLA_MCP_SHARING_DISPLAY_NAME";
    public const string MirrorSecondsVariable = "TEKLA_MCP_SHARING_MIRROR_SECONDS";
    public const string ProjectsVariable = "TEKLA_MCP_SHARING_PROJECTS";
    public const string SavedToolsOfficeVariable = "TEKLA_MCP_SAVED_TOOLS_OFFICE_FOLDER";
    public const string ConnectionsOfficeVariable = "TEKLA_MCP_CONNECTIONS_OFFICE_FOLDER";

    /// <summary>Two minutes: the interval at which the team's copies are expected to be brought level.</summary>
    public const int DefaultMirrorSeconds = 120;

    /// <summary>The shortest allowed interval.</summary>
    public const int MinMirrorSeconds = 10;

    /// <summary>The longest allowed interval.</summary>
    public const int MaxMirrorSeconds = 3600;

    /// <summary>
    /// The switched-off configuration: no shared folder, the conflict-free project
    /// folders in use, the default refresh interval, and no office folders.
    /// </summary>
    public static SharingSettings Off { get; } = new(
        Folder: null,
        DisplayName: null,
        MirrorSeconds: DefaultMirrorSeconds,
        Projects: true);

    private static readonly object Sync = new object();
    private static SharingSettings? _configured;
    private static SharingSettings _followed = Off;
    private static string? _followedFile;
    private static (DateTime, long, bool) _stamp;
    private static bool _stampKnown;
    private static DateTime _checkedUtc = DateTime.MinValue;

    /// <summary>The main shared folder, or null for single-user use.</summary>
    public string? Folder { get; init; } = Folder;

    /// <summary>The name this computer appears as to the team; null for the Windows user name.</summary>
    public string? DisplayName { get; init; } = DisplayName;

    /// <summary>Seconds between refreshes of the working copy from the shared folder.</summary>
    public int MirrorSeconds { get; init; } = MirrorSeconds;

    /// <summary>
    /// True when each project has its own folder, so two people editing the same
    /// project cannot conflict; false is the solo-server shape.
    /// </summary>
    public bool Projects { get; init; } = Projects;

    /// <summary>Whether a shared folder is configured at all.</summary>
    public bool Enabled => Folder is not null;

    /// <summary>
    /// The office folder for the saved tools; when none is set, the shared folder's
    /// saved-tools subfolder, or null without a shared folder.
    /// </summary>
    public string? SavedToolsOfficeFolder { get; init; }

    /// <summary>
    /// The office folder for the connections; when none is set, the shared folder's
    /// connections subfolder, or null without a shared folder.
    /// </summary>
    public string? ConnectionsOfficeFolder { get; init; }

    /// <summary>
    /// Why the settings were not applied as written, or null when everything given was
    /// used. An invalid value is named here, and the valid part of the settings still applies.
    /// </summary>
    public string? Problem { get; init; }

    /// <summary>
    /// The config file the settings were read from, or empty for an environment-only
    /// resolution.
    /// </summary>
    public string? ConfigFilePath { get; init; } = string.Empty;

    /// <summary>
    /// The settings in force right now - what every call that names no folder reads.
    /// The explicit calls (<see cref="Configure"/>, <see cref="Follow"/>) are who sets
    /// them; until one of them runs, the config file the server resolves is followed
    /// and re-read only when it changed.
    /// </summary>
    public static SharingSettings Current
    {
        get
        {
            // Every read and write of the static state goes through Sync, so Current, Configure,
            // Follow and the refresh never interleave.
            lock (Sync)
            {
                // An explicit configuration ends file-following for good. Nothing here clears it
                // except ResetForTests.
                if (_configured is not null)
                {
                    return _configured;
                }

                // The path is resolved once. Later calls keep following that file, even if the
                // resolution would give another path now.
                if (_followedFile is null)
                {
                    // First use before anyone followed a file: remember WHICH config
                    // file this is, so every later call re-reads ONLY that file.
                    try
                    {
                        _followedFile = TeklaMcpServerConfig.ResolveConfigFilePath();
                    }
                    catch (Exception)
                    {
                        // _followedFile stays null here, so the next call tries resolving the path
                        // again. Until then the last followed settings, or Off, are returned.
                        return _followed;
                    }
                }

                // This is throttled, so calls within a second of the last check return the cached
                // settings without a file stat.
                RefreshFollowed();
                return _followed;
            }
        }
    }

    /// <summary>
    /// Sets the explicit configuration, which then wins over any followed file.
    /// </summary>
    public static void Configure(SharingSettings settings)
    {
        lock (Sync)
        {
            _configured = settings;
        }
    }

    /// <summary>
    /// Follows a config file, re-reading it only when it CHANGED - the file stat is
    /// checked at most once a second.
    /// </summary>
    public static void Follow(string configFile)
    {
        lock (Sync)
        {
            // Paths are compared case-insensitively, as Windows file names are. Following the same
            // file again keeps its stamp, so it is not re-read needlessly.
            if (!string.Equals(_followedFile, configFile, StringComparison.OrdinalIgnoreCase))
            {
                _followedFile = configFile;
                // Clearing the check time and stamp makes the new file be read at once, whatever
                // its stamp.
                _checkedUtc = DateTime.MinValue;
                _stamp = default;
                _stampKnown = false;
            }

            RefreshFollowed();
        }
    }

    /// <summary>Forgets the settings and the file being followed. Test seam: process-wide state.</summary>
    internal static void ResetForTests()
    {
        lock (Sync)
        {
            _configured = null;
            _followed = Off;
            _followedFile = null;
            // With _stampKnown false the old _stamp is ignored, so it need not be cleared.
            _stampKnown = false;
            _checkedUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Re-reads the followed file when its stamp changed - missing, changed and present
    /// again all count, and an unreadable file changes nothing (the previous settings
    /// stand).
    /// </summary>
    private static void RefreshFollowed()
    {
        // Callers hold Sync. The one-second gap bounds file stats to one a second, however often
        // Current is read.
        if (_followedFile is null || (DateTime.UtcNow - _checkedUtc).TotalSeconds < 1)
        {
            return;
        }

        _checkedUtc = DateTime.UtcNow;
        try
        {
            var file = new FileInfo(_followedFile);
            // A missing file has the stamp (MinValue, 0, false). So a file that is deleted, or
            // that comes back, differs from its previous stamp and is re-read.
            var stamp = (file.Exists ? file.LastWriteTimeUtc : DateTime.MinValue, file.Exists ? file.Length : 0L, file.Exists);
            if (_stampKnown && stamp == _stamp)
            {
                return;
            }

            // The stamp is stored before loading. A load that throws leaves the previous settings,
            // and the file is not tried again until its stamp changes.
            _stamp = stamp;
            _stampKnown = true;
            // Each re-read takes a fresh look at the environment as well as the file.
            _followed = Resolve(TeklaMcpServerConfig.Load(_followedFile), EnvVars.Get, _followedFile);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Resolves the settings from the parsed config file and the environment.
    /// </summary>
    public static SharingSettings Resolve(
        TeklaMcpServerConfig config,
        Func<string, string?> environment,
        string configFilePath = "")
    {
        // A config without a sharing section reads as an empty one, so the environment alone can
        // still turn sharing on.
        var section = config.Sharing ?? new TeklaMcpServerConfig.SharingConfig();
        var problems = new List<string>();

        // The environment value wins over the file even when the file's own value is valid. A
        // blank value on either side counts as unset, so a blank environment variable does not
        // hide the file's setting.
        var folder = AbsoluteFolder(
            NonBlank(environment(FolderVariable)) ?? NonBlank(section.Folder),
            "sharing.folder", problems);

        var displayName = NonBlank(environment(DisplayNameVariable)) ?? NonBlank(section.DisplayName);

        // Text that does not parse as an integer is dropped without a problem being reported, and
        // the file's value is used instead.
        var secondsText = environment(MirrorSecondsVariable);
        var mirrorSeconds = int.TryParse(secondsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : section.MirrorSeconds;

        // A setting of zero or below keeps meaning "use the default"; anything else is
        // clamped to the allowed range.
        mirrorSeconds = mirrorSeconds <= 0
            ? DefaultMirrorSeconds
            : Math.Max(MinMirrorSeconds, Math.Min(MaxMirrorSeconds, mirrorSeconds));

        // An unrecognised environment value falls through to the file's setting, provided
        // ParseBool returns null for it.
        var projects = ApprovalSettings.ParseBool(environment(ProjectsVariable)) ?? section.Projects;

        // An office folder that is not absolute is reported and dropped. The shared folder's
        // subfolder then takes its place below.
        var officeSavedTools = AbsoluteFolder(
            NonBlank(environment(SavedToolsOfficeVariable)) ?? NonBlank(config.SavedTools?.OfficeFolder),
            "savedTools.officeFolder", problems);
        var officeConnections = AbsoluteFolder(
            NonBlank(environment(ConnectionsOfficeVariable)) ?? NonBlank(config.Connections?.OfficeFolder),
            "connections.officeFolder", problems);

        // When there is no shared folder and no office folder is set, both office folders stay
        // null.
        return new SharingSettings(folder, displayName, mirrorSeconds, projects)
        {
            SavedToolsOfficeFolder = officeSavedTools ?? (folder is null ? null : Path.Combine(folder, SavedToolsKind)),
            ConnectionsOfficeFolder = officeConnections ?? (folder is null ? null : Path.Combine(folder, ConnectionsKind)),
            Problem = problems.Count == 0 ? null : string.Join(" ", problems),
            ConfigFilePath = configFilePath ?? string.Empty,
        };
    }

    /// <summary>
    /// The path of one of the shared folder's kinds, or null when no shared folder is
    /// configured. An unknown kind is a bug, not a user error - the kinds are fixed.
    /// </summary>
    public string? FolderFor(string kind)
    {
        // Kinds are matched ordinally, so "People" is refused.
        if (!Kinds.Contains(kind, StringComparer.Ordinal))
        {
            throw new ArgumentException($"'{kind}' is not a kind of the shared folder (use {string.Join(", ", Kinds)}).", nameof(kind));
        }

        return Folder is null ? null : Path.Combine(Folder, kind);
    }

    /// <summary>
    /// One project's own folder of the <see cref="ProjectsKind">conflict-free</see>
    /// shape, or null when there is no shared folder or the per-project shape is
    /// switched off. Callers sanitise the key first - the folder name IS the key, so
    /// an unsanitised one is refused here rather than invented.
    /// </summary>
    public string? ProjectFolder(string key)
    {
        // The key is checked even when no folder would be returned, so a bad key throws whether or
        // not sharing is on.
        var sanitised = ProjectKey.Sanitise(key);
        // The key must already be in its sanitised form. For example, a key that Sanitise would
        // change is refused rather than silently mapped to another folder.
        if (sanitised is null || !string.Equals(sanitised, key, StringComparison.Ordinal))
        {
            throw new ArgumentException($"'{key}' is not a project key (letters, digits, '-', '_' and '.'; see ProjectKey.Sanitise).", nameof(key));
        }

        return Folder is not null && Projects
            ? Path.Combine(Folder, ProjectsKind, key)
            : null;
    }

    /// <summary>
    /// The shared folder's path for a kind, or the given fallback when no shared folder
    /// is configured.
    /// </summary>
    public string? OfficeDefault(string kind, string? fallback)
    {
        return FolderFor(kind) ?? fallback;
    }

    /// <summary>
    /// Everything the user can see about the shared folder: whether it is on, where it
    /// is, who they appear as and how fresh the copies are, in one line.
    /// </summary>
    public string Describe()
    {
        if (Folder is null)
        {
            return "off (sharing.folder is not set)";
        }

        // The display name is only consulted when a folder is set.
        var user = DisplayName ?? SharingIdentity.Current.User;
        return $"folder {Folder}, you appear as {user}, copy refreshed every {MirrorSeconds} s, projects {(Projects ? "shared" : "not shared")}; " +
            $"office saved tools {SavedToolsOfficeFolder ?? "none"}, office connections {ConnectionsOfficeFolder ?? "none"}";
    }

    /// <summary>
    /// Resolves one configured folder to an absolute path, or reports why it cannot be
    /// used - a relative, drive-relative or root-relative path is not absolute, and a
    /// path that cannot be resolved is reported too.
    /// </summary>
    private static string? AbsoluteFolder(string? value, string setting, List<string> problems)
    {
        if (value is null)
        {
            return null;
        }

        try
        {
            var path = ServerPaths.ExpandUser(value);
            // Rooted alone lets "C:x" and "\x" through, so they are checked separately.
            if (!Path.IsPathRooted(path) || IsDriveOrRootRelative(path))
            {
                problems.Add($"{setting} '{value}' is not an absolute path and is not used.");
                return null;
            }

            // A trailing separator is trimmed so every derived path has a single one. A
            // WHOLE root keeps its separator - "C:\" is a folder, "C:" is the drive's
            // CURRENT directory, and "\" would trim to nothing.
            var full = Path.GetFullPath(path);
            // For example, "D:\Team\" becomes "D:\Team", while "C:\" stays "C:\".
            var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A trimmed result that is empty or ends with ':' was a whole root, and the untrimmed
            // full path is kept.
            return trimmed.Length == 0 || trimmed.EndsWith(":", StringComparison.Ordinal) ? full : trimmed;
        }
        catch (Exception error)
        {
            problems.Add($"{setting} '{value}' cannot be used ({error.Message}).");
            return null;
        }
    }

    /// <summary>
    /// True for the two spellings a plain absolute check still lets through on Windows -
    /// a drive-relative path (<c>C:folder</c>, which resolves against that drive's
    /// CURRENT directory) and a root-relative one (<c>\folder</c>, which resolves
    /// against the current drive). A UNC path, as OutputPathPolicy.IsUnc recognises
    /// it, is accepted: it has no current directory in it.
    /// </summary>
    private static bool IsDriveOrRootRelative(string path)
    {
        // "C:" alone and "C:x" are drive-relative; "C:\x" and "C:/x" are not.
        if (path.Length >= 2 && path[1] == ':' && (path.Length == 2 || (path[2] != '\\' && path[2] != '/')))
        {
            return true;
        }

        // A leading single separator is root-relative unless the path is UNC, for example
        // "\\server\share".
        return path.Length >= 1 && (path[0] == '\\' || path[0] == '/') && !OutputPathPolicy.IsUnc(path);
    }

    private static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

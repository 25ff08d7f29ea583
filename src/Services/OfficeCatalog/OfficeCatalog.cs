using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>
/// One folder that may hold office catalog entries.
/// </summary>
public sealed record OfficeCatalogLocation(string Scope, string Folder)
{
    /// <summary>True when a folder that should be here is not reachable.</summary>
    public bool Offline { get; init; }

    /// <summary>What to tell a person instead of an empty catalog.</summary>
    public string? OfflineNote { get; init; }

    /// <summary>
    /// Where the live office files can be seen, for anyone reading a copy of
    /// the catalog rather than the files themselves.
    /// </summary>
    public string? LiveFolder { get; init; }
}

/// <summary>
/// One entry as it stands on disk.
/// </summary>
public sealed record OfficeCatalogEntry(
    OfficeCatalogLocation Location,
    string Kind,
    string Folder,
    OfficeCatalogEntryFile File,
    string? ContentHash,
    string? LoadError)
{
    /// <summary>
    /// The name the entry is known by: the file's own name, falling back to the
    /// folder name.
    /// </summary>
    public string Name => File?.Name ?? Path.GetFileName(Folder);

    /// <summary>The folder's own name.</summary>
    public string FolderName => Path.GetFileName(Folder);

    /// <summary>
    /// The scope comes from the location, so every entry read from one location shares its scope.
    /// </summary>
    public string Scope => Location.Scope;

    public OfficeCatalogContentCheck? Content { get; set; }

    /// <summary>
    /// Where a person is sent to look at this entry: the entry's folder under the
    /// live folder when the location is offline and names one, otherwise the
    /// folder the entry was read from.
    /// </summary>
    public string ApprovalFolder => Location.Offline && Location.LiveFolder is { } live
        ? Path.Combine(live, Kind, FolderName)
        : Folder;

    /// <summary>
    /// The native files with valid names that are present, in the file's written order.
    /// </summary>
    public List<string> NativeFiles()
        => (File?.Files ?? new())
            .Where(f => OfficeCatalogNames.FileProblem(f, Folder) == null)
            .Select(f => Path.Combine(Folder, f))
            .Where(System.IO.File.Exists)
            .ToList();
}

/// <summary>
/// One native file of an entry: its name, where it came from, and its text.
/// </summary>
public sealed record OfficeCatalogNativeFile(string FileName, string SourcePath, string Text);

/// <summary>
/// Where an office catalog is kept and whether saving into it waits for a
/// person's approval.
/// </summary>
public sealed record OfficeCatalogSettings(
    string Folder,
    string UserFolder,
    bool RequireApproval,
    bool EnsureOnConnect,
    bool RecordAdditions,
    string? TeklaRoot = null,
    string? ConfigFilePath = null)
{
    /// <summary>
    /// These names are read through the environment function passed to Resolve, so tests can supply
    /// their own values.
    /// </summary>
    public const string FolderVariable = "TEKLA_MCP_OFFICE_CATALOG_FOLDER";
    public const string RequireApprovalVariable = "TEKLA_MCP_OFFICE_CATALOG_REQUIRE_APPROVAL";
    public const string EnsureOnConnectVariable = "TEKLA_MCP_OFFICE_CATALOG_ENSURE_ON_CONNECT";
    public const string RecordAdditionsVariable = "TEKLA_MCP_OFFICE_CATALOG_RECORD_ADDITIONS";

    public const string OfficeScope = "office";
    public const string UserScope = "user";
    public const string CompanyScope = "company";
    /// <summary>
    /// The company scope is left out, so anything walking these scopes reads only the office and
    /// personal folders.
    /// </summary>
    public static readonly IReadOnlyList<string> Scopes = [OfficeScope, UserScope];

    /// <summary>
    /// How long a model connection waits for the office folder, in seconds.
    /// </summary>
    public const int EnsureOnConnectSeconds = 20;

    /// <summary>
    /// How long a call waits for the office folder, in seconds.
    /// </summary>
    public const int EnsureSeconds = 45;

    public static OfficeCatalogSettings Resolve(
        TeklaMcpServerConfig.OfficeCatalogConfig? config,
        string? teklaBinPath,
        string? configFilePath,
        Func<string, string?> environment)
    {
        // A null config is replaced by one with its own defaults, so every later setting falls
        // back to those defaults rather than failing.
        config ??= new TeklaMcpServerConfig.OfficeCatalogConfig();
        // The environment variable wins over the config file, and a blank or whitespace value
        // counts as unset; an empty path hands the choice to the office default.
        var folder = ServerPaths.ResolveAgainstHome(
            NonBlank(environment(FolderVariable)) ?? config.Folder ?? string.Empty,
            SharingSettings.Current.OfficeDefault("office-catalog",
                Path.Combine(ServerPaths.Home, "office-catalog")));
        var user = ServerPaths.ResolveAgainstHome(
            config.UserFolder ?? string.Empty,
            Path.Combine(ServerPaths.Home, "office-catalog-user"));

        // The Tekla root is the parent of the bin directory.
        string? root = null;
        try
        {
            // A missing or blank bin path leaves the root null instead of guessing one.
            if (!string.IsNullOrWhiteSpace(teklaBinPath) && Directory.Exists(teklaBinPath))
                root = Path.GetDirectoryName(Path.GetFullPath(teklaBinPath)!.TrimEnd('\\', '/'));
        }
        catch (Exception)
        {
            // A malformed bin path only loses the Tekla root; resolving the settings still
            // succeeds.
            root = null;
        }

        // Each flag follows the same order: a recognised environment value, then the config file;
        // an unrecognised value such as "maybe" falls through to the config.
        return new OfficeCatalogSettings(
            Folder: folder,
            UserFolder: user,
            RequireApproval: ParseBool(environment(RequireApprovalVariable)) ?? config.RequireApproval,
            EnsureOnConnect: ParseBool(environment(EnsureOnConnectVariable)) ?? config.EnsureOnConnect,
            RecordAdditions: ParseBool(environment(RecordAdditionsVariable)) ?? config.RecordAdditions,
            TeklaRoot: root,
            ConfigFilePath: configFilePath);
    }

    /// <summary>
    /// The folder a scope points at; any scope not named falls back to the personal folder.
    /// </summary>
    public string? FolderOf(string scope)
        => scope switch
        {
            OfficeScope => Folder,
            CompanyScope => CompanyPack.OfficeCatalogFolder
                            ?? Path.Combine(CompanyPack.Folder, "office-catalog"),
            _ => UserFolder,
        };

    /// <summary>
    /// The folder a scope's entries are read from. Throws when the folder of the
    /// office or personal scope is not an absolute path.
    /// </summary>
    public string CheckedFolder(string scope)
    {
        // An unknown scope name resolves to the personal folder, so a misspelt scope reads and
        // writes there rather than failing.
        var folder = FolderOf(scope);

        // The company folder is returned unchecked; the store that asks reports a missing share.
        if (scope == CompanyScope)
            return folder;

        try
        {
            // The setting name in the message matches the config key a person would edit to
            // correct the path.
            return OutputPathValidation.RequireAbsolute(folder,
                scope == OfficeScope ? "officeCatalog.folder" : "officeCatalog.userFolder");
        }
        catch (ArgumentException ex)
        {
            // The scope name is added so the message says which catalog's folder was rejected; the
            // original exception is kept as the inner one.
            throw new ArgumentException($"The {scope} catalog folder cannot be used: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Whether saving into a scope needs approval: only the office scope, and
    /// only when approval is required.
    /// </summary>
    public bool NeedsApproval(string scope)
        => RequireApproval && scope == OfficeScope;

    /// <summary>
    /// Whether a person has to answer before a file is saved into a scope,
    /// unless the approval policy approves it automatically.
    /// </summary>
    public bool WaitsForPerson(string scope)
        => NeedsApproval(scope) && !ApprovalPolicy.IsAuto(ApprovalArea.OfficeCatalog);

    /// <summary>
    /// Trimming here means a value with stray spaces still resolves to the intended folder.
    /// </summary>
    private static string? NonBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Matching ignores case and surrounding spaces; null, blank or any other word gives null, so
    /// the caller's fallback applies.
    /// </summary>
    internal static bool? ParseBool(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "1" or "true" or "yes" or "on" => true,
            "0" or "false" or "no" or "off" => false,
            _ => null,
        };
}

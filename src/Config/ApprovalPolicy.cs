using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Config;

/// <summary>Which areas act without asking, and who counts as trusted. <see cref="ApprovalSettings.Default"/> asks for everything.</summary>
public sealed record ApprovalSettings(bool Global, bool? ConnectionPlugins, bool? OfficeCatalog,
                                      bool? SavedTools, bool? Lessons)
{
    /// <summary>
    /// Global true means an area with no value of its own auto-approves; the two RequireApproval
    /// flags default to true as well.
    /// </summary>
    public static ApprovalSettings Default { get; } = new(true, null, null, null, null);

    // The per-area variables beside the global one. The names are here so that the places that
    // read them can never drift apart; a misspelled one would simply mean no per-area value.
    public const string GlobalVariable = "TEKLA_MCP_AUTO_APPROVE";
    public const string ConnectionPluginsVariable = "TEKLA_MCP_CONNECTION_PLUGINS_AUTO_APPROVE";
    public const string OfficeCatalogVariable = "TEKLA_MCP_OFFICE_CATALOG_AUTO_APPROVE";
    public const string SavedToolsVariable = "TEKLA_MCP_SAVED_TOOLS_AUTO_APPROVE";
    public const string LessonsVariable = "TEKLA_MCP_MEMORY_AUTO_APPROVE";

    // Both on by default. Off, the area's approval flow is off and IsAuto reports no auto-approval for it.
    public bool PluginsRequireApproval { get; init; } = true;
    public bool OfficeRequiresApproval { get; init; } = true;
    public const string AutoApproveOthersVariable = "TEKLA_MCP_AUTO_APPROVE_OTHERS";
    public const string TrustedAuthorsVariable = "TEKLA_MCP_TRUSTED_AUTHORS";

    // Off by default: a plug-in or saved tool written by someone else asks for approval unless its
    // author is a verified trusted author.
    public bool AutoApproveOthers { get; init; } = false;
    // Accounts, compared case-insensitively as written.
    public IReadOnlyList<string> TrustedAuthors { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The effective settings for this process. The global variable wins over the file;
    /// each per-area one wins over the area's file value. An area neither mentions inherits the global.
    /// </summary>
    public static ApprovalSettings Resolve(TeklaMcpServerConfig config, Func<string, string?> environment)
    {
        // Order: environment variable, then the file, then true. An environment value that is not
        // a boolean falls through to the file.
        bool global = ParseBool(environment(GlobalVariable)) ?? config.Approvals?.AutoApprove ?? true;

        // The environment variable replaces the configured list rather than adding to it.
        // An unset or empty variable leaves the config file's list in force.
        string? envAuthors = environment(TrustedAuthorsVariable);
        // Entries are split on ';' only; surrounding spaces are trimmed below, and duplicates that
        // differ only in case are kept once, first spelling winning.
        IEnumerable<string> authorNames = !string.IsNullOrWhiteSpace(envAuthors)
            ? envAuthors!.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            : config.Approvals?.TrustedAuthors ?? new List<string>();
        var authors = authorNames
            .Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        return new ApprovalSettings(global,
            ParseBool(environment(ConnectionPluginsVariable)) ?? config.ConnectionPlugins?.AutoApprove,
            ParseBool(environment(OfficeCatalogVariable)) ?? config.OfficeCatalog?.AutoApprove,
            ParseBool(environment(SavedToolsVariable)) ?? config.SavedTools?.AutoApprove,
            ParseBool(environment(LessonsVariable)) ?? config.Memory?.AutoApprove)
        {
            // These two variable names are written inline rather than as constants beside the
            // others.
            PluginsRequireApproval = ParseBool(environment("TEKLA_MCP_CONNECTION_PLUGINS_REQUIRE_APPROVAL"))
                ?? config.ConnectionPlugins?.RequireApproval ?? true,
            OfficeRequiresApproval = ParseBool(environment("TEKLA_MCP_OFFICE_CATALOG_REQUIRE_APPROVAL"))
                ?? config.OfficeCatalog?.RequireApproval ?? true,
            AutoApproveOthers = ParseBool(environment(AutoApproveOthersVariable))
                ?? config.Approvals?.AutoApproveOthers ?? false,
            TrustedAuthors = authors
        };
    }

    /// <summary>
    /// Whether an entry of this area goes ahead without asking. Connection plug-ins and saved tools are
    /// someone's code, so they are judged as code not written by the caller; the other areas follow
    /// <see cref="IsAuto"/> alone.
    /// </summary>
    public bool IsAutoFor(ApprovalArea area, string authorAccount, AuthorCheckResult check)
    {
        // Code areas are always judged as not the caller's own, so a trusted author or
        // AutoApproveOthers is needed.
        if (area is ApprovalArea.ConnectionPlugins or ApprovalArea.SavedTools)
            return IsAutoForCode(area, false, authorAccount, check);
        return IsAuto(area);
    }

    /// <summary>
    /// Whether code goes ahead without asking: the area must be auto-approved, and the code must be the
    /// caller's own, or others' code auto-approved, or its author a verified trusted author.
    /// </summary>
    public bool IsAutoForCode(ApprovalArea area, bool own, string authorAccount, AuthorCheckResult check)
    {
        if (!IsAuto(area))
            return false;
        if (own)
            return true;
        // A trusted name counts only when the check is Verified; an empty account never matches.
        return AutoApproveOthers
            || (!string.IsNullOrWhiteSpace(authorAccount) && check == AuthorCheckResult.Verified
                && TrustedAuthors.Contains(authorAccount.Trim(), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lessons is the fallback arm, so any area value not listed is judged by Lessons ?? Global.
    /// </summary>
    public bool IsAuto(ApprovalArea area) => area switch
    {
        ApprovalArea.ConnectionPlugins => PluginsRequireApproval && (ConnectionPlugins ?? Global),

        ApprovalArea.OfficeCatalog     => OfficeRequiresApproval && (OfficeCatalog ?? Global),

        ApprovalArea.SavedTools        => SavedTools ?? Global,

        _                              => Lessons ?? Global
    };

    /// <summary>
    /// What each value is, as <see cref="Resolve"/> settled it — one line for a log or a support request.
    /// </summary>
    public string Describe() =>
        $"approvals.autoApprove={Word(Global)}; connection plug-ins {Word(IsAuto(ApprovalArea.ConnectionPlugins))}, " +
        $"office catalog {Word(IsAuto(ApprovalArea.OfficeCatalog))}, saved tools {Word(IsAuto(ApprovalArea.SavedTools))}, " +
        $"lesson candidates {Word(IsAuto(ApprovalArea.Lessons))}; others' plug-ins and saved tools " +
        $"(approvals.autoApproveOthers) {Word(AutoApproveOthers)}, trusted authors " +
        (TrustedAuthors.Count == 0 ? "none" : string.Join(", ", TrustedAuthors));

    private static string Word(bool value) => value ? "on" : "off";

    /// <summary>
    /// A boolean written as true/yes/on/1 or false/no/off/0, case-insensitively; anything else is null.
    /// </summary>
    internal static bool? ParseBool(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" => true,
        "false" or "no" or "off" or "0" => false,
        _ => null      // unset or not a boolean: the file's value, then the default, decide
    };
}

/// <summary>
/// The process-wide approval settings. <see cref="Configure"/> sets them outright; <see cref="Follow"/>
/// keeps them in step with a configuration file.
/// </summary>
public static class ApprovalPolicy
{
    // All settings and follow state is read and written under Sync.
    private static readonly object Sync = new();
    /// <summary>
    /// Default until Configure or Follow sets something else.
    /// </summary>
    private static ApprovalSettings _settings = ApprovalSettings.Default;
    /// <summary>
    /// MinValue makes the first Current after a new Follow re-read at once.
    /// </summary>
    private static System.DateTime _checkedUtc = System.DateTime.MinValue;
    private static string? _followedFile;

    /// <summary>The settings now in force, re-read from a followed file at most once a second.</summary>
    public static ApprovalSettings Current
    {
        get
        {
            lock (Sync)
            {
                RefreshFollowed();
                return _settings;
            }
        }
    }

    /// <inheritdoc cref="ApprovalSettings.IsAuto"/>
    public static bool IsAuto(ApprovalArea area) => Current.IsAuto(area);

    /// <inheritdoc cref="ApprovalSettings.IsAutoFor"/>
    public static bool IsAutoFor(ApprovalArea area, string authorAccount, AuthorCheckResult check) =>
        Current.IsAutoFor(area, authorAccount, check);

    /// <inheritdoc cref="ApprovalSettings.IsAutoForCode"/>
    public static bool IsAutoForCode(ApprovalArea area, bool own, string authorAccount, AuthorCheckResult check) =>
        Current.IsAutoForCode(area, own, authorAccount, check);

    /// <summary>
    /// Sets the settings in force and stops following any configuration file.
    /// </summary>
    public static void Configure(ApprovalSettings settings)
    {
        lock (Sync)
        {
            _settings = settings;
            _followedFile = null;
        }
    }

    /// <summary>
    /// Keep these settings pointing at a configuration file, re-reading it when it changes,
    /// so a long-running process doesn't keep the value it started with.
    /// </summary>
    public static void Follow(string configFile)
    {
        lock (Sync)
        {
            // Following the same file again, compared case-insensitively, keeps its stamp, so an
            // unchanged file is not re-parsed.
            if (!string.Equals(_followedFile, configFile, System.StringComparison.OrdinalIgnoreCase))
            {
                _followedFile = configFile;
                _checkedUtc = System.DateTime.MinValue;
                _stamp = default;
                _stampKnown = false;    // the file is being followed for the first time — its timestamp has never been read
            }
            RefreshFollowed();
        }
        // Called outside the lock, so SharingSettings never runs while Sync is held.
        SharingSettings.Follow(configFile);
    }

    private static void RefreshFollowed()
    {
        // Runs only under Sync. The one-second throttle holds even when the last read failed.
        if (_followedFile == null || (System.DateTime.UtcNow - _checkedUtc).TotalSeconds < 1) return;
        _checkedUtc = System.DateTime.UtcNow;
        try
        {
            var file = new System.IO.FileInfo(_followedFile);
            // A missing file has its own stamp, so its deletion or reappearance triggers a reload.
            var stamp = (Time: file.Exists ? file.LastWriteTimeUtc : System.DateTime.MinValue,
                         Length: file.Exists ? file.Length : 0L,
                         Exists: file.Exists);
            // The stamp is stored before Resolve; if loading throws, this version of the file is
            // not retried until it changes again.
            if (_stampKnown && stamp == _stamp) return;
            _stamp = stamp;
            _stampKnown = true;
            // Environment variables are re-read here too, but only when the file's stamp changes.
            _settings = ApprovalSettings.Resolve(TeklaMcpServerConfig.Load(_followedFile), EnvVars.Get);
        }
        catch (System.Exception) { /* keep the settings already in force */ }
    }

    // Time, length and existence together: the last-write time alone can miss a rewrite that lands
    // within the file system's time resolution.
    private static (System.DateTime Time, long Length, bool Exists) _stamp;
    // Whether _stamp holds a reading of the followed file yet.
    private static bool _stampKnown;

    /// <summary>
    /// The name recorded for a write approved automatically: the setting and the Windows account.
    /// </summary>
    public static string AutoApprovedBy =>
        $"auto (approvals.autoApprove) {System.Environment.UserDomainName}\\{System.Environment.UserName}";
}

/// <summary>
/// The outcome of re-checking entries recorded as approved.
/// </summary>
public sealed class ApprovalRecheckMarker
{
    /// <summary>Format version.</summary>
    public int Version { get; set; }
    /// <summary>
    /// When the re-check ran, in UTC.
    /// </summary>
    public System.DateTime RecheckedUtc { get; set; }
    /// <summary>Entries that stay approved.</summary>
    public int Kept { get; set; }
    /// <summary>How many were moved to pending. The names themselves are <see cref="Moved"/>.</summary>
    public int MovedToPending { get; set; }
    /// <summary>Entries recorded as approved that could not be checked.</summary>
    public int NotJudged { get; set; }
    public List<string> Moved { get; set; } = new();
}

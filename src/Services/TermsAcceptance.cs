using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using TeklaMcpServer.Config;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Services;

/// <summary>
/// The user's acceptance of MibeTia's terms of use.
/// <para>
/// The terms ship beside the exe and are shown in a consent window, a separate process of this exe
/// started with <see cref="WindowFlag"/>. Nothing about consent is offered to the AI client: there is no
/// argument it could pass and no tool it could call to accept.
/// </para>
/// <para>
/// The acceptance is stored per user, keyed by the terms' version, so a new version of the terms is
/// asked for again.
/// </para>
/// </summary>
internal static class TermsAcceptance
{
    /// <summary>The folder beside the exe that holds the terms.</summary>
    public static string TermsFolder => Path.Combine(ServerPaths.InstallFolder, "terms");

    /// <summary>The local record that this user accepted the terms.</summary>
    public static string RecordFile => Path.Combine(ServerPaths.Home, "terms-accepted.json");

    /// <summary>The argument that raises the consent window.</summary>
    public const string WindowFlag = "--accept-terms";

    /// <summary>
    /// The non-interactive way to record acceptance: an environment variable set to the terms' version
    /// counts as acceptance of that version.
    /// </summary>
    public const string AcceptVariable = "TEKLA_MCP_ACCEPT_TERMS";

    /// <summary>The switch that controls whether the consent window may be raised: any value other than 0/false/no/off, or none, allows it (<see cref="WindowSwitchAllows"/>).</summary>
    public const string WindowSwitchVariable = "TEKLA_MCP_TERMS_WINDOW";

    /// <summary>
    /// The Local\ prefix limits the mutex to the current session, so two logged-on users each get
    /// their own consent window.
    /// </summary>
    private const string WindowMutexName = @"Local\MibeTiaTermsWindow";

    /// <summary>The tools a client may use before the terms are accepted.</summary>
    public static readonly IReadOnlyList<string> OpenTools = ["obdedor_tool_groups", "obdedor_find_tools", "obdedor_client_features"];

    /// <summary>The terms, read from the folder the exe's installer copied them to.</summary>
    /// <param name="Version">
    /// The document's version: a new version makes every earlier acceptance not count, so the window
    /// asks again and its record and log lines say which version this was for.
    /// </param>
    public sealed record Terms(
        string Version,
        string Product,
        string Title,
        IReadOnlyList<string> Summary,
        string FullText);

    /// <summary>What the acceptance record stores: who accepted, from which machine, and when.</summary>
    public sealed class AcceptanceRecord
    {
        public string Version { get; set; } = string.Empty;
        public DateTime AcceptedUtc { get; set; }
        public string User { get; set; } = string.Empty;
        public string Machine { get; set; } = string.Empty;
        public string Method { get; set; } = string.Empty;
    }

    /// <summary>
    /// Within 20 s of the last launch, OpenWindow reports the window as shown without starting
    /// another, covering the gap before the new process has taken the mutex.
    /// </summary>
    private static readonly TimeSpan ReopenAfter = TimeSpan.FromSeconds(20);
    private static readonly object Sync = new();

    /// <summary>When this process last raised the window, so an automated client's repeated tool calls do not stack windows.</summary>
    private static DateTime _lastOpenedUtc = DateTime.MinValue;

    /// <summary>The terms of use, or null with the reason they could not be loaded.</summary>
    public static Terms? Load(out string? problem)
    {
        problem = null;
        string file = Path.Combine(TermsFolder, "terms.json");
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
            JsonElement root = doc.RootElement;
            string version = root.GetProperty("version").GetString() ?? string.Empty;
            // A missing or null product falls back to "MibeTia", and a missing title falls back
            // to the product.
            string product = root.TryGetProperty("product", out JsonElement p) ? p.GetString() ?? "MibeTia" : "MibeTia";
            string title = root.TryGetProperty("title", out JsonElement t) ? t.GetString() ?? product : product;
            var summary = root.TryGetProperty("summary", out JsonElement s) && s.ValueKind == JsonValueKind.Array
                ? s.EnumerateArray().Select(x => x.GetString() ?? string.Empty).Where(x => x.Length > 0).ToList()
                : new List<string>();
            string? fullTextName = root.TryGetProperty("fullText", out JsonElement f) ? f.GetString() : null;
            // The full text file is resolved relative to the terms folder; when it is missing,
            // fullText is empty and the check below rejects the terms.
            string? path = string.IsNullOrEmpty(fullTextName) ? null : Path.Combine(TermsFolder, fullTextName);
            string fullText = path != null && File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            // All three are required; terms without any of them are never shown or accepted.
            if (version.Length == 0 || summary.Count == 0 || fullText.Length == 0)
            {
                problem = $"The terms in {TermsFolder} are incomplete (version, summary or full text missing).";
                return null;
            }
            return new Terms(version, product, title, summary, fullText);
        }
        catch (Exception ex)
        {
            problem = $"The terms could not be read from {file} ({ex.GetType().Name}: {ex.Message}).";
            return null;
        }
    }

    /// <summary>The stored acceptance, or null: nothing accepted at this user, or the file unreadable.</summary>
    public static AcceptanceRecord? ReadRecord()
    {
        try
        {
            // A corrupt or empty file reads as "not accepted" rather than an error, so the user is
            // simply asked again.
            return File.Exists(RecordFile)
                ? JsonSerializer.Deserialize<AcceptanceRecord>(File.ReadAllText(RecordFile))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The version accepted before in this same process, or null. Once acceptance has been seen, it
    /// holds for the rest of the process; a changed terms version is asked for again.
    /// </summary>
    private static string? _acceptedVersion;

    public static bool IsAccepted(Terms terms)
    {
        // This cache is checked before the environment and the file, so clearing either of them
        // does not revoke acceptance inside a running process.
        if (string.Equals(_acceptedVersion, terms.Version, StringComparison.Ordinal))
        {
            return true;
        }
        // Either source counts, but only on an exact ordinal match with the installed version, so
        // acceptance of an earlier version never counts.
        bool accepted = string.Equals(EnvVars.Get(AcceptVariable)?.Trim(), terms.Version, StringComparison.Ordinal)
            || string.Equals(ReadRecord()?.Version, terms.Version, StringComparison.Ordinal);
        if (accepted)
        {
            _acceptedVersion = terms.Version;
        }
        return accepted;
    }

    /// <summary>
    /// Records acceptance of the installed terms version, atomically, and logs who accepted which
    /// version and by which method.
    /// </summary>
    public static void Accept(Terms terms, string method)
    {
        var record = new AcceptanceRecord
        {
            Version = terms.Version,
            AcceptedUtc = DateTime.UtcNow,
            User = Environment.UserDomainName + "\\" + Environment.UserName,
            Machine = Environment.MachineName,
            Method = method,
        };
        Directory.CreateDirectory(ServerPaths.Home);
        // The record is written to a uniquely named temp file first, so a reader never sees a
        // half-written record and parallel writers do not clash.
        string tmp = RecordFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
        // File.Replace needs an existing destination and File.Move fails if one exists, hence the
        // two paths.
        if (File.Exists(RecordFile))
        {
            File.Replace(tmp, RecordFile, null);
        }
        else
        {
            File.Move(tmp, RecordFile);
        }
        // The cache is set only after the file is in place, so a failed write throws before this
        // process counts as accepted.
        _acceptedVersion = terms.Version;
        FileLoggerProvider.AppendNote(Microsoft.Extensions.Logging.LogLevel.Information, "Terms",
            $"Terms accepted: version {terms.Version}, method {method}, by {record.User}.");
    }

    /// <summary>
    /// Why a request cannot proceed: null for the tools open before consent and when the terms are
    /// accepted; otherwise the refusal to report. The consent window is raised when it can be.
    /// </summary>
    public static string? Refusal(string? what) =>
        what is not null && OpenTools.Contains(what, StringComparer.Ordinal)
            ? null
            : Load(out string? problem) is not { } terms
                ? $"MibeTia cannot start: {problem} Reinstall it."
                : IsAccepted(terms)
                    ? null
                    : $"{terms.Product} works with Tekla Structures only after the user has accepted its terms of use (version {terms.Version}). "
                      + (OpenWindow()
                          ? $"A window titled '{terms.Title}' is open on the desktop (it may be behind other windows; it is in the taskbar). "
                          : $"Open them with \"{ExePath() ?? "the MibeTia exe"}\" {WindowFlag}, or in the monitor window. ")
                      + "Ask the user to read and accept them there, then repeat this request. Only the user can accept: there is no tool or argument for it.";

    /// <summary>
    /// Whether the consent window may be raised: true unless <see cref="WindowSwitchVariable"/> is set to
    /// 0/false/no/off. Raising a window only presents the terms; acceptance is recorded only after a
    /// person chooses.
    /// </summary>
    public static bool WindowSwitchAllows =>
        EnvVars.Get(WindowSwitchVariable)?.Trim().ToLowerInvariant() is not ("false" or "0" or "no" or "off");

    /// <summary>
    /// Starts the consent window (an instance of this exe with <see cref="WindowFlag"/>), when the switch
    /// allows it (<see cref="WindowSwitchAllows"/>) in an interactive session; requests arriving while one
    /// is open, or within <see cref="ReopenAfter"/> of the last attempt, do not spawn another.
    /// </summary>
    public static bool OpenWindow()
    {
        try
        {
            // Without an interactive session or a known exe path the caller gets false, and the
            // refusal then tells the user how to open the terms by hand.
            if (!(WindowSwitchAllows && Environment.UserInteractive) || ExePath() is not { } exe)
            {
                return false;
            }
            lock (Sync)
            {
                // True is returned when a window already holds the mutex, so the refusal message
                // can point the user to that window.
                if (IsWindowOpen() || DateTime.UtcNow - _lastOpenedUtc < ReopenAfter)
                {
                    return true; // It is (being) shown already
                }
                // CreateNoWindow only suppresses a console; the consent window itself is created
                // by the child process.
                var psi = new ProcessStartInfo(exe, WindowFlag) { UseShellExecute = false, CreateNoWindow = true };
                // The handle is released at once; this path does not wait for the window.
                Process.Start(psi)?.Dispose();
                _lastOpenedUtc = DateTime.UtcNow;
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Raises the consent window and waits, up to <paramref name="timeout"/>, for it to close, then says
    /// whether the terms are accepted. False when there is no interactive session or the exe path is unknown.
    /// </summary>
    public static bool AskAndWait(Terms terms, TimeSpan timeout)
    {
        try
        {
            if (!Environment.UserInteractive || ExePath() is not { } exe)
            {
                return false;
            }
            var psi = new ProcessStartInfo(exe, WindowFlag) { UseShellExecute = false, CreateNoWindow = true };
            using (Process? process = Process.Start(psi))
            {
                // Math.Min caps the timeout at int.MaxValue milliseconds so the cast cannot
                // overflow; a timeout does not kill the window.
                process?.WaitForExit((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds));
            }
            // Whether accepted is read back from the record or the environment, not from the
            // child's exit code.
            return IsAccepted(terms);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The single-instance hold for a process that shows the window in the foreground: true when this
    /// call is the first, in which case the caller keeps the returned mutex alive for as long as the
    /// window is up (the OS releases it when the process exits, however it exits).
    /// </summary>
    public static Mutex? TryHoldWindow()
    {
        // initiallyOwned only takes effect when the mutex is created new; otherwise this handle
        // does not own it and is dropped.
        var mutex = new Mutex(initiallyOwned: true, WindowMutexName, out bool createdNew);
        if (createdNew)
        {
            return mutex;
        }
        mutex.Dispose();
        return null;
    }

    private static bool IsWindowOpen()
    {
        // A mutex that exists means some process in this session holds the window; the opened
        // handle is only used as a probe and is closed at once.
        if (!Mutex.TryOpenExisting(WindowMutexName, out Mutex? mutex))
        {
            return false;
        }
        mutex.Dispose();
        return true;
    }

    /// <summary>The path of this exe, or null when it cannot be read.</summary>
    private static string? ExePath() => ProgramNames.CurrentExePath;
}

using System;
using System.Diagnostics;
using System.Threading;

namespace TeklaMcpServer.Services.Licensing;

/// <summary>
/// Puts the licence page on screen when a session reports something to fix, so the detail needs no env var or log reading;
/// a window that does not open never breaks the session that asked.
/// Off by default: only the Detailer server opts in, and the TEKLA_MCP_LICENCE_WINDOW switch turns it off.
/// </summary>
public static class LicenceWindowOpener
{
    /// <summary>The flag that starts the exe in licence-window mode.</summary>
    public const string WindowFlag = "--licence";

    /// <summary>The window's title.</summary>
    public const string WindowTitle = "MibeTia licence";

    /// <summary>A falsey value (false, 0, no, off) turns the window off.</summary>
    public const string SwitchVariable = "TEKLA_MCP_LICENCE_WINDOW";

    /// <summary>How long after one open further calls do not open the window again.</summary>
    private static readonly TimeSpan ReopenAfter = TimeSpan.FromSeconds(20);

    private static readonly object Sync = new();
    private static DateTime _lastOpenedUtc = DateTime.MinValue;
    private static bool _enabled;

    /// <summary>
    /// Called once by the server before it serves; until then, Open opens nothing.
    /// </summary>
    public static void EnableForServer()
    {
        // The flag is set without a lock; it is only ever set to true, so a late reader at worst
        // declines one open.
        _enabled = true;
    }

    /// <summary>Whether the TEKLA_MCP_LICENCE_WINDOW switch leaves the window allowed.</summary>
    public static bool SwitchAllows
    {
        get
        {
            string? value = EnvVars.Get(SwitchVariable)?.Trim().ToLowerInvariant();
            // An unset variable gives null, which matches none of the falsey words, so the window
            // is allowed by default.
            return value is not ("false" or "0" or "no" or "off");
        }
    }

    /// <summary>
    /// Starts this exe with the window flag to open the licence window. Returns false when the window is off, the
    /// session is not interactive, or the exe cannot be found or started; true when it was opened, is already open
    /// or was opened within the last twenty seconds. Never throws.
    /// </summary>
    public static bool Open()
    {
        try
        {
            // These checks run outside the lock, so a window that is off, in a non-interactive
            // session, never waits on another caller.
            if (!_enabled || !SwitchAllows || !Environment.UserInteractive
                || ExePath() is not { } exe)
            {
                return false;
            }

            lock (Sync)
            {
                // A window already on screen, or one opened moments ago, needs no second.
                if (IsWindowOpen() || DateTime.UtcNow - _lastOpenedUtc < ReopenAfter)
                {
                    return true;
                }

                ProcessStartInfo start = new(exe, WindowFlag) { UseShellExecute = false, CreateNoWindow = true };
                using Process? started = Process.Start(start);
                // The time is stamped only after Process.Start returns; a start that throws leaves
                // the gap unset, so the next call tries again.
                _lastOpenedUtc = DateTime.UtcNow;
                return true;
            }
        }
        catch (Exception)
        {
            // A window that does not open never breaks the caller.
            return false;
        }
    }

    /// <summary>Claims the window's single-instance mutex for the licence-window process: the window holds it for as long as it is open.</summary>
    public static Mutex? TryHoldWindow()
    {
        try
        {
            // Only a newly created mutex counts as a claim; if it already exists, another window
            // is up, so the handle is released and null returned.
            Mutex mutex = new(initiallyOwned: true, WindowMutexName, out bool createdNew);
            if (createdNew)
            {
                return mutex;
            }

            mutex.Dispose();
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Whether a licence-window process currently holds the single-instance mutex.</summary>
    public static bool IsWindowOpen()
    {
        // Existence of the named mutex is taken to mean a window is open; the handle is released
        // at once, because only its presence matters.
        if (!Mutex.TryOpenExisting(WindowMutexName, out Mutex mutex))
        {
            return false;
        }

        mutex.Dispose();
        return true;
    }

    /// <summary>The window's single-instance mutex name.</summary>
    internal const string WindowMutexName = @"Local\MibeTiaLicenceWindow";

    /// <summary>The running exe's own path, for respawning it with the window flag.</summary>
    public static string? ExePath() => ProgramNames.CurrentExePath;
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Monitor;

/// <summary>
/// Starts the monitor along with the MCP server: the settings choose whether it opens a window and
/// whether a shortcut to it is put on the Desktop and in the Start menu. It runs on its own STA
/// thread, because writing .lnk files needs shell COM objects; startup is never held up by it.
/// The shortcuts are remembered in shortcuts.json beside the other server state, so one the user
/// has deleted stays deleted. OpenWindow holds the check against a running monitor and the
/// detached launch.
/// </summary>
internal static partial class MonitorStartup
{
    public const string OpenVariable = "TEKLA_MCP_MONITOR_OPEN";
    public const string ShortcutVariable = "TEKLA_MCP_MONITOR_SHORTCUT";

    /// <summary>
    /// When the window opens (monitor.openAt): with the first tool call, so the server on its own
    /// neither changes what Tekla shows nor uses a license, or when the server starts.
    /// </summary>
    public const string OpenAtVariable = "TEKLA_MCP_MONITOR_OPEN_AT";
    public const string OpenAtFirstCall = "firstCall";
    public const string OpenAtStart = "start";
    public static readonly string[] OpenAtValues = { OpenAtFirstCall, OpenAtStart };
    private static readonly object s_pendingSync = new();
    private static Action? s_pendingOpen;
    /// <summary>Monotonic once set.</summary>
    private static bool s_callSeen;

    public const string ShortcutName = "MibeTia MCP Monitor.lnk";
    // The shortcut's earlier name; UpdateShortcuts renames it to ShortcutName.
    private const string LegacyShortcutName = "Tekla MCP Monitor" + ".lnk";
    public const string BackgroundFlag = "--monitor-background";

    public static string ParseOpenAt(string? value) =>
        string.Equals((value ?? string.Empty).Trim(), OpenAtStart, StringComparison.OrdinalIgnoreCase)
            ? OpenAtStart
            : OpenAtFirstCall;

    /// <summary>Called on each tool call: the first one opens a monitor that was waiting to be opened.</summary>
    public static void NoteToolCall()
    {
        // This is a fast path once a call has been seen. s_callSeen only ever goes from false to
        // true, so a stale false just falls through to the locked check below.
        if (Volatile.Read(ref s_callSeen))
        {
            return;
        }

        Action? pending = null;
        lock (s_pendingSync)
        {
            // The flag is checked again under the lock, so exactly one caller takes and clears
            // s_pendingOpen. Any call that races with OpenAtFirstToolCall either sees the pending
            // action or makes that method run it right away.
            if (!s_callSeen)
            {
                s_callSeen = true;
                pending = s_pendingOpen;
                s_pendingOpen = null;
            }
        }
        if (pending is not null)
        {
            RunDetached(pending);
        }
    }

    /// <summary>Holds open for the first tool call, or runs it now when a call has been seen. Returns whether it waits.</summary>
    internal static bool OpenAtFirstToolCall(Action open)
    {
        lock (s_pendingSync)
        {
            // When no call has been seen yet, this keeps only the latest action and replaces any
            // earlier pending one. Once a call has been seen, the action runs immediately instead
            // of waiting for a call that has already happened.
            if (!s_callSeen)
            {
                s_pendingOpen = open;
                return true;
            }
        }
        RunDetached(open);
        return false;
    }

    /// <summary>Runs off the calling thread.</summary>
    private static void RunDetached(Action run)
    {
        if (run is null)
        {
            return;
        }

        try
        {
            // Exceptions from the action are swallowed so that a failed open cannot bring down the
            // process through an unhandled thread exception. The thread is a background thread, so
            // it never keeps the process alive.
            new Thread(() => { try { run(); } catch (Exception) { } }) { IsBackground = true, Name = "monitor-open" }.Start();
        }
        catch (Exception) { }
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(string? application, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags,
        nint environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION info);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(nint process, out uint exitCode);
    private const uint DetachedProcess = 0x00000008;
    private const uint CreateNewProcessGroup = 0x00000200;
    private const uint CreateBreakawayFromJob = 0x01000000;

    private static string StateFile => Path.Combine(Config.ServerPaths.Home, "shortcuts.json");

    /// <param name="atFirstCall">Hold the window for the first tool call (monitor.openAt=firstCall): merely starting Tekla and registering the server should neither change what Tekla shows nor use a license.</param>
    public static void Start(bool open, bool shortcuts, ILogger logger, bool atFirstCall = false)
    {
        // This returns early when there is nothing to do. It also returns in a non-interactive
        // session, such as a service, where there would be no desktop to show a window or hold
        // shortcuts.
        if (!open && !shortcuts || !Environment.UserInteractive)
        {
            return;
        }

        string? exe = ProgramNames.CurrentExePath;
        if (string.IsNullOrEmpty(exe))
        {
            return;
        }

        // The worker runs on an STA thread because the shortcut work creates ShellLink COM
        // objects. As a background thread, it never delays or blocks shutdown of the server.
        Thread worker = new(() =>
        {
            // A copy of the server's own program keeps the install folder unlocked for the updater.
            string? copy = null;
            try
            {
                copy = MonitorCopy.Prepare(exe, out string note);
                if (copy is null)
                {
                    logger.LogWarning("Monitor copy: {Note} The monitor runs from {Folder}, which stays locked while it is open.",
                        note, Path.GetDirectoryName(exe));
                }
                else
                {
                    logger.LogInformation("Monitor copy: {Note}", note);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("Monitor copy failed ({Message}); the monitor runs from the install folder.", ex.Message);
            }

            string target = copy ?? exe;
            // installDir is non-null only when running from a copy. Every later step passes it on,
            // so the launched monitor and its shortcuts know which install folder they belong to.
            string? installDir = copy is null ? null : Path.GetDirectoryName(exe);
            if (shortcuts)
            {
                try
                {
                    foreach (string note in UpdateShortcuts(target, installDir))
                    {
                        logger.LogInformation("Monitor shortcut: {Note}", note);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning("Monitor shortcuts could not be updated: {Message}", ex.Message);
                }
            }

            if (open)
            {
                if (!atFirstCall)
                {
                    OpenNow(target, installDir);
                }
                else if (OpenAtFirstToolCall(() => OpenNow(target, installDir)))
                {
                    logger.LogInformation("Monitor window: opens at the first tool call (monitor.openAt=firstCall; \"start\" opens it when a server starts).");
                }
            }

            // Old copies are cleaned up only after the shortcuts and the launch point at the
            // current copy, so the copy now in use is passed in to be kept.
            if (copy is not null)
            {
                foreach (string note in MonitorCopy.CleanOld(Path.GetDirectoryName(copy)!, copy))
                {
                    logger.LogInformation("Monitor copy: {Note}", note);
                }
            }

            void OpenNow(string path, string? dir)
            {
                try
                {
                    string result = OpenWindow(path, dir);
                    // If the copy fails to start or exits at once, the monitor is started once
                    // more from the install folder. It then has no install-folder argument, so
                    // this retry does not wait for an exit code.
                    if (copy is not null && result.StartsWith("could not", StringComparison.Ordinal))
                    {
                        logger.LogWarning("The monitor copy {Copy} {Result} Starting it from the install folder instead.", copy, result);
                        result = OpenWindow(exe, null);
                    }

                    logger.LogInformation("Monitor window: {Note}", result);
                }
                catch (Exception ex)
                {
                    logger.LogWarning("The monitor window could not be opened: {Message}", ex.Message);
                }
            }
        })
        {
            IsBackground = true,
            Name = "monitor-startup",
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>
    /// Relaunches the monitor from a copy when MonitorCopy says it should and no monitor is running,
    /// so the install folder is not held locked. The copy is told the install folder it came from.
    /// Returns whether the copy was started.
    /// </summary>
    public static bool RelaunchFromCopy(string[] args)
    {
        try
        {
            string? exe = ProgramNames.CurrentExePath;
            // The relaunch happens only when MonitorCopy asks for it and no monitor already holds
            // the mutex. Otherwise a second monitor would be started.
            if (string.IsNullOrEmpty(exe) || !MonitorCopy.ShouldRelaunch(args, exe) || MonitorRunning())
            {
                return false;
            }

            string? existing = MonitorCopy.Prepare(exe, out _);
            if (existing is null)
            {
                return false;
            }

            // The remembered shortcuts are pointed at the copy before the install folder is let go
            // of; the wait for that is bounded.
            RunOnStaThread(
                () => Note(UpdateShortcuts(existing, Path.GetDirectoryName(exe)!, createMissing: false)),
                TimeSpan.FromSeconds(10));
            // background is false here, so the relaunched copy is not started with BackgroundFlag.
            string result = OpenWindow(existing, Path.GetDirectoryName(exe)!, background: false);
            // The result counts as a success only if it is the "opened" note. The "already open."
            // and "could not" notes both return false.
            return result.StartsWith("opened", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Launches a detached monitor process, unless one is already running. Returns a note on the
    /// result for the tool's answer.
    /// </summary>
    /// <remarks>
    /// CreateProcess, not Process.Start: the monitor is detached from the server's console, gets a
    /// process group of its own and breaks away from the server's job where the job allows it.
    /// </remarks>
    internal static string OpenWindow(string exe, string? installDir, bool background = true)
    {
        if (MonitorRunning())
        {
            return "already open.";
        }

        StringBuilder commandLine = new StringBuilder().Append('"').Append(exe).Append("\" ").Append("--monitor");
        if (background)
        {
            commandLine.Append(' ').Append(BackgroundFlag);
        }

        // A monitor started from a copy is told the install folder it came from.
        if (installDir is not null)
        {
            commandLine.Append(' ').Append(MonitorCopy.InstallDirArgument(installDir));
        }

        STARTUPINFO startupInfo = new() { cb = Marshal.SizeOf<STARTUPINFO>() };
        string? workingDirectory = Path.GetDirectoryName(exe);

        // Break away from the parent's job where the job allows it; where the job forbids that,
        // the same launch runs without it.
        uint flags = DetachedProcess | CreateNewProcessGroup | CreateBreakawayFromJob;
        if (!CreateProcess(null, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags,
            IntPtr.Zero, workingDirectory, ref startupInfo, out PROCESS_INFORMATION info))
        {
            // If the first CreateProcess fails, for instance because the job forbids breakaway,
            // the launch is tried again with the same command line but without
            // CreateBreakawayFromJob. Only the second failure is reported.
            if (!CreateProcess(null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                DetachedProcess | CreateNewProcessGroup, IntPtr.Zero, workingDirectory,
                ref startupInfo, out info))
            {
                // GetLastWin32Error holds the second call's error here, because CreateProcess is
                // declared with SetLastError.
                return "could not start it (error " + Marshal.GetLastWin32Error().ToString(
                    System.Globalization.CultureInfo.InvariantCulture) + ").";
            }
        }

        // The thread handle is not used, so it is closed at once; the process handle stays open
        // until the exit check below is done.
        CloseHandle(info.hThread);

        try
        {
            // A copy's launch that exits at once with an error is reported rather than called opened.
            if (installDir is not null
                && WaitForSingleObject(info.hProcess, 3000) == 0
                && GetExitCodeProcess(info.hProcess, out uint exitCode)
                && exitCode != 0)
            {
                // The exit code is cast to int so that codes with the high bit set show up as
                // negative numbers. This message starts with "could not", the prefix OpenNow looks
                // for before it falls back to the install folder.
                return "could not start it (it exited at once with code " + ((int)exitCode).ToString(
                    System.Globalization.CultureInfo.InvariantCulture) + ").";
            }
        }
        finally
        {
            CloseHandle(info.hProcess);
        }

        return "opened (turn this off with monitor.openOnServerStart).";
    }

    /// <summary>
    /// MonitorRunning is true only when the monitor's named mutex exists. The handle opened to test
    /// it is disposed straight away, and Disposed always returns true so the disposal can sit
    /// inside the expression.
    /// </summary>
    private static bool MonitorRunning() => Mutex.TryOpenExisting(MonitorApp.MutexName, out Mutex? mutex)
        && mutex is not null && Disposed(() => mutex.Dispose());

    private static bool Disposed(Action dispose)
    {
        dispose();
        return true;
    }

    /// <summary>The installed program's version when it is newer than this one, for a monitor
    /// running from a copy; null when it isn't a copy or the install is not newer.</summary>
    internal static string? NewerInstalledVersion()
    {
        try
        {
            string? exe = ProgramNames.CurrentExePath;
            if (string.IsNullOrEmpty(exe) || !MonitorCopy.IsCopy(exe))
            {
                return null;
            }

            string installed = Path.Combine(Config.ServerPaths.InstallFolder, "MibeTia.exe");
            // When the install program's path is the same as this process's own path, this is not
            // a separate install to compare against, so null is returned.
            if (!File.Exists(installed) || SamePath(installed, exe))
            {
                return null;
            }

            string? ours = UpdatesWindow.InstalledVersion(exe);
            string? theirs = UpdatesWindow.InstalledVersion(installed);
            // This returns null when either version cannot be read.
            return ours is not null && theirs is not null
                && Services.Updates.UpdatePolicy.IsNewer(theirs, ours) ? theirs : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// For a monitor running from a copy: starts the installed program's monitor when the install
    /// is newer and no monitor is running. Returns whether it was started.
    /// </summary>
    public static bool RelaunchIfInstallNewer()
    {
        return NewerInstalledVersion() is not null && !MonitorRunning() && StartInstalledMonitor();
    }

    /// <summary>
    /// Starts the monitor of the program in the install folder. Returns whether it was started.
    /// </summary>
    internal static bool StartInstalledMonitor()
    {
        try
        {
            string installed = Path.Combine(Config.ServerPaths.InstallFolder, "MibeTia.exe");
            if (!File.Exists(installed))
            {
                return false;
            }

            using Process? started = Process.Start(new ProcessStartInfo(installed, "--monitor")
            {
                UseShellExecute = false,
                WorkingDirectory = UpdatesWindow.WorkingFolder(),
            });
            NoteLine("Monitor started again from the installed program " + installed
                + " (a newer version than the copy that ran).");
            return started is not null;
        }
        catch (Exception ex)
        {
            NoteLine("The installed program's monitor could not be started: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Points the remembered shortcuts at a copy of exe (or at exe when there is no copy) on a
    /// foreground STA thread, without creating missing ones.
    /// </summary>
    public static void RepointShortcutsInBackground(string exe)
    {
        try
        {
            Thread worker = new(() =>
            {
                try
                {
                    string? copy = MonitorCopy.Prepare(exe, out _);
                    Note(UpdateShortcuts(copy ?? exe, copy is null ? null : Path.GetDirectoryName(exe), createMissing: false));
                }
                catch (Exception ex)
                {
                    Note(new[] { "could not be re-pointed: " + ex.Message });
                }
            })
            {
                // This thread is a foreground thread, so the process waits for the shortcuts to be
                // re-pointed before it exits.
                IsBackground = false,
                Name = "monitor-shortcuts",
            };
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Shortcut work waited on for at most the given time.</summary>
    private static void RunOnStaThread(Action action, TimeSpan wait)
    {
        try
        {
            Thread worker = new(() => { try { action(); } catch (Exception) { } })
            {
                IsBackground = true,
                Name = "monitor-shortcuts",
            };
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            worker.Join(wait);
        }
        catch (Exception)
        {
        }
    }

    private static void Note(IEnumerable<string> lines)
    {
        foreach (string line in lines)
        {
            NoteLine("Monitor shortcut: " + line);
        }
    }

    private static void NoteLine(string line)
    {
        // Written to the file log directly, from any thread.
        try
        {
            FileLoggerProvider.AppendNote(Microsoft.Extensions.Logging.LogLevel.Information, "TeklaMcpServer.Monitor", line);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Creates each Desktop/Start menu shortcut that has not been handled yet (one handled before
    /// is left alone, the user may have deleted it), renames one found under the earlier name to
    /// <see cref="ShortcutName"/>, and re-points an existing one whose target should become exe
    /// (see <see cref="RepointReason"/>). Returns notes on what changed.
    /// </summary>
    internal static List<string> UpdateShortcuts(string exe, string? installDir, bool createMissing = true)
    {
        List<string> notes = new();
        Dictionary<string, string> handled = LoadState();
        (string key, string? folder)[] folders =
        {
            ("desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("startMenu", Environment.GetFolderPath(Environment.SpecialFolder.Programs)),
        };
        foreach ((string key, string? folder) in folders)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                continue;
            }

            string path = Path.Combine(folder, ShortcutName);
            string legacy = Path.Combine(folder, LegacyShortcutName);
            // A shortcut under the earlier name is deleted when one with the new name already
            // exists; otherwise it is moved to the new name. Either way, only the new name remains
            // afterwards.
            if (File.Exists(legacy))
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(legacy);
                    }
                    else
                    {
                        File.Move(legacy, path);
                    }
                    notes.Add("renamed " + legacy + " to " + ShortcutName + ".");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    notes.Add("could not rename " + legacy + ": " + ex.Message);
                }
            }

            if (File.Exists(path))
            {
                (string? target, string arguments) = ReadTarget(path);
                string? reason = RepointReason(target, arguments, exe, installDir);
                if (reason is not null)
                {
                    WriteShortcut(path, exe, installDir);
                    notes.Add(path + " now opens " + exe + " (it pointed at " + reason + ").");
                }
                // Every shortcut that exists is recorded in the state file. If the user later
                // deletes it, the handled key stops it from being created again.
                handled[key] = path;
            }
            else if (createMissing && !handled.ContainsKey(key))
            {
                WriteShortcut(path, exe, installDir);
                handled[key] = path;
                notes.Add("created " + path + ".");
            }
        }

        // The state is saved even when nothing changed.
        SaveState(handled);
        return notes;
    }

    /// <summary>Why a shortcut with this target and arguments should be pointed at exe, or null when it is all right.</summary>
    internal static string? RepointReason(string? target, string arguments, string exe, string? installDir)
    {
        // A shortcut whose target cannot be read is left alone.
        if (target is null)
        {
            return null;
        }
        if (!File.Exists(target))
        {
            return "a removed program";
        }
        // Running from a copy, a shortcut at the install folder's program is re-pointed: a monitor
        // started from the install folder would lock it.
        bool fromCopy = installDir is not null && MonitorCopy.IsCopy(exe);
        // A copy's shortcut can point at the copy itself and still be stale. That happens when the
        // install folder named in its arguments is gone, or when it has no such argument at all.
        if (SamePath(target, exe))
        {
            if (!fromCopy)
            {
                return null;
            }
            // A copy's own path in its shortcut is left alone only while the install folder its
            // arguments name still exists.
            string? owned = MonitorCopy.InstallDirFrom(arguments);
            return owned is not null && Directory.Exists(owned)
                ? null
                : "this copy without an install folder that exists";
        }
        if (fromCopy && !MonitorCopy.IsCopy(target))
        {
            return "the program in its install folder, which an open monitor would lock";
        }
        if (MonitorCopy.IsCopy(target))
        {
            string? targetOwner = MonitorCopy.InstallDirFrom(arguments);
            if (targetOwner is not null && !Directory.Exists(targetOwner))
            {
                return "a copy of a program that was removed (" + targetOwner + ")";
            }
        }
        // A target that is older than exe is re-pointed. When the versions cannot be compared,
        // IsOlder is false and the shortcut is kept.
        return IsOlder(target, exe) ? "an older version" : null;
    }

    private static bool IsOlder(string target, string exe)
    {
        try
        {
            // Product versions are compared by the update rule where it reads both; file versions otherwise.
            string? first = FileVersionInfo.GetVersionInfo(target).ProductVersion;
            string? second = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
            if (Services.Updates.UpdatePolicy.TryParse(first, out _) && Services.Updates.UpdatePolicy.TryParse(second, out _))
            {
                // The update rule's IsNewer takes the candidate first, so this asks whether exe is
                // newer than target.
                return Services.Updates.UpdatePolicy.IsNewer(second, first);
            }

            return Version.TryParse(FileVersionInfo.GetVersionInfo(target).FileVersion, out Version? targetVersion)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out Version? exeVersion)
                && targetVersion < exeVersion;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, string> LoadState()
    {
        try
        {
            return !File.Exists(StateFile)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StateFile)) ?? new Dictionary<string, string>();
        }
        catch (Exception)
        {
            return new Dictionary<string, string>();
        }
    }

    private static void SaveState(Dictionary<string, string> state)
    {
        Directory.CreateDirectory(Config.ServerPaths.Home);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    // The .lnk is written through the shell's ShellLink COM object, on an STA thread.
    private static void WriteShortcut(string path, string exe, string? installDir)
    {
        IShellLinkW shortcut = (IShellLinkW)new ShellLink();
        try
        {
            shortcut.SetPath(exe);
            shortcut.SetArguments(installDir is not null ? "--monitor " + MonitorCopy.InstallDirArgument(installDir) : "--monitor");
            shortcut.SetWorkingDirectory(Path.GetDirectoryName(exe)!);
            shortcut.SetIconLocation(exe, 0);
            shortcut.SetDescription("MibeTia MCP server: what the AI assistant is doing in Tekla Structures, its history, memory, saved tools and settings.");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Save(path, true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shortcut);
        }
    }

    private static (string? Target, string Arguments) ReadTarget(string path)
    {
        IShellLinkW link = (IShellLinkW)new ShellLink();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(path, 0);
            StringBuilder target = new(1024);
            link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            StringBuilder arguments = new(2048);
            link.GetArguments(arguments, arguments.Capacity);
            // An empty target buffer is read as no target, which makes RepointReason leave the
            // shortcut alone.
            return (target.Length == 0 ? null : target.ToString(), arguments.ToString());
        }
        catch (Exception)
        {
            // When the .lnk cannot be loaded, the target is null, so RepointReason returns null
            // before the arguments are ever read.
            return (null, null!);
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// The methods must stay in this exact order to match the IShellLinkW vtable. Reordering them,
    /// or dropping unused ones, would make the COM calls land on the wrong methods.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, nint findData, int flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int iconPathLength, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
        void Resolve(nint window, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>
    /// The field order and sizes must follow the Win32 STARTUPINFOW layout. The cb field is set
    /// from Marshal.SizeOf so that CreateProcess accepts the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

}

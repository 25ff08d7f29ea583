using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Config;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Monitor
{
    // \\u00B6 The MibeTia MCP Monitor: a small desktop window that shows what is running.
    // Pass --monitor on the command line to open it. A bare exe started with no
    // arguments also opens it, but not when a console window is already open:
    // that window belongs to a terminal.
    internal static class MonitorApp
    {
        public const string Flag = "--monitor";

        // The window is found by this title to stop a second copy opening on top
        // of an existing one.
        public const string WindowTitle = "MibeTia MCP Monitor";

        // The previous product name. Only used to find a copy of the monitor that an
        // older server left running, so it can be brought forward rather than doubled.
        private const string LegacyWindowTitle = "Tekla MCP Monitor";

        // Only one copy of the monitor runs at a time, because two of them would
        // update the same window and work against each other. Per installation:
        // another copy of the server built in another folder keeps its own monitor
        // instead of being switched to this one when its window tries to open.
        private const string BaseMutexName = "Local\\TeklaMcpServerMonitor";

        // \\u00B6 Lists the processes sharing this process's console.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetConsoleProcessList(uint[] processList, uint processCount);

        // \\u00B6 Detaches this process from its console so the console is not kept
        // on screen while the monitor window is open.
        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        // \\u00B6 Makes the process DPI aware, before any window handle is created.
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Computed on each read from ServerPaths.Home.
        /// </summary>
        public static string MutexName => MutexNameFor(ServerPaths.Home);

        internal static string MutexNameFor(string home)
        {
            // A trailing separator is removed, so "C:\x\" and "C:\x" give the same name.
            string full = Path.GetFullPath(home).TrimEnd('\\', '/');
            bool standard = new[] { ServerPaths.DefaultHome, ServerPaths.OldDefaultHome }
                .Any(standardHome => string.Equals(full, Path.GetFullPath(standardHome).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
            // Both standard homes share the base name, so a monitor from either one finds the
            // other.
            if (standard)
            {
                return BaseMutexName;
            }
            using (SHA256 sha = SHA256.Create())
            {
                // Upper-cased before hashing so that paths differing only in case, which the
                // comparison above treats as equal, also give the same hash.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(home).TrimEnd('\\', '/').ToUpperInvariant()));
                // The first 4 hash bytes become 8 hex characters, giving a name like BaseMutexName
                // + "_" + eight characters, one per installation folder.
                return BaseMutexName + "_" + string.Concat(hash.Take(4).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        // \\u00B6 True when this run of the monitor was started by the server rather than
        // by a person.
        public static bool StartedInBackground { get; private set; }

        // \\u00B6 True when this process is the monitor: the flag was given, or the
        // exe was double-clicked. Everything else runs as the MCP server.
        //
        // A terminal (PowerShell or cmd) that launches a console exe reports the
        // console as shared with the launcher, but the launcher waits for the
        // exe and gets its output when it ends. Claiming that console and
        // quitting would close the output the user is reading, so only a
        // console nobody else shares counts: double-clicking runs the exe, or a
        // script, in its own console, which is the same as no console at all.
        public static bool ShouldRun(string[] args)
        {
            // The flag wins regardless of where it appears or what else is passed.
            if (args.Any(a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            // Any other argument means a client started the server.
            if (args.Length != 0)
            {
                return false;
            }
            try
            {
                // A redirected stream means a pipe, which a double-click never sets up. Any
                // failure to inspect the console counts as server mode.
                return !Console.IsInputRedirected && !Console.IsOutputRedirected && OwnsConsoleAlone();
            }
            catch (Exception)
            {
                return false;
            }
        }

        // \\u00B6 True when the monitor closed asking for itself to be started again.
        internal static bool RestartRequested { get; set; }

        // \\u00B6 Runs the monitor window and returns when it is closed.
        public static int Run(string logFilePath, string configFilePath, string[] args = null, bool loggingEnabled = true)
        {
            StartedInBackground = args != null && args.Any(a => string.Equals(a, "--monitor-background", StringComparison.OrdinalIgnoreCase));
            // A window opened from its copy is told its installation; one opened from the install
            // folder runs from a copy instead, and a copy older than the install hands over to it.
            MonitorCopy.ApplyInstallDirArgument(args ?? new string[0]);
            if (MonitorStartup.RelaunchFromCopy(args ?? new string[0]) || MonitorStartup.RelaunchIfInstallNewer())
            {
                return 0;
            }
            // \\u00B6 This is a windowed program; detach from the console first: it is
            // no longer needed, because the monitor writes to its own log file.
            MonitorUi.WindowsOnly(FreeConsole);
            bool firstInstance;
            // Owning the mutex for the whole using block is what marks this process as the running
            // monitor. The mutex is released when the block ends.
            using (var mutex = new Mutex(initiallyOwned: true, name: MutexName, createdNew: out firstInstance))
            {
                if (!firstInstance)
                {
                    // The background launch exists to keep an everyday server start off an
                    // existing monitor: it must not bring that window forward, so a server
                    // started with Tekla open never switches the screen to this program.
                    if (StartedInBackground)
                    {
                        return 0;
                    }

                    // Started from the install folder (a shortcut not yet on a copy): the
                    // remembered shortcuts are pointed at a copy before this process leaves.
                    string self = ProgramNames.CurrentExePath;
                    if (!string.IsNullOrEmpty(self) && !MonitorCopy.IsCopy(self))
                    {
                        MonitorStartup.RepointShortcutsInBackground(self);
                    }

                    // Already running: pull its window forward rather than starting a
                    // second one. Look for both titles, so a window opened by an older
                    // server is found and brought forward rather than given a second
                    // copy under the old name.
                    IntPtr window = FindWindow(null, WindowTitle);
                    if (window == IntPtr.Zero)
                    {
                        window = FindWindow(null, LegacyWindowTitle);
                    }
                    if (window != IntPtr.Zero)
                    {
                        ShowWindow(window, 9); // SW_RESTORE: brings a minimised window back.
                        SetForegroundWindow(window);
                    }
                    return 0;
                }

                if (loggingEnabled)
                {
                    LogWhereItRuns(logFilePath);
                }
                // Written by the window thread and read only after Join.
                int exitCode = 0;

                // \\u00B6 The window runs on its own STA thread, and this thread waits
                // for it to close.
                var thread = new Thread(() =>
                {
                    try
                    {
                        // \\u00B6 Opt in before Application.EnableVisualStyles, so high-DPI
                        // handling is reported correctly for the rest of this process.
                        MonitorUi.WindowsOnly(SetProcessDPIAware);
                        // Installed before any window exists, so a crash in the dialogs that
                        // follow is also caught.
                        UiCrashGuard.Install(WindowTitle);
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        TermsWindow.ShowBeforeMonitor();
                        LicenceWindow.ShowBeforeMonitor();
                        var form = new MonitorForm(ServerPaths.Home, logFilePath, configFilePath);
                        // The licence refresh starts only once the window is on screen, not during
                        // the dialogs before it.
                        form.Shown += (_, _) => TeklaMcpServer.Services.Licensing.LicenceRefresher.StartInBackground();
                        Application.Run(form);
                    }
                    catch (Exception ex)
                    {
                        exitCode = 1;
                        MessageBox.Show("The monitor stopped: " + ex.Message, WindowTitle,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                });
                // Windows Forms needs a single-threaded apartment. The state must be set before
                // Start, because it cannot be changed afterwards.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                // The mutex is released before the new monitor starts, so that monitor is created
                // as the first instance instead of bringing this closing window forward.
                if (RestartRequested)
                {
                    try
                    {
                        // A failed release is ignored: the Dispose below still closes the handle,
                        // and the restart goes ahead.
                        mutex.ReleaseMutex();
                    }
                    catch (Exception)
                    {
                    }
                    mutex.Dispose();
                    MonitorStartup.StartInstalledMonitor();
                }
                return exitCode;
            }
        }

        // \\u00B6 Written when the monitor opens, so the log says which copy of the exe
        // the window runs from.
        private static void LogWhereItRuns(string logFilePath)
        {
            try
            {
                string self = Application.ExecutablePath;
                // The log file is limited to 10 × 1024 × 1024 bytes, which is 10 MB.
                ILogger logger = new FileLoggerProvider(logFilePath, 10 * 1024 * 1024, LogLevel.Trace).CreateLogger("TeklaMcpServer.Monitor");
                if (MonitorCopy.IsCopy(self))
                {
                    logger.Log(LogLevel.Information, default(EventId), "Monitor window opened from its copy " + self
                        + " (install folder " + ServerPaths.InstallFolder + ").", null, (s, _) => s);
                }
                else
                {
                    logger.Log(LogLevel.Warning, default(EventId), "Monitor window opened from " + self
                        + ": its folder stays locked while the window is open, so an extension or plugin update cannot replace it"
                        + " until the window is closed. The window a server opens and the \"MibeTia MCP Monitor\" shortcuts run a copy in "
                        + ServerPaths.MonitorFolder + " instead.", null, (s, _) => s);
                }
            }
            catch (Exception)
            {
                // Logging must never stop the monitor from opening.
            }
        }

        // \\u00B6 True when the console belongs to this process only, so it was not
        // started from a terminal.
        private static bool OwnsConsoleAlone()
        {
            // Two slots are enough. The call returns the total number of processes even when the
            // array is too small, and only "exactly one" matters here.
            var processes = new uint[2];
            uint count = GetConsoleProcessList(processes, (uint)processes.Length);
            return count == 1;
        }
    }

    // \\u00B6 The monitor window runs from a copy of itself under MonitorFolder rather
    // than from its own folder.
    //
    // A WinForms program holds its exe and every assembly it loads open for as
    // long as the window is up, so the folder it is running from could not be
    // updated: the extension and the plugin overwrite those files. Copying the
    // files out lets the real ones be replaced while the window is open, and the
    // next launch runs the fresh copy. A copy is made only when the build changes,
    // and a copy is removed once nothing runs it.
    //
    // The dependencies and the configuration file are copied too, so the copy is
    // a working installation of its own.
    internal static class MonitorCopy
    {
        // The server tells the copy which installation it is the window for.
        public const string InstallDirFlag = "--install-dir=";

        private const string TempPrefix = ".tmp-";
        private const string DeletePrefix = ".del-";

        // .NET Framework cannot load a file by a path longer than this.
        private const int MaxPathLength = 259;
        /// <summary>
        /// Keeps a copy made less than 10 minutes ago, so a window that is still starting is not
        /// counted as unused.
        /// </summary>
        private static readonly TimeSpan MinimumAge = TimeSpan.FromMinutes(10);

        // The installation a window belongs to, given as --install-dir=<folder>.
        private static readonly System.Text.RegularExpressions.Regex InstallDirPattern =
            new System.Text.RegularExpressions.Regex(
                @"--install-dir=(?:""(?<q>[^""]*)""|(?<p>\S+))",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // \\u00B6 Takes the installation a window was opened for from its command line.
        // Without the flag nothing is set, which is how a window started by hand behaves.
        public static void ApplyInstallDirArgument(string[] args)
        {
            foreach (string argument in args)
            {
                if (!argument.StartsWith(InstallDirFlag, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Quotes are stripped because a shell may pass them through, as in
                // --install-dir="C:\Steel".
                string folder = argument.Substring(InstallDirFlag.Length).Trim().Trim('"');
                if (folder.Length > 0)
                {
                    // When the flag appears more than once, the last non-empty value is the one
                    // that stays set.
                    EnvVars.SetProcess("TEKLA_MCP_INSTALL_DIR", folder);
                }
            }
        }

        // \\u00B6 The argument a server gives when it opens the monitor, with the folder
        // in quotes.
        public static string InstallDirArgument(string installFolder)
        {
            // For example, "D:\Tools\" becomes --install-dir="D:\Tools", and "C:\" becomes
            // --install-dir="C:\.".
            string home = installFolder.TrimEnd('\\', '/');

            // A drive root loses its backslash above, since a backslash before the
            // closing quote would be read as an escaped quote; "C:" alone means the
            // current folder on that drive, so "\." keeps it the root.
            if (home.EndsWith(":", StringComparison.Ordinal))
            {
                home += "\\.";
            }
            return InstallDirFlag + "\"" + home + "\"";
        }

        // \\u00B6 The installation a monitor belongs to, read from its command line: the
        // window is per installation, so a server opened from another folder must
        // keep its own monitor rather than switch this one over. Null when the
        // flag is missing or empty, which is the case for a monitor started by
        // hand.
        public static string InstallDirFrom(string arguments)
        {
            if (string.IsNullOrEmpty(arguments))
            {
                return null;
            }
            var match = InstallDirPattern.Match(arguments);
            if (!match.Success)
            {
                return null;
            }
            // The quoted form may contain spaces; the unquoted form stops at the first whitespace.
            // A quoted "" gives an empty group, which becomes null below.
            string folder = match.Groups["q"].Success ? match.Groups["q"].Value : match.Groups["p"].Value;
            return folder.Length == 0 ? null : folder;
        }

        // \\u00B6 False when this process already is the window the server asked for, so
        // the copy does not relaunch itself in a loop. The launcher always names
        // its installation, so a relaunch can tell the two folders apart.
        public static bool ShouldRelaunch(string[] args, string exe)
        {
            // A window that was given its installation, or that was started in the background, is
            // already the launch the server intended.
            if (args.Any(a => a.StartsWith(InstallDirFlag, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a, "--monitor-background", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            return !string.IsNullOrEmpty(exe) && !IsCopy(exe);
        }

        // \\u00B6 True when the path lies under the monitor folder.
        public static bool IsCopy(string path)
        {
            return IsUnder(path, ServerPaths.MonitorFolder);
        }

        internal static bool IsUnder(string path, string folder)
        {
            try
            {
                string full = Path.GetFullPath(path);
                string root = Path.GetFullPath(folder).TrimEnd('\\', '/');
                // The separator is added so that a folder like "Monitor2" is not counted as being
                // under "Monitor".
                return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // \\u00B6 The build of the exe at this path as a folder name: its product version
        // (or file version), with the build hash it ends with shortened. "unknown"
        // when the exe cannot be read.
        public static string VersionName(string exe)
        {
            string version = null;
            try
            {
                var info = FileVersionInfo.GetVersionInfo(exe);
                version = string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion;
            }
            catch (Exception)
            {
            }
            return SanitizeFolderName(ShortenMetadata(version));
        }

        // \\u00B6 Strips build metadata down to eight characters: "4.0.0-alpha.1+fd16f4e39a9a3"
        // becomes "4.0.0-alpha.1+fd16f4e3". A long hash in the folder name would push
        // the deepest file over the .NET Framework path limit.
        internal static string ShortenMetadata(string version)
        {
            if (version == null)
            {
                return null;
            }
            int plus = version.IndexOf('+');
            // Eight characters are kept after the '+'. Metadata of eight characters or fewer, or
            // none at all, is returned unchanged.
            if (plus >= 0 && version.Length - plus - 1 > 8)
            {
                return version.Substring(0, plus + 1 + 8);
            }
            return version;
        }

        internal static string SanitizeFolderName(string text)
        {
            var folder = new StringBuilder();
            string candidate = (text ?? string.Empty).Trim();
            foreach (char character in candidate)
            {
                // Only ASCII letters and digits, '.', '-' and '_' are kept. Any other character,
                // including a '+', becomes '_'.
                folder.Append(char.IsLetterOrDigit(character) && character < 128
                    || character == '.' || character == '-' || character == '_'
                    ? character : '_');
            }
            string sanitized = folder.ToString().Trim('.', '_');

            // Short enough that the window's library paths stay below the limit.
            if (sanitized.Length > 60)
            {
                sanitized = sanitized.Substring(0, 60).TrimEnd('.', '_');
            }
            // Null, blank, or text made only of removed characters all give "unknown".
            return sanitized.Length == 0 ? "unknown" : sanitized;
        }

        // \\u00B6 The copy to run: <monitor folder>\\<build version>\\<exe>. Returns its
        // path, or null with the reason when the copy cannot be made; the caller
        // then opens the original. The note says what happened, for the log.
        public static string Prepare(string exe, out string note)
        {
            try
            {
                if (IsCopy(exe))
                {
                    note = "runs from its copy " + Path.GetDirectoryName(exe) + " already.";
                    return exe;
                }
                // The file list is taken once and used for the path-length check, the copy and the
                // match, so all three see the same set of files.
                var files = SourceFiles(exe);
                string hash = Sha256(exe);
                string fileName = Path.GetFileName(exe);

                // \\u00B6 The folder is named by the product version, which is what people
                // browsing the drive recognise. Matches says whether a folder already
                // holds these bytes. When the version folder cannot be used, eight
                // hash characters added to the version keep two builds with the same
                // version apart.
                string version = VersionName(exe);
                Directory.CreateDirectory(ServerPaths.MonitorFolder);
                var rejected = new List<string>();
                // First the plain version name, then the version plus the first eight hash
                // characters. If both are rejected, the caller runs the original.
                foreach (string candidateName in new[] { version, version + "_" + hash.Substring(0, 8) })
                {
                    string candidate = Path.Combine(ServerPaths.MonitorFolder, candidateName);

                    // The copy is flat, so each path is the folder plus a bare file name.
                    int longestPath = files.Max(f => Path.Combine(candidate, Path.GetFileName(f)).Length);
                    if (longestPath > MaxPathLength)
                    {
                        // .NET Framework cannot open a file by a path longer than the
                        // legacy 260-character limit, whatever the machine's policy says.
                        rejected.Add(candidate + ": its longest file path would be "
                            + longestPath.ToString(System.Globalization.CultureInfo.InvariantCulture) + " characters, too long for .NET Framework to load from");
                        continue;
                    }

                    if (Matches(candidate, exe, hash, files))
                    {
                        note = "uses its copy in " + candidate + ".";
                        return Path.Combine(candidate, fileName);
                    }
                    // A folder that does not match was left by another build. It is
                    // replaced only when it can be moved away; a folder still in use
                    // sends this build to the next name.
                    if (Directory.Exists(candidate) && !TryRemove(candidate))
                    {
                        rejected.Add(candidate + " holds another build and is in use");
                        continue;
                    }
                    // The files are copied under a unique temporary name and moved into place only
                    // once they are complete, so a folder with a version name is never
                    // half-written. A staging folder left behind by a crash is later removed by
                    // CleanOld through its prefix.
                    string staging = Path.Combine(ServerPaths.MonitorFolder, TempPrefix + Guid.NewGuid().ToString("N"));
                    try
                    {
                        Directory.CreateDirectory(staging);
                        long bytes = 0;
                        foreach (string source in files)
                        {
                            File.Copy(source, Path.Combine(staging, Path.GetFileName(source)));
                            bytes += new FileInfo(source).Length;
                        }
                        // Checked before the move, so a copy that differs never takes the version
                        // name.
                        if (!Matches(staging, exe, hash, files))
                        {
                            throw new IOException("the copied files differ from the originals");
                        }
                        // Fails if another process created the folder in the meantime; the catch
                        // then checks whether that folder holds this build.
                        Directory.Move(staging, candidate);
                        note = "copied " + files.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + " files (" + (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                            + " MB) to " + candidate + "; the window runs from there, so it does not lock "
                            + Path.GetDirectoryName(exe) + ".";
                        return Path.Combine(candidate, fileName);
                    }
                    catch (Exception ex)
                    {
                        // Another server that made the same copy at the same time is fine: use its copy.
                        if (Matches(candidate, exe, hash, files))
                        {
                            note = "uses its copy in " + candidate + " (another server made it at the same time).";
                            return Path.Combine(candidate, fileName);
                        }
                        rejected.Add(candidate + ": " + ex.Message);
                    }
                    finally
                    {
                        // After a successful move the staging folder no longer exists, and this
                        // call does nothing.
                        TryDelete(staging);
                    }
                }
                note = "no copy could be made (" + string.Join("; ", rejected) + ").";
                return null;
            }
            catch (Exception ex)
            {
                note = "no copy could be made (" + ex.Message + ").";
                return null;
            }
        }

        // \\u00B6 Everything the window loads at run time: the executable, its
        // configuration file and debug symbols when present, and the libraries
        // next to it.
        internal static List<string> SourceFiles(string exe)
        {
            string folder = Path.GetDirectoryName(exe);
            var files = new List<string> { exe };
            foreach (string extra in new[] { exe + ".config", Path.ChangeExtension(exe, ".pdb") })
            {
                if (File.Exists(extra))
                {
                    files.Add(extra);
                }
            }
            // Only top-level libraries are copied; the order is fixed so the file list is the same
            // on every run.
            files.AddRange(Directory.GetFiles(folder, "*.dll", SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            return files;
        }

        // \\u00B6 A copy is current when every file exists with the exact length of the
        // original and the monitor's own bytes carry the same version and hash.
        internal static bool Matches(string folder, string exe, string hash, System.Collections.Generic.IReadOnlyList<string> files)
        {
            try
            {
                string copiedExe = Path.Combine(folder, Path.GetFileName(exe));
                // Only the exe is compared by hash; every other file is compared by length alone.
                if (!File.Exists(copiedExe)
                    || new FileInfo(copiedExe).Length != new FileInfo(exe).Length
                    || !string.Equals(FileVersionInfo.GetVersionInfo(copiedExe).FileVersion, FileVersionInfo.GetVersionInfo(exe).FileVersion, StringComparison.Ordinal)
                    || !string.Equals(Sha256(copiedExe), hash, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                foreach (string source in files)
                {
                    string copy = Path.Combine(folder, Path.GetFileName(source));
                    if (!File.Exists(copy) || new FileInfo(copy).Length != new FileInfo(source).Length)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // \\u00B6 Removes the copies nothing runs any more, and leftovers of an
        // interrupted copy or removal. A copy younger than the minimum age is kept
        // even when it looks unused, so a window opened a moment ago is not taken
        // away from under the server waiting for it. Returns a line for the log per
        // copy removed.
        public static List<string> CleanOld(string keep, string currentExe)
        {
            var removed = new List<string>();
            try
            {
                if (!Directory.Exists(ServerPaths.MonitorFolder))
                {
                    return removed;
                }
                // The exe name is used to look for the file of the same name inside each copy when
                // comparing builds.
                string currentName = Path.GetFileName(currentExe);

                // Running copies are identified by where their exe lives, across every
                // known process name and this exe's own name.
                var running = ProgramNames.AllProcessNames
                    .Concat(new[] { Path.GetFileNameWithoutExtension(currentExe) })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .SelectMany(RunningExes)
                    .ToList();

                foreach (string folder in Directory.GetDirectories(ServerPaths.MonitorFolder))
                {
                    try
                    {
                        if (keep != null && SamePath(folder, keep))
                        {
                            continue;
                        }
                        // The age check also applies to temporary and parked leftovers, so one
                        // still being written or deleted by another process is not touched.
                        if (DateTime.UtcNow - Directory.GetCreationTimeUtc(folder) < MinimumAge)
                        {
                            continue;
                        }
                        string name = Path.GetFileName(folder);
                        if (name.StartsWith(TempPrefix, StringComparison.Ordinal) || name.StartsWith(DeletePrefix, StringComparison.Ordinal))
                        {
                            if (TryDelete(folder))
                            {
                                removed.Add("removed the leftover " + folder + ".");
                            }
                            continue;
                        }
                        bool inUse = running.Any(p => IsUnder(p, folder));

                        // A copy of a newer build than this one is left to that build.
                        bool newerBuildRunning = IsNewer(Path.Combine(folder, currentName), currentExe);
                        if (inUse || newerBuildRunning)
                        {
                            continue;
                        }
                        if (TryRemove(folder))
                        {
                            removed.Add("removed the old copy " + folder + ".");
                        }
                    }
                    catch (Exception)
                    {
                        // Another monitor may remove copies at the same time.
                    }
                }
            }
            catch (Exception)
            {
                return removed;
            }
            return removed;
        }

        // \\u00B6 Paths of the running exes with the given name. A process that is gone
        // or cannot be read contributes nothing.
        private static List<string> RunningExes(string processName)
        {
            var exes = new List<string>();
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    // Reading MainModule can throw for a process that has exited or cannot be
                    // opened; such a process is skipped.
                    string path = process.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(path))
                    {
                        exes.Add(path);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
            return exes;
        }

        private static bool IsNewer(string candidate, string exe)
        {
            try
            {
                return File.Exists(candidate)
                    && Version.TryParse(FileVersionInfo.GetVersionInfo(candidate).FileVersion, out Version copy)
                    && Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out Version current)
                    && copy > current;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // \\u00B6 Renames the folder out of the way and then deletes it; a parked folder
        // that cannot be deleted yet is removed by a later cleanup. False when the
        // folder cannot be moved, because something still uses it.
        private static bool TryRemove(string folder)
        {
            // Parked next to the folder, so the move is a rename on the same volume. The rename
            // fails while any file in the folder is open.
            string parked = Path.Combine(Path.GetDirectoryName(folder), DeletePrefix + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.Move(folder, parked);
            }
            catch (Exception)
            {
                return false;
            }
            // A failed delete still returns true: the folder is parked under the delete prefix,
            // and a later CleanOld removes it.
            TryDelete(parked);
            return true;
        }

        private static bool TryDelete(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool SamePath(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // \\u00B6 Shared reads, because the running window has the exe open for reading.
        private static string Sha256(string file)
        {
            // Sharing write and delete as well lets the hash open a file that another process
            // holds with those rights.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    hex.Append(value.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                }
                return hex.ToString();
            }
        }
    }
}

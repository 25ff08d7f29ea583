/*
 * Shows MibeTia's update status and runs update checks and installs through the installed
 * MibeTia.exe as a child process. The window runs either in its own --updates process (RunProcess)
 * or as a modal dialog over the monitor (ShowFrom). ShowState rebuilds the whole view from the
 * saved update state, the config file and the installed exe's file version, and it runs again
 * after each child finishes. Check now and Install both go through RunChild, which allows one
 * child at a time on a worker thread and hands the exit code and JSON back on the UI thread. An
 * install may first wait on a 3-second timer for other copies to close; once started, a 2-second
 * timer polls the exe's version until it reaches the target or 40 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Updates;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The small window the monitor's Help menu opens for MibeTia updates.
    ///
    /// It runs the installed MibeTia.exe with --check-updates and --install-update, so it
    /// cannot drift from what those do.
    ///
    /// Two timers nudge the UI thread on their own:
    /// - while a blocked Install waits for the running copies to close, after which the install
    ///   starts by itself;
    /// - after the install has started, re-reading MibeTia.exe's version until it changes
    ///   or 40 seconds have passed.
    /// </summary>
    internal sealed class UpdatesWindow : Form
    {
        /// <summary>
        /// The argument that opens this window as its own process; RunProcess passes the same text,
        /// spelled out, to a prepared copy.
        /// </summary>
        public const string WindowFlag = "--updates";
        public const string WindowTitle = "MibeTia: Updates";

        /// <summary>
        /// Index-aligned with the combo box items added below: "once a week" is "weekly", and so
        /// on. Reordering either list saves the wrong setting.
        /// </summary>
        private static readonly string[] Intervals = { "weekly", "daily", "monthly", "never" };

        /// <summary>
        /// Full path of MibeTia.exe in the install folder. Every child run and every version read
        /// in the window uses it.
        /// </summary>
        private readonly string _installedExe;
        private readonly string _installRoot;
        private readonly string _configPath;

        private readonly Label _version;
        private readonly Label _state;
        private readonly TextBox _notes;
        private readonly ComboBox _interval;
        private readonly Label _result;
        private readonly Button _check;
        private readonly Button _install;

        /// <summary>
        /// Non-null only between a started install and its end. It holds the version the install
        /// should bring, and InstallTick compares the exe's version against it.
        /// </summary>
        private string _installingVersion;
        /// <summary>
        /// Start time of the install, used by InstallTick for its 40-second limit.
        /// </summary>
        private DateTime _installStartedUtc;

        /// <summary>
        /// True while a child MibeTia.exe runs; it blocks a second child and keeps IntervalChanged
        /// from saving while ShowState refills the combo box.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Install was clicked while copies of MibeTia were running: the setup only replaces files when
        /// no MibeTia is running. So the window waits here and installs by itself when they are gone.
        /// </summary>
        private bool _waitingToInstall;
        /// <summary>
        /// Both are WinForms timers, so their ticks run on the UI thread and can touch controls
        /// directly. This one polls for blocking copies every 3 seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _waitTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        /// <summary>
        /// Polls the installed exe's version every 2 seconds after an install starts.
        /// </summary>
        private readonly System.Windows.Forms.Timer _doneTimer = new System.Windows.Forms.Timer { Interval = 2000 };

        public UpdatesWindow(string configPath)
        {
            _configPath = configPath;
            // Rebuilt here from ServerPaths rather than copied from InstalledExe, but it gives the
            // same path.
            _installedExe = Path.Combine(ServerPaths.InstallFolder, "MibeTia.exe");
            // With InstallFolder "...\MibeTia\current\", the trailing slash is trimmed, the name
            // is "current" and the root is "...\MibeTia".
            _installRoot = string.Equals(Path.GetFileName(ServerPaths.InstallFolder.TrimEnd('\\', '/')), "current", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(ServerPaths.InstallFolder.TrimEnd('\\', '/'))
                : null;

            Text = WindowTitle;
            Icon = MonitorForm.MakeIcon();
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            MinimizeBox = false;
            MaximizeBox = true;
            Font = new Font("Segoe UI", 9.5F);
            BackColor = SystemColors.Control;
            // S scales design pixels through MonitorUi, so the sizes follow the display scaling.
            ClientSize = new Size(S(640), S(480));
            MinimumSize = new Size(S(520), S(400));

            int textWidth = S(600);
            // There are seven rows, filled in the order the controls are added: version, state,
            // notes, interval row, hint, result and buttons.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(S(14)) };
            for (int section = 0; section < 7; section++)
            {
                // Only row 2, the notes box, stretches; the other rows take their natural height.
                // Resizing the window therefore grows or shrinks only the notes.
                layout.RowStyles.Add(section == 2 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            }

            // A zero height in MaximumSize with AutoSize makes the label wrap at textWidth and
            // grow downward.
            _version = new Label { AutoSize = true, MaximumSize = new Size(textWidth, 0), Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, S(6)) };
            layout.Controls.Add(_version);
            _state = new Label { AutoSize = true, MaximumSize = new Size(textWidth, 0), Margin = new Padding(0, 0, 0, S(6)) };
            layout.Controls.Add(_state);

            _notes = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = SystemColors.Window,
                TabStop = false,
            };
            layout.Controls.Add(_notes);

            var intervalRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, S(8), 0, 0) };
            intervalRow.Controls.Add(new Label { Text = "Look for a new version:", AutoSize = true, Margin = new Padding(0, S(6), S(6), 0) });
            _interval = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(160) };
            // The order must match Intervals, because IntervalChanged and ShowState go between the
            // two by index.
            _interval.Items.AddRange(new object[] { "once a week", "once a day", "once a month", "never" });
            intervalRow.Controls.Add(_interval);
            layout.Controls.Add(intervalRow);

            layout.Controls.Add(new Label
            {
                Text = "MibeTia only tells you about a new version. Nothing is installed until you click Install.",
                AutoSize = true,
                MaximumSize = new Size(textWidth, 0),
                ForeColor = MonitorTheme.Muted,
                Margin = new Padding(0, S(4), 0, 0),
            });

            _result = new Label { AutoSize = true, MaximumSize = new Size(textWidth, 0), Margin = new Padding(0, S(8), 0, 0) };
            layout.Controls.Add(_result);

            // With RightToLeft flow, the first control added sits rightmost: the buttons read
            // Check now, Install, Close from left to right.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, S(8), 0, 0) };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new Padding(S(8), S(2), S(8), S(2)) };
            _install = new Button { Text = "Install", AutoSize = true, Enabled = false, Padding = new Padding(S(8), S(2), S(8), S(2)) };
            _check = new Button { Text = "Check now", AutoSize = true, Padding = new Padding(S(8), S(2), S(8), S(2)) };
            buttons.Controls.AddRange(new Control[] { close, _install, _check });
            layout.Controls.Add(buttons);

            Controls.Add(layout);
            // Escape presses Close.
            CancelButton = close;

            close.Click += (_, __) => Close();
            _check.Click += (_, __) => CheckNow();
            _install.Click += (_, __) => InstallClicked();
            _interval.SelectedIndexChanged += (_, __) => IntervalChanged();
            _waitTimer.Tick += (_, __) => WaitTick();
            _doneTimer.Tick += (_, __) => InstallTick();
            // The timers belong to the form, so they are disposed when it closes and stop ticking.
            FormClosed += (_, __) => { _waitTimer.Dispose(); _doneTimer.Dispose(); };
            Shown += (_, __) =>
            {
                // Clears any selection in the notes box so its text does not open highlighted, and
                // puts the focus on Check now.
                _notes.SelectionLength = 0;
                _check.Focus();
            };

            // Fills every label before the first paint.
            ShowState();
        }

        /// <summary>
        /// These read-only views expose what the window currently shows.
        /// </summary>
        internal string VersionText => _version.Text;
        internal string StateText => _state.Text;
        internal string ResultText => _result.Text;
        internal bool CanInstall => _install.Enabled;
        internal string IntervalText => (_interval.SelectedItem as string) ?? string.Empty;

        internal void ShowState()
        {
            // Both files are read fresh on each call, so whatever a child process saved shows up
            // here.
            UpdateStateFile state = UpdateState.Load(ServerPaths.Home);
            TeklaMcpServerConfig config = TeklaMcpServerConfig.Load(_configPath, out _);
            UpdateInterval interval = UpdateService.Interval(config, out _);

            // When the exe's version cannot be read, the version built into this process is shown
            // instead.
            _version.Text = "You have MibeTia " + (InstalledVersion(_installedExe) ?? Services.Licensing.BuildInfo.CoreVersion) + ".";

            // An empty Result means no check has been recorded. A missing check time shows as "?".
            _state.Text = state.Result.Length == 0
                ? "No update check has been made yet."
                : "Last check " + (state.LastCheckUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "?") + ": " + state.Message;
            // "available" shows in the success color, "failed" and "notCovered" in the warning
            // color, and any other result in the normal text color.
            _state.ForeColor = state.Result == "available"
                ? MonitorTheme.Success
                : (state.Result == "failed" || state.Result == "notCovered") ? MonitorTheme.Warning : SystemColors.ControlText;

            // Line endings are first folded to "\n" and then expanded to Environment.NewLine, so
            // CRLF and LF notes both break lines in the multiline box without doubling.
            _notes.Text = state.AvailableVersion == null
                ? string.Empty
                : "What is new in " + state.AvailableVersion + (state.AvailableReleaseDate != null ? " (" + state.AvailableReleaseDate + ")" : string.Empty) + ":" +
                  Environment.NewLine + Environment.NewLine + (string.IsNullOrWhiteSpace(state.AvailableNotes) ? "(no notes)" : state.AvailableNotes.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));

            string pending = PendingVersion(_installedExe);
            // Install is enabled only when no child runs, no install is in progress, a newer
            // version is pending and the copy sits under a "current" folder.
            _install.Enabled = !_busy && _installingVersion == null && pending != null && _installRoot != null;
            _install.Text = pending != null ? "Install " + pending : "Install";
            // Once MibeTia.exe reports the available version, the notes above no longer apply.
            if (state.Result == "available" && pending == null && state.AvailableVersion != null)
            {
                // This branch overrides the state text and notes set above.
                _state.Text = "MibeTia " + state.AvailableVersion + " is installed.";
                _state.ForeColor = MonitorTheme.Success;
                _notes.Text = string.Empty;
            }

            // An interval text not found in Intervals gives -1, and Math.Max turns that into 0, so
            // the combo box shows "once a week".
            _interval.SelectedIndex = Math.Max(0, Array.IndexOf(Intervals, UpdatePolicy.Text(interval)));

            // When this copy is not under a "current" folder, the result label explains why
            // Install stays disabled.
            if (_installRoot == null)
            {
                _result.Text = "This copy was not installed by the MibeTia setup (a developer build or a plugin package), so it is not updated here.";
                _result.ForeColor = MonitorTheme.Muted;
            }
        }

        private void CheckNow()
        {
            // The check's own message, or a fallback naming the exit code, is shown first;
            // ShowState then rereads the saved state.
            RunChild("Checking...", "--check-updates --json",
                delegate (int code, JsonElement? json)
                {
                    // An exit of -1 comes from RunChild: a timeout, a start failure or output that
                    // was not JSON.
                    _result.Text = JsonText(json, "message") ?? ("The check did not answer (exit " + code + ").");
                    _result.ForeColor = SystemColors.ControlText;
                    ShowState();
                });
        }

        private void InstallClicked()
        {
            // Guards a direct call; the button is already disabled in this case.
            if (_installRoot == null)
            {
                return;
            }

            // The setup only replaces files when nothing runs MibeTia. Wait for them to close
            // instead of failing, the way a person would have to go and close them first.
            IReadOnlyList<RunningCopy> blocking = RunningCopies.In(_installRoot, Process.GetCurrentProcess().Id);
            if (blocking.Count > 0)
            {
                // From here WaitTick takes over, polling every 3 seconds until nothing blocks.
                _waitingToInstall = true;
                _waitTimer.Start();
                _result.Text = RunningCopies.Sentence(blocking) + " The install starts by itself as soon as none runs, while this window is open.";
                _result.ForeColor = MonitorTheme.Warning;
                _install.Enabled = false;
                _install.Text = "Waiting...";
                return;
            }

            StartInstall();
        }

        /// <summary>
        /// Runs while a blocked Install waits: starts the install the moment no copy of MibeTia is
        /// running, or says that something still holds one.
        /// </summary>
        private void WaitTick()
        {
            // It does nothing once waiting has ended or while a child process is running.
            if (!_waitingToInstall || _installRoot == null || _busy)
            {
                return;
            }

            // The message is rebuilt on each tick, so the list of blocking copies stays current.
            IReadOnlyList<RunningCopy> blocking = RunningCopies.In(_installRoot, Process.GetCurrentProcess().Id);
            if (blocking.Count > 0)
            {
                _result.Text = RunningCopies.Sentence(blocking) + " The install starts by itself as soon as none runs, while this window is open.";
                return;
            }

            // The timer is stopped and the flag cleared before the install starts, so a later tick
            // cannot start it twice.
            _waitTimer.Stop();
            _waitingToInstall = false;
            StartInstall();
        }

        private void StartInstall()
        {
            RunChild("Installing...", "--install-update --json",
                delegate (int code, JsonElement? json)
                {
                    // Exit code 0 means the install started. Install stays disabled here because
                    // ShowState is not called, and InstallTick then watches for the new version.
                    if (code == 0)
                    {
                        _result.Text = (JsonText(json, "message") ?? "Installing.") + " Checking that it finished...";
                        _result.ForeColor = MonitorTheme.Muted;
                        _install.Enabled = false;
                        _install.Text = "Installing";
                        // The pending version is read at this moment and becomes the target. If
                        // nothing is pending by now, it is null and the next tick simply stops the
                        // timer.
                        _installingVersion = PendingVersion(_installedExe);
                        _installStartedUtc = DateTime.UtcNow;
                        _doneTimer.Start();
                    }
                    else
                    {
                        _result.Text = JsonText(json, "message") ?? ("The install did not start (exit " + code + ").");
                        _result.ForeColor = MonitorTheme.Warning;
                        // ShowState re-enables Install when a newer version is still pending.
                        ShowState();
                    }
                });
        }

        /// <summary>
        /// MibeTia.exe's version is rewritten when the installer finishes. Until then the file
        /// is the old one and this keeps the window in its Installing state, because a
        /// second Install would run the setup while it is still busy.
        /// </summary>
        private void InstallTick()
        {
            if (_installingVersion == null)
            {
                // Nothing to wait for, so polling ends.
                _doneTimer.Stop();
                return;
            }

            string now = InstalledVersion(_installedExe);
            // Done once IsNewer no longer reports the target as newer than the file's version.
            // With target 1.4.0, a file still at 1.3.2 keeps the window waiting, and 1.4.0 ends
            // it. An unreadable version also keeps it waiting.
            if (now != null && !UpdatePolicy.IsNewer(_installingVersion, now))
            {
                _doneTimer.Stop();
                _installingVersion = null;
                _result.Text = "MibeTia " + now + " is installed. Start your AI assistant again and start a new chat. The monitor opens again with the new version when you close this window.";
                _result.ForeColor = MonitorTheme.Success;
                _install.Text = "Install";
                // ShowState runs after _installingVersion is cleared so it can judge Install again
                // from the new state.
                ShowState();
            }
            else if (DateTime.UtcNow - _installStartedUtc > TimeSpan.FromSeconds(40))
            {
                // Nothing finished in time: say so and offer Install again.
                _doneTimer.Stop();
                _installingVersion = null;
                // ShowState runs first so the warning below is the last text written to the result
                // label.
                ShowState();
                _result.Text = "The install did not finish: a program still had a file of MibeTia open, so nothing was changed. Close the programs that use MibeTia (or restart the computer), then click Install again.";
                _result.ForeColor = MonitorTheme.Warning;
            }
        }

        internal static string InstalledVersion(string installedExe)
        {
            try
            {
                // Any failure, such as a missing file, lands in the catch and gives null.
                string raw = FileVersionInfo.GetVersionInfo(installedExe).ProductVersion;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return null;
                }

                // Text after '+' is dropped, so "1.4.0+abc" reads as "1.4.0".
                int plus = raw.IndexOf('+');
                return plus >= 0 ? raw.Substring(0, plus) : raw.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The available version held by UpdateState, when it is newer than the installed
        /// MibeTia.exe: the version the next install brings.
        /// </summary>
        internal static string PendingVersion(string installedExe)
        {
            UpdateStateFile state = UpdateState.Load(ServerPaths.Home);
            // Only a saved "available" result with a version can make something pending.
            if (state.Result != "available" || state.AvailableVersion == null)
            {
                return null;
            }

            string now = InstalledVersion(installedExe);
            // If the installed version cannot be read, the available version still counts as
            // pending.
            return now == null || UpdatePolicy.IsNewer(state.AvailableVersion, now) ? state.AvailableVersion : null;
        }

        /// <summary>
        /// The monitor's background check: runs the installed MibeTia.exe under the "current"
        /// folder and waits for it (two minutes, then it is stopped). False when there is no
        /// installed copy to run (a developer build, a plugin package), so the caller knows there
        /// is nothing to look at.
        /// </summary>
        internal static bool RunDueCheck(bool opened = false)
        {
            try
            {
                // Uses the same "current" folder test as the constructor's _installRoot.
                string exe = InstalledExe;
                if (!string.Equals(Path.GetFileName(ServerPaths.InstallFolder.TrimEnd('\\', '/')), "current", StringComparison.OrdinalIgnoreCase) || !File.Exists(exe))
                {
                    return false;
                }

                using Process child = Process.Start(new ProcessStartInfo(exe, "--check-updates --scheduled " + (opened ? "--opened " : string.Empty) + "--json")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = WorkingFolder(),
                });
                // Draining standard output keeps the child from stalling on a full pipe while this
                // thread waits. The text itself is not used.
                child.StandardOutput.ReadToEndAsync();
                // 120_000 ms is two minutes. After that the child is killed, yet the method still
                // returns true because an installed copy was run.
                if (!child.WaitForExit(120_000))
                {
                    child.Kill();
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure to start or wait counts as nothing to look at.
                return false;
            }
        }

        internal static string InstalledExe => Path.Combine(ServerPaths.InstallFolder, "MibeTia.exe");

        private void IntervalChanged()
        {
            // Skips the event while a child runs and when nothing is selected.
            if (_busy || _interval.SelectedIndex < 0)
            {
                return;
            }

            string chosen = Intervals[_interval.SelectedIndex];
            // When the choice already matches the saved setting nothing is written. This also
            // covers ShowState setting SelectedIndex from the config itself.
            if (string.Equals(UpdatePolicy.Text(UpdateService.Interval(TeklaMcpServerConfig.Load(_configPath, out _), out _)), chosen, StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                // Only the "updates.check" key is written, to the file ConfigFileEditor picks for
                // this config path.
                ConfigFileEditor.Save(ConfigFileEditor.TargetPath(_configPath), new Dictionary<string, object> { { "updates.check", chosen } });
            }
            catch (Exception ex)
            {
                // On a failed save, the combo box keeps the new choice while the file keeps the
                // old value.
                _result.Text = "The setting could not be saved: " + ex.Message;
                _result.ForeColor = MonitorTheme.Error;
                return;
            }

            _result.Text = chosen == "never"
                ? "Saved: MibeTia no longer looks for a new version by itself. Check now still works."
                : "Saved: while the monitor is open, MibeTia looks for a new version " + UpdatePolicy.Words(UpdatePolicy.ParseInterval(chosen, out _)) + " and shows it at the top of the monitor.";
            _result.ForeColor = SystemColors.ControlText;
        }

        /// <summary>
        /// Runs the installed MibeTia.exe in the background and hands back its JSON line.
        /// On the window's thread when it ends.
        /// </summary>
        private void RunChild(string busyText, string arguments, Action<int, JsonElement?> done)
        {
            // One child at a time: a second click while one runs is ignored.
            if (_busy)
            {
                return;
            }
            _busy = true;
            // Check is turned back on when the child ends. Install is left to the done callback,
            // through ShowState or InstallTick.
            _check.Enabled = false;
            _install.Enabled = false;
            _result.Text = busyText;
            _result.ForeColor = MonitorTheme.Muted;

            // Copied into a local so the worker thread does not read the form's fields.
            string exe = _installedExe;
            Task.Run(delegate
            {
                try
                {
                    var info = new ProcessStartInfo(exe, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        WorkingDirectory = WorkingFolder(),
                    };
                    using Process child = Process.Start(info);
                    // Output is read while the process runs, so a large output cannot block the
                    // wait below.
                    Task<string> output = child.StandardOutput.ReadToEndAsync();
                    if (!child.WaitForExit(120_000))
                    {
                        // A timeout gives (-1, null), the same as any failure.
                        return ((int, JsonElement?))(-1, null);
                    }
                    using JsonDocument json = JsonDocument.Parse(output.Result);
                    // The root is cloned because the JsonDocument is disposed when this block
                    // ends, and the clone stays valid after that.
                    return ((int, JsonElement?))(child.ExitCode, json.RootElement.Clone());
                }
                catch (Exception)
                {
                    return ((int, JsonElement?))(-1, null);
                }
            }).ContinueWith(t => BeginInvoke(new Action(delegate
            {
                // _busy is cleared before done runs, so a ShowState called from done can enable
                // Install again.
                _busy = false;
                _check.Enabled = true;
                (int code, JsonElement? json) = t.Result;
                done(code, json);
            })), TaskScheduler.Default);
        }

        private static string JsonText(JsonElement? json, string name)
        {
            // Returns the named property only when the root is an object and the value is a
            // string; otherwise null, which each caller replaces with its own text.
            return json is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        internal static string StartupNotice()
        {
            try
            {
                string pending = PendingVersion(InstalledExe);
                // Null when nothing is pending or when any read fails, so the monitor shows no
                // notice.
                return pending != null ? "MibeTia " + pending + " is available: Help > Updates... (nothing is installed until you click Install)" : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void ShowFrom(IWin32Window owner, string configPath)
        {
            try
            {
                // Runs in the caller's process as a modal dialog centered on the owner and kept
                // off the taskbar.
                using var form = new UpdatesWindow(configPath) { StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
                form.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                // A failure to build or show the window becomes a message box instead of an
                // exception for the caller.
                MessageBox.Show(owner, "The window could not be shown: " + ex.Message, WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The window as its own process (--updates), so closing it or finishing an install never
        /// takes a Tekla session down with it. An installed copy running from the "current" folder
        /// starts a prepared copy of itself instead, because the install this window can start
        /// replaces the files in that folder.
        /// </summary>
        public static int RunProcess(string configPath)
        {
            // Detaches the console on Windows, so no console window stays beside this window.
            MonitorUi.WindowsOnly(FreeConsole);
            try
            {
                // Best effort: if the folder cannot be set, the window still opens.
                Directory.SetCurrentDirectory(WorkingFolder());
            }
            catch (Exception)
            {
            }

            try
            {
                string exePath = ProgramNames.CurrentExePath;
                // Only the original exe running from a folder named "current" hands off, and a
                // prepared copy never does. This keeps the copy from handing off again.
                if (exePath != null && !MonitorCopy.IsCopy(exePath) &&
                    string.Equals(Path.GetFileName(Path.GetDirectoryName(exePath)), "current", StringComparison.OrdinalIgnoreCase))
                {
                    // When no copy can be prepared, the code falls through and shows the window
                    // from this exe.
                    string copy = MonitorCopy.Prepare(exePath, out _);
                    if (copy != null)
                    {
                        // The copy gets the --updates flag plus the install folder, and this
                        // process returns at once with 0.
                        Process.Start(new ProcessStartInfo(copy, "--updates " + MonitorCopy.InstallDirArgument(Path.GetDirectoryName(exePath)))
                        {
                            UseShellExecute = false,
                            WorkingDirectory = WorkingFolder(),
                        })?.Dispose();
                        return 0;
                    }
                }
            }
            catch (Exception)
            {
            }

            // WinForms needs an STA thread, so the window gets its own thread marked STA before it
            // starts.
            var ui = new Thread(() =>
            {
                try
                {
                    // DPI awareness and the crash guard are set before any window is created, so
                    // every window this thread shows uses them.
                    MonitorUi.WindowsOnly(SetProcessDPIAware);
                    UiCrashGuard.Install(WindowTitle);
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using var window = new UpdatesWindow(configPath);
                    Application.Run(window);
                }
                catch (Exception fault)
                {
                    // A fault that escapes Application.Run is logged and shown instead of ending
                    // the process silently.
                    UiCrashGuard.Report(WindowTitle, fault);
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Join blocks until the window closes, so the process exits only after the window is
            // gone.
            ui.Join();
            return 0;
        }

        /// <summary>
        /// Used as the working folder of every child process and of this process. It prefers
        /// ServerPaths.Home, creating it if needed, and falls back to the temp folder when that
        /// fails.
        /// </summary>
        internal static string WorkingFolder()
        {
            try
            {
                Directory.CreateDirectory(ServerPaths.Home);
                return ServerPaths.Home;
            }
            catch (Exception)
            {
                return Path.GetTempPath();
            }
        }

        /// <summary>
        /// Shortcut so the layout code above stays short.
        /// </summary>
        private static int S(int pixels) => MonitorUi.S(pixels);

        /// <summary>
        /// Win32 calls reached through MonitorUi.WindowsOnly: process-wide DPI awareness, and
        /// detaching the console.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool FreeConsole();
    }
}

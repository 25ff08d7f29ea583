/*
 * Shows a modal dialog that edits the server settings kept in config.json, one tab page per area.
 * The constructor loads the file into a config object, then each Build...Tab method adds controls
 * to its page and records a Field for each editable value: the config key, the value shown at
 * load, and a reader for the control. Save reads the Fields and keeps only the keys whose value
 * differs. It validates and confirms the risky ones, hands the changes to ConfigFileEditor, and
 * decides whether running servers need a restart. Status lines under some inputs are recomputed as
 * those inputs change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Tools;
using Task = System.Threading.Tasks.Task;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The options of config.json, one tab a page. Save writes only the settings that changed and
    /// reports which of them take effect only after a restart, which the form offers when the
    /// servers are started with restart relays.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// The file actually written, as ConfigFileEditor.TargetPath maps the resolved path; the
        /// header, Open config.json and Save all use this path.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// The number of running servers, passed in by the caller; it only steers the message after
        /// a successful save.
        /// </summary>
        private readonly int _runningServers;
        /// <summary>
        /// May be lower than _runningServers; the difference is the number of servers the user is
        /// told cannot be restarted from this window.
        /// </summary>
        private readonly int _restartableServers;
        /// <summary>
        /// Read once in the constructor and used only for the starting values; Save never writes
        /// this object back but sends a dictionary of changed keys.
        /// </summary>
        private readonly TeklaMcpServerConfig _config;
        /// <summary>
        /// Null until BuildToolsTab creates it, which GroupCount guards against.
        /// </summary>
        private CheckedListBox _groups;
        /// <summary>
        /// Instances read on the first instance check and reused afterwards, so typing in the
        /// instance box does not enumerate Tekla on every keystroke; it is not refreshed while the
        /// form is open.
        /// </summary>
        private InstanceSnapshot _instancesNow;

        /// <summary>
        /// True only after a successful save where the user answered Yes to restarting; the caller
        /// reads it after the dialog closes.
        /// </summary>
        public bool RestartRequested { get; private set; }

        /// <summary>
        /// The one list Save walks; its order is the order the controls were built.
        /// </summary>
        private readonly List<Field> _fields = new List<Field>();
        /// <summary>
        /// Tab headers are drawn by the TabStrip the constructor creates for this control.
        /// </summary>
        private readonly TabControl _tabs = new HeaderlessTabControl();
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000 };
        /// <summary>
        /// Status labels that are rewritten as their inputs change; they are fields so the event
        /// handlers and the check methods can reach them.
        /// </summary>
        private readonly Label _instanceProblem = new Label();
        private readonly Label _hubLine = new Label();
        private readonly Label _sharingFolderLine = new Label();

        /// <summary>
        /// restartableServers defaults to 0, so a caller that passes only two arguments never gets
        /// the restart offer.
        /// </summary>
        public SettingsForm(string resolvedConfigPath, int runningServers, int restartableServers = 0)
        {
            _path = ConfigFileEditor.TargetPath(resolvedConfigPath);
            _runningServers = runningServers;
            _restartableServers = restartableServers;
            // loadError is non-null when the file could not be read; _config still fills the
            // controls, and the header below is replaced by a red warning.
            _config = ConfigFileEditor.Load(_path, out string loadError);

            Text = "Server settings";
            Icon = MonitorForm.MakeGearsIcon();
            Font = new Font("Segoe UI", 9f);
            // Every pixel size in the form goes through S; AutoScaleMode.None keeps WinForms from
            // rescaling the form on top of that.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(S(760), S(640));
            MinimumSize = new Size(S(620), S(480));
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;

            var header = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = S(76),
                Padding = new Padding(S(10), S(6), S(10), 0),
                Text = "File: " + _path + (File.Exists(_path) ? string.Empty : " (created when you save)")
                    + "\r\nRunning servers use these settings after they restart (Save offers to restart them); the macro list applies at once. TEKLA_MCP_... environment variables in a client's configuration override the file."
            };
            if (loadError != null)
            {
                header.ForeColor = Color.FromArgb(207, 34, 46);
                header.Text = _path + " could not be read (" + loadError + "); the servers use the defaults shown. Saving writes a new file (the old one is kept as .bak).";
            }

            _tabs.Dock = DockStyle.Fill;
            // The build order fixes both the tab order and the order of _fields; each builder adds
            // its own TabPage through Page.
            BuildTeklaTab();
            BuildToolsTab();
            BuildScriptsTab();
            BuildOutputTab();
            BuildSharingTab();
            BuildJointsTab();
            BuildViewsTab();
            BuildMemoryTab();

            // With right-to-left flow the first control added sits at the right edge: Cancel, then
            // Save, Open config.json and Help, with the comment warning leftmost.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = S(46),
                Padding = new Padding(S(8))
            };
            // Cancel closes the form through its DialogResult without a handler. Save sets
            // DialogResult itself only after writing, so a refused check keeps the form open.
            var cancel = new ThemedButton { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var save = new ThemedButton { Text = "Save", AutoSize = true };
            save.Click += (sender, args) => Save();
            var open = new ThemedButton { Text = "Open config.json", AutoSize = true };
            open.Click += (sender, args) => OpenInEditor();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(save);
            buttons.Controls.Add(open);
            var help = new ThemedButton { Text = "Help", AutoSize = true };
            // Opens the help topic of the selected tab, for example "Settings: Sharing" while that
            // tab is shown.
            help.Click += (sender, args) => HelpForm.Show(this, "Settings: " + _tabs.SelectedTab?.Text);
            buttons.Controls.Add(help);
            // The warning is shown only when ConfigFileEditor.HasComments finds comments in the
            // file at the time the form opens.
            if (ConfigFileEditor.HasComments(_path))
            {
                buttons.Controls.Add(new Label
                {
                    AutoSize = true,
                    Margin = new Padding(0, S(6), S(12), 0),
                    ForeColor = Color.FromArgb(150, 110, 0),
                    Text = "The file has comments; saving drops them (a copy is kept as config.json.bak)."
                });
            }
            // Enter runs Save and Esc runs Cancel.
            AcceptButton = save;
            CancelButton = cancel;

            // The Fill-docked tabs are added first and the header last. WinForms docks later-added
            // controls first, so the header takes the top, the buttons the bottom and the strip
            // its edge, and the tabs fill what is left.
            Controls.Add(_tabs);
            var strip = new TabStrip(_tabs, false);
            Controls.Add(strip);
            // Runs after the strip exists because it needs the strip's preferred width.
            FitTabs(strip);
            Controls.Add(buttons);
            Controls.Add(header);
            // The theme is applied last so that it reaches every control built above.
            MonitorTheme.Apply(this, false);
        }

        /// <summary>
        /// Forwards each pixel size to MonitorUi.S.
        /// </summary>
        private static int S(int pixels) => MonitorUi.S(pixels);

        /// <summary>
        /// Widens the client area so every tab header fits: width = min(max(current client width,
        /// strip width + S(8)), width of the screen under the cursor - S(40) - window frame). The
        /// minimum size follows the same width, capped by the screen, so the window cannot be
        /// shrunk below the headers. Any exception leaves the sizes set in the constructor.
        /// </summary>
        private void FitTabs(TabStrip strip)
        {
            try
            {
                int screenWidth = Screen.FromPoint(Cursor.Position).WorkingArea.Width - S(40);
                int frame = Width - ClientSize.Width;
                int width = Math.Min(Math.Max(ClientSize.Width, strip.PreferredWidth() + S(8)), screenWidth - frame);
                ClientSize = new Size(width, ClientSize.Height);
                MinimumSize = new Size(Math.Min(width + frame, screenWidth), MinimumSize.Height);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the first tab: the Tekla location, the instance choice, the per-model server hub,
        /// call scheduling and logging.
        /// </summary>
        private void BuildTeklaTab()
        {
            FlowLayoutPanel page = Page("Tekla and logging");
            AddText(page, "teklaBinPath", "Tekla Structures bin folder", _config.TeklaBinPath,
                "Leave empty: found from the running Tekla Structures or the usual install folders. Set it only if that fails, e.g. C:\\TeklaStructures\\2026.0\\bin.", true, false);
            AddText(page, "sessionName", "Windows session name override", _config.SessionName,
                "Leave empty. Only for a Remote Desktop setup where the server and Tekla were started in different session types.", false, false);
            BuildInstanceFields(page);
            BuildHubFields(page);
            // Canonical maps the stored text to one of the options, ignoring case and surrounding
            // spaces, and falls back to queue, so the drop-down always has a valid selection.
            AddCombo(page, "calls.parallel", "Tool calls that arrive together", new[] { "queue", "reads" },
                Canonical(_config.Calls.Parallel, new[] { "queue", "reads" }, "queue"),
                "queue: one Tekla call at a time; calls an assistant sends together wait their turn. reads: read-only model tools run alongside each other (about twice as fast when an assistant sends several at once; measured identical results), while every change to the model, every drawing tool and the clash check, snapshots and point picks still run alone. Default queue.");
            AddCheck(page, "calls.watchModelChanges", "Notice changes made in Tekla by hand", _config.Calls.WatchModelChanges,
                "On: a change committed in Tekla (by hand or another program) drops what the server read from the model (structure, roles, grids, components), so the next call reads it again. Off: those are kept until they expire or a call passes refresh=true. Default on.");
            AddCheck(page, "logging.enabled", "Write a log", _config.Logging.Enabled, "The log file and the server's stderr output.");
            AddCombo(page, "logging.level", "Log level", LogLevels, Canonical(_config.Logging.Level, LogLevels, "Debug"),
                "Debug shows every call; Information is quieter.");
            // browseFile is true here, so Browse opens a save-file dialog for a log file instead
            // of a folder picker.
            AddText(page, "logging.filePath", "Log file", _config.Logging.FilePath,
                "Leave empty for " + ServerPaths.DefaultLogFile + ". A relative path is placed in " + ServerPaths.Home + ".", false, true);
            AddNumber(page, "logging.maxFileSizeMb", "Start a new log file at (MB)", _config.Logging.MaxFileSizeMb, 0d, 10000d, 0,
                "The log is renamed to .1 at this size and 3 old files are kept. 0 never rotates.");
            AddNumber(page, "logging.retainDays", "Keep log files for (days)", _config.Logging.RetainDays, 0d, 3650d, 0,
                "Older dated log files are deleted. 0 keeps them for ever.");
            AddCheck(page, "logging.errorLog", "Errors-only log", _config.Logging.ErrorLog,
                "Every warning and error, and every tool call that did not succeed (with its arguments and message), in " + ServerPaths.ErrorLogFile + ". Small enough to send on its own: File > Export errors only.");
            AddCheck(page, "logging.debugMode", "Debug mode", _config.Logging.DebugMode,
                "For tracking down a problem, then turn it off. The main log is written at Debug level, and every tool call's FULL arguments and result go to " + ServerPaths.Debug + ", with how long the call waited for Tekla. Those files name your model's parts and can hold file paths; they grow quickly, and servers delete them after 7 days.");
        }

        /// <summary>
        /// Adds the instance selector box with a live check label under it, then the "when several
        /// run" choice, whose options come from InstanceSelector.WhenSeveralValues.
        /// </summary>
        private void BuildInstanceFields(FlowLayoutPanel page)
        {
            TextBox box = AddText(page, "teklaInstance", "Tekla Structures instance (when several run)", _config.TeklaInstance,
                "Empty or auto: the only one, or as 'When several run' below says. model:<name> follows a model (model:Office Building); path:<model folder>; pid:<process id> one running Tekla (pid:4711); version:<a.b.c> a release (version:2026.0); session:<channel session> (session:Console-4711). A selector that names nothing running refuses every Tekla call until it does, never another model. TEKLA_MCP_TEKLA_INSTANCE in a client's configuration overrides it. A running server is switched from the server list: right-click, Bind to Tekla instance.", false, false);
            _instanceProblem.AutoSize = true;
            _instanceProblem.MaximumSize = new Size(S(680), 0);
            _instanceProblem.Margin = new Padding(S(2), 0, 0, S(8));
            _instanceProblem.UseMnemonic = false;
            page.Controls.Add(_instanceProblem);
            // The check runs on every text change and once now, so the label is already filled
            // when the form appears.
            box.TextChanged += (sender, args) => ShowInstanceCheck(box.Text);
            ShowInstanceCheck(box.Text);
            string[] whenSeveral = InstanceSelector.WhenSeveralValues.ToArray();
            // A stored value that is not among these options is shown as ask.
            AddCombo(page, "teklaInstanceWhenSeveral", "When several run and none is chosen", whenSeveral,
                Canonical(_config.TeklaInstanceWhenSeveral, whenSeveral, "ask"),
                "ask (default): the server asks once, at its first Tekla call, which one to work in (a client that cannot ask: the first, named in every answer). first: the first (the one started first), named in every answer. refuseWrites: the first, but changes to the model and drawings are refused until one is chosen. TEKLA_MCP_TEKLA_INSTANCE_WHEN_SEVERAL overrides it.");
        }

        /// <summary>
        /// Adds the one-server-per-model switch, its idle time and its server cap, plus a summary
        /// line that HubSettingsLine rewrites whenever any of the three changes.
        /// </summary>
        private void BuildHubFields(FlowLayoutPanel page)
        {
            CheckBox perModel = AddCheck(page, "instances.serverPerModel", "Run one server per open Tekla model", _config.Instances.ServerPerModel,
                "On (default): with two or more Tekla Structures open, the one entry in the AI client reaches each model through its own server; the assistant names the model with teklaModel, calls to different models run at the same time, and this window lists the model servers under the session row. With one Tekla open nothing changes. Off: one server for the session, as before (bind it to another Tekla from the server list). Needs the restart relay (Views and history: Let this window restart the servers). TEKLA_MCP_SERVER_PER_MODEL overrides it.");
            // AddNumber clamps the stored value into 0..1440 before showing it; HubSettingsLine
            // checks the same bounds again.
            NumericUpDown idle = AddNumber(page, "instances.idleMinutes", "Stop a model's server after (minutes without a call)", _config.Instances.IdleMinutes, 0d, 1440d, 0,
                "A model server nobody called for this long is stopped (Tekla stays open; the next call that names the model starts it again). Never the first server or the current one. 0 = never. Default 30, at most 1440 (a day). TEKLA_MCP_MODEL_SERVER_IDLE_MINUTES overrides it.");
            NumericUpDown max = AddNumber(page, "instances.maxModelServers", "Most servers one session runs", _config.Instances.MaxModelServers, 1d, 32d, 0,
                "A safety maximum, the first server included (1..32, default 8): one more is refused with the list of the running ones. Each server is a process of its own. TEKLA_MCP_MAX_MODEL_SERVERS overrides it.");
            _hubLine.AutoSize = true;
            _hubLine.MaximumSize = new Size(S(680), 0);
            _hubLine.Margin = new Padding(S(2), 0, 0, S(8));
            _hubLine.UseMnemonic = false;
            page.Controls.Add(_hubLine);

            // Local function that closes over the three controls. The idle and cap boxes are
            // greyed out while the switch is off, but their values are still compared and saved.
            void ShowHubLine()
            {
                idle.Enabled = max.Enabled = perModel.Checked;
                // The relay flag passed here is the value loaded from the file, not the checkbox
                // on the Views and history tab, so ticking that box does not change this line
                // until the form is opened again.
                _hubLine.Text = HubSettingsLine(perModel.Checked, (int)idle.Value, (int)max.Value, _config.Monitor.RestartableServers, out Color color);
                _hubLine.ForeColor = color;
            }

            // Any change to the three inputs refreshes the line; the direct call after these
            // handlers fills it before the form is shown.
            perModel.CheckedChanged += (sender, args) => ShowHubLine();
            idle.ValueChanged += (sender, args) => ShowHubLine();
            max.ValueChanged += (sender, args) => ShowHubLine();
            ShowHubLine();
        }

        /// <summary>
        /// Returns the hub summary and its colour, checking in order: switch off (grey), relay off
        /// (amber), numbers out of range (red), otherwise a grey description. Example: switch on,
        /// relay on, idle 3, cap 8 gives "On: up to 8 server(s) ..." plus the note that the next
        /// call waits a few seconds, because 3 is under 5. Idle 0 says a server is never stopped
        /// for being idle.
        /// </summary>
        internal static string HubSettingsLine(bool serverPerModel, int idleMinutes, int maxModelServers, bool relayOn, out Color color)
        {
            color = SystemColors.GrayText;
            if (!serverPerModel)
                return "Off: one server for the session; the two numbers below do not apply.";
            if (!relayOn)
            {
                color = Color.FromArgb(150, 110, 0);
                return "On, but the restart relay is off (Views and history: Let this window restart the servers), and the hub lives in the relay: the servers then run as one per session.";
            }
            // The form's boxes enforce these same bounds, so values read from them never reach
            // this branch.
            if (idleMinutes < 0 || idleMinutes > 1440 || maxModelServers < 1 || maxModelServers > 32)
            {
                color = Color.FromArgb(207, 34, 46);
                return "The idle time is 0 to 1440 minutes and the most servers 1 to 32. It cannot be saved like this.";
            }
            string idle = idleMinutes == 0
                ? "A model server is never stopped for being idle."
                : idleMinutes < 5
                    ? string.Format("A model server is stopped after {0} min without a call; the next call that names it waits for a new server to start (a few seconds).", idleMinutes)
                    : string.Format("A model server is stopped after {0} min without a call.", idleMinutes);
            return string.Format("On: up to {0} server(s) in a session, the first included. {1}", maxModelServers, idle);
        }

        /// <summary>
        /// Rewrites the instance status label. A parse problem is shown in red. Auto shows the
        /// number of supported instances running now. Any other selector shows either the instance
        /// it resolves to (grey) or the resolver's reason it resolves to none (amber).
        /// </summary>
        private void ShowInstanceCheck(string text)
        {
            // Parse reports a problem through its out argument; Save runs the same parse and
            // refuses to write while it fails.
            InstanceSelectorSpec spec = InstanceSelector.Parse(text, out string problem);
            if (problem != null)
            {
                _instanceProblem.ForeColor = Color.FromArgb(207, 34, 46);
                _instanceProblem.Text = problem + " It cannot be saved like this.";
                return;
            }
            // The instance list is read only once per form; later checks reuse the snapshot.
            if (_instancesNow is null)
                _instancesNow = TeklaInstances.Read(true, null);
            IReadOnlyList<TeklaInstance> instances = _instancesNow.Instances;
            int live = _instancesNow.LiveSupportedCount;
            _instanceProblem.ForeColor = SystemColors.GrayText;
            // A null spec is treated like auto. With exactly one live instance, the auto spec is
            // resolved so the label can name that instance.
            if (spec is null || spec.IsAuto)
            {
                switch (live)
                {
                    case 0:
                        _instanceProblem.Text = "auto. No Tekla Structures 2026 instance runs now.";
                        break;
                    case 1:
                        _instanceProblem.Text = "auto. Now: " + InstanceSelector.Resolve(InstanceSelectorSpec.AutoSpec, instances).Instance?.Describe() + ".";
                        break;
                    default:
                        _instanceProblem.Text = string.Format("auto. {0} instances run now: a server does what 'When several run' says.", live);
                        break;
                }
                return;
            }
            InstanceResolution resolution = InstanceSelector.Resolve(spec, instances);
            TeklaInstance instance = resolution.Instance;
            if (instance != null)
            {
                _instanceProblem.Text = spec.Text + ". Now: " + instance.Describe() + ".";
                return;
            }
            // A selector that matches nothing running gets an amber reason; unlike a parse
            // problem, this does not block saving.
            _instanceProblem.ForeColor = Color.FromArgb(150, 110, 0);
            _instanceProblem.Text = spec.Text + ". Now: " + resolution.Problem;
        }

        /// <summary>
        /// Memory and design-learn settings. The min and max passed to AddNumber are the only
        /// values each box accepts, for example 1000..50000 for the briefing size.
        /// </summary>
        private void BuildMemoryTab()
        {
            FlowLayoutPanel page = Page("Memory and learning");
            AddCheck(page, "memory.enabled", "Memory: let the assistant keep notes between sessions", _config.Memory.Enabled,
                "obdedor_memory reads and writes notes in " + ServerPaths.Memory + " (yours, and one file per model). Notes are text the assistant reads at the start of a session; they never change a safety rule. Off: the tool refuses and the briefing is empty.");
            AddCombo(page, "memory.autoLessons", "Lessons from the activity history", new[] { "report", "write", "off" },
                Canonical(_config.Memory.AutoLessons, new[] { "report", "write", "off" }, "report"),
                "A lesson is a mistake the history shows more than once: a call refused or failed, then the same tool worked after a change. report: list them in the monitor's Memory tab for you to keep or dismiss. write: also store each new one as a lesson at once (expires after 90 days unless you keep it). off: do not look.");
            AddNumber(page, "memory.briefingMaxChars", "Briefing size (characters)", _config.Memory.BriefingMaxChars, 1000d, 50000d, 0,
                "The most the session briefing returns. It counts against the model's context window, so small local models want less. Default 6000.");
            AddNumber(page, "memory.lessonMinRepeats", "Repeats before a mistake becomes a lesson", _config.Memory.LessonMinRepeats, 1d, 1000d, 0,
                "How many times the same tool and message must appear in the history. Default 2.");
            AddCheck(page, "learn.enabled", "Design learn mode: let the assistant scan a model and learn its design", _config.Learn.Enabled,
                "obdedor_design_profile(action=learn) reads (never changes) a finished model into a design profile the briefing summarises, so new work follows the same conventions. Off: the tools refuse.");
            AddNumber(page, "learn.maxParts", "Largest model one scan reads (parts)", _config.Learn.MaxParts, 1d, 5e+06, 0,
                "A bigger model is refused unless the scan is narrowed: a phase, a saved selection filter, a grid range or the selection (a stadium is learned in parts). Default 50000.");
            AddNumber(page, "learn.timeBudgetSeconds", "Time one scan may hold Tekla (seconds)", _config.Learn.TimeBudgetSeconds, 1d, 1800d, 0,
                "The scan stops after this and reports what it read; every other tool waits meanwhile. Default 120.");
            AddNumber(page, "learn.jointsPerGroup", "Joints read in full per kind and profile pair", _config.Learn.JointsPerGroup, 1d, 500d, 0,
                "How parts are connected: this many joints of each kind (e.g. IPE300 into HEB300 flange) are read in full for the connection recipes; the rest are counted. Default 40.");
            AddNumber(page, "learn.jointsMax", "Joints read in full per scan", _config.Learn.JointsMax, 1d, 500000d, 0,
                "All kinds together: a safety maximum (the per-kind number above is the sample, the scan time the real limit). Default 30000.");
            AddNumber(page, "learn.maxMeasuredMembers", "Members measured per scan (joints section)", _config.Learn.MaxMeasuredMembers, 1d, 1e+06, 0,
                "Two Tekla calls each, about 1 ms each: a safety maximum (the scan time is the real limit); the scan says when this cut it. Default 100000.");
            AddNumber(page, "learn.maxDetailParts", "Detail parts read per scan (joints section)", _config.Learn.MaxDetailParts, 1d, 4e+06, 0,
                "Plates and small members near the measured members: a safety maximum (the scan time is the real limit). Default 400000.");
        }

        /// <summary>
        /// Tools tab: the dynamic-mode switch, a tick list of tool groups, and the restore time
        /// used in dynamic mode.
        /// </summary>
        private void BuildToolsTab()
        {
            FlowLayoutPanel page = Page("Tools");
            AddCheck(page, "tools.dynamic", "Let the AI load tool groups as it needs them (dynamic mode)", _config.Tools.Dynamic,
                "On: the session starts with the groups ticked below (or just 'connection') and loads others itself. Off: the ticked groups are fixed.");
            page.Controls.Add(new Label
            {
                Text = "Tool groups the server offers",
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, S(10), 0, S(2))
            });
            _groups = new CheckedListBox
            {
                CheckOnClick = true,
                Width = S(680),
                Height = S(260),
                IntegralHeight = false,
                HorizontalScrollbar = true
            };
            // Blank names are dropped and matching ignores case, so a stored "Views" ticks the
            // "views" item.
            var chosen = new HashSet<string>(_config.Tools.Groups.Where(g => !string.IsNullOrWhiteSpace(g)), StringComparer.OrdinalIgnoreCase);
            // No stored groups, or "all", leaves every box unticked, which the help text below
            // defines as every group in static mode.
            bool all = chosen.Count == 0 || chosen.Contains("all");
            foreach ((string name, string summary) in GroupNames())
                _groups.Items.Add(new GroupItem(name, summary), !all && chosen.Contains(name));
            page.Controls.Add(_groups);
            page.Controls.Add(Help("None ticked = every group (static mode) or just 'connection' (dynamic mode). Fewer groups = fewer tool definitions sent to the model on every request, which matters for local models with a small context. A Claude Desktop extension's 'Tool groups' option overrides this list."));
            // The original is taken from the ticked items, not from the file. A stored "all", or
            // names GroupNames does not list, therefore read as unchanged until the user ticks
            // something. CheckedItems follow item order, so the reader returns names in the same
            // order as this snapshot and Same sees no false change.
            List<string> original = _groups.CheckedItems.Cast<GroupItem>().Select(g => g.Name).ToList();
            _fields.Add(new Field("tools.groups", original,
                () => _groups.CheckedItems.Cast<GroupItem>().Select(g => g.Name).ToList()));
            // One decimal gives a 0.5 step, and the value is a double because this key is not in
            // IntegerKeys.
            AddNumber(page, "tools.restoreMaxAgeHours", "Dynamic mode: restore the loaded groups for (hours)", _config.Tools.RestoreMaxAgeHours, 0d, 8760d, 1,
                "A client that reconnects within this time gets back the groups it had loaded. 0 turns it off.");
        }

        /// <summary>
        /// Scripts tab: the script switch, the write switch that depends on it, the macro allow
        /// list and the auto-approval switch.
        /// </summary>
        private void BuildScriptsTab()
        {
            FlowLayoutPanel page = Page("Scripts and macros");
            page.Controls.Add(Help("obdedor_run_script lets the AI model write and run C# code on this computer with your Windows rights. The source check in front of it reduces accidents; it is not a sandbox. Turn it on only for sessions you supervise.",
                Color.FromArgb(207, 34, 46)));
            CheckBox scripts = AddCheck(page, "scripts.enabled", "Allow C# scripts (obdedor_run_script)", _config.Scripts.Enabled, null);
            CheckBox writes = AddCheck(page, "scripts.allowWrites", "Also allow scripts to change the model and drawings", _config.Scripts.AllowWrites,
                "Each call still needs allowWrites and confirm. Tekla has no rollback: what a failed script wrote stays in the model.");
            // The write box can be edited only while scripts are on. Turning scripts off also
            // unticks it, so a save records allowWrites as false if it had been on.
            writes.Enabled = scripts.Checked;
            scripts.CheckedChanged += (sender, args) =>
            {
                writes.Enabled = scripts.Checked;
                if (!scripts.Checked)
                    writes.Checked = false;
            };
            // macros.allowed is the only key in LiveKeys, so a save that changes nothing else does
            // not offer a restart.
            AddList(page, "macros.allowed", "Macros obdedor_run_macro may run (one per line)", _config.Macros.Allowed,
                "As obdedor_list_macros names them, e.g. modeling/MyMacro.cs; add #sha256=<hash> to pin a version. Empty = no macros. A single * allows every macro (they are C# with full access to the model and files). Applies at once.");
            AddCheck(page, "approvals.autoApprove", "Approve automatically: connection plug-ins, office catalog entries, saved tools and lesson candidates", _config.Approvals.AutoApprove,
                "On (default): what the AI saves is approved at once. The approval is still recorded (\"auto\", pinned to the exact content), a changed content is approved again, and Revoke on a tab stops it: a revoked plug-in or saved tool until you approve it again (also after it changes), a revoked catalog entry until its content changes. This includes code that runs inside Tekla, scripts, and entries someone else put in a shared office folder. Off: each one waits for you on its tab. connectionPlugins.autoApprove, officeCatalog.autoApprove, savedTools.autoApprove and memory.autoApprove in config.json override this for one area.");
        }

        /// <summary>
        /// Output tab: network shares, picture handling, and where and when connections are saved.
        /// </summary>
        private void BuildOutputTab()
        {
            FlowLayoutPanel page = Page("Output and projects");
            AddList(page, "output.allowedShares", "Network shares the output tools may write to (one per line)", _config.Output.AllowedShares,
                "E.g. \\\\fileserver\\projects. Empty = network paths are refused: writing to a share sends your Windows credentials to that computer.");
            AddCheck(page, "output.allowAnyUncPath", "Allow ANY network path", _config.Output.AllowAnyUncPath, "Prefer listing the shares above.");
            AddCheck(page, "output.images", "Send pictures in tool results", _config.Output.Images,
                "Sketches and previews as images next to the JSON. Turn off for a client or model that cannot read images: results then link each picture instead.");
            AddText(page, "output.folder", "Also save pictures that are not sent to", _config.Output.Folder,
                "A local folder; empty = not saved. Used when pictures are not sent in a result.", true, false);
            AddCombo(page, "connections.location", "Keep saved connections and project standards", new[] { "server", "model" },
                Canonical(_config.Connections.Location, new[] { "server", "model" }, "server"),
                "server: in the projects folder below, one subfolder per model. model: in a TeklaMcpServer folder inside the model folder (travels with the model).");
            AddText(page, "connections.projectsFolder", "Projects folder", _config.Connections.ProjectsFolder,
                "Leave empty for " + ServerPaths.Projects + ".", true, false);
            AddCombo(page, "connections.repeatSave", "When the same connection is built again and again", new[] { "ask", "auto", "off" },
                Canonical(_config.Connections.RepeatSave, new[] { "ask", "auto", "off" }, ConnectionReuseSettings.Default.RepeatSave),
                "Same builder or component, profiles and numbers. ask: ask once whether to save it. auto: save it under a made-up name and say so. off: neither, and a builder's answer no longer names matching saved connections.");
            // A missing repeatSaveAfter is shown as 2; left untouched, it stays out of the changes
            // and the file keeps no value.
            AddNumber(page, "connections.repeatSaveAfter", "Identical builds left alone before that", _config.Connections.RepeatSaveAfter.GetValueOrDefault(2), 1d, 1000d, 0,
                "2 means the third identical build asks or saves.");
            AddCombo(page, "connections.repeatSaveScope", "auto saves it in", new[] { "project", "office" },
                Canonical(_config.Connections.RepeatSaveScope, new[] { "project", "office" }, ConnectionReuseSettings.Default.RepeatSaveScope),
                "project: this model's library. office: the office library, when sharing is on; without one it goes to the project.");
            // A missing pictures setting is shown as ConnectionReuseSettings.Default.Pictures and
            // is written only if the user changes it.
            AddCheck(page, "connections.pictures", "Draw a sketch of each saved connection",
                _config.Connections.Pictures ?? ConnectionReuseSettings.Default.Pictures,
                "Drawn when a connection is saved or applied, and shown on the Saved connections tab. A sketch costs one extra dry run, once per connection.");
        }

        /// <summary>
        /// Sharing tab. The folder row is built by hand instead of through AddText because it
        /// carries a Check button and its own status line; it still registers a Field below.
        /// </summary>
        private void BuildSharingTab()
        {
            FlowLayoutPanel page = Page("Sharing");
            page.Controls.Add(Help("Servers on different PCs share by reading and writing files in ONE folder on the office network (no server listens on the network). Only the owner of an entry changes it. Empty folder = sharing off. Running servers use these settings after they restart; this window follows the file at once. TEKLA_MCP_SHARING_FOLDER, TEKLA_MCP_SHARING_DISPLAY_NAME, TEKLA_MCP_SHARING_PROJECTS, TEKLA_MCP_SHARING_MIRROR_SECONDS, TEKLA_MCP_AUTO_APPROVE_OTHERS and TEKLA_MCP_TRUSTED_AUTHORS in a client's configuration override the file."));
            page.Controls.Add(Caption("Shared folder"));
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var folder = new TextBox { Text = _config.Sharing.Folder ?? string.Empty, Width = S(470) };
            var browse = new ThemedButton { Text = "Browse...", AutoSize = true, Margin = new Padding(S(6), 0, 0, 0) };
            browse.Click += (sender, args) => Browse(folder, true);
            var check = new ThemedButton { Text = "Check", AutoSize = true, Margin = new Padding(S(6), 0, 0, 0) };
            row.Controls.Add(folder);
            row.Controls.Add(browse);
            row.Controls.Add(check);
            page.Controls.Add(row);
            _sharingFolderLine.AutoSize = true;
            _sharingFolderLine.MaximumSize = new Size(S(680), 0);
            _sharingFolderLine.Margin = new Padding(S(2), S(2), 0, S(8));
            _sharingFolderLine.UseMnemonic = false;
            page.Controls.Add(_sharingFolderLine);
            // The original is the stored folder or an empty string, and the reader returns the
            // trimmed text, so clearing the box saves an empty string (sharing off).
            _fields.Add(new Field("sharing.folder", _config.Sharing.Folder ?? string.Empty, () => folder.Text.Trim()));
            // Typing only refreshes the hint without touching the disk (probe false); the Check
            // button runs the reachability probe.
            folder.TextChanged += (sender, args) => ShowSharingFolderCheck(folder.Text, false);
            check.Click += (sender, args) => ShowSharingFolderCheck(folder.Text, true);
            ShowSharingFolderCheck(folder.Text, false);

            AddText(page, "sharing.displayName", "Name others see next to your entries", _config.Sharing.DisplayName,
                "Empty: your Windows user name. Your account (DOMAIN\\user) is what ownership and trust are decided by; the name is only shown.", false, false);
            AddCheck(page, "sharing.projects", "Share each project's connections, standards, saved tools and plug-ins", _config.Sharing.Projects,
                "On (default): with sharing on, a model whose project has a number (Tekla's Project properties) or a TeklaMcpServer\\project-id.json keeps its project files in projects/<key> of the shared folder, so everybody who opens that project sees them. Off: they stay on this PC.");
            AddNumber(page, "sharing.mirrorSeconds", "Refresh the local copy every (seconds)", _config.Sharing.MirrorSeconds, 10d, 3600d, 0,
                "This PC keeps a copy of the shared folder (in its data folder, safe to delete) and reads it while the folder cannot be reached. 10 to 3600, default 120.");
            AddCheck(page, "approvals.autoApproveOthers", "Approve other people's connection plug-ins and saved tools automatically", _config.Approvals.AutoApproveOthers,
                "Off (default): code someone else wrote waits for you on the Shared tab, unless its author is listed below and the author check is verified. On: it is approved the moment it appears and runs on this PC (a plug-in inside Tekla Structures, a saved tool like obdedor_run_script). Turn it on only in an office whose people you trust fully. The office catalog (data, not code) follows approvals.autoApprove as before.");
            AddList(page, "approvals.trustedAuthors", "Trusted authors (one account per line, DOMAIN\\user)", _config.Approvals.TrustedAuthors,
                "Code by these accounts is approved automatically when the file on the share is owned by the same account (the author check says verified); otherwise it still waits. \"Trust Alex\" on the Shared tab adds a line here. In a workgroup write MACHINE\\user.");
        }

        /// <summary>
        /// Sets the folder status line. A validation problem is shown in red, and empty text or a
        /// non-probing call gets a grey hint. With probe true, a background reachability check runs
        /// and its result is posted back to the UI thread.
        /// </summary>
        private void ShowSharingFolderCheck(string text, bool probe)
        {
            string trimmed = text.Trim();
            // Save runs the same SharingProblem check and refuses to write while it fails.
            string problem = SharingProblem("sharing.folder", trimmed);
            if (problem != null)
            {
                _sharingFolderLine.ForeColor = Color.FromArgb(207, 34, 46);
                _sharingFolderLine.Text = problem + " It cannot be saved like this.";
                return;
            }
            _sharingFolderLine.ForeColor = SystemColors.GrayText;
            if (trimmed.Length == 0)
            {
                _sharingFolderLine.Text = "Empty: sharing is off. A path like \\\\server\\TeklaFirm\\BelveVio turns it on; the server creates the subfolders itself.";
                return;
            }
            if (!probe)
            {
                _sharingFolderLine.Text = "An absolute path every PC of the office reaches. Check looks whether it can be reached from this PC.";
                return;
            }
            _sharingFolderLine.Text = "Looking...";
            string expanded = ServerPaths.ExpandUser(trimmed);
            // FolderReach touches the file system, which can take a long time for a network path,
            // so it runs off the UI thread while the label says "Looking...".
            Task.Run(() => FolderReach(expanded)).ContinueWith(t =>
            {
                try
                {
                    // The continuation runs on a pool thread. It posts the update only while the
                    // form still has a window, and the catch covers the form closing between that
                    // test and BeginInvoke.
                    if (IsHandleCreated && !IsDisposed)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            // Reachability is read from the message text. FolderReach's
                            // unreachable results start with "Not", so any new message of that
                            // kind must keep the prefix to be shown in amber.
                            bool reachable = t.Status == TaskStatus.RanToCompletion && !t.Result.StartsWith("Not", StringComparison.Ordinal);
                            _sharingFolderLine.ForeColor = reachable ? SystemColors.GrayText : Color.FromArgb(150, 110, 0);
                            _sharingFolderLine.Text = t.Status == TaskStatus.RanToCompletion
                                ? t.Result
                                : "The check failed: " + t.Exception?.GetBaseException().Message;
                        }));
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Classifies a folder as existing, missing under an existing parent, or unreachable.
        /// Trailing separators are trimmed before the parent is taken, so \\server\share\data\
        /// checks \\server\share. Exceptions become a "Not reachable" message instead of
        /// propagating.
        /// </summary>
        private static string FolderReach(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                    return "Reachable: the folder exists.";
                string parent = Path.GetDirectoryName(folder.TrimEnd('\\', '/'));
                return !string.IsNullOrEmpty(parent) && Directory.Exists(parent)
                    ? "The folder does not exist yet but the one above it does: the first server that shares creates it."
                    : "Not reachable from this PC (the folder and the one above it are missing).";
            }
            catch (Exception ex)
            {
                return "Not reachable from this PC: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the reason a sharing value cannot be saved, or null. Other keys, an empty folder
        /// and an empty author list all give null.
        /// </summary>
        internal static string SharingProblem(string key, object value)
        {
            if (key == "sharing.folder" && value is string folder && folder.Length > 0)
            {
                // Resolves a throwaway config that holds only this folder, with a lookup that
                // returns null for every name and an empty last argument, so the rules of
                // SharingSettings.Resolve decide. A null Folder in the result means the folder was
                // rejected.
                SharingSettings settings = SharingSettings.Resolve(
                    new TeklaMcpServerConfig { Sharing = { Folder = folder } }, _ => null, "");
                if (settings.Folder != null)
                    return null;
                return settings.Problem ?? "sharing.folder '" + folder + "' cannot be used.";
            }
            // Each account needs exactly one backslash with text on both sides and no whitespace.
            // OFFICE\jo passes; \jo, OFFICE\, A\B\C and OFFICE\j o each fail, and the first
            // failing line is named in the message.
            if (key == "approvals.trustedAuthors" && value is List<string> accounts)
            {
                foreach (string account in accounts)
                {
                    int slash = account.IndexOf('\\');
                    bool valid = slash > 0 && slash != account.Length - 1 && account.IndexOf('\\', slash + 1) < 0
                        && !account.Any(char.IsWhiteSpace);
                    if (!valid)
                        return "'" + account + "' is not an account. Write each trusted author as DOMAIN\\user (in a workgroup MACHINE\\user), one per line.";
                }
            }
            return null;
        }

        /// <summary>
        /// Joints tab: time budgets and size caps for joint search, apply and suggest. Every key on
        /// this tab is in IntegerKeys, so each is saved as an integer.
        /// </summary>
        private void BuildJointsTab()
        {
            FlowLayoutPanel page = Page("Joints at scale");
            page.Controls.Add(Help("A model can hold thousands of joints (one large model: 835 members, 1,309 joints). There is no cap on how many joints an apply builds: it builds until its time budget is spent and says how many are left, and the next call continues. The search and scan times below stop reading and say what they read. Raising a time holds Tekla longer (every other tool waits); calls longer than a client's timeout (often 60 s) need a client that allows long calls. The member counts are safety maxima far above a real model."));
            AddNumber(page, "connections.applySecondsPerCall", "Seconds one obdedor_apply_connection call works", _config.Connections.ApplySecondsPerCall, 1d, 3600d, 0,
                "Counted from the start of the call (the joint search is part of it). It stops between two joints, says built / skipped / left, and calling again continues; with commit=true each call commits its batch. Default 45 (under a 60 s client timeout); a client that allows long calls can take 600.");
            AddNumber(page, "connections.applySearchCacheMinutes", "Minutes an apply keeps its joint list for the next call", _config.Connections.ApplySearchCacheMinutes, 0d, 240d, 0,
                "A call that continues an apply (same arguments) reuses the joints the last call found instead of searching again (about 26 s of the 45 on a model of 835 members), and still checks each joint for a connection placed since. The members measured by a joint search are kept the same way, so a set too big for one call is measured over several (obdedor_find_joints and apply share them). A change committed in Tekla or another tool call that can change the model ends the reuse; without the model change watcher a list lives at most 10 min. Default 30; 0 = search (and measure) in every call.");
            AddNumber(page, "connections.applyLinkSeconds", "Seconds to read what already joins hand-made-joint pairs", _config.Connections.ApplyLinkSeconds, 1d, 600d, 0,
                "Per call of an apply of a hand-made joint (fromJoint); what was read is kept with the joint list, and the pairs past it wait for the next call (skipped as unchecked only when the list is not kept). Default 30.");
            AddNumber(page, "connections.findMaxMembers", "Members one joint search takes", _config.Connections.FindMaxMembers, 1d, 2e+06, 0,
                "obdedor_find_joints and apply with allJoints: a safety maximum (more members are refused); the measuring goes on over as many calls as it needs. Default 100000.");
            AddNumber(page, "connections.findListedJoints", "Joints one obdedor_find_joints page lists", _config.Connections.FindListedJoints, 1d, 5000d, 0,
                "The answer size without a limit: this many joints and half as many rows of each other list (ambiguous, unjoined, plate joints, ignored); offset pages through the rest (the measurements are kept, so a page is a slice of one fixed list). Default 100.");
            AddNumber(page, "connections.findMeasureSeconds", "Seconds to measure the members of a joint search", _config.Connections.FindMeasureSeconds, 1d, 600d, 0,
                "Per call: the measurements are kept, and the next call with the same members continues them ('MEASURING: N of M members so far'). A model of 835 members is searched in about 26 s in all. Default 40 (under a 60 s client timeout).");
            AddNumber(page, "connections.findComponentSeconds", "Seconds to read the connections already on the joints", _config.Connections.FindComponentSeconds, 1d, 600d, 0,
                "Per call: joints not read yet say existingComponents null, and the next call reads the rest (the page asked for first). Default 15.");
            AddNumber(page, "connections.findThroughSeconds", "Seconds to look for joints made of plates", _config.Connections.FindThroughSeconds, 1d, 600d, 0,
                "Per call: the throughPlates search of obdedor_find_joints (gusseted braces, cleats) goes on in the next call; apply does not run it. Default 30 (12 cut a model of 835 members).");
            AddNumber(page, "connections.suggestMaxJoints", "Members measured around one part (obdedor_suggest_connection)", _config.Connections.SuggestMaxJoints, 1d, 2000d, 0,
                "A safety maximum: a part with more members arriving at it is cut here, and the answer says so. Default 200.");
            AddNumber(page, "connections.suggestSeconds", "Seconds to measure the members around one part", _config.Connections.SuggestSeconds, 1d, 600d, 0,
                "obdedor_suggest_connection stops measuring after this and says how many it measured. Default 30.");
            page.Controls.Add(Help("The design learn scan's joint caps (joints read in full, members measured, detail parts) are on the Memory and learning tab."));
        }

        /// <summary>
        /// Views and history tab: work-area growth, the activity history, and how and when this
        /// window opens.
        /// </summary>
        private void BuildViewsTab()
        {
            FlowLayoutPanel page = Page("Views and history");
            // Any stored value other than "off" (ignoring case and spaces) is shown as grow. The
            // Field keeps this normalised text, so a stored value such as "Grow" is not rewritten
            // unless the checkbox changes.
            string autoFit = string.Equals(_config.Views.AutoFitWorkArea?.Trim(), "off", StringComparison.OrdinalIgnoreCase) ? "off" : "grow";
            var check = new CheckBox
            {
                Text = "Grow the open views' work areas after the server builds or moves parts",
                Checked = autoFit == "grow",
                AutoSize = true,
                Margin = new Padding(0, S(10), 0, 0)
            };
            page.Controls.Add(check);
            page.Controls.Add(Help("Tekla draws nothing outside a view's work area and never enlarges it by itself. Views are only grown, never shrunk."));
            _fields.Add(new Field("views.autoFitWorkArea", autoFit, () => check.Checked ? "grow" : "off"));
            // views.autoFitMargin is not in IntegerKeys, so it is compared and saved as a double
            // even with no decimals.
            AddNumber(page, "views.autoFitMargin", "Margin around the parts (mm)", _config.Views.AutoFitMargin, 1d, 100000d, 0, null);
            AddCheck(page, "activity.enabled", "Keep the activity history (this window's list)", _config.Activity.Enabled,
                "Every tool call, in " + ServerPaths.Activity + ". Off: running servers do not show here either.");
            AddNumber(page, "activity.keepDays", "Keep history for (days)", _config.Activity.KeepDays, 1d, 3650d, 0,
                "Older files are deleted when a server starts.");
            AddCheck(page, "monitor.openOnServerStart", "Open this window when a server starts", _config.Monitor.OpenOnServerStart,
                "Only when it is not open already, and without taking the focus from the AI client. Claude Desktop starts its server when it opens; Claude Code with each session.");
            AddCombo(page, "monitor.openAt", "When to open it", MonitorStartup.OpenAtValues, MonitorStartup.ParseOpenAt(_config.Monitor.OpenAt),
                "firstCall: at the first tool call, so loading the server in Claude opens no window until the tools are used. start: as soon as a server starts. Default firstCall.");
            AddCheck(page, "monitor.shortcuts", "Keep a desktop and Start menu shortcut to this window", _config.Monitor.Shortcuts,
                "\"MibeTia MCP Monitor\", made the first time a server runs and pointed at the newest server after an update. A shortcut you delete stays deleted.");
            AddCheck(page, "monitor.restartableServers", "Let this window restart the servers", _config.Monitor.RestartableServers,
                "Each server runs behind a small relay process, so Restart servers (and Save here) can restart it while the AI client stays connected. Takes effect for servers started after the change.");
        }

        /// <summary>
        /// Creates a tab page holding a top-down, non-wrapping, scrolling panel and returns the
        /// panel; builders add controls to it in display order.
        /// </summary>
        private FlowLayoutPanel Page(string title)
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(S(14), S(8), S(14), S(8))
            };
            var tab = new TabPage(title);
            tab.Controls.Add(panel);
            _tabs.TabPages.Add(tab);
            return panel;
        }

        /// <summary>
        /// Grey help label that wraps at S(680); a colour replaces the grey, as for the red script
        /// warning.
        /// </summary>
        private Label Help(string text, Color? color = null)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(S(680), 0),
                ForeColor = color ?? SystemColors.GrayText,
                Margin = new Padding(S(2), 0, 0, S(8))
            };
        }

        private Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, S(10), 0, S(2))
            };
        }

        /// <summary>
        /// Adds a checkbox with optional help and records its key with the loaded bool; the reader
        /// returns Checked at save time.
        /// </summary>
        private CheckBox AddCheck(FlowLayoutPanel page, string key, string text, bool value, string help)
        {
            var box = new CheckBox { Text = text, Checked = value, AutoSize = true, Margin = new Padding(0, S(10), 0, 0) };
            page.Controls.Add(box);
            if (help != null)
                page.Controls.Add(Help(help));
            _fields.Add(new Field(key, value, () => box.Checked));
            return box;
        }

        /// <summary>
        /// Adds a caption, a text box and an optional Browse button; browseFolder wins when both
        /// flags are set. The Field keeps the value (or an empty string) as the original and reads
        /// the trimmed text, so a stored value with surrounding spaces counts as changed and is
        /// saved trimmed.
        /// </summary>
        private TextBox AddText(FlowLayoutPanel page, string key, string caption, string value, string help, bool browseFolder = false, bool browseFile = false)
        {
            page.Controls.Add(Caption(caption));
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            // The box is narrowed to make room for Browse when either flag is set.
            var box = new TextBox { Text = value ?? string.Empty, Width = S(browseFolder || browseFile ? 590 : 680) };
            row.Controls.Add(box);
            if (browseFolder || browseFile)
            {
                var browse = new ThemedButton { Text = "Browse...", AutoSize = true, Margin = new Padding(S(6), 0, 0, 0) };
                browse.Click += (sender, args) => Browse(box, browseFolder);
                row.Controls.Add(browse);
            }
            page.Controls.Add(row);
            page.Controls.Add(Help(help));
            _fields.Add(new Field(key, value ?? string.Empty, () => box.Text.Trim()));
            return box;
        }

        /// <summary>
        /// Adds a numeric box. The stored value is clamped into min..max first, because
        /// NumericUpDown throws for a Value outside its range. The clamped number becomes the
        /// original: a stored 0 for a 1..500 key shows as 1 and is not rewritten unless edited.
        /// </summary>
        private NumericUpDown AddNumber(FlowLayoutPanel page, string key, string caption, double value, double min, double max, int decimals, string help)
        {
            page.Controls.Add(Caption(caption));
            double clamped = Math.Min(Math.Max(value, min), max);
            var box = new NumericUpDown
            {
                Minimum = (decimal)min,
                Maximum = (decimal)max,
                DecimalPlaces = decimals,
                Value = (decimal)clamped,
                Width = S(120),
                Increment = decimals > 0 ? 0.5m : 1m
            };
            page.Controls.Add(box);
            if (help != null)
                page.Controls.Add(Help(help));
            // Keys listed in IntegerKeys with no decimals are recorded as int, so Same compares
            // them as boxed ints and the file gets an integer. Any other key is a double, compared
            // within 1e-9.
            _fields.Add(decimals == 0 && IntegerKeys.Contains(key)
                ? new Field(key, (int)Math.Round(clamped), () => (int)box.Value)
                : new Field(key, clamped, () => (double)box.Value));
            return box;
        }

        /// <summary>
        /// Adds a drop-down list. Callers pass value through Canonical or a parser so that it
        /// matches one of the options; the reader returns the selected text.
        /// </summary>
        private void AddCombo(FlowLayoutPanel page, string key, string caption, string[] options, string value, string help)
        {
            page.Controls.Add(Caption(caption));
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(200) };
            box.Items.AddRange(options);
            // Setting SelectedItem to a value that is not in the list leaves nothing selected, and
            // the reader then returns null.
            box.SelectedItem = value;
            page.Controls.Add(box);
            page.Controls.Add(Help(help));
            _fields.Add(new Field(key, value, () => (string)box.SelectedItem));
        }

        /// <summary>
        /// Adds a multi-line box with one entry per line. The reader trims each line and drops
        /// blank ones, so "  OFFICE\jo  " followed by an empty line gives the single entry
        /// "OFFICE\jo". The original is a copy of the loaded list, compared entry by entry and in
        /// order.
        /// </summary>
        private void AddList(FlowLayoutPanel page, string key, string caption, List<string> value, string help)
        {
            page.Controls.Add(Caption(caption));
            var box = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                Width = S(680),
                Height = S(110),
                Text = string.Join(Environment.NewLine, value),
                Font = new Font("Consolas", 9f)
            };
            page.Controls.Add(box);
            page.Controls.Add(Help(help));
            _fields.Add(new Field(key, value.ToList(),
                () => box.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList()));
        }

        /// <summary>
        /// Fills the box from a picker. For folders it is a folder browser that starts at the
        /// current path when that path exists. Otherwise it is a save-file dialog for log files
        /// with no overwrite prompt, starting from the current file name. Cancelling leaves the box
        /// unchanged.
        /// </summary>
        private static void Browse(TextBox box, bool folder)
        {
            if (folder)
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = Directory.Exists(box.Text) ? box.Text : string.Empty })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        box.Text = dialog.SelectedPath;
                }
            }
            else
            {
                using (var dialog = new SaveFileDialog
                {
                    Filter = "Log file (*.log)|*.log|All files (*.*)|*.*",
                    OverwritePrompt = false,
                    FileName = Path.GetFileName(box.Text)
                })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        box.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Maps a stored string to the spelling used in options, ignoring case and surrounding
        /// spaces; anything else, null included, gives the fallback. Example: " Reads " with queue
        /// and reads gives "reads".
        /// </summary>
        private static string Canonical(string value, string[] options, string fallback)
        {
            return options.FirstOrDefault(o => string.Equals(o, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;
        }

        /// <summary>
        /// Lists tool groups with their summaries from ToolGroups; if that throws, a fixed list of
        /// names with empty summaries keeps the tab usable.
        /// </summary>
        private static IReadOnlyList<(string Name, string Summary)> GroupNames()
        {
            try
            {
                return ToolGroups.Names.Select(n => (n, ToolGroups.SummaryOf(n))).ToList();
            }
            catch (Exception)
            {
                return new[]
                {
                    "connection", "selection", "queries", "properties", "views", "visualization", "filters", "editing",
                    "grids", "details", "fabrication", "components", "macros", "drawings", "drawingedit", "api", "outputs"
                }.Select(n => (n, string.Empty)).ToList();
            }
        }

        /// <summary>
        /// Collects the changed keys, then runs its checks in order and returns without writing at
        /// the first refusal or No. The order is: bin folder exists, instance selector parses,
        /// sharing folder and authors are valid, folder is reachable, then confirmations for
        /// turning on auto-approval of others, scripts and debug mode. Only after all of these is
        /// the file written and the restart question asked.
        /// </summary>
        private void Save()
        {
            var changes = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (Field field in _fields)
            {
                object now = field.Read();
                if (!Same(field.Original, now))
                    changes[field.Key] = now;
            }
            // When nothing changed, the dialog closes as Cancel, so the caller sees no save.
            if (changes.Count == 0)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            // Only a changed, non-empty bin path that does not exist asks this question; any
            // answer but Yes keeps the form open.
            if (changes.TryGetValue("teklaBinPath", out object binPath)
                && binPath is string bin && bin.Length > 0 && !Directory.Exists(bin)
                && MessageBox.Show(this, "The folder " + bin + " does not exist. The server would ignore it and look for Tekla itself. Save anyway?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return;

            // A selector that does not parse is refused outright; one that parses but matches no
            // running Tekla is saved.
            if (changes.TryGetValue("teklaInstance", out object instanceValue) && instanceValue is string instance)
            {
                InstanceSelector.Parse(instance, out string problem);
                if (problem != null)
                {
                    MessageBox.Show(this, problem + "\r\n\r\nCorrect it (or leave it empty for auto) and save again.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
            }

            // Both sharing keys are validated only when they changed.
            foreach (string key in new[] { "sharing.folder", "approvals.trustedAuthors" })
            {
                if (changes.TryGetValue(key, out object value))
                {
                    string problem = SharingProblem(key, value);
                    if (problem != null)
                    {
                        MessageBox.Show(this, problem + "\r\n\r\nCorrect it and save again.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                }
            }

            // Reachability is asked only for a changed, non-empty folder, after the syntax check
            // above has passed.
            if (changes.TryGetValue("sharing.folder", out object folderValue)
                && folderValue is string folder && folder.Length > 0
                && !SharedFolderProbe.IsReachable(ServerPaths.ExpandUser(folder))
                && MessageBox.Show(this, "The folder " + folder + " cannot be reached from this PC now. Servers would use their copy of it (none yet) and refuse writes to it until it is back. Save anyway?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return;

            // changes holds only values that differ, so these prompts appear only when a switch is
            // turned on in this session. Button2 makes No the default for this prompt and the
            // debug-mode one.
            if (changes.TryGetValue("approvals.autoApproveOthers", out object others) && others is bool othersOn && othersOn
                && MessageBox.Show(this, "Approve other people's connection plug-ins and saved tools automatically?\r\n\r\nWhatever anyone with write access to the shared folder puts there is approved at once and runs on this PC (a plug-in inside Tekla Structures, a saved tool with your Windows rights). Turn this on only if you trust everyone who can write to that folder. Trusting single authors (Trusted authors) is safer.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            if (changes.TryGetValue("scripts.enabled", out object scripts) && scripts is bool scriptsOn && scriptsOn
                && MessageBox.Show(this, "Allow the AI model to run C# code on this computer with your Windows rights?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return;

            if (changes.TryGetValue("logging.debugMode", out object debug) && debug is bool debugOn && debugOn
                && MessageBox.Show(this, "Turn debug mode on?\r\n\r\nServers will write every tool call's FULL arguments and results to " + ServerPaths.Debug + ". Those files name your model's parts and can hold file paths and other project data, and they grow quickly (servers delete them after 7 days).\r\n\r\nTurn it on only while tracking down a problem, and look through the files before sending them to anyone.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                // Writes only the changed keys and returns the backup path, or null when no backup
                // was made. An exception here is reported by the catch below and the form stays
                // open.
                string backup = ConfigFileEditor.Save(_path, changes);
                string saved = string.Format("Saved {0} setting(s) to {1}.", changes.Count, _path)
                    + (backup == null ? string.Empty : "\r\nThe previous file is kept as " + backup + ".");
                // A restart is needed when servers are running and any changed key is outside
                // LiveKeys. Changing macros.allowed alone gives false; adding logging.level gives
                // true.
                bool needsRestart = _runningServers > 0 && changes.Keys.Any(k => !LiveKeys.Contains(k));
                // The restart is offered only when some servers can be restarted from here;
                // otherwise the message only tells the user how the servers pick up the settings.
                if (needsRestart && _restartableServers > 0)
                {
                    // Example: with 3 running and 2 restartable, the question names 2 servers and
                    // adds that 1 other cannot be restarted here.
                    string others2 = _restartableServers < _runningServers
                        ? string.Format("\r\n\r\n{0} other server(s) cannot be restarted from here; they take the settings when their AI client restarts them.", _runningServers - _restartableServers)
                        : string.Empty;
                    RestartRequested = MessageBox.Show(this,
                        saved + string.Format("\r\n\r\nThe {0} running server(s) still use the old settings. Restart them now?\r\n\r\n", _restartableServers)
                        + "The AI client stays connected and reads the tool list again; calls running now finish first (up to a minute)." + others2,
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                }
                else
                {
                    string note = needsRestart
                        ? string.Format("\r\n\r\n{0} running server(s) still use the old settings and cannot be restarted from here; they take the new ones when their AI client restarts them (Claude: Settings > Extensions, turn the extension off and on).", _runningServers)
                        : string.Empty;
                    MessageBox.Show(this, saved + note, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                // OK is set after the message box, so both the dialog result and RestartRequested
                // are final when ShowDialog returns.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The settings could not be saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Decides whether a Field changed. String lists are compared as ordinal sequences, so
        /// order and case count. Doubles are compared within 1e-9, so the round trip through the
        /// NumericUpDown's decimal does not show as a change. Everything else uses object.Equals,
        /// which compares boxed ints, bools and strings by value.
        /// </summary>
        private static bool Same(object a, object b)
        {
            if (a is List<string> left && b is List<string> right)
                return left.SequenceEqual(right, StringComparer.Ordinal);
            if (a is double x && b is double y)
                return Math.Abs(x - y) < 1e-09;
            return object.Equals(a, b);
        }

        /// <summary>
        /// Opens the file in Notepad, quoting the path so spaces survive; a missing file or a
        /// failure to start Notepad is reported in a message box instead.
        /// </summary>
        private void OpenInEditor()
        {
            if (!File.Exists(_path))
            {
                MessageBox.Show(this, _path + " does not exist yet; save once to create it.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + _path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open " + _path + ": " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Internal views of the form's state: the keys of all recorded Fields in build order, the
        /// target file, the hub status label and the number of tool-group items.
        /// </summary>
        internal IReadOnlyList<string> FieldKeys => _fields.Select(f => f.Key).ToList();

        internal string TargetFile => _path;

        internal Label HubLine => _hubLine;

        internal int GroupCount => _groups?.Items.Count ?? 0;

        /// <summary>
        /// Log level options; a stored level not in this list (ignoring case) is shown as Debug.
        /// </summary>
        private static readonly string[] LogLevels = { "Trace", "Debug", "Information", "Warning", "Error", "Critical", "None" };

        /// <summary>
        /// Numeric keys saved as integers; a numeric key not listed here is saved as a double.
        /// </summary>
        private static readonly HashSet<string> IntegerKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "activity.keepDays", "memory.briefingMaxChars", "memory.lessonMinRepeats", "learn.maxParts", "learn.timeBudgetSeconds",
            "learn.jointsPerGroup", "learn.jointsMax", "learn.maxMeasuredMembers", "learn.maxDetailParts",
            "connections.applySecondsPerCall", "connections.applySearchCacheMinutes", "connections.applyLinkSeconds",
            "connections.findMaxMembers", "connections.findListedJoints", "connections.findMeasureSeconds",
            "connections.findComponentSeconds", "connections.findThroughSeconds", "connections.suggestMaxJoints",
            "connections.suggestSeconds", "instances.idleMinutes", "instances.maxModelServers", "sharing.mirrorSeconds",
            "logging.retainDays"
        };

        /// <summary>
        /// Keys that take effect without a restart; a save that changes only these does not raise
        /// the restart question.
        /// </summary>
        private static readonly HashSet<string> LiveKeys = new HashSet<string>(StringComparer.Ordinal) { "macros.allowed" };

        /// <summary>
        /// One editable setting: the config key, the value shown at load after clamping or
        /// normalising, and a reader that Save calls for the current value.
        /// </summary>
        private sealed record Field(string Key, object Original, Func<object> Read);

        private sealed record GroupItem(string Name, string Summary)
        {
            /// <summary>
            /// The CheckedListBox displays this text: the name alone when there is no summary, as
            /// with the fallback list.
            /// </summary>
            public override string ToString() => string.IsNullOrEmpty(Summary) ? Name : Name + "  -  " + Summary;
        }
    }
}

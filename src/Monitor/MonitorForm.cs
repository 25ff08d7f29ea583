using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The monitor window: the activity of the servers, the Tekla instances, and one page for
    /// each panel (memory with design profiles and rules files, saved connections, saved tools, projects,
    /// change history, shared), with the settings, help, licence, updates and assistants windows on its menu.
    /// </summary>
    internal sealed partial class MonitorForm : Form
    {
        private readonly string _configFile;
        private readonly ActivityStore _activity;
        private readonly ListView _activityList = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
        private readonly ToolStripButton _problems = new ToolStripButton("Show problems") { CheckOnClick = true, ToolTipText = "Only the refused and failed calls" };
        private readonly TextBox _details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Bottom, Text = "Select a call to see its details." };
        private readonly ListView _servers = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Top, ShowItemToolTips = true, ContextMenuStrip = new ContextMenuStrip() };
        private readonly Label _updateBar = new Label { Dock = DockStyle.Top, Visible = false, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand, UseMnemonic = false };
        private readonly Timer _updates = new Timer { Interval = 4 * 60 * 60 * 1000 };
        private readonly StatusLine _status = new StatusLine { Dock = DockStyle.Bottom };
        private readonly Timer _refresh = new Timer { Interval = 2000 };
        private readonly TeklaInstancesPanel _instances = new TeklaInstancesPanel();
        private readonly MemoryPanel _memory;
        private readonly ProjectsPanel _projects;
        private readonly SavedConnectionsPanel _connections;
        private readonly SavedToolsPanel _tools;
        private readonly ChangeHistoryPanel _history;
        private InstanceSnapshot _snapshot;
        private List<HubStatus> _hubs = new List<HubStatus>();
        private bool _reading;
        private IReadOnlyList<ActivityRecord> _listed;
        private DateTime _answered = DateTime.UtcNow;

        public MonitorForm(string home, string logFile, string configFile)
        {
            _configFile = configFile;
            Text = MonitorApp.WindowTitle;
            Icon = MakeIcon();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(1100), S(720));

            _activity = new ActivityStore(ServerPaths.Activity, ServerPaths.Instances);
            foreach (string column in new[] { "Time", "Client", "Tool", "Outcome", "Ms", "Message" })
                _activityList.Columns.Add(column, S(column == "Message" ? 420 : 110));
            _problems.Click += (_, _) => { _listed = null; RefreshActivity(); };
            // A call's details as the errors-only log writes them, less its header (the time and process of the writing).
            _activityList.SelectedIndexChanged += (_, _) => _details.Text = _activityList.SelectedItems.Count > 0
                ? ErrorLogWriter.Format((ActivityRecord)_activityList.SelectedItems[0].Tag, null).Split(new[] { '\n' }, 2)[1] : "Select a call to see its details.";
            _details.Height = S(160);
            var activity = new Panel();
            activity.Controls.Add(_activityList);
            activity.Controls.Add(_details);
            var activityBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(6, 2, 6, 2), RenderMode = ToolStripRenderMode.System };
            activityBar.Items.Add(_problems);
            activity.Controls.Add(activityBar);

            // The running servers above the pages: one row a server, a hub's session with its servers underneath.
            foreach (string column in new[] { "Server", "Client", "Model", "Instance", "Now" })
                _servers.Columns.Add(column, S(column == "Model" || column == "Instance" ? 280 : 160));
            _servers.Height = S(130);
            _servers.SmallImageList = _instances.List.SmallImageList;
            _servers.ContextMenuStrip.Opening += (_, e) => e.Cancel = !ServerMenu(_servers.ContextMenuStrip);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            AddPage(tabs, "Activity", activity);
            AddPage(tabs, "Tekla instances", _instances);
            _memory = new MemoryPanel(configFile);
            TabPage memoryPage = AddPage(tabs, "Memory", _memory);
            _connections = new SavedConnectionsPanel(configFile);
            AddPage(tabs, "Saved connections", _connections);
            _tools = new SavedToolsPanel(configFile);
            TabPage toolsPage = AddPage(tabs, "Saved tools", _tools);
            _projects = new ProjectsPanel(configFile);
            AddPage(tabs, "Projects", _projects);
            _history = new ChangeHistoryPanel(configFile);
            AddPage(tabs, "Change history", _history);
            var shared = new SharedPanel(configFile);
            TabPage sharedPage = AddPage(tabs, "Shared", shared);

            // Every panel's status line goes to the window's status line.
            foreach (Action<Action<string>> subscribe in new Action<Action<string>>[]
            {
                h => _instances.StatusMessage += h, h => _memory.StatusMessage += h, h => _connections.StatusMessage += h,
                h => _projects.StatusMessage += h, h => _history.StatusMessage += h, h => shared.StatusMessage += h,
                h => _tools.StatusMessage += h,
            })
                subscribe(text => _status.SetParts(new[] { (text, StatusTone.Neutral) }));
            // What waits for the user shows in its tab's title; a shared saved tool is shown on the saved tools page.
            _memory.PendingCountChanged += count => ShowCount(memoryPage, "Memory", count);
            shared.WaitingCountChanged += count => ShowCount(sharedPage, "Shared", count);
            _tools.WaitingCountChanged += count => ShowCount(toolsPage, "Saved tools", count);
            shared.ShowRequested += waiting =>
            {
                if (waiting.Entry is SavedToolRow row && _tools.SelectRow(row.Key)) tabs.SelectedTab = toolsPage;
            };
            _memory.SettingsRequested += () => OpenSettings();
            _instances.VerifyRequested += VerifyInstances;
            _instances.BindRequested += Bind;

            var menu = new MenuStrip { Dock = DockStyle.Top };
            var settings = new ToolStripMenuItem("Settings");
            settings.DropDownItems.Add("Settings...", null, (_, _) => OpenSettings());
            settings.DropDownItems.Add("Get started...", null, (_, _) => SetupWindow.ShowFrom(this, configFile));
            settings.DropDownItems.Add("Connect assistants...", null, (_, _) => ConnectAssistantsWindow.ShowFrom(this));
            settings.DropDownItems.Add("Licence...", null, (_, _) => LicenceWindow.ShowFrom(this));
            menu.Items.Add(settings);
            var memoryMenu = new ToolStripMenuItem("Memory");
            var learn = memoryMenu.DropDownItems.Add("Learn a model's design...", null, (_, _) => _memory.StartLearn());
            memoryMenu.DropDownItems.Add("Learn a model's drawings...", null, (_, _) => new DrawingLearnFlow().Run(this));
            memoryMenu.DropDownItems.Add("Open the memory folder", null, (_, _) => _memory.OpenMemoryFolder());
            memoryMenu.DropDownOpening += (_, _) => learn.Enabled = _memory.LearnAvailable;
            menu.Items.Add(memoryMenu);
            var help = new ToolStripMenuItem("Help");
            help.DropDownItems.Add("Help...", null, (_, _) => HelpForm.Show(this));
            help.DropDownItems.Add("Updates...", null, (_, _) => UpdatesWindow.ShowFrom(this, configFile));
            menu.Items.Add(help);
            menu.Items.Add(new ToolStripMenuItem("Restart servers", null, (_, _) => RestartServers()) { Alignment = ToolStripItemAlignment.Right, ToolTipText = "Stop and start the running servers again behind their relays; the AI client stays connected" });
            _updateBar.Height = S(28);
            _updateBar.Padding = new Padding(S(8), 0, 0, 0);
            _updateBar.Click += (_, _) => UpdatesWindow.ShowFrom(this, configFile);

            Controls.Add(tabs);
            Controls.Add(_servers);
            Controls.Add(_updateBar);
            Controls.Add(menu);
            Controls.Add(_status);
            MainMenuStrip = menu;
            MonitorTheme.Apply(this);
            (_updateBar.BackColor, _updateBar.ForeColor) = (MonitorTheme.WarningTint, MonitorTheme.Warning);

            _refresh.Tick += (_, _) => RefreshAll();
            _updates.Tick += (_, _) => CheckUpdates(false);
            Shown += (_, _) =>
            {
                RefreshAll();
                _refresh.Start();
                _updates.Start();
                CheckUpdates(true);
                // The shared page reads only with a handle: made now, its tab counts before it is opened.
                _ = shared.Handle;
                // A few seconds after opening: an assistant that lost its entry, in the status line.
                Task.Delay(3000).ContinueWith(_ => ConnectAssistantsWindow.StartupNotice()).ContinueWith(notice => Later(() =>
                {
                    if (notice.Result != null) _status.SetParts(new[] { (notice.Result, StatusTone.Warning) });
                }));
            };
            FormClosed += (_, _) => { _refresh.Dispose(); _updates.Dispose(); };
        }

        private static int S(int pixels) => MonitorUi.S(pixels);

        private void OpenSettings()
        {
            List<InstanceView> servers = _activity.ReadInstances().Where(i => i.Alive).ToList();
            using (var form = new SettingsForm(_configFile, servers.Count, servers.Count(s => s.Status.RelayPid != null)))
                if (form.ShowDialog(this) == DialogResult.OK && form.RestartRequested)
                    RestartServers();
        }

        /// <summary>A server behind a relay is restarted by it; the others take the settings when their client restarts them.</summary>
        private void RestartServers()
        {
            List<InstanceView> restartable = _activity.ReadInstances().Where(s => s.Alive && s.Status.RelayPid != null).ToList();
            if (restartable.Count == 0) _status.SetParts(new[] { ("No server runs behind a relay: restart the servers from their AI client.", StatusTone.Neutral) });
            foreach (InstanceView server in restartable)
                Report(server.Status.RelayPid.Value, "restart the server " + server.Status.Pid.ToString(CultureInfo.InvariantCulture),
                    ServerRelay.RequestRestart(server.Status.RelayPid.Value, server.Status.Pid, out string error), error);
        }

        /// <summary>The scheduled update check (updates.check), off the window's thread, then the bar when an update waits.</summary>
        private void CheckUpdates(bool opened) =>
            Task.Run(() => { UpdatesWindow.RunDueCheck(opened); return UpdatesWindow.StartupNotice(); }).ContinueWith(notice => Later(() =>
            {
                _updateBar.Text = notice.Result;
                _updateBar.Visible = notice.Result != null;
            }));

        private void Later(Action action)
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
        }

        /// <summary>The activity, the servers the panels look at, and (off the window's thread) the Tekla instances.</summary>
        private void RefreshAll()
        {
            RefreshActivity();
            List<InstanceView> servers = _activity.ReadInstances();
            ShowServers(servers);
            _memory.RefreshIfChanged(servers);
            _projects.RefreshIfChanged(servers);
            _connections.RefreshIfChanged();
            _tools.RefreshIfChanged(servers);
            _history.RefreshIfChanged();
            if (_reading) return;
            _reading = true;
            Task.Run(() => (TeklaInstances.Read(), HubFiles.ReadAll(ServerPaths.Instances))).ContinueWith(read =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    _reading = false;
                    if (read.Status != TaskStatus.RanToCompletion) return;
                    (_snapshot, _hubs) = read.Result;
                    _instances.ShowSnapshot(_snapshot, _hubs);
                }));
            });
        }

        /// <summary>Asks every bindable instance which model it has open, with the host's bin folder from the settings.</summary>
        private void VerifyInstances()
        {
            if (_snapshot == null) return;
            InstanceSnapshot snapshot = _snapshot;
            string bin = TeklaInstallLocator.Resolve(EnvVars.Get("TEKLA_MCP_TEKLA_BIN_PATH"), TeklaMcpServerConfig.Load(_configFile).TeklaBinPath).Path;
            _instances.VerifyStarted();
            Task.Run(() => InstanceProbe.VerifyAll(snapshot.Instances, bin)).ContinueWith(done => BeginInvoke((Action)(() =>
            {
                _instances.ShowSnapshot(snapshot, _hubs);
                _instances.VerifyFinished(done.IsFaulted ? "Verify failed: " + done.Exception.GetBaseException().Message
                    : snapshot.Instances.Count(i => i.VerifiedModelName != null).ToString(CultureInfo.InvariantCulture) + " instance(s) verified.");
            })));
        }

        /// <summary>
        /// Binds a server to the instance chosen on the instances page: in a session that runs one server per model
        /// this makes that model's server current (a hub request); otherwise the only running server restarts
        /// behind its relay, bound by the selector the dialog gives.
        /// </summary>
        private void Bind(TeklaInstance instance)
        {
            if (_snapshot == null) return;
            if (_hubs.FirstOrDefault(h => h.ServerPerModel) is { } hub)
            {
                // The hub's actions for the instance: make current and start through the dialog, restart and stop its server.
                HubChild child = instance == null ? null : HubText.ChildOf(hub, instance);
                var actions = new ContextMenuStrip();
                HubAction(actions, "Make a model's server current...", HubText.MakeCurrentUnavailable(hub, _snapshot, HubControl.HubListens), () => HubDialog(true, hub, instance));
                HubAction(actions, "Start a server for a model...", HubText.StartUnavailable(hub, _snapshot, HubControl.HubListens), () => HubDialog(false, hub, instance));
                if (child != null)
                {
                    HubAction(actions, "Restart its server", HubText.ChildRestartUnavailable(hub, child, HubControl.HubListens, InstanceBindingRequest.RelayListens),
                        () => Request(hub.RelayPid, HubControl.ActionRestart, null, child.ChildPid));
                    HubAction(actions, "Stop its server", HubText.ChildStopUnavailable(hub, child, HubControl.HubListens), () => Request(hub.RelayPid, HubControl.ActionStop, null, child.ChildPid));
                }
                actions.Show(Cursor.Position);
                return;
            }

            List<InstanceView> servers = _activity.ReadInstances().Where(s => s.Alive).ToList();
            if (servers.Count != 1)
            {
                MessageBox.Show(this, servers.Count == 0 ? "No server runs." : "More than one server runs: bind each from its AI client.", Text);
                return;
            }
            if (InstanceText.BindUnavailable(servers[0], _snapshot, InstanceBindingRequest.RelayListens) is { } why)
            {
                MessageBox.Show(this, why, Text);
                return;
            }
            BindServer(servers[0], instance);
        }

        /// <summary>The bind dialog for a server; its choice restarts the server behind its relay.</summary>
        private void BindServer(InstanceView server, TeklaInstance instance)
        {
            using (var dialog = new BindInstanceDialog(server, _snapshot, instance))
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    int relay = server.Status.RelayPid.Value;
                    Report(relay, "restart the server bound to " + dialog.Selector, InstanceBindingRequest.Request(relay, dialog.Chosen, dialog.Selector, "monitor", "chosen in the monitor", out string error), error);
                }
        }

        /// <summary>
        /// The running servers: a row a server (green connected to Tekla, amber not yet, red Tekla runs but the connection
        /// failed, grey stopped), then each hub's session with its servers underneath; a hub's answer goes to the status bar.
        /// </summary>
        private void ShowServers(List<InstanceView> servers)
        {
            int Dot(InstanceView s) => !s.Alive ? 3 : s.Status.Connected == true ? 0 : s.Status.TeklaRunning && s.Status.Connected == false ? 2 : 1;
            string Debug(int pid) => servers.Any(s => s.Status.Pid == pid && s.Status.DebugMode) ? " [DEBUG]" : "";
            string selected = _servers.SelectedItems.Count > 0 ? _servers.SelectedItems[0].Text : null;
            _servers.BeginUpdate();
            _servers.Items.Clear();
            void Row(string name, int dot, string client, string model, string instance, string now, object tag, string tip) =>
                _servers.Items.Add(new ListViewItem(new[] { name, client ?? "", model ?? "", instance, now }, dot) { Tag = tag, ToolTipText = tip }).Selected = name == selected;
            foreach (InstanceView s in servers.Where(s => HubText.HubOf(s.Status, _hubs) == null))
                Row(s.Status.Pid.ToString(CultureInfo.InvariantCulture) + Debug(s.Status.Pid), Dot(s), s.Status.Client, s.Status.ModelName, InstanceText.Bound(s.Status, _snapshot),
                    !s.Alive ? "stopped" : s.Status.ConnectionProblem ?? s.Status.Calls.ToString(CultureInfo.InvariantCulture) + " call(s)", s, s.Status.ConnectionProblem);
            foreach (HubStatus hub in _hubs.Where(h => h.ServerPerModel))
            {
                InstanceView primary = servers.FirstOrDefault(s => s.Status.RelayPid == hub.RelayPid && s.Status.HubRole == "primary");
                int dot = primary == null ? 1 : Dot(primary);
                (string headline, string models) = HubText.ConnectedHeadline(HubText.RunningModels(hub));
                Row("session " + hub.RelayPid.ToString(CultureInfo.InvariantCulture), dot, hub.Client, dot == 0 ? headline : HubText.SessionModels(hub), HubText.SessionInstances(hub),
                    HubText.SessionNow(hub), hub, HubText.SessionNames(hub) + (models == null ? "" : "\n" + models));
                foreach (HubChild child in HubText.Ordered(hub))
                    Row("    " + child.ChildPid.ToString(CultureInfo.InvariantCulture) + Debug(child.ChildPid), HubText.Dot(child), HubText.RoleText(child), HubText.Title(child),
                        HubText.InstanceCell(child, _snapshot), HubText.Now(child), Tuple.Create(hub, child), child.ModelPath);
                if (hub.LastRequest is { Utc: { } at } last && at > _answered)
                {
                    _answered = at;
                    _status.SetParts(new[] { (HubText.LastRequestText(last), StatusTone.Neutral) });
                }
            }
            _servers.EndUpdate();
        }

        /// <summary>A server row's actions: bind a server; a session's Make current and Start; a model server's Make current, Restart and Stop.</summary>
        private bool ServerMenu(ContextMenuStrip menu)
        {
            menu.Items.Clear();
            object tag = _servers.SelectedItems.Count > 0 ? _servers.SelectedItems[0].Tag : null;
            if (tag is InstanceView server)
                HubAction(menu, "Bind to Tekla instance...", InstanceText.BindUnavailable(server, _snapshot, InstanceBindingRequest.RelayListens), () => BindServer(server, null));
            if (tag is HubStatus hub)
            {
                HubAction(menu, "Make current...", HubText.MakeCurrentUnavailable(hub, _snapshot, HubControl.HubListens), () => HubDialog(true, hub, null));
                HubAction(menu, "Start a server for model...", HubText.StartUnavailable(hub, _snapshot, HubControl.HubListens), () => HubDialog(false, hub, null));
            }
            if (tag is Tuple<HubStatus, HubChild> row)
            {
                (HubStatus owner, HubChild child) = row;
                HubAction(menu, "Make current", HubText.ChildMakeCurrentUnavailable(owner, child, HubControl.HubListens),
                    () => Request(owner.RelayPid, HubControl.ActionMakeCurrent, child.TeklaPid, child.ChildPid));
                HubAction(menu, "Restart server", HubText.ChildRestartUnavailable(owner, child, HubControl.HubListens, InstanceBindingRequest.RelayListens),
                    () => Request(owner.RelayPid, HubControl.ActionRestart, null, child.ChildPid));
                HubAction(menu, "Stop server", HubText.ChildStopUnavailable(owner, child, HubControl.HubListens), () => Request(owner.RelayPid, HubControl.ActionStop, null, child.ChildPid));
            }
            return menu.Items.Count > 0;
        }

        private static void HubAction(ContextMenuStrip menu, string text, string unavailable, Action run)
        {
            var item = menu.Items.Add(text, null, (_, _) => run());
            item.Enabled = unavailable == null;
            item.ToolTipText = unavailable;
        }

        private void HubDialog(bool makeCurrent, HubStatus hub, TeklaInstance instance)
        {
            using (var dialog = new HubServerDialog(makeCurrent, hub, hub.Client ?? "session", _snapshot, instance))
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Request(hub.RelayPid, makeCurrent ? HubControl.ActionMakeCurrent : HubControl.ActionStart, dialog.Chosen.Pid, null);
        }

        private void Request(int relay, string action, int? teklaPid, int? serverPid) =>
            Report(relay, action, HubFiles.Request(ServerPaths.Instances, relay, action, teklaPid, serverPid, out string error), error);

        private void Report(int relay, string what, bool asked, string error) =>
            _status.SetParts(new[] { (asked ? "Asked the relay " + relay.ToString(CultureInfo.InvariantCulture) + " to " + what + "." : "The relay was not asked: " + error, asked ? StatusTone.Neutral : StatusTone.Error) });

        private static TabPage AddPage(TabControl tabs, string title, Control content)
        {
            var page = new TabPage(title) { UseVisualStyleBackColor = true };
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            tabs.TabPages.Add(page);
            return page;
        }

        private static void ShowCount(TabPage page, string title, int count) =>
            page.Text = count > 0 ? title + " (" + count.ToString(CultureInfo.InvariantCulture) + ")" : title;

        /// <summary>Reads the activity logs again and lists the newest calls first.</summary>
        internal void RefreshActivity()
        {
            _activity.Refresh();
            var records = _activity.Records;
            // Listed again only when new calls came or the filter changed, so the selection and the status line stay.
            if (records == _listed) return;
            _listed = records;
            object selected = _activityList.SelectedItems.Count > 0 ? _activityList.SelectedItems[0].Tag : null;
            _activityList.BeginUpdate();
            _activityList.Items.Clear();
            for (int i = records.Count - 1; i >= 0 && _activityList.Items.Count < 500; i--)
            {
                ActivityRecord r = records[i];
                // Show problems: the refused and failed calls only.
                if (_problems.Checked && (r.Outcome == "ok" || r.Outcome == "cancelled")) continue;
                _activityList.Items.Add(new ListViewItem(new[]
                {
                    r.Started.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    r.Client ?? "", r.Tool, r.Outcome, r.Ms.ToString(CultureInfo.InvariantCulture), r.Message ?? "",
                }) { Tag = r }).Selected = r == selected;
            }
            _activityList.EndUpdate();
            _status.SetParts(new[] { (records.Count.ToString("N0", CultureInfo.InvariantCulture) + " calls", StatusTone.Neutral) });
        }

        internal int ActivityRows => _activityList.Items.Count;
    }
}

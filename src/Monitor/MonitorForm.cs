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
        private readonly ListView _activityList = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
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

            var tabs = new TabControl { Dock = DockStyle.Fill };
            AddPage(tabs, "Activity", _activityList);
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
            settings.DropDownItems.Add("Updates...", null, (_, _) => UpdatesWindow.ShowFrom(this, configFile));
            menu.Items.Add(settings);
            var memoryMenu = new ToolStripMenuItem("Memory");
            var learn = memoryMenu.DropDownItems.Add("Learn a model's design...", null, (_, _) => _memory.StartLearn());
            memoryMenu.DropDownItems.Add("Learn a model's drawings...", null, (_, _) => new DrawingLearnFlow().Run(this));
            memoryMenu.DropDownItems.Add("Open the memory folder", null, (_, _) => _memory.OpenMemoryFolder());
            memoryMenu.DropDownOpening += (_, _) => learn.Enabled = _memory.LearnAvailable;
            menu.Items.Add(memoryMenu);
            menu.Items.Add("Help", null, (_, _) => HelpForm.Show(this));

            Controls.Add(tabs);
            Controls.Add(menu);
            Controls.Add(_status);
            MainMenuStrip = menu;
            MonitorTheme.Apply(this);

            _refresh.Tick += (_, _) => RefreshAll();
            // The scheduled update check (updates.check) runs once as the window opens, off its thread.
            Shown += (_, _) => { RefreshAll(); _refresh.Start(); Task.Run(() => UpdatesWindow.RunDueCheck(opened: true)); };
            FormClosed += (_, _) => _refresh.Dispose();
        }

        private static int S(int pixels) => MonitorUi.S(pixels);

        private void OpenSettings()
        {
            List<InstanceView> servers = _activity.ReadInstances().Where(i => i.Alive).ToList();
            // A server behind a relay is restarted by it; the others take the settings when their client restarts them.
            List<InstanceView> restartable = servers.Where(s => s.Status.RelayPid != null).ToList();
            using (var form = new SettingsForm(_configFile, servers.Count, restartable.Count))
                if (form.ShowDialog(this) == DialogResult.OK && form.RestartRequested)
                    foreach (InstanceView server in restartable)
                        Report(server.Status.RelayPid.Value, "restart the server " + server.Status.Pid.ToString(CultureInfo.InvariantCulture),
                            ServerRelay.RequestRestart(server.Status.RelayPid.Value, server.Status.Pid, out string error), error);
        }

        /// <summary>The activity, the servers the panels look at, and (off the window's thread) the Tekla instances.</summary>
        private void RefreshAll()
        {
            RefreshActivity();
            List<InstanceView> servers = _activity.ReadInstances();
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
            using (var dialog = new BindInstanceDialog(servers[0], _snapshot, instance))
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    int relay = servers[0].Status.RelayPid.Value;
                    Report(relay, "restart the server bound to " + dialog.Selector, InstanceBindingRequest.Request(relay, dialog.Chosen, dialog.Selector, "monitor", "chosen in the monitor", out string error), error);
                }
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
            _activityList.BeginUpdate();
            _activityList.Items.Clear();
            for (int i = records.Count - 1; i >= 0 && _activityList.Items.Count < 500; i--)
            {
                ActivityRecord r = records[i];
                _activityList.Items.Add(new ListViewItem(new[]
                {
                    r.Started.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    r.Client ?? "", r.Tool, r.Outcome, r.Ms.ToString(CultureInfo.InvariantCulture), r.Message ?? "",
                }) { Tag = r });
            }
            _activityList.EndUpdate();
            _status.SetParts(new[] { (records.Count.ToString("N0", CultureInfo.InvariantCulture) + " calls", StatusTone.Neutral) });
        }

        internal int ActivityRows => _activityList.Items.Count;
    }
}

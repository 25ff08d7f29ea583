using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The monitor window: the activity of the servers, the Tekla instances, and one page for
    /// each panel (memory with design profiles and rules files, saved connections, projects,
    /// change history, shared), with the settings, help, licence, updates and assistants windows on its menu.
    /// </summary>
    internal sealed partial class MonitorForm : Form
    {
        private readonly string _configFile;
        private readonly ActivityStore _activity;
        private readonly ListView _activityList = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
        private readonly StatusLine _status = new StatusLine { Dock = DockStyle.Bottom };
        private readonly Timer _refresh = new Timer { Interval = 2000 };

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
            AddPage(tabs, "Tekla instances", new TeklaInstancesPanel());
            var memory = new MemoryPanel(configFile);
            AddPage(tabs, "Memory", memory);
            AddPage(tabs, "Saved connections", new SavedConnectionsPanel(configFile));
            AddPage(tabs, "Projects", new ProjectsPanel(configFile));
            AddPage(tabs, "Change history", new ChangeHistoryPanel(configFile));
            AddPage(tabs, "Shared", new SharedPanel(configFile));

            var menu = new MenuStrip { Dock = DockStyle.Top };
            var settings = new ToolStripMenuItem("Settings");
            settings.DropDownItems.Add("Settings...", null, (_, _) => { using (var form = new SettingsForm(configFile, 0)) form.ShowDialog(this); });
            settings.DropDownItems.Add("Get started...", null, (_, _) => SetupWindow.ShowFrom(this, configFile));
            settings.DropDownItems.Add("Connect assistants...", null, (_, _) => ConnectAssistantsWindow.ShowFrom(this));
            settings.DropDownItems.Add("Licence...", null, (_, _) => LicenceWindow.ShowFrom(this));
            settings.DropDownItems.Add("Updates...", null, (_, _) => UpdatesWindow.ShowFrom(this, configFile));
            menu.Items.Add(settings);
            menu.Items.Add("Help", null, (_, _) => HelpForm.Show(this));

            Controls.Add(tabs);
            Controls.Add(menu);
            Controls.Add(_status);
            MainMenuStrip = menu;
            MonitorTheme.Apply(this);

            _refresh.Tick += (_, _) => RefreshActivity();
            Shown += (_, _) => { RefreshActivity(); _refresh.Start(); };
            FormClosed += (_, _) => _refresh.Dispose();
        }

        private static int S(int pixels) => MonitorUi.S(pixels);

        private static void AddPage(TabControl tabs, string title, Control content)
        {
            var page = new TabPage(title) { UseVisualStyleBackColor = true };
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            tabs.TabPages.Add(page);
        }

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

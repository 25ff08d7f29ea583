/*
 * Hosts five memory views in a headerless tab control with a tab strip and an amber warning
 * banner. Four views share one MemoryCatalog built from the config file, while the rules view
 * reads the config file itself and keeps its own change check. RefreshIfChanged takes the current
 * instances, finds their scopes and a fingerprint, and reloads the catalog views only when that
 * fingerprint differs from the stored one. ForceRefresh clears the stored fingerprint so the next
 * pass always reloads. Each reload also rebuilds the banner, the lessons tab caption and the
 * pending count, and raises PendingCountChanged only when that count moves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Monitor
{
    // \\u00B6 Memory. Five tabs over one catalog, reloaded only when its fingerprint changes.
    internal sealed class MemoryPanel : UserControl
    {
        private readonly MemoryCatalog _catalog;
        private readonly MemoryNotesPanel _notes;
        private readonly MemoryLessonsPanel _lessons;
        private readonly DesignProfilesPanel _profiles;
        private readonly MemoryDecisionsPanel _answers;
        private readonly RulesFilesPanel _rules;
        /// <summary>
        /// Null until the first successful read, so the first RefreshIfChanged always reloads;
        /// ForceRefresh sets it back to null.
        /// </summary>
        private string _fingerprint;

        private readonly Label _banner = new Label();
        private readonly TabControl _tabs = new HeaderlessTabControl();
        private readonly TabPage _notesPage = new TabPage("Notes");
        private readonly TabPage _lessonsPage = new TabPage("Lessons to review");
        private readonly TabPage _profilesPage = new TabPage("Design profiles");
        private readonly TabPage _answersPage = new TabPage("Remembered answers");
        private readonly TabPage _rulesPage = new TabPage("Rules and skills");

        // Remembered from the last pass, so a forced refresh can run it again.
        private IReadOnlyList<InstanceView> _instances = Array.Empty<InstanceView>();
        /// <summary>
        /// -1 means no count has been taken yet, so the first Reload raises PendingCountChanged
        /// even when the count is 0; PendingCount reports it as 0 until then.
        /// </summary>
        private int _pending = -1;

        public MemoryPanel(string configFile)
        {
            _catalog = new MemoryCatalog(configFile);
            _notes = new MemoryNotesPanel(_catalog);
            _lessons = new MemoryLessonsPanel(_catalog);
            _profiles = new DesignProfilesPanel(_catalog);
            _answers = new MemoryDecisionsPanel(_catalog);
            _rules = new RulesFilesPanel(configFile);
            Dock = DockStyle.Fill;
            _banner.Dock = DockStyle.Top;
            _banner.AutoSize = false;
            // Off so an ampersand in a path or error message is shown as written rather than taken
            // as an access-key marker.
            _banner.UseMnemonic = false;
            // Only a starting height; UpdateBanner measures the real height once there is text.
            _banner.Height = S(40);
            _banner.Padding = new Padding(S(8), S(4), S(8), 0);
            _banner.ForeColor = AmberText;
            _banner.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            _banner.Visible = false;

            // This order fixes the positions ShowPage uses: 0 notes, 1 lessons, 2 profiles, 3
            // answers, 4 rules.
            var pages = new (TabPage Page, Control Panel)[]
            {
                (_notesPage, _notes),
                (_lessonsPage, _lessons),
                (_profilesPage, _profiles),
                (_answersPage, _answers),
                (_rulesPage, _rules)
            };
            foreach (var (page, content) in pages)
            {
                page.Padding = new Padding(0, S(6), 0, 0);
                page.UseVisualStyleBackColor = true;
                page.Controls.Add(content);
                _tabs.Controls.Add(page);
            }

            _tabs.Dock = DockStyle.Fill;
            // Added first, so WinForms docks it last and the fill takes whatever space the banner
            // and strip leave.
            Controls.Add(_tabs);
            Controls.Add(new TabStrip(_tabs, true));
            Controls.Add(_banner);

            // An edit in any of these four views forces a reload, so every tab and the pending
            // count follow the edit at once.
            _notes.Changed += ForceRefresh;
            _lessons.Changed += ForceRefresh;
            _profiles.Changed += ForceRefresh;
            _answers.Changed += ForceRefresh;
            _profiles.SettingsRequested += () => SettingsRequested?.Invoke();
            _notes.StatusMessage += message => StatusMessage?.Invoke(message);
            _lessons.StatusMessage += message => StatusMessage?.Invoke(message);
            _profiles.StatusMessage += message => StatusMessage?.Invoke(message);
            _answers.StatusMessage += message => StatusMessage?.Invoke(message);
            _rules.StatusMessage += message => StatusMessage?.Invoke(message);
        }

        // \\u00B6 Raised when the number of closed-but-unreviewed lessons changes.
        public event Action<int> PendingCountChanged;
        public event Action<string> StatusMessage;
        public event Action SettingsRequested;

        public void StartLearn()
        {
            // Index 2 is the Design profiles page, by the order the pages were added.
            ShowPage(2);
            _profiles.StartLearn();
        }

        public bool LearnAvailable => _profiles.LearnAvailable;

        public int PendingCount => Math.Max(0, _pending);

        private static int S(int pixels) => MonitorUi.S(pixels);

        // Reloads the panels only when the catalog's fingerprint changed.
        public void RefreshIfChanged(IReadOnlyList<InstanceView> instances)
        {
            _instances = instances;
            // Outside the try, so a failure reading the catalog does not stop the rules view from
            // refreshing.
            _rules.RefreshIfChanged(instances);
            try
            {
                // The same scopes that are fingerprinted are handed to Reload, so the views show
                // exactly the state that was compared.
                var scopes = _catalog.Scopes(instances);
                string fingerprint = _catalog.Fingerprint(scopes);
                if (fingerprint == _fingerprint)
                {
                    return;
                }
                // Stored before Reload, so if Reload throws, the error is reported and the same
                // state is not retried until the fingerprint changes or ForceRefresh clears it.
                _fingerprint = fingerprint;
                Reload(scopes);
            }
            catch (Exception ex)
            {
                // Failures become a status line rather than an exception, and the views keep what
                // they last loaded.
                StatusMessage?.Invoke("Memory could not be read: " + ex.Message);
            }
        }

        // Used after an explicit action in the monitor, so the screen never lags the action.
        public void ForceRefresh()
        {
            // A null stored fingerprint never equals a computed one, so the comparison in
            // RefreshIfChanged fails and the reload runs.
            _fingerprint = null;
            _rules.ForceRefresh();
            RefreshIfChanged(_instances);
        }

        private void Reload(List<MemoryScopeItem> scopes)
        {
            _notes.Reload(scopes);
            int pending = _lessons.Reload();
            _profiles.Reload();
            // Answers get their own decision scopes from the stored instances, not the note scopes
            // passed in.
            _answers.Reload(_catalog.DecisionScopes(_instances));
            // Runs after the views reload, so the file problems it reads from notes and answers
            // reflect their current state.
            UpdateBanner();
            // For example, 3 pending gives "Lessons to review (3)", and 0 restores the plain
            // caption.
            _lessonsPage.Text = pending > 0
                ? string.Format("Lessons to review ({0})", pending)
                : "Lessons to review";
            // Listeners hear only real changes in the count.
            if (pending != _pending)
            {
                _pending = pending;
                PendingCountChanged?.Invoke(pending);
            }
        }

        private void UpdateBanner()
        {
            MemorySettings settings = _catalog.Settings;
            var lines = new List<string>();
            if (!settings.Enabled)
            {
                lines.Add("Memory is turned off (memory.enabled is false in " + _catalog.ConfigPath + ", or TEKLA_MCP_MEMORY=false): the assistant does not read or write notes. The files below can still be reviewed.");
            }
            string configError = _catalog.ConfigError;
            if (configError != null)
            {
                lines.Add(_catalog.ConfigPath + " could not be read (" + configError + "); the settings shown are the defaults.");
            }
            string notesProblem = _notes.FileProblem;
            if (notesProblem != null)
            {
                lines.Add(notesProblem);
            }
            string decisionsProblem = _answers.FileProblem;
            if (decisionsProblem != null)
            {
                lines.Add(decisionsProblem);
            }
            // With no lines the banner hides, but its text and height are still set.
            _banner.Visible = lines.Count > 0;
            _banner.Text = string.Join("\r\n", lines);

            // The banner is full width, so its height is measured from the text
            // rather than being a fixed size.
            int width = Math.Max(S(300), (Width > 0 ? Width : S(1100)) - S(20));
            System.Drawing.Size measured = TextRenderer.MeasureText(_banner.Text, _banner.Font, new System.Drawing.Size(width, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // The extra ten scaled pixels cover the banner's top padding plus a small margin below
            // the last line.
            _banner.Height = measured.Height + S(10);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // A new width wraps the banner's text differently.
            if (_banner.Visible)
            {
                UpdateBanner();
            }
        }

        // \\u00B6 Selects a page by position.
        public void ShowPage(int index)
        {
            // An out-of-range index is ignored rather than thrown.
            if (index >= 0 && index < _tabs.TabCount)
            {
                _tabs.SelectedIndex = index;
            }
        }

        // \\u00B6 Opens the memory folder so the files can be read or edited by hand.
        public void OpenMemoryFolder()
        {
            try
            {
                // The folder is derived from the user notes file and created if absent, so
                // Explorer has a folder to open before any note exists.
                string folder = Path.GetDirectoryName(MemoryPaths.UserFile);
                Directory.CreateDirectory(folder);
                // Quoted so a path with spaces reaches Explorer as one argument.
                var info = new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true };
                Process.Start(info);
            }
            catch (Exception ex)
            {
                // Any failure is shown as a warning owned by the panel's form instead of
                // propagating to the caller.
                MessageBox.Show(FindForm(), "Could not open the memory folder: " + ex.Message, "Memory", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // \\u00B6 Test access to the panels.
        internal MemoryNotesPanel Notes { get { return _notes; } }
        internal MemoryLessonsPanel Lessons { get { return _lessons; } }
        internal DesignProfilesPanel Profiles { get { return _profiles; } }
        internal MemoryDecisionsPanel Answers { get { return _answers; } }
        internal RulesFilesPanel Rules { get { return _rules; } }
        internal Label Banner { get { return _banner; } }
        internal TabControl Pages { get { return _tabs; } }
        internal MemoryCatalog Catalog { get { return _catalog; } }

        /// <summary>
        /// Dark amber used for the banner's warning text.
        /// </summary>
        private static readonly System.Drawing.Color AmberText = System.Drawing.Color.FromArgb(166, 112, 0);
    }
}

/*
 * Shows what the office shared folder holds, or the local copy of it while the folder is offline,
 * and lets the user act on content other people wrote. SharedCatalog.Load produces a
 * SharedSnapshot on a worker task, and the result is passed back to the UI thread through
 * BeginInvoke. There ShowSnapshot rebuilds the status table, the people list and the waiting list,
 * and raises the count and message events. The _loading flag, guarded by _loadSync, lets only one
 * load run at a time, whether it was started by the five-second timer, a button or another action.
 * Sync now runs the SharedMirror copy step in the background and then reloads. Approve and Trust
 * each act on the single selected waiting item after a Yes/No question, and then reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The Shared tab: the people in the office folder, what each one has
    /// shared, and what is waiting for this PC. Everything lives in one folder
    /// chosen by the administrator (sharing.folder); no server listens on the
    /// network.
    ///
    /// While the folder cannot be reached the panel reads a copy kept on this
    /// PC (SharedMirror) and says so: folder, reachability and when the copy
    /// was refreshed are all shown at the top.
    ///
    /// Everything that executes code from the folder is one click away and
    /// asks first: a connection plug-in's Joint.cs runs inside Tekla
    /// Structures after approval, and an office catalog entry is added to
    /// models after approval.
    /// </summary>
    internal sealed class SharedPanel : UserControl
    {
        /// <summary>
        /// Grey is for captions and neutral values, amber for waiting items and warnings, red for
        /// problems and green for a healthy state.
        /// </summary>
        static readonly Color GreyText = Color.FromArgb(120, 120, 120);
        static readonly Color AmberText = Color.FromArgb(166, 112, 0);
        static readonly Color RedText = Color.FromArgb(207, 34, 46);
        static readonly Color GreenText = Color.FromArgb(30, 128, 50);

        /// <summary>
        /// Kept so the Trust action can build its question and record the author against the same
        /// config file that the catalog reads.
        /// </summary>
        readonly string _configFile;
        readonly SharedCatalog _catalog;
        /// <summary>
        /// The last snapshot shown. It stays null until the first successful load, and the sync
        /// completion reads it to decide whether Sync now may be enabled again.
        /// </summary>
        SharedSnapshot _snapshot;
        /// <summary>
        /// _loading is true while a background load is in flight, and _syncing while a copy runs.
        /// _splitSet records that the splitter has been placed once, so later loads leave a
        /// user-dragged splitter alone.
        /// </summary>
        bool _loading, _syncing, _splitSet;

        // The header: refresh, sync, and the count.
        readonly ToolStripButton _refresh = new ToolStripButton("Refresh")
        { ToolTipText = "Read the shared folder (or its copy while it is offline) again" };
        readonly ToolStripButton _sync = new ToolStripButton("Sync now")
        { ToolTipText = "Refresh this PC's copy of the shared folder now (the copy is what is read while the folder is offline)" };
        /// <summary>
        /// Right-aligned text that shows "reading...", the totals with the read time, or the load
        /// error.
        /// </summary>
        readonly ToolStripLabel _count = new ToolStripLabel();

        // The status area: labelled lines, two per row, so a problem cannot
        // be missed.
        readonly TableLayoutPanel _status = new TableLayoutPanel();

        // Shown instead of the split while sharing is off.
        readonly Label _offHelp = new Label();

        readonly SplitContainer _split = new SplitContainer();
        readonly Label _peopleCaption = new Label();
        readonly Label _waitingCaption = new Label();
        /// <summary>
        /// Both lists use the double-buffered subclass so that clearing and refilling them on every
        /// load does not flicker.
        /// </summary>
        readonly ListView _people = new Buffered();
        readonly ListView _waiting = new Buffered();
        /// <summary>
        /// Explains the selected waiting item: what its author check means and why it still waits.
        /// </summary>
        readonly Label _detail = new Label();
        readonly ThemedButton _approve = new ThemedButton { Text = "Approve...", AutoSize = true, Enabled = false };
        readonly ThemedButton _trust = new ThemedButton { Text = "Trust...", AutoSize = true, Enabled = false };
        readonly ThemedButton _show = new ThemedButton { Text = "Show in its tab", AutoSize = true, Enabled = false };

        // The timer ticks every five seconds; a full refresh runs every 20 s
        // while this tab is visible and every 60 s when it is in the
        // background.
        readonly Timer _timer = new Timer { Interval = 5000 };
        /// <summary>
        /// Makes the check-and-set of _loading atomic, because the worker task clears the flag from
        /// a pool thread in its failure paths.
        /// </summary>
        readonly object _loadSync = new object();
        /// <summary>
        /// Starts at MinValue, so the elapsed time is huge and the first timer tick loads if
        /// nothing has loaded yet.
        /// </summary>
        DateTime _loadedUtc = DateTime.MinValue;

        public SharedPanel(string configFile)
        {
            _configFile = configFile;
            _catalog = new SharedCatalog(configFile);

            // Follow the approval settings and watch the shared folder so the
            // tab notices changes to sharing.folder by itself.
            ApprovalPolicy.Follow(configFile);
            SharedFolderWatch.Ensure();

            Dock = DockStyle.Fill;
            BuildLayout();

            // Example: while the tab is visible and the last load was 18 s ago, the tick does
            // nothing; the tick at 23 s starts a load. Hidden, the same load waits until at least
            // 60 s have passed. No tick starts a load while one is running.
            _timer.Tick += delegate { if (!_loading && (DateTime.UtcNow - _loadedUtc).TotalSeconds >= (Visible ? 20 : 60)) RefreshAsync(); };
            _timer.Start();
        }

        /// <summary>
        /// Carries one-line texts for the owner to show: the first waiting item, sync outcomes and
        /// approve or trust results.
        /// </summary>
        public event Action<string> StatusMessage;
        // Fires whenever the loaded snapshot is fresh with how many items are
        // waiting. Zero clears it.
        public event Action<int> WaitingCountChanged;
        /// <summary>
        /// Raised with the selected item on a double-click or on Show in its tab, so the item can
        /// be opened where its content can be read.
        /// </summary>
        public event Action<SharedWaiting> ShowRequested;

        // Pixels at 100% DPI times the monitor's scale factor.
        static int S(int pixels)
        {
            return MonitorUi.S(pixels);
        }

        /// <summary>
        /// Read-only access to the controls and state for code in the same assembly.
        /// </summary>
        internal ListView People { get { return _people; } }
        internal ListView Waiting { get { return _waiting; } }
        internal TableLayoutPanel StatusTable { get { return _status; } }
        internal Label OffHelp { get { return _offHelp; } }
        internal SplitContainer Split { get { return _split; } }
        internal ThemedButton ApproveButton { get { return _approve; } }
        internal ThemedButton TrustButton { get { return _trust; } }
        internal ToolStripButton SyncButton { get { return _sync; } }
        internal SharedSnapshot Snapshot { get { return _snapshot; } }
        internal string DetailText { get { return _detail.Text; } }

        /// <summary>The value shown by the status line whose label is <paramref name="key"/>.</summary>
        internal string StatusLine(string key)
        {
            // Only value labels carry a Tag, which FillStatus sets to their caption, so caption
            // labels never match. For example, StatusLine("Reachable") returns "yes" or the
            // offline note, and an absent key gives an empty string.
            return _status.Controls.OfType<Label>()
                .Where(l => (l.Tag as string) == key)
                .Select(l => l.Text)
                .FirstOrDefault() ?? string.Empty;
        }

        internal SharedWaiting SelectedWaiting
        {
            get
            {
                // MultiSelect is off, so the count is zero or one. Anything else, including an
                // item whose Tag is not a SharedWaiting, yields null.
                if (_waiting.SelectedItems.Count != 1) return null;
                return _waiting.SelectedItems[0].Tag as SharedWaiting;
            }
        }

        /// <summary>
        /// Selects the first item whose Name matches, ignoring case, and returns true; returns
        /// false if no item matches. With MultiSelect off, the new selection replaces the old one.
        /// </summary>
        internal bool SelectWaiting(string name)
        {
            foreach (ListViewItem item in _waiting.Items)
            {
                SharedWaiting w = item.Tag as SharedWaiting;
                if (w != null && string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    item.Selected = true;
                    return true;
                }
            }
            return false;
        }

        void BuildLayout()
        {
            ToolStrip header = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System
            };
            _refresh.Click += delegate { RefreshAsync(); };
            _sync.Click += delegate { SyncNow(); };
            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;
            header.Items.Add(_refresh);
            header.Items.Add(_sync);
            header.Items.Add(_count);

            _status.Dock = DockStyle.Top;
            _status.AutoSize = true;
            _status.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _status.ColumnCount = 4;
            // The caption columns have a fixed scaled width, and the two value columns split the
            // remaining width evenly.
            _status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(110)));
            _status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(110)));
            _status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _status.Padding = new Padding(S(4), S(4), S(4), S(2));

            _offHelp.Dock = DockStyle.Fill;
            _offHelp.Padding = new Padding(S(8), S(10), S(8), 0);
            _offHelp.UseMnemonic = false;
            _offHelp.Visible = false;
            _offHelp.AutoSize = false;

            _split.Dock = DockStyle.Fill;
            _split.Orientation = Orientation.Horizontal;
            _split.SplitterWidth = S(6);

            ConfigureCaption(_peopleCaption);
            ConfigureCaption(_waitingCaption);

            // The arguments alternate header text and width at 100% DPI.
            Columns(_people,
                "Person", 150, "Account", 170, "Machines", 150, "Last seen", 190,
                "Plug-ins", 70, "Catalog", 65, "Saved tools", 85, "Connections", 85, "Standards", 75);
            // Columns from index 4 onward hold per-kind counts, so they are right-aligned like
            // numbers.
            for (int i = 4; i < _people.Columns.Count; i++)
                _people.Columns[i].TextAlign = HorizontalAlignment.Right;
            // Docking is processed from the last-added control backwards. The caption, added after
            // the list, therefore takes the top edge, and the list fills what remains.
            Panel top = new Panel { Dock = DockStyle.Fill };
            top.Controls.Add(_people);
            top.Controls.Add(_peopleCaption);
            _split.Panel1.Controls.Add(top);

            Columns(_waiting,
                "Kind", 150, "Name", 190, "Where", 180, "Rev", 45,
                "By", 170, "Author check", 95, "Trusted", 70);
            _waiting.SelectedIndexChanged += delegate { UpdateButtons(); };
            // Raises the same request as the Show in its tab button.
            _waiting.DoubleClick += delegate { var w = SelectedWaiting; if (w != null && ShowRequested != null) ShowRequested(w); };

            _detail.Dock = DockStyle.Top;
            _detail.AutoSize = false;
            _detail.Height = S(26);
            _detail.Padding = new Padding(S(4), S(4), S(4), 0);
            _detail.ForeColor = GreyText;
            _detail.UseMnemonic = false;

            _approve.Click += delegate { ApproveSelected(); };
            _trust.Click += delegate { TrustSelected(); };
            _show.Click += delegate { var w = SelectedWaiting; if (w != null && ShowRequested != null) ShowRequested(w); };
            // A fixed-height row of action buttons docked at the bottom of the lower pane.
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = S(40),
                WrapContents = false,
                Padding = new Padding(S(2), S(4), 0, 0)
            };
            row.Controls.AddRange(new Control[] { _approve, _trust, _show });
            Panel bottom = new Panel { Dock = DockStyle.Fill };
            // The same reverse docking order applies here: the caption takes the top, the button
            // row the bottom, the detail line sits under the caption, and the list fills the
            // middle.
            bottom.Controls.Add(_waiting);
            bottom.Controls.Add(_detail);
            bottom.Controls.Add(row);
            bottom.Controls.Add(_waitingCaption);
            _split.Panel2.Controls.Add(bottom);

            // Added fill-first, so the header takes the top edge, the status table sits below it,
            // and the split or the off-help fills the rest. ShowSnapshot shows only one of those
            // two.
            Controls.Add(_split);
            Controls.Add(_offHelp);
            Controls.Add(_status);
            Controls.Add(header);
        }

        static void ConfigureCaption(Label caption)
        {
            caption.Dock = DockStyle.Top;
            caption.AutoSize = false;
            caption.Height = S(24);
            caption.Padding = new Padding(S(4), S(5), 0, 0);
            caption.Font = new Font("Segoe UI Semibold", 9.5f);
            caption.UseMnemonic = false;
        }

        /// <summary>
        /// The widths array must hold text/width pairs. Each header text is cast to string and each
        /// width to int, then scaled for the current DPI.
        /// </summary>
        static void Columns(ListView list, params object[] widths)
        {
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HideSelection = false;
            list.MultiSelect = false;
            list.Dock = DockStyle.Fill;
            list.ShowItemToolTips = true;
            for (int i = 0; i < widths.Length; i += 2)
                list.Columns.Add((string)widths[i], S((int)widths[i + 1]));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The first load waits for the window handle, because the worker delivers its result
            // through BeginInvoke, which needs a handle.
            RefreshAsync();
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the ticks so that no refresh is started on a disposed control.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Read the folder on a background thread and fill the lists.</summary>
        public void RefreshAsync()
        {
            // Overlapping clicks and ticks start only one load. A later request simply returns
            // while one is running.
            lock (_loadSync)
            {
                if (_loading) return;
                _loading = true;
            }
            _count.Text = "reading...";
            System.Threading.Tasks.Task.Run(delegate
            {
                SharedSnapshot snapshot = null;
                string error = null;
                // A failed load is reduced to its message, which is shown in the count label
                // instead of the lists.
                try { snapshot = _catalog.Load(); }
                catch (Exception ex) { error = ex.Message; }
                try
                {
                    // If the panel was closed during the load, the result is dropped and the flag
                    // is cleared, so a new handle can still load.
                    if (!IsHandleCreated || IsDisposed) { lock (_loadSync) _loading = false; return; }
                    BeginInvoke(new Action(delegate
                    {
                        // The flag is cleared on the UI thread before the snapshot is shown, so
                        // anything that requests a refresh from here on is not silently skipped.
                        lock (_loadSync) _loading = false;
                        // Stamped on failure too, so a folder that fails to read is retried only
                        // after the full 20 s or 60 s interval.
                        _loadedUtc = DateTime.UtcNow;
                        if (snapshot != null) ShowSnapshot(snapshot);
                        else _count.Text = "Could not be read: " + error;
                    }));
                }
                catch (Exception) { lock (_loadSync) _loading = false; }
            });
        }

        /// <summary>Fill the lists synchronously.</summary>
        public void RefreshNow()
        {
            // Runs Load on the calling thread without touching _loading, and any exception from
            // Load reaches the caller.
            _loadedUtc = DateTime.UtcNow;
            ShowSnapshot(_catalog.Load());
        }

        void ShowSnapshot(SharedSnapshot snapshot)
        {
            _snapshot = snapshot;
            SharedStatus st = snapshot.Status;
            FillStatus(st, snapshot);
            // While sharing is off, the explanation replaces both lists and the waiting count is
            // reported as zero.
            _offHelp.Visible = !st.Enabled;
            _split.Visible = st.Enabled;
            // Stays disabled while a copy is still running, even if this load finished first.
            _sync.Enabled = st.Enabled && !_syncing;
            _refresh.Enabled = true;

            if (!st.Enabled)
            {
                _offHelp.Text =
                    "Sharing is off: nothing is read from or written to a shared folder, and every tab works on this PC only.\r\n\r\n" +
                    "To turn it on, put one folder on the office network (for example \\\\server\\TeklaFirm\\BelveVio) in " +
                    "Settings > Sharing > Shared folder (sharing.folder in config.json), then restart the servers. " +
                    "Every PC points at the same folder; no server listens on the network.";
                _offHelp.ForeColor = GreyText;
                _count.Text = "sharing is off";
                if (WaitingCountChanged != null) WaitingCountChanged(0);
                return;
            }

            // Placed once, and only when the pane is tall enough to lay out. Example: at 100% DPI
            // with a split height of 600, the distance is max(90, 240) = 240, giving the people
            // list about two fifths.
            if (!_splitSet && _split.Height > S(220))
            {
                _split.SplitterDistance = Math.Max(S(90), _split.Height * 2 / 5);
                _splitSet = true;
            }
            FillPeople(snapshot);
            FillWaiting(snapshot);
            // Example: 3 people, 2 waiting and 1 unreadable area give "3 person(s), 2 waiting for
            // you   read HH:mm:ss   (1 area(s) could not be read)", with the read time converted
            // to local time.
            _count.Text = string.Format("{0} person(s), {1} waiting for you   read {2:HH:mm:ss}",
                                        snapshot.People.Count, snapshot.Waiting.Count,
                                        snapshot.ReadUtc.ToLocalTime())
                          + (snapshot.Problems.Count == 0 ? string.Empty
                             : "   (" + snapshot.Problems.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " area(s) could not be read)");
            // The tooltip lists each unreadable area on its own line.
            if (snapshot.Problems.Count > 0)
                _count.ToolTipText = string.Join("\r\n", snapshot.Problems);
            // Raised on every successful load while sharing is on, including with zero, so a badge
            // tracking it can clear.
            if (WaitingCountChanged != null) WaitingCountChanged(snapshot.Waiting.Count);
            // Example: with 3 waiting items, the message is the first item's line followed by "
            // (and 2 more)".
            if (snapshot.Waiting.Count > 0 && StatusMessage != null)
                StatusMessage(snapshot.Waiting.Count == 1
                    ? snapshot.Waiting[0].Line
                    : snapshot.Waiting[0].Line + " (and " + (snapshot.Waiting.Count - 1) + " more)");
        }

        void FillStatus(SharedStatus s, SharedSnapshot snapshot)
        {
            _status.SuspendLayout();
            // The old labels are copied out before Clear and disposed afterwards, because Clear
            // only detaches them. The table is rebuilt from scratch on each load.
            Control[] old = _status.Controls.Cast<Control>().ToArray();
            _status.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            _status.RowStyles.Clear();
            _status.RowCount = 0;

            // Each entry is a caption, a value and a colour, where null means the default text
            // colour.
            var lines = new List<Tuple<string, string, Color?>>();
            lines.Add(Tuple.Create("Sharing", s.Enabled ? "on" : "off (sharing.folder is not set)",
                                   (Color?)(s.Enabled ? GreenText : GreyText)));
            if (s.Enabled)
            {
                lines.Add(Tuple.Create("Shared folder", s.Folder ?? string.Empty, (Color?)null));
                lines.Add(Tuple.Create("Reachable",
                    s.Reachable ? "yes" : (s.OfflineNote ?? "no"),
                    (Color?)(s.Reachable ? GreenText : AmberText)));
                // Shown in red only when there is no copy and the folder cannot be reached, which
                // means nothing can be read at all.
                lines.Add(Tuple.Create("Copy on this PC",
                    s.CopyUtc.HasValue
                        ? SharedWrite.Time(s.CopyUtc.Value) + string.Format(" (refreshed every {0} s while a server runs)", s.MirrorSeconds)
                        : "none yet",
                    s.CopyUtc.HasValue || s.Reachable ? (Color?)null : RedText));
            }
            // Shown whether sharing is on or off, naming the account, display name and machine of
            // the current user.
            lines.Add(Tuple.Create("You", SharingIdentity.Describe(s.YouAccount, s.YouName) + " on " + SharingIdentity.Current.Machine, (Color?)null));
            if (s.Enabled)
            {
                lines.Add(Tuple.Create("Projects",
                    s.Projects ? string.Format("shared ({0} in the shared folder)", snapshot.Projects.Count) : "not shared (sharing.projects is off)", (Color?)null));
                lines.Add(Tuple.Create("Others' code",
                    s.AutoApproveOthers ? "approved automatically (approvals.autoApproveOthers is on)" : "waits for you, unless its author is trusted and the author check is verified",
                    (Color?)(s.AutoApproveOthers ? AmberText : (Color?)null)));
                lines.Add(Tuple.Create("Trusted authors",
                    s.TrustedAuthors.Count == 0 ? "none" : string.Join(", ", s.TrustedAuthors), (Color?)null));
            }
            // Shown in both states whenever the snapshot reports a problem.
            if (!string.IsNullOrWhiteSpace(s.Problem))
                lines.Add(Tuple.Create("Problem", s.Problem, (Color?)RedText));

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // Lines are laid out two per row. Example: i = 3 goes to row 1, caption in column
                // 2 and value in column 3; i = 4 opens row 2 at column 0. A new auto-sized row is
                // added only when pair is 0.
                int row = i / 2;
                int pair = (i % 2) * 2;
                if (pair == 0)
                {
                    _status.RowCount++;
                    _status.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                }
                _status.Controls.Add(new Label
                {
                    Text = line.Item1,
                    AutoSize = true,
                    ForeColor = GreyText,
                    Margin = new Padding(0, S(1), S(6), S(1)),
                    UseMnemonic = false
                }, pair, row);
                // Its Tag lets StatusLine find the value by caption. The maximum width makes long
                // folder paths and notes wrap instead of widening the table.
                _status.Controls.Add(new Label
                {
                    Text = line.Item2,
                    AutoSize = true,
                    ForeColor = line.Item3 ?? SystemColors.ControlText,
                    Margin = new Padding(0, S(1), S(12), S(1)),
                    MaximumSize = new Size(S(520), 0),
                    UseMnemonic = false,
                    Tag = line.Item1
                }, pair + 1, row);
            }
            _status.ResumeLayout(true);
        }

        void FillPeople(SharedSnapshot snapshot)
        {
            _people.BeginUpdate();
            try
            {
                _people.Items.Clear();
                foreach (SharedPersonRow row in snapshot.People)
                {
                    // The row is kept in Tag, and the current user is marked with " (you)".
                    ListViewItem item = new ListViewItem(row.Name + (row.IsMe ? " (you)" : string.Empty))
                    {
                        Tag = row
                    };
                    item.SubItems.Add(row.Person.Account);
                    item.SubItems.Add(row.Machines);
                    item.SubItems.Add(row.LastSeen);
                    // Adds one cell per kind, in the order of SharedCatalog.Kinds. A zero count is
                    // left blank so the non-zero counts stand out.
                    foreach (string kind in SharedCatalog.Kinds)
                    {
                        int count = row.Count(kind);
                        item.SubItems.Add(count == 0 ? string.Empty : count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    item.ToolTipText = row.Name + " (" + row.Person.Account + ")"
                        + "\r\nMachines: " + row.Machines + "\r\nLast seen: " + row.LastSeen;
                    _people.Items.Add(item);
                }
            }
            finally { _people.EndUpdate(); }

            // Items with a blank owner account are counted and reported as shared items without an
            // owner.
            int orphans = snapshot.Items.Count(i => string.IsNullOrWhiteSpace(i.OwnerAccount));
            _peopleCaption.Text = string.Format("People ({0})", snapshot.People.Count)
                + (snapshot.Items.Count == 0 ? "   nothing is shared yet"
                   : string.Format("   {0} shared item(s)", snapshot.Items.Count))
                + (orphans > 0 ? string.Format(", {0} without an owner", orphans) : string.Empty);
        }

        void FillWaiting(SharedSnapshot snapshot)
        {
            // Keep the selection across the refresh.
            string keep = SelectedWaiting == null ? null : SelectedWaiting.Key;
            _waiting.BeginUpdate();
            try
            {
                _waiting.Items.Clear();
                foreach (SharedWaiting w in snapshot.Waiting)
                {
                    ListViewItem item = new ListViewItem(w.KindText) { Tag = w, ForeColor = AmberText };
                    item.SubItems.Add(w.Name);
                    item.SubItems.Add(w.Scope);
                    item.SubItems.Add(w.Revision == null ? string.Empty : w.Revision.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // The account is appended in parentheses only when it is known and differs
                    // from the name, ignoring case.
                    item.SubItems.Add(w.AuthorName + (w.AuthorAccount != null && !string.Equals(w.AuthorAccount, w.AuthorName, StringComparison.OrdinalIgnoreCase)
                        ? " (" + w.AuthorAccount + ")" : string.Empty));
                    item.SubItems.Add(w.AuthorCheck);
                    // Items that cannot be trusted are data, so their Trusted column shows "n/a
                    // (data)" instead of yes or no.
                    item.SubItems.Add(w.CanTrust ? (w.Trusted ? "yes" : "no") : "n/a (data)");
                    item.ToolTipText = w.Line;
                    _waiting.Items.Add(item);
                    if (w.Key == keep) item.Selected = true;
                }
            }
            finally { _waiting.EndUpdate(); }
            _waitingCaption.Text = snapshot.Waiting.Count == 0
                ? "Waiting for you: nothing"
                : string.Format("Waiting for you ({0}): content other people wrote, not approved on this PC yet", snapshot.Waiting.Count);
            // The selection may have been restored or lost during the rebuild, so the buttons and
            // the detail line are recomputed.
            UpdateButtons();
        }

        void UpdateButtons()
        {
            SharedWaiting w = SelectedWaiting;
            _approve.Enabled = w != null;
            _show.Enabled = w != null;
            // Trust is offered only for code whose author is not trusted yet and is not the
            // current user. The button text names the author for any code item, even when the
            // button stays disabled.
            bool trustable = w != null && w.CanTrust && !w.Trusted && !SharingIdentity.IsMe(w.AuthorAccount);
            _trust.Enabled = trustable;
            _trust.Text = w != null && w.CanTrust ? "Trust " + w.AuthorName + "..." : "Trust...";
            // A trusted author's item still listed here is explained as waiting because its author
            // check is not verified.
            _detail.Text = w == null
                ? "Select an item to approve it or to trust its author. Approve asks first; Show in its tab opens it where you can read its code."
                : "Author check: " + w.AuthorCheck + " (" + AuthorCheckWords(w.AuthorCheck) + ")."
                + (w.CanTrust
                    ? (w.Trusted ? " The author is trusted, but the check is not verified, so it waits." : " The author is not trusted.")
                    : " Data: Trust does not apply.");
        }

        /// <summary>
        /// Any value other than the two named ones, including null, gets the "could not say"
        /// wording.
        /// </summary>
        static string AuthorCheckWords(string check)
        {
            switch (check)
            {
                case "verified": return "the file on the share is owned by the author's account";
                case "unverified": return "the file on the share is owned by another account than the author named in it";
                default: return "the share could not say who owns the file";
            }
        }

        /// <summary>
        /// Refresh this PC's copy of the folder now, off the UI thread.
        /// </summary>
        public void SyncNow()
        {
            // Only the UI thread calls this, so the plain flag stops a second click from starting
            // a second copy.
            if (_syncing) return;
            _syncing = true;
            _sync.Enabled = false;
            _sync.Text = "Syncing...";
            // The continuation runs on a pool thread and returns to the UI thread through
            // BeginInvoke before touching any control.
            System.Threading.Tasks.Task.Run<string>(SyncCore)
                .ContinueWith(t =>
                {
                    try
                    {
                        if (!IsHandleCreated || IsDisposed) { _syncing = false; return; }
                        BeginInvoke(new Action(delegate
                        {
                            _syncing = false;
                            _sync.Text = "Sync now";
                            // The button is re-enabled unless the last snapshot says sharing is
                            // off. Before any snapshot exists, it is enabled.
                            _sync.Enabled = _snapshot == null || _snapshot.Status.Enabled;
                            // A faulted copy is reported with the innermost exception message;
                            // otherwise the text from SyncCore is shown.
                            StatusMessage?.Invoke(t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                                ? t.Result
                                : "Sync failed: " + t.Exception?.GetBaseException().Message);
                            // Reloads so the lists and the copy time reflect the refreshed copy.
                            RefreshAsync();
                        }));
                    }
                    catch (Exception) { _syncing = false; }
                });
        }

        /// <summary>
        /// The one copy step. The outcome is decided by SharedMirror only.
        /// </summary>
        internal static string SyncCore()
        {
            SharedMirrorResult result = SharedMirror.SyncNow(null);
            // The checks run in order: an error first, then reachability, then whether this call
            // actually ran, and only then the counts. The "sharing is off" error is matched by
            // exact text to get its own wording.
            if (result.Error != null)
                return result.Error == "sharing is off"
                    ? "Sharing is off: there is no shared folder to copy."
                    : "The copy could not be refreshed: " + result.Error;
            if (!result.Reachable)
                return "The shared folder cannot be reached; the copy stays as it was"
                    + (result.CopyUtc == null ? " (none yet)." : " (" + SharedWrite.Time(result.CopyUtc.Value) + ").");
            if (!result.Ran)
                return "Another refresh of the copy is running; try again in a moment.";
            return string.Format("The copy of the shared folder is up to date: {0} copied, {1} removed, {2} unchanged.",
                                 result.Copied, result.Removed, result.Unchanged);
        }

        void ApproveSelected()
        {
            SharedWaiting w = SelectedWaiting;
            if (w == null) return;
            Form owner = FindForm();
            // The author's name, with the account in parentheses when the account is known.
            string who = w.AuthorAccount == null ? w.AuthorName : w.AuthorName + " (" + w.AuthorAccount + ")";

            // The confirmation depends on the entry type: a saved tool gets its own dialog, a
            // connection plug-in gets a warning about code running inside Tekla Structures, and
            // anything else is treated as an office catalog entry. In the message boxes, the
            // default button is No, so pressing Enter does not approve.
            SavedToolRow saved = w.Entry as SavedToolRow;
            if (saved != null)
            {
                using (ApproveToolDialog dialog = new ApproveToolDialog(saved))
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            }
            else if (w.Entry is TeklaMcpServer.Services.ConnectionPlugins.PluginEntry)
            {
                if (MessageBox.Show(owner,
                        string.Format("Approve connection plug-in {0} revision {1} ({2})?\r\n\r\n", w.Name, w.Revision, w.Scope)
                        + string.Format("Written by {0}; author check {1}.\r\n\r\n", who, w.AuthorCheck)
                        + "Once installed, its Joint.cs runs INSIDE Tekla Structures whenever a joint's members or dialog values change. "
                        + "Approve only code you have read (Show in its tab > Code). Any later change needs a new approval.",
                        "Shared", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }
            else
            {
                if (MessageBox.Show(owner,
                        string.Format("Approve office catalog entry {0} revision {1}?\r\n\r\n", w.Name, w.Revision)
                        + string.Format("Written by {0}; author check {1}.\r\n\r\n", who, w.AuthorCheck)
                        + "It is then added to every model that lacks it, on this PC for your Windows user. "
                        + "Check the values first (Show in its tab). Any later change needs a new approval.",
                        "Shared", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            // Approve returns null on success or an error text to show. The lists are reloaded
            // either way, so an approved item leaves the waiting list.
            string error = SharedCatalog.Approve(w);
            if (error != null)
                MessageBox.Show(owner, error, "Shared", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                StatusMessage?.Invoke(string.Format("Approved {0} {1} revision {2}.", w.KindText.ToLowerInvariant(), w.Name, w.Revision));
            RefreshAsync();
        }

        void TrustSelected()
        {
            SharedWaiting w = SelectedWaiting;
            // Trust is recorded by account, so an item without an author account, or data that
            // cannot be trusted, is ignored.
            if (w == null || !w.CanTrust || w.AuthorAccount == null) return;
            if (MessageBox.Show(FindForm(),
                    TrustedAuthors.Question(w.AuthorName, w.AuthorAccount, w.AuthorCheck, _configFile),
                    "Shared", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // Returns null on success or an error text. Only a success is announced and followed
            // by a reload.
            string error = TrustedAuthors.Add(_configFile, w.AuthorAccount);
            if (error != null)
                MessageBox.Show(FindForm(), error, "Shared", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
            {
                StatusMessage?.Invoke("Trusted " + w.AuthorAccount + " (approvals.trustedAuthors).");
                RefreshAsync();
            }
        }

        /// <summary>ListView with double buffering so refreshes do not flicker.</summary>
        sealed class Buffered : ListView
        {
            public Buffered() { DoubleBuffered = true; }
        }
    }
}

/*
 * Lists each registered assistant with its detected state, lets the user connect, repair or
 * disconnect the selected one, and shows the outcome in writing. Detection and each action run on
 * a worker task and post back to the UI thread through BeginInvoke. A shared _busy flag stops work
 * from overlapping and drives which buttons are enabled. After every action, detection runs again
 * so the list matches the settings files on disk. A static StartupNotice gives a short hint when a
 * recorded connection has gone, and a nested dialog shows instructions for assistants outside the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TeklaMcpServer.Services.ClientRegistration;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Settings > Connect assistants.... The one place a user connects MibeTia to the AI
    /// assistants they use — and the one place an assistant is taken back off again.
    ///
    /// It asks the same questions for every assistant (is it installed, which file does it read
    /// its connections from, does MibeTia have an entry in that file), and the answer is
    /// in writing rather than a tick box.
    /// </summary>
    internal sealed class ConnectAssistantsWindow : Form
    {
        /// <summary>
        /// Shared title for this window and for the message boxes raised by both windows here.
        /// </summary>
        public const string WindowTitle = "MibeTia: Connect assistants";

        private readonly ListView _list;
        private readonly TextBox _details;
        private readonly Label _info;
        private readonly Label _result;
        private readonly Button _connect;
        private readonly Button _disconnect;
        private readonly Button _repair;
        private readonly Button _refresh;
        private readonly Button _other;

        /// <summary>
        /// Read once in the constructor and captured by every background task; a null ExePath keeps
        /// Connect and Repair disabled.
        /// </summary>
        private readonly RegistrationContext _context;
        /// <summary>
        /// True while a detection or an action is running; Detect and RunSelected return early
        /// while it is set, and UpdateButtons disables the actions.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Row i of the list shows _statuses[i]; Detect replaces the whole list, with an empty one
        /// if detection fails.
        /// </summary>
        private List<ClientStatus> _statuses = new List<ClientStatus>();
        /// <summary>
        /// Keeps the last action's message so it comes back after the follow-up Detect has shown
        /// "Looking for assistants...".
        /// </summary>
        private string _lastResult = string.Empty;

        public ConnectAssistantsWindow()
        {
            _context = RegistrationContext.FromEnvironment();

            Text = WindowTitle;
            Icon = MonitorForm.MakeIcon();
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            MinimizeBox = false;
            MaximizeBox = true;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = SystemColors.Control;
            // Every size goes through S, which defers to MonitorUi.S, so the numbers written here
            // are base pixel values.
            ClientSize = new Size(S(780), S(560));
            MinimumSize = new Size(S(600), S(460));

            // Wrap width for the two labels; a MaximumSize height of 0 lets AutoSize grow the
            // height while wrapping at this width.
            int use = S(740);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(S(14)),
            };
            // A one-column TableLayoutPanel fills rows in the order controls are added, so these
            // styles must match the Controls.Add order below.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // explanation
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55)); // list
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45)); // settings file and entry
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // buttons
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // last result
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // close

            _info = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(use, 0),
                Margin = new Padding(0, 0, 0, S(8)),
                Text =
                    "Connect MibeTia to the AI assistants you use. Connecting adds one entry " +
                    "to the assistant's own settings; Disconnect removes it again. Nothing else " +
                    "in those settings is touched.",
            };
            layout.Controls.Add(_info);

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                GridLines = false,
            };
            _list.Columns.Add("Assistant", S(210));
            _list.Columns.Add("State", S(150));
            _list.Columns.Add("Settings file", S(360));
            layout.Controls.Add(_list);

            _details = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, S(8), 0, 0),
                BackColor = SystemColors.Window,
            };
            layout.Controls.Add(_details);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, S(8), 0, 0),
            };
            _connect = MakeButton("Connect");
            _repair = MakeButton("Repair");
            _disconnect = MakeButton("Disconnect");
            _refresh = MakeButton("Refresh");
            _other = MakeButton("Another assistant...");
            buttons.Controls.AddRange(new Control[] { _connect, _repair, _disconnect, _refresh, _other });
            layout.Controls.Add(buttons);

            _result = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(use, 0),
                Margin = new Padding(0, S(8), 0, 0),
            };
            layout.Controls.Add(_result);

            FlowLayoutPanel close = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0, S(8), 0, 0),
            };
            Button closeButton = new Button
            {
                Text = "Close",
                AutoSize = true,
                DialogResult = DialogResult.Cancel,
                Padding = new Padding(S(8), S(2), S(8), S(2)),
            };
            close.Controls.Add(closeButton);
            layout.Controls.Add(close);

            Controls.Add(layout);
            CancelButton = closeButton;

            // Without an installed executable, Connect and Repair stay disabled, and this note
            // explains why.
            if (_context.ExePath == null)
            {
                _info.Text +=
                    "\r\n\r\nConnect is available once MibeTia is installed with its setup (it " +
                    "installs to " + InstallLocation.Folder(_context.LocalAppData) + "). Plugin " +
                    "packages connect themselves.";
            }

            // Connect and Repair both run connect: true; they differ only in the state that
            // enables each one.
            _list.SelectedIndexChanged += (_, _) => ShowSelected();
            _connect.Click += (_, _) => RunSelected(connect: true);
            _repair.Click += (_, _) => RunSelected(connect: true);
            _disconnect.Click += (_, _) => DisconnectClicked();
            _refresh.Click += (_, _) => Detect();
            _other.Click += (_, _) => OtherAssistantDialog.ShowFrom(this, _context);
            // Detection waits for Shown, so the handle exists before the background task posts
            // back with BeginInvoke.
            Shown += (_, _) => { Activate(); Detect(); };

            // With nothing selected yet, this disables the three actions until the first detection
            // fills the list.
            UpdateButtons();
        }

        /// <summary>
        /// Read-only views of the window's state for code in the same assembly.
        /// </summary>
        internal ListView List { get { return _list; } }
        internal string DetailsText { get { return _details.Text; } }
        internal string ResultText { get { return _result.Text; } }
        internal string InfoText { get { return _info.Text; } }
        internal bool CanConnect { get { return _connect.Enabled; } }
        internal bool CanRepair { get { return _repair.Enabled; } }
        internal bool CanDisconnect { get { return _disconnect.Enabled; } }
        internal bool Busy { get { return _busy; } }

        /// <summary>
        /// Used by both the list and the details box; any state not named here reads "Could not be
        /// read".
        /// </summary>
        internal static string StateWords(ClientState state)
        {
            switch (state)
            {
                case ClientState.NotFound: return "Not found on this PC";
                case ClientState.NotConnected: return "Not connected";
                case ClientState.Connected: return "Connected";
                case ClientState.NeedsRepair: return "Needs repair";
                default: return "Could not be read";
            }
        }

        /// <summary>Shows a fresh window as a dialog owned by the caller, centred on it and kept
        /// out of the taskbar.</summary>
        public static void ShowFrom(IWin32Window owner)
        {
            // Any exception while building or showing the window becomes an error box owned by the
            // caller and is not rethrown.
            try
            {
                using (ConnectAssistantsWindow window = new ConnectAssistantsWindow())
                {
                    window.StartPosition = FormStartPosition.CenterParent;
                    window.ShowInTaskbar = false;
                    window.ShowDialog(owner);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    owner, "The window could not be shown: " + ex.Message, WindowTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The hint to a user whose assistant has forgotten MibeTia: a quick check for a
        /// recorded connection that should be there and is not.
        /// </summary>
        internal static string StartupNotice()
        {
            try
            {
                // Only assistants with a stored registration record are detected, so an assistant
                // the user never connected can never appear in the notice.
                RegistrationContext context = RegistrationContext.FromEnvironment().QuickCheck();
                List<string> gone = ClientRegistry.All
                    .Where(c => RegistrationRecord.Get(context.DataHome, c.Name) != null)
                    .Select(c => ClientRegistrationService.Detect(c, context))
                    .Where(s => s.State == ClientState.NeedsRepair)
                    .Select(s => s.DisplayName)
                    .ToList();
                // Null means there is nothing to show, and any exception also returns null. Two
                // names give, for example, "A and B lost their MibeTia entry: ...".
                if (gone.Count == 0) { return null; }
                return string.Join(" and ", gone) + (gone.Count == 1 ? " lost its" : " lost their")
                    + " MibeTia entry: Settings > Connect assistants... > Repair";
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The list shows rows in ClientRegistry.All order, which is the order of _statuses.
        /// </summary>
        static List<ClientStatus> DetectAll(RegistrationContext context)
        {
            return ClientRegistry.All.Select(c => ClientRegistrationService.Detect(c, context)).ToList();
        }

        /// <summary>
        /// Connect and Disconnect both run with default options.
        /// </summary>
        static ClientActionResult Run(IClientRegistrar client, RegistrationContext context, bool connect)
        {
            return connect
                ? ClientRegistrationService.Connect(client, context, new ConnectOptions())
                : ClientRegistrationService.Disconnect(client, context, new DisconnectOptions());
        }

        static int S(int pixels) { return MonitorUi.S(pixels); }

        static Button MakeButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                Padding = new Padding(S(6), S(1), S(6), S(1)),
            };
        }

        /// <summary>
        /// Null unless exactly one row is selected and its index falls inside _statuses, which
        /// covers the moment the rows and the statuses are out of step.
        /// </summary>
        ClientStatus Selected
        {
            get
            {
                if (_list.SelectedIndices.Count != 1 || _list.SelectedIndices[0] >= _statuses.Count)
                {
                    return null;
                }
                return _statuses[_list.SelectedIndices[0]];
            }
        }

        void Detect()
        {
            // Ignored while busy. RunSelected clears busy before calling this, so its refresh is
            // not skipped.
            if (_busy) { return; }
            SetBusy(true, "Looking for assistants...");
            RegistrationContext context = _context;
            // The continuation runs on the thread pool. It drops the result if the window is gone,
            // and otherwise marshals to the UI thread before touching controls.
            Task.Run(() => DetectAll(context)).ContinueWith(t =>
            {
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    // A failed detection empties the list instead of leaving stale states, and the
                    // status line goes back to the last action's message.
                    _statuses = t.IsFaulted ? new List<ClientStatus>() : t.Result;
                    FillList();
                    SetBusy(false, _lastResult);
                }));
            });
        }

        void FillList()
        {
            // Keeps the selected row position, or 0 by default. If row 4 was selected and only 3
            // rows remain, Min selects row 2.
            int keep = _list.SelectedIndices.Count == 1 ? _list.SelectedIndices[0] : 0;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (ClientStatus status in _statuses)
            {
                ListViewItem item = new ListViewItem(status.DisplayName);
                item.SubItems.Add(StateWords(status.State));
                // The settings-file column stays blank for assistants that were not found.
                item.SubItems.Add(status.Found ? (status.EntryPath ?? string.Empty) : string.Empty);
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            if (_list.Items.Count > 0)
            {
                _list.Items[Math.Min(keep, _list.Items.Count - 1)].Selected = true;
            }
            // Called directly so the details and buttons reset even when the list is empty and no
            // selection event fires.
            ShowSelected();
        }

        void ShowSelected()
        {
            ClientStatus status = Selected;
            // Details run from summary, to where it was found, to the settings file and entry,
            // then old installs, problems and notes.
            List<string> rows = new List<string>();
            if (status != null)
            {
                rows.Add(status.DisplayName + ": " + StateWords(status.State));
                if (status.FoundBy != null) { rows.Add("Found by: " + status.FoundBy); }
                if (status.EntryPath != null) { rows.Add("Settings file: " + status.EntryPath); }
                if (status.EntryCommand != null) { rows.Add("The entry starts: " + status.EntryCommand); }
                rows.AddRange(status.OldInstalls.Select(o => "Old install: " + o));
                rows.AddRange(status.Problems.Select(p => "Problem: " + p));
                rows.AddRange(status.Notes);
            }
            // With no selection, the box is cleared.
            _details.Text = string.Join("\r\n", rows);
            UpdateButtons();
        }

        void UpdateButtons()
        {
            ClientStatus selected = Selected;
            // Every action needs a selection and no operation in flight. Connect and Repair also
            // need the installed executable, since the entry they write points at it; Disconnect
            // does not, so an entry can still be removed when MibeTia is not installed.
            bool any = !_busy && selected != null;
            bool installed = _context.ExePath != null;
            _connect.Enabled = any && installed && selected.State == ClientState.NotConnected;
            _repair.Enabled = any && installed && selected.State == ClientState.NeedsRepair;
            _disconnect.Enabled = any && (selected.State == ClientState.Connected ||
                selected.State == ClientState.NeedsRepair);
            // Refresh and Another assistant only need nothing in flight, not a selection.
            _refresh.Enabled = !_busy;
            _other.Enabled = !_busy;
        }

        /// <summary>
        /// Flag, cursor, status text and buttons change together here, so they cannot drift apart.
        /// </summary>
        void SetBusy(bool busy, string message)
        {
            _busy = busy;
            UseWaitCursor = busy;
            _result.Text = message;
            UpdateButtons();
        }

        /// <summary>Removing an assistant's connection changes its settings file, so the user
        /// is asked first.</summary>
        void DisconnectClicked()
        {
            ClientStatus status = Selected;
            if (status == null) { return; }
            // Button2 (No) is the default, so pressing Enter does not remove the entry.
            DialogResult answer = MessageBox.Show(
                this,
                "Remove the MibeTia entry from " + status.DisplayName + "?\r\n\r\n" +
                "Nothing else in its settings is changed.",
                WindowTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.Yes)
            {
                RunSelected(connect: false);
            }
        }

        void RunSelected(bool connect)
        {
            ClientStatus status = Selected;
            // The registrar is looked up by the status name; if the registry has no match, the
            // click does nothing.
            IClientRegistrar client = status == null ? null : ClientRegistry.Find(status.Name);
            if (status == null || client == null || _busy) { return; }
            SetBusy(true, (connect ? "Connecting " : "Disconnecting ") + status.DisplayName + "...");
            RegistrationContext context = _context;
            // The selected status is captured now, so later messages name the assistant that was
            // acted on even if the list changes meanwhile.
            Task.Run(() => Run(client, context, connect)).ContinueWith(t =>
            {
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    // A faulted task becomes a Refused result carrying the base exception's
                    // message, or "failed" if there is none.
                    ClientActionResult result = t.IsFaulted
                        ? ClientActionResult.Refused(
                            client.Name, connect ? "connect" : "disconnect",
                            t.Exception?.GetBaseException().Message ?? "failed")
                        : t.Result;
                    string message = result.Message;
                    // Problems are appended unless the only one repeats the message. With Message
                    // "X": Problems ["X"] adds nothing, while ["X","Y"] adds both lines.
                    if (result.Problems.Count > 0 &&
                        (result.Problems.Count != 1 || result.Problems[0] != result.Message))
                    {
                        message += "\r\n" + string.Join("\r\n", result.Problems);
                    }
                    // The restart hint appears only when the action succeeded and actually changed
                    // the file.
                    if (result.Ok && result.Changed)
                    {
                        message += "\r\nRestart " + status.DisplayName + " so it picks up the change.";
                    }
                    // Busy is cleared before Detect, whose guard would otherwise skip the refresh;
                    // Detect then shows this message again when it finishes.
                    _lastResult = message;
                    SetBusy(false, message);
                    Detect();
                }));
            });
        }

        /// <summary>
        /// Another assistant: the plain connection instructions, shown in a read-only box that
        /// can be copied to the clipboard.
        /// </summary>
        sealed class OtherAssistantDialog : Form
        {
            /// <summary>
            /// Holds the instructions text; BoxText reads it back.
            /// </summary>
            readonly TextBox _text;

            OtherAssistantDialog(RegistrationContext context)
            {
                Text = "MibeTia: Another assistant";
                Icon = MonitorForm.MakeIcon();
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                MinimizeBox = false;
                Font = new Font("Segoe UI", 9.5f);
                ClientSize = new Size(S(640), S(420));
                MinimumSize = new Size(S(420), S(300));

                TableLayoutPanel layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    Padding = new Padding(S(14)),
                };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                string body;
                // If describing the settings fails, the error goes into the box instead of
                // stopping the dialog from opening.
                try { body = OtherAssistant.Describe(context).Text; }
                catch (Exception ex) { body = "The settings could not be written: " + ex.Message; }
                _text = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Dock = DockStyle.Fill,
                    Font = new Font("Consolas", 9.5f),
                    Text = body.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    BackColor = SystemColors.Window,
                };
                // Puts the caret at the start with nothing selected.
                _text.Select(0, 0);
                layout.Controls.Add(_text);

                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.RightToLeft,
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    Margin = new Padding(0, S(8), 0, 0),
                };
                Button ok = new Button
                {
                    Text = "Close",
                    AutoSize = true,
                    DialogResult = DialogResult.Cancel,
                    Padding = new Padding(S(8), S(2), S(8), S(2)),
                };
                Button copy = new Button
                {
                    Text = "Copy",
                    AutoSize = true,
                    Padding = new Padding(S(8), S(2), S(8), S(2)),
                };
                // The button label reports whether the clipboard write worked; clipboard
                // exceptions are caught here.
                copy.Click += (_, _) =>
                {
                    try { Clipboard.SetText(_text.Text); copy.Text = "Copied"; }
                    catch (Exception) { copy.Text = "Copy failed"; }
                };
                // With RightToLeft flow, Close is added first and sits rightmost, and Copy sits to
                // its left.
                buttons.Controls.Add(ok);
                buttons.Controls.Add(copy);
                layout.Controls.Add(buttons);

                Controls.Add(layout);
                CancelButton = ok;
            }

            internal string BoxText { get { return _text.Text; } }

            /// <summary>
            /// Failures while building or showing the dialog become an error box owned by the
            /// caller.
            /// </summary>
            public static void ShowFrom(IWin32Window owner, RegistrationContext context)
            {
                try
                {
                    using (OtherAssistantDialog dialog = new OtherAssistantDialog(context))
                    {
                        dialog.ShowDialog(owner);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        owner, "The settings could not be shown: " + ex.Message, WindowTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}

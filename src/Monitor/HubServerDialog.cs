/*
 * A dialog that lists Tekla instances from a snapshot so the user can pick one, in one of two
 * modes chosen by the constructor. In start mode the pick gets an additional server. In
 * make-current mode the pick's server becomes the target for calls without teklaModel. The
 * constructor fills the list and preselects a row. UpdateChoice then sets the note text and
 * enables OK each time the selection changes. Confirm runs from OK or a double-click; in
 * make-current mode it first asks a Yes/No question, then stores the pick in Chosen and closes
 * with OK. The hub status passed in is the only hub data the dialog reads; it is never reloaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Starts another MCP server for a model, or makes one model's server current: the one that calls without
    /// teklaModel go to.
    /// </summary>
    internal sealed class HubServerDialog : Form
    {
        /// <summary>
        /// Hub state read at construction and later by IsCurrent, UpdateChoice and Confirm, so a
        /// change after the dialog opens does not show here.
        /// </summary>
        private readonly HubStatus _hub;
        /// <summary>
        /// Selects the mode for texts, candidate rows and the confirmation step.
        /// </summary>
        private readonly bool _makeCurrent;
        private readonly string _sessionName;

        private readonly ListView _list = new ListView();
        private readonly Label _note = new Label();
        private readonly ThemedButton _ok = new ThemedButton { AutoSize = true };

        public HubServerDialog(
            bool makeCurrent, HubStatus hub, string sessionName, InstanceSnapshot snapshot, TeklaInstance preselect)
        {
            _hub = hub;
            _makeCurrent = makeCurrent;
            _sessionName = sessionName;

            Text = makeCurrent ? "Make a model's server current" : "Start a server for a model";
            _ok.Text = makeCurrent ? "Make current..." : "Start server";
            Font = new Font("Segoe UI", 9F);
            // Automatic scaling is off; every size and padding passes through S instead.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(S(860), S(420));
            MinimumSize = new Size(S(600), S(340));
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;

            // In make-current mode a current child with a blank model is shown as "its primary
            // server (process N)". With no current child the text reads "no server yet".
            var intro = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = S(62),
                Padding = new Padding(S(10), S(8), S(10), 0),
                UseMnemonic = false,
                Text = makeCurrent
                    ? "Session " + hub.RelayPid.ToString(CultureInfo.InvariantCulture) + " (" + sessionName
                      + ") sends calls without teklaModel to " + (hub.Current != null
                          ? (string.IsNullOrWhiteSpace(hub.Current.Model)
                              ? "its primary server" : hub.Current.Model)
                            + " (process " + hub.Current.ChildPid.ToString(CultureInfo.InvariantCulture) + ")"
                          : "no server yet") + ".\r\nChoose the model they should go to from now on. The other servers keep"
                            + " running; a call that names its model (teklaModel) still reaches any of them."
                    : "Session " + hub.RelayPid.ToString(CultureInfo.InvariantCulture) + " (" + sessionName + ") runs "
                      + hub.Children.Count.ToString(CultureInfo.InvariantCulture)
                      + " server(s).\r\nChoose the Tekla Structures instance (model) to start another server for. It"
                      + " does not become the current one; the assistant reaches it with teklaModel."
            };

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;
            // The widths are scaled through S, and only the Process column is right-aligned.
            foreach (var column in new[]
            {
                ("Process", 75), ("Version", 135), ("Session", 110), ("Model", 165), ("State", 190),
                ("Server in this session", 135)
            })
                _list.Columns.Add(column.Item1, S(column.Item2),
                    column.Item1 == "Process" ? HorizontalAlignment.Right : HorizontalAlignment.Left);

            // Make-current mode lists only bindable instances, so greyed rows can appear only in
            // start mode.
            var candidates = makeCurrent
                ? snapshot.Instances.Where(instance => instance.Bindable).ToList()
                : HubText.StartCandidates(hub, snapshot);

            foreach (var instance in candidates)
            {
                // Null when the session runs no server for this instance.
                var child = HubText.ChildOf(hub, instance);
                // The instance travels in Tag, so Selected and Row can recover it from a row.
                var item = new ListViewItem(instance.Pid.Value.ToString(CultureInfo.InvariantCulture))
                {
                    Tag = instance
                };
                item.SubItems.Add(InstanceText.Version(instance));
                item.SubItems.Add(InstanceText.Session(instance));
                item.SubItems.Add(InstanceText.Model(instance));
                item.SubItems.Add(InstanceText.State(instance));
                // The last column reads "cannot be chosen" for unbindable rows, and "current" or
                // "process N" when a child exists. Without a child it reads "none: one is started"
                // in make-current mode and stays empty in start mode.
                item.SubItems.Add(
                    !instance.Bindable ? "cannot be chosen"
                    : child != null ? (child.Current ? "current" : "process " + child.ChildPid.ToString(CultureInfo.InvariantCulture))
                    : makeCurrent ? "none: one is started" : string.Empty);
                item.ToolTipText = instance.Describe()
                    + (instance.ModelPath != null ? "\nModel folder: " + instance.ModelPath : string.Empty)
                    + InstanceText.HostLines(instance);

                // Unbindable rows are checked first, so a row is either greyed or bold, never
                // both.
                if (!instance.Bindable)
                    item.ForeColor = GreyText;
                else if (child != null && child.Current)
                    item.Font = new Font(Font, FontStyle.Bold);

                _list.Items.Add(item);
            }

            // The preselected instance is found by PID and start time. Failing that, the first
            // bindable row that is not current is taken; if there is none, nothing is selected.
            var seed = preselect == null ? null : Row(preselect);
            if (seed == null)
                seed = _list.Items.Cast<ListViewItem>().FirstOrDefault(r =>
                    r.Tag is TeklaInstance i && i.Bindable && !IsCurrent(i));
            if (seed != null)
            {
                // This runs before the SelectedIndexChanged handler is attached, so it fires
                // nothing; the explicit UpdateChoice call below covers it.
                seed.Selected = true;
                seed.Focused = true;
            }
            _list.SelectedIndexChanged += (s, e) => UpdateChoice();
            // A double-click acts only when OK is enabled, just as a click on OK would.
            _list.DoubleClick += (s, e) => { if (_ok.Enabled) Confirm(); };

            _note.Dock = DockStyle.Bottom;
            _note.AutoSize = false;
            _note.Height = S(48);
            _note.Padding = new Padding(S(10), S(6), S(10), 0);
            _note.ForeColor = GreyText;
            _note.UseMnemonic = false;

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = S(46),
                Padding = new Padding(S(8))
            };
            // Cancel closes with DialogResult.Cancel and leaves Chosen null.
            var cancel = new ThemedButton { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            _ok.Click += (s, e) => Confirm();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(_ok);

            CancelButton = cancel;

            var listPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(S(10), S(4), S(10), 0)
            };
            listPanel.Controls.Add(_list);

            // Docked controls added later are laid out first. The intro takes the top, the buttons
            // the bottom and the note sits above them. The list panel, added first, fills what is
            // left.
            Controls.Add(listPanel);
            Controls.Add(_note);
            Controls.Add(buttons);
            Controls.Add(intro);
            MonitorTheme.Apply(this, false);

            // The note and OK state follow the seeded selection before the form shows, and are
            // computed again when the form loads.
            UpdateChoice();
            Load += (s, e) => UpdateChoice();
        }

        /// <summary>The instance to start or make current; null when cancelled.</summary>
        public TeklaInstance Chosen { get; private set; }

        /// <summary>
        /// Gives read-only access to the list, the OK state and the note to code in the same
        /// assembly.
        /// </summary>
        internal ListView List
        {
            get { return _list; }
        }

        internal bool CanOk
        {
            get { return _ok.Enabled; }
        }

        internal string NoteText
        {
            get { return _note.Text; }
        }

        /// <summary>
        /// Forwards to MonitorUi.S for every pixel size in this dialog.
        /// </summary>
        private static int S(int pixels)
        {
            return MonitorUi.S(pixels);
        }

        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);

        private TeklaInstance Selected
        {
            // Null when nothing is selected or when the row's Tag is not a TeklaInstance.
            get { return _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as TeklaInstance; }
        }

        /// <summary>
        /// True only when the hub has a child for this instance and that child is flagged current.
        /// </summary>
        private bool IsCurrent(TeklaInstance instance)
        {
            var child = HubText.ChildOf(_hub, instance);
            return child != null && child.Current;
        }

        /// <summary>
        /// Matching needs both PID and start time, so another process that later got the same PID
        /// does not match.
        /// </summary>
        private ListViewItem Row(TeklaInstance instance)
        {
            return _list.Items.Cast<ListViewItem>().FirstOrDefault(r =>
                r.Tag is TeklaInstance i && i.Pid == instance.Pid
                && InstanceSelector.SameStart(i.ProcessStartUtc, instance.ProcessStartUtc));
        }

        private void UpdateChoice()
        {
            var chosen = Selected;
            string text;
            bool ok = false;

            // The checks run in order, and OK becomes enabled only in the last two branches. For
            // example, in make-current mode, picking the current server's row shows "already" and
            // keeps OK disabled.
            if (chosen == null)
                text = _list.Items.Count == 0 ? "No instance can be chosen." : "Select an instance.";
            else if (!chosen.Bindable)
                text = "This instance cannot be chosen: " + InstanceText.State(chosen) + ".";
            else if (_makeCurrent && IsCurrent(chosen))
                text = "This is the current server already.";
            else if (_makeCurrent)
            {
                // The warning about ids and pending changes applies only when switching to an
                // existing child. Without a child the note says a server is started first.
                text = HubText.ChildOf(_hub, chosen) == null
                    ? "No server works in this model yet: one is started, then it becomes the current one (a few"
                      + " seconds)."
                    : "Object ids and GUIDs read from the current model do not apply in the other one, and changes"
                      + " not committed there stay pending there.";
                ok = true;
            }
            else
            {
                text = "A new server process starts for this model (a few seconds, then it shows under the session"
                       + " row). The current server does not change.";
                ok = true;
            }

            _note.Text = text;
            _ok.Enabled = ok;
        }

        private void Confirm()
        {
            var chosen = Selected;
            // Both Click and DoubleClick call this, so the checks are repeated here.
            if (chosen == null || !_ok.Enabled)
                return;

            if (_makeCurrent)
            {
                var now = _hub.Current;
                // An empty model text is shown as "unknown" in the question.
                string modelName = InstanceText.Model(chosen);
                if (string.IsNullOrEmpty(modelName))
                    modelName = "unknown";
                // The "Now" part names the current child's model, or "process N" when that model
                // is blank, or "none" when no child is current.
                var question =
                    "Make the server for Tekla Structures pid " + chosen.Pid.Value.ToString(CultureInfo.InvariantCulture)
                    + ", model " + modelName + ", the current one in session "
                    + _hub.RelayPid.ToString(CultureInfo.InvariantCulture) + " (" + _sessionName + ")?\r\n\r\n"
                    + "Now: " + (now == null ? "none"
                        : (string.IsNullOrWhiteSpace(now.Model) ? "process " + now.ChildPid.ToString(CultureInfo.InvariantCulture)
                           : now.Model))
                    + ".\r\nNew: " + chosen.Describe() + ".\r\n\r\n"
                    + "Calls that do not name a model (no teklaModel) go to the new current server from now on. The"
                    + " other servers keep running, and a call that names its model still reaches any of them. "
                    + (HubText.ChildOf(_hub, chosen) == null
                        ? "This model has no server yet; one is started.\r\n\r\n" : "\r\n\r\n")
                    + "Object ids and GUIDs read from the other model do not apply in this one, and changes not"
                    + " committed there stay pending there. Tell the assistant which model it now works in.";
                // No is the default button. Any answer other than Yes returns with the dialog
                // still open and Chosen unset.
                if (MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            // Chosen is set only here, together with DialogResult.OK.
            Chosen = chosen;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

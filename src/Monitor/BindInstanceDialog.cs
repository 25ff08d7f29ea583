/*
 * Builds a modal dialog that lists Tekla Structures processes from one snapshot and lets the user
 * pick one. The user also chooses whether the server's binding keeps that process id or its model
 * name. The constructor fills the list and preselects a row, then ends by calling UpdateChoice.
 * UpdateChoice sets the text and availability of the two radio buttons and then calls UpdateNote,
 * which decides the note and whether the bind button is enabled. Confirm relies on that enabled
 * state, asks a final question and closes with OK. Only then are Chosen and Selector set for the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Points a server at a chosen Tekla Structures process. The binding is kept
    /// either by process id or by model name.
    /// </summary>
    internal sealed class BindInstanceDialog : Form
    {
        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);

        /// <summary>
        /// Status is read through this view at each use (IsBound, UpdateNote, Confirm), so the
        /// checks see whatever status it holds at that moment.
        /// </summary>
        private readonly InstanceView _server;
        /// <summary>
        /// Fixed for the dialog's lifetime. It feeds both the rows and the same-model check in
        /// ModelSelector.
        /// </summary>
        private readonly InstanceSnapshot _snapshot;
        private readonly ListView _list = new ListView();
        private readonly RadioButton _byPid = new RadioButton();
        private readonly RadioButton _byModel = new RadioButton();
        private readonly Label _note = new Label();
        /// <summary>
        /// Its Enabled state is the one gate for binding: CanBind, the double-click handler and
        /// Confirm all read it, and only UpdateNote sets it.
        /// </summary>
        private readonly ThemedButton _ok = new ThemedButton { Text = "Bind...", AutoSize = true };

        public BindInstanceDialog(InstanceView server, InstanceSnapshot snapshot, TeklaInstance? preselect)
        {
            _server = server;
            _snapshot = snapshot;
            Text = "Bind a server to a Tekla Structures instance";
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.None;
            // AutoScaleMode is None, so every size here comes only from S.
            ClientSize = new Size(S(860), S(470));
            MinimumSize = new Size(S(600), S(380));
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;

            // UseMnemonic is off so that an ampersand in a client name shows as written instead of
            // becoming an access key.
            var header = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = S(62),
                Padding = new Padding(S(10), S(8), S(10), 0),
                UseMnemonic = false,
                Text = "Server " + server.Status.Pid + " (" + (server.Status.Client ?? "client not known yet") +
                       ") is bound to " + InstanceText.BoundDescription(server.Status, snapshot) + ".\r\n" +
                       "Choose the instance it should work in. It restarts behind its relay; the AI client stays connected.",
            };
            ListView list = _list;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HideSelection = false;
            list.MultiSelect = false;
            list.Dock = DockStyle.Fill;
            list.ShowItemToolTips = true;
            // Only the Process column is right-aligned. The untitled last column carries the
            // "bound now" or "cannot be chosen" flag.
            foreach ((string name, int width) in new[]
            {
                ("Process", 75), ("Version", 135), ("Session", 110),
                ("Model", 165), ("State", 210), ("", 120),
            })
                list.Columns.Add(name, S(width), name == "Process" ? HorizontalAlignment.Right : HorizontalAlignment.Left);

            // Instances that LaunchWizard.IsUsed accepts get no row. Each row keeps its
            // TeklaInstance in Tag, which Selected, Row and the default pick read back.
            foreach (var instance in snapshot.Instances.Where(i => !LaunchWizard.IsUsed(i.Pid)))
            {
                bool bound = IsBound(instance);
                // Pid!.Value assumes every listed instance has a pid; one without would throw
                // here.
                var row = new ListViewItem(instance.Pid!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
                {
                    Tag = instance,
                };
                row.SubItems.Add(InstanceText.Version(instance));
                row.SubItems.Add(InstanceText.Session(instance));
                row.SubItems.Add(InstanceText.Model(instance));
                row.SubItems.Add(InstanceText.State(instance));
                // "bound now" wins over "cannot be chosen"; a bindable instance that is not bound
                // gets an empty cell.
                row.SubItems.Add(bound ? "bound now" : instance.Bindable ? string.Empty : "cannot be chosen");
                row.ToolTipText = instance.Describe() +
                                  (instance.ModelPath != null ? "\nModel folder: " + instance.ModelPath : string.Empty)
                                  + InstanceText.HostLines(instance);
                // An instance that is both unbindable and bound is only greyed, not bolded.
                if (!instance.Bindable)
                    row.ForeColor = GreyText;
                else if (bound)
                    row.Font = new Font(Font, FontStyle.Bold);
                _list.Items.Add(row);
            }

            // Picks the preselected instance's row if it is listed, else the first bindable row
            // that is not bound now, else nothing. For example, if the preselected pid was
            // filtered out by IsUsed, Row returns null and the fallback applies.
            var selected = preselect != null ? Row(preselect) : null;
            selected ??= _list.Items.Cast<ListViewItem>().FirstOrDefault(r => r.Tag is TeklaInstance start
                                                                              && start.Bindable && !IsBound(start));
            if (selected != null)
            {
                selected.Selected = true;
                selected.Focused = true;
            }
            // Attached after the preselection, so setting Selected above fires nothing. The
            // explicit UpdateChoice call at the end of the constructor sets the first state.
            _list.SelectedIndexChanged += (_, _) => UpdateChoice();
            // A double click binds only when the bind button would, so an unbindable or already
            // bound row does nothing.
            _list.DoubleClick += (_, _) => { if (_ok.Enabled) Confirm(); };

            var keep = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(S(10), S(6), S(10), 0),
            };
            keep.Controls.Add(new Label { Text = "The binding keeps", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, S(2)) });
            _byPid.AutoSize = true;
            // Keeping the pid is the default. Both radio buttons share the keep panel, so checking
            // one unchecks the other, and _byPid's CheckedChanged fires for either change;
            // _byModel needs no handler of its own.
            _byPid.Checked = true;
            _byModel.AutoSize = true;
            _byPid.CheckedChanged += (_, _) => UpdateNote();
            keep.Controls.Add(_byPid);
            keep.Controls.Add(_byModel);
            _note.AutoSize = true;
            // Height 0 leaves the height free, so the auto-sized label wraps at this width.
            _note.MaximumSize = new Size(S(790), 0);
            _note.ForeColor = GreyText;
            _note.UseMnemonic = false;
            _note.Margin = new Padding(S(2), S(4), 0, S(4));
            keep.Controls.Add(_note);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = S(46),
                Padding = new Padding(S(8)),
            };
            var cancel = new ThemedButton { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            _ok.Click += (_, _) => Confirm();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(_ok);
            CancelButton = cancel;

            // The Fill panel is added first and the header last. WinForms lays out docked controls
            // from the end of the collection, so the header takes the top, the buttons the very
            // bottom, keep sits above them, and the list fills the rest.
            var list2 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(10), S(4), S(10), 0) };
            list2.Controls.Add(_list);
            Controls.Add(list2);
            Controls.Add(keep);
            Controls.Add(buttons);
            Controls.Add(header);
            MonitorTheme.Apply(this, false);
            // Running it here means CanBind, NoteText and ModelChoiceEnabled already hold their
            // values before the form is shown; it runs again on Load.
            UpdateChoice();
            Load += (_, _) => UpdateChoice();
        }

        private static int S(int pixels) => MonitorUi.S(pixels);

        /// <summary>
        /// Set only by Confirm just before it closes with OK; both stay null on cancel.
        /// </summary>
        public TeklaInstance? Chosen { get; private set; }
        public string? Selector { get; private set; }

        internal ListView List => _list;
        internal bool CanBind => _ok.Enabled;
        internal string NoteText => _note.Text;
        internal bool ModelChoiceEnabled => _byModel.Enabled;

        /// <summary>
        /// MultiSelect is off, so there is at most one selected row. Null when nothing is selected
        /// or the Tag is not a TeklaInstance.
        /// </summary>
        private TeklaInstance? Selected =>
            _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as TeklaInstance : null;

        private bool IsBound(TeklaInstance instance)
        {
            var status = _server.Status;
            // The null check is needed because two null pids would compare equal. With no recorded
            // start time, a matching pid is enough. With one, SameStart must also agree, so a
            // later process that got the same pid does not count as bound.
            return status.BoundTeklaPid != null && status.BoundTeklaPid == instance.Pid && (status.BoundTeklaStartUtc == null ||
                   InstanceSelector.SameStart(instance.ProcessStartUtc, status.BoundTeklaStartUtc));
        }

        /// <summary>
        /// Matches by pid and start time rather than by object, so an instance object other than
        /// the row's own still finds its row.
        /// </summary>
        private ListViewItem? Row(TeklaInstance instance) => _list.Items.Cast<ListViewItem>().FirstOrDefault(r =>
            r.Tag is TeklaInstance start && start.Pid == instance.Pid && InstanceSelector.SameStart(start.ProcessStartUtc, instance.ProcessStartUtc));

        /// <summary>The model: selector for an instance, and why there can be none.</summary>
        private string? ModelSelector(TeklaInstance instance, out string? why)
        {
            // Uses VerifiedModelName when present, else ModelName. It returns null with a reason
            // when there is no name, or when another bindable instance in the snapshot also
            // matches the selector. Listed or not, such an instance makes the name pick no single
            // process. For example, with pids 4200 and 5100 both on the same model, 4200 gets why
            // "pid 5100 has a model of the same name open".
            why = null;
            var model = instance.VerifiedModelName ?? instance.ModelName;
            if (string.IsNullOrWhiteSpace(model)) { why = "its window title names no model"; return null; }
            var selector = new InstanceSelectorSpec("model", model);
            var ambiguous = _snapshot.Instances.FirstOrDefault(i => i.Bindable
                && (i.Pid != instance.Pid) && selector.Matches(i));
            if (ambiguous != null) { why = "pid " + ambiguous.Pid + " has a model of the same name open"; return null; }
            return selector.Text;
        }

        private void UpdateChoice()
        {
            var instance = Selected;
            _byPid.Text = instance?.Pid == null
                ? "This Tekla Structures process (pid:<n>)"
                : "This Tekla Structures process (pid:" + instance.Pid + "): if it closes, the server refuses its calls until you choose again";
            string? why = null;
            // The property pattern binds selector only when ModelSelector returned non-null, which
            // is also why Confirm may use the null-forgiving operator.
            if (instance != null && ModelSelector(instance, out why) is { } selector)
            {
                _byModel.Enabled = true;
                _byModel.Text = "This model (" + selector + "): the server follows the model, also into a Tekla Structures started again with it";
            }
            else
            {
                // With no model selector the model choice is disabled and the pid choice is forced
                // on. This keeps UpdateNote's _byPid.Checked test and Confirm's choice consistent.
                _byModel.Enabled = false;
                _byModel.Checked = false;
                _byPid.Checked = true;
                _byModel.Text = "This model (model:<name>)" + (instance == null ? string.Empty : ": not available, " + why);
            }
            // Runs last because the note depends on the radio states set just above.
            UpdateNote();
        }

        private void UpdateNote()
        {
            var instance = Selected;
            // The checks run in order: no selection, then unbindable, then already bound. Each one
            // disables binding and stops.
            if (instance == null) { _note.Text = "Select an instance."; _ok.Enabled = false; return; }
            if (!instance.Bindable) { _note.Text = "This instance cannot be chosen: " + InstanceText.State(instance) + "."; _ok.Enabled = false; return; }
            // Binding is pointless only if the instance is bound now and the kept selector would
            // not change. With the pid choice that is always the case. With the model choice the
            // current status selector must already be this model's. For example, a server bound by
            // pid to 4200 can still be rebound to 4200's model.
            if (IsBound(instance) && (_byPid.Checked ||
                KeepsSelector(_server.Status.InstanceSelector, ModelSelector(instance, out _))))
            {
                _note.Text = "The server is bound to this instance already.";
                _ok.Enabled = false;
                return;
            }
            _note.Text = "Object ids and GUIDs read from the current model do not apply in another model, and changes not committed in the current model stay pending there.";
            _ok.Enabled = true;
        }

        /// <summary>
        /// True when either form matches, ignoring case: the same text, or the status text being
        /// the selector followed by " (" and more. Either value being null gives false.
        /// </summary>
        private static bool KeepsSelector(string? statusSelector, string? selector) =>
            statusSelector != null && selector != null
            && (string.Equals(statusSelector, selector, StringComparison.OrdinalIgnoreCase)
                || statusSelector.StartsWith(selector + " (", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Asks once more and closes OK with the chosen selector.
        /// </summary>
        private void Confirm()
        {
            var instance = Selected;
            // Re-checked because this is reached by both the button and the double click.
            if (instance == null || !_ok.Enabled)
                return;
            // The model selector is used only when that choice is both checked and enabled;
            // otherwise the binding keeps "pid:" and the process id.
            string selector = _byModel.Checked && _byModel.Enabled
                ? ModelSelector(instance, out _)!
                : "pid:" + instance.Pid;
            var status = _server.Status;
            string model = InstanceText.Model(instance);
            string question = "Bind server " + status.Pid + " (" + (status.Client ?? "client not known yet") +
                              ") to Tekla Structures pid " + instance.Pid + ", model "
                              + (string.IsNullOrEmpty(model) ? "unknown" : model) + "?\r\n\r\n"
                              + "Now: " + InstanceText.BoundDescription(status, _snapshot) + ".\r\n"
                              + "New: " + instance.Describe() + ".\r\n"
                              + "Keeps: " + selector + ".\r\n\r\n"
                              + "The server restarts behind its relay and binds to the new instance; the AI client stays connected "
                              + "and reads the tool list again. Calls running now finish first (up to 60 s).\r\n\r\n"
                              + "Object ids and GUIDs from the current model do not apply in the new one, and changes not committed in the current model stay pending there."
                              + " Tell the assistant which model it now works in.";
            // The default button is No, so Enter does not confirm. Any answer but Yes leaves the
            // dialog open.
            if (MessageBox.Show(this, question, Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // Chosen and Selector are set before the result, so the caller finds them once
            // ShowDialog returns OK.
            Chosen = instance;
            Selector = selector;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

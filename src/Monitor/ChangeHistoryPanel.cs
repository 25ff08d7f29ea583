/*
 * Shows, per model, the recorded plan runs and undo runs that a change-history catalog reads from
 * disk: a model combo box, a run list and a rich-text detail pane. A host calls RefreshIfChanged
 * (for example on a timer), which reloads only when the catalog's fingerprint differs from the
 * last one seen. Reload rebuilds the model list and keeps the previously chosen model folder;
 * LoadRuns then fills the run list and reselects the previous run id; ShowSelected renders the
 * details of the chosen run. The shared _loading flag stops the selection events that fire during
 * these refills from starting nested loads or rendering details halfway through. Read errors go to
 * StatusMessage instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Change history: what was done to the model and how to undo it.
    /// Read-only; the undo itself is performed by the assistant (obdedor_undo_plan).
    /// </summary>
    internal sealed class ChangeHistoryPanel : UserControl
    {
        /// <summary>
        /// Created once from the config file path; supplies Fingerprint, Models and ProjectsRoot,
        /// while per-model loading and all text formatting go through static ChangeHistoryCatalog
        /// members.
        /// </summary>
        private readonly ChangeHistoryCatalog _catalog;
        /// <summary>
        /// DropDownList lets the user pick only listed models; AutoSize is off so the scaled Width
        /// set in BuildLayout is kept.
        /// </summary>
        private readonly ToolStripComboBox _model = new ToolStripComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false,
        };
        private readonly ToolStripButton _openFolder = new ToolStripButton("Open folder");
        private readonly ToolStripLabel _count = new ToolStripLabel();
        /// <summary>
        /// The Buffered subclass is needed because DoubleBuffered is a protected property of
        /// ListView.
        /// </summary>
        private readonly ListView _list = new Buffered();
        private readonly RichTextBox _info = new RichTextBox();
        private readonly SplitContainer _split = new SplitContainer();
        /// <summary>
        /// Used by Append for bold headings; the base font of the detail box stays the regular
        /// weight.
        /// </summary>
        private readonly Font _bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);
        private static readonly Color GreenText = Color.FromArgb(30, 128, 50);
        private static readonly Color AmberText = Color.FromArgb(166, 112, 0);

        /// <summary>A message for the status bar, e.g. when reading fails.</summary>
        public event Action<string> StatusMessage;

        /// <summary>
        /// Replaced on every Reload; an empty list means no model history was found, which changes
        /// the count label and the placeholder text.
        /// </summary>
        private List<ChangeHistoryModel> _models = new List<ChangeHistoryModel>();
        private List<PlanHistoryEntry> _runs = new List<PlanHistoryEntry>();
        /// <summary>
        /// Filled by ChangeHistoryCatalog.Load for the selected model; its count is shown as
        /// "unreadable" and up to five entries appear in the placeholder text.
        /// </summary>
        private List<string> _problems = new List<string>();
        /// <summary>
        /// Last catalog fingerprint seen; starts null so the first RefreshIfChanged reloads
        /// whenever the catalog returns a non-null value.
        /// </summary>
        private string _fingerprint;
        /// <summary>
        /// True while the combo box or list is being refilled in code, so their selection handlers
        /// and ShowSelected do nothing until the refill ends.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Makes the even split happen once, so a splitter the user has moved is not reset on later
        /// resizes.
        /// </summary>
        private bool _layoutDone;

        public ChangeHistoryPanel(string configFile)
        {
            _catalog = new ChangeHistoryCatalog(configFile);
            Dock = DockStyle.Fill;

            BuildLayout();
            // No data is loaded yet, so this renders the placeholder text, which at this point
            // reports that nothing is recorded and shows the projects folder.
            ShowSelected();
        }

        /// <summary>
        /// Every width and distance in this panel passes through this scaling helper, so the layout
        /// follows the display scale.
        /// </summary>
        private static int S(int pixels) { return MonitorUi.S(pixels); }

        private void BuildLayout()
        {
            var top = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System,
            };
            _model.Width = S(260);
            _model.ToolTipText = "The model whose change history is shown";
            // During Reload the guard skips this handler, and Reload calls LoadRuns itself once
            // after the combo box is filled.
            _model.SelectedIndexChanged += delegate { if (!_loading) LoadRuns(); };
            _openFolder.ToolTipText = "Show the model's history folder in Explorer";
            _openFolder.Click += delegate { OpenFolder(); };
            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;

            top.Items.Add(new ToolStripLabel("Model:"));
            top.Items.Add(_model);
            top.Items.Add(new ToolStripSeparator());
            top.Items.Add(_openFolder);
            top.Items.Add(_count);

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;
            // Counts line up to the right; widths scale with the display.
            foreach (var column in new[]
            {
                new { Header = "Time", Width = 160 },
                new { Header = "Kind", Width = 50 },
                new { Header = "What", Width = 250 },
                new { Header = "Steps", Width = 50 },
                new { Header = "Created", Width = 60 },
                new { Header = "Modified", Width = 65 },
                new { Header = "Deleted", Width = 60 },
                new { Header = "Committed", Width = 75 },
                new { Header = "Undone", Width = 185 },
                new { Header = "Run id", Width = 110 },
            })
            {
                // Only the four count columns are right-aligned so their digits line up; Committed
                // and the text columns stay left-aligned.
                _list.Columns.Add(column.Header, S(column.Width),
                    column.Header == "Steps" || column.Header == "Created"
                    || column.Header == "Modified" || column.Header == "Deleted"
                        ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            }
            // Fires on each selection change, including the deselect that happens when items are
            // cleared; ShowSelected ignores it while _loading is set.
            _list.SelectedIndexChanged += delegate { ShowSelected(); };

            _info.ReadOnly = true;
            _info.BackColor = SystemColors.Window;
            _info.BorderStyle = BorderStyle.FixedSingle;
            _info.Dock = DockStyle.Fill;
            // Keeps the text plain, so run ids or paths that look like links are not underlined or
            // made clickable.
            _info.DetectUrls = false;
            _info.HideSelection = false;
            _info.Font = new Font("Segoe UI", 9f);

            _split.Dock = DockStyle.Fill;
            // Horizontal orientation stacks the panels: the run list on top, the details below.
            _split.Orientation = Orientation.Horizontal;
            _split.SplitterWidth = S(6);
            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_info);

            // The Fill control is added first: WinForms docks the last-added control first, so the
            // top-docked ToolStrip takes its strip before the SplitContainer fills what remains.
            Controls.Add(_split);
            Controls.Add(top);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Equal halves once there is room for both.
            if (!_layoutDone && Height > S(200) && Width > S(400))
            {
                _layoutDone = true;
                // Setting SplitterDistance can throw when the value breaks the panels' minimum
                // sizes; the exception is swallowed and, since _layoutDone is already set, not
                // retried.
                try { _split.SplitterDistance = Math.Max(S(60), _split.Height * 50 / 100); }
                catch (Exception) { }
            }
        }

        /// <summary>Reads the catalog again only when a file changed; cheap on a timer.</summary>
        public void RefreshIfChanged()
        {
            try
            {
                var fingerprint = _catalog.Fingerprint();
                if (fingerprint == _fingerprint) return;
                // Stored before Reload runs, so if Reload throws, the same fingerprint is not
                // reloaded again until the files change or ForceRefresh clears it.
                _fingerprint = fingerprint;
                Reload();
            }
            catch (Exception ex)
            {
                // Any failure in reading the fingerprint or reloading ends up here as text for the
                // host; the panel keeps whatever it showed before.
                if (StatusMessage != null) StatusMessage("The change history could not be read: " + ex.Message);
            }
        }

        /// <summary>The Refresh button: reload even when nothing on disk changed.</summary>
        public void ForceRefresh()
        {
            // Clearing the stored value makes the next comparison differ from any non-null
            // fingerprint, which forces a full Reload.
            _fingerprint = null;
            RefreshIfChanged();
        }

        private void Reload()
        {
            // Read before the items are cleared; the folder, not the item object, identifies the
            // model after the rebuild.
            var selected = (_model.SelectedItem as ModelItem)?.Model.Folder;
            _models = _catalog.Models();

            _loading = true;
            try
            {
                _model.Items.Clear();
                foreach (var model in _models) _model.Items.Add(new ModelItem(model));
                // Matches folders case-insensitively; if the old folder is gone, or nothing was
                // selected, index is -1 and the first model is chosen.
                var index = selected == null ? -1
                    : _models.FindIndex(m => string.Equals(m.Folder, selected, StringComparison.OrdinalIgnoreCase));
                // With no models nothing is selected, so LoadRuns then produces an empty run list
                // and disables the folder button.
                if (_models.Count > 0) _model.SelectedIndex = index >= 0 ? index : 0;
            }
            finally { _loading = false; }

            LoadRuns();
        }

        private void LoadRuns()
        {
            // A fresh list each time, because Load adds the unreadable entries to whatever list it
            // is given.
            _problems = new List<string>();
            _runs = (_model.SelectedItem as ModelItem) is ModelItem item
                ? ChangeHistoryCatalog.Load(item.Model, _problems)
                : new List<PlanHistoryEntry>();

            // Read before the list is cleared, while the old items are still present, so the same
            // run can be selected again by its id.
            var selectedRun = SelectedRun()?.RunId;

            _loading = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (var entry in _runs)
                {
                    // Times are shown in local time with a fixed invariant format; Tag keeps the
                    // entry so SelectedRun can read it back from the row.
                    var row = new ListViewItem(entry.Time.ToLocalTime()
                        .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) { Tag = entry };
                    row.SubItems.Add(ChangeHistoryCatalog.KindText(entry));
                    row.SubItems.Add(MemoryCatalog.Visible(ChangeHistoryCatalog.WhatText(entry)));
                    // Undo entries count their actions (a null list counts as 0); other entries
                    // count their plan steps.
                    row.SubItems.Add((entry.Kind == "undo"
                        ? (entry.Actions == null ? 0 : entry.Actions.Count) : entry.Steps.Count)
                        .ToString(CultureInfo.InvariantCulture));
                    row.SubItems.Add(entry.Created.Count.ToString(CultureInfo.InvariantCulture));
                    // Counts distinct object ids, ignoring case: three recorded changes on two
                    // objects show as 2.
                    row.SubItems.Add(entry.Modified.Select(delegate (PlanHistoryChange m) { return m.Object; })
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(CultureInfo.InvariantCulture));
                    row.SubItems.Add((entry.Deleted == null ? 0 : entry.Deleted.Count)
                        .ToString(CultureInfo.InvariantCulture));
                    row.SubItems.Add(entry.Committed ? "yes" : "no");
                    row.SubItems.Add(ChangeHistoryCatalog.UndoneText(entry));
                    row.SubItems.Add(entry.RunId);
                    row.ToolTipText = MemoryCatalog.Visible(ChangeHistoryCatalog.SummaryText(entry));
                    // Colour rule: undo runs grey, runs undone completely green, runs undone only
                    // partly amber, and runs not undone in the default colour.
                    if (entry.Kind == "undo") row.ForeColor = GreyText;
                    else if (entry.Undone != null) row.ForeColor = entry.Undone.Complete ? GreenText : AmberText;
                    _list.Items.Add(row);
                }

                if (selectedRun != null)
                {
                    // Runs are matched by exact RunId; selecting the row here raises no detail
                    // render because _loading is still set, so ShowSelected is called once after
                    // the loop.
                    var index = _runs.FindIndex(r => r.RunId == selectedRun);
                    if (index >= 0) _list.Items[index].Selected = true;
                }
            }
            finally { _list.EndUpdate(); _loading = false; }

            // For example 12 runs with 2 unreadable files read "12 run(s), 2 unreadable"; with no
            // models at all the label says there is no history.
            _count.Text = _models.Count == 0 ? "No change history"
                : _runs.Count.ToString(CultureInfo.InvariantCulture) + " run(s)"
                  + (_problems.Count > 0
                        ? ", " + _problems.Count.ToString(CultureInfo.InvariantCulture) + " unreadable" : string.Empty);
            _openFolder.Enabled = _model.SelectedItem is ModelItem;
            ShowSelected();
        }

        private PlanHistoryEntry SelectedRun()
        {
            // Null when nothing is selected or the row's Tag is not a PlanHistoryEntry; callers
            // use null to choose the placeholder text.
            return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as PlanHistoryEntry : null;
        }

        private void ShowSelected()
        {
            // Prevents rendering during refills; LoadRuns calls this method once at the end
            // instead.
            if (_loading) return;
            _info.Clear();
            var entry = SelectedRun();
            if (entry == null)
            {
                Append("The change history: every obdedor_run_plan run that wrote something, "
                    + "every write call made with commit=true, and every obdedor_undo_plan run, "
                    + "per model, newest first. Select one to see what it did.\r\n\r\n", GreyText);
                Append("Read-only. To undo a run, ask the assistant: it calls obdedor_undo_plan with the run id, "
                    + "shows a dry run first and asks you before it changes the model. "
                    + "An object changed since the run is left alone.\r\n\r\n", GreyText);
                // Once models exist but no run is selected, this shows up to five unreadable-entry
                // messages, or nothing if there were none.
                Append(_models.Count == 0
                    ? "Nothing is recorded yet. Projects folder: " + _catalog.ProjectsRoot
                    : string.Join("\r\n", _problems.Take(5)), GreyText);
                return;
            }

            // Bold header line: kind, run id and local time.
            Append(ChangeHistoryCatalog.KindText(entry) + " " + entry.RunId + "  "
                   + entry.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                   + "\r\n", null, true);
            Append(MemoryCatalog.Visible(ChangeHistoryCatalog.WhatText(entry)) + "\r\n");

            var summary = ChangeHistoryCatalog.SummaryText(entry);
            if (summary != null && summary.Length > 0) Append(MemoryCatalog.Visible(summary) + "\r\n");

            // Combines the commit state, the optional message and the optional commit error into
            // one sentence.
            Append((entry.Committed ? "Committed" : "Not committed")
                   + (string.IsNullOrWhiteSpace(entry.CommitMessage) ? string.Empty
                       : " (" + MemoryCatalog.Visible(entry.CommitMessage) + ")")
                   + (entry.CommitError == null ? string.Empty : "; the commit failed: " + MemoryCatalog.Visible(entry.CommitError))
                   + ".\r\n");
            if (entry.Client != null) Append("Client: " + MemoryCatalog.Visible(entry.Client) + "\r\n", GreyText);
            if (entry.Stopped != null) Append("Stopped: " + MemoryCatalog.Visible(entry.Stopped) + "\r\n", AmberText);

            if (entry.Kind == "undo")
            {
                Append("\r\nActions\r\n", null, true);
                // A null Actions list is treated as empty so an undo entry without actions still
                // renders.
                foreach (var action in entry.Actions ?? new List<PlanHistoryAction>())
                {
                    Append(string.Format(CultureInfo.InvariantCulture, "  {0,-8} {1}",
                        action.Status, MemoryCatalog.Visible(action.What))
                        + (action.Message == null ? string.Empty : "  " + MemoryCatalog.Visible(action.Message))
                        + "\r\n", action.Status == "ok" ? (Color?)null : AmberText);
                }
                if (entry.Recreated != null && entry.Recreated.Count > 0)
                {
                    Append("\r\nRe-created (old GUID -> new GUID)\r\n", null, true);
                    // Lists at most 50 old-to-new GUID pairs to keep the pane short.
                    foreach (var pair in entry.Recreated.Take(50))
                        Append("  " + pair.Key + " -> " + pair.Value + "\r\n");
                }
                // Undo entries end here; the steps and undo-record sections below apply only to
                // runs of other kinds.
                return;
            }

            Append("\r\nSteps\r\n", null, true);
            foreach (var step in entry.Steps)
            {
                // Fixed-width columns for id, tool and status keep the step lines aligned; a
                // created count is appended only when the step created something.
                Append(string.Format(CultureInfo.InvariantCulture, "  {0,-10} {1,-34} {2}",
                    MemoryCatalog.Visible(step.Id), step.Tool, step.Status)
                    + (step.Created != null && step.Created.Count > 0
                        ? "  created " + step.Created.Count.ToString(CultureInfo.InvariantCulture) : string.Empty)
                    + "\r\n");
            }

            Append("\r\nRecorded for an undo\r\n", null, true);
            Append("  Created: " + entry.Created.Count.ToString(CultureInfo.InvariantCulture)
                   + " (an undo deletes them)\r\n");
            // The same distinct-object count as the list column, followed by the raw number of
            // recorded changes.
            Append("  Modified: " + entry.Modified.Select(delegate (PlanHistoryChange m) { return m.Object; })
                   .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                   .ToString(CultureInfo.InvariantCulture) + " object(s), "
                   + entry.Modified.Count.ToString(CultureInfo.InvariantCulture)
                   + " change(s) with their before-values\r\n");
            Append("  Deleted: " + (entry.Deleted == null ? 0 : entry.Deleted.Count)
                   .ToString(CultureInfo.InvariantCulture)
                   + " (an undo re-creates them with new GUIDs)"
                   + (entry.Deleted != null && entry.Deleted.Count > 0
                        ? ": " + string.Join(", ", entry.Deleted
                            .GroupBy(delegate (PlanHistoryDeleted x) { return x.Type; })
                            .Select(delegate (System.Linq.IGrouping<string, PlanHistoryDeleted> g)
                            { return g.Count().ToString(CultureInfo.InvariantCulture) + " " + g.Key; })) : string.Empty)
                   + "\r\n");
            // Shown in amber only when such objects exist; a null list is treated like an empty
            // one.
            if (entry.Unchecked != null && entry.Unchecked.Count > 0)
            {
                Append("  " + entry.Unchecked.Count.ToString(CultureInfo.InvariantCulture)
                       + " object(s) without a fingerprint (an undo leaves them alone)\r\n", AmberText);
            }
            if (entry.NotUndoable.Count > 0)
            {
                Append("\r\nNot undoable\r\n", null, true);
                foreach (var note in entry.NotUndoable)
                    Append("  step " + MemoryCatalog.Visible(note.Step) + " (" + note.Tool + "): "
                        + MemoryCatalog.Visible(note.Reason) + "\r\n", AmberText);
            }

            Append("\r\n");
            // Undone entries show who undid them and when, green when complete and amber when
            // partial; other entries show the undo call to ask the assistant for, with this run id
            // filled in.
            if (entry.Undone != null)
            {
                Append("Undone " + entry.Undone.Time.ToLocalTime()
                       .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                       + " by " + entry.Undone.By
                       + (entry.Undone.Complete ? string.Empty : " (partly: some of it was left in place)")
                       + (entry.Undone.Committed ? ", committed" : ", not committed") + ".\r\n",
                    entry.Undone.Complete ? GreenText : AmberText);
            }
            else
            {
                Append("Not undone. To undo it, ask the assistant "
                    + "for obdedor_undo_plan(runId=\"" + entry.RunId + "\") (a dry run first).\r\n", GreyText);
            }

            // Each Append leaves the caret at the end, so it is moved back to the start to show
            // the text from the top.
            _info.SelectionStart = 0;
            _info.SelectionLength = 0;
            _info.ScrollToCaret();
        }

        private void Append(string text, Color? color = null, bool bold = false)
        {
            // Moving the caret to the end and setting the colour and font before AppendText gives
            // each piece its own formatting; a null colour falls back to WindowText, and non-bold
            // text uses the box's regular font.
            _info.SelectionStart = _info.TextLength;
            _info.SelectionLength = 0;
            _info.SelectionColor = color ?? SystemColors.WindowText;
            _info.SelectionFont = bold ? _bold : _info.Font;
            _info.AppendText(text);
        }

        private void OpenFolder()
        {
            // Does nothing when no model is selected, matching the disabled state the button gets
            // in LoadRuns.
            var item = _model.SelectedItem as ModelItem;
            if (item == null) return;
            try
            {
                // The folder path is quoted so paths with spaces reach Explorer as a single
                // argument; a launch failure is reported through StatusMessage.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + item.Model.Folder + "\"")
                    { UseShellExecute = true });
            }
            catch (Exception ex) { if (StatusMessage != null) StatusMessage("Could not open the folder: " + ex.Message); }
        }

        /// <summary>An entry of the combo box: the model's name plus its run count.</summary>
        private sealed class ModelItem
        {
            /// <summary>
            /// Wraps a model so the combo box can show custom text while Reload and LoadRuns read
            /// the model back through the Model property.
            /// </summary>
            public ModelItem(ChangeHistoryModel model) { Model = model; }
            public ChangeHistoryModel Model { get; }
            public override string ToString()
            {
                // The combo box calls ToString for the display text: the model's name followed by
                // its run count in parentheses, for example "(4)".
                return MemoryCatalog.Visible(Model.Name) + " ("
                    + Model.Runs.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }

        /// <summary>A double-buffered list, drawn without flicker.</summary>
        private sealed class Buffered : ListView
        {
            /// <summary>
            /// Turning on double buffering stops the list from flickering while LoadRuns clears and
            /// refills it.
            /// </summary>
            public Buffered() { DoubleBuffered = true; }
        }

        /// <summary>The list of runs.</summary>
        internal ListView List { get { return _list; } }
        /// <summary>The detail box.</summary>
        internal RichTextBox Info { get { return _info; } }
        /// <summary>The runs of the selected model.</summary>
        internal IReadOnlyList<PlanHistoryEntry> Runs { get { return _runs; } }
        /// <summary>The models the combo box holds.</summary>
        internal IReadOnlyList<ChangeHistoryModel> ModelsShown { get { return _models; } }
    }
}

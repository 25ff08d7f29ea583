/*
 * Shows the remembered decisions of one memory scope, lets the user filter them by kind and free
 * text, shows the selected one in detail, and removes one after a confirmation. The host calls
 * Reload with the scope list. ReloadRows then reads the chosen scope's rows and any file problem
 * through the catalog, and RebuildList filters those rows into the shown list. ShowSelected then
 * writes the details pane for the current state. The _loading flag stops selection events raised
 * while the combo or list is being refilled from starting a second reload or rebuild. Forgetting
 * goes through DecisionMemory.Forget, after which the rows are read again and Changed is raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The Memory view's answers: what the user (or an assistant) told a tool when it was unsure, kept
    /// per model so the same situation is not asked about again. Read and forget only.
    /// </summary>
    internal sealed class MemoryDecisionsPanel : UserControl
    {
        /// <summary>
        /// Supplies the rows and file problem for a scope through Decisions, and is only read from
        /// here.
        /// </summary>
        readonly MemoryCatalog _catalog;
        readonly ToolStripComboBox _scope = new ToolStripComboBox();
        readonly ToolStripComboBox _kind = new ToolStripComboBox();
        readonly ToolStripTextBox _find = new ToolStripTextBox();
        readonly ToolStripButton _forget = new ToolStripButton("Forget...");
        readonly ToolStripLabel _count = new ToolStripLabel();
        /// <summary>
        /// A double-buffered list view, declared at the bottom of this class.
        /// </summary>
        readonly ListView _list = new Buffered();
        readonly RichTextBox _info = new RichTextBox();
        readonly SplitContainer _split = new SplitContainer();
        readonly Font _bold;
        /// <summary>
        /// The last list handed over by Reload; SelectScope searches it and the details text uses
        /// its count.
        /// </summary>
        List<MemoryScopeItem> _scopes = new List<MemoryScopeItem>();
        /// <summary>
        /// Every decision read for the selected scope, before the kind and text filters apply.
        /// </summary>
        List<DecisionRow> _rows = new List<DecisionRow>();
        /// <summary>
        /// The filtered rows in list order; index i here is always item i in _list, which SelectRow
        /// and selection restore depend on.
        /// </summary>
        List<DecisionRow> _shown = new List<DecisionRow>();
        /// <summary>
        /// Null when the scope's file was read; otherwise the user-facing reason, which disables
        /// Forget and replaces the details.
        /// </summary>
        string _fileProblem;
        /// <summary>
        /// Set while the scope combo or the list is being refilled, so the change handlers fired by
        /// that refill do nothing.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Makes the one-time splitter placement in OnSizeChanged run only once.
        /// </summary>
        bool _layoutDone;

        public MemoryDecisionsPanel(MemoryCatalog catalog)
        {
            _catalog = catalog;
            _bold = new Font("Segoe UI", 9f, FontStyle.Bold);
            Dock = DockStyle.Fill;

            // UpdateButtons and ShowSelected run before any Reload, so Forget starts disabled and
            // the details show the "no model is known yet" text, because _scopes is still empty.
            BuildLayout();
            UpdateButtons();
            ShowSelected();
        }

        /// <summary>An answer was removed.</summary>
        public event Action Changed;

        /// <summary>The tab's status line follows what the user does here.</summary>
        public event Action<string> StatusMessage;

        /// <summary>Why the selected scope's file could not be read, if it could not (the panel says so).</summary>
        public string FileProblem { get { return _fileProblem; } }

        /// <summary>
        /// Forwards to MonitorUi.S, so every size in the layout is passed through that one helper.
        /// </summary>
        static int S(int pixels) { return MonitorUi.S(pixels); }

        void BuildLayout()
        {
            var scopeBar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System
            };
            _scope.DropDownStyle = ComboBoxStyle.DropDownList;
            _scope.Size = new Size(S(360), S(23));
            _scope.ToolTipText = "Whose answers: remembered answers are kept per model, never shared between models";
            // Skipped during Reload, which fills the combo and then calls ReloadRows once itself.
            _scope.SelectedIndexChanged += delegate { if (!_loading) ReloadRows(); };

            _kind.DropDownStyle = ComboBoxStyle.DropDownList;
            _kind.Items.Add("All kinds");
            // Index 0 stays "All kinds", and RebuildList treats any index above 0 as a filter on
            // that kind.
            _kind.Items.AddRange(DecisionKinds.All.Cast<object>().ToArray());
            _kind.SelectedIndex = 0;
            // Changing the kind or the find text only filters rows already read; it does not
            // re-read the file.
            _kind.SelectedIndexChanged += delegate { RebuildList(); };

            _find.Size = new Size(S(170), S(23));
            _find.ToolTipText = "Find in the situation, the answer, the question and the id";
            _find.TextChanged += delegate { RebuildList(); };

            _forget.ToolTipText = "Remove the selected answer: the tool asks again the next time this situation comes up";
            _forget.Click += delegate { ForgetSelected(); };
            MonitorTheme.MarkPrimary(_forget);

            var open = new ToolStripButton("Open project folder", null, delegate { OpenFolder(); })
            {
                Alignment = ToolStripItemAlignment.Right
            };
            _count.Alignment = ToolStripItemAlignment.Right;
            // Right-aligned items are laid out from the right edge in the order they are added, so
            // the folder button ends up outside the count label.
            _count.ForeColor = GreyText;

            scopeBar.Items.Add(new ToolStripLabel("Answers of:"));
            scopeBar.Items.Add(_scope);
            scopeBar.Items.Add(new ToolStripSeparator());
            scopeBar.Items.Add(_kind);
            scopeBar.Items.Add(new ToolStripLabel("Find:"));
            scopeBar.Items.Add(_find);

            var listBar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System
            };
            listBar.Items.Add(_forget);
            listBar.Items.Add(open);
            listBar.Items.Add(_count);

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;
            var columns = new[]
            {
                Tuple.Create("Kind", 125),
                Tuple.Create("Situation", 520),
                Tuple.Create("Your answer", 290),
                Tuple.Create("Answered", 125),
                Tuple.Create("Used", 50),
                Tuple.Create("Source", 70)
            };
            // Widths are given for 96 DPI and scaled through S; only the numeric "Used" column is
            // right-aligned.
            foreach (var column in columns)
            {
                _list.Columns.Add(
                    column.Item1,
                    S(column.Item2),
                    column.Item1 == "Used" ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            }
            // Selection changes are not gated by _loading, so the Forget button state and the
            // details also follow a selection made during RebuildList.
            _list.SelectedIndexChanged += delegate { UpdateButtons(); ShowSelected(); };

            _info.ReadOnly = true;
            _info.BackColor = SystemColors.Window;
            _info.BorderStyle = BorderStyle.FixedSingle;
            _info.Dock = DockStyle.Fill;
            _info.DetectUrls = false;
            _info.HideSelection = false;
            _info.Font = new Font("Segoe UI", 9f);

            _split.Dock = DockStyle.Fill;
            _split.Orientation = Orientation.Horizontal;
            _split.SplitterWidth = S(6);
            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_info);

            // Docking handles the last-added control first, so scopeBar takes the top edge,
            // listBar sits under it and the split fills the rest.
            Controls.Add(_split);
            Controls.Add(listBar);
            Controls.Add(scopeBar);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The list gets the weight and the details a strip. Roughly: once, after the created tab
            // has its size, so the drag can never fight this.
            if (!_layoutDone && Height > S(200) && Width > S(400))
            {
                _layoutDone = true;
                try
                {
                    // For example, a split 500 pixels high is divided at 250, with S(70) as the
                    // floor. The SplitterDistance setter throws when the value does not fit the
                    // panel minimums; the error is swallowed and the default split stays.
                    _split.SplitterDistance = Math.Max(S(70), _split.Height * 50 / 100);
                }
                catch (Exception)
                {
                }
            }
        }

        // ---------------------------------------------------------------- loading

        /// <summary>
        /// The host's refresh hands over the scope list and keeps the current scope selected (when it
        /// still exists). Selecting the scope whose file turns out unreadable is allowed: the panel says
        /// why instead of listing nothing.
        /// </summary>
        public void Reload(List<MemoryScopeItem> scopes)
        {
            // Remember the selected scope by path, because the incoming list holds new item
            // objects.
            var selected = _scope.SelectedItem as MemoryScopeItem == null
                ? null
                : ((MemoryScopeItem)_scope.SelectedItem).Path;
            _scopes = scopes;

            _loading = true;
            try
            {
                // Clearing and refilling raises the combo's selection events, which _loading makes
                // no-ops.
                _scope.Items.Clear();
                foreach (var scope in scopes)
                {
                    _scope.Items.Add(scope);
                }
                // With nothing selected before, the first scope is taken. A path that has gone
                // gives -1, which also falls back to index 0; an empty list leaves no selection.
                var found = selected == null
                    ? 0
                    : scopes.FindIndex(s => string.Equals(s.Path, selected, StringComparison.OrdinalIgnoreCase));
                if (scopes.Count > 0)
                {
                    _scope.SelectedIndex = found >= 0 ? found : 0;
                }
            }
            finally
            {
                _loading = false;
            }

            // Runs even for an empty list: with no current scope, ReloadRows empties the rows and
            // clears the file problem.
            ReloadRows();
        }

        /// <summary>Select the scope for a file, if it's in the list.</summary>
        public bool SelectScope(string path)
        {
            var index = _scopes.FindIndex(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }
            _scope.SelectedIndex = index;
            return true;
        }

        MemoryScopeItem CurrentScope() { return _scope.SelectedItem as MemoryScopeItem; }

        void ReloadRows()
        {
            // No scope selected means an empty, problem-free list, so the count reads "No
            // remembered answers".
            var scope = CurrentScope();
            if (scope == null)
            {
                _rows = new List<DecisionRow>();
                _fileProblem = null;
                RebuildList();
                return;
            }

            // Decisions returns the rows and a problem text as a pair. The rows are kept even when
            // a problem is reported, but the count and details then show only the problem.
            var loaded = _catalog.Decisions(scope);
            _rows = loaded.Item1;
            _fileProblem = loaded.Item2;
            RebuildList();
        }

        void RebuildList()
        {
            // Returns early when called from inside a refill, so a nested rebuild cannot clear the
            // list halfway through.
            if (_loading)
            {
                return;
            }

            // The selection is carried across the rebuild by the row's Key, so the same answer
            // stays selected when it survives the new filter.
            var selectedId = SelectedRow() == null ? null : SelectedRow().Key;
            IEnumerable<DecisionRow> rows = _rows;
            if (_kind.SelectedIndex > 0)
            {
                var kind = (string)_kind.SelectedItem;
                rows = rows.Where(r => r.Decision.Kind == kind);
            }
            // The trimmed text is matched without case against the displayed and stored forms of
            // the situation and answer, and against the question, kind and id; any single field
            // matching keeps the row.
            var needle = _find.Text.Trim();
            if (needle.Length > 0)
            {
                rows = rows.Where(r =>
                    Contains(r.Situation, needle)
                    || Contains(r.Decision.Key, needle)
                    || Contains(r.Answer, needle)
                    || Contains(r.Decision.Answer, needle)
                    || Contains(r.Decision.Question, needle)
                    || Contains(r.Decision.Kind, needle)
                    || Contains(r.Decision.Id, needle));
            }
            _shown = rows.ToList();

            _loading = true;
            // BeginUpdate and EndUpdate in the finally block keep the control from repainting once
            // per added item, even if adding fails.
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (var row in _shown)
                {
                    _list.Items.Add(MakeItem(row));
                }
                if (selectedId != null)
                {
                    var at = _shown.FindIndex(r => r.Key == selectedId);
                    if (at >= 0)
                    {
                        _list.Items[at].Selected = true;
                        _list.Items[at].EnsureVisible();
                    }
                }
            }
            finally
            {
                _list.EndUpdate();
                _loading = false;
            }

            // For example, 10 rows with 3 left after filtering give "3 shown, 7 filtered out". An
            // unreadable file outranks both other texts.
            var hidden = _rows.Count - _shown.Count;
            _count.Text = _fileProblem != null
                ? "File not readable"
                : _rows.Count == 0
                    ? "No remembered answers"
                    : _shown.Count + " shown" + (hidden > 0 ? ", " + hidden + " filtered out" : string.Empty);
            UpdateButtons();
            ShowSelected();
        }

        /// <summary>
        /// A null field never matches, so rows with missing fields simply drop out of a text
        /// search.
        /// </summary>
        static bool Contains(string haystack, string needle)
        {
            return haystack != null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static ListViewItem MakeItem(DecisionRow row)
        {
            var decision = row.Decision;
            // Tag keeps the whole row, so SelectedRow can get it back from the list item without
            // an index lookup.
            var item = new ListViewItem(decision.Kind)
            {
                Tag = row,
                SubItems =
                {
                    MemoryCatalog.OneLine(row.Situation, 220),
                    MemoryCatalog.OneLine(row.Answer, 220),
                    MemoryCatalog.Age(decision.DateUtc),
                    decision.Uses.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    decision.Source
                }
            };
            // The list cells are cut to one line of 220 characters, but the tooltip carries the
            // full situation and answer.
            item.ToolTipText = MemoryCatalog.Visible(row.Situation + "\r\n" + row.Answer, true);
            return item;
        }

        DecisionRow SelectedRow()
        {
            if (_list.SelectedItems.Count == 0)
            {
                return null;
            }
            return _list.SelectedItems[0].Tag as DecisionRow;
        }

        void UpdateButtons()
        {
            // Forget needs a readable file, a selected scope and a selected row; any one missing
            // disables it.
            _forget.Enabled = _fileProblem == null && CurrentScope() != null && SelectedRow() != null;
        }

        // ---------------------------------------------------------------- details

        void ShowSelected()
        {
            // Three states, checked in this order: the file problem, then no selection (with a
            // hint that depends on how many scopes and rows exist), then the selected answer's
            // details.
            _info.Clear();
            if (_fileProblem != null)
            {
                Append(_fileProblem + "\r\n\r\n", RedText, true);
                Append(
                    "Open the project folder to look at the file. Nothing is written to it from here either.",
                    GreyText);
                return;
            }

            var row = SelectedRow();
            if (row == null)
            {
                Append(
                    "Remembered answers are what you told a tool when it asked, kept for this model so the "
                    + "same situation is not asked about again. They never answer a confirm question (delete, "
                    + "numbering, a build): those ask every time.\r\n\r\n",
                    GreyText);
                Append(
                    _scopes.Count == 0
                        ? "No model is known yet: open a model in Tekla Structures (with the server running), or a project that has answers will be listed here."
                        : _rows.Count == 0
                            ? "This project has no remembered answers yet. A tool that is unsure asks you once and keeps the answer here."
                            : "Select an answer to see the question you were asked and how it was used.",
                    GreyText);
                return;
            }

            var decision = row.Decision;
            // Only the source value "client" is shown as the assistant; any other value, including
            // null, reads as answered by the user.
            Append(decision.Kind + "  -  " + (decision.Source == "client"
                ? "recorded by the assistant"
                : "answered by you") + "\r\n", null, true);

            Append("Situation: ", null, true);
            Append(row.Situation + "\r\n", null);
            if (!string.Equals(row.Situation, decision.Key, StringComparison.Ordinal))
            {
                // The key is what is actually matched.
                Append("Situation key: ", null, true);
                Append(decision.Key + "\r\n", null);
            }

            Append("Answer: ", null, true);
            Append(row.Answer, null);
            // The stored answer is added in grey only when it differs from the displayed one, so
            // the user sees what a tool will actually receive.
            if (!string.Equals(row.Answer, decision.Answer, StringComparison.Ordinal))
            {
                Append("   (stored as \"" + decision.Answer + "\")", GreyText);
            }
            Append("\r\n", null);

            if (!string.IsNullOrWhiteSpace(decision.Question))
            {
                Append("\r\nQuestion\r\n", null, true);
                Append(decision.Question + "\r\n", null);
            }

            Append("\r\nAnswered ", null, true);
            Append(
                MemoryCatalog.Age(decision.DateUtc)
                    + (string.IsNullOrEmpty(decision.Tool) ? string.Empty : " in " + decision.Tool) + "\r\n",
                null);
            Append("Used ", null, true);
            Append(
                decision.Uses == 0
                    ? "not yet (no tool has applied it instead of asking)"
                    : decision.Uses + " time(s), last " + MemoryCatalog.Age(decision.LastUsedUtc ?? decision.DateUtc),
                null);

            Append("\r\n\r\nForget... removes it: the next time this situation comes up the tool asks again. "
                + "The same as obdedor_memory action=forgetDecision ids=['" + decision.Id + "'].\r\n", GreyText);
            Append("\r\nid " + decision.Id + "\r\n", GreyText);

            // Moves the caret back to the start, because appending leaves the view scrolled to the
            // end of long details.
            _info.SelectionStart = 0;
            _info.SelectionLength = 0;
            _info.ScrollToCaret();
        }

        static readonly Color RedText = Color.FromArgb(207, 34, 46);
        static readonly Color GreyText = Color.FromArgb(120, 120, 120);

        /// <summary>
        /// Appends text at the end of the details, in the given colour, bolding only where asked.
        /// </summary>
        void Append(string text, Color? color = null, bool bold = false)
        {
            _info.SelectionStart = _info.TextLength;
            _info.SelectionLength = 0;
            // A zero-length selection at the end makes the colour and font apply to the text
            // appended next. A null colour means normal window text, and text is bold only when
            // asked.
            _info.SelectionColor = color ?? SystemColors.WindowText;
            _info.SelectionFont = bold ? _bold : _info.Font;
            // Every piece goes through MemoryCatalog.Visible before display, as the list tooltips
            // do.
            _info.AppendText(MemoryCatalog.Visible(text, true));
        }

        // ---------------------------------------------------------------- actions

        void ForgetSelected()
        {
            var row = SelectedRow();
            if (row == null)
            {
                return;
            }
            var answer = MemoryCatalog.OneLine(row.Situation, 200) + "\r\n-> " + MemoryCatalog.OneLine(row.Answer, 200);
            // The default button is No, so pressing Enter does not remove the answer.
            var confirm = MessageBox.Show(
                FindForm(),
                "Forget this answer?\r\n\r\n" + answer
                    + "\r\n\r\nThe tool asks again the next time this situation comes up. This cannot be undone.",
                "Forget answer",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            // Forget returns null on success; any text it returns is shown as a warning, not in
            // the status line.
            var problem = Forget(row);
            if (problem == null)
            {
                StatusMessage?.Invoke("Answer forgotten: the tool asks again.");
            }
            else
            {
                MessageBox.Show(FindForm(), problem, "Memory", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Forget one decision in the file of the row's scope. Returns a user-facing problem (the file
        /// could not be read or written, or the answer was already gone) or null after the removal.
        /// </summary>
        internal string Forget(DecisionRow row)
        {
            try
            {
                // The row's own scope path is used, and only that one id is passed. The returned
                // list holds whatever was removed, so an empty list means the id was no longer
                // there.
                var removed = DecisionMemory.Forget(
                    row.Scope.Path,
                    new[] { row.Decision.Id },
                    out _);
                if (removed.Count == 0)
                {
                    // Even when nothing was removed the file changed underneath, so the list is
                    // re-read and listeners are told, before the problem is returned.
                    ReloadRows();
                    Changed?.Invoke();
                    return "The answer is no longer in the file (another process removed it).";
                }
            }
            catch (MemoryFileException ex)
            {
                // Messages of MemoryFileException are shown as they are; any other failure gets a
                // prefix. In both cases the list is left unchanged.
                return ex.Message;
            }
            catch (Exception ex)
            {
                return "The answer could not be removed: " + ex.Message;
            }
            // ReloadRows re-reads the currently selected scope, then Changed lets the host refresh
            // its own views.
            ReloadRows();
            Changed?.Invoke();
            return null;
        }

        /// <summary>Open the file's project folder (the user area has no file until the first answer).</summary>
        void OpenFolder()
        {
            try
            {
                var scope = CurrentScope();
                // Uses the selected scope's folder when it exists. Otherwise it falls back to the
                // folder of the user memory file, which CreateDirectory then creates so Explorer
                // has something to open.
                var folder = scope != null ? Path.GetDirectoryName(scope.Path) : null;
                if (folder == null || !Directory.Exists(folder))
                {
                    folder = Path.GetDirectoryName(MemoryPaths.UserFile);
                }
                Directory.CreateDirectory(folder);
                // The folder is quoted so paths with spaces reach Explorer as one argument. Any
                // failure here, including a null folder, ends in the warning box below.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(FindForm(), "Could not open the folder: " + ex.Message, "Memory",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// What the list shows for a scope, in display order.
        /// </summary>
        internal IReadOnlyList<DecisionRow> ShownRows { get { return _shown; } }

        /// <summary>
        /// These accessors expose the panel's rows, scopes and controls to code in the same
        /// assembly.
        /// </summary>
        internal IReadOnlyList<DecisionRow> AllRows { get { return _rows; } }

        internal IReadOnlyList<MemoryScopeItem> Scopes { get { return _scopes; } }

        internal MemoryScopeItem SelectedScope { get { return CurrentScope(); } }

        /// <summary>
        /// Matches on the decision id within the shown rows only. A filtered-out or unknown id
        /// selects nothing; a match fires the list's selection handler, which updates Forget and
        /// the details.
        /// </summary>
        internal void SelectRow(string id)
        {
            var at = _shown.FindIndex(r => r.Decision.Id == id);
            if (at >= 0)
            {
                _list.Items[at].Selected = true;
            }
        }

        internal ToolStripComboBox KindFilter { get { return _kind; } }

        internal ToolStripTextBox FindBox { get { return _find; } }

        internal ToolStripButton ForgetButton { get { return _forget; } }

        /// <summary>
        /// A ListView that paints without flicker while rows are being added; everything else is the
        /// stock control.
        /// </summary>
        sealed class Buffered : ListView
        {
            public Buffered()
            {
                DoubleBuffered = true;
            }
        }
    }
}

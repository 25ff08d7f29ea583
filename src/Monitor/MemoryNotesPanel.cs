/*
 * Lists the memory notes of one chosen scope in a WinForms control, filters them, shows the
 * selected note in full and writes changes through MemoryStore. The owner passes scopes to Reload,
 * and the scope dropdown then drives ReloadRows, which takes rows and a possible file problem from
 * MemoryCatalog. RebuildList narrows those rows into _shown by archive state, kind and search
 * text, refills the list in the same order and restores the previous selection by Key. The action
 * buttons open MemoryNoteDialog or call the write methods, which all run through Guard; a
 * successful write rereads the file and raises Changed. The _loading flag keeps the dropdown and
 * the list from rebuilding while they are being refilled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Monitor
{
    // The Memory tab of the monitor: the notes the assistant keeps between sessions, either the
    // user's own (every model) or one model's, listed, filtered and edited here. MemoryStore does
    // the writing. A note the model never sees stays in the list, marked red, and the detail pane
    // says why.
    internal sealed class MemoryNotesPanel : UserControl
    {
        /// <summary>
        /// List and detail-pane colours: red marks hidden notes and errors, grey marks notes out of
        /// use and hints, and amber marks pinned notes.
        /// </summary>
        private static readonly Color AmberText = Color.FromArgb(0xa6, 0x70, 0x00);
        private static readonly Color RedText = Color.FromArgb(0xcf, 0x22, 0x2e);
        private static readonly Color GreyText = Color.FromArgb(0x78, 0x78, 0x78);

        private readonly MemoryCatalog _catalog;
        /// <summary>
        /// Bold font for headings in the detail pane, created once here and reused by every bold
        /// Append.
        /// </summary>
        private readonly Font _bold;

        private readonly ToolStripComboBox _scope = new ToolStripComboBox();
        private readonly ToolStripComboBox _kind = new ToolStripComboBox();
        private readonly ToolStripButton _showArchived = new ToolStripButton("Show archived/expired") { CheckOnClick = true };
        private readonly ToolStripTextBox _find = new ToolStripTextBox();
        private readonly ToolStripButton _new = new ToolStripButton("New note...");
        private readonly ToolStripButton _edit = new ToolStripButton("Edit...");
        private readonly ToolStripButton _pin = new ToolStripButton("Pin");
        private readonly ToolStripButton _archive = new ToolStripButton("Archive");
        private readonly ToolStripButton _delete = new ToolStripButton("Delete...");
        private readonly ToolStripLabel _count = new ToolStripLabel();
        private readonly ListView _list = new Buffered();
        private readonly RichTextBox _info = new RichTextBox();
        private readonly SplitContainer _split = new SplitContainer();

        /// <summary>
        /// The scopes last passed to Reload, in dropdown order; SelectScope searches this list.
        /// </summary>
        private List<MemoryScopeItem> _scopes = new List<MemoryScopeItem>();
        /// <summary>
        /// Every row of the current scope as read from the file, before any filter is applied.
        /// </summary>
        private List<MemoryRow> _rows = new List<MemoryRow>();
        /// <summary>
        /// The filtered rows, in the same order as _list.Items, so an index into one is an index
        /// into the other; RebuildList and SelectRow both rely on this.
        /// </summary>
        private List<MemoryRow> _shown = new List<MemoryRow>();
        private string _fileProblem;       // the scope's file will not read (shown instead of notes)
        private bool _loading;             // guards selection events while the list is rebuilt
        /// <summary>
        /// Set the first time the control is large enough to place the splitter, so the user's
        /// later drags are not overridden.
        /// </summary>
        private bool _layoutDone;

        public MemoryNotesPanel(MemoryCatalog catalog)
        {
            _catalog = catalog;
            _bold = new Font("Segoe UI", 9F, FontStyle.Bold);

            Dock = DockStyle.Fill;
            BuildLayout();
            // No scope is selected yet, so CurrentScope is null and every write button starts
            // disabled, while the detail pane shows the introduction for an empty list.
            UpdateButtons();
            ShowSelected();
        }

        // Raised after a note was written.
        public event Action Changed;

        // One line of feedback for the status strip (saved, deleted, could not be written, ...).
        public event Action<string> StatusMessage;

        /// <summary>
        /// Message from the catalog when the current scope's file will not read; null when the file
        /// is readable or when no scope is selected.
        /// </summary>
        public string FileProblem => _fileProblem;

        /// <summary>
        /// Scales a logical pixel size through MonitorUi.S; the toolbar, column and splitter sizes
        /// in this control go through it.
        /// </summary>
        private static int S(int pixels)
        {
            return MonitorUi.S(pixels);
        }

        private void BuildLayout()
        {
            ToolStrip filters = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System
            };
            _scope.DropDownStyle = ComboBoxStyle.DropDownList;
            _scope.Size = new Size(S(230), S(23));
            _scope.ToolTipText = "Whose notes: your own (every model) or one model's";
            // Reload sets the index while it refills the dropdown and then calls ReloadRows once
            // itself, so the handler skips that case.
            _scope.SelectedIndexChanged += delegate { if (!_loading) ReloadRows(); };

            _kind.DropDownStyle = ComboBoxStyle.DropDownList;
            _kind.Items.Add("All kinds");
            // Index 0 is the "All kinds" entry. RebuildList filters only when SelectedIndex is
            // above 0, and it reads the selected item as a string to compare it with the entry's
            // Kind.
            _kind.Items.AddRange(MemoryKinds.All.Cast<object>().ToArray());
            _kind.SelectedIndex = 0;
            // The kind, archive and search filters only re-filter the rows already in _rows; only
            // a change of scope rereads the file.
            _kind.SelectedIndexChanged += delegate { RebuildList(); };

            _showArchived.ToolTipText = "Archived notes and notes past their expiry stay in the file but are never briefed or recalled";
            _showArchived.CheckedChanged += delegate { RebuildList(); };

            _find.Size = new Size(S(170), S(23));
            _find.ToolTipText = "Find in the text, tags, kind and source";
            _find.TextChanged += delegate { RebuildList(); };

            _new.ToolTipText = "Write a note yourself; the assistant reads it in its next briefing";
            _new.Click += delegate { NewNote(); };
            MonitorTheme.MarkPrimary(_new);
            _edit.ToolTipText = "Change the text, tags or kind of the selected note";
            _edit.Click += delegate { EditSelected(); };
            _pin.Click += delegate { TogglePinSelected(); };
            _archive.Click += delegate { ToggleArchiveSelected(); };
            _delete.ToolTipText = "Remove the note from the file";
            _delete.Click += delegate { DeleteSelected(); };

            ToolStripButton folder = new ToolStripButton("Open memory folder", null, delegate { OpenMemoryFolder(); })
            {
                Alignment = ToolStripItemAlignment.Right
            };
            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;

            filters.Items.Add(new ToolStripLabel("Notes of:"));
            filters.Items.Add(_scope);
            filters.Items.Add(new ToolStripSeparator());
            filters.Items.Add(_kind);
            filters.Items.Add(_showArchived);
            filters.Items.Add(new ToolStripLabel("Find:"));
            filters.Items.Add(_find);

            ToolStrip actions = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System
            };
            actions.Items.Add(_new);
            actions.Items.Add(_edit);
            actions.Items.Add(_pin);
            actions.Items.Add(_archive);
            actions.Items.Add(_delete);
            actions.Items.Add(folder);
            actions.Items.Add(_count);

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;
            // Widths are logical pixels scaled by S; the numeric Uses column is right-aligned.
            foreach ((string name, int width) in new[] { ("Kind", 92), ("Text", 520), ("Tags", 160), ("Source", 75), ("Updated", 132), ("Uses", 45), ("State", 170) })
            {
                _list.Columns.Add(name, S(width), name == "Uses" ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            }
            // Buttons are refreshed before the details because both read the same selected row.
            _list.SelectedIndexChanged += delegate { UpdateButtons(); ShowSelected(); };
            _list.DoubleClick += delegate { EditSelected(); };

            _info.ReadOnly = true;
            _info.BackColor = SystemColors.Window;
            _info.BorderStyle = BorderStyle.FixedSingle;
            _info.Dock = DockStyle.Fill;
            _info.DetectUrls = false;
            _info.HideSelection = false;
            _info.Font = new Font("Segoe UI", 9F);

            _split.Dock = DockStyle.Fill;
            _split.Orientation = Orientation.Horizontal;
            _split.SplitterWidth = S(6);
            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_info);

            // Docking lays out the last-added control first, so the filter strip sits at the top,
            // the action strip goes below it and the split fills the rest.
            Controls.Add(_split);
            Controls.Add(actions);
            Controls.Add(filters);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Runs once, at the first size of at least 400 by 200 scaled pixels. It puts the
            // splitter at 52% of the height and never above 70 scaled pixels; for example, a
            // height of 600 gives 312.
            if (!_layoutDone && Height > S(200) && Width > S(400))
            {
                _layoutDone = true;
                // SplitterDistance throws when the value breaks the panels' minimum sizes.
                // _layoutDone is already set, so a failure keeps the default and is not retried.
                try { _split.SplitterDistance = Math.Max(S(70), _split.Height * 52 / 100); }
                catch (Exception) { /* division smaller than splitter minimum: keep the default */ }
            }
        }

        // ---- data ----------------------------------------------------------------------

        // The owner resolves the scopes (the user's memory and each known model's); the dropdown
        // keeps its selection when the list is refreshed, otherwise falls back to the first.
        public void Reload(List<MemoryScopeItem> scopes)
        {
            // The selected path is read before Clear, because clearing the items drops the
            // selection.
            string selected = (_scope.SelectedItem as MemoryScopeItem)?.Path;

            _scopes = scopes;
            // _loading stops the dropdown handler from reloading while items are re-added; the
            // finally block resets it even when filling fails.
            _loading = true;
            try
            {
                _scope.Items.Clear();
                foreach (MemoryScopeItem scope in scopes)
                {
                    _scope.Items.Add(scope);
                }
                // Matches on file path without regard to case. When the old path is gone,
                // FindIndex gives -1 and the first scope is chosen instead.
                int index = selected == null ? 0
                    : scopes.FindIndex(s => String.Equals(s.Path, selected, StringComparison.OrdinalIgnoreCase));
                _scope.SelectedIndex = index >= 0 ? index : 0;
            }
            finally
            {
                _loading = false;
            }
            // Reads the rows once, after the flag is cleared, for whichever scope ended up
            // selected.
            ReloadRows();
        }

        // Persisted choice on startup: match by memory file path; false when that model is gone.
        public bool SelectScope(string path)
        {
            // Setting SelectedIndex fires the dropdown handler, which rereads the rows of the
            // newly chosen scope.
            int index = _scopes.FindIndex(s => String.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }
            _scope.SelectedIndex = index;
            return true;
        }

        private MemoryScopeItem CurrentScope()
        {
            return _scope.SelectedItem as MemoryScopeItem;
        }

        private void ReloadRows()
        {
            MemoryScopeItem scope = CurrentScope();
            // With no scope selected, the list is cleared and no file problem is reported.
            if (scope == null)
            {
                _rows = new List<MemoryRow>();
                _fileProblem = null;
                RebuildList();
                return;
            }

            (List<MemoryRow> rows, string problem) = _catalog.Rows(scope);
            _rows = rows;
            _fileProblem = problem;
            RebuildList();
        }

        private void RebuildList()
        {
            // Returns while Reload or this method is refilling controls, so it does not rebuild
            // the list in the middle of a rebuild.
            if (_loading)
            {
                return;
            }

            // The selected row is remembered by Key so it can be reselected after the items are
            // recreated.
            string selectedKey = SelectedRow()?.Key;

            IEnumerable<MemoryRow> shown = _rows;
            if (!_showArchived.Checked)
            {
                // Out-of-use rows (archived or past expiry, according to the toggle's tooltip) are
                // dropped unless the toggle is checked.
                shown = shown.Where(r => !r.OutOfUse);
            }
            if (_kind.SelectedIndex > 0)
            {
                string kind = (string)_kind.SelectedItem;
                shown = shown.Where(r => r.Entry.Kind == kind);
            }
            string filter = _find.Text.Trim();
            // The trimmed search text matches without regard to case in the note text, any tag,
            // the kind, the source or the id. A blank search box filters nothing.
            if (filter.Length > 0)
            {
                shown = shown.Where(r => Contains(r.Entry.Text, filter)
                    || r.Entry.Tags.Any(t => Contains(t, filter))
                    || Contains(r.Entry.Kind, filter)
                    || Contains(r.Entry.Source, filter)
                    || Contains(r.Entry.Id, filter));
            }

            // The chained filters are evaluated here, once, and the result fixes the order the
            // list items follow.
            _shown = shown.ToList();

            // The list's own selection handler does not check _loading, so buttons and details are
            // refreshed once more after EndUpdate, from the final selection.
            _loading = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (MemoryRow row in _shown)
                {
                    _list.Items.Add(MakeItem(row));
                }
                if (selectedKey != null)
                {
                    // The selection comes back only if the same key is still shown. Otherwise
                    // nothing is selected and the detail pane falls back to the introduction.
                    int index = _shown.FindIndex(r => r.Key == selectedKey);
                    if (index >= 0)
                    {
                        _list.Items[index].Selected = true;
                        _list.Items[index].EnsureVisible();
                    }
                }
            }
            finally
            {
                _list.EndUpdate();
                _loading = false;
            }

            int hidden = _rows.Count - _shown.Count;
            // The file problem takes precedence over the other states. For example, 10 rows with 7
            // passing the filters gives "7 shown, 3 filtered out", and with all 10 passing it
            // gives "10 shown".
            _count.Text = _fileProblem != null ? "File not readable"
                : _rows.Count == 0 ? "No notes"
                : $"{_shown.Count} shown" + (hidden > 0 ? $", {hidden} filtered out" : String.Empty);

            UpdateButtons();
            ShowSelected();
        }

        private static bool Contains(string haystack, string needle)
        {
            // A null field never matches; the comparison is ordinal and ignores case.
            return haystack != null
                && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static ListViewItem MakeItem(MemoryRow row)
        {
            MemoryEntry entry = row.Entry;
            // Tag keeps the row so SelectedRow can recover it. The Text column gets OneLine with a
            // limit of 220, while the tooltip carries the whole text through Visible.
            var item = new ListViewItem(entry.Kind)
            {
                Tag = row,
                SubItems =
                {
                    MemoryCatalog.OneLine(entry.Text, 220),
                    MemoryCatalog.Visible(String.Join(", ", entry.Tags), false),
                    entry.Source,
                    MemoryCatalog.Age(entry.UpdatedUtc),
                    entry.Uses.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    row.State
                },
                ToolTipText = MemoryCatalog.Visible(entry.Text, true)
            };
            // Precedence runs from hidden, to out of use, to pinned, so a hidden note that is
            // pinned is still red.
            item.ForeColor = row.Hidden ? RedText
                : row.OutOfUse ? GreyText
                : entry.Pinned ? AmberText
                : SystemColors.WindowText;
            return item;
        }

        private MemoryRow SelectedRow()
        {
            // MultiSelect is off, so the first selected item is the only one.
            return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as MemoryRow : null;
        }

        private void UpdateButtons()
        {
            MemoryRow row = SelectedRow();
            // Every write needs a current scope whose file reads. New needs nothing more, and the
            // other four buttons also need a selected row.
            bool haveFile = _fileProblem == null && CurrentScope() != null;
            _new.Enabled = haveFile;
            _edit.Enabled = haveFile && row != null;
            _pin.Enabled = haveFile && row != null;
            _archive.Enabled = haveFile && row != null;
            _delete.Enabled = haveFile && row != null;
            // With no selection the comparison with true is false, so the buttons read "Pin" and
            // "Archive".
            _pin.Text = row?.Entry.Pinned == true ? "Unpin" : "Pin";
            _pin.ToolTipText = row?.Entry.Pinned == true
                ? "Stop opening every briefing with this note (it can expire again)"
                : "Open every briefing with this note; it never expires";
            _archive.Text = row?.Archived == true ? "Restore" : "Archive";
            _archive.ToolTipText = row?.Archived == true
                ? "Make the note active again"
                : "Keep the note but stop briefing and recalling it";
        }

        private void ShowSelected()
        {
            // The pane is rebuilt from scratch on each call, and the cases are checked in order:
            // file problem, then no selection, then the full note.
            _info.Clear();
            if (_fileProblem != null)
            {
                Append(_fileProblem + "\r\n\r\n", RedText, bold: true);
                Append("Open the memory folder to look at the file. Nothing is written to it from here either.", GreyText);
                return;
            }

            MemoryRow row = SelectedRow();
            if (row == null)
            {
                Append("Notes are what the assistant remembers between sessions: preferences, decisions, facts, lessons and handoffs. They are notes, not instructions: they never change a safety rule.\r\n\r\n", GreyText);
                Append(_rows.Count == 0
                    ? "There are no notes here yet. \"New note...\" writes one; the assistant adds its own with obdedor_memory."
                    : "Select a note to see it in full, with what it rests on.", GreyText);
                return;
            }

            MemoryEntry entry = row.Entry;
            Append(entry.Kind + "  -  " + row.State + "\r\n", bold: true);
            Append(entry.Text + "\r\n\r\n");
            Append("Tags: ", bold: true);
            Append((entry.Tags.Count == 0 ? "(none)" : String.Join(", ", entry.Tags)) + "\r\n");
            Append("Source: ", bold: true);
            // The client is shown in parentheses only when it is set.
            Append($"{entry.Source}" + (String.IsNullOrEmpty(entry.Client) ? String.Empty : $" ({entry.Client})") + "    ");
            Append("Scope: ", bold: true);
            // A scope of "user" reads as every model; any other scope is shown with the entry's
            // model name.
            Append((entry.Scope == "user" ? "every model" : "model " + entry.Model) + "\r\n");
            Append("Created ", bold: true);
            Append(MemoryCatalog.Age(entry.CreatedUtc) + "    ");
            Append("Updated ", bold: true);
            Append(MemoryCatalog.Age(entry.UpdatedUtc) + "\r\n");
            Append("Recalled ", bold: true);
            // The last-use and expiry parts appear only when those nullable dates have values.
            Append($"{entry.Uses} time(s)" + (entry.LastUsedUtc is DateTime last ? $", last {MemoryCatalog.Age(last)}" : String.Empty));
            if (entry.ExpiresUtc is DateTime expires)
            {
                Append("    Expires ", bold: true);
                // A pinned note still shows its stored expiry, followed by "(pinned: never)",
                // because pinning suspends expiry.
                Append(MemoryCatalog.Age(expires) + (entry.Pinned ? " (pinned: never)" : String.Empty));
            }
            Append("\r\n");

            MemoryEvidence evidence = entry.Evidence;
            // Only the non-empty evidence lists are printed; references are joined with semicolons
            // because a single reference may itself contain commas.
            if (evidence != null && !evidence.IsEmpty)
            {
                Append("\r\nEvidence\r\n", bold: true);
                if (evidence.CallIds.Count > 0)
                {
                    Append("Activity calls: " + String.Join(", ", evidence.CallIds) + "\r\n");
                }
                if (evidence.Objects.Count > 0)
                {
                    Append("Model objects: " + String.Join(", ", evidence.Objects) + "\r\n");
                }
                if (evidence.Refs.Count > 0)
                {
                    Append("References: " + String.Join("; ", evidence.Refs) + "\r\n");
                }
            }
            if (row.Hidden)
            {
                // The row's problems are listed under the warning, one per line.
                Append("\r\nThis note breaks a rule, so the model never sees it. It stays in the file untouched until you edit or delete it.\r\n", RedText, bold: true);
                foreach (string problem in row.Problems)
                {
                    Append("  " + problem + "\r\n", RedText);
                }
            }
            Append("\r\nid " + entry.Id + "\r\n", GreyText);

            // AppendText leaves the caret at the end, so the caret is moved back to scroll the
            // pane to the top.
            _info.SelectionStart = 0;
            _info.SelectionLength = 0;
            _info.ScrollToCaret();
        }

        private void Append(string text, Color? color = null, bool bold = false)
        {
            // The caret is placed at the end with no selection, so the colour and font set next
            // apply to the appended run only. The text passes through Visible with true before it
            // is inserted.
            _info.SelectionStart = _info.TextLength;
            _info.SelectionLength = 0;
            _info.SelectionColor = color ?? SystemColors.WindowText;
            _info.SelectionFont = bold ? _bold : _info.Font;
            _info.AppendText(MemoryCatalog.Visible(text, true));
        }

        // ---- actions --------------------------------------------------------------------

        private void NewNote()
        {
            // The scope is captured when the dialog opens, so the write goes to that scope even if
            // the dropdown changes meanwhile. AddNote's result, null or a message, goes back to
            // the dialog through the callback, and the status line is set only when the dialog
            // ends with OK.
            MemoryScopeItem scope = CurrentScope();
            if (scope == null)
            {
                return;
            }
            using (var dialog = new MemoryNoteDialog("New note", Where(scope), "note", String.Empty, String.Empty, true,
                (kind, text, tags) => AddNote(scope, kind, text, tags)))
            {
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    Say("Note saved.");
                }
            }
        }

        private void EditSelected()
        {
            MemoryRow row = SelectedRow();
            if (row == null)
            {
                return;
            }
            // Tags are prefilled joined by ", ", which SplitTags splits apart again on save.
            using (var dialog = new MemoryNoteDialog("Edit note", Where(row.Scope), row.Entry.Kind, row.Entry.Text,
                String.Join(", ", row.Entry.Tags), true, (kind, text, tags) => EditNote(row, kind, text, tags)))
            {
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    Say("Note saved.");
                }
            }
        }

        private void TogglePinSelected()
        {
            MemoryRow row = SelectedRow();
            if (row != null)
            {
                // Report shows the status line on success and an error box on failure.
                Report(TogglePin(row), row.Entry.Pinned ? "Note unpinned." : "Note pinned.");
            }
        }

        private void ToggleArchiveSelected()
        {
            MemoryRow row = SelectedRow();
            if (row != null)
            {
                Report(ToggleArchive(row), row.Archived ? "Note restored." : "Note archived.");
            }
        }

        private void DeleteSelected()
        {
            MemoryRow row = SelectedRow();
            if (row == null)
            {
                return;
            }
            // The default button is No (Button2), so pressing Enter does not delete the note.
            DialogResult answer = MessageBox.Show(FindForm(),
                "Delete this " + row.Entry.Kind + " note from the memory?\r\n\r\n\"" + MemoryCatalog.OneLine(row.Entry.Text, 200) + "\"\r\n\r\nThis cannot be undone. (Archive keeps it without using it.)",
                "Delete note", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.Yes)
            {
                Report(Delete(row), "Note deleted.");
            }
        }

        // ---- writes ---------------------------------------------------------------------
        // Each returns null on success or the message to show.

        internal string AddNote(MemoryScopeItem scope, string kind, string text, string tagsText)
        {
            // A user scope stores "user" with no model. Any other scope stores "project" with the
            // model name from the catalog. Text is trimmed and the tags are split and then cleaned
            // before the store adds the entry.
            return Guard(() =>
            {
                var entry = new MemoryEntry
                {
                    Scope = scope.IsUser ? "user" : "project",
                    Model = scope.IsUser ? null : MemoryCatalog.ModelNameFor(scope),
                    Kind = kind,
                    Text = text.Trim(),
                    Tags = MemoryValidation.CleanTags(SplitTags(tagsText)),
                    Source = "user",
                    Client = "monitor"
                };
                MemoryStore.Add(scope.Path, entry);
            });
        }

        internal string EditNote(MemoryRow row, string kind, string text, string tagsText)
        {
            return Guard(() =>
            {
                // Update returns null when the id is no longer in the file; that case is thrown as
                // a file error so Guard returns it as the message.
                MemoryEntry stored = MemoryStore.Update(row.Scope.Path, row.Entry.Id, entry =>
                {
                    entry.Kind = kind;
                    entry.Text = text.Trim();
                    entry.Tags = MemoryValidation.CleanTags(SplitTags(tagsText));
                });
                if (stored == null)
                {
                    throw new MemoryFileException("The note is no longer in the file (another process removed it).");
                }
            });
        }

        internal string TogglePin(MemoryRow row)
        {
            // The new value is the opposite of the pinned state shown in the row, not of the value
            // currently in the file.
            return Guard(() => RequireFound(MemoryStore.Update(row.Scope.Path, row.Entry.Id, entry => entry.Pinned = !row.Entry.Pinned)));
        }

        internal string ToggleArchive(MemoryRow row)
        {
            // The new status is decided from the displayed row: an archived row becomes "active"
            // and any other becomes "archived".
            return Guard(() => RequireFound(MemoryStore.Update(row.Scope.Path, row.Entry.Id,
                entry => entry.Status = row.Archived ? "active" : "archived")));
        }

        internal string Delete(MemoryRow row)
        {
            return Guard(() =>
            {
                // Delete returns the ids it removed, so an empty result means the note was already
                // gone.
                IReadOnlyList<string> removed = MemoryStore.Delete(row.Scope.Path, new[] { row.Entry.Id });
                if (removed.Count == 0)
                {
                    throw new MemoryFileException("The note is no longer in the file (another process removed it).");
                }
            });
        }

        private static void RequireFound(MemoryEntry stored)
        {
            if (stored == null)
            {
                throw new MemoryFileException("The note is no longer in the file (another process removed it).");
            }
        }

        private static IEnumerable<string> SplitTags(string text)
        {
            // Splits on commas, semicolons and line breaks and drops empty pieces: "a, b;;c" gives
            // "a", " b" and "c" before CleanTags runs.
            return text.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private string Guard(Action write)
        {
            // Validation and file errors return their own messages, and any other exception gets a
            // generic prefix. Only on success are the rows reread and Changed raised, so after a
            // failure the list stays as it was.
            try
            {
                write();
            }
            catch (MemoryValidationException error)
            {
                return error.Message;
            }
            catch (MemoryFileException error)
            {
                return error.Message;
            }
            catch (Exception error)
            {
                return "The memory could not be written: " + error.Message;
            }
            ReloadRows();
            Changed?.Invoke();
            return null;
        }

        private void Report(string error, string done)
        {
            // A null error means success and gives a status line; any other value is shown in a
            // message box.
            if (error == null)
            {
                Say(done);
                return;
            }
            MessageBox.Show(FindForm(), error, "Memory", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        private void Say(string message)
        {
            StatusMessage?.Invoke(message);
        }

        private static string Where(MemoryScopeItem scope)
        {
            // Header text for the note dialog that says which scope the note belongs to.
            return scope.IsUser
                ? "Your notes: kept for every model."
                : scope.Label + ": kept for this model only.";
        }

        private void OpenMemoryFolder()
        {
            try
            {
                // Opens the folder of the current scope's file when that file exists, and the user
                // memory file's folder otherwise. CreateDirectory makes sure the folder exists
                // before Explorer opens it, and the path is quoted so spaces survive.
                string folder = CurrentScope() is MemoryScopeItem scope && File.Exists(scope.Path)
                    ? Path.GetDirectoryName(scope.Path)
                    : Path.GetDirectoryName(MemoryPaths.UserFile);
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
            }
            catch (Exception error)
            {
                MessageBox.Show(FindForm(), "Could not open the memory folder: " + error.Message, "Memory", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        // ---- inspection seams for the tests ----------------------------------------------

        internal IReadOnlyList<MemoryRow> ShownRows => _shown;
        /// <summary>
        /// Test access to the filtered and unfiltered rows.
        /// </summary>
        internal IReadOnlyList<MemoryRow> AllRows => _rows;

        internal void SelectRow(string id)
        {
            // Indexes into _shown match _list.Items because RebuildList builds both in one loop;
            // an id that is not shown selects nothing.
            int index = _shown.FindIndex(r => r.Entry.Id == id);
            if (index >= 0)
            {
                _list.Items[index].Selected = true;
            }
        }

        internal ToolStripComboBox KindFilter => _kind;
        internal ToolStripButton ShowArchivedButton => _showArchived;
        internal ToolStripTextBox FindBox => _find;

        // Flicker-free redraws while the list is rebuilt under a filter.
        private sealed class Buffered : ListView
        {
            /// <summary>
            /// DoubleBuffered is protected on Control, so a subclass is needed to switch it on.
            /// </summary>
            public Buffered()
            {
                DoubleBuffered = true;
            }
        }
    }
}

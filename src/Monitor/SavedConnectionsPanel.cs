/*
 * Lists the saved connection entries read from the configured libraries, with two filter combo
 * boxes and a find box above the list, and the selected entry's sketch and details below it.
 * Reload reads every row and refills the two combo boxes, keeping earlier choices that still
 * exist. RebuildList then filters the rows into _shown, refills the list and restores the earlier
 * selection by a path-plus-name key, and ShowSelected redraws the sketch and the text for that
 * row. The shared _loading flag stops the events raised during these refills from rebuilding or
 * redrawing halfway. RefreshIfChanged re-reads only when the library fingerprint differs from the
 * last one seen, and ForceRefresh clears that fingerprint after this panel's own copy or delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Every connection saved on this PC: in the open project, in its local library and in the office
    /// library, whichever project it came from. A detailer works from his own project, so the question
    /// "what do we have for connecting a secondary to a primary, and how is it built" is asked of all of
    /// them. What is listed is read from the library files themselves.
    /// </summary>
    internal sealed class SavedConnectionsPanel : UserControl
    {
        // First combo box item: everything, including the office library.
        private const string AllLibraries = "All projects and libraries";
        /// <summary>
        /// Kind filter item that lets every kind through; Reload adds the real kinds after it.
        /// </summary>
        private const string AllKinds = "All kinds";

        /// <summary>
        /// Passed to ConfigFileEditor.TargetPath on every Settings call, so the config is loaded
        /// afresh each time rather than kept in memory.
        /// </summary>
        private readonly string _configFile;
        /// <summary>
        /// Last library fingerprint seen by RefreshIfChanged; null makes the next call reload
        /// whatever the fingerprint is.
        /// </summary>
        private string _fingerprint;
        /// <summary>
        /// Set while the combo boxes or the list are being refilled; RebuildList and the list's
        /// selection handler return at once while it is set.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set once the splitters have been placed for the first time, so later resizes keep the
        /// positions the detailer dragged them to.
        /// </summary>
        private bool _layoutDone;

        private readonly ToolStripComboBox _library = new ToolStripComboBox();
        private readonly ToolStripComboBox _kind = new ToolStripComboBox();
        private readonly ToolStripTextBox _find = new ToolStripTextBox();
        private readonly ToolStripButton _apply = new ToolStripButton("Copy apply request");
        private readonly ToolStripButton _modify = new ToolStripButton("Copy modify request");
        private readonly ToolStripButton _copy = new ToolStripButton("Copy to...");
        private readonly ToolStripButton _delete = new ToolStripButton("Delete...");
        private readonly ToolStripButton _openPicture = new ToolStripButton("Open sketch");
        private readonly ToolStripLabel _count = new ToolStripLabel();
        /// <summary>
        /// Buffered is the double-buffered ListView declared near the end of this class.
        /// </summary>
        private readonly ListView _list = new Buffered();
        private readonly PictureBox _picture = new PictureBox();
        private readonly Label _pictureNote = new Label();
        private readonly RichTextBox _info = new RichTextBox();
        private readonly SplitContainer _split = new SplitContainer();
        private readonly SplitContainer _detailSplit = new SplitContainer();
        /// <summary>
        /// Used for the bold runs in _info and disposed in Dispose.
        /// </summary>
        private readonly Font _bold = new Font("Segoe UI", 9F, FontStyle.Bold);

        /// <summary>
        /// Every entry found by the last Reload, unfiltered; it feeds the two combo boxes and the
        /// total in the count label.
        /// </summary>
        private List<IndexedConnection> _rows = new List<IndexedConnection>();
        /// <summary>
        /// Rows that pass the current filters, in the same order as _list.Items, so an index into
        /// one is an index into the other; RebuildList and SelectRow both rely on this.
        /// </summary>
        private List<IndexedConnection> _shown = new List<IndexedConnection>();
        /// <summary>
        /// Messages collected by ReadAll during the last Reload; up to eight of them are shown in
        /// amber when nothing is selected.
        /// </summary>
        private List<string> _notes = new List<string>();

        public SavedConnectionsPanel(string configFile)
        {
            // No library is read here: _rows stays empty until RefreshIfChanged or ForceRefresh is
            // called, so the panel first shows only the help text.
            _configFile = configFile;
            Dock = DockStyle.Fill;
            BuildLayout();
            UpdateButtons();
            ShowSelected();
        }

        /// <summary>
        /// Raised with a one-line message for the host to show: read failures, copies, deletes and
        /// clipboard results.
        /// </summary>
        public event Action<string> StatusMessage;

        // --- layout ---------------------------------------------------------

        private static int S(int pixels) { return MonitorUi.S(pixels); }

        /// <summary>
        /// Settings are rebuilt from the config file on every call, so a changed connections
        /// location or projects folder takes effect on the next refresh, copy or folder open. The
        /// third constructor argument is passed as null.
        /// </summary>
        private ConnectionLibrarySettings Settings()
        {
            TeklaMcpServerConfig config = ConfigFileEditor.Load(ConfigFileEditor.TargetPath(_configFile), out string error);
            return new ConnectionLibrarySettings(
                config.Connections.Location, config.ResolveProjectsFolder(), null);
        }

        private void BuildLayout()
        {
            // Filter strip holding the library, kind and find boxes; each change only re-filters
            // _rows in memory and never re-reads a file.
            ToolStrip tools = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System,
            };
            _library.DropDownStyle = ComboBoxStyle.DropDownList;
            _library.Size = new Size(S(260), S(23));
            _library.ToolTipText = "One project or library, or everything saved on this PC";
            _library.Items.Add(AllLibraries);
            // The handler is attached only after this first selection, so setting index 0 here
            // does not run RebuildList while the layout is still half built.
            _library.SelectedIndex = 0;
            _library.SelectedIndexChanged += (_, __) => RebuildList();

            _kind.DropDownStyle = ComboBoxStyle.DropDownList;
            _kind.Items.Add(AllKinds);
            // As with the library box, index 0 is set before the handler is attached.
            _kind.SelectedIndex = 0;
            _kind.SelectedIndexChanged += (_, __) => RebuildList();

            _find.Size = new Size(S(190), S(23));
            _find.ToolTipText = "Find in the name, profiles, description, source, project and saved numbers, e.g. IPE300 or M20";
            _find.TextChanged += (_, __) => RebuildList();

            tools.Items.Add(new ToolStripLabel("Saved in:"));
            tools.Items.Add(_library);
            tools.Items.Add(new ToolStripSeparator());
            tools.Items.Add(_kind);
            tools.Items.Add(new ToolStripLabel("Find:"));
            tools.Items.Add(_find);

            // Action strip holding the two clipboard requests, copy, delete and the sketch and
            // folder openers; UpdateButtons enables them from the current selection.
            ToolStrip actions = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System,
            };
            _apply.ToolTipText = "Put a request on the clipboard, to paste to the assistant: apply this connection, after a dry run you can check";
            _apply.Click += (_, __) => CopyRequest(ApplyRequest);
            _modify.ToolTipText = "Put a request on the clipboard, to paste to the assistant and finish in your own words: change this connection";
            _modify.Click += (_, __) => CopyRequest(ModifyRequest);
            _copy.ToolTipText = "Copy the entry and its sketch into another project's library or the office library; the model does not change";
            _copy.Click += (_, __) => CopySelected();
            _delete.ToolTipText = "Remove the entry and its sketch from its library file; the model does not change";
            _delete.Click += (_, __) => DeleteSelected();
            _openPicture.ToolTipText = "Open the sketch at full size";
            _openPicture.Click += (_, __) => OpenPicture();

            MonitorTheme.MarkPrimary(_apply);
            // Right alignment puts the shown-of-total count at the far end of the action strip.
            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;

            actions.Items.Add(_apply);
            actions.Items.Add(_modify);
            actions.Items.Add(new ToolStripSeparator());
            actions.Items.Add(_copy);
            actions.Items.Add(_delete);
            actions.Items.Add(new ToolStripSeparator());
            actions.Items.Add(_openPicture);
            actions.Items.Add(new ToolStripButton("Open folder", null, (_, __) => OpenFolder()));
            actions.Items.Add(_count);

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;
            // Column order must match the sub-item order in MakeItem; each width goes through S
            // like every other size in this panel.
            foreach ((string title, int width) in new[]
            {
                ("Name", 230), ("Saved in", 170), ("Kind", 120),
                ("Main member", 105), ("Framing in", 105), ("Sketch", 80),
                ("Saved", 125), ("Owner", 90), ("Description", 380),
            })
            {
                _list.Columns.Add(title, S(width));
            }
            // Clearing and refilling the items in RebuildList raises this event for each change,
            // so it is ignored while _loading is set; RebuildList calls UpdateButtons and
            // ShowSelected itself once it is done.
            _list.SelectedIndexChanged += (_, __) =>
            {
                if (_loading)
                {
                    return;
                }
                UpdateButtons();
                ShowSelected();
            };

            _picture.Dock = DockStyle.Fill;
            _picture.SizeMode = PictureBoxSizeMode.Zoom;
            _picture.BackColor = Color.White;
            _picture.Cursor = Cursors.Hand;
            // Double-clicking the sketch does the same as the Open sketch button.
            _picture.DoubleClick += (_, __) => OpenPicture();
            _pictureNote.Dock = DockStyle.Top;
            _pictureNote.AutoSize = false;
            _pictureNote.Height = S(22);
            _pictureNote.ForeColor = GreyText;
            _pictureNote.TextAlign = ContentAlignment.MiddleLeft;

            Panel pictureHolder = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            pictureHolder.Controls.Add(_picture);
            // The note is added after the picture: WinForms docks the last-added control first, so
            // the Top note takes its strip and the Fill picture takes what is left below it.
            pictureHolder.Controls.Add(_pictureNote);

            _info.ReadOnly = true;
            _info.BackColor = SystemColors.Window;
            _info.BorderStyle = BorderStyle.FixedSingle;
            _info.Dock = DockStyle.Fill;
            _info.DetectUrls = false;
            _info.HideSelection = false;
            _info.Font = new Font("Segoe UI", 9F);

            // Left as the default vertical split, so the sketch sits on the left and the details
            // text on the right.
            _detailSplit.Dock = DockStyle.Fill;
            _detailSplit.SplitterWidth = S(6);
            _detailSplit.Panel1.Controls.Add(pictureHolder);
            _detailSplit.Panel2.Controls.Add(_info);

            _split.Dock = DockStyle.Fill;
            // Horizontal orientation puts the list above and the sketch and details below.
            _split.Orientation = Orientation.Horizontal;
            _split.SplitterWidth = S(6);
            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_detailSplit);

            // The last-added control docks first, so the filter strip ends up at the very top, the
            // action strip below it, and _split fills the rest.
            Controls.Add(_split);
            Controls.Add(actions);
            Controls.Add(tools);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Runs once, at the first size where the panel is at least S(400) wide and S(200)
            // high, because earlier sizes would place the splitters against a smaller window.
            if (!_layoutDone && Height > S(200) && Width > S(400))
            {
                _layoutDone = true;
                try
                {
                    // The list gets 38% of the height and never less than S(90): a 600-pixel split
                    // gives it 228. The sketch side gets 62% of the detail width and never less
                    // than S(200): a 1000-pixel width gives it 620.
                    _split.SplitterDistance = Math.Max(S(90), _split.Height * 38 / 100);
                    _detailSplit.SplitterDistance = Math.Max(S(200), _detailSplit.Width * 62 / 100);
                }
                catch (Exception)
                {
                    // Splitting that does not fit this window width: the default is used.
                }
            }
        }

        /// <summary>
        /// Disposes the sketch copy on show and the bold font; the child controls in Controls are
        /// disposed by the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearPicture();
                _bold.Dispose();
            }
            base.Dispose(disposing);
        }

        // --- loading --------------------------------------------------------

        /// <summary>Cheap on the off minutes: the library files are re-read only when they changed.</summary>
        public void RefreshIfChanged()
        {
            try
            {
                // An equal fingerprint means no library is re-read and nothing is redrawn.
                string fingerprint = ConnectionLibraryIndex.Fingerprint(Settings());
                if (fingerprint == _fingerprint)
                {
                    return;
                }
                _fingerprint = fingerprint;
                Reload();
            }
            catch (Exception e)
            {
                // Any failure, whether an unreadable config or an unreadable library, ends up here
                // as a status message, and the list keeps its previous rows.
                StatusMessage?.Invoke("The saved connections could not be read: " + e.Message);
            }
        }

        /// <summary>After a change made from this panel: re-read and redraw now.</summary>
        public void ForceRefresh()
        {
            // With the stored fingerprint cleared, the comparison in RefreshIfChanged cannot
            // match, so the libraries are read even if nothing about them moved.
            _fingerprint = null;
            RefreshIfChanged();
        }

        /// <summary>
        /// Re-reads every library, rebuilds both filter combo boxes from what was found, keeps the
        /// earlier choices where they still exist, and then filters the list.
        /// </summary>
        private void Reload()
        {
            // A new list on each reload, so messages from an earlier read do not linger.
            _notes = new List<string>();
            _rows = ConnectionLibraryIndex.ReadAll(Settings(), _notes);

            // Taken before the items are cleared, because clearing drops the selected item.
            string library = _library.SelectedItem as string;
            string kind = _kind.SelectedItem as string;
            // Clearing and re-selecting items raises SelectedIndexChanged; with the flag set,
            // RebuildList returns instead of filtering against half-filled boxes.
            _loading = true;
            try
            {
                _library.Items.Clear();
                _library.Items.Add(AllLibraries);
                // Projects are listed in the order first met in _rows, and names that differ only
                // in case are merged under the first spelling met.
                foreach (string project in _rows.Select(r => r.Project).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    _library.Items.Add(project);
                }
                // Keep what the detailer was looking at, unless that library is gone now.
                _library.SelectedItem = library != null && _library.Items.Contains(library) ? library : AllLibraries;

                _kind.Items.Clear();
                _kind.Items.Add(AllKinds);
                // Kinds are compared and sorted ordinally, so the comparison is case-sensitive and
                // capitals sort before lowercase letters, unlike the project list above.
                foreach (string word in _rows.Select(KindOf).Distinct(StringComparer.Ordinal).OrderBy(w => w, StringComparer.Ordinal))
                {
                    _kind.Items.Add(word);
                }
                _kind.SelectedItem = kind != null && _kind.Items.Contains(kind) ? kind : AllKinds;
            }
            finally
            {
                _loading = false;
            }
            // Runs once after _loading is cleared, so the list is filtered against the final combo
            // box choices.
            RebuildList();
        }

        private static string KindOf(IndexedConnection row)
        {
            // This one value serves as the kind filter, the Kind column, the kind line in the
            // details and a find target, so all four always agree.
            return ConnectionRepeats.KindWords(row.Entry.Tool, row.Entry.Component);
        }

        /// <summary>Identifies a row across refreshes, so the selection survives a reload.</summary>
        private static string Key(IndexedConnection row)
        {
            // Two entries with the same name in different library files get different keys, so the
            // right one is reselected.
            return row.Location.Path + "|" + row.Entry.Name;
        }

        /// <summary>
        /// Filters _rows by library, then kind, then find text, refills the list, and reselects the
        /// previously selected row if it still passes every filter.
        /// </summary>
        private void RebuildList()
        {
            // Filter events raised while Reload refills the combo boxes are dropped here; Reload
            // calls this once itself when it has finished.
            if (_loading)
            {
                return;
            }
            // Taken before the list is cleared, because clearing loses the selection.
            IndexedConnection selected = SelectedRow();
            string selectedKey = selected == null ? null : Key(selected);

            IEnumerable<IndexedConnection> rows = _rows;
            if (_library.SelectedItem is string library && library != AllLibraries)
            {
                // The case-insensitive comparison matches the way Reload merged project names, so
                // a listed project always matches its own rows.
                rows = rows.Where(r => string.Equals(r.Project, library, StringComparison.OrdinalIgnoreCase));
            }
            if (_kind.SelectedItem is string kind && kind != AllKinds)
            {
                rows = rows.Where(r => KindOf(r) == kind);
            }
            // Trimmed, so a find box holding only spaces filters nothing.
            string text = _find.Text.Trim();
            if (text.Length > 0)
            {
                rows = rows.Where(r => Matches(r, text));
            }
            // Built once, so the filters run a single time and the positions in _shown line up
            // with the list items added below.
            _shown = rows.ToList();

            // Selecting the restored item raises the list's selection handler; with _loading set
            // it returns, and UpdateButtons and ShowSelected run once after the loop.
            _loading = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (IndexedConnection row in _shown)
                {
                    _list.Items.Add(MakeItem(row));
                }
                if (selectedKey != null)
                {
                    // If the row no longer passes the filters, nothing is selected and
                    // ShowSelected below shows the help text.
                    int again = _shown.FindIndex(r => Key(r) == selectedKey);
                    if (again >= 0)
                    {
                        _list.Items[again].Selected = true;
                        _list.Items[again].EnsureVisible();
                    }
                }
            }
            finally
            {
                _list.EndUpdate();
                _loading = false;
            }

            // Projects are counted across all rows, not only the shown ones: for example "3 of 40
            // in 5 project(s)".
            int projects = _rows.Select(r => r.Project).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            _count.Text = _rows.Count == 0
                ? "None saved yet"
                : $"{_shown.Count} of {_rows.Count} in {projects} project(s)";
            UpdateButtons();
            ShowSelected();
        }

        /// <summary>
        /// Case-insensitive substring search, first across the entry's text fields, its project and
        /// its kind, then across its saved argument lines.
        /// </summary>
        private static bool Matches(IndexedConnection row, string text)
        {
            ConnectionLibraryEntry e = row.Entry;
            return new[] { e.Name, e.Description, e.PrimaryProfile, e.SecondaryProfile, e.Source, row.Project, KindOf(row) }
                .Any(t => Contains(t, text))
                // Plates and bolts numbers too, so a thickness or a diameter can be found.
                || ConnectionRepeats.ArgumentLines(e.Arguments, 200)
                    .Any(l => Contains(l, text));
        }

        private static bool Contains(string haystack, string needle)
        {
            // A null field never matches, so an entry without a description or a profile is simply
            // skipped for that field.
            return haystack != null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static ListViewItem MakeItem(IndexedConnection row)
        {
            ConnectionLibraryEntry e = row.Entry;
            // Tag holds the row so SelectedRow can read it back; missing profiles and owner become
            // empty cells.
            return new ListViewItem(e.Name)
            {
                Tag = row,
                SubItems =
                {
                    row.Project,
                    KindOf(row),
                    e.PrimaryProfile ?? string.Empty,
                    e.SecondaryProfile ?? string.Empty,
                    SketchWord(row),
                    MemoryCatalog.Age(e.SavedUtc),
                    e.OwnerName ?? string.Empty,
                    MemoryCatalog.OneLine(e.Description ?? string.Empty, 220),
                },
                ToolTipText = MemoryCatalog.Visible((e.Description ?? e.Name) + "\r\n" + row.Project, true),
            };
        }

        private static string SketchWord(IndexedConnection row)
        {
            // Three states come from the picture lookup: none found, found and current, or found
            // but not current. The lookup runs for every row on each rebuild.
            ConnectionPictureRead read = ConnectionPictures.Find(row.Location, row.Entry);
            return read == null ? "none yet" : read.Current ? "yes" : "out of date";
        }

        private IndexedConnection SelectedRow()
        {
            // MultiSelect is off, so at most one item is ever selected.
            if (_list.SelectedItems.Count == 0)
            {
                return null;
            }
            // The row comes back from the Tag set in MakeItem.
            return _list.SelectedItems[0].Tag as IndexedConnection;
        }

        private void UpdateButtons()
        {
            IndexedConnection row = SelectedRow();
            _apply.Enabled = row != null;
            _modify.Enabled = row != null;
            _copy.Enabled = row != null;
            // Delete is enabled only when WhyNotWritable returns null; otherwise its reason is put
            // in the button's tooltip below.
            _delete.Enabled = row != null && ConnectionPictures.WhyNotWritable(row.Location, row.Entry) == null;
            _delete.ToolTipText = row == null
                ? "Remove the entry and its sketch from its library file; the model does not change"
                : ConnectionPictures.WhyNotWritable(row.Location, row.Entry) is string why
                    ? "Cannot be deleted from here: " + why
                    : "Remove the entry and its sketch from its library file; the model does not change";
            // Open sketch needs a sketch to exist, which is the same test ShowSelected and
            // OpenPicture make.
            _openPicture.Enabled = row != null && ConnectionPictures.Find(row.Location, row.Entry) != null;
        }

        private void ClearPicture()
        {
            // The image is detached from the PictureBox before it is disposed, so the box never
            // paints a disposed image.
            Image had = _picture.Image;
            _picture.Image = null;
            if (had != null)
            {
                had.Dispose();
            }
        }

        private void ShowSelected()
        {
            // Everything is cleared first, so no sketch, note or text from the previously selected
            // row is left behind.
            ClearPicture();
            _info.Clear();
            _pictureNote.Text = string.Empty;

            IndexedConnection row = SelectedRow();
            if (row == null)
            {
                // With no selection, the help text is shown and, below it in amber, up to eight of
                // the notes from the last read.
                Append("Every connection saved on this PC, from every project, is listed above. Select one to see its sketch and its numbers.\r\n\r\n", GreyText);
                Append("To reuse one, Copy apply request and paste it to the assistant; to change one first, Copy modify request and finish the sentence. A connection of another project is copied into the open project's library on the way, recording where it came from.\r\n\r\n", GreyText);
                if (_notes.Count > 0)
                {
                    Append(string.Join("\r\n", _notes.Take(8)) + "\r\n", AmberText);
                }
                return;
            }

            ConnectionPictureRead read = ConnectionPictures.Find(row.Location, row.Entry);
            if (read == null)
            {
                // With no sketch, the picture stays empty and only this note is set.
                _pictureNote.Text = "No sketch yet: a dry run of this connection on a joint in Tekla Structures draws one.";
            }
            else
            {
                try
                {
                    // A copy, not the library's own picture: a preview or a renamed entry replaces the file.
                    _picture.Image = PictureGallery.LoadCopy(read.PngPath);
                }
                catch (Exception ex)
                {
                    _pictureNote.Text = "The sketch could not be read: " + ex.Message;
                }
                // A load failure has already written its message into the note; only an empty note
                // gets the caption, so the failure message is not overwritten.
                if (string.IsNullOrEmpty(_pictureNote.Text))
                {
                    // If Info is null, the source reads as the planned joint, and no model name or
                    // age is added.
                    string source = read.Info?.Source == "built" ? "the real joint" : "the planned joint, dimensioned";
                    string model = read.Info?.Model is string m && m.Length > 0 ? " in " + m : string.Empty;
                    _pictureNote.Text = read.Current
                        ? "Drawn from " + source + model + (read.Info == null ? string.Empty : ", " + MemoryCatalog.Age(read.Info.CapturedUtc)) + ". Double-click for full size."
                        : "OUT OF DATE: the entry was changed after this was drawn. A dry run of it on a joint draws it again.";
                }
                // Amber when the sketch is out of date and grey otherwise; the same colour applies
                // to a load-failure message.
                _pictureNote.ForeColor = read.Current ? GreyText : AmberText;
            }

            ConnectionLibraryEntry e = row.Entry;
            Append(e.Name + "\r\n", bold: true);
            Append(KindOf(row));
            // Profiles read as "secondary into primary"; with only a secondary, for example
            // "HEA200 into any member", and with only a primary, just that profile.
            if (e.PrimaryProfile != null || e.SecondaryProfile != null)
            {
                Append(": " + (e.SecondaryProfile == null ? string.Empty : e.SecondaryProfile + " into ")
                              + (e.PrimaryProfile ?? "any member"));
            }
            Append("\r\n");
            if (!string.IsNullOrWhiteSpace(e.Description))
            {
                Append(e.Description + "\r\n");
            }

            Append("\r\nSaved in ", bold: true);
            // The scope is shown in brackets only when it is not the plain project scope.
            Append(row.Project + (row.Location.Scope == "project" ? string.Empty : " (" + row.Location.Scope + ")")
                   + ", " + MemoryCatalog.Age(e.SavedUtc) + "\r\n");
            if (!string.IsNullOrWhiteSpace(e.Source))
            {
                Append("Came from ", bold: true);
                Append(e.Source + "\r\n");
            }
            // Shown only for entries that carry a SharedBasedOn record.
            if (e.BasedOn is Services.Sharing.SharedBasedOn basedOn)
            {
                Append("Copied from ", bold: true);
                Append(basedOn.Name + " (" + basedOn.Scope + ")\r\n");
            }
            string owner = ConnectionStore.Owned(e);
            if (!string.IsNullOrEmpty(owner))
            {
                Append("Shared ", bold: true);
                Append(owner + "\r\n");
            }

            // Entries of the obdedor_run_plan tool hold a plan of steps rather than numbers, so
            // they show the plan's naming description and up to six items that were not captured;
            // every other tool lists its argument lines.
            if (e.Tool == "obdedor_run_plan")
            {
                Append("\r\nA hand-made joint, rebuilt from these steps at each joint:\r\n", bold: true);
                string namings = e.Plan?.ReferenceChildren?.Describe();
                if (!string.IsNullOrEmpty(namings))
                {
                    Append(namings + "\r\n");
                }
                var notCaptured = e.Plan?.NotCaptured;
                if (notCaptured != null && notCaptured.Count > 0)
                {
                    Append("Not saved, added by hand after each apply: "
                        + string.Join("; ", notCaptured.Take(6)) + "\r\n", AmberText);
                }
            }
            else
            {
                Append("\r\nSaved numbers (" + e.Tool + ")\r\n", bold: true);
                // These are the same lines the find box searches, built with 120 passed here
                // rather than 200.
                var argumentLines = ConnectionRepeats.ArgumentLines(e.Arguments, 120);
                Append(argumentLines.Count == 0
                    ? "None: the builder's defaults.\r\n"
                    : string.Join("\r\n", argumentLines) + "\r\n");
            }

            // Putting the caret back at the start scrolls the box to the top after all the
            // appending.
            _info.SelectionStart = 0;
            _info.SelectionLength = 0;
            _info.ScrollToCaret();
        }

        /// <summary>
        /// Each run moves the selection to the end and sets its own colour and font before
        /// appending, so formatting does not carry over from one run to the next; a null colour
        /// means the normal window text colour.
        /// </summary>
        private void Append(string text, Color? color = null, bool bold = false)
        {
            _info.SelectionStart = _info.TextLength;
            _info.SelectionLength = 0;
            _info.SelectionColor = color ?? SystemColors.WindowText;
            _info.SelectionFont = bold ? _bold : _info.Font;
            _info.AppendText(MemoryCatalog.Visible(text, true));
        }

        // --- requests pasted to the assistant --------------------------------

        /// <summary>What the detailer pastes to the assistant.</summary>
        internal static string ApplyRequest(IndexedConnection row)
        {
            // Names the entry, its project and its profiles, adds the copy hint for project-scoped
            // entries, and asks for a dry run before anything is built.
            ConnectionLibraryEntry e = row.Entry;
            return "Apply the saved connection \"" + e.Name + "\" from " + row.Project + Profiles(e)
                   + " to the members I have selected in Tekla" + Bring(row) + ". Do a dry run first and show me the result "
                   + "before building anything.";
        }

        internal static string ModifyRequest(IndexedConnection row)
        {
            ConnectionLibraryEntry e = row.Entry;
            // The bracketed part is for the detailer to replace before pasting. The copy-first
            // sentence is added exactly when Bring returns text, that is, for project-scoped
            // entries.
            return "Change the saved connection \"" + e.Name + "\" from " + row.Project + Profiles(e) + ": "
                   + "[say what to change, e.g. M24 bolts, a 20 mm plate]."
                   + (Bring(row).Length > 0 ? " Copy it into this project first." : string.Empty)
                   + " Save the change under a new name, keep the original, show me a dry run with its sketch "
                   + "on the members I have selected, and build it only when I agree.";
        }

        private static string Profiles(ConnectionLibraryEntry e)
        {
            // Empty when there is no primary profile, even if a secondary is saved; a secondary
            // IPE300 and a primary HEB400 give " (IPE300 into HEB400)".
            return e.PrimaryProfile == null
                ? string.Empty
                : " (" + (e.SecondaryProfile == null ? string.Empty : e.SecondaryProfile + " into ") + e.PrimaryProfile + ")";
        }

        private static string Bring(IndexedConnection row)
        {
            // Only entries whose scope is project get the copy hint; every other scope returns an
            // empty string.
            if (row.Location.Scope != "project")
            {
                return string.Empty;
            }
            // The entry is given as the project and the entry name joined by a colon.
            return " (obdedor_save_connection fromLibrary=\"" + row.Project + ":" + row.Entry.Name + "\" copies it here if this is another project)";
        }

        private void CopyRequest(Func<IndexedConnection, string> words)
        {
            // The buttons are disabled without a selection, but the null check still guards a
            // click that arrives when nothing is selected.
            IndexedConnection row = SelectedRow();
            if (row == null)
            {
                return;
            }
            try
            {
                // Clipboard.SetText can throw when another program holds the clipboard, so the
                // failure is shown to the detailer instead of being passed up.
                Clipboard.SetText(words(row));
                StatusMessage?.Invoke("Copied: paste it to the assistant.");
            }
            catch (Exception e)
            {
                MessageBox.Show(FindForm(), "The clipboard could not be used: " + e.Message, "Saved connections",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // --- copy and delete ------------------------------------------------

        private void CopySelected()
        {
            IndexedConnection row = SelectedRow();
            if (row == null)
            {
                return;
            }
            // The entry's own library is not offered.
            var targets = ConnectionLibraryIndex.WritableLibraries(Settings())
                .Where(t => !string.Equals(t.Item2.Path, row.Location.Path, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show(FindForm(), "There is no other library on this PC to copy to yet.", "Copy saved connection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The dialog lists the names in the same order as targets, so its TargetIndex indexes
            // targets directly.
            using (CopyConnectionDialog dialog = new CopyConnectionDialog(row.Entry.Name, targets.Select(t => t.Item1).ToList()))
            {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                {
                    return;
                }
                // NewName is the trimmed text from the dialog; any failure comes back as a message
                // rather than an exception.
                string failure = Copy(row, targets[dialog.TargetIndex].Item2, dialog.NewName);
                if (failure == null)
                {
                    StatusMessage?.Invoke("Copied '" + row.Entry.Name + "' to " + targets[dialog.TargetIndex].Item1 + ".");
                    // The libraries are re-read at once so the new copy shows up without waiting
                    // for the next RefreshIfChanged.
                    ForceRefresh();
                }
                else
                {
                    MessageBox.Show(FindForm(), failure, "Copy saved connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Returns null on success or the exception's message on failure, so the panel shows a
        /// message box instead of handling exceptions; baseRevision is passed as null.
        /// </summary>
        internal static string Copy(IndexedConnection row, ConnectionStoreLocation target, string newName)
        {
            try
            {
                // overwrite: false, so a copy does not overwrite an entry of the same name in the
                // target. Such a clash comes back as an exception message.
                ConnectionLibraryIndex.CopyEntry(row, target, newName, overwrite: false, baseRevision: null);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private void DeleteSelected()
        {
            IndexedConnection row = SelectedRow();
            if (row == null)
            {
                return;
            }
            // No is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(FindForm(), "Delete the saved connection '" + row.Entry.Name + "' from " + row.Project + "?"
                    + "\r\n\r\n" + "Only the library file changes, not the model. It cannot be restored from here.",
                    "Delete saved connection", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
            {
                return;
            }
            string failure = Delete(row);
            if (failure == null)
            {
                StatusMessage?.Invoke("Deleted '" + row.Entry.Name + "' from " + row.Project + ".");
                // The libraries are re-read at once so the deleted entry disappears from the list.
                ForceRefresh();
            }
            else
            {
                MessageBox.Show(FindForm(), failure, "Delete saved connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Deletes by planning an edit of the entry's library file and writing it, then passes the
        /// entry name with a null new name to ConnectionPictures.AfterEdit. Returns null on success
        /// or the exception's message.
        /// </summary>
        internal static string Delete(IndexedConnection row)
        {
            try
            {
                // Taken before the library is loaded, and passed to WriteEdit as
                // replaceFingerprint.
                string expected = ConnectionStore.Fingerprint(row.Location);
                var request = new ConnectionEditRequest(row.Entry.Name, null, null, null, null, null, true, true, false, null);
                // The plan is built from the library as it is now loaded, with the edit request
                // naming the entry.
                ConnectionEditPlan plan = ConnectionLibraryEdit.Plan(ConnectionStore.Load(row.Location), request, _ => null);
                ConnectionStore.WriteEdit(row.Location, plan, expectedLastChanged: null, replaceFingerprint: expected);
                ConnectionPictures.AfterEdit(row.Location, row.Entry.Name, newName: null);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private void OpenPicture()
        {
            IndexedConnection row = SelectedRow();
            // Nothing happens without a selection or without a sketch; the viewer's caption falls
            // back to the entry name.
            ConnectionPictureRead read = row == null ? null : ConnectionPictures.Find(row.Location, row.Entry);
            if (read == null)
            {
                return;
            }
            PictureViewer.Show(FindForm(), new GalleryItem(read.PngPath, row.Entry.Name, read.Info?.Caption ?? row.Entry.Name));
        }

        private void OpenFolder()
        {
            try
            {
                IndexedConnection row = SelectedRow();
                // ReadPath itself is opened when the location reads per entry, otherwise the
                // folder that holds it; with nothing selected, the projects folder from Settings
                // is opened.
                string folder = row != null
                    ? (row.Location.ReadPerEntry ? row.Location.ReadPath : Path.GetDirectoryName(row.Location.ReadPath))
                    : Settings().ProjectsFolder;
                // A missing or null folder is ignored without a message.
                if (folder == null || !Directory.Exists(folder))
                {
                    return;
                }
                // The path is quoted so that a folder with spaces reaches Explorer as one
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception e)
            {
                MessageBox.Show(FindForm(), "Could not open the folder: " + e.Message, "Saved connections",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A ListView that repaints without flicker, so the list does not blink when it is refreshed.
        /// </summary>
        private sealed class Buffered : ListView
        {
            /// <summary>
            /// DoubleBuffered is protected on Control, so it can only be set from a subclass like
            /// this one.
            /// </summary>
            public Buffered() { DoubleBuffered = true; }
        }

        // --- test seams ---------------------------------------------------------

        internal IReadOnlyList<IndexedConnection> ShownRows { get { return _shown; } }
        /// <summary>
        /// These members expose the panel's rows, controls and displayed text to other code in the
        /// same assembly.
        /// </summary>
        internal IReadOnlyList<IndexedConnection> AllRows { get { return _rows; } }
        internal Image SketchImage { get { return _picture.Image; } }
        internal string SketchNote { get { return _pictureNote.Text; } }
        internal string DetailsText { get { return _info.Text; } }
        internal ToolStripTextBox FindBox { get { return _find; } }
        internal ToolStripComboBox LibraryFilter { get { return _library; } }
        internal ToolStripButton DeleteButton { get { return _delete; } }

        internal void SelectRow(string name)
        {
            // Matches by name among the shown rows, ignoring case, and the first match wins; the
            // same index works on _list.Items because RebuildList adds items in _shown order.
            int index = _shown.FindIndex(r => string.Equals(r.Entry.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                // Selecting raises the list's handler, which updates the buttons and the details
                // unless _loading is set.
                _list.Items[index].Selected = true;
            }
        }

        /// <summary>
        /// Grey for secondary notes and the count, amber for warnings, out-of-date sketches and
        /// read notes.
        /// </summary>
        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);
        private static readonly Color AmberText = Color.FromArgb(0x9A, 0x67, 0x00);

        /// <summary>Where "Copy to" wants the entry.</summary>
        private sealed class CopyConnectionDialog : Form
        {
            /// <summary>
            /// Lists the target names in the order given, so SelectedIndex matches the caller's
            /// list.
            /// </summary>
            private readonly ComboBox _target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            private readonly TextBox _name = new TextBox();

            public CopyConnectionDialog(string name, IReadOnlyList<string> targets)
            {
                Text = "Copy saved connection";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(S(460), S(150));
                Font = new Font("Segoe UI", 9F);
                foreach (string target in targets)
                {
                    _target.Items.Add(target);
                }
                // Setting index 0 needs at least one target; CopySelected returns before opening
                // the dialog when there is none.
                _target.SelectedIndex = 0;
                // The entry's current name is the starting value, so a copy keeps its name unless
                // it is edited here.
                _name.Text = name;

                TableLayoutPanel grid = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    ColumnCount = 2,
                    RowCount = 2,
                    Padding = new Padding(S(10)),
                    AutoSize = true,
                };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(90)));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                grid.Controls.Add(new Label { Text = "Copy to", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
                _target.Dock = DockStyle.Fill;
                grid.Controls.Add(_target, 1, 0);
                grid.Controls.Add(new Label { Text = "As name", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
                _name.Dock = DockStyle.Fill;
                grid.Controls.Add(_name, 1, 1);

                // Both buttons sit at fixed positions near the bottom of the 150-high client area,
                // and their DialogResult closes the dialog with that result.
                Button ok = new Button { Text = "Copy", DialogResult = DialogResult.OK, Size = new Size(S(84), S(28)), Location = new Point(S(270), S(110)) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(S(84), S(28)), Location = new Point(S(362), S(110)) };
                Controls.Add(ok);
                Controls.Add(cancel);
                Controls.Add(grid);
                // Enter confirms the copy and Escape cancels it.
                AcceptButton = ok;
                CancelButton = cancel;
            }

            /// <summary>
            /// Indexes the targets list CopySelected passed in.
            /// </summary>
            public int TargetIndex { get { return _target.SelectedIndex; } }
            /// <summary>
            /// Trimmed, so spaces around the typed name are dropped.
            /// </summary>
            public string NewName { get { return _name.Text.Trim(); } }
        }
    }
}

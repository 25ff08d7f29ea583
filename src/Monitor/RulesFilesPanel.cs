/*
 * Lists every rules and skills file for each scope that the catalog derives from the running
 * instances, and shows each file's state, a preview of the selected file's text and a read-only
 * list of approved items and notes. A caller polls RefreshIfChanged. It builds a fingerprint
 * string and rebuilds both lists only when that string differs from the last one, while
 * ForceRefresh discards the fingerprint and the catalog cache so the next pass always reloads.
 * Changing the selection drives UpdateButtons and ShowSelected. The three toolbar actions work on
 * the selected row: they launch files through the replaceable Launch delegate and report through
 * StatusMessage or a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static TeklaMcpServer.Services.RulesFiles;

namespace TeklaMcpServer.Monitor
{
    // The Rules and skills tab: the markdown files the assistant reads at the
    // start of a Tekla session - rules.md (instructions to follow) and
    // skills.md (recipes): one file per scope, most specific first, plus a
    // read-only view of the approved saved tools and allowed macros.
    internal sealed class RulesFilesPanel : UserControl
    {
        /// <summary>
        /// Red marks rows and text for files that have a Problem; grey marks files not yet written,
        /// notes and the help text.
        /// </summary>
        private static readonly Color RedText = Color.FromArgb(207, 34, 46);
        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);

        /// <summary>
        /// Built from the config file path given to the constructor; it supplies the scope
        /// locations, fingerprints, file rows, approved items and file creation.
        /// </summary>
        private readonly RulesFilesCatalog _catalog;
        private readonly ToolStripButton _open = new ToolStripButton("Open...");
        private readonly ToolStripButton _create = new ToolStripButton("Create...");
        private readonly ToolStripButton _folder = new ToolStripButton("Open folder");
        private readonly ToolStripLabel _count = new ToolStripLabel();
        /// <summary>
        /// A double-buffered list (the nested class at the end), so clearing and refilling it on
        /// each reload draws with less flicker.
        /// </summary>
        private readonly ListView _list = new Buffered();
        private readonly RichTextBox _info = new RichTextBox();
        private readonly Font _bold;
        private readonly Label _approvedTitle = new Label();
        private readonly ListView _approved = new Buffered();
        private readonly SplitContainer _split = new SplitContainer();
        private readonly SplitContainer _lower = new SplitContainer();

        /// <summary>
        /// The last instance list given to RefreshIfChanged, kept so ForceRefresh and the
        /// approved-items query in Reload can reuse it.
        /// </summary>
        private IReadOnlyList<InstanceView> _instances = Array.Empty<InstanceView>();
        private List<ScopeLocation> _locations = new List<ScopeLocation>();
        private List<RulesFileRow> _rows = new List<RulesFileRow>();
        private List<ApprovedRow> _approvedRows = new List<ApprovedRow>();
        private List<string> _approvedNotes = new List<string>();
        /// <summary>
        /// Null until the first refresh and after ForceRefresh, so either case always reloads.
        /// </summary>
        private string _fingerprint;
        /// <summary>
        /// True while Reload refills the file list, so the selection events raised by Clear and by
        /// restoring the selection do not redraw the info pane from a half-built list.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set once the splitters have had their starting positions, so later resizes keep whatever
        /// the user dragged.
        /// </summary>
        private bool _layoutDone;

        // How a file is opened: the editor registered for it, Notepad as a
        // last resort.
        internal Action<string> Launch { get; set; } = OpenInEditor;

        /// <summary>
        /// Builds the controls first. With no rows yet, UpdateButtons then disables every button
        /// and ShowSelected shows the help text, and the lists stay empty until the first
        /// RefreshIfChanged.
        /// </summary>
        public RulesFilesPanel(string configFile)
        {
            _catalog = new RulesFilesCatalog(configFile);
            _bold = new Font("Segoe UI", 9f, FontStyle.Bold);
            Dock = DockStyle.Fill;

            BuildLayout();
            UpdateButtons();
            ShowSelected();
        }

        /// <summary>
        /// Invoked with ?. throughout, so with no subscriber the messages are dropped.
        /// </summary>
        public event Action<string> StatusMessage;

        /// <summary>
        /// Every width, height and padding here goes through this helper, so sizes follow
        /// MonitorUi's scaling.
        /// </summary>
        private static int S(int pixels) { return MonitorUi.S(pixels); }

        private void BuildLayout()
        {
            var strip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System
            };
            _open.ToolTipText = "Open the selected file in your editor for .md files";
            _open.Click += delegate { OpenSelected(); };
            MonitorTheme.MarkPrimary(_open);
            _create.ToolTipText = "Write a starter file (comments only) for the selected scope and open it";
            _create.Click += delegate { CreateSelected(); };
            _folder.ToolTipText = "Open the folder of the selected scope";
            _folder.Click += delegate { OpenFolder(); };
            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;
            strip.Items.Add(_open);
            strip.Items.Add(_create);
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(_folder);
            strip.Items.Add(_count);

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;
            // Widths are unscaled pixels passed through S. The column order must match the
            // subitems MakeItem adds: scope, file, state, saved, writer, where.
            foreach (var column in new[]
            {
                new { Text = "Scope", Width = 300 },
                new { Text = "File", Width = 80 },
                new { Text = "State", Width = 160 },
                new { Text = "Saved", Width = 120 },
                new { Text = "Written by", Width = 150 },
                new { Text = "Where", Width = 420 }
            })
                _list.Columns.Add(column.Text, S(column.Width));
            _list.SelectedIndexChanged += delegate
            {
                UpdateButtons();
                ShowSelected();
            };
            // Double-click only opens a file that exists; a missing file has to go through
            // Create... instead.
            _list.DoubleClick += delegate
            {
                var row = SelectedRow();
                if (row != null && row.File != null && row.File.Exists)
                    OpenSelected();
            };

            _info.ReadOnly = true;
            _info.BackColor = SystemColors.Window;
            _info.BorderStyle = BorderStyle.FixedSingle;
            _info.Dock = DockStyle.Fill;
            _info.DetectUrls = false;
            _info.HideSelection = false;
            _info.Font = new Font("Segoe UI", 9f);

            _approved.View = View.Details;
            _approved.FullRowSelect = true;
            _approved.HideSelection = false;
            _approved.Dock = DockStyle.Fill;
            _approved.ShowItemToolTips = true;
            foreach (var column in new[]
            {
                new { Text = "Kind", Width = 80 },
                new { Text = "Name", Width = 220 },
                new { Text = "Where", Width = 170 },
                new { Text = "Detail", Width = 260 }
            })
                _approved.Columns.Add(column.Text, S(column.Width));

            // This title is added to Panel2 after the fill-docked list, so docking gives the title
            // the top strip and the list the space below it.
            _approvedTitle.Dock = DockStyle.Top;
            _approvedTitle.AutoSize = false;
            _approvedTitle.Height = S(22);
            _approvedTitle.Padding = new Padding(S(4), S(3), 0, 0);
            _approvedTitle.Font = _bold;
            _approvedTitle.UseMnemonic = false;
            _approvedTitle.Text = "Approved saved tools and allowed macros (read-only)";

            _lower.Dock = DockStyle.Fill;
            // Vertical orientation places the panels side by side: the file preview on the left
            // and the approved list on the right.
            _lower.Orientation = Orientation.Vertical;
            _lower.SplitterWidth = S(6);
            _lower.Panel1.Controls.Add(_info);
            _lower.Panel2.Controls.Add(_approved);
            _lower.Panel2.Controls.Add(_approvedTitle);

            _split.Dock = DockStyle.Fill;
            // Horizontal orientation stacks the file list above the preview and approved panes.
            _split.Orientation = Orientation.Horizontal;
            _split.SplitterWidth = S(6);
            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_lower);

            // The toolbar is added last, so it takes the top edge and the split container fills
            // the rest.
            Controls.Add(_split);
            Controls.Add(strip);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The splitters are placed once, at the first size big enough for the minimums to fit.
            // For example, a 500-pixel split height gives 225 (45%), and a 1000-pixel lower width
            // gives 550 (55%). The empty catch absorbs the exception that SplitterDistance throws
            // for a value its panels cannot take.
            if (!_layoutDone && Height > S(200) && Width > S(400))
            {
                _layoutDone = true;
                try
                {
                    _split.SplitterDistance = Math.Max(S(90), _split.Height * 45 / 100);
                    _lower.SplitterDistance = Math.Max(S(200), _lower.Width * 55 / 100);
                }
                catch { }
            }
        }

        // Refreshes the list only when something changed since the last look.
        public void RefreshIfChanged(IReadOnlyList<InstanceView> instances)
        {
            _instances = instances;
            try
            {
                // An exception here or in Fingerprint leaves _fingerprint unchanged, so the next
                // poll tries again.
                var locations = _catalog.Locations(instances);
                // Joining each scope with its folder makes a scope that moves to another folder
                // trigger a reload even when the file fingerprint alone stays the same.
                var fingerprint = _catalog.Fingerprint(locations) + "|" +
                    string.Join(",", locations.Select(l => l.Scope + ":" + l.Folder));
                if (fingerprint == _fingerprint)
                    return;
                _fingerprint = fingerprint;
                Reload(locations);
            }
            catch (Exception ex)
            {
                StatusMessage?.Invoke("Rules and skills could not be read: " + ex.Message);
            }
        }

        public void ForceRefresh()
        {
            _fingerprint = null;
            _catalog.Invalidate();
            RefreshIfChanged(_instances);
        }

        private void Reload(List<ScopeLocation> locations)
        {
            // The selected row's Key is captured before the list is cleared, so the same scope and
            // file can be selected again after the rebuild.
            var selected = SelectedRow()?.Key;
            _locations = locations;
            _rows = _catalog.Rows(locations);
            var approved = _catalog.Approved(_instances);
            _approvedRows = approved.Item1;
            _approvedNotes = approved.Item2;

            _loading = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (var row in _rows)
                    _list.Items.Add(MakeItem(row));
                // When the previously selected row no longer exists, FindIndex gives -1 and
                // nothing is selected, so the info pane falls back to the help text.
                var index = selected == null ? -1 : _rows.FindIndex(r => r.Key == selected);
                if (index >= 0)
                {
                    _list.Items[index].Selected = true;
                    _list.Items[index].EnsureVisible();
                }
            }
            finally
            {
                _list.EndUpdate();
                _loading = false;
            }

            _approved.BeginUpdate();
            try
            {
                _approved.Items.Clear();
                foreach (var row in _approvedRows)
                {
                    var item = new ListViewItem(row.Kind);
                    item.Tag = row;
                    // The tooltip carries the full name and detail. The visible columns are cut by
                    // OneLine at 220.
                    item.ToolTipText = MemoryCatalog.Visible(row.Name + "\r\n" + row.Detail, true);
                    item.SubItems.Add(MemoryCatalog.OneLine(row.Name, 220));
                    item.SubItems.Add(MemoryCatalog.OneLine(row.Where, 220));
                    item.SubItems.Add(MemoryCatalog.OneLine(row.Detail, 220));
                    _approved.Items.Add(item);
                }
                // Notes come after all approved rows as grey "Note" items with no Tag. Their text
                // sits in the Name column.
                foreach (var note in _approvedNotes)
                {
                    var item = new ListViewItem("Note");
                    item.ForeColor = GreyText;
                    item.ToolTipText = MemoryCatalog.Visible(note, false);
                    item.SubItems.Add(MemoryCatalog.OneLine(note, 220));
                    _approved.Items.Add(item);
                }
            }
            finally
            {
                _approved.EndUpdate();
            }

            // Counts existing files across every scope. Zero switches the label to the "not
            // written yet" wording.
            var written = _rows.Count(r => r.File.Exists);
            _count.Text = written == 0
                ? "No rules or skills written yet"
                : string.Format("{0} file(s) written", written);
            UpdateButtons();
            ShowSelected();
        }

        /// <summary>
        /// Builds one list item per file row. When the scope has no location, the state column
        /// reads "No such scope". The Where column falls back from the file path to the location
        /// note to an empty string. A file with a Problem is red and a missing file is grey, while
        /// an existing file without a problem keeps the default colour.
        /// </summary>
        private static ListViewItem MakeItem(RulesFileRow row)
        {
            var item = new ListViewItem(row.ScopeText);
            item.Tag = row;
            item.SubItems.Add(row.FileName);
            item.SubItems.Add(row.Location.Present ? row.StateText : "No such scope");
            item.SubItems.Add(row.WrittenText);
            item.SubItems.Add(row.WriterText);
            item.SubItems.Add(row.File.Path ?? row.Location.Note ?? string.Empty);
            item.ToolTipText = MemoryCatalog.Visible(row.File.Path ?? row.Location.Note ?? row.ScopeText, false);
            if (!row.File.Exists || row.File.Problem != null)
                item.ForeColor = row.File.Problem != null ? RedText : GreyText;
            return item;
        }

        private RulesFileRow SelectedRow()
        {
            return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as RulesFileRow : null;
        }

        private void UpdateButtons()
        {
            var row = SelectedRow();
            // Open needs a file on disk, Create follows the row's own CanCreate, and Open folder
            // needs a location that is present.
            _open.Enabled = row != null && row.File != null && row.File.Exists;
            _create.Enabled = row != null && row.CanCreate;
            _folder.Enabled = row != null && row.Location != null && row.Location.Present;
        }

        private void ShowSelected()
        {
            // Skipped during a reload; Reload calls this once itself after the list is complete.
            if (_loading)
                return;
            _info.Clear();
            var row = SelectedRow();
            // With nothing selected, the pane explains rules, skills and scope order instead of
            // showing a file.
            if (row == null)
            {
                Append("Rules (rules.md) are short instructions the assistant follows, one per line: " +
                    "\"Always use M20 8.8 bolts\", \"Never cope a column\". Skills (skills.md) are how-to recipes, " +
                    "one per ## heading.\r\n\r\n", GreyText);
                Append("Most specific first: model, project, office, company, user. The assistant reads them in " +
                    "its session briefing (a short summary), as tekla://rules/current and tekla://skills/current, and " +
                    "through obdedor_read_knowledge topic=rules or skills. They never change a safety rule. Files in the " +
                    "Tekla model folder are not read: a model from someone else can carry them.\r\n\r\n", GreyText);
                Append("Select a file. Open... edits it in your editor; Create... writes a starter of comments first.",
                    GreyText);
                return;
            }

            var file = row.File;
            Append(row.ScopeText + "  -  " + row.FileName + "\r\n", null, true);
            // A scope without a folder shows only its note, or a default line, and stops before
            // any file details.
            if (!row.Location.Present)
            {
                Append((row.Location.Note ?? "This scope has no folder.") + "\r\n", GreyText);
                return;
            }
            Append((file.Path ?? string.Empty) + "\r\n", GreyText);
            if (row.Location.ReadOnly)
                Append("Read-only: it comes with the company edition and is replaced by the next build.\r\n", GreyText);
            if (row.Location.Shared)
                Append((row.Location.Offline ? row.Location.Note + " " : string.Empty) +
                    "Shared with your colleagues: the assistant names its writer (the Windows account that owns the file).\r\n", GreyText);

            // The missing-file case is checked before Problem. A missing file gets the Create hint
            // when creation is allowed, and a file with a Problem shows the reason in red and no
            // body.
            if (!file.Exists)
            {
                Append("\r\nNot written yet." + (row.CanCreate ? " Create... writes a starter of comments and opens it." : string.Empty) +
                    "\r\n", GreyText);
                return;
            }
            if (file.Problem != null)
            {
                Append("\r\nSkipped: " + file.Problem + "\r\n", RedText, true);
                return;
            }

            Append("\r\nWhat the assistant reads (comments left out)\r\n", null, true);
            // The preview shows only what Body keeps of the file text. An empty result after
            // trimming is replaced by a grey placeholder.
            var body = TeklaMcpServer.Services.RulesFiles.Body(file.Text ?? string.Empty).Trim();
            Append(body.Length > 0 ? body.Replace("\n", "\r\n") : "(nothing: only comments so far)",
                body.Length > 0 ? (Color?)null : GreyText);
            // After appending, the caret goes back to the start so the heading is in view rather
            // than the end of a long body.
            _info.SelectionStart = 0;
            _info.SelectionLength = 0;
            _info.ScrollToCaret();
        }

        private void Append(string text, Color? color = null, bool bold = false)
        {
            // The caret moves to the end with an empty selection, so the colour and font set next
            // apply only to the text appended after them.
            _info.SelectionStart = _info.TextLength;
            _info.SelectionLength = 0;
            _info.SelectionColor = color ?? SystemColors.WindowText;
            _info.SelectionFont = bold ? _bold : _info.Font;
            _info.AppendText(MemoryCatalog.Visible(text, true));
        }

        /// <summary>
        /// Does nothing when no row is selected or the row has no path. For an offline location,
        /// the launch uses the local read copy when the location reports one and falls back to the
        /// shared path otherwise. The status message names the shared path either way.
        /// </summary>
        private void OpenSelected()
        {
            var row = SelectedRow();
            var path = row != null ? row.File.Path : null;
            if (path == null)
                return;
            // offline: open the local copy
            var editPath = row.Location.ReadPathOf(row.File.Kind) ?? path;
            try
            {
                Launch(row.Location.Offline ? editPath : path);
                StatusMessage?.Invoke("Opened " + path + (row.Location.Offline
                    ? " (the offline copy: changes there are not shared)" : string.Empty));
            }
            catch (Exception ex)
            {
                MessageBox.Show(FindForm(), "Could not open the file: " + ex.Message,
                    "Rules and skills", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks for confirmation first. Any failure message that Create returns is shown as a
        /// warning.
        /// </summary>
        private void CreateSelected()
        {
            var row = SelectedRow();
            if (row == null || !row.CanCreate)
                return;
            if (MessageBox.Show(FindForm(), "Create " + row.FileName + " for " + row.ScopeText + "?\r\n\r\n" +
                    row.File.Path + "\r\n\r\n" +
                    "It starts with a comment that explains the file; the assistant reads only the lines you write.",
                    "Rules and skills", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            var failure = Create(row);
            if (failure != null)
                MessageBox.Show(FindForm(), failure, "Rules and skills",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Returns a message on failure; on success the new file is selected,
        // shown in the list and opened for editing.
        internal string Create(RulesFileRow row)
        {
            // The steps run in a fixed order: the catalog writes the file, ForceRefresh makes the
            // new file appear in the rows, SelectPath selects it by path and kind, and then it is
            // launched. A launch failure still leaves the file created and selected, and only the
            // returned message differs.
            string path;
            try
            {
                path = RulesFilesCatalog.Create(row);
            }
            catch (Exception ex) when (IsCreateFailure(ex))
            {
                return "The file was not created: " + ex.Message;
            }
            ForceRefresh();
            SelectPath(path, row.File.Kind);
            try
            {
                Launch(path);
            }
            catch (Exception ex)
            {
                return "Created " + path + ", but it could not be opened: " + ex.Message;
            }
            StatusMessage?.Invoke("Created " + path);
            return null;
        }

        // The failures a create can hit on a writable location (permission,
        // disk, a file or folder name refused by the filesystem); programming
        // errors are left alone.
        private static bool IsCreateFailure(Exception ex)
        {
            // Used as an exception filter, so any other exception type passes out of Create
            // uncaught.
            return ex is IOException || ex is UnauthorizedAccessException ||
                ex is InvalidOperationException || ex is ArgumentException ||
                ex is NotSupportedException;
        }

        private void OpenFolder()
        {
            var row = SelectedRow();
            // An offline location opens its local read folder rather than the shared one.
            var folder = row != null
                ? (row.Location.Offline ? row.Location.ReadFolder : row.Location.Folder) : null;
            if (folder == null)
                return;
            try
            {
                // The folder is created first so the folder window opens even before any file has
                // been written there. The path is quoted for names containing spaces.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(FindForm(), "Could not open the folder: " + ex.Message,
                    "Rules and skills", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static void OpenInEditor(string path)
        {
            // Tries three ways in turn: the "edit" verb, then the default open action, then
            // Notepad. An exception from the last attempt reaches the caller, where OpenSelected
            // shows a message box and Create returns a message.
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "edit" });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch
                {
                    Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
                }
            }
        }

        // --- test seams ----------------------------------------------------

        internal IReadOnlyList<RulesFileRow> Rows { get { return _rows; } }
        internal IReadOnlyList<ScopeLocation> Locations { get { return _locations; } }
        internal IReadOnlyList<ApprovedRow> ApprovedRows { get { return _approvedRows; } }
        internal IReadOnlyList<string> ApprovedNotes { get { return _approvedNotes; } }
        internal ToolStripButton OpenButton { get { return _open; } }
        internal ToolStripButton CreateButton { get { return _create; } }
        internal string InfoText { get { return _info.Text; } }

        /// <summary>
        /// Matches on both kind and path, ignoring case. Selecting the item raises the list's
        /// selection event, which updates the buttons and the info pane. Returns false when no row
        /// matches, leaving the current selection as it was.
        /// </summary>
        internal bool SelectPath(string path, string kind)
        {
            var index = _rows.FindIndex(r => r.File.Kind == kind &&
                string.Equals(r.File.Path, path, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return false;
            _list.SelectedItems.Clear();
            _list.Items[index].Selected = true;
            return true;
        }

        /// <summary>
        /// An index outside the list is ignored and the current selection is kept.
        /// </summary>
        internal void SelectIndex(int index)
        {
            if (index >= 0 && index < _list.Items.Count)
            {
                _list.SelectedItems.Clear();
                _list.Items[index].Selected = true;
            }
        }

        internal void OpenSelectedForChecks() { OpenSelected(); }

        /// <summary>
        /// A ListView with double buffering switched on; used for both lists.
        /// </summary>
        private sealed class Buffered : ListView
        {
            public Buffered()
            {
                DoubleBuffered = true;
            }
        }
    }
}

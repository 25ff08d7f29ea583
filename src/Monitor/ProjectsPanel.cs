/*
 * Shows, per Tekla model, what ProjectCatalog reports the server keeps for it, as one ListView row
 * per ProjectRow, with a RichTextBox below that details the selected row's files and counts. The
 * owner calls RefreshIfChanged with the current instances. The catalog's fingerprint decides
 * whether Reload fetches new rows and RebuildList redraws them, keeping the selection by key. The
 * delete buttons go through DeleteRow: the catalog builds a plan, a refusal is reported, the user
 * confirms, the catalog deletes, then a forced refresh and the Changed event follow. Confirm and
 * Inform are replaceable delegates, so every dialog the panel shows passes through them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The Monitor's Projects tab. A project is everything the server keeps for
    /// one Tekla model: the project files (connections, standards, saved tools)
    /// in the projects folder, and the memory files (notes, learned design
    /// profile) in the memory folder. The monitor's own per-PC files go to the
    /// Recycle Bin; the files on a shared project are shown, measured and timed
    /// but NEVER deleted.
    /// </summary>
    internal sealed class ProjectsPanel : UserControl
    {
        /// <summary>
        /// Supplies the rows, the change fingerprint, the root folders and the delete plans; built
        /// from the config file path given to the constructor.
        /// </summary>
        private readonly ProjectCatalog _catalog;

        /// <summary>
        /// Last fingerprint seen by RefreshIfChanged; ForceRefresh clears it to ask for a reload.
        /// </summary>
        private string _fingerprint;
        /// <summary>
        /// True while RebuildList repopulates the list. Items.Clear and the reselect raise
        /// SelectedIndexChanged, and ShowSelected returns early on this flag, so the detail pane is
        /// drawn once, at the end of the rebuild.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set once the splitter has been placed, so later resizes keep the user's own splitter
        /// position.
        /// </summary>
        private bool _layoutDone;

        private readonly ToolStripButton _deleteAll = new ToolStripButton("Delete project...");
        private readonly ToolStripButton _deleteMemory = new ToolStripButton("Delete memory only...");
        private readonly ToolStripButton _deleteProfile = new ToolStripButton("Delete design profile only...");
        private readonly ToolStripButton _openFolders = new ToolStripButton("Open folder(s)");
        private readonly ToolStripLabel _count = new ToolStripLabel();

        /// <summary>
        /// Double-buffered subclass (see Buffered) so the periodic rebuild does not flicker.
        /// </summary>
        private readonly ListView _list = new Buffered();
        private readonly RichTextBox _info = new RichTextBox();
        private readonly SplitContainer _split = new SplitContainer();

        /// <summary>
        /// Font Append uses for bold headings; regular text uses the RichTextBox's own font.
        /// </summary>
        private readonly Font _bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        /// <summary>
        /// Latest instance list, kept so ForceRefresh and Reload can run without the owner passing
        /// it again.
        /// </summary>
        private IReadOnlyList<InstanceView> _instances = Array.Empty<InstanceView>();
        /// <summary>
        /// Index-aligned with _list.Items: RebuildList adds exactly one item per row in this order,
        /// which is what lets a _rows.FindIndex result select _list.Items at the same index.
        /// </summary>
        private List<ProjectRow> _rows = new List<ProjectRow>();

        /// <summary>Yes/No confirmation; a property so the tests can answer for the user.
        /// Defaults to No (button two).</summary>
        internal Func<string, string, bool> Confirm { get; set; } = (title, text) =>
            MessageBox.Show(text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        /// <summary>Result and error dialogs; a property so the tests can silence them.</summary>
        internal Action<string, string, bool> Inform { get; set; } = (title, text, isError) =>
            MessageBox.Show(text, title, MessageBoxButtons.OK,
                isError ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        /// <summary>Raised after something was deleted, so the owner can refresh the instances.</summary>
        public event Action Changed;
        /// <summary>Raised with a status line: projects that could not be read, or the outcome of a delete.</summary>
        public event Action<string> StatusMessage;

        /// <summary>
        /// Until the first RefreshIfChanged there are no rows, so UpdateButtons disables every
        /// button and ShowSelected shows the introductory text.
        /// </summary>
        public ProjectsPanel(string configFile)
        {
            _catalog = new ProjectCatalog(configFile);
            Dock = DockStyle.Fill;
            BuildLayout();
            UpdateButtons();
            ShowSelected();
        }

        /// <summary>
        /// Scales a pixel value for the display through MonitorUi.S; used for column widths,
        /// splitter width and the size thresholds.
        /// </summary>
        private static int S(int pixels) { return MonitorUi.S(pixels); }

        private void BuildLayout()
        {
            var toolbar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System
            };
            _deleteAll.ToolTipText = "Move everything the server keeps for the selected model (both folders) to the Recycle Bin";
            // All three delete buttons share DeleteSelected and differ only in the
            // ProjectDeleteKind passed.
            _deleteAll.Click += (_, __) => DeleteSelected(ProjectDeleteKind.Everything);
            _deleteMemory.ToolTipText = "Move only the model's memory folder (notes and design profile) to the Recycle Bin";
            _deleteMemory.Click += (_, __) => DeleteSelected(ProjectDeleteKind.MemoryOnly);
            _deleteProfile.ToolTipText = "Move only the model's learned design profile to the Recycle Bin";
            _deleteProfile.Click += (_, __) => DeleteSelected(ProjectDeleteKind.ProfileOnly);
            _openFolders.ToolTipText = "Show the selected model's folders in Explorer";
            _openFolders.Click += (_, __) => OpenFolders();
            // Right-aligned label that RebuildList fills with the row count and total size.
            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;

            toolbar.Items.Add(_deleteAll);
            toolbar.Items.Add(_deleteMemory);
            toolbar.Items.Add(_deleteProfile);
            toolbar.Items.Add(new ToolStripSeparator());
            toolbar.Items.Add(_openFolders);
            toolbar.Items.Add(_count);

            // One row per project.
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;
            // Column order here must match the order in which RebuildList adds the sub-items.
            foreach (var column in new (string Header, int Width)[]
            {
                ("Model", 200),
                ("Open now", 70),
                ("Notes", 55),
                ("Design profile", 190),
                ("Connections", 85),
                ("Standards", 75),
                ("Saved tools", 115),
                ("Size", 70),
                ("Last changed", 135),
                ("Shared project", 175)
            })
            {
                // Numeric columns are right-aligned by comparing header text, so renaming one of
                // these three headers also changes its alignment.
                _list.Columns.Add(column.Header, S(column.Width),
                    column.Header == "Notes" || column.Header == "Connections" || column.Header == "Size"
                        ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            }
            // Fires on every selection change, including those caused by RebuildList; ShowSelected
            // ignores those while _loading is set.
            _list.SelectedIndexChanged += (_, __) => { UpdateButtons(); ShowSelected(); };

            _info.ReadOnly = true;
            _info.BackColor = SystemColors.Window;
            _info.BorderStyle = BorderStyle.FixedSingle;
            _info.Dock = DockStyle.Fill;
            // Folder paths in the detail text stay plain text instead of becoming links.
            _info.DetectUrls = false;
            _info.HideSelection = false;
            _info.Font = new Font("Segoe UI", 9f);

            _split.Dock = DockStyle.Fill;
            _split.Orientation = Orientation.Horizontal;
            _split.SplitterWidth = S(6);
            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_info);

            // The toolbar is added after the split, so WinForms docks it first and it takes the
            // top strip, and the Fill-docked split gets what remains; adding them the other way
            // round would let the split cover the toolbar.
            Controls.Add(_split);
            Controls.Add(toolbar);
        }

        // The split is given its distance once the panel has its real size.
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Waits for a real size before placing the splitter. Example: a split 500 high gets
            // 500 * 38 / 100 = 190; one 100 high would give 38, so the S(60) minimum is used.
            if (!_layoutDone && Height > S(200) && Width > S(400))
            {
                // Set before the try, so a splitter distance that throws is not attempted again on
                // the next resize.
                _layoutDone = true;
                try
                {
                    _split.SplitterDistance = Math.Max(S(60), _split.Height * 38 / 100);
                }
                catch (Exception)
                {
                    // A window too small even for the minimum: the container keeps
                    // its default.
                }
            }
        }

        /// <summary>
        /// Keeps the instance list for the model folders and renders the list again
        /// only when a project changed, so the tick does not throw the selection
        /// away while the user is reading a project.
        /// </summary>
        public void RefreshIfChanged(IReadOnlyList<InstanceView> instances)
        {
            // Stored before the fingerprint check, so ForceRefresh and Reload always use the
            // newest instance list even when nothing was redrawn.
            _instances = instances;
            try
            {
                string fingerprint = _catalog.Fingerprint(instances);
                // An unchanged fingerprint skips the rebuild, which keeps the selection, the
                // scroll position and the detail text the user is reading.
                if (fingerprint == _fingerprint) return;
                // Stored before Reload, so a Reload that throws is not repeated on every tick
                // until the fingerprint changes; the error goes out as a status line.
                _fingerprint = fingerprint;
                Reload();
            }
            catch (Exception exception)
            {
                // On failure the list keeps what it showed before.
                StatusMessage?.Invoke("Projects could not be read: " + exception.Message);
            }
        }

        public void ForceRefresh()
        {
            // Clearing the stored fingerprint makes the following comparison differ, so the rows
            // are loaded again.
            _fingerprint = null;
            RefreshIfChanged(_instances);
        }

        private void Reload()
        {
            _rows = _catalog.Load(_instances);
            RebuildList();
        }

        private void RebuildList()
        {
            // Remembered by key rather than index because rows can be added, removed or reordered
            // between loads.
            string selectedKey = SelectedRow()?.Key;
            _loading = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (var row in _rows)
                {
                    // The row keeps its ProjectRow in Tag, which is how SelectedRow gets back from
                    // a list item to its data.
                    var item = new ListViewItem(MemoryCatalog.Visible(row.Name))
                    {
                        Tag = row
                    };
                    item.SubItems.Add(row.OpenNow ? "yes" : string.Empty);
                    item.SubItems.Add(row.NotesText);
                    item.SubItems.Add(row.ProfileText);
                    item.SubItems.Add(row.ConnectionsText);
                    item.SubItems.Add(row.StandardsText);
                    item.SubItems.Add(row.ToolsText);
                    item.SubItems.Add(FormatSize(row.TotalSize));
                    // DateTime.MinValue marks a row with no timestamp, and it shows as a blank
                    // cell instead of an age.
                    item.SubItems.Add(row.LastChangedUtc == DateTime.MinValue ? string.Empty : MemoryCatalog.Age(row.LastChangedUtc));
                    item.SubItems.Add(row.SharedLabel);
                    // Tooltip lines: the model path when known, the project and memory folders,
                    // then the shared project's label with its folder, or "(nothing there yet)"
                    // when that folder string is empty.
                    item.ToolTipText = (row.ModelPath != null ? "Model: " + row.ModelPath + "\r\n" : string.Empty)
                        + row.ProjectFolder + "\r\n" + row.MemoryFolder
                        + (row.SharedProject is { } s ? "\r\n" + s.Label + (s.Folder.Length > 0 ? ": " + s.Folder : " (nothing there yet)") : string.Empty);
                    // Green for an open model wins over red, so an open model with an unreadable
                    // file still shows green.
                    if (row.OpenNow)
                    {
                        item.ForeColor = GreenText;
                    }
                    else if (row.NotesProblem != null || row.ProfileProblem != null
                        || row.ConnectionsProblem != null || row.StandardsProblem != null)
                    {
                        item.ForeColor = RedText;
                    }
                    _list.Items.Add(item);
                }
                if (selectedKey != null)
                {
                    // Case-insensitive key match; when the key has gone, nothing is selected and
                    // the detail pane falls back to the intro text.
                    int found = _rows.FindIndex(r => string.Equals(r.Key, selectedKey, StringComparison.OrdinalIgnoreCase));
                    if (found >= 0) _list.Items[found].Selected = true;
                }
            }
            finally
            {
                _list.EndUpdate();
                _loading = false;
            }
            // Example: three rows totalling 1,572,864 bytes give "3 project(s), 1.5 MB".
            _count.Text = _rows.Count == 0
                ? "No projects"
                : _rows.Count.ToString(CultureInfo.InvariantCulture) + " project(s), "
                    + FormatSize(_rows.Sum(r => r.TotalSize));
            // Buttons and detail are refreshed here, once, because both were skipped or stale
            // while _loading was set.
            UpdateButtons();
            ShowSelected();
        }

        private ProjectRow SelectedRow()
        {
            // MultiSelect is off, so at most one item is selected.
            return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as ProjectRow : null;
        }

        private void UpdateButtons()
        {
            var row = SelectedRow();
            // Each button is enabled only when there is something for its kind to remove; Open
            // folder(s) only needs a row, and OpenFolders reports when no folder exists.
            _deleteAll.Enabled = row != null && (row.HasProjectFolder || row.HasMemoryFolder);
            _deleteMemory.Enabled = row != null && row.HasMemoryFolder;
            _deleteProfile.Enabled = row != null && row.HasProfile;
            _openFolders.Enabled = row != null;
        }

        /// <summary>
        /// Binary units, with MB as the largest: 512 gives "512 B", 1536 gives "1.5 KB", 1048576
        /// gives "1 MB" ("0.#" drops a zero decimal), and 5,000,000 gives "4.8 MB".
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            string text;
            if (bytes < 1024L) text = bytes.ToString(CultureInfo.InvariantCulture) + " B";
            else if (bytes < 1048576L) text = (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
            else text = (bytes / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
            return text;
        }

        // ---- detail ---------------------------------------------------------

        private void ShowSelected()
        {
            // Skipped during RebuildList, which calls this method itself once it is done.
            if (_loading) return;
            _info.Clear();
            var row = SelectedRow();
            if (row == null)
            {
                Append("A project is everything the server keeps for one model: the connections, standards and saved tools "
                    + "in the projects folder, and the notes and design profile in the memory folder. Select one to see its "
                    + "files, or to delete what the server keeps for it.\r\n\r\n", GreyText);
                // With no rows the intro explains when files appear; otherwise it shows the two
                // root folders.
                Append(_rows.Count == 0
                    ? "No model has any files yet. They appear when the assistant saves a connection, a note or a design profile."
                    : "Projects folder: " + _catalog.ProjectsRoot + "\r\nMemory folder: " + ProjectCatalog.MemoryProjectsRoot, GreyText);
                return;
            }

            Append(row.Name + "\r\n", bold: true);
            // A known model path is printed; otherwise a key that is not hashed gets the by-name
            // note; a hashed key without a model path adds nothing here.
            if (row.ModelPath != null)
            {
                Append("Model folder: " + row.ModelPath + "\r\n");
            }
            else if (!ModelFolderKey.IsHashed(row.Key))
            {
                Append("Kept by model name only (from before 2026-10-20). The next server that opens a model of this name "
                    + "moves it to that model's own folder, unless another model of the name already has one; then it stays "
                    + "as it is.\r\n", GreyText);
            }
            if (row.OpenNow)
            {
                Append("Open now in " + string.Join("; ", row.OpenIn) + ". A running server writes this model's files again "
                    + "the next time it saves a note, a connection or a profile, so a deleted project can come back.\r\n", AmberText);
            }

            Append("\r\nWhat it holds\r\n", bold: true);
            // A read problem wins over the count; a null count without a problem prints "none".
            Append("  Notes: " + (row.NotesProblem == null ? (row.Notes?.ToString(CultureInfo.InvariantCulture) ?? "none") : "unreadable: " + row.NotesProblem) + "\r\n");
            Append("  Design profile: " + (row.ProfileProblem != null ? "unreadable: " + row.ProfileProblem
                : row.HasProfile ? row.ProfileText : "none") + "\r\n");
            Append("  Saved connections: " + (row.ConnectionsProblem == null ? (row.Connections?.ToString(CultureInfo.InvariantCulture) ?? "none") : "unreadable: " + row.ConnectionsProblem) + "\r\n");
            Append("  Standards: " + (row.StandardsProblem != null ? "unreadable: " + row.StandardsProblem
                : row.HasStandards ? "set" : "not set") + "\r\n");
            // Example: 3 tools of which 1 is approved prints "3, 1 approved"; zero tools print
            // "none".
            Append("  Saved tools: " + (row.Tools == 0 ? "none"
                : row.Tools.ToString(CultureInfo.InvariantCulture) + ", " + row.ToolsApproved.ToString(CultureInfo.InvariantCulture) + " approved") + "\r\n");
            if (row.SharedProject is { } shared)
            {
                Append("\r\nShared project " + shared.Key, bold: true);
                Append("  (found by " + row.SharedSource + ")\r\n", GreyText);
                // An empty ReadFolder means the shared projects folder has nothing for this key,
                // so only the explanation is shown.
                if (shared.ReadFolder.Length == 0)
                {
                    Append("  Nothing is shared there yet: the shared folder has no projects/" + shared.Key
                        + " folder. It is made the first time a server with sharing on saves a project file for this model.\r\n", GreyText);
                }
                else
                {
                    if (shared.Offline)
                    {
                        Append("  The shared folder is offline; this is the copy this PC made of it.\r\n", AmberText);
                    }
                    Append("  Folder: " + shared.Folder + "\r\n");
                    // The project and creator line appears only when at least one of the two is
                    // known; a missing creator prints "unknown".
                    if (!string.IsNullOrEmpty(shared.ProjectName) || !string.IsNullOrEmpty(shared.CreatedByName))
                    {
                        Append("  " + (string.IsNullOrEmpty(shared.ProjectName) ? string.Empty : "Project: " + shared.ProjectName + "; ")
                            + "created by " + (shared.CreatedByName ?? "unknown")
                            + "; models seen: " + (shared.ModelNames.Count == 0 ? "none" : string.Join(", ", shared.ModelNames)) + "\r\n");
                    }
                    Append("  Saved connections: " + (row.SharedConnections == 0 ? "none" : row.SharedConnections.ToString(CultureInfo.InvariantCulture)) + "\r\n");
                    Append("  Standards: " + (row.SharedStandards ? "set" : "not set") + "\r\n");
                    Append("  Saved tools: " + (row.SharedTools == 0 ? "none"
                        : row.SharedTools.ToString(CultureInfo.InvariantCulture) + ", " + row.SharedToolsApproved.ToString(CultureInfo.InvariantCulture) + " approved") + "\r\n");
                    Append("  Connection plug-ins: " + (row.SharedPlugins == 0 ? "none" : row.SharedPlugins.ToString(CultureInfo.InvariantCulture)) + "\r\n");
                    // Lists the files whose Area is "Shared project"; the heading is always
                    // treated as existing here.
                    AppendFiles("Shared project", "Shared project folder", row, exists: true);
                }
                Append("  These files belong to everyone who opens the project: the monitor never deletes them "
                    + "(Delete below removes only this PC's own data).\r\n", GreyText);
            }
            // The area strings passed to AppendFiles must equal the Area values ProjectCatalog
            // puts on each file, or those files are not listed.
            AppendFiles("Project files", "Project folder  " + row.ProjectFolder, row, row.HasProjectFolder);
            AppendFiles("Memory", "Memory folder  " + row.MemoryFolder, row, row.HasMemoryFolder);
            // Files in the model's own data folder are listed but not offered for deletion.
            if (row.ModelDataFolder != null)
            {
                AppendFiles("Model folder", "Model folder  " + row.ModelDataFolder, row, exists: true);
                Append("  These sit in the model's own folder (connections.location is \"model\"). The monitor lists them "
                    + "but never deletes them; delete that folder by hand if you want them gone.\r\n", GreyText);
            }
            Append("\r\nApprovals of this model's saved tools are kept in the user's saved-tool-approvals.json, keyed by "
                + "what the tool contains. Deleting a project leaves them; they matter again only if an identical tool is "
                + "saved again.\r\n", GreyText);
            // AppendText leaves the view scrolled to the end; the caret is moved back so the
            // detail reads from the top.
            _info.SelectionStart = 0;
            _info.SelectionLength = 0;
            _info.ScrollToCaret();
        }

        /// <summary>
        /// Prints a bold heading, marked "(does not exist)" when the folder is absent, then one
        /// aligned line per file of the given area and a count and size footer. With no files it
        /// prints "(empty)" for an existing folder and nothing for a missing one.
        /// </summary>
        private void AppendFiles(string area, string heading, ProjectRow row, bool exists)
        {
            Append("\r\n" + MemoryCatalog.Visible(heading) + (exists ? string.Empty : "  (does not exist)") + "\r\n", bold: true);
            var rows = row.Files.Where(f => f.Area == area).ToList();
            if (rows.Count == 0)
            {
                Append(exists ? "  (empty)\r\n" : string.Empty, GreyText);
                return;
            }
            // Names are padded to the longest relative path so the size and age columns line up;
            // sizes are right-aligned in nine characters.
            int width = rows.Max(f => f.Relative.Length);
            foreach (var file in rows)
            {
                Append(string.Format(CultureInfo.InvariantCulture, "  {0}  {1,9}  {2}\r\n",
                    MemoryCatalog.Visible(file.Relative).PadRight(width), FormatSize(file.Size), MemoryCatalog.Age(file.ModifiedUtc)));
            }
            Append("  " + rows.Count.ToString(CultureInfo.InvariantCulture) + " file(s), "
                + FormatSize(rows.Sum(f => f.Size)) + "\r\n", GreyText);
        }

        private void Append(string text, Color? color = null, bool bold = false)
        {
            // An empty selection at the end of the text makes the colour and font below apply to
            // the text AppendText adds, not to earlier text.
            _info.SelectionStart = _info.TextLength;
            _info.SelectionLength = 0;
            _info.SelectionColor = color ?? SystemColors.WindowText;
            _info.SelectionFont = bold ? _bold : _info.Font;
            _info.AppendText(text);
        }

        // ---- delete ---------------------------------------------------------

        internal static string ConfirmationText(ProjectRow row, ProjectDeletePlan plan)
        {
            // The question depends on the plan's kind, the listed lines come from the plan, and
            // the text always ends with "Delete?" to fit the Yes/No dialog.
            var text = new System.Text.StringBuilder();
            text.Append(plan.Kind == ProjectDeleteKind.Everything
                ? "Move everything the server keeps for the model '" + row.Name + "' to the Windows Recycle Bin?"
                : plan.Kind == ProjectDeleteKind.MemoryOnly
                    ? "Move the memory folder of the model '" + row.Name + "' (its notes and design profile) to the Windows Recycle Bin?"
                    : "Move the design profile of the model '" + row.Name + "' to the Windows Recycle Bin?");
            text.Append("\r\n\r\nThese go:\r\n");
            foreach (string line in plan.Lines)
            {
                text.Append(line).Append("\r\n");
            }
            text.Append("\r\nThey can be restored from the Recycle Bin. The model in Tekla is not touched.\r\n");
            // Only a full delete lists what stays, since the other kinds leave the project folder
            // as well.
            if (plan.Kind == ProjectDeleteKind.Everything)
            {
                text.Append("\r\nStays: the approvals of this model's saved tools (in the user's saved-tool-approvals.json, keyed "
                    + "by what a tool contains).");
                if (row.ModelDataFolder != null)
                    text.Append("\r\nStays: " + row.ModelDataFolder + " (inside the model's own folder; the monitor does not delete there).");
                text.Append("\r\n");
            }
            // The open-model warning is added for every kind of delete.
            if (row.OpenNow)
            {
                text.Append("\r\nWARNING: a running server has this model open (" + string.Join("; ", row.OpenIn) + "). The server "
                    + "writes these files again the next time it saves a note, a connection or a profile, so the project would reappear, "
                    + "and it may be using the files right now. Close the model in Tekla (or stop the server) first if you want it gone for good.\r\n");
            }
            text.Append("\r\nDelete?");
            return text.ToString();
        }

        private void DeleteSelected(ProjectDeleteKind kind)
        {
            var row = SelectedRow();
            if (row == null) return;
            // DeleteRow returns null when the user answers No, and then no status line is sent.
            string status = DeleteRow(row, kind);
            if (status != null) StatusMessage?.Invoke(status);
        }

        /// <summary>
        /// Returns the refusal, the error, a success line, or null when the user declined. The
        /// refusal is shown as an error dialog without asking for confirmation.
        /// </summary>
        internal string DeleteRow(ProjectRow row, ProjectDeleteKind kind)
        {
            var plan = _catalog.Plan(row, kind);
            if (plan.Refusal != null)
            {
                Inform("Delete project", plan.Refusal, true);
                return plan.Refusal;
            }
            string title = kind == ProjectDeleteKind.Everything ? "Delete project"
                : kind == ProjectDeleteKind.MemoryOnly ? "Delete memory" : "Delete design profile";
            // Confirm defaults to No, so closing or dismissing the dialog deletes nothing.
            if (!Confirm(title, ConfirmationText(row, plan)))
            {
                return null;
            }
            var result = _catalog.Delete(plan);
            // Refresh and Changed run before the result is checked, so the list and the owner show
            // whatever the delete left on disk, failed or not.
            ForceRefresh();
            Changed?.Invoke();
            if (!result.Success)
            {
                // Falls back to a generic message when the catalog gives no error text.
                Inform(title, result.Error ?? "The delete failed.", true);
                return result.Error;
            }
            // Example: a row named Beam with two deleted items gives "Beam: 2 item(s) moved to the
            // Recycle Bin."
            return row.Name + ": " + result.Deleted.Count.ToString(CultureInfo.InvariantCulture) + " item(s) moved to the Recycle Bin.";
        }

        private void OpenFolders()
        {
            var row = SelectedRow();
            if (row == null) return;
            try
            {
                int opened = 0;
                // Each existing folder opens in its own Explorer window. ModelDataFolder may be
                // null, and the path is quoted so spaces survive.
                foreach (var path in new[] { row.ProjectFolder, row.MemoryFolder, row.ModelDataFolder })
                {
                    if (path != null && System.IO.Directory.Exists(path))
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                        opened++;
                    }
                }
                // Reached when none of the three paths exists on disk.
                if (opened == 0) Inform("Projects", "This model has no folder on disk yet.", false);
            }
            catch (Exception exception)
            {
                // An Explorer launch that throws stops the loop; folders already opened stay open.
                Inform("Projects", "Could not open the folder: " + exception.Message, true);
            }
        }

        // ---- what the tests read back ---------------------------------------

        internal IReadOnlyList<ProjectRow> Rows => _rows;
        internal ProjectCatalog Catalog => _catalog;
        internal ListView List => _list;
        internal RichTextBox Info => _info;
        internal ToolStripButton DeleteAllButton => _deleteAll;
        internal ToolStripButton DeleteMemoryButton => _deleteMemory;
        internal ToolStripButton DeleteProfileButton => _deleteProfile;

        /// <summary>
        /// Selects by key using the same index alignment as RebuildList. Selecting raises
        /// SelectedIndexChanged, so the buttons and the detail update too. An unknown key returns
        /// false and leaves the selection as it was.
        /// </summary>
        internal bool SelectRow(string key)
        {
            int found = _rows.FindIndex(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));
            if (found < 0) return false;
            _list.Items[found].Selected = true;
            return true;
        }

        /// <summary>
        /// Red marks rows with unreadable files, amber marks warnings, grey marks hints and green
        /// marks models open now.
        /// </summary>
        private static readonly Color RedText = Color.FromArgb(207, 34, 46);
        private static readonly Color AmberText = Color.FromArgb(166, 112, 0);
        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);
        private static readonly Color GreenText = Color.FromArgb(30, 128, 50);

        private sealed class Buffered : ListView
        {
            /// <summary>
            /// DoubleBuffered is protected on Control, so it can only be set from a subclass like
            /// this one.
            /// </summary>
            public Buffered() { DoubleBuffered = true; }
        }
    }
}

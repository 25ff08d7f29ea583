using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.SavedTools;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The Saved tools tab: every saved tool in the places it can live (yours, the office's, the company's, the
    /// projects'), with where it stands. A tool that waits is read in the approval dialog and approved there; an
    /// approved one is written as a Tekla macro into the macro folder a running Tekla reports.
    /// </summary>
    internal sealed class SavedToolsPanel : UserControl
    {
        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);
        private static readonly Color AmberText = Color.FromArgb(166, 112, 0);

        private readonly SavedToolsCatalog _catalog;
        private readonly ToolStripButton _approve = new ToolStripButton("Approve...") { ToolTipText = "Read the selected tool's script and approve it, so it runs" };
        private readonly ToolStripButton _revoke = new ToolStripButton("Revoke") { ToolTipText = "Withdraw the selected tool's approval: it does not run until it is approved again" };
        private readonly ToolStripButton _export = new ToolStripButton("Export as macro...") { ToolTipText = "Write the approved tool as a Tekla macro into the macro folder of a running Tekla" };
        private readonly ToolStripLabel _count = new ToolStripLabel();
        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
        private readonly TextBox _detail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Bottom };
        private IReadOnlyList<InstanceView> _instances = Array.Empty<InstanceView>();
        private List<SavedToolRow> _rows = new List<SavedToolRow>();

        /// <summary>The review before an approval; a property so the tests can answer for the user.</summary>
        internal Func<SavedToolRow, bool> Review { get; set; }
        /// <summary>Yes/No confirmation, No by default; a property so the tests can answer for the user.</summary>
        internal Func<string, bool> Confirm { get; set; } = text =>
            MessageBox.Show(text, "Saved tools", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        /// <summary>Result and error dialogs; a property so the tests can read them.</summary>
        internal Action<string> Inform { get; set; } = text => MessageBox.Show(text, "Saved tools");

        public event Action<string> StatusMessage;
        /// <summary>Raised after each read with how many tools wait for an approval.</summary>
        public event Action<int> WaitingCountChanged;

        public SavedToolsPanel(string configFile)
        {
            _catalog = new SavedToolsCatalog(configFile);
            Review = row =>
            {
                using (var dialog = new ApproveToolDialog(row)) return dialog.ShowDialog(FindForm()) == DialogResult.OK;
            };
            Dock = DockStyle.Fill;
            var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(6, 2, 6, 2), RenderMode = ToolStripRenderMode.System };
            _approve.Click += (_, _) => ApproveSelected();
            _revoke.Click += (_, _) => RevokeSelected();
            _export.Click += (_, _) => ExportSelected();
            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;
            toolbar.Items.AddRange(new ToolStripItem[] { _approve, _revoke, _export, _count });
            foreach (var (header, width) in new[] { ("Name", 180), ("Status", 200), ("Where", 170), ("Writes", 60), ("Rev", 45), ("Author", 170), ("Approved", 120) })
                _list.Columns.Add(header, MonitorUi.S(width));
            _list.SelectedIndexChanged += (_, _) => ShowSelected();
            _detail.Height = MonitorUi.S(220);
            _detail.Font = new Font(FontFamily.GenericMonospace, 9f);
            Controls.Add(_list);
            Controls.Add(_detail);
            Controls.Add(toolbar);
            ShowSelected();
        }

        internal ListView List => _list;

        /// <summary>Reads the tools again when a file in their places, or the approvals, changed.</summary>
        public void RefreshIfChanged(IReadOnlyList<InstanceView> instances)
        {
            _instances = instances;
            try
            {
                List<SavedToolLocation> locations = _catalog.Locations(instances);
                if (!_catalog.HasChanged(locations)) return;
                _rows = SavedToolsCatalog.Load(locations);
                Fill();
            }
            catch (Exception exception)
            {
                _catalog.Invalidate();
                StatusMessage?.Invoke("Saved tools could not be read: " + exception.Message);
            }
        }

        /// <summary>Selects the tool with the given key; false when it is not listed.</summary>
        internal bool SelectRow(string key)
        {
            foreach (ListViewItem item in _list.Items)
                if (string.Equals(((SavedToolRow)item.Tag).Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    item.Selected = true;
                    item.EnsureVisible();
                    return true;
                }
            return false;
        }

        private SavedToolRow Selected => _list.SelectedItems.Count > 0 ? (SavedToolRow)_list.SelectedItems[0].Tag : null;

        private void Fill()
        {
            string selected = Selected?.Key;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (SavedToolRow row in _rows.OrderBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase))
            {
                var item = new ListViewItem(new[]
                {
                    row.Entry.Name, row.StatusText, row.Where, row.Writes ? "yes" : "no",
                    row.Entry.Definition?.Revision.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    row.AuthorText ?? string.Empty, row.Approval == null ? string.Empty : SavedToolText.Time(row.Approval.ApprovedUtc),
                }) { Tag = row, ToolTipText = row.Entry.Path };
                if (row.NeedsApproval || row.Status == SavedToolStatus.Unreadable) item.ForeColor = AmberText;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            if (selected != null) SelectRow(selected);
            int waiting = _rows.Count(r => r.NeedsApproval);
            _count.Text = _rows.Count.ToString(CultureInfo.InvariantCulture) + " saved tool(s), " + waiting.ToString(CultureInfo.InvariantCulture) + " waiting for approval";
            WaitingCountChanged?.Invoke(waiting);
            ShowSelected();
        }

        /// <summary>The selected tool's inputs and script; for one changed since its approval, the script against the approved one.</summary>
        private void ShowSelected()
        {
            SavedToolRow row = Selected;
            _approve.Enabled = row != null && row.NeedsApproval && !row.Entry.Location.IsCompany;
            _export.Enabled = row != null && row.Status == SavedToolStatus.Approved;
            _revoke.Enabled = _export.Enabled && !row.Entry.Location.IsCompany;
            if (row == null)
            {
                _detail.Text = "Select a saved tool to read it. A tool waiting for approval runs only once you approve it; an approved tool can be exported as a Tekla macro.";
                return;
            }
            if (row.Entry.Definition == null)
            {
                _detail.Text = row.Entry.Path + " could not be read: " + row.Entry.LoadError;
                return;
            }
            var lines = new List<string>();
            SavedToolDefinition approved = row.Status == SavedToolStatus.Changed ? SavedToolApprovals.GetApprovedCopy(row.Approval) : null;
            if (approved == null) lines.AddRange(SavedToolDiff.ReviewLines(row.Entry.Definition));
            else
            {
                lines.Add("changed since the approved revision " + approved.Revision.ToString(CultureInfo.InvariantCulture) + " (- approved, + now):");
                lines.AddRange(SavedToolDiff.Compute(SavedToolDiff.ReviewLines(approved), SavedToolDiff.ReviewLines(row.Entry.Definition))
                    .Select(l => (l.Kind == SavedToolDiff.Kind.Added ? "+ " : l.Kind == SavedToolDiff.Kind.Removed ? "- " : "  ") + l.Text));
            }
            _detail.Text = MemoryCatalog.Visible(string.Join("\r\n", lines));
        }

        private void ApproveSelected()
        {
            SavedToolRow row = Selected;
            if (row == null || !row.NeedsApproval || !Review(row)) return;
            try
            {
                SavedToolApprovals.Approve(row.Entry);
                StatusMessage?.Invoke("Approved saved tool " + row.Entry.Name + " revision " + row.Entry.Definition?.Revision + ".");
            }
            catch (Exception exception)
            {
                Inform(exception.Message);
            }
            _catalog.Invalidate();
            RefreshIfChanged(_instances);
        }

        /// <summary>Withdraws the selected tool's approval; under approvals.autoApprove it stays revoked until approved again.</summary>
        private void RevokeSelected()
        {
            SavedToolRow row = Selected;
            if (row == null || row.Status != SavedToolStatus.Approved) return;
            try
            {
                SavedToolApprovals.Revoke(row.Entry, keepRevoked: true);
                StatusMessage?.Invoke("Revoked saved tool " + row.Entry.Name + ": it does not run until it is approved again.");
            }
            catch (Exception exception)
            {
                Inform(exception.Message);
            }
            _catalog.Invalidate();
            RefreshIfChanged(_instances);
        }

        /// <summary>Writes the approved code (the copy kept at its approval) as a macro; asks before replacing a macro file.</summary>
        private void ExportSelected()
        {
            SavedToolRow row = Selected;
            if (row == null || row.Status != SavedToolStatus.Approved) return;
            SavedToolDefinition definition = row.Approval == null ? row.Entry.Definition : SavedToolApprovals.GetApprovedCopy(row.Approval);
            string folder = SavedToolsCatalog.FirstMacroFolder(_instances);
            if (definition == null || folder == null)
            {
                Inform(definition == null
                    ? "The approved copy of " + row.Entry.Name + " is not kept on this PC; approve the tool again to export it."
                    : "No running Tekla reports a macro folder (XS_MACRO_DIRECTORY) that exists: open a model with a server running, then export again.");
                return;
            }
            MacroExportResult result = SavedToolMacroExporter.Export(definition, folder, new MacroExportOptions());
            if (!result.Success && result.Path != null && Confirm(result.Message + " Replace it?"))
                result = SavedToolMacroExporter.Export(definition, folder, new MacroExportOptions(Overwrite: true));
            var text = new List<string> { result.Message };
            text.AddRange(result.Diagnostics.Take(5));
            text.AddRange(result.Notes);
            if (result.Success) StatusMessage?.Invoke(result.Message);
            Inform(string.Join("\r\n\r\n", text));
        }
    }
}

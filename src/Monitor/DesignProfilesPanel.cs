/*
 * Shows the design profiles a MemoryCatalog reports in a list, with a formatted summary and a
 * picture gallery for the selected row below it. Reload fetches the rows, RebuildList refills the
 * list and keeps the selection by key, and every selection change refreshes the buttons and the
 * summary. Learning runs a LearnFlow wizard. Rename and delete act only on library rows whose path
 * sits in the library folder, either directly or one folder down as a part; afterwards they reload
 * and raise Changed. The list items are kept in the same order as _rows, so an index found in
 * _rows is used directly on the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Monitor;

// The Design tab: the design profiles the server has: those learned from a saved model
// and, under "library", those kept for other projects. Each shows what the profile says,
// in the words the profile file keeps. Learning, renaming, deleting and opening the folder are here.
internal sealed class DesignProfilesPanel: UserControl
{
  /// <summary>
  /// Supplies the rows, the learn-enabled switch and the formatting helpers used for cells and
  /// summary text.
  /// </summary>
  private readonly MemoryCatalog _catalog;
  private readonly ToolStripButton _learn = new("Learn a model's design...");
  private readonly ToolStripButton _rename = new("Rename library entry...");
  private readonly ToolStripButton _delete = new("Delete library entry...");
  private readonly ToolStripButton _openFolder = new("Open folder");
  private readonly ToolStripLabel _count = new();
  private readonly Label _notice = new();
  /// <summary>
  /// The double-buffered subclass declared at the end of the class, used to reduce flicker when the
  /// list is refilled.
  /// </summary>
  private readonly ListView _list = new ListViewBuffered();
  private readonly RichTextBox _info = new();
  private readonly SplitContainer _split = new();
  private readonly SplitContainer _detail = new();
  private readonly PictureGallery _gallery = new();
  /// <summary>
  /// Item i of _list always holds _rows[i] in its Tag, because RebuildList adds one item per row in
  /// order. SelectByPath, SelectRow and the selection restore all rely on this.
  /// </summary>
  private List<DesignProfileRow> _rows = new();
  /// <summary>
  /// Set while RebuildList clears and refills the list, so that the selection events fired by Clear
  /// and by the restore do not redraw the summary each time.
  /// </summary>
  private bool _loading;
  /// <summary>
  /// Makes the splitter distances apply only on the first sufficiently large resize, so that a
  /// splitter the user has dragged is not moved back later.
  /// </summary>
  private bool _layoutDone;
  private readonly Font _bold = new("Segoe UI", 9F, FontStyle.Bold);
  private static readonly Color RedText = Color.FromArgb(0xCF, 0x22, 0x2E);
  private static readonly Color AmberText = Color.FromArgb(0xA6, 0x70, 0x00);
  private static readonly Color GreyText = Color.FromArgb(0x78, 0x78, 0x78);

  /// <summary>
  /// No rows are read here, so the list stays empty until the owner calls Reload. ShowSelected then
  /// shows the introductory text.
  /// </summary>
  public DesignProfilesPanel(MemoryCatalog catalog)
  {
    _catalog = catalog;
    Dock = DockStyle.Fill;
    BuildLayout();
    UpdateButtons();
    ShowSelected();
  }

  // Something on this tab changed the profiles (a library entry deleted or renamed, a scan saved one).
  public event Action? Changed;

  // A line for the owner's footer/status.
  public event Action<string>? StatusMessage;

  // Asks the owner to open the settings.
  public event Action? SettingsRequested;
  
  // The wizard the tab runs, when the owner sets one; otherwise one is built on each use.
  internal LearnFlow? Flow { get; set; }

  private static int S(int pixels) => MonitorUi.S(pixels);

  private void BuildLayout()
  {
	    ToolStrip strip = new()
	    {
	      GripStyle = ToolStripGripStyle.Hidden,
	      Padding = new Padding(6, 2, 6, 2),
	      RenderMode = ToolStripRenderMode.System
	    };
    _learn.Click += (_, _) => StartLearn();
    MonitorTheme.MarkPrimary(_learn);
    _rename.ToolTipText = "Give a library entry (or one part of an entry kept in parts) another name; its pictures go with it";
    _rename.Click += (_, _) => RenameSelected();
    _delete.ToolTipText = "Remove a profile from the office library (a model's own profile is replaced by learning the model again)";
    _delete.Click += (_, _) => DeleteSelected();
    _openFolder.ToolTipText = "Show the selected profile's folder in Explorer";
    _openFolder.Click += (_, _) => OpenFolder();
    _count.Alignment = ToolStripItemAlignment.Right;
    _count.ForeColor = GreyText;
    strip.Items.Add(_learn);
    strip.Items.Add(new ToolStripSeparator());
    strip.Items.Add(_rename);
    strip.Items.Add(_delete);
    strip.Items.Add(_openFolder);
    strip.Items.Add(_count);

    _notice.Dock = DockStyle.Top;
    _notice.AutoSize = false;
    _notice.Height = S(24);
    _notice.Padding = new Padding(S(8), S(4), 0, 0);
    _notice.ForeColor = AmberText;
    _notice.Visible = false;

    _list.View = View.Details;
    _list.FullRowSelect = true;
    _list.HideSelection = false;
    _list.MultiSelect = false;
    _list.Dock = DockStyle.Fill;
    _list.ShowItemToolTips = true;
    // Each width goes through S before use. The three numeric columns are right-aligned so their
    // digits line up.
    foreach ((var header, var width) in new (string Header, int Width)[]
    {
      ("Kind", 66), ("Name", 230), ("Model", 230), ("Learned", 130), ("Parts", 70),
      ("Pictures", 70), ("Size", 70), ("Status", 260)
    })
    {
      _list.Columns.Add(header, S(width), header is "Parts" or "Pictures" or "Size" ? HorizontalAlignment.Right : HorizontalAlignment.Left);
    }

    // Both calls read SelectedRow, so they must run after the list has updated its selection.
    _list.SelectedIndexChanged += (_, _) =>
    {
      UpdateButtons();
      ShowSelected();
    };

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
    // The summary and the pictures side by side below the list.
    _detail.Dock = DockStyle.Fill;
    _detail.Orientation = Orientation.Vertical;
    _detail.SplitterWidth = S(6);
    _detail.Panel1.Controls.Add(_info);
    _detail.Panel2.Controls.Add(_gallery);
    _split.Panel2.Controls.Add(_detail);

    // Added in this order so the strip and the notice dock above the list.
    Controls.Add(_split);
    Controls.Add(_notice);
    Controls.Add(strip);
  }

  protected override void OnSizeChanged(EventArgs e)
  {
    base.OnSizeChanged(e);
    // Once, when the panel is big enough: the list gets about 38% of the height and the
    // summary 55% of the width beside the pictures.
    if (!_layoutDone && Height > S(200) && Width > S(400))
    {
      _layoutDone = true;
      try
      {
        // The floors keep at least 60 and 120 scaled pixels. Setting SplitterDistance outside the
        // allowed range throws, which the catch ignores.
        _split.SplitterDistance = Math.Max(S(60), _split.Height * 38 / 100);
        _detail.SplitterDistance = Math.Max(S(120), _detail.Width * 55 / 100);
      }
      catch (Exception)
      {
        // Layout is cosmetic.
      }
    }
  }

  /// <summary>
  /// The notice text is set on every reload but is visible only while learning is turned off.
  /// </summary>
  public void Reload()
  {
    _rows = _catalog.DesignProfiles();
    _notice.Visible = !_catalog.LearnEnabled;
    _notice.Text = "Design learn mode is turned off in the settings (learn.enabled): the tools do not scan or read profiles. The files below can still be reviewed.";
    RebuildList();
  }

  private void RebuildList()
  {
    // Captured before Clear, which drops the selection.
    var keep = SelectedRow()?.Key;
    _loading = true;
    _list.BeginUpdate();
    try
    {
      _list.Items.Clear();
      foreach (var row in _rows)
      {
        ListViewItem item = new(row.Kind)
        {
          Tag = row
        };
        item.SubItems.Add(MemoryCatalog.Visible(row.Name, false));
        item.SubItems.Add(MemoryCatalog.Visible(row.Model, false));
        item.SubItems.Add(MemoryCatalog.LearnedTime(row.LearnedUtc));
        // A row without a part count, or with zero pictures, gets an empty cell rather than a 0.
        item.SubItems.Add(row.Parts?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        item.SubItems.Add(row.Pictures > 0 ? row.Pictures.ToString(CultureInfo.InvariantCulture) : string.Empty);
        item.SubItems.Add(MemoryCatalog.Bytes(row.SizeBytes));
        item.SubItems.Add(row.Error is null ? "readable" : "not readable: " + row.Error);
        item.ToolTipText = row.Path;
        // Rows the catalog could not read are drawn in red; their Status cell carries the error
        // text.
        item.ForeColor = row.Error is null ? SystemColors.WindowText : RedText;
        _list.Items.Add(item);
      }

      if (keep is not null)
      {
        // Searching _rows gives the list index directly. If the kept key has disappeared, nothing
        // is selected.
        var index = _rows.FindIndex(r => r.Key == keep);
        if (index >= 0) _list.Items[index].Selected = true;
      }
    }
    finally
    {
      _list.EndUpdate();
      _loading = false;
    }

    var libraryCount = _rows.Count(r => r.IsLibrary);
    // For example, 5 rows of which 2 are library entries read "3 model(s), 2 library entries";
    // with exactly 1 library entry the suffix becomes "entry".
    _count.Text = _rows.Count == 0 ? "No design profiles" : string.Format("{0} model(s), {1} library entr{2}", _rows.Count - libraryCount, libraryCount, libraryCount == 1 ? "y" : "ies");
    // ShowSelected was suppressed while _loading was set, so the summary is drawn once here.
    UpdateButtons();
    ShowSelected();
  }

  private DesignProfileRow? SelectedRow() => _list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is DesignProfileRow row ? row : null;

  private void UpdateButtons()
  {
    // Rename and delete need a library row. Open folder stays enabled because OpenFolder falls
    // back to the library folder when nothing is selected.
    _delete.Enabled = SelectedRow() is { IsLibrary: true };
    _rename.Enabled = SelectedRow() is { IsLibrary: true };
    _openFolder.Enabled = true;
    _learn.Enabled = _catalog.LearnEnabled;
    _learn.ToolTipText = _catalog.LearnEnabled
      ? "Read a finished model in Tekla (a separate process, read-only) and keep what it learns: choose the whole model, the selection, phases, a filter or a grid range"
      : "Design learn mode is turned off in the settings (learn.enabled); turn it on there to use this";
  }

  // The menu's Tools entry and the toolbar button check enablement before starting.
  public bool LearnAvailable => _catalog.LearnEnabled;

  // Run the learn wizard; report the result and select the saved entry.
  public void StartLearn()
  {
    // StartLearn is public and reached from other places, so the switch is checked again even
    // though the button is disabled.
    if (!_catalog.LearnEnabled)
    {
      MessageBox.Show(FindForm(),
        "Design learn mode is turned off in the settings (learn.enabled).",
        "Design profiles", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }
    // An owner-set Flow is reused across runs; otherwise a new one is built each time, and its
    // settings callback raises SettingsRequested.
    var flow = Flow ?? new LearnFlow(_catalog, () => SettingsRequested?.Invoke());
    // Disabled during the run so it cannot be started twice. The finally restores the button from
    // LearnEnabled even if Run throws.
    _learn.Enabled = false;
    string? savedPath;
    try
    {
      savedPath = flow.Run(FindForm());
    }
    finally
    {
      UpdateButtons();
    }
    // A Done outcome raises Changed, and a saved path raises it again, so owners may hear about a
    // single learn twice.
    if (flow.LastScan?.Kind == LearnOutcomeKind.Cancelled)
    {
      StatusMessage?.Invoke("Learning was cancelled; nothing was written.");
    }
    if (flow.LastScan?.Kind == LearnOutcomeKind.Done)
    {
      Changed?.Invoke();
      StatusMessage?.Invoke("Design learned: " + (flow.LastScan.Scan?.Summary.FirstOrDefault() ?? "profile written"));
    }
    if (savedPath is not null)
    {
      Changed?.Invoke();
      // This searches _rows as they stand, so it finds the new entry only if a Changed handler has
      // already reloaded the panel; otherwise it returns false.
      SelectByPath(savedPath);
    }
  }

  // Highlight (and scroll to) the entry at a file path. Compared case-insensitively after
  // normalising the path, so differences in capitalisation or separators do not matter.
  internal bool SelectByPath(string path)
  {
    var full = SafeFull(path);
    // For example, "C:/Lib/a.json" and "c:\lib\a.json" normalise to paths that differ only in
    // case, so they match.
    var index = _rows.FindIndex(r => string.Equals(SafeFull(r.Path), full, StringComparison.OrdinalIgnoreCase));
    if (index < 0) return false;
    _list.Items[index].Selected = true;
    _list.Items[index].EnsureVisible();
    return true;
  }

  private static string SafeFull(string path)
  {
    try
    {
      return Path.GetFullPath(path);
    }
    catch (Exception)
    {
      // Unusual paths: compare as given rather than not at all.
      return path;
    }
  }

  private void ShowSelected()
  {
    if (_loading) return;
    _info.Clear();
    // The gallery is reset first, so a row with no selection or an unreadable file keeps the
    // placeholder instead of the previous row's pictures.
    _gallery.Show(Array.Empty<GalleryItem>(), "Select a profile to see its pictures");
    var row = SelectedRow();
    if (row is null)
    {
      Append("A design profile is what design learn mode (obdedor_design_profile(action=learn)) read from a finished model: its profiles, plates, bolts, welds, components and conventions, in a few plain sentences. The assistant is shown the summary at the briefing and checks new work against it.\r\n\r\n", GreyText);
      Append(_rows.Count == 0
        ? "No model has been learned yet. Ask the assistant to learn the open model (obdedor_design_profile(action=learn)); pass saveAs to keep it for other projects."
        : "Select a profile to see its summary.", GreyText);
      return;
    }

    // Returns either the parsed profile or an error message; the code tests profile for null and
    // shows the error in that case.
    var (profile, error) = MemoryCatalog.LoadProfile(row);
    if (profile is null)
    {
      Append((row.IsLibrary ? "Library entry " : "Model profile ") + row.Name + "\r\n", bold: true);
      Append("This file cannot be read: " + error + "\r\n\r\n", RedText);
      Append(row.Path + "\r\n", GreyText);
      return;
    }

    _gallery.Show(GalleryItem.For(row), "No pictures. Learning draws them (an overview and one example joint of the top recipes) when pictures are on; learn the model again to get them.");
    Append((row.IsLibrary ? "Library entry " + row.Name + "  -  learned from model " : "Model ") + profile.Model + "\r\n", bold: true);
    // The "0.#" format prints 12.34 as "12.3" and 12 as "12".
    Append($"Learned {MemoryCatalog.LearnedTime(profile.LearnedUtc)}, scope {profile.Scope}, {profile.PartsScanned} part(s) scanned in " + profile.DurationSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s.\r\n");
    if (profile.Truncated)
    {
      Append("The scan ran out of time" + (profile.TruncatedSection is null ? string.Empty : " in " + profile.TruncatedSection) + "; skipped: " + (profile.SectionsSkipped.Count == 0 ? "nothing else" : string.Join(", ", profile.SectionsSkipped)) + ".\r\n", AmberText);
    }

    Append("\r\nSummary\r\n", bold: true);
    if (profile.Summary.Count == 0)
    {
      Append("  (the profile has no summary lines)\r\n", GreyText);
    }
    foreach (var sentence in profile.Summary)
    {
      Append("  - " + sentence + "\r\n");
    }
    if (profile.ConsistencyFindings.Count > 0)
    {
      Append("\r\nConsistency findings: ", bold: true);
      Append(profile.ConsistencyFindings.Count.ToString(CultureInfo.InvariantCulture) + " object group(s) that break the model's own pattern (review prompts, not errors).\r\n");
    }
    if (profile.SectionsRun.Count > 0)
    {
      Append("\r\nSections read: ", bold: true);
      Append(string.Join(", ", profile.SectionsRun) + "\r\n");
    }
    if (profile.Notes.Count > 0)
    {
      Append("\r\nNotes\r\n", bold: true);
      foreach (var note in profile.Notes)
      {
        Append("  - " + note + "\r\n");
      }
    }
    Append("\r\n" + row.Path + "\r\n", GreyText);
    // Appending leaves the caret at the end, so it is moved back to the start to show the top of
    // the summary.
    _info.SelectionStart = 0;
    _info.SelectionLength = 0;
    _info.ScrollToCaret();
  }

  /// <summary>
  /// Puts an empty selection at the end and sets its colour and font, so the appended text takes
  /// them. The defaults are WindowText and the box's regular font.
  /// </summary>
  private void Append(string text, Color? color = null, bool bold = false)
  {
    _info.SelectionStart = _info.TextLength;
    _info.SelectionLength = 0;
    _info.SelectionColor = color ?? SystemColors.WindowText;
    _info.SelectionFont = bold ? _bold : _info.Font;
    _info.AppendText(MemoryCatalog.Visible(text, true));
  }

  private void DeleteSelected()
  {
    var row = SelectedRow();
    if (row is null || !row.IsLibrary) return;
    // An entry stored as a directory holds several parts, so the prompt warns that all of them go.
    var folder = Directory.Exists(row.Path);
    // No is the default button, so pressing Enter does not delete.
    if (MessageBox.Show(FindForm(),
          "Delete " + (folder ? "the library entry and ALL its parts" : "the library entry") + " '" + row.Name + "'?" + "\r\n\r\n" + row.Path
          + "\r\n\r\nIt goes to the Recycle Bin. The model it was learned from is not touched.",
          "Delete library entry", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
    // On success DeleteLibraryEntry has already reloaded the panel and raised Changed, so only the
    // status line is left to do here.
    var error = DeleteLibraryEntry(row);
    if (error is not null)
    {
      MessageBox.Show(FindForm(), error, "Design profiles", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    StatusMessage?.Invoke("Library entry " + row.Name + " deleted.");
  }

  // Remove an entry from the library folder; null on success, a message when it refused.
  internal string? DeleteLibraryEntry(DesignProfileRow row)
  {
    if (!row.IsLibrary) return "Only library entries can be deleted here.";
    // Trailing separators are trimmed so these strings compare equal to the results of
    // GetDirectoryName.
    var library = Path.GetFullPath(MemoryPaths.Library).TrimEnd('\\', '/');
    var full = Path.GetFullPath(row.Path).TrimEnd('\\', '/');
    var parent = Path.GetDirectoryName(full)?.TrimEnd('\\', '/');
    var parentParent = parent is null ? null : Path.GetDirectoryName(parent)?.TrimEnd('\\', '/');
    var isFolder = Directory.Exists(full);
    // A file two levels below the library is a part of a multi-part entry. For example, with
    // library C:\lib, the row C:\lib\steel\beams.json has parent C:\lib\steel and grandparent
    // C:\lib.
    var orphanChild = !isFolder && string.Equals(library, parentParent, StringComparison.OrdinalIgnoreCase);
    if (!string.Equals(library, parent, StringComparison.OrdinalIgnoreCase) && !orphanChild)
      return row.Path + " is not in the library folder; it was not deleted.";
    // Only a real directory is deleted as a whole entry; a folder that is a reparse point is
    // refused.
    if (isFolder && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
      return row.Path + " is a link, not a folder of parts; it was not deleted.";
    try
    {
      if (isFolder)
      {
        RecycleBin.DeleteDirectory(full);
      }
      else
      {
        RecycleBin.DeleteFile(full);
        // Pictures stored beside a single profile file go to the Recycle Bin with it.
        var gallery = LearnPictures.PicturesFolder(full);
        if (Directory.Exists(gallery))
        {
          RecycleBin.DeleteDirectory(gallery);
        }
        // Taking a part out of a multi-part entry rebuilds the index over what is left of it.
        if (orphanChild)
        {
          var entry = Path.GetFileName(parent)!;
          // The index is rewritten only while parts remain; after the last part is removed, no
          // index is written.
          if (DesignProfileLibrary.PartNames(MemoryPaths.Library, entry).Count > 0)
          {
            DesignProfileLibrary.WriteIndex(MemoryPaths.Library, entry);
          }
        }
      }
    }
    catch (Exception exception)
    {
      return "The file could not be deleted: " + exception.Message;
    }
    // Reload runs before Changed, so owners that react to Changed see the list without the deleted
    // entry.
    Reload();
    Changed?.Invoke();
    return null;
  }

  // Rename the entry the list shows: its name, or (for a part of a multi-part entry) its
  // part's name. The profile inside is not touched: it still says which model it was learned from.
  private void RenameSelected()
  {
    var row = SelectedRow();
    if (row is null || !row.IsLibrary) return;
    // LibraryTarget fails only for a row outside the library layout; the dialog is not opened in
    // that case.
    if (LibraryTarget(row, out var name, out var part) is { } error)
    {
      MessageBox.Show(FindForm(), error, "Design profiles", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    // The dialog starts with the name being changed: the part's name for a part, otherwise the
    // entry's name.
    var current = part ?? name!;
    var title = part is null ? "Rename library entry" : "Rename part of '" + name + "'";
    var hint = part is null
      ? "New name for the library entry (3-40 of a-z, 0-9, '_' and '-'). The profile inside is not changed: it still says which model it was learned from."
      : "New name for the part (3-40 of a-z, 0-9, '_' and '-'). The profile inside is not changed: it still says which model it was learned from.";
    var newName = AskName(FindForm(), title, current, hint);
    if (newName is null) return;
    if (RenameLibraryEntry(row, newName) is { } failure)
    {
      MessageBox.Show(FindForm(), failure, "Design profiles", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    // Trimmed in the same way as in RenameLibraryEntry and AskName, so the status line shows the
    // name actually used.
    StatusMessage?.Invoke("Library entry " + current + " renamed to " + newName.Trim() + ".");
  }

  // What the row names in the library folder: the entry name, with part null for an entry
  // stored directly in the folder or the part's name for a part of an entry; null on success,
  // an error message when the row is not in the library folder.
  private static string? LibraryTarget(DesignProfileRow row, out string? name, out string? part)
  {
    name = null;
    part = null;
    // Uses the same normalisation and folder rules as DeleteLibraryEntry.
    var library = Path.GetFullPath(MemoryPaths.Library).TrimEnd('\\', '/');
    var full = Path.GetFullPath(row.Path).TrimEnd('\\', '/');
    var parent = Path.GetDirectoryName(full)?.TrimEnd('\\', '/');
    if (string.Equals(parent, library, StringComparison.OrdinalIgnoreCase))
    {
      // A folder entry is named by its folder and a single-file entry by its file name without the
      // extension. For example, C:\lib\steel.json gives "steel".
      name = Directory.Exists(full) ? Path.GetFileName(full) : Path.GetFileNameWithoutExtension(full);
      return null;
    }
    var parentParent = parent is null ? null : Path.GetDirectoryName(parent)?.TrimEnd('\\', '/');
    // A file one folder down is a part. For example, C:\lib\steel\beams.json gives name "steel"
    // and part "beams"; a directory at that depth is not accepted.
    if (!Directory.Exists(full) && string.Equals(parentParent, library, StringComparison.OrdinalIgnoreCase))
    {
      name = Path.GetFileName(parent);
      part = Path.GetFileNameWithoutExtension(full);
      return null;
    }
    return row.Path + " is not in the library folder; it was not changed.";
  }

  // Rename a library entry (part null) or one part of it, in the library folder; null on
  // success, a message when it refused.
  internal string? RenameLibraryEntry(DesignProfileRow row, string newName)
  {
    if (!row.IsLibrary) return "Only library entries can be renamed here.";
    if (LibraryTarget(row, out var name, out var part) is { } error) return error;
    try
    {
      // ArgumentException, IOException and UnauthorizedAccessException thrown by Rename come back
      // as the returned message; any other exception propagates to the caller.
      DesignProfileLibrary.Rename(MemoryPaths.Library, name!, (newName ?? string.Empty).Trim(), part);
    }
    catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
    {
      return ex.Message;
    }
    Reload();
    Changed?.Invoke();
    return null;
  }

  // One-line text box dialog; null on Cancel or empty.
  private static string? AskName(IWin32Window owner, string title, string current, string hint)
  {
    // Disposed at the end of the method by the using declaration, after ShowDialog has returned.
    using var form = new Form
    {
      Text = title,
      FormBorderStyle = FormBorderStyle.FixedDialog,
      StartPosition = FormStartPosition.CenterParent,
      MinimizeBox = false,
      MaximizeBox = false,
      ShowInTaskbar = false,
      ClientSize = new Size(S(420), S(150))
    };
    Label label = new()
    {
      Text = hint,
      Left = S(12),
      Top = S(10),
      Width = S(396),
      Height = S(48)
    };
    // MaxLength matches the 40-character upper limit stated in the hints.
    TextBox box = new()
    {
      Text = current,
      Left = S(12),
      Top = S(64),
      Width = S(396),
      MaxLength = 40
    };
    ThemedButton ok = new()
    {
      Kind = ButtonKind.Primary,
      Text = "Rename",
      DialogResult = DialogResult.OK,
      Left = S(236),
      Top = S(104),
      Width = S(80)
    };
    ThemedButton cancel = new()
    {
      Text = "Cancel",
      DialogResult = DialogResult.Cancel,
      Left = S(328),
      Top = S(104),
      Width = S(80)
    };
    form.Controls.AddRange(new Control[]
    {
      label, box, ok, cancel
    });
    // Enter presses Rename and Esc presses Cancel.
    form.AcceptButton = ok;
    form.CancelButton = cancel;
    // The current name starts selected, so typing replaces it.
    form.Shown += (_, _) => box.SelectAll();
    MonitorTheme.Apply(form, false);
    // A name made only of spaces is treated like Cancel and returns null.
    return form.ShowDialog(owner) == DialogResult.OK && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
  }

  private void OpenFolder()
  {
    try
    {
      // For a selected row this opens the folder that contains its path, so a folder entry opens
      // the library folder itself. With nothing selected, the library folder opens.
      var folder = SelectedRow() is { } row
        ? Path.GetDirectoryName(row.Path)!
        : MemoryPaths.Library;
      // Created first so that Explorer can open the library folder even before any entry has been
      // saved.
      Directory.CreateDirectory(folder);
      // The folder is quoted so that paths containing spaces reach Explorer as one argument.
      Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
    }
    catch (Exception exception)
    {
      MessageBox.Show(FindForm(), "Could not open the folder: " + exception.Message, "Design profiles", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }

  internal IReadOnlyList<DesignProfileRow> Rows => _rows;
  internal void SelectRow(string key)
  {
    // The key is lowercased and compared ordinally, so a row matches only if its Key is stored in
    // lowercase. Unlike SelectByPath, this does not scroll the item into view.
    var index = _rows.FindIndex(r => string.Equals(r.Key, key.ToLowerInvariant(), StringComparison.Ordinal));
    if (index >= 0) _list.Items[index].Selected = true;
  }

  private sealed class ListViewBuffered: ListView
  {
    public ListViewBuffered() => DoubleBuffered = true;
  }
}

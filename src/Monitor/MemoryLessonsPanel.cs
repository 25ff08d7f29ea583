/*
 * Shows lesson candidates from the memory catalog in a filterable list with a detail pane below
 * it, and lets the user keep or dismiss one, mine the activity history again, or save an
 * improvement report. Reload pulls the candidates, a read problem and the last mining time from
 * the catalog. RebuildList then filters them into _shown in the same order as the list rows, so a
 * row index is also an index into _shown. Keep and Dismiss go through Guard, which reloads and
 * raises Changed only after a write that did not throw. Mining and report building run on a worker
 * task, and _busy disables the commands until the continuation returns to the UI thread through
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Monitor
{
    // The lessons the server noticed from the activity history: calls that were refused or failed, and the same tool a
    // little later called differently and worked. Each becomes one entry here; keeping one writes it as a note, which
    // the assistant is then told at every briefing.
    internal sealed class MemoryLessonsPanel : UserControl
    {
        /// <summary>
        /// List rows are coloured by status: amber for new, green for kept and grey for anything
        /// else. Red is used only for a read problem shown in the detail pane.
        /// </summary>
        private static readonly Color AmberText = Color.FromArgb(166, 112, 0);
        private static readonly Color GreenText = Color.FromArgb(30, 128, 50);
        private static readonly Color RedText = Color.FromArgb(207, 34, 46);
        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);

        private readonly MemoryCatalog _catalog;
        /// <summary>
        /// Set by Reload from the catalog. While it is not null, the counter reads "File not
        /// readable", Keep and Dismiss stay disabled, and the detail pane shows only this message.
        /// </summary>
        private string _problem;
        /// <summary>
        /// Null makes the hint text in ShowSelected say the history has not been mined yet.
        /// </summary>
        private DateTime? _lastMined;

        private readonly ToolStripComboBox _status = new ToolStripComboBox();
        private readonly ToolStripButton _keep = new ToolStripButton("Keep");
        private readonly ToolStripButton _dismiss = new ToolStripButton("Dismiss");
        private readonly ToolStripButton _mine = new ToolStripButton("Mine history now");
        private readonly ToolStripButton _report = new ToolStripButton("Improvement report...");
        private readonly ToolStripLabel _count = new ToolStripLabel();
        /// <summary>
        /// Buffered is a double-buffered ListView, which cuts flicker while RebuildList clears and
        /// refills the rows.
        /// </summary>
        private readonly ListView _list = new Buffered();
        private readonly RichTextBox _info = new RichTextBox();
        private readonly SplitContainer _split = new SplitContainer();
        /// <summary>
        /// Shared by every bold run that Append writes into the detail pane.
        /// </summary>
        private readonly Font _bold = new Font("Segoe UI", 9F, FontStyle.Bold);

        /// <summary>
        /// Makes RebuildList return at once if it is entered again while it is refilling the list.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True while a mining run or a report build is on a worker. UpdateButtons disables the
        /// write, mine and report commands while it is set, and MineNow returns early.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// The splitter is placed once, on the first size that is large enough, so later resizes
        /// keep the position the user chose.
        /// </summary>
        private bool _layoutDone;
        /// <summary>
        /// _all holds every candidate from the last Reload. _shown is the filtered subset in
        /// list-row order.
        /// </summary>
        private List<LessonCandidate> _all = new List<LessonCandidate>();
        private List<LessonCandidate> _shown = new List<LessonCandidate>();

        /// <summary>
        /// Nothing is read from the catalog until Reload is called. UpdateButtons and ShowSelected
        /// run here so the buttons start disabled and the pane shows the explanatory hint.
        /// </summary>
        public MemoryLessonsPanel(MemoryCatalog catalog)
        {
            _catalog = catalog;
            Dock = DockStyle.Fill;

            BuildLayout();
            UpdateButtons();
            ShowSelected();
        }

        // The database behind the panel (notes, candidates) changed.
        public event Action Changed;

        /// <summary>
        /// Carries one-line progress and result text for the host to display. Failures that need
        /// attention also open a message box.
        /// </summary>
        public event Action<string> StatusMessage;

        /// <summary>
        /// Scales a pixel size through MonitorUi.S. Sizes and column widths here mostly go through
        /// it.
        /// </summary>
        private static int S(int pixels) => MonitorUi.S(pixels);

        private void BuildLayout()
        {
            ToolStrip commands = new ToolStrip();
            commands.GripStyle = ToolStripGripStyle.Hidden;
            commands.Padding = new Padding(6, 2, 6, 2);
            commands.RenderMode = ToolStripRenderMode.System;

            _status.DropDownStyle = ComboBoxStyle.DropDownList;
            _status.Items.AddRange(new object[] { "To review (new)", "Kept", "Dismissed", "All" });
            _status.Size = new Size(S(150), S(23));
            // RebuildList maps indexes 0 to 3 to these four entries in this order, so the entries
            // and that switch must be changed together.
            _status.SelectedIndex = 0;
            _status.SelectedIndexChanged += delegate { RebuildList(); };

            _keep.Font = new Font(commands.Font, FontStyle.Bold);
            _keep.ToolTipText = "Store this as a lesson in your notes (no expiry); the assistant is told it at every briefing";
            _keep.Click += delegate { KeepSelected(); };

            _dismiss.ToolTipText = "Never propose this lesson again (a lesson written from it is deleted)";
            _dismiss.Click += delegate { DismissSelected(); };

            _mine.Click += delegate { MineNow(); };

            _report.ToolTipText = "Write a Markdown report of the most frequent refusals and failures per tool, for the people who improve the server";
            _report.Click += delegate { WriteReport(); };

            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;

            commands.Items.Add(new ToolStripLabel("Show:"));
            commands.Items.Add(_status);
            commands.Items.Add(new ToolStripSeparator());
            commands.Items.Add(_keep);
            commands.Items.Add(_dismiss);
            commands.Items.Add(new ToolStripSeparator());
            commands.Items.Add(_mine);
            commands.Items.Add(_report);
            commands.Items.Add(_count);

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;
            // Column order must match the sub-items RebuildList adds: count, tool, lesson text,
            // last seen, status. Only Seen, which holds a number, is right-aligned.
            foreach (var column in new[]
            {
                Tuple.Create("Seen", 50), Tuple.Create("Tool", 230), Tuple.Create("Lesson", 640),
                Tuple.Create("Last seen", 132), Tuple.Create("Status", 80)
            })
            {
                _list.Columns.Add(column.Item1, S(column.Item2), column.Item1 == "Seen" ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            }
            _list.SelectedIndexChanged += delegate { UpdateButtons(); ShowSelected(); };

            _info.ReadOnly = true;
            _info.BackColor = SystemColors.Window;
            _info.BorderStyle = BorderStyle.FixedSingle;
            _info.Dock = DockStyle.Fill;
            // Addresses in the text show as plain text, not as hyperlinks.
            _info.DetectUrls = false;
            _info.HideSelection = false;
            _info.Font = new Font("Segoe UI", 9F);

            _split.Dock = DockStyle.Fill;
            _split.Orientation = Orientation.Horizontal;
            _split.SplitterWidth = S(6);
            // The list goes on top and the details below. The splitter distance is set later in
            // OnSizeChanged, once the control has a real size.
            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_info);

            // _split is added before the tool strip because the control added last is docked
            // first. The strip therefore takes the top edge and the split fills the rest.
            Controls.Add(_split);
            Controls.Add(commands);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The list gets 55% of the split height, with a floor of S(70); a split height of 600
            // gives the list 330. SplitterDistance throws when the value does not fit the current
            // size. That exception is swallowed and the flag stays set, so the placement is not
            // tried again.
            if (!_layoutDone && Height > S(200) && Width > S(400))
            {
                _layoutDone = true;
                try { _split.SplitterDistance = Math.Max(S(70), _split.Height * 55 / 100); }
                catch (Exception) { }
            }
        }

        // Fills the list from the database; returns the number still to be reviewed.
        public int Reload()
        {
            // The tuple carries the candidate list, a problem message (null when the file was
            // read) and the last mining time (null when none is known).
            var result = _catalog.Candidates();
            _all = result.Item1;
            _problem = result.Item2;
            _lastMined = result.Item3;
            RebuildList();
            // The count ignores the status filter, so the caller gets the full number of new
            // candidates.
            return _all.Count(c => c.Status == "new");
        }

        private void RebuildList()
        {
            if (_loading)
            {
                return;
            }
            // The selected candidate's id is taken before the rows are cleared. The same candidate
            // is reselected, matched by id, if it still passes the filter.
            var keptId = SelectedCandidate()?.Id;
            switch (_status.SelectedIndex)
            {
                case 0: _shown = _all.Where(c => c.Status == "new").ToList(); break;
                case 1: _shown = _all.Where(c => c.Status == "kept").ToList(); break;
                case 2: _shown = _all.Where(c => c.Status == "dismissed").ToList(); break;
                default: _shown = _all.ToList(); break;
            }
            _loading = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (LessonCandidate candidate in _shown)
                {
                    // The first column is the repeat count, formatted with the invariant culture.
                    var item = new ListViewItem(candidate.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    item.Tag = candidate;
                    item.SubItems.Add(MemoryCatalog.Visible(candidate.Tool, false));
                    // The lesson column holds a one-line form of the text, limited through OneLine
                    // with 300. The full text goes to the tooltip.
                    item.SubItems.Add(MemoryCatalog.OneLine(candidate.Text, 300));
                    item.SubItems.Add(MemoryCatalog.Age(candidate.LastSeen.UtcDateTime));
                    // A candidate that was kept automatically reads "kept (auto)". Every other
                    // status is shown as stored.
                    item.SubItems.Add(candidate.AutoKept && candidate.Status == "kept" ? "kept (auto)" : candidate.Status);
                    item.ToolTipText = MemoryCatalog.Visible(candidate.Text, true);
                    item.ForeColor = candidate.Status == "new" ? AmberText
                        : candidate.Status == "kept" ? GreenText : GreyText;
                    _list.Items.Add(item);
                }
                // Row index equals the _shown index because rows were added in _shown order.
                // Setting Selected raises SelectedIndexChanged, which only refreshes the buttons
                // and details.
                if (keptId != null)
                {
                    var index = _shown.FindIndex(c => c.Id == keptId);
                    if (index >= 0)
                    {
                        _list.Items[index].Selected = true;
                    }
                }
            }
            finally
            {
                _list.EndUpdate();
                _loading = false;
            }
            var toReview = _all.Count(c => c.Status == "new");
            // The counter counts all candidates, not the filtered view. With three new candidates
            // and the filter on Kept, it still reads "3 to review".
            _count.Text = _problem != null ? "File not readable" : toReview == 0 ? "Nothing to review" : string.Format("{0} to review", toReview);
            // Buttons and details are refreshed explicitly after the refill, so they describe the
            // row that is selected now rather than a cleared one.
            UpdateButtons();
            ShowSelected();
        }

        private LessonCandidate SelectedCandidate()
        {
            return _list.SelectedItems.Count > 0 ? (_list.SelectedItems[0].Tag as LessonCandidate) : null;
        }

        private void UpdateButtons()
        {
            LessonCandidate candidate = SelectedCandidate();
            // Writes are blocked while the file is unreadable or a worker runs. Keep is off only
            // for a kept candidate and Dismiss only for a dismissed one, so a dismissed candidate
            // can still be kept, and the other way round.
            bool canWrite = _problem == null && !_busy;
            _keep.Enabled = canWrite && candidate != null && candidate.Status != "kept";
            _dismiss.Enabled = canWrite && candidate != null && candidate.Status != "dismissed";

            var autoLessons = _catalog.Settings.AutoLessons;
            // Mining depends only on _busy and the autoLessons setting, not on the selection or a
            // read problem. The tooltip shows the current mode and the repeat threshold.
            bool off = autoLessons == "off";
            _mine.Enabled = !_busy && !off;
            _mine.ToolTipText = off
                ? "memory.autoLessons is off in the settings, so the history is not mined (Settings > Server settings > Memory and learning)"
                : string.Format("Look through the activity history for a mistake followed by a fix, now (mode: {0}; {1} repeats needed)",
                    autoLessons, _catalog.Settings.LessonMinRepeats);
            _report.Enabled = !_busy;
        }

        private void ShowSelected()
        {
            _info.Clear();
            // A read problem replaces every other detail and is shown in bold red.
            if (_problem != null)
            {
                Append(_problem + "\r\n", RedText, bold: true);
                return;
            }
            LessonCandidate candidate = SelectedCandidate();
            if (candidate == null)
            {
                Append("A lesson candidate is a mistake the history shows more than once: a call was refused or failed, and the next call of the same tool worked after a change to its arguments. "
                    + "Keeping one stores it in your notes so the assistant is told at every briefing; dismissing it means it is never proposed again.\r\n\r\n", GreyText);
                // "It found nothing yet." is added only when a mining time is known and no
                // candidate exists at all.
                Append(_lastMined is DateTime mined
                        ? "The history was last mined " + MemoryCatalog.Age(mined) + ". " + (_all.Count == 0 ? "It found nothing yet." : string.Empty)
                        : "The history has not been mined yet. \"Mine history now\" does it; a server also does it a little after it starts.", GreyText);
                return;
            }
            // The heading shows the tool and the status, noting automatic keeping only for kept
            // candidates.
            Append(candidate.Tool + "  -  " + candidate.Status + (candidate.AutoKept && candidate.Status == "kept" ? " (kept automatically: approvals.autoApprove)" : string.Empty) + "\r\n", bold: true);
            Append(candidate.Text + "\r\n\r\n");
            Append("Seen ", bold: true);
            Append(string.Format("{0} time(s), first {1}, last {2}\r\n", candidate.Count, MemoryCatalog.Age(candidate.FirstSeen.UtcDateTime), MemoryCatalog.Age(candidate.LastSeen.UtcDateTime)));
            Append("The message was\r\n", bold: true);
            Append("  " + candidate.ExampleMessage + "\r\n");
            Append("What fixed it\r\n", bold: true);
            Append("  The call that worked " + candidate.Change + "\r\n");
            if (candidate.Examples.Count > 0)
            {
                Append("Examples (activity call ids: failed -> worked)\r\n", bold: true);
                foreach (LessonExample example in candidate.Examples)
                {
                    Append("  " + MemoryCatalog.Age(example.Started.UtcDateTime) + "  " + example.FailedCallId + " -> " + example.WorkedCallId
                        + (string.IsNullOrEmpty(example.Model) ? string.Empty : "   model " + example.Model) + "\r\n");
                }
            }
            // LessonId is set once the candidate has been written as a note, so this line appears
            // for kept lessons.
            if (candidate.LessonId != null)
            {
                Append("\r\nStored as lesson " + candidate.LessonId + " in your notes.\r\n", GreenText);
            }
            Append("\r\ncandidate " + candidate.Id + "\r\n", GreyText);
            // Moves the caret back to the start so the pane shows the heading instead of staying
            // scrolled to the end after the appends.
            _info.SelectionStart = 0;
            _info.SelectionLength = 0;
            _info.ScrollToCaret();
        }

        private void Append(string text, Color? color = null, bool bold = false)
        {
            // The selection is moved to the end and formatted while it is empty, so the appended
            // text takes that colour and font instead of the last run's format. All text passes
            // through Visible(text, true), as the tooltip text does.
            _info.SelectionStart = _info.TextLength;
            _info.SelectionLength = 0;
            _info.SelectionColor = color ?? SystemColors.WindowText;
            _info.SelectionFont = bold ? _bold : _info.Font;
            _info.AppendText(MemoryCatalog.Visible(text, true));
        }

        // The candidates currently shown (after the status filter).
        internal IReadOnlyList<LessonCandidate> ShownCandidates => _shown;

        internal ToolStripButton MineButton => _mine;

        internal ToolStripComboBox StatusFilter => _status;

        // Select one candidate by id (a test hook).
        internal void SelectCandidate(string id)
        {
            // Selecting the row raises SelectedIndexChanged, which updates the buttons and details
            // as a click would. An id that is not in the filtered view is ignored.
            var index = _shown.FindIndex(c => c.Id == id);
            if (index >= 0)
            {
                _list.Items[index].Selected = true;
            }
        }

        // Keeps a candidate: it becomes a note (kind lesson, no expiry).
        internal string Keep(LessonCandidate candidate)
        {
            // Returns null on success or the message produced by Guard, so a caller can act
            // without a message box appearing.
            return Guard(() => LessonCandidates.Keep(candidate.Id, "monitor"));
        }

        internal string Dismiss(LessonCandidate candidate)
        {
            return Guard(() => LessonCandidates.Dismiss(candidate.Id));
        }

        /// <summary>
        /// Every exception becomes a message: validation and file errors pass their own text, and
        /// anything else gets a prefix. Only a write that did not throw leads to Reload and
        /// Changed, so listeners hear only of changes that happened.
        /// </summary>
        private string Guard(Action write)
        {
            try
            {
                write();
            }
            catch (MemoryValidationException problem)
            {
                return problem.Message;
            }
            catch (MemoryFileException problem)
            {
                return problem.Message;
            }
            catch (Exception problem)
            {
                return "The lessons could not be written: " + problem.Message;
            }
            Reload();
            Changed?.Invoke();
            return null;
        }

        private void KeepSelected()
        {
            LessonCandidate candidate = SelectedCandidate();
            if (candidate == null)
            {
                return;
            }
            // Report puts the success text on the status line, or shows the error in a warning
            // box.
            Report(Keep(candidate), "Lesson kept: it is now one of your notes.");
        }

        private void DismissSelected()
        {
            LessonCandidate candidate = SelectedCandidate();
            if (candidate == null)
            {
                return;
            }
            Report(Dismiss(candidate), "Lesson dismissed.");
        }

        private void Report(string error, string done)
        {
            if (error == null)
            {
                StatusMessage?.Invoke(done);
            }
            else
            {
                MessageBox.Show(FindForm(), error, "Lessons", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Looks through the activity database for mistakes and fixes and refreshes the candidates. Runs on a worker.
        internal LessonMiningRun MineHistory()
        {
            MemorySettings settings = _catalog.Settings;
            // Reads the settings on the calling thread, which is the worker, and passes the repeat
            // threshold and mode along with null and "monitor".
            return LessonMiner.Run(settings.LessonMinRepeats, settings.AutoLessons, null, "monitor");
        }

        private void MineNow()
        {
            // Stops a second run while one is still going. _busy is set and cleared only on the UI
            // thread.
            if (_busy)
            {
                return;
            }
            _busy = true;
            UpdateButtons();
            Cursor = Cursors.AppStarting;
            StatusMessage?.Invoke("Mining the activity history...");
            System.Threading.Tasks.Task
                .Run(() => MineHistory())
                .ContinueWith(task =>
                {
                    // The continuation runs on a pool thread. BeginInvoke needs a live handle, so
                    // a panel that was disposed, or whose handle was never created, drops the
                    // result.
                    if (!IsHandleCreated || IsDisposed)
                    {
                        return;
                    }
                    BeginInvoke((Action)(() =>
                    {
                        _busy = false;
                        Cursor = Cursors.Default;
                        // Result is read only when the task did not fault, because reading it on a
                        // faulted task would throw.
                        LessonMiningRun run = task.IsFaulted ? null : task.Result;
                        // For example, 500 records, 12 pairs, 3 groups, a threshold of 2, 2 new, 1
                        // updated and no lessons written give "Mined 500 call(s): 12
                        // mistake-then-fix pair(s), 3 repeated at least 2 times; 2 new, 1
                        // updated.".
                        string summary = run == null
                            ? "Mining failed: " + task.Exception?.GetBaseException().Message
                            : run.Problem != null ? "Mining stopped: " + run.Problem
                            : string.Format("Mined {0} call(s): {1} mistake-then-fix pair(s), {2} repeated at least {3} times; ",
                                  run.Records, run.Pairs, run.Groups, _catalog.Settings.LessonMinRepeats)
                              + string.Format("{0} new, {1} updated", run.NewCandidates, run.UpdatedCandidates)
                              + (run.LessonsWritten > 0 ? string.Format(", {0} written as lessons", run.LessonsWritten) : string.Empty) + ".";
                        // Runs even after a failure. Because _busy was cleared first, the rebuild
                        // inside Reload also re-enables the commands through UpdateButtons.
                        Reload();
                        Changed?.Invoke();
                        StatusMessage?.Invoke(summary);
                        // Only a failed or stopped run opens a warning box. A normal run reports
                        // on the status line alone.
                        if (run?.Problem != null || run == null)
                        {
                            MessageBox.Show(FindForm(), summary, "Mine history", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }));
                });
        }

        // Aggregates the activity history into a Markdown report and offers to write it somewhere. The aggregation runs
        // on a worker; only the dialogs are on this thread.
        private void WriteReport()
        {
            string path;
            // The path is chosen first, on the UI thread. Cancelling changes nothing and starts no
            // worker.
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Save the improvement report";
                dialog.Filter = "Markdown (*.md)|*.md";
                // The local time stamp, down to the second, keeps successive reports from getting
                // the same default name.
                dialog.FileName = string.Format("mibetia-improvement-report-{0:yyyyMMdd-HHmmss}.md", DateTime.Now);
                dialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                {
                    return;
                }
                path = dialog.FileName;
            }
            _busy = true;
            UpdateButtons();
            Cursor = Cursors.AppStarting;
            StatusMessage?.Invoke("Building the improvement report...");
            System.Threading.Tasks.Task
                .Run(() => BuildReport(path))
                .ContinueWith(task =>
                {
                    if (!IsHandleCreated || IsDisposed)
                    {
                        return;
                    }
                    BeginInvoke((Action)(() =>
                    {
                        // Unlike MineNow, nothing is reloaded here, so UpdateButtons must be
                        // called directly to re-enable the commands.
                        _busy = false;
                        Cursor = Cursors.Default;
                        UpdateButtons();
                        if (task.IsFaulted)
                        {
                            MessageBox.Show(FindForm(), "The report could not be written: " + task.Exception?.GetBaseException().Message,
                                "Improvement report", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        StatusMessage?.Invoke("Saved the improvement report to " + path);
                        // The path is shown in both the status message and the prompt. Answering
                        // No leaves the saved file as it is.
                        if (MessageBox.Show(FindForm(), "Saved the report to " + path + ".\r\n\r\nOpen it?",
                                "Improvement report", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            OpenFile(path);
                        }
                    }));
                });
        }

        /// <summary>
        /// Builds the whole report in memory, overwrites the file at path with it, and returns the
        /// text, so a caller can inspect the content without reading the file back.
        /// </summary>
        internal static string BuildReport(string path)
        {
            var markdown = ImprovementReport.Build(null, null);
            // UTF-8 without a byte order mark: the report is plain markdown, and a mark would show up at its start.
            System.IO.File.WriteAllText(path, markdown, new System.Text.UTF8Encoding(false));
            return markdown;
        }

        // Opens the file with its associated application, or with Notepad when none is registered.
        private void OpenFile(string path)
        {
            // The outer catch also covers a failing Notepad fallback, and any error other than
            // Win32Exception from the first start.
            try
            {
                try
                {
                    // UseShellExecute lets the shell choose the application registered for the
                    // file's extension. A Win32Exception here is treated as having no such
                    // application.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Win32Exception)
                {
                    Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
                }
            }
            catch (Exception problem)
            {
                MessageBox.Show(FindForm(), "Could not open " + path + ": " + problem.Message, "Improvement report",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A subclass is needed because DoubleBuffered is a protected property.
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

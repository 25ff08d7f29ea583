/*
 * Collects drawing-learn settings in a modal options dialog, runs the learn with a progress
 * dialog, and then shows the result. DrawingLearnFlow.Run drives the order: it reads the library
 * names from disk for the options dialog, takes its validated LearnRequest, and passes that to
 * LearnRunner.Start. It shows the progress dialog over the run, then passes the outcome to a
 * result dialog that may yield a saved profile path. The run is disposed whatever happens, and
 * LastRun keeps the outcome for the caller. ShowForm and OpenFolder are settable, so the way forms
 * are shown and how the saved file is revealed can be replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Monitor
{
    /// <summary>Asks which drawings to learn and how.</summary>
    internal sealed class DrawingLearnOptionsDialog : ToolDialogBase
    {
        // The drawing families a learn can be limited to; null reads them all.
        internal static readonly (string value, string label)[] Types = new[]
        {
            (null as string, "Every drawing"),
            ("G", "G: general arrangement"),
            ("A", "A: assembly"),
            ("W", "W: single part"),
            ("C", "C: cast unit"),
            ("M", "M: multi drawing"),
        };

        /// <summary>
        /// Its items are added in the same order as Types, so SelectedIndex is used directly as an
        /// index into Types in BuildRequest; reordering one without the other would send the wrong
        /// drawing type.
        /// </summary>
        private readonly ComboBox _type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly NumericUpDown _deep = new NumericUpDown();
        private readonly NumericUpDown _minutes = new NumericUpDown();
        /// <summary>
        /// When unchecked, earlier learns are reused; the value goes straight into
        /// LearnRequest.Refresh.
        /// </summary>
        private readonly CheckBox _refresh = new CheckBox { Text = "Read every drawing again (ignore what earlier learns kept)" };
        private readonly CheckBox _useLibrary = new CheckBox { Text = "Also keep a library copy, as:" };
        private readonly ComboBox _libraryName = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Enabled = false };
        private readonly CheckBox _replace = new CheckBox { Text = "Replace it if it already exists", Enabled = false };
        /// <summary>
        /// Shows the text from LibraryProblem, or nothing when the library choice is usable.
        /// </summary>
        private readonly Label _problem = new Label { UseMnemonic = false, ForeColor = Danger };
        private readonly Button _start = new ThemedButton { Text = "Start learning", Height = S(28), Width = S(140) };
        private readonly Button _cancel = new ThemedButton { Text = "Cancel", Width = S(100), Height = S(28), DialogResult = DialogResult.Cancel };

        public DrawingLearnOptionsDialog(IEnumerable<string> libraryNames) : base("Learn a model's drawings")
        {
            int content = S(560);
            ClientSize = new Size(content + S(32), S(430));
            CancelButton = _cancel;
            AcceptButton = _start;

            var intro = Wrapped("Learn the drawing practice of the open model", content,
                null, FontStyle.Bold, 11f);
            intro.Location = new Point(S(16), S(12));
            Controls.Add(intro);

            var explain = Wrapped("Reads the finished drawings of the model open in Tekla (sheets, "
                + "scales, views, marks, dimensions per drawing family, and every GA sheet) and keeps "
                + "what they show, so the assistant can suggest and check drawings with obdedor_drawing_profile. "
                + "It opens no drawing and changes nothing.", content, null, FontStyle.Regular, 9f);
            explain.Location = new Point(S(16), S(40));
            Controls.Add(explain);

            // Lays out one labelled row: the label in a 250-wide left column at x 16 and the
            // control at x 270 on the same y, so the rows line up.
            void Row(string label, Control control, int y, int controlWidth)
            {
                Controls.Add(new Label
                {
                    Text = label, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft,
                    Location = new Point(S(16), S(y)), Size = new Size(S(250), S(24)),
                });
                control.Location = new Point(S(270), S(y));
                control.Size = new Size(S(controlWidth), S(24));
                Controls.Add(control);
            }

            foreach (var (value, label) in Types)
                _type.Items.Add(label);
            // Index 0 is "Every drawing", whose value is null, so the default reads all families.
            _type.SelectedIndex = 0;
            Row("Drawings:", _type, 104, 240);
            // Ranges are enforced by the NumericUpDown; the default of 8 deep reads per family is
            // what BuildRequest passes on if untouched.
            _deep.Minimum = 0; _deep.Maximum = 200; _deep.Value = 8;
            Row("Read in full per family (every GA always):", _deep, 136, 80);
            // Minutes are turned into seconds in BuildRequest, so the default 30 becomes a budget
            // of 1800.
            _minutes.Minimum = 0; _minutes.Maximum = 240; _minutes.Value = 30;
            Row("Time budget (minutes):", _minutes, 168, 80);

            _refresh.Location = new Point(S(16), S(204));
            _refresh.Size = new Size(content, S(22));
            Controls.Add(_refresh);

            _useLibrary.Location = new Point(S(16), S(236));
            _useLibrary.Size = new Size(S(250), S(22));
            Controls.Add(_useLibrary);
            foreach (var name in libraryNames)
                _libraryName.Items.Add(name);
            _libraryName.Location = new Point(S(270), S(234));
            _libraryName.Size = new Size(S(240), S(24));
            Controls.Add(_libraryName);
            _replace.Location = new Point(S(270), S(262));
            _replace.Size = new Size(S(290), S(22));
            Controls.Add(_replace);

            _problem.Location = new Point(S(16), S(292));
            _problem.Size = new Size(content, S(22));
            Controls.Add(_problem);

            var note = Wrapped("A large model takes a while (a model with 387 drawings). The learn "
                + "holds Tekla while it reads, so other AI tool calls wait. What was read is kept: a "
                + "learn stopped by Cancel or the time budget continues from there next time, and a "
                + "drawing saved since is read again.",
                content, SystemColors.GrayText, FontStyle.Regular, 8.5f);
            note.Location = new Point(S(16), S(318));
            Controls.Add(note);
            // Right-aligns the buttons: Cancel ends at the right edge of the content, and Start
            // sits 8 units to its left.
            _start.Location = new Point(S(16) + content - _cancel.Width - S(8) - _start.Width, S(388));
            _cancel.Location = new Point(S(16) + content - _cancel.Width, S(388));

            _start.Click += delegate(object _, EventArgs __)
            {
                // Validation is repeated here because the request is built from the controls at
                // click time; a null request keeps the dialog open.
                var request = BuildRequest();
                if (request == null)
                    return;
                Request = request;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_start);
            Controls.Add(_cancel);

            // Both events re-run the check, and the call below sets the start state: library
            // controls disabled and Start enabled.
            _useLibrary.CheckedChanged += delegate(object _, EventArgs __) { Recompute(); };
            _libraryName.TextChanged += delegate(object _, EventArgs __) { Recompute(); };
            Recompute();
        }

        /// <summary>The validated request; only meaningful after the dialog returned OK.</summary>
        public LearnRequest Request { get; private set; }

        // Why the named library cannot be used, or null when it can (or none is named).
        internal string LibraryProblem()
        {
            // With the box unchecked the typed name is ignored, so even an invalid name does not
            // block Start.
            if (!_useLibrary.Checked)
                return null;
            try
            {
                // A rejected name throws ArgumentException, whose message becomes the shown
                // problem; other exception types are not caught here.
                DesignProfileStore.ValidateLibraryName(_libraryName.Text.Trim(), "library name");
                return null;
            }
            catch (ArgumentException ex) { return ex.Message; }
        }

        private void Recompute()
        {
            // The library name box and Replace follow the checkbox, and Start is enabled only
            // while there is no problem.
            _libraryName.Enabled = _useLibrary.Checked;
            _replace.Enabled = _useLibrary.Checked;
            string problem = LibraryProblem();
            _problem.Text = problem ?? string.Empty;
            _start.Enabled = problem == null;
        }

        internal LearnRequest BuildRequest()
        {
            if (LibraryProblem() != null)
                return null;
            // The trimmed text is the one that was validated, so " Beams " is checked and stored
            // as "Beams".
            string library = _useLibrary.Checked ? _libraryName.Text.Trim() : null;
            // A SelectedIndex of -1 falls back to index 0 through Math.Max. Replace is only true
            // when a library is named, and the minutes are multiplied by 60 for the budget.
            return new LearnRequest
            {
                Drawings = true,
                DrawingType = Types[Math.Max(0, _type.SelectedIndex)].value,
                DeepPerFamily = (int)_deep.Value,
                Refresh = _refresh.Checked,
                Library = library,
                Replace = library != null && _replace.Checked,
                TimeBudgetSeconds = (int)_minutes.Value * 60,
            };
        }

        // Test seams, which pin that a control is there and what it carries.
        internal ComboBox TypeBox { get { return _type; } }
        internal NumericUpDown DeepBox { get { return _deep; } }
        internal NumericUpDown MinutesBox { get { return _minutes; } }
        internal CheckBox RefreshBox { get { return _refresh; } }
        internal CheckBox UseLibrary { get { return _useLibrary; } }
        internal ComboBox LibraryName { get { return _libraryName; } }
        internal CheckBox ReplaceBox { get { return _replace; } }
        internal Button StartButton { get { return _start; } }
    }

    /// <summary>The drawing-learn dialog chain: options, then the progress view.</summary>
    internal sealed class DrawingLearnFlow
    {
        // The outcome of the last run, or null when none got that far.
        internal LearnOutcome LastRun { get; private set; }
        /// <summary>
        /// By default the form is shown modally over the owner.
        /// </summary>
        internal Func<Form, IWin32Window, DialogResult> ShowForm { get; set; } = (form, owner) => form.ShowDialog(owner);
        internal Action<string> OpenFolder { get; set; } = path =>
        {
            // The /select argument makes Explorer open the folder with the file highlighted, and
            // the path is quoted so spaces survive. The returned process is disposed and any
            // failure is swallowed.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"")?.Dispose(); }
            catch { }
        };

        /// <summary>
        /// Runs the chain over Tekla's owner window; returns the path of the saved
        /// profile, or null when nothing was kept.
        /// </summary>
        public string Run(IWin32Window owner)
        {
            // Cleared first, so a run that stops at the options dialog leaves LastRun null.
            LastRun = null;
            using (var options = new DrawingLearnOptionsDialog(LibraryNames()))
            {
                if (ShowForm(options, owner) != DialogResult.OK || options.Request == null)
                    return null;

                // The learn starts before its progress dialog is shown, and the finally block
                // disposes it even if a dialog throws.
                var run = LearnRunner.Start(options.Request);
                try
                {
                    using (var progress = new LearnProgressDialog(
                        "Learning the drawings",
                        "Learning the drawing practice of the open model...",
                        "This reads only. Other AI tool calls wait until it is done. Cancel stops it; the drawings read so far are kept.",
                        run))
                    {
                        ShowForm(progress, owner);
                        // If the progress dialog closed without an outcome, this blocks until the
                        // run finishes. GetAwaiter().GetResult() rethrows the task's own exception
                        // rather than an AggregateException.
                        var outcome = progress.Outcome ?? run.Completion.GetAwaiter().GetResult();
                        LastRun = outcome;
                        // The outcome is recorded even when cancelled, but no result dialog is
                        // shown and nothing is returned.
                        if (outcome.Kind == LearnOutcomeKind.Cancelled)
                            return null;

                        using (var result = new LearnResultDialog(outcome, null, true))
                        {
                            // Explorer opens only when the result dialog returns OK and a profile
                            // path exists.
                            if (ShowForm(result, owner) == DialogResult.OK)
                            {
                                var saved = result.ProfilePath;
                                if (saved != null)
                                    OpenFolder(saved);
                            }
                            // The path is returned whatever button closed the result dialog.
                            return result.ProfilePath;
                        }
                    }
                }
                finally { run.Dispose(); }
            }
        }

        // The library's saved names, or none when the folder is missing or unreadable.
        internal static List<string> LibraryNames()
        {
            try
            {
                // Library names are the .json file names without extension, sorted
                // case-insensitively, so "beams.json" and "Anchors.json" give "Anchors", "beams".
                // Any exception gives an empty list.
                string folder = DrawingProfileStore.LibraryFolder;
                return Directory.Exists(folder)
                    ? Directory.GetFiles(folder, "*.json").Select(Path.GetFileNameWithoutExtension)
                        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
                    : new List<string>();
            }
            catch { return new List<string>(); }
        }
    }
}

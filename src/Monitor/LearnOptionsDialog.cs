/*
 * Collects a learn scan's scope, its per-run part and time limits and an optional office library
 * target, and turns them into a LearnRequest. The constructor lays out a header, three group
 * boxes, a summary and a warning label and two buttons, and only then wires every input's change
 * event to Recompute. Recompute re-reads all controls through CurrentScope and LearnScopeMath,
 * rewrites the summary and warnings and decides whether Start is enabled. Start calls
 * BuildRequest, which validates the controls again and, when it succeeds, stores Request and
 * closes with OK. The internal properties at the end expose the controls so code in the same
 * assembly can drive them directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Asks, before a design learning scan reads a single part, where the scan will work and with
    /// what limits. The accounting is refreshed every time a choice changes.
    ///
    /// Building the dialog never talks to the Tekla API: the counts arrive from the caller.
    /// </summary>
    internal sealed class LearnOptionsDialog : ToolDialogBase
    {
        /// <summary>
        /// Counts supplied by the caller; Recompute uses them to work out the part count and time
        /// estimate for each scope choice.
        /// </summary>
        private readonly LearnCounts _counts;
        /// <summary>
        /// Optional callback for the settings link; when it is null the link is disabled.
        /// </summary>
        private readonly Action _openSettings;
        /// <summary>
        /// Optional callback that re-reads the saved limits after the settings link was used; when
        /// it is null the boxes keep whatever the user typed.
        /// </summary>
        private readonly Func<(int maxParts, int timeBudgetSeconds)> _reloadLimits;
        /// <summary>
        /// Re-entry guard: Recompute sets it and clears it in a finally block, so a change event
        /// that arrives while Recompute is running returns at once.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// All five radios are added to the same group box, so WinForms lets only one of them be
        /// checked at a time.
        /// </summary>
        private readonly RadioButton _whole = new RadioButton();
        private readonly RadioButton _selection = new RadioButton();
        private readonly RadioButton _phases = new RadioButton();
        private readonly RadioButton _filter = new RadioButton();
        private readonly RadioButton _grid = new RadioButton();
        private readonly CheckedListBox _phaseList = new CheckedListBox();
        private readonly ComboBox _filterBox = new ComboBox();
        private readonly TextBox _gridFrom = new TextBox();
        private readonly TextBox _gridTo = new TextBox();

        /// <summary>
        /// Both limits apply to this run only; BuildRequest copies their values into the request.
        /// </summary>
        private readonly NumericUpDown _maxParts = new NumericUpDown();
        private readonly NumericUpDown _budget = new NumericUpDown();

        private readonly CheckBox _useLibrary = new CheckBox();
        private readonly ComboBox _libraryName = new ComboBox();
        private readonly TextBox _partName = new TextBox();
        private readonly CheckBox _replace = new CheckBox();

        private readonly Label _summary = new Label();
        private readonly Label _warning = new Label();
        private readonly LinkLabel _settingsLink = new LinkLabel { Text = "Change them permanently in Settings...", UseMnemonic = false };
        private readonly Button _start = new ThemedButton { Text = "Start learning", Height = S(28) };
        private readonly Button _cancel = new ThemedButton { Text = "Cancel", Width = S(100), Height = S(28), DialogResult = DialogResult.Cancel };
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000 };

        /// <summary>
        /// maxParts and timeBudgetSeconds seed the limit boxes and are clamped into the boxes'
        /// ranges. libraryNames only fills the suggestion list.
        /// </summary>
        public LearnOptionsDialog(LearnCounts counts, int maxParts, int timeBudgetSeconds, IEnumerable<string> libraryNames, Action openSettings = null, Func<(int maxParts, int timeBudgetSeconds)> reloadLimits = null)
            : base("Learn a model's design")
        {
            _counts = counts;
            _openSettings = openSettings;
            _reloadLimits = reloadLimits;
            AutoScroll = true;

            ClientSize = new System.Drawing.Size(S(800), S(610));
            // Escape triggers Cancel and Enter triggers Start, so the keyboard path goes through
            // the same click handler and validation.
            CancelButton = _cancel;
            AcceptButton = _start;
            // Invariant culture makes N0 group digits with commas on any user locale, for example
            // 12345 becomes "12,345".
            var inv = CultureInfo.InvariantCulture;

            // ----- the header -----
            var title = Wrapped("Learn the design of " + MemoryCatalog.OneLine(counts.Model ?? "the open model", 80), S(760), null, System.Drawing.FontStyle.Bold, 11f);
            title.Location = new System.Drawing.Point(S(16), S(12));
            Controls.Add(title);
            var intro = Wrapped("The open model holds " + counts.Parts.ToString("N0", inv) + " parts, "
                + counts.BoltGroups.ToString("N0", inv) + " bolt groups, " + counts.Welds.ToString("N0", inv) + " welds and "
                + counts.Components.ToString("N0", inv) + " components; " + counts.SelectionParts.ToString("N0", inv)
                + " part(s) are selected in Tekla now.", S(760), null, System.Drawing.FontStyle.Regular, 9f);
            intro.Location = new System.Drawing.Point(S(16), S(40));
            Controls.Add(intro);

            // The groups must be built before the events are wired and Recompute runs, because
            // Recompute reads every control they create.
            BuildScopeGroup(counts, inv);
            BuildLimitsGroup(maxParts, timeBudgetSeconds);
            BuildLibraryGroup(libraryNames);

            _summary.Location = new System.Drawing.Point(S(16), S(372));
            _summary.Size = new System.Drawing.Size(S(768), S(22));
            _summary.UseMnemonic = false;
            _summary.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            Controls.Add(_summary);

            _warning.Location = new System.Drawing.Point(S(16), S(396));
            _warning.Size = new System.Drawing.Size(S(768), S(100));
            _warning.UseMnemonic = false;
            _warning.ForeColor = Warn;
            Controls.Add(_warning);

            var guarantee = Wrapped("The scan only reads: it never changes the model or your selection. It holds Tekla while it runs, "
                + "so other AI tool calls wait until it is done. You can stop it at any time; a scan that had not finished writes nothing.",
                S(768), System.Drawing.SystemColors.GrayText, System.Drawing.FontStyle.Regular, 8.5f);
            guarantee.Location = new System.Drawing.Point(S(16), S(502));
            Controls.Add(guarantee);

            _start.Width = S(140);
            // Start sits to the left of Cancel with an 8-unit gap, and both right-align at 784.
            // Unscaled, Start's x is 784 - 100 - 8 - 140 = 536.
            _start.Location = new System.Drawing.Point(S(784) - _cancel.Width - S(8) - _start.Width, S(558));
            _cancel.Location = new System.Drawing.Point(S(784) - _cancel.Width, S(558));
            // When BuildRequest returns null the dialog stays open and Request stays null.
            _start.Click += (_, _) =>
            {
                var request = BuildRequest();
                if (request != null)
                {
                    // Request is set before DialogResult, so a caller reading it after ShowDialog
                    // returns sees the chosen request.
                    Request = request;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            Controls.Add(_start);
            Controls.Add(_cancel);

            // Events are wired only after every control exists; changing the scope kind only
            // enables the fields the choice takes.
            foreach (var radio in new[] { _whole, _selection, _phases, _filter, _grid })
                radio.CheckedChanged += (_, _) => Recompute();
            // ItemCheck fires before the item's checked state changes. BeginInvoke delays
            // Recompute until CheckedItems already shows the new tick.
            _phaseList.ItemCheck += (_, _) => BeginInvoke((Action)Recompute);
            _filterBox.TextChanged += (_, _) => Recompute();
            _filterBox.SelectedIndexChanged += (_, _) => Recompute();
            _gridFrom.TextChanged += (_, _) => Recompute();
            _gridTo.TextChanged += (_, _) => Recompute();
            _maxParts.ValueChanged += (_, _) => Recompute();
            _budget.ValueChanged += (_, _) => Recompute();
            _useLibrary.CheckedChanged += (_, _) => Recompute();
            _libraryName.TextChanged += (_, _) => Recompute();

            // The first pass fills the summary, the warnings and Start's enabled state before the
            // dialog is shown.
            Recompute();
        }

        /// <summary>The chosen request; null unless the dialog ended with OK.</summary>
        public LearnRequest Request { get; private set; }

        /// <summary>
        /// The cast drops any fraction; the boxes keep the default of zero decimal places, so their
        /// values are whole numbers.
        /// </summary>
        private static int Value(NumericUpDown box) => (int)box.Value;

        // ------------------------------------------------------------ layout

        private void BuildScopeGroup(LearnCounts counts, CultureInfo inv)
        {
            var group = new GroupBox { Text = "What to learn", Location = new System.Drawing.Point(S(16), S(78)), Size = new System.Drawing.Size(S(380), S(288)) };
            // A local helper that scales the position and size and adds the control to this group.
            // Each Build method has its own copy bound to its own group.
            void Place(Control control, int x, int y, int w, int h)
            {
                control.Location = new System.Drawing.Point(S(x), S(y));
                control.Size = new System.Drawing.Size(S(w), S(h));
                group.Controls.Add(control);
            }

            _whole.Text = "The whole model (" + counts.Parts.ToString("N0", inv) + " parts)";
            // Whole model is the default, so CurrentScope starts at LearnScopeChoice.WholeModel.
            _whole.Checked = true;
            Place(_whole, 14, 24, 350, 22);

            _selection.Text = "The parts selected in Tekla now (" + counts.SelectionParts.ToString("N0", inv) + ")";
            // The selection choice can be picked only when Tekla reports at least one selected
            // part; the tooltip explains why it is greyed out.
            _selection.Enabled = counts.SelectionParts > 0;
            if (!_selection.Enabled)
                _tips.SetToolTip(_selection, "Nothing is selected in Tekla. Select the parts first, then start again.");
            Place(_selection, 14, 48, 350, 22);

            // Phases can be chosen only when the model has phases. The list starts disabled, and
            // Recompute enables it together with the radio.
            _phases.Text = "Phases (tick one or more):"; _phases.Enabled = counts.Phases.Count > 0;
            Place(_phases, 14, 72, 350, 22);
            _phaseList.CheckOnClick = true;
            _phaseList.IntegralHeight = false;
            foreach (var phase in counts.Phases)
                _phaseList.Items.Add(new PhaseItem(phase));
            _phaseList.Enabled = false;
            Place(_phaseList, 34, 96, 330, 86);

            _filter.Text = "A saved selection filter:"; _filter.Enabled = counts.Filters.Count > 0;
            Place(_filter, 14, 190, 170, 22);
            // DropDownList allows only listed filter names. The first name is preselected, so
            // choosing the filter radio already yields a name.
            _filterBox.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var name in counts.Filters)
                _filterBox.Items.Add(name);
            if (_filterBox.Items.Count > 0)
                _filterBox.SelectedIndex = 0;
            _filterBox.Enabled = false;
            Place(_filterBox, 188, 188, 176, 24);

            _grid.Text = "A grid range (from and to):";
            Place(_grid, 14, 218, 350, 22);
            // The grid bounds are free text. CurrentScope trims them, and scope.Problem judges
            // whether they are usable.
            _gridFrom.Enabled = false; _gridTo.Enabled = false;
            Place(_gridFrom, 34, 244, 130, 24);
            Place(new Label { Text = "to", TextAlign = System.Drawing.ContentAlignment.MiddleCenter }, 166, 244, 24, 24);
            Place(_gridTo, 192, 244, 130, 24);
            _tips.SetToolTip(_gridFrom, "A grid intersection, for example A/1");
            _tips.SetToolTip(_gridTo, "A grid intersection, for example F/8");

            Controls.Add(group);
        }

        private void BuildLimitsGroup(int maxParts, int timeBudgetSeconds)
        {
            var group = new GroupBox { Text = "Limits of a scan", Location = new System.Drawing.Point(S(408), S(78)), Size = new System.Drawing.Size(S(376), S(150)) };
            void Place(Control control, int x, int y, int w, int h)
            {
                control.Location = new System.Drawing.Point(S(x), S(y));
                control.Size = new System.Drawing.Size(S(w), S(h));
                group.Controls.Add(control);
            }

            Place(new Label { Text = "Most parts one scan reads:", TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseMnemonic = false }, 12, 24, 200, 24);
            // The range is 1 to 5,000,000. The incoming value is clamped first because setting
            // Value outside Minimum..Maximum throws; 0 becomes 1 and 9,000,000 becomes 5,000,000.
            _maxParts.Minimum = 1; _maxParts.Maximum = 5000000; _maxParts.ThousandsSeparator = true;
            _maxParts.Value = Math.Max(1, Math.Min(5000000, maxParts));
            Place(_maxParts, 240, 24, 120, 24);

            Place(new Label { Text = "Seconds one scan may hold Tekla:", TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseMnemonic = false }, 12, 52, 226, 24);
            // The budget runs from 1 to 1800 seconds and is clamped the same way, so 0 becomes 1
            // and 3600 becomes 1800.
            _budget.Minimum = 1; _budget.Maximum = 1800;
            _budget.Value = Math.Max(1, Math.Min(1800, timeBudgetSeconds));
            Place(_budget, 240, 52, 120, 24);

            var note = new Label
            {
                Text = "These start at learn.maxParts and learn.timeBudgetSeconds from the settings. A change here counts for this run only.",
                ForeColor = System.Drawing.SystemColors.GrayText, UseMnemonic = false
            };
            Place(note, 12, 82, 350, 36);
            var link = _settingsLink;
            // Opens the settings and then, if a reload callback exists, pulls the saved limits
            // back into the boxes. Setting Value raises ValueChanged, which runs Recompute.
            link.LinkClicked += (_, _) =>
            {
                _openSettings?.Invoke();
                // The property pattern both rejects null and binds the callback to reload.
                if (_reloadLimits is not { } reload)
                    return;
                var (reloadedMaxParts, reloadedBudget) = reload();
                _maxParts.Value = Math.Max(1, Math.Min(5000000, reloadedMaxParts));
                _budget.Value = Math.Max(1, Math.Min(1800, reloadedBudget));
            };
            link.Enabled = _openSettings != null;
            Place(link, 12, 120, 350, 22);

            Controls.Add(group);
        }

        private void BuildLibraryGroup(IEnumerable<string> libraryNames)
        {
            var group = new GroupBox { Text = "Office library (optional)", Location = new System.Drawing.Point(S(408), S(234)), Size = new System.Drawing.Size(S(376), S(132)) };
            void Place(Control control, int x, int y, int w, int h)
            {
                control.Location = new System.Drawing.Point(S(x), S(y));
                control.Size = new System.Drawing.Size(S(w), S(h));
                group.Controls.Add(control);
            }

            _useLibrary.Text = "Also keep this in the library, as:";
            Place(_useLibrary, 12, 22, 350, 22);
            // DropDown style lets the user type a new library name as well as pick an existing
            // one.
            _libraryName.DropDownStyle = ComboBoxStyle.DropDown;
            foreach (var name in libraryNames)
                _libraryName.Items.Add(name);
            // The library fields stay disabled until the checkbox is ticked; Recompute toggles all
            // three together.
            _libraryName.Enabled = false;
            Place(_libraryName, 32, 46, 320, 24);
            _tips.SetToolTip(_libraryName, "3-40 characters of a-z, 0-9, '_' and '-'. Use the same name for every part of a large model.");
            Place(new Label { Text = "Part name:", TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseMnemonic = false }, 32, 76, 70, 24);
            _partName.Enabled = false;
            Place(_partName, 104, 76, 248, 24);
            _tips.SetToolTip(_partName, "What this scan covers, for example 'level 2' or 'phase 3'. Optional.");
            _replace.Text = "Replace it if it already exists";
            _replace.Enabled = false;
            Place(_replace, 32, 104, 320, 22);

            Controls.Add(group);
        }

        // ------------------------------------------------------------ state

        /// <summary>The scope the dialog's controls currently describe.</summary>
        internal LearnScopeChoice CurrentScope()
        {
            // Checks selection, phases, filter and grid in turn and falls back to the whole model,
            // which also covers the Whole radio.
            if (_selection.Checked)
                return new LearnScopeChoice(LearnScopeKind.Selection, Array.Empty<string>(), null, null, null);
            if (_phases.Checked)
                return new LearnScopeChoice(LearnScopeKind.Phases,
                    _phaseList.CheckedItems.OfType<PhaseItem>().Select(p => p.Phase.Number).ToList(), null, null, null);
            if (_filter.Checked)
                return new LearnScopeChoice(LearnScopeKind.Filter, Array.Empty<string>(), _filterBox.SelectedItem as string, null, null);
            if (_grid.Checked)
                return new LearnScopeChoice(LearnScopeKind.Grid, Array.Empty<string>(), null, _gridFrom.Text.Trim(), _gridTo.Text.Trim());
            return LearnScopeChoice.WholeModel;
        }

        /// <summary>
        /// Returns null when the library is off or its name passes DesignProfileStore's check. An
        /// ArgumentException becomes a readable message, and any other exception type propagates.
        /// </summary>
        private string LibraryProblem()
        {
            if (!_useLibrary.Checked)
                return null;
            try
            {
                DesignProfileStore.ValidateLibraryName(_libraryName.Text, "The library name");
                return null;
            }
            catch (ArgumentException)
            {
                return "The library name needs 3-40 characters of lower-case letters, digits, '_' and '-'.";
            }
        }

        /// <summary>
        /// Refreshes the accounting and both warnings for the current choices; a broken choice is
        /// reported inline and keeps the start button disabled.
        /// </summary>
        private void Recompute()
        {
            if (_updating) return;
            _updating = true;
            try
            {
                // Each detail field is enabled only while its own radio or checkbox is on.
                _phaseList.Enabled = _phases.Checked;
                _filterBox.Enabled = _filter.Checked;
                _gridFrom.Enabled = _grid.Checked; _gridTo.Enabled = _grid.Checked;
                _libraryName.Enabled = _useLibrary.Checked;
                _partName.Enabled = _useLibrary.Checked;
                _replace.Enabled = _useLibrary.Checked;

                var scope = CurrentScope();
                // A scope problem takes precedence; the library problem is shown only when the
                // scope is fine.
                string scopeProblem = scope.Problem() ?? LibraryProblem();
                // The part count can be null when the scope's size is known only once the scan
                // runs, for example for a filter or a grid range.
                int? parts = LearnScopeMath.PartsInScope(_counts, scope);
                double? seconds = LearnScopeMath.EstimateSeconds(_counts, parts);
                string overLimit = LearnScopeMath.OverLimitWarning(parts, Value(_maxParts));
                string overBudget = LearnScopeMath.OverBudgetWarning(seconds, Value(_budget));

                if (scopeProblem != null)
                {
                    _summary.ForeColor = Danger;
                    _summary.Text = scopeProblem;
                }
                else
                {
                    _summary.ForeColor = System.Drawing.SystemColors.ControlText;
                    // With parts = 1234 and seconds = null, the summary reads "This scope: 1,234
                    // parts." and the estimate sentence is left out.
                    string what = parts is { } n ? n.ToString("N0", CultureInfo.InvariantCulture) + " parts" : "a part count that only the scan knows";
                    _summary.Text = "This scope: " + what + "." + (seconds is { } sec ? " Estimated time: about " + LearnScopeMath.Duration(sec) + "." : string.Empty);
                }

                var warnings = new List<string>();
                // An unknown count for a filter or grid gets a caution that the max-parts limit
                // still applies at run time. It is shown only when there is no over-limit warning.
                if (overLimit != null)
                    warnings.Add(overLimit);
                else if (parts == null && scope.Kind is LearnScopeKind.Filter or LearnScopeKind.Grid)
                    warnings.Add("The number of parts in this scope is only known when the scan runs. If it is more than " + Value(_maxParts).ToString("N0", CultureInfo.InvariantCulture) + ", the scan is refused and nothing is written.");
                if (overBudget != null)
                    warnings.Add(overBudget);
                _warning.Text = string.Join("\r\n", warnings);
                // The warning text is red when the part limit is exceeded, because that blocks
                // Start. A budget-only warning uses the milder colour.
                _warning.ForeColor = overLimit != null ? Danger : Warn;

                // Start needs no problem, no over-limit warning and a count that is not known to
                // be zero. A null count still allows Start.
                _start.Enabled = scopeProblem == null && overLimit == null && !(parts is 0);
                // A known empty scope replaces the normal summary with its own message.
                if (scopeProblem == null && parts is 0)
                {
                    _summary.ForeColor = Danger;
                    _summary.Text = "This scope holds no parts.";
                }
            }
            finally
            {
                // Clearing the guard in finally keeps later events working even if a calculation
                // throws.
                _updating = false;
            }
        }

        /// <summary>The request the dialog would hand back right now; null while it cannot.</summary>
        internal LearnRequest BuildRequest()
        {
            // The request is rebuilt from the controls at click time, using the same scope and
            // library checks as Recompute.
            var scope = CurrentScope();
            if (scope.Problem() != null || LibraryProblem() != null)
                return null;
            // The trimmed library name, or null when the library is off. A null name also forces
            // Part to null and Replace to false.
            var library = _useLibrary.Checked ? _libraryName.Text.Trim() : null;
            return new LearnRequest
            {
                Scope = scope,
                Library = library,
                Part = library == null || string.IsNullOrWhiteSpace(_partName.Text) ? null : _partName.Text.Trim(),
                Replace = library is not null && _replace.Checked,
                MaxParts = Value(_maxParts),
                TimeBudgetSeconds = Value(_budget),
            };
        }

        // ------------------------------------------------------------ test seams

        internal RadioButton WholeRadio => _whole;
        /// <summary>
        /// These properties let code in the same assembly set choices, read the summary and
        /// warnings, and press Start without a user.
        /// </summary>
        internal RadioButton SelectionRadio => _selection;
        internal RadioButton PhasesRadio => _phases;
        internal RadioButton FilterRadio => _filter;
        internal RadioButton GridRadio => _grid;
        internal CheckedListBox PhaseList => _phaseList;
        internal ComboBox FilterBox => _filterBox;
        internal TextBox GridFrom => _gridFrom;
        internal TextBox GridTo => _gridTo;
        internal NumericUpDown MaxPartsBox => _maxParts;
        internal NumericUpDown BudgetBox => _budget;
        internal CheckBox UseLibrary => _useLibrary;
        internal ComboBox LibraryName => _libraryName;
        internal TextBox PartName => _partName;
        internal CheckBox ReplaceBox => _replace;
        internal Label SummaryLabel => _summary;
        internal Label WarningLabel => _warning;
        internal Button StartButton => _start;
        internal LinkLabel SettingsLink => _settingsLink;
    }
}

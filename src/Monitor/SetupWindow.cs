using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The Get started window (--setup, or Settings > Get started... in the monitor): one row per
    /// setup step with its state and a button that opens the window for it, and Next step for the
    /// first one not done. It changes nothing by itself, and reads the state again after each
    /// window it opened.
    /// </summary>
    internal sealed class SetupWindow : Form
    {
        private readonly string _configPath;
        private readonly TableLayoutPanel _rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoScroll = true };
        private readonly Label _summary = new Label { Dock = DockStyle.Bottom, AutoSize = false, UseMnemonic = false };
        private readonly ThemedButton _next = new ThemedButton { Text = "Next step", Kind = ButtonKind.Primary, AutoSize = true };
        private readonly LinkLabel _trial = new LinkLabel { Dock = DockStyle.Bottom, AutoSize = true, Text = SetupProgress.TrialLinkText };
        private IReadOnlyList<SetupStep> _steps = Array.Empty<SetupStep>();

        public SetupWindow(string configPath)
        {
            _configPath = configPath;
            Text = SetupProgress.WindowTitle;
            Icon = MonitorForm.MakeIcon();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(760), S(420));
            Padding = new Padding(S(14));

            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(180)));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _summary.Height = S(48);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var close = new ThemedButton { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(close);
            buttons.Controls.Add(_next);
            CancelButton = close;
            close.Click += (_, _) => Close();
            _next.Click += (_, _) => { SetupStep next = SetupProgress.Next(_steps); if (next != null) Open(next.Kind); };
            _trial.LinkClicked += (_, _) =>
            {
                string url = StepLink();
                if (url != null) LicenceWindow.OpenUrl(url);
            };

            Controls.Add(_rows);
            Controls.Add(_trial);
            Controls.Add(_summary);
            Controls.Add(buttons);
            MonitorTheme.Apply(this);
            ShowSteps(SetupProgress.Read());
        }

        private static int S(int pixels) => MonitorUi.S(pixels);

        internal IReadOnlyList<SetupStep> Steps => _steps;

        internal string Summary => _summary.Text;

        /// <summary>Lists the steps of the facts, each with its state and the button for its window.</summary>
        internal void ShowSteps(SetupFacts facts)
        {
            _steps = SetupProgress.Steps(facts);
            _rows.SuspendLayout();
            _rows.Controls.Clear();
            _rows.RowStyles.Clear();
            _rows.RowCount = 0;
            foreach (SetupStep step in _steps)
            {
                int row = _rows.RowCount++;
                _rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                _rows.Controls.Add(new Label { Text = (step.Done ? "\u2713 " : "\u2022 ") + step.Title, AutoSize = true, Font = MonitorTheme.Semibold, ForeColor = step.Done ? MonitorTheme.Success : MonitorTheme.Text, Margin = new Padding(0, S(8), 0, S(8)) }, 0, row);
                _rows.Controls.Add(new Label { Text = step.Status, AutoSize = true, MaximumSize = new Size(S(400), 0), UseMnemonic = false, Margin = new Padding(0, S(8), 0, S(8)) }, 1, row);
                if (!string.IsNullOrEmpty(step.Button))
                {
                    var button = new ThemedButton { Text = step.Button, AutoSize = true };
                    SetupStepKind kind = step.Kind;
                    button.Click += (_, _) => Open(kind);
                    _rows.Controls.Add(button, 2, row);
                }
            }
            _rows.ResumeLayout();
            _summary.Text = SetupProgress.Summary(_steps);
            _next.Enabled = SetupProgress.Next(_steps) != null;
            _trial.Visible = StepLink() != null;
        }

        private string StepLink()
        {
            foreach (SetupStep step in _steps)
                if (!string.IsNullOrEmpty(step.LinkUrl)) return step.LinkUrl;
            return null;
        }

        /// <summary>Opens the window of a step, then reads the state again.</summary>
        private void Open(SetupStepKind kind)
        {
            switch (kind)
            {
                case SetupStepKind.Terms: TermsWindow.ShowFrom(this); break;
                case SetupStepKind.Licence: LicenceWindow.ShowFrom(this); break;
                case SetupStepKind.Assistants: ConnectAssistantsWindow.ShowFrom(this); break;
                case SetupStepKind.Updates: UpdatesWindow.ShowFrom(this, _configPath); break;
            }
            ShowSteps(SetupProgress.Read());
        }

        /// <summary>Opens the window over the monitor.</summary>
        public static void ShowFrom(IWin32Window owner, string configPath)
        {
            using var form = new SetupWindow(configPath) { StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
            form.ShowDialog(owner);
        }

        /// <summary>The window as its own process (--setup).</summary>
        public static int RunProcess(string configPath)
        {
            int exitCode = 0;
            // Windows Forms needs an STA thread, so the UI runs on its own thread that is joined
            // before returning.
            var thread = new Thread(() =>
            {
                try
                {
                    UiCrashGuard.Install(SetupProgress.WindowTitle);
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using var form = new SetupWindow(configPath);
                    Application.Run(form);
                }
                catch (Exception error)
                {
                    exitCode = 1;
                    UiCrashGuard.Report(SetupProgress.WindowTitle, error);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return exitCode;
        }
    }
}

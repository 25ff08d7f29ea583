using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Shows the terms of use to the person on this PC and records whether they agree.
    /// </summary>
    internal sealed class TermsWindow : Form
    {
        private readonly TermsAcceptance.Terms _terms;
        /// <summary>
        /// Passed unchanged to TermsAcceptance.Accept: "window", "monitor" or "setup", depending on
        /// the entry point.
        /// </summary>
        private readonly string _method;
        private readonly CheckBox _read;
        private readonly Button _agree;
        private readonly Label _status;

        /// <summary>
        /// Marks the process as DPI-aware; RunProcess calls it before any window is created.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// True only after Accept returned without throwing.
        /// </summary>
        public bool Accepted { get; private set; }

        public TermsWindow(TermsAcceptance.Terms terms, string method)
        {
            _terms = terms;
            _method = method;
            Text = terms.Title;
            Icon = MonitorForm.MakeIcon();
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = true;
            MinimizeBox = false;
            MaximizeBox = true;
            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(760, 600);
            MinimumSize = new Size(520, 420);

            // Five rows in order: heading, terms text, checkbox, status, buttons. Each added
            // control takes the next row of the single column, and only the text row stretches.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(14) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            root.Controls.Add(new Label
            {
                Text = "Before " + terms.Product + " connects your AI assistant to Tekla Structures, please read and accept its terms of use (version " + terms.Version + ").",
                AutoSize = true, MaximumSize = new Size(720, 0), Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10),
            });

            // The summary lines are bulleted and separated by blank lines, then a rule, then the
            // full text. Line endings are first reduced to \n and then widened to
            // Environment.NewLine, so mixed endings come out uniform and the multiline TextBox
            // breaks lines where they belong.
            string text = string.Join(Environment.NewLine + Environment.NewLine, terms.Summary.Select(line => "• " + line))
                          + Environment.NewLine + Environment.NewLine + new string('─', 40) + Environment.NewLine + Environment.NewLine
                          + terms.FullText.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            root.Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                Text = text, BackColor = SystemColors.Window, TabStop = false,
            });

            _read = new CheckBox
            {
                Text = "I have read these terms and accept them for my use of " + terms.Product + ".",
                AutoSize = true, Margin = new Padding(0, 10, 0, 4),
            };
            root.Controls.Add(_read);

            // Stays empty until saving the acceptance fails.
            _status = new Label { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(720, 0) };
            root.Controls.Add(_status);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            var cancel = new Button { Text = "I do not agree", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new Padding(8, 2, 8, 2) };
            // Starts disabled; the CheckedChanged handler below keeps it in step with the
            // checkbox.
            _agree = new Button { Text = "I agree", AutoSize = true, Enabled = false, Padding = new Padding(8, 2, 8, 2) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(_agree);
            root.Controls.Add(buttons);

            Controls.Add(root);
            CancelButton = cancel;
            // Closing this way leaves Accepted false.
            cancel.Click += (_, _) => Close();

            _read.CheckedChanged += (_, _) => _agree.Enabled = _read.Checked;
            _agree.Click += (_, _) => AgreeClicked();
            // Brings the window forward and puts focus on the checkbox, since the text box is out
            // of the tab order.
            Shown += (_, _) => { Activate(); _read.Focus(); };
        }

        /// <summary>
        /// Records the acceptance; the dialog stays open if the record cannot be written.
        /// </summary>
        private void AgreeClicked()
        {
            // Accepted and the OK result are set only after Accept returns. If it throws, the
            // message and the record file path appear in the status label, and the window stays
            // open so the user can try again.
            try
            {
                TermsAcceptance.Accept(_terms, _method);
                Accepted = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception error)
            {
                _status.Text = "Your acceptance could not be saved to " + TermsAcceptance.RecordFile + ": " + error.Message;
            }
        }

        /// <summary>The process that runs while the terms are unaccepted.</summary>
        public static int RunProcess()
        {
            // The exit codes are 0 when TryHoldWindow gives null, when the terms were already
            // accepted or when they are accepted now; 1 when the terms cannot be loaded or the UI
            // throws; and 2 when the window closes without acceptance.
            using var window = TermsAcceptance.TryHoldWindow();
            if (window == null)
                return 0;
            var terms = TermsAcceptance.Load(out string? problem);
            int exitCode = 2;
            // Written by the UI thread and read only after Join, which makes that write visible
            // here.
            var thread = new Thread(() =>
            {
                try
                {
                    // These calls come before any window exists; SetCompatibleTextRenderingDefault
                    // in particular must run before the first window is created.
                    MonitorUi.WindowsOnly(SetProcessDPIAware);
                    UiCrashGuard.Install("MibeTia");
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    if (terms == null)
                    {
                        MessageBox.Show("MibeTia cannot show its terms of use: " + problem + " Reinstall it.",
                            "MibeTia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        exitCode = 1;
                        return;
                    }
                    if (TermsAcceptance.IsAccepted(terms))
                    {
                        exitCode = 0;
                        return;
                    }
                    using var dialog = new TermsWindow(terms, "window");
                    Application.Run(dialog);
                    exitCode = dialog.Accepted ? 0 : 2;
                }
                catch (Exception error)
                {
                    exitCode = 1;
                    UiCrashGuard.Report("MibeTia", error);
                }
            });
            // WinForms needs a single-threaded apartment, so the UI thread is set to STA before it
            // starts.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // Keeps the held window object reachable until the UI thread has finished.
            GC.KeepAlive(window);
            return exitCode;
        }

        public static void ShowBeforeMonitor()
        {
            try
            {
                // Fails silently: missing terms, earlier acceptance, a null hold or any exception
                // all just return, and the outcome is not reported, so the monitor starts either
                // way.
                var terms = TermsAcceptance.Load(out _);
                if (terms == null || TermsAcceptance.IsAccepted(terms)) return;
                using var window = TermsAcceptance.TryHoldWindow();
                if (window == null) return;
                using var dialog = new TermsWindow(terms, "monitor");
                dialog.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Opens the terms from the monitor's settings and reports whether they are accepted afterwards.</summary>
        public static bool ShowFrom(IWin32Window owner)
        {
            try
            {
                var terms = TermsAcceptance.Load(out string? problem);
                if (terms == null)
                {
                    MessageBox.Show(owner, "MibeTia cannot show its terms of use: " + problem + " Reinstall it.",
                        "MibeTia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // When the terms are already accepted, the user is asked whether to read them
                // again. The default is No, and No returns true without showing the window.
                if (TermsAcceptance.IsAccepted(terms)
                    && MessageBox.Show(owner, "You have accepted these terms (version " + terms.Version + "). Read them again?", terms.Title,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return true;
                using var window = TermsAcceptance.TryHoldWindow();
                using var dialog = new TermsWindow(terms, "setup") { StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
                dialog.ShowDialog(owner);
                // The result is read back from the stored acceptance, not from the dialog, so it
                // reflects the record after the window closes.
                return TermsAcceptance.IsAccepted(terms);
            }
            catch (Exception error)
            {
                // Any failure is shown to the user and counts as not accepted.
                MessageBox.Show(owner, "The terms could not be shown: " + error.Message, "MibeTia",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}

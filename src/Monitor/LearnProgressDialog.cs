/*
 * A modal progress window for a learn pass. The constructor hooks the run's Progress event, and
 * once the window is shown, Subscribe paints any progress reported so far and chains a
 * continuation onto the run's completion task. Callbacks may arrive off the UI thread, so they
 * store their values and post the UI work through Marshal. Outcome is set once, either by Finish
 * when the task ends or by the closing handler when the window closes first, which also cancels
 * the run.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Modal window while a learn pass runs: it shows the reported progress and the button
    /// cancels the pass.
    /// </summary>
    internal sealed class LearnProgressDialog : ToolDialogBase
    {
        private readonly LearnRun _run;
        private readonly Label _status = new Label();
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Button _cancel = new ThemedButton { Text = "Cancel", Width = S(100), Height = S(28) };
        private bool _subscribed;
        private int _percent = -1;     // last reported percent, -1 = none yet
        private string _text = string.Empty;

        public LearnProgressDialog(string title, string intro, string footnote, LearnRun run) : base(title)
        {
            _run = run;
            int width = S(480);
            ClientSize = new Size(width + S(32), S(190));
            CancelButton = _cancel;

            var lead = Wrapped(intro, width, null, FontStyle.Bold, 10f);
            lead.Location = new Point(S(16), S(16));
            Controls.Add(lead);

            _bar.Location = new Point(S(16), S(60));
            _bar.Size = new Size(width, S(22));
            _bar.Minimum = 0;
            _bar.Maximum = 100;
            // The bar animates as a marquee until the first percent arrives, then ApplyProgress
            // switches it to Continuous.
            _bar.Style = ProgressBarStyle.Marquee;
            Controls.Add(_bar);
            _status.Location = new Point(S(16), S(88));
            _status.Size = new Size(width, S(22));
            // Turning off mnemonics makes an '&' in the reported text show as itself instead of
            // marking an access key.
            _status.UseMnemonic = false;
            _status.Text = "Starting...";
            Controls.Add(_status);

            var note = Wrapped(footnote, width, System.Drawing.SystemColors.GrayText, FontStyle.Regular, 8.5f);
            note.Location = new Point(S(16), S(116));
            Controls.Add(note);

            _cancel.Location = new Point(S(16) + width - _cancel.Width, S(148));
            _cancel.Click += delegate { StopRun(); };
            Controls.Add(_cancel);

            FormClosing += delegate
            {
                // Closing the window before the pass ended cancels the pass as well.
                if (Outcome == null)
                {
                    _run.Cancel();
                    Outcome = new LearnOutcome(LearnOutcomeKind.Cancelled, "Cancelled.", -1, null, null, null);
                }
            };
            // Progress reported before the window has a handle is still stored in _percent and
            // _text. Marshal skips the repaint at that point, and Subscribe later shows the latest
            // values.
            run.Progress += OnProgress;
        }

        /// <summary>The pass' result: null while the run is still showing.</summary>
        public LearnOutcome Outcome { get; private set; }

        internal ProgressBar Bar { get { return _bar; } }
        internal Label StatusLabel { get { return _status; } }
        internal Button CancelButtonControl { get { return _cancel; } }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Subscribe();
        }

        /// <summary>Once: show the progress so far and finish when the pass's task ends.</summary>
        internal void Subscribe()
        {
            // OnShown calls Subscribe, but the method is internal and can also be called directly.
            // The flag stops a second call from chaining another continuation.
            if (_subscribed) return;
            _subscribed = true;
            ApplyProgress();
            _run.Completion.ContinueWith(delegate(Task<LearnOutcome> finished)
            {
                Marshal(delegate
                {
                    // A faulted task becomes a Failed outcome carrying the base exception's
                    // message. Otherwise the task's own result is used.
                    Finish(finished.IsFaulted
                        ? new LearnOutcome(LearnOutcomeKind.Failed, finished.Exception == null
                            ? "The learn process failed."
                            : finished.Exception.GetBaseException().Message, -1, null, null, null)
                        : finished.Result);
                });
            });
        }

        private void OnProgress(int percent, string text)
        {
            _percent = percent;
            _text = text;
            Marshal(ApplyProgress);
        }

        private void ApplyProgress()
        {
            // Nothing is drawn before the first report or after the outcome is set. The bar value
            // is clamped while the text is not, so a report of 135 gives a full bar and "135 %".
            if (Outcome != null || _percent < 0) return;
            if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = Math.Max(0, Math.Min(100, _percent));
            _status.Text = _percent.ToString(CultureInfo.InvariantCulture) + " %  " +
                           MemoryCatalog.OneLine(_text, 120);
        }

        private void Marshal(Action action)
        {
            try
            {
                // A callback that lands while the window is not yet created, disposed or closing
                // is dropped. Any exception from posting is swallowed.
                if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
            }
            catch (Exception) { }
        }

        private void StopRun()
        {
            // The window stays open after this. Finish closes it when the task ends.
            _cancel.Enabled = false;
            _status.Text = "Stopping...";
            _run.Cancel();
        }

        private void Finish(LearnOutcome outcome)
        {
            // Finish and the closing handler both check Outcome. Close raises FormClosing, but
            // that handler leaves the outcome alone once it is set.
            if (Outcome != null) return;
            Outcome = outcome;
            DialogResult = outcome.Kind == LearnOutcomeKind.Cancelled ? DialogResult.Cancel : DialogResult.OK;
            Close();
        }
    }
}

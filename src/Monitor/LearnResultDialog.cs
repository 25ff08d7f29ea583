/*
 * Builds the window that reports how a design scan or a drawing-practice learn ended. The
 * constructor picks the title from the drawings flag and the outcome kind, lays out a read-only
 * rich text box, and calls Fill. Fill writes either a failure report or a summary of what was
 * learned, and sets ProfilePath. The show button is visible only when ProfilePath is set; clicking
 * it closes the dialog with OK, which tells the caller to read ProfilePath. Fill must run before
 * the button's visibility and AcceptButton are set, because both depend on ProfilePath.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// What the Monitor found out when it last learned a model - what the scan learned and
    /// where it was written, or that it did not and why.
    /// </summary>
    internal sealed class LearnResultDialog : ToolDialogBase
    {
        private readonly bool _drawings;
        private readonly RichTextBox _text = new RichTextBox();
        private readonly Button _show = new ThemedButton { Text = "Show in Design profiles", Height = S(28) };
        private readonly Button _close = new ThemedButton
        {
            Text = "Close",
            Width = S(100),
            Height = S(28),
            DialogResult = DialogResult.Cancel
        };

        /// <summary>
        /// Only Done counts as success in the title, so Cancelled, Refused, TimedOut and Failed all
        /// read as "not learned". For example, drawings false with Kind Failed gives "Design not
        /// learned".
        /// </summary>
        public LearnResultDialog(LearnOutcome outcome, string model, bool drawings = false)
            : base(drawings
                ? outcome.Kind == LearnOutcomeKind.Done ? "Drawing practice learned" : "Drawing practice not learned"
                : outcome.Kind == LearnOutcomeKind.Done ? "Design learned" : "Design not learned")
        {
            // Stored before Fill runs, because the failure text uses it to choose between "drawing
            // learn" and "scan".
            _drawings = drawings;
            if (drawings) _show.Text = "Open the folder";
            ClientSize = new Size(S(640), S(470));
            CancelButton = _close;

            _text.ReadOnly = true;
            _text.BackColor = SystemColors.Window;
            _text.BorderStyle = BorderStyle.FixedSingle;
            _text.DetectUrls = false;
            _text.Font = new Font("Segoe UI", 9F);
            _text.Location = new Point(S(16), S(16));
            _text.Size = new Size(S(608), S(390));
            _text.ScrollBars = RichTextBoxScrollBars.Vertical;
            Controls.Add(_text);

            // Must come before the button setup below, since ProfilePath is only known once the
            // outcome has been written out.
            Fill(outcome, model);

            // The text box spans 16 + 608 = 624, so Close is right-aligned to that edge, and the
            // show button sits 8 pixels (scaled) to its left.
            _close.Location = new Point(S(624) - _close.Width, S(420));
            _show.Width = S(190);
            _show.Location = new Point(_close.Left - S(8) - _show.Width, S(420));
            _show.Visible = ProfilePath != null;
            // The OK result is what the caller treats as a request to see the written profile;
            // Close keeps its Cancel result.
            _show.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(_close);
            Controls.Add(_show);
            // When there is no path the show button is hidden, so Enter falls back to Close.
            AcceptButton = _show.Visible ? _show : _close;
        }

        public string ProfilePath { get; private set; }

        internal RichTextBox Body => _text;
        internal Button ShowButton => _show;

        /// <summary>Append text in the given colour, optionally bold.</summary>
        private void Append(string text, Color? color = null, bool bold = false)
        {
            // Collapsing the selection to the end makes the colour and font below apply only to
            // the text about to be appended.
            _text.SelectionStart = _text.TextLength;
            _text.SelectionLength = 0;
            _text.SelectionColor = color ?? SystemColors.WindowText;
            // Bold text gets a new Font built from the box's base font on each call; non-bold text
            // reuses the base font.
            _text.SelectionFont = bold ? new Font(_text.Font, FontStyle.Bold) : _text.Font;
            _text.AppendText(MemoryCatalog.Visible(text, true));
        }

        private void Fill(LearnOutcome outcome, string model)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;

            // A Done outcome that carries no Scan also takes this path, and its heading falls
            // through to "failed".
            if (outcome.Kind != LearnOutcomeKind.Done || outcome.Scan == null)
            {
                string what = _drawings ? "drawing learn" : "scan";
                string heading = outcome.Kind switch
                {
                    LearnOutcomeKind.Refused => $"The {what} was refused",
                    LearnOutcomeKind.Cancelled => $"The {what} was cancelled",
                    LearnOutcomeKind.TimedOut => $"The {what} did not finish",
                    _ => $"The {what} failed"
                };
                // Cancelled uses the default window text colour (null), because cancelling is the
                // user's own choice; every other failure is shown in the danger colour.
                Append(heading + "\r\n\r\n", outcome.Kind != LearnOutcomeKind.Cancelled ? ToolDialogBase.Danger : null, true);
                Append(outcome.Message + "\r\n");
                // The refused part count appears only when the runner supplied one; for example,
                // 12345 is formatted with the invariant culture as "12,345".
                if (outcome.Kind == LearnOutcomeKind.Refused && outcome.RefusedParts is int n)
                    Append($"\r\nThe scope holds {n.ToString("N0", inv)} parts.\r\n", ToolDialogBase.Warn);
                // The process's last stderr output is shown only for Failed or TimedOut, where it
                // can explain the stop.
                if (!string.IsNullOrWhiteSpace(outcome.StderrTail)
                    && (outcome.Kind == LearnOutcomeKind.Failed || outcome.Kind == LearnOutcomeKind.TimedOut))
                    Append("\r\nWhat the process printed last:\r\n" + outcome.StderrTail + "\r\n", SystemColors.GrayText);
                // Drawing learns keep partial progress, so their closing note differs from a model
                // scan, which writes nothing when it does not finish.
                Append(_drawings
                    ? "\r\nThe drawings read before it stopped are kept; learning again with the same choices continues from there. Nothing was changed in Tekla.\r\n"
                    : "\r\nNothing was written." + (outcome.Kind == LearnOutcomeKind.Failed ? " The model and your selection were not changed by the scan." : "") + "\r\n",
                    SystemColors.GrayText);
                return;
            }

            LearnScanSummary scan = outcome.Scan;

            // The branch follows the scan's own Drawings flag, not the constructor's drawings
            // argument.
            if (scan.Drawings)
            {
                FillDrawings(scan, model, outcome.Message);
                return;
            }

            Append("Learned " + (scan.Model ?? model ?? "the model") + "\r\n", null, true);
            // "0.#" keeps at most one decimal, so 12.46 s shows as "12.5" and 12.0 s shows as
            // "12".
            Append($"Scope: {scan.Scope ?? "whole model"}.  {scan.PartsScanned.ToString("N0", inv)} part(s) scanned in {scan.DurationSeconds.ToString("0.#", inv)} s.\r\n");
            // When the scan ran out of time, any skipped sections are folded into the truncation
            // warning; otherwise they get a warning line of their own.
            if (scan.Truncated)
            {
                Append("The scan ran out of time and stopped early; the profile holds what was read"
                    + (scan.SectionsSkipped.Count > 0 ? ", and skipped: " + string.Join(", ", scan.SectionsSkipped) : "")
                    + ". Raise the time budget or learn the model in parts.\r\n", ToolDialogBase.Warn);
            }
            else if (scan.SectionsSkipped.Count > 0)
                Append("Sections skipped: " + string.Join(", ", scan.SectionsSkipped) + "\r\n", ToolDialogBase.Warn);

            Append("\r\nWhat was learned\r\n", null, true);
            if (scan.Summary.Count == 0)
                Append("  (the scan returned no summary lines)\r\n", SystemColors.GrayText);
            foreach (string line in scan.Summary)
                Append("  - " + line + "\r\n");

            if (scan.FindingCounts.Count > 0)
            {
                Append("\r\nConsistency findings (places that break the model's own pattern; review prompts, not errors)\r\n", null, true);
                foreach (KeyValuePair<string, int> f in scan.FindingCounts)
                    Append($"  {f.Key}: {f.Value.ToString("N0", inv)}\r\n");
            }

            Append("\r\nWritten to\r\n", null, true);
            // The model profile file is preferred and the library file is the fallback. Both are
            // still listed below when both are present.
            ProfilePath = !string.IsNullOrWhiteSpace(scan.ProfileFile)
                ? scan.ProfileFile
                : !string.IsNullOrWhiteSpace(scan.LibraryFile) ? scan.LibraryFile : null;
            if (!string.IsNullOrWhiteSpace(scan.ProfileFile))
                Append("  Model profile: " + scan.ProfileFile + "\r\n");
            if (!string.IsNullOrWhiteSpace(scan.LibraryFile))
                Append("  Library entry: " + scan.LibraryFile + "\r\n");
            if (ProfilePath == null)
                Append("  (the scan did not say where it wrote the profile)\r\n", SystemColors.GrayText);

            // The caret goes back to the start so the dialog opens scrolled to the heading, not to
            // the last line appended.
            _text.SelectionStart = 0;
            _text.ScrollToCaret();
        }

        private void FillDrawings(LearnScanSummary scan, string model, string message)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            Append((scan.Truncated ? "Partly learned the drawing practice of " : "Learned the drawing practice of ")
                   + (scan.Model ?? model ?? "the open model") + "\r\n", null, true);
            // A missing drawing total shows as 0, so the line reads, for example, "40 of 0
            // drawing(s)".
            Append($"{scan.PartsScanned.ToString("N0", inv)} of {scan.DrawingsTotal.GetValueOrDefault().ToString("N0", inv)} drawing(s) read ({scan.Scope}) in {scan.DurationSeconds.ToString("0.#", inv)} s.\r\n");
            // The runner's message is shown only when the learn was cut short.
            if (scan.Truncated) Append(message + "\r\n", ToolDialogBase.Warn);

            if (scan.Summary.Count > 0)
            {
                Append("\r\nWhat the drawings show (what was done, not a rule)\r\n", null, true);
                foreach (string line in scan.Summary) Append("  - " + line + "\r\n");
            }
            // The pattern check covers both a null Notes list and an empty one.
            if (scan.Notes is { Count: > 0 })
            {
                Append("\r\nNotes\r\n", null, true);
                foreach (string note in scan.Notes) Append("  - " + note + "\r\n", SystemColors.GrayText);
            }

            ProfilePath = !string.IsNullOrWhiteSpace(scan.ProfileFile)
                ? scan.ProfileFile
                : !string.IsNullOrWhiteSpace(scan.LibraryFile) ? scan.LibraryFile : null;
            // Unlike the model branch, no placeholder line is written when neither file is known;
            // the "Written to" section is simply left out.
            if (ProfilePath != null)
            {
                Append("\r\nWritten to\r\n", null, true);
                if (!string.IsNullOrWhiteSpace(scan.ProfileFile))
                    Append("  Model drawing profile: " + scan.ProfileFile + "\r\n");
                if (!string.IsNullOrWhiteSpace(scan.LibraryFile))
                    Append("  Library copy: " + scan.LibraryFile + "\r\n");
            }
            Append("\r\nThe assistant uses it through obdedor_drawing_profile (get, suggest, check).\r\n", SystemColors.GrayText);
            _text.SelectionStart = 0;
            _text.ScrollToCaret();
        }
    }
}

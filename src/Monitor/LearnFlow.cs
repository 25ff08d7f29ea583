using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The Monitor's side of the design-learn scan: count the open model, let the user
    /// choose the scope and limits, run the scan behind a progress box and show the result.
    /// </summary>
    internal sealed class LearnFlow
    {
        private readonly MemoryCatalog _catalog;
        private readonly Action _openSettings;
        /// <summary>
        /// Replaceable so the flow can be driven without showing real windows.
        /// </summary>
        internal Func<Form, IWin32Window, DialogResult> ShowForm { get; set; } = (form, owner) => form.ShowDialog(owner);
        internal Action<IWin32Window, string, string> ShowMessage { get; set; } = (owner, text, title)
            => MessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

        public LearnFlow(MemoryCatalog catalog, Action openSettings = null)
        {
            _catalog = catalog;
            _openSettings = openSettings;
        }

        /// <summary>The last count's outcome, kept for diagnostics - null until counted.</summary>
        internal LearnOutcome LastCount { get; private set; }

        /// <summary>The scan's own result, whatever its kind - null until a scan ran.</summary>
        internal LearnOutcome LastScan { get; private set; }

        /// <returns>the written profile's path when the user asked to see it, otherwise null.</returns>
        public string Run(IWin32Window owner)
        {
            // Stops before anything is started, so neither LastCount nor LastScan changes.
            if (!_catalog.LearnEnabled)
            {
                ShowMessage(owner, "Design learn mode is turned off (learn.enabled in the settings).", "Learn a model's design");
                return null;
            }

            // Cleared first so that neither can hold a result from an earlier run.
            LastCount = null;
            LastScan = null;
            // Count first - quick (no part is read) and gives the user a real total to
            // choose the scope and the caps against.
            LearnOutcome count = Execute(owner, new LearnRequest { CountOnly = true }, "Learn a model's design", "Reading the open model...",
                "This asks Tekla how many parts, welds and bolts the open model holds. Nothing is changed.");
            LastCount = count;
            // A cancelled count ends the flow with no dialog; any other failure, or a success
            // without counts, is shown as a result.
            if (count.Kind == LearnOutcomeKind.Cancelled) return null;
            if (count.Kind != LearnOutcomeKind.Done || count.Counts == null)
            {
                LearnResultDialog fail = new(count, null);
                ShowForm(fail, owner);
                return null;
            }

            (int cap, int sec) limits = _catalog.LearnLimits();
            List<string> libs = SafeLibraryNames();
            using LearnOptionsDialog dlg = new(count.Counts, count.Counts.MaxParts ?? limits.cap, count.Counts.TimeBudgetSeconds ?? limits.sec, libs, _openSettings, _catalog.LearnLimits);
            // A closed dialog or one with no request ends the flow before any scan starts.
            if (ShowForm(dlg, owner) != DialogResult.OK || dlg.Request is not { } request) return null;

            LearnOutcome scan = Execute(owner, request, "Learning the design", $"Learning {count.Counts.Model ?? "the model"}...",
                "The scan reads only. Other AI tool calls wait until it is done. Cancel stops it; nothing is written for a scan that did not finish.");
            LastScan = scan;
            // Like the count, a cancelled scan is not reported.
            if (scan.Kind == LearnOutcomeKind.Cancelled) return null;
            using LearnResultDialog result = new(scan, count.Counts.Model);
            return ShowForm(result, owner) == DialogResult.OK ? result.ProfilePath : null;
        }

        /// <summary>Start, show the progress box (the user can Cancel), and collect the
        /// outcome. When the dialog closes without one, <see cref="LearnRun.Completion"/> gives it.</summary>
        private LearnOutcome Execute(IWin32Window owner, LearnRequest request, string title, string intro, string footnote)
        {
            using LearnRun run = LearnRunner.Start(request);
            using LearnProgressDialog dialog = new(title, intro, footnote, run);
            ShowForm(dialog, owner);
            // If the progress box closed without an outcome, this blocks the UI thread until the
            // run completes.
            return dialog.Outcome ?? run.Completion.GetAwaiter().GetResult();
        }

        /// <summary>Saved design names for the chooser, sorted, and [] on a bad file.</summary>
        private static List<string> SafeLibraryNames()
        {
            // Any failure reading the library gives an empty list, so a damaged file never stops
            // the learn.
            try { return DesignProfileLibrary.List(MemoryPaths.Library).Select(e => e.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(); }
            catch (Exception) { return new(); }
        }
    }
}

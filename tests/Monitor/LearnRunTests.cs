using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.Monitor
{
    /// <summary>
    /// The monitor's learn run: the request it turns into the child's command line, the child it
    /// follows (here a shell script in the child's place, through the runner's start-info seam)
    /// and the result file it reads back.
    /// </summary>
    [Collection("process environment")]
    public sealed class LearnRunTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "learnrun-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// CountGuardSeconds and StartInfoFactory are static. They are saved here and restored in
        /// Dispose, and the xUnit collection keeps these tests from running alongside others that
        /// share the process environment.
        /// </summary>
        private readonly int _countGuard = LearnRunner.CountGuardSeconds;
        private readonly List<string> _arguments = new List<string>();

        public LearnRunTests() => Directory.CreateDirectory(_root);

        public void Dispose()
        {
            LearnRunner.StartInfoFactory = null;
            LearnRunner.CountGuardSeconds = _countGuard;
            // A failed delete of the temp folder does not fail the test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>Runs a shell script as the child; the script gets the result file as $1 and count or scan as $2.</summary>
        private void ChildIs(string script)
        {
            string file = Path.Combine(_root, "child.sh");
            // Line ends are made LF because /bin/sh would read a CR as part of each command.
            File.WriteAllText(file, script.Replace("\r\n", "\n"));
            LearnRunner.StartInfoFactory = arguments =>
            {
                // Every command line given to the child is recorded for later asserts. The lock
                // guards the list, since a run may start the child off the test thread.
                lock (_arguments) _arguments.Add(arguments);
                // The --out path becomes $1, and $2 is "count" when --count-only is present, else
                // "scan".
                return new ProcessStartInfo("/bin/sh", file + " " + Regex.Match(arguments, "--out=(\\S+)").Groups[1].Value + (arguments.Contains("--count-only") ? " count" : " scan"));
            };
        }

        /// <summary>
        /// Waits at most 30 s, so a run that never ends fails the test instead of hanging it.
        /// </summary>
        private static LearnOutcome Finish(LearnRun run) =>
            run.Completion.Wait(TimeSpan.FromSeconds(30)) ? run.Completion.Result : throw new TimeoutException("the run did not end");

        [Fact]
        public void ACountRunReportsItsProgressAndReadsTheCountsTheChildWrote()
        {
            // The child reports progress on stderr as "LEARN-PROGRESS <percent> <text>".
            ChildIs("echo 'LEARN-PROGRESS 40 reading parts' >&2\n"
                + "printf '%s' '{\"success\":true,\"model\":\"Depot\",\"parts\":10000,\"boltGroups\":3,\"welds\":4,\"components\":5,"
                + "\"phases\":[{\"number\":1,\"name\":\"North\",\"parts\":2500},{\"number\":2,\"name\":\"South\",\"parts\":7500}],"
                + "\"selectionParts\":0,\"filters\":[\"columns\",\"\"],\"limits\":{\"maxParts\":8000,\"timeBudgetSeconds\":300},\"estimateSeconds\":600}' > \"$1\"\n");
            var progress = new List<string>();

            using (LearnRun run = LearnRunner.Start(new LearnRequest { CountOnly = true }))
            {
                run.Progress += (percent, text) => { lock (progress) progress.Add(percent + " " + text); };
                LearnOutcome outcome = Finish(run);

                Assert.Equal(LearnOutcomeKind.Done, outcome.Kind);
                Assert.Equal(10000, outcome.Counts.Parts);
                Assert.Equal(new[] { "1:North:2500", "2:South:7500" }, outcome.Counts.Phases.Select(p => p.Number + ":" + p.Name + ":" + p.Parts));
                // The blank filter name in the file is dropped.
                Assert.Equal(new[] { "columns" }, outcome.Counts.Filters);
                Assert.Equal(8000, outcome.Counts.MaxParts);
                Assert.Equal(new[] { "40 reading parts" }, progress);
                // The result file is removed once it has been read.
                Assert.False(File.Exists(run.OutFile));
            }
        }

        [Fact]
        public void TheExitCodeAndTheErrorTailDecideAFailedOrRefusedRun()
        {
            // A result that says done, with the refusal code: a refusal that names the code.
            ChildIs("printf '%s' '{\"success\":true,\"message\":\"Learned.\"}' > \"$1\"\nexit 2\n");
            using (LearnRun run = LearnRunner.Start(new LearnRequest()))
            {
                LearnOutcome outcome = Finish(run);
                Assert.Equal(LearnOutcomeKind.Refused, outcome.Kind);
                Assert.Equal("The learn process exited with code 2. Learned.", outcome.Message);
            }

            // No result file: a failure that carries what the child printed last.
            ChildIs("echo 'Tekla is not running' >&2\nexit 3\n");
            using (LearnRun run = LearnRunner.Start(new LearnRequest()))
            {
                LearnOutcome outcome = Finish(run);
                Assert.Equal(LearnOutcomeKind.Failed, outcome.Kind);
                Assert.Equal(3, outcome.ExitCode);
                Assert.StartsWith("The learn process wrote no result file. (exit code 3)", outcome.Message);
                Assert.Equal("Tekla is not running", outcome.StderrTail);
            }
        }

        [Fact]
        public void ARunPastItsGuardTimesOutAndACancelledRunIsCancelled()
        {
            // exec makes sleep take the shell's place, so ending the child's process also ends the
            // sleep.
            ChildIs("exec sleep 30\n");
            LearnRunner.CountGuardSeconds = 1;
            using (LearnRun run = LearnRunner.Start(new LearnRequest { CountOnly = true }))
                Assert.Equal(LearnOutcomeKind.TimedOut, Finish(run).Kind);

            // A 60 s guard is far past the cancel, so the second run ends as cancelled, not timed
            // out.
            LearnRunner.CountGuardSeconds = 60;
            using (LearnRun run = LearnRunner.Start(new LearnRequest { CountOnly = true }))
            {
                run.Cancel();
                LearnOutcome outcome = Finish(run);
                Assert.Equal(LearnOutcomeKind.Cancelled, outcome.Kind);
                Assert.Equal("Cancelled.", outcome.Message);
            }
        }

        [Fact]
        public void ARequestBecomesTheChildsCommandLine()
        {
            var phases = new LearnScopeChoice(LearnScopeKind.Phases, new[] { "1", "3" }, null, null, null);
            // The library name is trimmed, and values with spaces are quoted.
            Assert.Equal("--learn-design --out=\"C:\\tmp dir\\r.json\" --scope=phases:1,3 --library=stadium_x --part=\"north stand\" --replace --max-parts=5000 --time-budget=600",
                LearnRunner.BuildArguments(new LearnRequest { Scope = phases, Library = " stadium_x ", Part = "north stand", Replace = true, MaxParts = 5000, TimeBudgetSeconds = 600 }, "C:\\tmp dir\\r.json"));
            // A count reads the whole model whatever else is asked; a part needs a library.
            Assert.Equal("--learn-design --out=r.json --count-only", LearnRunner.BuildArguments(new LearnRequest { CountOnly = true, Scope = phases, Library = "x" }, "r.json"));
            // A part without a library is dropped, and so is replace. With no scope the scan
            // covers the whole model.
            Assert.Equal("--learn-design --out=r.json --scope=whole", LearnRunner.BuildArguments(new LearnRequest { Part = "north", Replace = true }, "r.json"));
            Assert.Equal("--learn-drawings --out=r.json --type=A --deep=8 --refresh --library=shop --replace --time-budget=1800",
                LearnRunner.BuildArguments(new LearnRequest { Drawings = true, DrawingType = "A", DeepPerFamily = 8, Refresh = true, Library = "shop", Replace = true, TimeBudgetSeconds = 1800 }, "r.json"));
            // The child is this exe, under Mono too (where the process's main module is the runtime).
            Assert.Equal(ProgramNames.ExeFileName, Path.GetFileName(LearnRunner.CreateStartInfo("--learn-design").FileName));
        }

        [Fact]
        public void AnArgumentIsQuotedTheWayTheWindowsCommandLineReadsItBack()
        {
            // Quote follows the Windows command-line parsing rules. An empty value becomes "", and
            // an inner quote gets a backslash. Backslashes are doubled only where a quote follows
            // them, so C:\my dir\ becomes "C:\my dir\\" and a\"b c becomes "a\\\"b c".
            Assert.Equal("plain", LearnRunner.Quote("plain"));
            Assert.Equal("\"\"", LearnRunner.Quote(""));
            Assert.Equal("\"say \\\"hi\\\"\"", LearnRunner.Quote("say \"hi\""));
            Assert.Equal("\"C:\\my dir\\\\\"", LearnRunner.Quote("C:\\my dir\\"));
            Assert.Equal("\"a\\\\\\\"b c\"", LearnRunner.Quote("a\\\"b c"));
        }

        [Fact]
        public void TheResultFileIsReadAsARefusalAScanOrADrawingLearn()
        {
            string file = Path.Combine(_root, "r.json");
            Assert.Equal("The learn process wrote no result file.", LearnRunner.ReadResult(file, 0, false, null).Unreadable);

            File.WriteAllText(file, "[1]");
            Assert.Equal("The result file is not a JSON object.", LearnRunner.ReadResult(file, 0, false, null).Unreadable);

            // Exit code 2 is a refusal even when the file does not say so; the parts come along.
            File.WriteAllText(file, "{\"success\":false,\"parts\":12000.4}");
            LearnOutcome refused = LearnRunner.ReadResult(file, 2, false, "tail").Outcome;
            Assert.Equal(LearnOutcomeKind.Refused, refused.Kind);
            Assert.Equal("The learn run was refused.", refused.Message);
            Assert.Equal(12000, refused.RefusedParts);

            File.WriteAllText(file, "{\"success\":true,\"model\":\"Depot\",\"scope\":{\"kind\":\"phases\",\"numbers\":[1,2]},\"partsScanned\":2500,"
                + "\"durationSeconds\":83.25,\"truncated\":true,\"sectionsSkipped\":[\"welds\"],\"summary\":[\"HEA 200 columns\"],"
                + "\"findingCounts\":{\"odd plate\":3,\"x\":\"many\"},\"profileFile\":\"p.json\"}");
            LearnScanSummary scan = LearnRunner.ReadResult(file, 0, false, null).Outcome.Scan;
            Assert.False(scan.Drawings);
            Assert.Equal("phases, numbers 1, 2", scan.Scope);
            Assert.True(scan.Truncated);
            // A count that is not a number ("many") is read as 0.
            Assert.Equal(new[] { "odd plate=3", "x=0" }, scan.FindingCounts.Select(f => f.Key + "=" + f.Value));

            File.WriteAllText(file, "{\"success\":true,\"drawings\":true,\"drawingType\":\"A\",\"drawingsRead\":40,\"drawingsTotal\":387,\"notes\":[\"kept\"]}");
            LearnOutcome drawings = LearnRunner.ReadResult(file, 0, true, null).Outcome;
            Assert.Equal(LearnOutcomeKind.Done, drawings.Kind);
            Assert.True(drawings.Scan.Drawings);
            Assert.Equal("drawing type A", drawings.Scan.Scope);
            Assert.Equal(387, drawings.Scan.DrawingsTotal);
        }

        [Fact]
        public void ADrawingLearnRefusalIsReadWithTheChildsReason()
        {
            string file = Path.Combine(_root, "drawings.json");
            // An unknown option makes the drawing learn write a refusal file and return its code.
            // The runner reads both as it would from a child.
            int code = DrawingLearnCli.Run(new[] { DrawingLearnCli.Flag, "--out=" + file, "--colour=red" }, null, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
            LearnOutcome refused = LearnRunner.ReadResult(file, code, false, null).Outcome;
            Assert.Equal(LearnOutcomeKind.Refused, refused.Kind);
            Assert.StartsWith("Unknown option(s) --colour", refused.Message);
        }

        [Fact]
        public void TheScopeMathCountsScalesAndWarns()
        {
            var counts = new LearnCounts("Depot", null, 10000, 0, 0, 0,
                new[] { new LearnPhaseInfo("1", "North", 2500), new LearnPhaseInfo("2", "South", 7500) }, 12, new string[0], null, null, 600);
            var north = new LearnScopeChoice(LearnScopeKind.Phases, new[] { "1" }, null, null, null);

            // A phase scope sums its phases' parts. A selection uses the 12 selected parts, and a
            // filter cannot be counted ahead, so it gives null.
            Assert.Equal(2500, LearnScopeMath.PartsInScope(counts, north));
            Assert.Equal(12, LearnScopeMath.PartsInScope(counts, new LearnScopeChoice(LearnScopeKind.Selection, new string[0], null, null, null)));
            Assert.Null(LearnScopeMath.PartsInScope(counts, new LearnScopeChoice(LearnScopeKind.Filter, new string[0], "columns", null, null)));
            // The estimate scales the whole-model time by the parts in scope: 600 s * 2500 / 10000
            // = 150 s.
            Assert.Equal(150, LearnScopeMath.EstimateSeconds(counts, 2500));
            // A scope exactly at the limit draws no warning; one part over it does.
            Assert.Null(LearnScopeMath.OverLimitWarning(2500, 2500));
            Assert.StartsWith("This scope holds 2,501 parts, more than the limit of 2,500", LearnScopeMath.OverLimitWarning(2501, 2500));
            Assert.StartsWith("The estimate (about 2.5 min) is longer than the time budget (120 s)", LearnScopeMath.OverBudgetWarning(150, 120));
            // 45.4 s is shown rounded to whole seconds.
            Assert.Equal("45 s", LearnScopeMath.Duration(45.4));

            Assert.Equal("A grid reference has no ':' (write A/1, not A:1).", new LearnScopeChoice(LearnScopeKind.Grid, new string[0], null, "A:1", "F/8").Problem());
            Assert.Equal("Give both ends of the grid range (for example A/1 and F/8).", new LearnScopeChoice(LearnScopeKind.Grid, new string[0], null, "A/1", null).Problem());
            Assert.Equal("grid:A/1:F/8", new LearnScopeChoice(LearnScopeKind.Grid, new string[0], null, "A/1", "F/8").ToArgument());
        }
        [Fact]
        public void TheOptionsDialogGatesTheStartAndHandsBackTheScopeChosen()
        {
            var counts = new LearnCounts("Depot", null, 10000, 0, 0, 0,
                new[] { new LearnPhaseInfo("1", "North", 2500), new LearnPhaseInfo("2", "South", 7500) }, 0, new[] { "columns" }, null, null, 600);
            // 5000 is the part limit, 300 the time budget in seconds, and "stadium_x" the only
            // known library.
            using (var dialog = new LearnOptionsDialog(counts, 5000, 300, new[] { "stadium_x" }))
            {
                dialog.Show();
                // The whole model is over the part limit, so the scan could only be refused.
                Assert.False(dialog.StartButton.Enabled);
                // No parts are selected in the counts, so a selection scope is not offered.
                Assert.False(dialog.SelectionRadio.Enabled);

                dialog.PhasesRadio.Checked = true;
                Assert.Equal("Tick at least one phase.", dialog.SummaryLabel.Text);
                dialog.PhaseList.SetItemChecked(0, true);
                // Lets the dialog process the check before its summary is read.
                Application.DoEvents();
                Assert.Equal("This scope: 2,500 parts. Estimated time: about 2.5 min.", dialog.SummaryLabel.Text);
                Assert.True(dialog.StartButton.Enabled);

                dialog.UseLibrary.Checked = true;
                // A library name with a space, a capital and punctuation is rejected, and then no
                // request can be built.
                dialog.LibraryName.Text = "No Good!";
                Assert.False(dialog.StartButton.Enabled);
                Assert.Null(dialog.BuildRequest());

                dialog.LibraryName.Text = "stadium_x";
                // The part name is trimmed in the request.
                dialog.PartName.Text = " north ";
                Assert.Equal("--learn-design --out=r.json --scope=phases:1 --library=stadium_x --part=north --max-parts=5000 --time-budget=300",
                    LearnRunner.BuildArguments(dialog.BuildRequest(), "r.json"));
            }
        }
        [Fact]
        public void TheLearnFlowCountsOffersTheScopeScansItAndShowsWhatWasLearned()
        {
            string config = Path.Combine(_root, "config.json");
            File.WriteAllText(config, "{\"learn\":{\"enabled\":true,\"maxParts\":5000}}");
            // The script answers a count run with counts and a scan run with progress and a
            // result, based on $2.
            ChildIs("if [ \"$2\" = count ]; then\n"
                + "printf '%s' '{\"success\":true,\"model\":\"Depot\",\"parts\":10000,\"phases\":[{\"number\":1,\"name\":\"North\",\"parts\":2500}],\"estimateSeconds\":600}' > \"$1\"\n"
                + "else\n"
                + "echo 'LEARN-PROGRESS 50 half way' >&2\n"
                + "printf '%s' '{\"success\":true,\"model\":\"Depot\",\"scope\":\"phases 1\",\"partsScanned\":2500,\"summary\":[\"HEA 200 columns\"],\"profileFile\":\"/tmp/design-profile.json\"}' > \"$1\"\n"
                + "fi\n");
            var shown = new List<string>();
            string body = null;
            var flow = new LearnFlow(new MemoryCatalog(config))
            {
                ShowForm = (form, owner) =>
                {
                    shown.Add(form.GetType().Name);
                    form.Show();
                    switch (form)
                    {
                        case LearnProgressDialog progress:
                            var clock = Stopwatch.StartNew();
                            while (progress.Outcome == null && clock.Elapsed < TimeSpan.FromSeconds(20)) Application.DoEvents();
                            return progress.DialogResult;
                        case LearnOptionsDialog options:
                            options.PhasesRadio.Checked = true;
                            options.PhaseList.SetItemChecked(0, true);
                            Application.DoEvents();
                            options.StartButton.PerformClick();
                            return options.DialogResult;
                        case LearnResultDialog result:
                            body = result.Body.Text;
                            return DialogResult.OK;
                    }
                    return DialogResult.Cancel;
                },
            };

            // Run returns the profile file the scan wrote.
            Assert.Equal("/tmp/design-profile.json", flow.Run(null));
            Assert.Equal(new[] { "LearnProgressDialog", "LearnOptionsDialog", "LearnProgressDialog", "LearnResultDialog" }, shown);
            // The second start is the scan. It takes maxParts 5000 from the config, and its time
            // budget comes in as 120.
            Assert.EndsWith("--scope=phases:1 --max-parts=5000 --time-budget=120", _arguments[1]);
            Assert.Equal(LearnOutcomeKind.Done, flow.LastScan.Kind);
            Assert.Contains("Learned Depot", body);
            Assert.Contains("  - HEA 200 columns", body);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ClientRegistration;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Monitor
{
    /// <summary>The monitor's windows, built, shown and used under Xvfb through their own code.</summary>
    [Collection("process environment")]
    public sealed class MonitorWindowTests : IDisposable
    {
        /// <summary>
        /// Each test starts with these variables unset and gets the old values back in Dispose, so
        /// the machine's profile and home folders never reach a test.
        /// </summary>
        private static readonly string[] Variables = { RegistrationContext.TestProfileVariable, "OBDEDOR_TEST_CLIENT_PROFILE", "TEKLA_MCP_HOME", "OBDEDOR_HOME" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "monitor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read once as the class is built, before any test deletes the record; Dispose writes
        /// these bytes back, or deletes the file when there was none.
        /// </summary>
        private readonly byte[] _termsRecord = File.Exists(TermsAcceptance.RecordFile) ? File.ReadAllBytes(TermsAcceptance.RecordFile) : null;

        public MonitorWindowTests()
        {
            Directory.CreateDirectory(_root);
            foreach (string name in Variables)
            {
                _saved[name] = Environment.GetEnvironmentVariable(name);
                // Setting null removes the variable for this process.
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        public void Dispose()
        {
            foreach (string name in Variables) Environment.SetEnvironmentVariable(name, _saved[name]);
            if (_termsRecord != null) File.WriteAllBytes(TermsAcceptance.RecordFile, _termsRecord);
            else File.Delete(TermsAcceptance.RecordFile);
            // A folder still in use is left behind rather than failing the test run.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Depth-first and lazy: each control comes before its own children.
        /// </summary>
        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        /// <summary>The saved tool tools of a host, and a save call's request as a client sends it.</summary>
        private static (SavedToolTools, RequestContext<CallToolRequestParams>) SavedTools(ToolHost host) =>
            (host.Tool<SavedToolTools>(host.Tool<SavedToolService>(new ScriptSettings(true, false, Path.Combine(host.Folder, "scripts"), Path.Combine(host.Folder, "config.json")))),
             new RequestContext<CallToolRequestParams>(McpServer.Create(new StreamServerTransport(Stream.Null, Stream.Null), new McpServerOptions()),
                 new JsonRpcRequest { Method = "tools/call" }, new CallToolRequestParams { Name = SavedToolTools.SaveToolName }));

        [Fact]
        public void TheTermsWindowRecordsTheAcceptanceOnlyOnceTheBoxIsTicked()
        {
            TermsAcceptance.Terms terms = TermsAcceptance.Load(out string problem);
            Assert.True(terms != null, problem);
            // The acceptance starts unrecorded; deleting a missing file does not throw.
            File.Delete(TermsAcceptance.RecordFile);

            using (var window = new TermsWindow(terms, "test"))
            {
                window.Show();
                Button agree = All(window).OfType<Button>().Single(b => b.Text == "I agree");
                // Agreeing stays disabled until the box is ticked.
                Assert.False(agree.Enabled);

                All(window).OfType<CheckBox>().Single().Checked = true;
                agree.PerformClick();

                Assert.True(window.Accepted);
                Assert.Equal(DialogResult.OK, window.DialogResult);
                window.Close();
            }
            // The acceptance outlives the window in the record file.
            Assert.True(TermsAcceptance.IsAccepted(terms));
        }

        [Fact]
        public void DecliningTheTermsClosesTheWindowAndRecordsNothing()
        {
            TermsAcceptance.Terms terms = TermsAcceptance.Load(out string problem);
            File.Delete(TermsAcceptance.RecordFile);
            using (var window = new TermsWindow(terms, "test"))
            {
                // As --accept-terms runs it: a DialogResult alone closes nothing there.
                window.Show();
                All(window).OfType<Button>().Single(b => b.Text == "I do not agree").PerformClick();
                // Closing a window shown modelessly disposes it.
                Assert.True(window.IsDisposed);
                Assert.False(window.Accepted);
            }
            Assert.False(File.Exists(TermsAcceptance.RecordFile));
        }

        [Fact]
        public void TheSetupWindowsCloseButtonClosesIt()
        {
            string config = Path.Combine(_root, "config.json");
            File.WriteAllText(config, "{}");
            using (var window = new SetupWindow(config))
            {
                // As --setup runs it: a DialogResult alone closes nothing there.
                window.Show();
                All(window).OfType<Button>().Single(b => b.Text == "Close").PerformClick();
                Assert.True(window.IsDisposed);
            }
        }

        [Fact]
        public void TheConnectWindowListsTheAssistantsOfTheProfile()
        {
            string profile = Path.Combine(_root, "profile");
            string claude = Path.Combine(profile, "AppData", "Roaming", "Claude");
            Directory.CreateDirectory(claude);
            File.WriteAllText(Path.Combine(claude, "claude_desktop_config.json"), "{ \"mcpServers\": {} }");
            // The profile holds one assistant config with no servers, so it lists as not
            // connected.
            Environment.SetEnvironmentVariable(RegistrationContext.TestProfileVariable, profile);

            using (var window = new ConnectAssistantsWindow())
            {
                window.Show();
                var clock = Stopwatch.StartNew();
                // Messages are pumped until the list has been filled off the window's thread; the
                // 20 s cap turns a hang into an assertion failure below.
                do Application.DoEvents(); while ((window.Busy || window.List.Items.Count == 0) && clock.Elapsed < TimeSpan.FromSeconds(20));

                Assert.False(window.Busy);
                Assert.Contains(window.List.Items.Cast<ListViewItem>(), item => item.SubItems.Cast<ListViewItem.ListViewSubItem>()
                    .Any(s => s.Text == ConnectAssistantsWindow.StateWords(ClientState.NotConnected)));
                window.Close();
            }
        }

        [Fact]
        public void TheNoteDialogStaysOpenWithTheProblemUntilTheSaveGoesThrough()
        {
            var saved = new List<string>();
            bool storeFails = true;
            // The store throws until storeFails is cleared, as a locked memory file would.
            using (var dialog = new MemoryNoteDialog("Edit note", "user memory", "handoff", "Bolts M20 8.8", "bolts", true, (kind, text, tags) =>
            {
                if (storeFails) throw new IOException("the memory file is locked");
                saved.Add(kind + "|" + text + "|" + tags);
                return null;
            }))
            {
                dialog.Show();
                // A failing save returns its message and leaves the dialog open.
                Assert.Equal("the memory file is locked", dialog.TryApply());
                Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
                Assert.Empty(saved);

                storeFails = false;
                dialog.TextBox.Text = "Bolts M24 10.9";
                dialog.TryApply();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // Saved as kind|text|tags, with the text as edited.
                Assert.Equal(new[] { "handoff|Bolts M24 10.9|bolts" }, saved);
            }
        }
        [Fact]
        public void TheMonitorWindowOpensEveryPageAndListsTheTeklaInstancesItReads()
        {
            string config = Path.Combine(_root, "config.json");
            File.WriteAllText(config, "{}");
            using (var form = new MonitorForm(ServerPaths.Home, null, config))
            {
                form.Show();
                Assert.Equal(new[] { "Activity", "Tekla instances", "Memory", "Saved connections", "Saved tools", "Projects", "Change history", "Shared" },
                    All(form).OfType<TabControl>().First().TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal(new[] { "Settings", "Memory", "Help", "Restart servers" }, form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                // The status line is tall enough for its 28 px chips.
                Assert.True(All(form).OfType<StatusLine>().Single().Height >= MonitorTheme.S(28));

                // The instance list is read off the window's thread and shown when it arrives.
                ToolStripItem count = All(form).OfType<TeklaInstancesPanel>().Single().Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripLabel>().Last();
                var clock = Stopwatch.StartNew();
                // The label can still be null before the first read arrives.
                do Application.DoEvents(); while (!(count.Text ?? "").Contains("running") && clock.Elapsed < TimeSpan.FromSeconds(20));
                // No Tekla runs here, so both counts are 0.
                Assert.Contains("0 running, 0 a server can bind to", count.Text);
                form.Close();
            }
        }

        [Fact]
        public void TheMonitorListsARunningServerAndAHubsSessionWithItsServersUnderneath()
        {
            string config = Path.Combine(_root, "config.json");
            File.WriteAllText(config, "{}");
            int pid;
            DateTime start;
            // The status files name this test process by its pid and start time, so they describe
            // a process that is running.
            using (Process self = Process.GetCurrentProcess()) (pid, start) = (self.Id, self.StartTime.ToUniversalTime());
            // A plain server in debug mode, connected to Depot, and the primary of a hub whose Tekla runs but did not connect.
            string plain = Path.Combine(ServerPaths.Instances, "test-plain.json"), primary = Path.Combine(ServerPaths.Instances, "test-primary.json"), hubFile = HubFiles.StatusPath(ServerPaths.Instances, pid);
            Directory.CreateDirectory(Path.GetDirectoryName(hubFile));
            // Its Tekla pid, 101, is the one the hub's primary reports, and it shows in the fourth
            // column as "pid 101".
            File.WriteAllText(plain, JsonSerializer.Serialize(new InstanceStatusDto { Pid = pid, ProcessStartUtc = start, HeartbeatUtc = DateTime.UtcNow, Client = "Claude Desktop", Connected = true, DebugMode = true, ModelName = "Depot", BoundTeklaPid = 101 }, ActivityJournal.Json));
            File.WriteAllText(primary, JsonSerializer.Serialize(new InstanceStatusDto { Pid = pid, ProcessStartUtc = start, HeartbeatUtc = DateTime.UtcNow, RelayPid = pid, HubRole = "primary", TeklaRunning = true, Connected = false }, ActivityJournal.Json));
            var hub = new HubStatus { RelayPid = pid, Client = "Codex" };
            // The second child is added first, so the listed order shows the primary put ahead of
            // it.
            hub.Children.Add(new HubChild { ChildPid = 9002, Model = "Stadium", TeklaPid = 202, State = "starting" });
            hub.Children.Add(new HubChild { ChildPid = 9001, Role = "primary", Model = "Depot", TeklaPid = 101, Current = true });
            File.WriteAllText(hubFile, JsonSerializer.Serialize(hub, HubFiles.Json));
            try
            {
                using (var form = new MonitorForm(ServerPaths.Home, null, config))
                {
                    form.Show();
                    ListView servers = form.Controls.OfType<ListView>().Single();
                    var clock = Stopwatch.StartNew();
                    do Application.DoEvents(); while (!servers.Items.Cast<ListViewItem>().Any(i => i.Text.StartsWith("session")) && clock.Elapsed < TimeSpan.FromSeconds(20));
                    // Image index first, then sub-items 1 to 3; for the plain server that is "0",
                    // "Claude Desktop", "Depot", then the Tekla column.
                    string[] Row(string name) => servers.Items.Cast<ListViewItem>().Where(i => i.Text == name)
                        .Select(i => new[] { i.ImageIndex.ToString(CultureInfo.InvariantCulture) }.Concat(i.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Take(3).Select(s => s.Text)).ToArray()).Single();
                    Assert.Equal(new[] { "0", "Claude Desktop", "Depot" }, Row(pid + " [DEBUG]").Take(3));
                    Assert.StartsWith("pid 101", Row(pid + " [DEBUG]")[3]);
                    // Two children with different models give "2 models" and "2 Tekla instances".
                    Assert.Equal(new[] { "2", "Codex", "2 models", "2 Tekla instances" }, Row("session " + pid));
                    // Its servers underneath, the primary first.
                    int session = servers.Items.Cast<ListViewItem>().First(i => i.Text == "session " + pid).Index;
                    // A session's servers come right after its row, indented by four spaces.
                    Assert.Equal(new[] { "    9001", "    9002" }, new[] { servers.Items[session + 1].Text, servers.Items[session + 2].Text });
                    Assert.Equal(new[] { "0", "primary server, current", "Depot" }, Row("    9001").Take(3));
                    Assert.Equal(new[] { "1", "model server", "Stadium" }, Row("    9002").Take(3));

                    // Right-click on the primary: the hub's actions, and the primary is not stopped from here.
                    servers.Items[session + 1].Selected = true;
                    // The items are checked only after the menu has been shown for the selected
                    // row.
                    servers.ContextMenuStrip.Show(form, System.Drawing.Point.Empty);
                    Assert.Equal(new[] { "Make current", "Restart server", "Stop server" }, servers.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                    Assert.StartsWith("The primary server is not stopped from here", servers.ContextMenuStrip.Items[2].ToolTipText);
                    servers.ContextMenuStrip.Close();
                    form.Close();
                }
            }
            finally
            {
                // These files live in the shared instances folder, not under the test root, so
                // they must go even when an assertion fails.
                File.Delete(plain);
                File.Delete(primary);
                File.Delete(hubFile);
            }
        }

        [Fact]
        public void ShowProblemsListsOnlyTheRefusedCallAndASelectedCallShowsItsDetails()
        {
            string config = Path.Combine(_root, "config.json");
            File.WriteAllText(config, "{}");
            Directory.CreateDirectory(ServerPaths.Activity);
            // The file carries today's date in invariant culture, so the Activity page reads it as
            // today's log.
            string log = Path.Combine(ServerPaths.Activity, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "_test.jsonl");
            File.WriteAllLines(log, new[]
            {
                new ActivityRecord { Id = "t1", Started = DateTimeOffset.Now.AddMinutes(-1), Tool = "test_worked", Message = "3 beams" },
                new ActivityRecord { Id = "t2", Started = DateTimeOffset.Now, Tool = "test_refused", Outcome = "refused", Message = "Refused: no model is open." },
            }.Select(r => JsonSerializer.Serialize(r, ActivityJournal.Json)));
            try
            {
                using (var form = new MonitorForm(ServerPaths.Home, null, config))
                {
                    form.Show();
                    TabPage activity = All(form).OfType<TabControl>().First().TabPages[0];
                    ListView list = All(activity).OfType<ListView>().Single();
                    // Sub-item 2 is the tool; only test_ rows count, as the shared activity folder
                    // can hold other logs.
                    string[] Tests() => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).Where(t => t.StartsWith("test_")).ToArray();
                    Assert.Equal(new[] { "test_refused", "test_worked" }, Tests());

                    // Show problems keeps only refused calls.
                    All(activity).OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(b => b.Text == "Show problems").PerformClick();
                    Assert.Equal(new[] { "test_refused" }, Tests());
                    list.Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == "test_refused").Selected = true;
                    Assert.Contains("message: Refused: no model is open.", All(activity).OfType<TextBox>().Single().Text);
                    form.Close();
                }
            }
            finally
            {
                // The log sits in the shared activity folder, so it is removed even on failure.
                File.Delete(log);
            }
        }

        [Fact]
        public void TheSavedToolsPageApprovesAWaitingToolAndExportsItAsAMacro()
        {
            string macros = Path.Combine(_root, "macros");
            Directory.CreateDirectory(macros);
            (string bin, bool valid) = (TeklaRuntimeDiagnostics.TeklaBinPath, TeklaRuntimeDiagnostics.TeklaBinPathValid);
            // Marks this build's folder as a valid Tekla bin path for the saved tools.
            TeklaRuntimeDiagnostics.Record(AppDomain.CurrentDomain.BaseDirectory, true, null);
            try
            {
                // Auto-approval off, so a new saved tool waits for approval.
                using (var host = new ToolHost("{ \"approvals\": { \"autoApprove\": false } }"))
                using (var form = new Form { ClientSize = new System.Drawing.Size(900, 600) })
                {
                    string config = Path.Combine(host.Folder, "config.json");
                    var page = new SavedToolsPanel(config);
                    form.Controls.Add(page);
                    form.Show();
                    (SavedToolTools tools, RequestContext<CallToolRequestParams> call) = SavedTools(host);
                    SaveToolResultDto saved = tools.SaveTool(call, "plate_area", "Plate area", "Area of a plate in mm2.", "calculation",
                        "Print(\"area\"); return Args.Number(\"w\") * Args.Number(\"h\", 3);",
                        parameters: new[] { new SavedToolParameterInputDto("w", "number", "width, mm", false, JsonDocument.Parse("2").RootElement) });
                    Assert.True(saved.Approval == "pending", JsonSerializer.Serialize(saved));
                    // While approval is pending even a dry run is refused.
                    Assert.Contains("waiting for the user's approval", Assert.Throws<McpException>(() => tools.RunSavedTool("plate_area", dryRun: true)).Message);

                    // The instance's macro folder is where the export writes.
                    var instance = new InstanceView(new InstanceStatusDto { MacroDirectory = macros }, true, false);
                    page.RefreshIfChanged(new[] { instance });
                    // Looked up afresh each time, by the saved file's path.
                    ListViewItem Listed() => page.List.Items.Cast<ListViewItem>().Single(i => ((SavedToolRow)i.Tag).Entry.Path == saved.Location.Path);
                    Assert.Equal("To approve", Listed().SubItems[1].Text);
                    Listed().Selected = true;
                    ToolStripItem[] buttons = page.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().ToArray();

                    // The approval dialog opens; its Approve button approves.
                    var answer = new Timer { Interval = 100 };
                    answer.Tick += (_, _) =>
                    {
                        // Ticks that come before the dialog is open do nothing.
                        if (Application.OpenForms.OfType<ApproveToolDialog>().FirstOrDefault() is not { } dialog) return;
                        // Stopped before the click so no second tick looks for a dialog that is
                        // already closing.
                        answer.Stop();
                        All(dialog).OfType<Button>().Single(b => b.Text == "Approve").PerformClick();
                    };
                    answer.Start();
                    buttons.Single(b => b.Text == "Approve...").PerformClick();
                    // Disposed only after the click returns, that is after the dialog has closed.
                    answer.Dispose();
                    Assert.Equal("Approved", Listed().SubItems[1].Text);
                    Assert.True(tools.RunSavedTool("plate_area", dryRun: true).Success);

                    string told = null;
                    // The page's message goes into told instead of being shown.
                    page.Inform = text => told = text;
                    Listed().Selected = true;
                    buttons.Single(b => b.Text == "Export as macro...").PerformClick();
                    // The macro is written under a "modeling" folder, named after the tool.
                    string macro = Path.Combine(macros, "modeling", "plate_area.cs");
                    Assert.StartsWith("Wrote the macro " + macro, told);
                    Assert.Contains("return Args.Number(\"w\") * Args.Number(\"h\", 3);", File.ReadAllText(macro));
                    // The saved tool is removed so later tests do not find it.
                    tools.DeleteSavedTool("plate_area", "project", confirm: true);
                    form.Close();
                }
            }
            finally
            {
                TeklaRuntimeDiagnostics.Record(bin, valid, null);
                // Approval policy is shared state; the default is put back so this test's setting
                // reaches no other test.
                ApprovalPolicy.Configure(ApprovalSettings.Default);
            }
        }
        [Fact]
        public void RevokeOnTheSavedToolsPageStopsAnAutomaticallyApprovedTool()
        {
            (string bin, bool valid) = (TeklaRuntimeDiagnostics.TeklaBinPath, TeklaRuntimeDiagnostics.TeklaBinPathValid);
            TeklaRuntimeDiagnostics.Record(AppDomain.CurrentDomain.BaseDirectory, true, null);
            try
            {
                // An empty config keeps auto-approval, so the tool runs as soon as it is saved.
                using (var host = new ToolHost("{}"))
                using (var form = new Form())
                {
                    string config = Path.Combine(host.Folder, "config.json");
                    var page = new SavedToolsPanel(config);
                    form.Controls.Add(page);
                    form.Show();
                    (SavedToolTools tools, RequestContext<CallToolRequestParams> call) = SavedTools(host);
                    tools.SaveTool(call, "bolt_count", "Bolt count", "Counts the bolts.", "calculation", "return 4;");
                    Assert.True(tools.RunSavedTool("bolt_count", dryRun: true).Success);

                    page.RefreshIfChanged(Array.Empty<InstanceView>());
                    ListViewItem Listed() => page.List.Items.Cast<ListViewItem>().Single(i => i.Text == "bolt_count");
                    // Auto-approved tools are marked so in the status column.
                    Assert.Equal("Approved (auto)", Listed().SubItems[1].Text);
                    Listed().Selected = true;
                    page.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(b => b.Text == "Revoke").PerformClick();
                    Assert.Equal("Revoked", Listed().SubItems[1].Text);
                    // After a revoke even a dry run is refused.
                    Assert.Throws<McpException>(() => tools.RunSavedTool("bolt_count", dryRun: true));
                    tools.DeleteSavedTool("bolt_count", "project", confirm: true);
                    form.Close();
                }
            }
            finally
            {
                TeklaRuntimeDiagnostics.Record(bin, valid, null);
                ApprovalPolicy.Configure(ApprovalSettings.Default);
            }
        }

        [Fact]
        public void AWaitingSharedToolCountsInItsTabsAndShowsOnTheSavedToolsPage()
        {
            (string bin, bool valid) = (TeklaRuntimeDiagnostics.TeklaBinPath, TeklaRuntimeDiagnostics.TeklaBinPathValid);
            TeklaRuntimeDiagnostics.Record(AppDomain.CurrentDomain.BaseDirectory, true, null);
            try
            {
                string share = Path.Combine(_root, "share");
                Directory.CreateDirectory(Path.Combine(share, TeklaMcpServer.Services.Sharing.SharingSettings.SavedToolsKind));
                // A shared folder as the settings give it on Windows (a rooted path here reads as root-relative there).
                TeklaMcpServer.Services.Sharing.SharingSettings.Configure(new TeklaMcpServer.Services.Sharing.SharingSettings(share, null, 120, true)
                    { SavedToolsOfficeFolder = Path.Combine(share, TeklaMcpServer.Services.Sharing.SharingSettings.SavedToolsKind) });
                using (var host = new ToolHost("{ \"approvals\": { \"autoApprove\": false } }"))
                using (var form = new MonitorForm(ServerPaths.Home, null, Path.Combine(host.Folder, "config.json")))
                {
                    (SavedToolTools tools, RequestContext<CallToolRequestParams> call) = SavedTools(host);
                    // Office scope puts the tool in the shared folder set above.
                    SaveToolResultDto saved = tools.SaveTool(call, "beam_count", "Beam count", "Counts the beams.", "calculation", "return 1;", scope: "office");
                    Assert.True(saved.Approval == "pending", JsonSerializer.Serialize(saved));
                    form.Show();

                    TabControl tabs = All(form).OfType<TabControl>().First();
                    SharedPanel shared = All(form).OfType<SharedPanel>().Single();
                    SavedToolsPanel page = All(form).OfType<SavedToolsPanel>().Single();
                    var clock = Stopwatch.StartNew();
                    // The shared page is refreshed on every pass instead of waiting for its own
                    // schedule.
                    do { Application.DoEvents(); shared.RefreshNow(); }
                    while (!page.List.Items.Cast<ListViewItem>().Any(i => i.Text == "beam_count") && clock.Elapsed < TimeSpan.FromSeconds(20));
                    // The tab title counts the one waiting tool.
                    Assert.Contains("Shared (1)", tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                    TabPage toolsPage = tabs.TabPages.Cast<TabPage>().Single(p => p.Text.StartsWith("Saved tools ("));

                    // The shared tab is brought to the front and laid out before its button is
                    // used.
                    tabs.SelectedTab = (TabPage)shared.Parent;
                    Application.DoEvents();
                    Assert.True(shared.SelectWaiting("beam_count"));
                    All(shared).OfType<Button>().Single(b => b.Text == "Show in its tab").PerformClick();
                    Assert.Same(toolsPage, tabs.SelectedTab);
                    Assert.Equal("beam_count", page.List.SelectedItems[0].Text);
                    form.Close();
                }
            }
            finally
            {
                TeklaRuntimeDiagnostics.Record(bin, valid, null);
                ApprovalPolicy.Configure(ApprovalSettings.Default);
                // The sharing settings are static too and go back to their test default.
                TeklaMcpServer.Services.Sharing.SharingSettings.ResetForTests();
            }
        }

        [Fact]
        public void AMonitorOpenedForAnInstallRunsItsDueUpdateCheck()
        {
            // The install folder a copy is opened for, "current" as the setup makes it (here a link to this build).
            string home = Path.Combine(_root, "home"), install = Path.Combine(_root, "current");
            // A symbolic link stands in for the install folder; the trailing slash is trimmed so
            // the link names the build folder itself.
            Process.Start("ln", "-s \"" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "\" \"" + install + "\"").WaitForExit();
            File.WriteAllText(Path.Combine(_root, "releases.json"), "{ \"releases\": [ { \"version\": \"9.0.0\", \"releaseDate\": \"2026-01-01\" } ] }");
            // The child process checks the terms in its own home, so an accepted record is copied
            // there.
            TermsAcceptance.Accept(TermsAcceptance.Load(out _), "test");
            Directory.CreateDirectory(home);
            File.Copy(TermsAcceptance.RecordFile, Path.Combine(home, Path.GetFileName(TermsAcceptance.RecordFile)));

            // Under Mono the executable runs through the mono command.
            bool mono = Type.GetType("Mono.Runtime") != null;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MibeTia.exe");
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--monitor \"--install-dir=" + install + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["OBDEDOR_HOME"] = home;
            // The update check reads the releases file through a file URI.
            start.EnvironmentVariables["OBDEDOR_UPDATE_URL"] = new Uri(Path.Combine(_root, "releases.json")).AbsoluteUri;
            // A licence file named in the environment keeps the licence window away (it stays refused).
            start.EnvironmentVariables["TEKLA_MCP_LICENCE_FILE"] = Path.Combine(_root, "none.json");
            using (Process monitor = Process.Start(start))
            {
                string state = Path.Combine(home, "update-state.json");
                var clock = Stopwatch.StartNew();
                while (!File.Exists(state) && clock.Elapsed < TimeSpan.FromSeconds(60)) System.Threading.Thread.Sleep(250);
                // The monitor does not exit on its own, so it is killed once the state file
                // appears or the wait ends.
                monitor.Kill();
                Assert.True(File.Exists(state), "no update check ran");
                // The state records the version found in the releases file.
                Assert.Contains("9.0.0", File.ReadAllText(state));
            }
        }
    }
}

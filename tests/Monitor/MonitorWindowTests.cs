using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Config;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ClientRegistration;
using Xunit;

namespace TeklaMcpServer.Tests.Monitor
{
    /// <summary>The monitor's windows, built, shown and used under Xvfb through their own code.</summary>
    [Collection("process environment")]
    public sealed class MonitorWindowTests : IDisposable
    {
        private static readonly string[] Variables = { RegistrationContext.TestProfileVariable, "OBDEDOR_TEST_CLIENT_PROFILE", "TEKLA_MCP_HOME", "OBDEDOR_HOME" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "monitor-" + Guid.NewGuid().ToString("N"));
        private readonly byte[] _termsRecord = File.Exists(TermsAcceptance.RecordFile) ? File.ReadAllBytes(TermsAcceptance.RecordFile) : null;

        public MonitorWindowTests()
        {
            Directory.CreateDirectory(_root);
            foreach (string name in Variables)
            {
                _saved[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        public void Dispose()
        {
            foreach (string name in Variables) Environment.SetEnvironmentVariable(name, _saved[name]);
            if (_termsRecord != null) File.WriteAllBytes(TermsAcceptance.RecordFile, _termsRecord);
            else File.Delete(TermsAcceptance.RecordFile);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        [Fact]
        public void TheTermsWindowRecordsTheAcceptanceOnlyOnceTheBoxIsTicked()
        {
            TermsAcceptance.Terms terms = TermsAcceptance.Load(out string problem);
            Assert.True(terms != null, problem);
            File.Delete(TermsAcceptance.RecordFile);

            using (var window = new TermsWindow(terms, "test"))
            {
                window.Show();
                Button agree = All(window).OfType<Button>().Single(b => b.Text == "I agree");
                Assert.False(agree.Enabled);

                All(window).OfType<CheckBox>().Single().Checked = true;
                agree.PerformClick();

                Assert.True(window.Accepted);
                Assert.Equal(DialogResult.OK, window.DialogResult);
                window.Close();
            }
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
            Environment.SetEnvironmentVariable(RegistrationContext.TestProfileVariable, profile);

            using (var window = new ConnectAssistantsWindow())
            {
                window.Show();
                var clock = Stopwatch.StartNew();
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
            using (var dialog = new MemoryNoteDialog("Edit note", "user memory", "handoff", "Bolts M20 8.8", "bolts", true, (kind, text, tags) =>
            {
                if (storeFails) throw new IOException("the memory file is locked");
                saved.Add(kind + "|" + text + "|" + tags);
                return null;
            }))
            {
                dialog.Show();
                Assert.Equal("the memory file is locked", dialog.TryApply());
                Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
                Assert.Empty(saved);

                storeFails = false;
                dialog.TextBox.Text = "Bolts M24 10.9";
                dialog.TryApply();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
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
                Assert.Equal(new[] { "Activity", "Tekla instances", "Memory", "Saved connections", "Projects", "Change history", "Shared" },
                    All(form).OfType<TabControl>().First().TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal(new[] { "Settings", "Memory", "Help" }, form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                // The status line is tall enough for its 28 px chips.
                Assert.True(All(form).OfType<StatusLine>().Single().Height >= MonitorTheme.S(28));

                // The instance list is read off the window's thread and shown when it arrives.
                ToolStripItem count = All(form).OfType<TeklaInstancesPanel>().Single().Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripLabel>().Last();
                var clock = Stopwatch.StartNew();
                do Application.DoEvents(); while (!(count.Text ?? "").Contains("running") && clock.Elapsed < TimeSpan.FromSeconds(20));
                Assert.Contains("0 running, 0 a server can bind to", count.Text);
                form.Close();
            }
        }
    }
}

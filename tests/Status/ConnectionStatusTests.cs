using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Licensing;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Status
{
    /// <summary>
    /// obdedor_get_connection_status and obdedor_bind_instance on a computer where no Tekla Structures runs,
    /// with the host stand-in's model folder unset (not connected) and no licence.
    /// </summary>
    [Collection("process environment")]
    public sealed class ConnectionStatusTests : IDisposable
    {
        /// <summary>
        /// Every variable that can supply a model, a licence or fake instances is cleared for each
        /// test and put back afterwards.
        /// </summary>
        private static readonly string[] Variables = { "OBDEDOR_STANDIN_MODEL", Licence.FileVariable, "OBDEDOR_LICENCE_FILE", LicenceService.ServerVariable, "OBDEDOR_LICENCE_SERVER", TeklaInstances.TestVariable };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConnectionStatusTests()
        {
            foreach (string name in Variables)
            {
                _saved[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, null);
            }
            // The licence file lies in a folder that is never created, so no licence can be found.
            // Refresh makes the new path take effect.
            Environment.SetEnvironmentVariable(Licence.FileVariable, Path.Combine(Path.GetTempPath(), "status-" + Guid.NewGuid().ToString("N"), "licence.json"));
            Licence.Refresh();
        }

        public void Dispose()
        {
            foreach (string name in Variables) Environment.SetEnvironmentVariable(name, _saved[name]);
            // After restoring, the licence is read again so later tests do not see this test's
            // missing licence.
            Licence.Refresh();
        }

        private static ConnectionTools Tools()
        {
            // The model service and the user questions share one gate.
            var gate = new TeklaGate();
            return new ConnectionTools(new TeklaModelService(NullLogger<TeklaModelService>.Instance, gate),
                new UserQuestions(gate, new ClientFeatures(false, null), NullLogger<UserQuestions>.Instance), NullLogger<ConnectionTools>.Instance);
        }

        [Fact]
        public void NotConnectedTheStatusSaysWhyAndTheLicenceSummaryRefuses()
        {
            ConnectionStatusDto status = Tools().GetConnectionStatus();

            Assert.False(status.Connected);
            Assert.StartsWith("Not connected to Tekla Structures: Tekla Structures is not running on this machine", status.Message);
            // No instance ran when the server chose one, so it stands unbound, waiting for a Tekla to start.
            Assert.Equal(UnboundStart.VerdictKind, status.Verdict);
            Assert.Equal("waiting", status.Unbound.Action);
            Assert.Equal(UnboundStart.WaitingMessage, status.Unbound.Message);
            Assert.Null(status.Model);
            Assert.Empty(status.Instances);
            Assert.Equal("unknown", status.Edition.Name);
            Assert.False(status.Licence.Valid);
            // The status passes on the licence's own reason unchanged.
            Assert.Equal(Licence.Current.Reason, status.Licence.Reason);
            Assert.Null(status.Licence.Kind);
        }

        [Fact]
        public void ConnectedTheStatusCarriesTheOpenModelAndCommitRefusesTwoDifferentMessages()
        {
            string folder = Path.Combine(Path.GetTempPath(), "status-model-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", folder);
            ConnectionTools tools = Tools();

            ConnectionStatusDto status = tools.GetConnectionStatus();

            Assert.True(status.Connected);
            Assert.Equal(Path.GetFileName(folder), status.Model.ModelName);
            Assert.StartsWith("Connected to Tekla Structures, model " + Path.GetFileName(folder), status.Message);
            // "Fix" and "fix" differ only in case, and that already counts as two different
            // messages.
            var differ = Assert.Throws<McpException>(() => tools.CommitChanges("Fix", "fix"));
            Assert.Contains("differ", differ.Message);
            // A blank message commits with no message rather than throwing.
            Assert.Null(tools.CommitChanges(" ", null).CommitMessage);
        }

        [Fact]
        public void BindRefusesTwoSelectorsAndAnInstanceThatDoesNotRun()
        {
            // The last two arguments differ from the later call. Here they must not turn pid and
            // model into a single selector.
            var two = Assert.Throws<ArgumentException>(() => ConnectionTools.Bind(7, "A", null, null, false, true));
            Assert.StartsWith("Give exactly one of pid, model, path or session", two.Message);
            // Blank values are not given: pid alone is one selector, and no pid 7 runs here.
            var none = Assert.Throws<ArgumentException>(() => ConnectionTools.Bind(7, " ", null, null, true, false));
            Assert.EndsWith("Nothing was changed.", none.Message);
            Assert.DoesNotContain("Give exactly one", none.Message);
        }

        /// <summary>The start's binding (Main's own step), on the host stand-in's assemblies beside the tests; the guard chooses afresh.</summary>
        private static void Start()
        {
            // Clearing the guard's cached choice and snapshot by reflection makes Bind choose
            // again. These names must match the private static fields.
            foreach (string field in new[] { "_choice", "_snapshot" }) typeof(InstanceGuard).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            InstanceGuard.NoteModel(null, null);
            Program.Bind(Array.Empty<string>(), new Program.cc(), new TeklaMcpServerConfig(), TeklaInstallLocator.Resolve(AppDomain.CurrentDomain.BaseDirectory, null));
        }

        [Fact]
        public void TheStartBindsTheInstanceThatRunsAndAHostCallIsRefusedOnceItHasClosed()
        {
            Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "status-model-" + Guid.NewGuid().ToString("N"))).FullName);
            // This is a fake instance list in JSON. Its session and version make up the channel
            // that the binding reports.
            Environment.SetEnvironmentVariable(TeklaInstances.TestVariable,
                "[{\"pid\":4242,\"processStartUtc\":\"2026-12-13T10:00:00Z\",\"channelSession\":\"Console\",\"channelVersion\":\"2026.0.0.0\",\"modelName\":\"House\"}]");
            Func<bool> allowed = LooseningTestHooks.Allowed;
            // The hook is forced to allow for this test, and its former value is put back in
            // finally.
            LooseningTestHooks.Allowed = () => true;
            try
            {
                Start();
                ConnectionTools tools = Tools();
                ConnectionStatusDto status = tools.GetConnectionStatus();
                Assert.Equal(4242, status.Bound.Pid);
                // The channel is built from the session and the version of the fake instance.
                Assert.Equal("Tekla.Structures-TeklaStructures-Console:2026.0.0.0", status.Bound.Channel);
                Assert.True(Assert.Single(status.Instances).Bound);
                Assert.StartsWith("Already bound to pid 4242", ConnectionTools.Bind(4242, null, null, null, true, false).Message);
                // The installed base assembly is the channel's build, so it is loaded as it is, and a load failure names that.
                Assert.StartsWith("loaded the installed Tekla.Structures.dll unmodified (FileVersion=2026.0.0.0 from the discovered channel", TeklaRuntimeDiagnostics.BaseAssemblyPatch);
                Assert.Contains("Base assembly patch at startup: " + TeklaRuntimeDiagnostics.BaseAssemblyPatch + ". Original error",
                    TeklaRuntimeDiagnostics.Describe(new FileNotFoundException("Could not load file or assembly 'Tekla.Structures.Model'")));

                Environment.SetEnvironmentVariable(TeklaInstances.TestVariable, "[]");
                // A snapshot with zero age reads the emptied list now, so the bound pid counts as
                // closed.
                InstanceGuard.Snapshot(TimeSpan.Zero);
                var closed = Assert.Throws<McpException>(() => tools.GetModelInfo());
                Assert.Contains("The Tekla Structures instance this server was bound to (pid 4242", closed.Message);
            }
            finally
            {
                LooseningTestHooks.Allowed = allowed;
                Environment.SetEnvironmentVariable(TeklaInstances.TestVariable, null);
                // Binding again with no instances leaves later tests an unbound start, as the
                // asserts after this block rely on.
                Start();
            }
            // With no instance at its start the server stands unbound, and the stand-in still serves host calls.
            Assert.Null(TeklaVersionBinding.Bound.HostPid);
            Assert.True(InstanceGuard.CurrentUnboundRestart().StartedUnbound);
            Assert.NotNull(Tools().GetModelInfo());
        }

        [Fact]
        public void AVersionMismatchNeedsABindableInstanceOfAnotherBuildAndAReadableSnapshot()
        {
            var bound = new BoundTekla("Tekla.Structures-1:2026.0.100", "2026.0.100", null, null, null);
            var other = new TeklaInstance { Pid = 42, Supported = true, ChannelSession = "Console-42", ChannelVersion = "2026.0.200" };
            var same = new TeklaInstance { Pid = 43, Supported = true, ChannelSession = "Console-43", ChannelVersion = "2026.0.100" };

            // Other has a different build from bound and can be bound, so this is a mismatch while
            // the snapshot is readable.
            Assert.True(InstanceGuard.VersionMismatch(bound, new[] { other }, false));
            Assert.Contains("pid 42", VersionBindingMessage.Tool(bound, new[] { other }, false));
            // With the third argument true, the same instances no longer count as a mismatch.
            Assert.False(InstanceGuard.VersionMismatch(bound, new[] { other }, true));
            // Once an instance of the bound build also runs, there is no mismatch, and the tool
            // message is null.
            Assert.False(InstanceGuard.VersionMismatch(bound, new[] { other, same }, false));
            Assert.Null(VersionBindingMessage.Tool(bound, new[] { same }, false));
        }
    }
}

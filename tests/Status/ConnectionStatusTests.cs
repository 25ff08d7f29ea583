using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol;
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
        private static readonly string[] Variables = { "OBDEDOR_STANDIN_MODEL", Licence.FileVariable, "OBDEDOR_LICENCE_FILE", LicenceService.ServerVariable, "OBDEDOR_LICENCE_SERVER" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConnectionStatusTests()
        {
            foreach (string name in Variables)
            {
                _saved[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, null);
            }
            Environment.SetEnvironmentVariable(Licence.FileVariable, Path.Combine(Path.GetTempPath(), "status-" + Guid.NewGuid().ToString("N"), "licence.json"));
            Licence.Refresh();
        }

        public void Dispose()
        {
            foreach (string name in Variables) Environment.SetEnvironmentVariable(name, _saved[name]);
            Licence.Refresh();
        }

        private static ConnectionTools Tools()
        {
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
            var differ = Assert.Throws<McpException>(() => tools.CommitChanges("Fix", "fix"));
            Assert.Contains("differ", differ.Message);
            Assert.Null(tools.CommitChanges(" ", null).CommitMessage);
        }

        [Fact]
        public void BindRefusesTwoSelectorsAndAnInstanceThatDoesNotRun()
        {
            var two = Assert.Throws<ArgumentException>(() => ConnectionTools.Bind(7, "A", null, null, false, true));
            Assert.StartsWith("Give exactly one of pid, model, path or session", two.Message);
            // Blank values are not given: pid alone is one selector, and no pid 7 runs here.
            var none = Assert.Throws<ArgumentException>(() => ConnectionTools.Bind(7, " ", null, null, true, false));
            Assert.EndsWith("Nothing was changed.", none.Message);
            Assert.DoesNotContain("Give exactly one", none.Message);
        }

        [Fact]
        public void AVersionMismatchNeedsABindableInstanceOfAnotherBuildAndAReadableSnapshot()
        {
            var bound = new BoundTekla("Tekla.Structures-1:2026.0.100", "2026.0.100", null, null, null);
            var other = new TeklaInstance { Pid = 42, Supported = true, ChannelSession = "Console-42", ChannelVersion = "2026.0.200" };
            var same = new TeklaInstance { Pid = 43, Supported = true, ChannelSession = "Console-43", ChannelVersion = "2026.0.100" };

            Assert.True(InstanceGuard.VersionMismatch(bound, new[] { other }, false));
            Assert.Contains("pid 42", VersionBindingMessage.Tool(bound, new[] { other }, false));
            Assert.False(InstanceGuard.VersionMismatch(bound, new[] { other }, true));
            Assert.False(InstanceGuard.VersionMismatch(bound, new[] { other, same }, false));
            Assert.Null(VersionBindingMessage.Tool(bound, new[] { same }, false));
        }
    }
}

using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesAC
{
    /// <summary>
    /// What the call filters learn from the connected client: a real MCP client and server over
    /// pipes, observed from inside a tool call, where the filters observe context.Server.
    /// </summary>
    public sealed class ClientFeaturesTests
    {
        /// <summary>
        /// Runs a real client and server over pipes, calls one tool that observes the server twice,
        /// and returns the features for the test to inspect.
        /// </summary>
        private static async Task<ClientFeatures> ObserveDuringACall(ElicitationCapability elicitation)
        {
            // Anonymous pipes carry one direction each, so each way needs its own pair: toServer
            // carries client to server, toClient carries server to client.
            using var toServer = new AnonymousPipeServerStream(PipeDirection.Out);
            using var serverIn = new AnonymousPipeClientStream(PipeDirection.In, toServer.ClientSafePipeHandle);
            using var toClient = new AnonymousPipeServerStream(PipeDirection.Out);
            using var clientIn = new AnonymousPipeClientStream(PipeDirection.In, toClient.ClientSafePipeHandle);
            // After 30 seconds a hung handshake or call fails the test and the run goes on.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var features = new ClientFeatures(true, null);
            bool? first = null, second = null;
            var tool = McpServerTool.Create((McpServer server) =>
            {
                // Observe returns true only the first time it sees this server. The second call on
                // the same server returns false, as asserted below.
                first = features.Observe(server);
                second = features.Observe(server);
                return "observed";
            }, new McpServerToolCreateOptions { Name = "observe" });
            var host = McpServer.Create(new StreamServerTransport(serverIn, toClient, "test"), new McpServerOptions
            {
                ServerInfo = new Implementation { Name = "MibeTia", Version = "1" },
                ToolCollection = new McpServerPrimitiveCollection<McpServerTool> { tool }
            });
            var running = host.RunAsync(cts.Token);
            var client = await McpClient.CreateAsync(new StreamClientTransport(toServer, clientIn), new McpClientOptions
            {
                ClientInfo = new Implementation { Name = "Claude Code", Version = "2.1" },
                Capabilities = new ClientCapabilities { Elicitation = elicitation },
                Handlers = new McpClientHandlers { ElicitationHandler = (request, token) => new ValueTask<ElicitResult>(new ElicitResult { Action = "decline" }) }
            }, cancellationToken: cts.Token);

            await client.CallToolAsync("observe", cancellationToken: cts.Token);
            Assert.True(first);
            Assert.False(second);
            // The server loop is cancelled before the pipes close.
            cts.Cancel();
            // Closing both pipes ends the two readers at once.
            toServer.Dispose();
            toClient.Dispose();
            await client.DisposeAsync();
            return features;
        }

        [Fact]
        public async Task AClientThatDeclaresFormElicitationIsAskedThroughIt()
        {
            var features = await ObserveDuringACall(new ElicitationCapability { Form = new FormElicitationCapability() });
            Assert.Equal("Claude Code", features.Current.ClientName);
            Assert.True(features.CanElicit);
            // No sampling capability is declared, so CanSample stays false.
            Assert.False(features.CanSample);
        }

        [Fact]
        public async Task AUrlOnlyElicitationIsLeftUnused()
        {
            // A client that offers only URL elicitation is recorded as eliciting, but CanElicit
            // stays false because it declares no form elicitation.
            var features = await ObserveDuringACall(new ElicitationCapability { Url = new UrlElicitationCapability() });
            Assert.True(features.Current.Elicitation);
            Assert.False(features.CanElicit);
        }
    }
}

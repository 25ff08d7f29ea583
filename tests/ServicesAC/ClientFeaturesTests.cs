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
    /// <summary>What the call filters learn from the connected client, read from a real MCP handshake over pipes.</summary>
    public sealed class ClientFeaturesTests
    {
        private static async Task<ClientFeatures> ObserveAfterHandshake(ElicitationCapability elicitation)
        {
            using var toServer = new AnonymousPipeServerStream(PipeDirection.Out);
            using var serverIn = new AnonymousPipeClientStream(PipeDirection.In, toServer.ClientSafePipeHandle);
            using var toClient = new AnonymousPipeServerStream(PipeDirection.Out);
            using var clientIn = new AnonymousPipeClientStream(PipeDirection.In, toClient.ClientSafePipeHandle);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var server = McpServer.Create(new StreamServerTransport(serverIn, toClient, "test"),
                new McpServerOptions { ServerInfo = new Implementation { Name = "MibeTia", Version = "1" } });
            var running = server.RunAsync(cts.Token);
            var client = await McpClient.CreateAsync(new StreamClientTransport(toServer, clientIn), new McpClientOptions
            {
                ClientInfo = new Implementation { Name = "Claude Code", Version = "2.1" },
                Capabilities = new ClientCapabilities { Elicitation = elicitation },
                Handlers = new McpClientHandlers { ElicitationHandler = (request, token) => new ValueTask<ElicitResult>(new ElicitResult { Action = "decline" }) }
            }, cancellationToken: cts.Token);

            var features = new ClientFeatures(true, null);
            Assert.True(features.Observe(server));
            Assert.False(features.Observe(server));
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
            var features = await ObserveAfterHandshake(new ElicitationCapability { Form = new FormElicitationCapability() });
            Assert.Equal("Claude Code", features.Current.ClientName);
            Assert.True(features.CanElicit);
            Assert.False(features.CanSample);
        }

        [Fact]
        public async Task AUrlOnlyElicitationIsLeftUnused()
        {
            var features = await ObserveAfterHandshake(new ElicitationCapability { Url = new UrlElicitationCapability() });
            Assert.True(features.Current.Elicitation);
            Assert.False(features.CanElicit);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace TeklaMcpServer.Tests.Start
{
    /// <summary>The program as its clients start it: MibeTia.exe over stdio, with its own home and stand-in model.</summary>
    [Collection("process environment")]
    public sealed class StartTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));

        public StartTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private StdioClientTransport Transport()
        {
            // The runner may shadow-copy the assemblies: the exe with its config stands in the test folder.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MibeTia.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            return new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = "MibeTia",
                Command = mono ? "mono" : exe,
                Arguments = mono ? new[] { exe } : Array.Empty<string>(),
                EnvironmentVariables = new Dictionary<string, string?>
                {
                    // The host stand-in's assemblies lie beside the tests, where the server's resolver finds them.
                    ["TEKLA_MCP_TEKLA_BIN_PATH"] = Path.GetDirectoryName(exe),
                    ["TEKLA_MCP_HOME"] = Path.Combine(_dir, "home"),
                    ["OBDEDOR_STANDIN_MODEL"] = Path.Combine(_dir, "model"),
                    ["TEKLA_MCP_TERMS_WINDOW"] = "off",
                    ["TEKLA_MCP_LICENCE_WINDOW"] = "off",
                },
            });
        }

        [Fact]
        public async Task TheServerListsItsToolsAndRefusesThemBehindTheTermsAndLicence()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await using var client = await McpClient.CreateAsync(Transport(), cancellationToken: cts.Token);

            var tools = await client.ListToolsAsync(cancellationToken: cts.Token);
            Assert.Contains(tools, t => t.Name == "obdedor_get_model_info");

            // An open tool answers from its own code before the terms are accepted.
            CallToolResult groups = await client.CallToolAsync("obdedor_tool_groups", cancellationToken: cts.Token);
            Assert.NotEqual(true, groups.IsError);
            Assert.Contains("drawings", ((TextContentBlock)groups.Content[0]).Text);

            CallToolResult refused = await client.CallToolAsync("obdedor_get_model_info", cancellationToken: cts.Token);
            Assert.True(refused.IsError);
            Assert.Contains("terms", ((TextContentBlock)refused.Content[0]).Text, StringComparison.OrdinalIgnoreCase);
            // The hint names this exe, not the runtime that runs it.
            Assert.Contains(ProgramNames.ExeFileName + "\" --accept-terms", ((TextContentBlock)refused.Content[0]).Text);
        }
    }
}

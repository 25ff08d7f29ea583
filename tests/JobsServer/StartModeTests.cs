using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsServer
{
    /// <summary>
    /// The modes of MibeTia.exe as its users start them, on a model made in the host stand-in through the tools, and
    /// the resources and prompts that the server answers over stdio.
    /// </summary>
    [Collection("process environment")]
    public sealed class StartModeTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        private static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MibeTia.exe");

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Each child gets its home under the model folder, so config and knowledge files stay per
        /// test. The terms and licence windows are off so no dialog blocks a run without a user.
        /// </summary>
        private static Dictionary<string, string?> Environment(string model) => new Dictionary<string, string?>
        {
            ["TEKLA_MCP_TEKLA_BIN_PATH"] = Path.GetDirectoryName(Exe),
            ["TEKLA_MCP_HOME"] = Path.Combine(model, "home"),
            ["OBDEDOR_STANDIN_MODEL"] = model,
            ["TEKLA_MCP_TERMS_WINDOW"] = "off",
            ["TEKLA_MCP_LICENCE_WINDOW"] = "off",
            ["MONO_IOMAP"] = "all",
        };

        private (int Code, string Output) Run(params string[] args) => RunIn(_host.Folder, args);

        /// <summary>Runs the exe with one mode's arguments on a model folder: its exit code and what it wrote to stdout and stderr.</summary>
        internal static (int Code, string Output) RunIn(string model, params string[] args)
        {
            // Under Mono the exe is started through the mono launcher, with its path as the first
            // argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : Exe, string.Join(" ", (mono ? new[] { Exe } : Array.Empty<string>()).Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            foreach (var pair in Environment(model)) start.EnvironmentVariables[pair.Key] = pair.Value;
            using var process = Process.Start(start)!;
            // Input is closed so a mode that reads stdin sees its end instead of waiting.
            process.StandardInput.Close();
            // Stderr is read asynchronously while stdout is read to the end. Reading both in turn
            // can hang once the other pipe's buffer fills.
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            // Two minutes at most. A mode still running after that fails the test.
            Assert.True(process.WaitForExit(120000), "the mode did not end");
            // Stdout comes first, then stderr, in one string.
            return (process.ExitCode, output + error.Result);
        }

        /// <summary>
        /// Committed, since each mode is a separate process that opens the model folder.
        /// </summary>
        private string Beam()
        {
            var created = _host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2", Name: "RAFTER"),
            });
            Assert.True(created.Parts[0].Success, created.Parts[0].Message);
            Assert.True(_host.Tool<ConnectionTools>().CommitChanges("beam for the modes").Committed);
            return created.Parts[0].Guid;
        }

        [Fact]
        public void LearnModesCheckTheirOptionsAndWriteTheirRefusalBehindTheTerms()
        {
            string result = Path.Combine(_host.Folder, "design.json");
            var run = Run("--learn-design", "--out=" + result);
            // Exit code 2 is a refusal or a bad option. The refusal is still written to --out.
            Assert.Equal(2, run.Code);
            string written = File.ReadAllText(result);
            Assert.Contains("\"refused\": true", written);
            Assert.Contains("learn.enabled", written);

            Assert.Equal(2, Run("--learn-design", "--out=" + result, "--colour=red").Code);
            Assert.Contains("Unknown option(s) --colour", File.ReadAllText(result));
            // A relative --out is refused before anything is written. The error goes to the
            // output.
            var relative = Run("--learn-drawings", "--out=drawings.json");
            Assert.Equal(2, relative.Code);
            Assert.Contains("LEARN-ERROR --out must be an absolute path", relative.Output);
        }

        [Fact]
        public void SemanticProbesLoadTheEmbeddingModelAndReadTheAttributeCatalog()
        {
            var semantic = Run("--probe-semantic");
            Assert.Contains("RESULT: PASS", semantic.Output);
            Assert.Equal(0, semantic.Code);
            // The start records the host's bin folder, where the catalogue finds the host's definition and label files.
            string attributes = Run("--probe-attributes").Output;
            Assert.Contains("OK      WEIGHT_NET       DOUBLE     WEIGHT kg", attributes);
            Assert.Contains("Files read   : 2", attributes);
            Assert.Contains("Label file   : " + Path.Combine(Path.GetDirectoryName(Exe), "attributes", "labels.txt"), attributes);
        }

        [Fact]
        public void ProbesReadTheModelAndTheWorkPlaneIsSetAndPrinted()
        {
            string beam = Beam();
            var solid = Run("--probe-solid=" + beam);
            Assert.True(solid.Code == 0, solid.Output);
            Assert.True(solid.Output.Contains("Beam HEA300"), solid.Output);

            var plane = Run("--set-work-plane=rotated");
            Assert.Equal(0, plane.Code);
            Assert.Contains("0.866025 -0.5 0 1000", plane.Output);
            // A work-plane name the mode does not know gives exit code 2.
            Assert.Equal(2, Run("--set-work-plane=sideways").Code);
        }

        [Fact]
        public void TheClashProbeChecksTheGivenPartsAgainstEachOther()
        {
            // A 4000 mm column at the origin and a beam at 2000 mm from x -2000 to 2000 pass
            // through each other: one clash.
            var created = _host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("column", new[] { new PartPointDto(0, 0, 0) }, "HEB300", "S355J2", Height: 4000),
                new PartItemDto("beam", new[] { new PartPointDto(-2000, 0, 2000), new PartPointDto(2000, 0, 2000) }, "HEA200", "S355J2"),
            });
            Assert.True(_host.Tool<ConnectionTools>().CommitChanges("a beam through a column").Committed);
            var clash = Run("--probe-clash-check=" + created.Parts[0].Guid + "," + created.Parts[1].Guid);
            Assert.True(clash.Code == 0, clash.Output);
            Assert.Contains("\"countsByType\":[{\"type\":\"CLASH\",\"count\":1}]", clash.Output);
            // A single part leaves nothing to check it against, so the mode refuses with code 2.
            Assert.Equal(2, Run("--probe-clash-check=" + created.Parts[0].Guid).Code);
        }

        [Fact]
        public void TheDrawingImageProbePrintsAModelDrawing()
        {
            Assert.True(_host.Tool<DrawingManagementTools>().CreateDrawing("part", partGuid: Beam()).Success);
            var image = Run("--probe-drawing-image");
            Assert.Equal(0, image.Code);
            Assert.Contains("Drawings in the model: 1", image.Output);
            Assert.Contains("-crop-view1.png", image.Output);
        }

        [Fact]
        public void HandOffModesRefuseAStartWithoutTheServer()
        {
            // --run-script is the server's internal hand-off mode. Started on its own it exits
            // with 5.
            var script = Run("--run-script=" + Path.Combine(_host.Folder, "request.json"));
            Assert.Equal(5, script.Code);
            Assert.Contains("internal mode", script.Output);
            var child = Run("--probe-instance=\"1:2026.0.0.0\"");
            Assert.Equal(0, child.Code);
            Assert.Contains("\"connected\":true", child.Output);
            // An instance argument that names none gives code 2 and repeats the argument in its
            // message.
            var unnamed = Run("--probe-instance=abc");
            Assert.Equal(2, unnamed.Code);
            Assert.Contains("--probe-instance=abc names none", unnamed.Output);
        }

        /// <summary>
        /// Starts the exe as a stdio MCP server. switchedOn names one extra variable that is set to
        /// "true".
        /// </summary>
        private Task<McpClient> Client(CancellationToken token, string? switchedOn = null)
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            var variables = Environment(_host.Folder);
            if (switchedOn != null) variables[switchedOn] = "true";
            return McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = "MibeTia",
                Command = mono ? "mono" : Exe,
                Arguments = mono ? new[] { Exe } : Array.Empty<string>(),
                EnvironmentVariables = variables,
            }), cancellationToken: token);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DynamicToolGroupsAreLoadedOnRequest(bool byVariable)
        {
            Directory.CreateDirectory(Path.Combine(_host.Folder, "home"));
            // Dynamic mode is switched on by the config file or by the variable, one per case.
            if (!byVariable) File.WriteAllText(Path.Combine(_host.Folder, "home", "config.json"), "{\"tools\": {\"dynamic\": true}}");
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await using var client = await Client(cts.Token, byVariable ? ToolGroups.DynamicVariable : null);

            var before = await client.ListToolsAsync(cancellationToken: cts.Token);
            // In dynamic mode only the dispatcher tools are listed until a group is enabled.
            Assert.Contains(before, t => t.Name == "obdedor_call_tool");
            Assert.DoesNotContain(before, t => t.Name == "obdedor_design_profile");
            var enabled = await client.CallToolAsync("obdedor_tool_groups", new Dictionary<string, object?> { ["action"] = "enable", ["groups"] = new[] { "learn" } }, cancellationToken: cts.Token);
            // The connection group is enabled from the start, and learn is added to it.
            Assert.Contains("\"enabledGroups\":[\"connection\",\"learn\"]", ((TextContentBlock)enabled.Content[0]).Text);
            var after = await client.ListToolsAsync(cancellationToken: cts.Token);
            Assert.Contains(after, t => t.Name == "obdedor_design_profile");
        }

        [Fact]
        public async Task ResourcesAndPromptsAreServedOverStdio()
        {
            string knowledge = Path.Combine(_host.Folder, "home", "knowledge");
            Directory.CreateDirectory(Path.Combine(knowledge, "prompts"));
            // The front matter gives the title and description. The resource URI is taken from the
            // file name.
            File.WriteAllText(Path.Combine(knowledge, "bolts.md"), "---\ntitle: Bolt spacing\ndescription: Minimum spacing\n---\nKeep 3d between bolts.\n");
            // A prompt with one required argument, filled in where {{beam}} stands.
            File.WriteAllText(Path.Combine(knowledge, "prompts", "check-beam.md"),
                "---\nname: check-beam\ndescription: Check one beam\narguments:\n  - name: beam\n    required: true\n---\nCheck the beam {{beam}}.\n");

            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await using var client = await Client(cts.Token);

            var resources = await client.ListResourcesAsync(cancellationToken: cts.Token);
            Assert.Contains(resources, r => r.Uri == "tekla://knowledge/bolts");
            var topic = await client.ReadResourceAsync("tekla://knowledge/bolts", cancellationToken: cts.Token);
            Assert.Contains("Keep 3d", ((TextResourceContents)topic.Contents[0]).Text);
            var rules = await client.ReadResourceAsync("tekla://rules/current", cancellationToken: cts.Token);
            // With no rules.md, the rules resource answers with a note instead of failing.
            Assert.Contains("No rules.md", ((TextResourceContents)rules.Contents[0]).Text);

            var prompts = await client.ListPromptsAsync(cancellationToken: cts.Token);
            Assert.Contains(prompts, p => p.Name == "check-beam");
            var prompt = await client.GetPromptAsync("check-beam", new Dictionary<string, object?> { ["beam"] = "B1" }, cancellationToken: cts.Token);
            Assert.Contains("Check the beam B1.", ((TextContentBlock)prompt.Messages[0].Content).Text);

            var groups = await client.CallToolAsync("obdedor_tool_groups", cancellationToken: cts.Token);
            // Listing groups needs no arguments, and the list includes savedtools.
            Assert.Contains("savedtools", ((TextContentBlock)groups.Content[0]).Text);
        }
    }
}

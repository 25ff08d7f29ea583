using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Task = System.Threading.Tasks.Task;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;
using TeklaMcpServer.Tests.Start;
using Xunit;

namespace TeklaMcpServer.Tests.Library
{
    /// <summary>
    /// The connection library (obdedor_save_connection, obdedor_list_connections, obdedor_apply_connection) through
    /// its tool class, served by a real MCP server over pipes with the builder it names, on the host stand-in's model.
    /// </summary>
    [Collection("process environment")]
    public sealed class ConnectionLibraryToolsTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();


        [Fact]
        public async Task ASavedComponentEntryIsListedEditedAndAppliedToAJoint()
        {
            var service = _host.Service<TeklaModelService>();
            var registry = _host.Service<ToolGroupRegistry>();
            var components = _host.Tool<ComponentTools>();
            var library = _host.Tool<ConnectionLibraryTools>();
            // The server exposes only these tools. Mapping each one to the single enabled group
            // "library" makes them all callable.
            var tools = new McpServerPrimitiveCollection<McpServerTool>
            {
                McpServerTool.Create(typeof(ComponentTools).GetMethod(nameof(ComponentTools.InsertComponent))!, components),
                McpServerTool.Create(typeof(ComponentTools).GetMethod(nameof(ComponentTools.ListComponents))!, components),
                McpServerTool.Create(typeof(ConnectionLibraryTools).GetMethod(nameof(ConnectionLibraryTools.SaveConnection))!, library),
                McpServerTool.Create(typeof(ConnectionLibraryTools).GetMethod(nameof(ConnectionLibraryTools.ListConnections))!, library),
                McpServerTool.Create(typeof(ConnectionLibraryTools).GetMethod(nameof(ConnectionLibraryTools.ApplyConnection))!, library),
            };
            registry.Initialize(tools, tools.ToDictionary(t => t.ProtocolTool.Name, t => "library"), new[] { "library" }, false);

            var (primary, secondary) = service.Execute("insert", model =>
            {
                // The geometry matches the other joint tests: the framing beam stops 75 from the
                // main beam's axis, at its flange edge.
                var main = new Beam(new Point(0, 300000, 3000), new Point(6000, 300000, 3000)) { Profile = { ProfileString = "IPE300" } };
                var framing = new Beam(new Point(3000, 303000, 3000), new Point(3000, 300075, 3000)) { Profile = { ProfileString = "IPE200" } };
                Assert.True(main.Insert() && framing.Insert());
                return (main.Identifier.GUID.ToString(), framing.Identifier.GUID.ToString());
            });

            await _host.Served(tools, async client =>
            {
                // A random suffix keeps the entry name from meeting one saved by another test.
                string name = "EP-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                // The saved arguments hold only the component's name and number. The profiles tie
                // the entry to IPE300 -> IPE200 joints.
                var saved = await client.CallToolAsync("obdedor_save_connection", new Dictionary<string, object?>
                {
                    ["name"] = name, ["tool"] = "obdedor_insert_component",
                    ["arguments"] = JsonDocument.Parse("{\"name\": \"End plate\", \"number\": 144}").RootElement,
                    ["primaryProfile"] = "IPE300", ["secondaryProfile"] = "IPE200",
                });
                Assert.NotEqual(true, saved.IsError);

                // The query names only the secondary profile, so the entry has to be found by that
                // profile.
                var listed = await client.CallToolAsync("obdedor_list_connections", new Dictionary<string, object?> { ["query"] = "IPE200" });
                Assert.Contains(name, string.Join(" ", listed.Content.OfType<TextContentBlock>().Select(c => c.Text)));

                // An edit of the saved entry (obdedor_edit_connection) is what the next apply reads.
                var edited = _host.Tool<ConnectionEditTools>().EditConnection(name, description: "end plate, edited");
                Assert.Equal("end plate, edited", edited.After!.Description);

                // A real build needs dryRun false and confirm true. Without them the apply stays a
                // dry run, as the next test relies on.
                var applied = await client.CallToolAsync("obdedor_apply_connection", new Dictionary<string, object?>
                {
                    ["name"] = name, ["joints"] = new[] { new Dictionary<string, string> { ["primary"] = primary, ["secondary"] = secondary } },
                    ["dryRun"] = false, ["confirm"] = true,
                });
                string answer = string.Join(" ", applied.Content.OfType<TextContentBlock>().Select(c => c.Text));
                // IsError is a nullable bool, so null counts as success. The answer text serves as
                // the failure message.
                Assert.True(applied.IsError != true, answer);

                var on = service.Execute("list", model => ComponentOperations.ListComponents(model, new List<string> { primary }, null));
                Assert.Equal("End plate", Assert.Single(Assert.Single(on.Objects).Components).Name);

                // Found again among the members, the joint already carries the entry's component: it is skipped, not built twice.
                var again = await client.CallToolAsync("obdedor_apply_connection", new Dictionary<string, object?>
                {
                    ["name"] = name, ["allJoints"] = true, ["guids"] = new[] { primary, secondary },
                });
                // The rerun gives dryRun and confirm no values. It is judged by its JSON: nothing
                // is run and the joint is reported as skipped.
                using var rerun = JsonDocument.Parse(again.Content.OfType<TextContentBlock>().First().Text);
                Assert.Equal(0, rerun.RootElement.GetProperty("run").GetInt32());
                Assert.Equal("alreadyConnected", rerun.RootElement.GetProperty("skippedJoints")[0].GetProperty("reason").GetString());
                return true;
            });
        }

        [Fact]
        public async Task ADryRunOnTheSelectionHandsBackTheMembersItUsedAndARunOnGuidsNone()
        {
            var library = _host.Tool<ConnectionLibraryTools>();
            var components = _host.Tool<ComponentTools>();
            var tools = new McpServerPrimitiveCollection<McpServerTool>
            {
                McpServerTool.Create(typeof(ComponentTools).GetMethod(nameof(ComponentTools.InsertComponent))!, components),
                McpServerTool.Create(typeof(ConnectionLibraryTools).GetMethod(nameof(ConnectionLibraryTools.SaveConnection))!, library),
                McpServerTool.Create(typeof(ConnectionLibraryTools).GetMethod(nameof(ConnectionLibraryTools.ApplyConnection))!, library),
            };
            _host.Service<ToolGroupRegistry>().Initialize(tools, tools.ToDictionary(t => t.ProtocolTool.Name, t => "library"), new[] { "library" }, false);
            var members = _host.Service<TeklaModelService>().Execute("insert", model =>
            {
                var main = new Beam(new Point(0, 0, 3000), new Point(6000, 0, 3000)) { Profile = { ProfileString = "IPE300" } };
                var framing = new Beam(new Point(3000, 3000, 3000), new Point(3000, 75, 3000)) { Profile = { ProfileString = "IPE200" } };
                Assert.True(main.Insert() && framing.Insert());
                return new[] { main, framing };
            });
            // These GUIDs are selected in the model so that an apply without guids falls back to
            // the selection.
            string[] guids = members.Select(m => m.Identifier.GUID.ToString()).ToArray();
            Assert.True(_host.Tool<SelectionTools>().SelectObjects(guids).Selected);

            await _host.Served(tools, async client =>
            {
                await client.CallToolAsync("obdedor_save_connection", new Dictionary<string, object?>
                {
                    ["name"] = "EP-SEL", ["tool"] = "obdedor_insert_component", ["primaryProfile"] = "IPE300", ["secondaryProfile"] = "IPE200",
                    ["arguments"] = JsonDocument.Parse("{\"name\": \"End plate\", \"number\": 144}").RootElement,
                });
                // No dryRun flag is passed, so every call here is a dry run. Passing null for
                // guids makes it read the current selection.
                async Task<JsonElement> DryRun(string[]? on)
                {
                    var answer = await client.CallToolAsync("obdedor_apply_connection", new Dictionary<string, object?> { ["name"] = "EP-SEL", ["allJoints"] = true, ["guids"] = on });
                    return JsonDocument.Parse(answer.Content.OfType<TextContentBlock>().First().Text).RootElement;
                }
                var used = (await DryRun(null)).GetProperty("membersUsed");
                // The comparison is on sequences, so the IDs must come back in insertion order:
                // main, then framing.
                Assert.Equal(members.Select(m => m.Identifier.ID), used.GetProperty("ids").EnumerateArray().Select(i => i.GetInt32()));
                Assert.Contains("pass them as guids in the real call", used.GetProperty("hint").GetString());
                // Once guids are passed there are no members to hand back, so the property is
                // absent.
                Assert.False((await DryRun(guids)).TryGetProperty("membersUsed", out _));
                return true;
            });
        }

        [Fact]
        public async Task ARepeatedConnectionIsOfferedForSavingAndPicturesOffDrawNoSketch()
        {
            // This host has its own settings: sketches are off, and a connection is offered for
            // saving after one repeat.
            using var host = new ToolHost("{\"connections\": {\"pictures\": false, \"repeatSaveAfter\": 1}}");
            var services = host.Service<IServiceProvider>();
            var components = host.Tool<ComponentTools>();
            var library = host.Tool<ConnectionLibraryTools>();
            var insert = McpServerTool.Create(typeof(ComponentTools).GetMethod(nameof(ComponentTools.InsertComponent))!, components);
            var tools = new McpServerPrimitiveCollection<McpServerTool>
            {
                insert, McpServerTool.Create(typeof(ConnectionLibraryTools).GetMethod(nameof(ConnectionLibraryTools.SaveConnection))!, library),
            };
            host.Service<ToolGroupRegistry>().Initialize(tools, tools.ToDictionary(t => t.ProtocolTool.Name, t => "library"), new[] { "library" }, false);
            // The two joints are 6000 apart in Y, each with its framing beam stopping at the main
            // beam's flange edge.
            var joints = host.Service<TeklaModelService>().Execute("insert", model => Enumerable.Range(0, 2).Select(i =>
            {
                var main = new Beam(new Point(0, 6000 * i, 3000), new Point(6000, 6000 * i, 3000)) { Profile = { ProfileString = "IPE300" } };
                var framing = new Beam(new Point(3000, 6000 * i + 3000, 3000), new Point(3000, 6000 * i + 75, 3000)) { Profile = { ProfileString = "IPE200" } };
                Assert.True(main.Insert() && framing.Insert());
                return (main.Identifier.GUID.ToString(), framing.Identifier.GUID.ToString());
            }).ToList());

            await host.Served(tools, async client =>
            {
                string last = null;
                foreach (var (primary, secondary) in joints)
                {
                    // The call filter's repeat offer (RecordCall) around each build, with the start's services.
                    var arguments = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(new Dictionary<string, object>
                    {
                        ["kind"] = "connection", ["name"] = "End plate", ["number"] = 144, ["primaryGuid"] = primary, ["secondaryGuids"] = new[] { secondary },
                    }))!;
                    // A non-null scope means the insert tool is one the repeat offer follows.
                    var scope = ConnectionRepeatOffer.Begin(services, "obdedor_insert_component", arguments);
                    Assert.NotNull(scope);
                    var built = await client.CallToolAsync("obdedor_insert_component", arguments.ToDictionary(p => p.Key, p => (object?)p.Value));
                    // AfterCallAsync may rewrite the result, so the offer is read from what it
                    // returns, not from the raw call.
                    var answered = await ConnectionRepeatOffer.AfterCallAsync(services, scope, "obdedor_insert_component", insert, arguments, built);
                    last = answered.Content.OfType<TextContentBlock>().First().Text;
                }
                // After the second build the count is 2, past repeatSaveAfter 1, so the answer
                // carries the offer.
                Assert.Contains("\"builtInThisModel\":2", last);
                Assert.Contains("\"offer\"", last);

                var saved = await client.CallToolAsync("obdedor_save_connection", new Dictionary<string, object?>
                {
                    ["name"] = "EP-REPEAT", ["tool"] = "obdedor_insert_component",
                    ["arguments"] = JsonDocument.Parse("{\"name\": \"End plate\", \"number\": 144}").RootElement,
                    ["primaryProfile"] = "IPE300", ["secondaryProfile"] = "IPE200",
                });
                // With pictures off, saving must not mention a sketch.
                Assert.DoesNotContain("sketch", saved.Content.OfType<TextContentBlock>().First().Text);
                return true;
            });
        }

        [Fact]
        public async Task AHandMadeJointIsSavedAsThePlanStepsOfItsPlateAndWelds()
        {
            var service = _host.Service<TeklaModelService>();
            var registry = _host.Service<ToolGroupRegistry>();
            var library = _host.Tool<ConnectionLibraryTools>();
            // The plan's steps are checked against the builders' declarations; they are not run here.
            Func<RequestContext<CallToolRequestParams>, object> notRun = _ => throw new InvalidOperationException("not run in this test");
            var tools = new McpServerPrimitiveCollection<McpServerTool>
            {
                McpServerTool.Create(typeof(ModelEditTools).GetMethod(nameof(ModelEditTools.CreateParts))!, notRun),
                McpServerTool.Create(typeof(DetailTools).GetMethod(nameof(DetailTools.CreateWeld))!, notRun),
                McpServerTool.Create(typeof(ConnectionLibraryTools).GetMethod(nameof(ConnectionLibraryTools.SaveConnection))!, library),
            };
            registry.Initialize(tools, tools.ToDictionary(t => t.ProtocolTool.Name, t => "library"), new[] { "library" }, false);
            var (primary, secondary) = service.Execute("insert", model =>
            {
                var main = new Beam(new Point(0, 310000, 3000), new Point(6000, 310000, 3000)) { Profile = { ProfileString = "IPE300" } };
                // The framing beam stops 10 further out than usual, at 310085, to leave room for
                // the 10 thick plate between it and the main beam.
                var framing = new Beam(new Point(3000, 313000, 3000), new Point(3000, 310085, 3000)) { Profile = { ProfileString = "IPE200" } };
                var plate = new Beam(new Point(3000, 310085, 3000), new Point(3000, 310075, 3000)) { Profile = { ProfileString = "PL10*200" } };
                Assert.True(main.Insert() && framing.Insert() && plate.Insert());
                // Two welds tie main to plate and plate to framing. These are what the saved plan
                // has to reproduce as a weld step.
                Assert.True(new Tekla.Structures.Model.Weld { MainObject = main, SecondaryObject = plate, SizeAbove = 6 }.Insert());
                Assert.True(new Tekla.Structures.Model.Weld { MainObject = plate, SecondaryObject = framing, SizeAbove = 5 }.Insert());
                return (main.Identifier.GUID.ToString(), framing.Identifier.GUID.ToString());
            });

            var saved = await _host.Served(tools, client => client.CallToolAsync("obdedor_save_connection", new Dictionary<string, object?>
            {
                ["name"] = "HM-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                ["fromJoint"] = new Dictionary<string, string> { ["primary"] = primary, ["secondary"] = secondary },
            }).AsTask());

            string answer = string.Join(" ", saved.Content.OfType<TextContentBlock>().Select(c => c.Text));
            Assert.True(saved.IsError != true, answer);
            using var json = JsonDocument.Parse(answer);
            // A joint read from the model is saved as a plan, not as a single component insert.
            Assert.Equal("obdedor_run_plan", json.RootElement.GetProperty("connection").GetProperty("tool").GetString());
            // Order matters: the plate must exist before the welds that join it.
            Assert.Equal(new[] { "parts (obdedor_create_parts)", "welds (obdedor_create_weld)" },
                json.RootElement.GetProperty("fromJoint").GetProperty("steps").EnumerateArray().Select(s => s.GetString()).ToArray());
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsServer
{
    /// <summary>
    /// The learn, saved tools, macros, api and outputs tool groups as the program's service collection builds them,
    /// behind the terms and licence check, on a model made in the host stand-in.
    /// </summary>
    [Collection("process environment")]
    public sealed class ServerToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();
        /// <summary>
        /// The variable's value before the test, put back on dispose so later tests in the
        /// collection start from what the process had.
        /// </summary>
        private readonly string? _bin = Environment.GetEnvironmentVariable("TEKLA_MCP_TEKLA_BIN_PATH");

        // The API explorer and the script compiler read the host's assemblies from its bin folder: the stand-in's, beside the tests.
        public ServerToolTests() => Environment.SetEnvironmentVariable("TEKLA_MCP_TEKLA_BIN_PATH", AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// The variable is restored before the host is disposed, so nothing after this test reads
        /// the tests' bin folder from it.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TEKLA_MCP_TEKLA_BIN_PATH", _bin);
            _host.Dispose();
        }

        /// <summary>
        /// Settings passed here fill the constructor parameters of their type, and the host's
        /// services supply the rest. A test can switch a group on this way without writing a config
        /// file.
        /// </summary>
        private T Tool<T>(params object[] settings) => ActivatorUtilities.CreateInstance<T>(_host.Service<IServiceProvider>(), settings);

        private static string Json(object value) => JsonSerializer.Serialize(value);

        /// <summary>
        /// A 6000 mm rafter at 3000 mm on two 3000 mm columns. The guids come back in creation
        /// order, so [0] is always the rafter.
        /// </summary>
        private string[] Frame()
        {
            var created = Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2", Name: "RAFTER"),
                new PartItemDto("column", new[] { new PartPointDto(0, 0, 0) }, "HEB300", "S355J2", Height: 3000, Name: "COLUMN"),
                new PartItemDto("column", new[] { new PartPointDto(6000, 0, 0) }, "HEB300", "S355J2", Height: 3000, Name: "COLUMN"),
            });
            // Each failure reports the part's own message.
            Assert.All(created.Parts, p => Assert.True(p.Success, p.Message));
            return created.Parts.Select(p => p.Guid).ToArray();
        }

        [Fact]
        public void DesignProfileLearnsTheModelAndAnswersFromIt()
        {
            Frame();
            var learn = Tool<DesignLearnTools>(LearnSettings.From(true, 0, 0, Path.Combine(_host.Folder, "config.json")));
            var learned = learn.DesignProfileTool("learn");
            Assert.NotEqual(true, learned.IsError);
            // Three parts means the rafter and the two columns of the frame.
            Assert.Contains("from 3 part(s)", ((TextContentBlock)learned.Content.First(c => c is TextContentBlock)).Text);
            Assert.Contains("HEB300", Json(learn.DesignProfileTool("get")));
            // The only beam learned is the 6000 mm HEA300 rafter, so a 6000 mm beam is expected to
            // get that profile.
            Assert.Contains("HEA300", Json(learn.DesignProfileTool("suggest", kind: "profile", role: "beam", spanMm: 6000)));
        }

        [Fact]
        public void DesignProfileIsRefusedWhileLearningIsOff()
        {
            // With no settings given, the service collection's own settings apply. The refusal
            // names the key that turns learning on.
            var refused = Assert.Throws<McpException>(() => Tool<DesignLearnTools>().DesignProfileTool("learn"));
            Assert.Contains("learn.enabled", refused.Message);
        }

        [Fact]
        public void DrawingProfileReadsTheDrawingsOfTheModel()
        {
            string beam = Frame()[0];
            // The part drawing is made for the rafter.
            Assert.True(Tool<DrawingManagementTools>().CreateDrawing("part", partGuid: beam).Success);
            var profile = Tool<DrawingProfileTools>().DrawingProfile("learn");
            // At least the drawing just made is counted. The profile's JSON is the failure
            // message.
            Assert.True(profile.DrawingsTotal >= 1, Json(profile));
        }

        [Fact]
        public void ApiIsDescribedAndObjectsInspectedAndWritten()
        {
            string beam = Frame()[0];
            Assert.Contains("Profile", Json(Tool<ApiExplorerTools>().DescribeApi(type: "Beam")));
            string inspected = Json(Tool<ObjectInspectorTools>().InspectObject(new[] { beam }));
            Assert.Contains("RAFTER", inspected);

            // The value is a JSON string element, as a client sends it.
            var set = new Dictionary<string, JsonElement> { ["Name"] = JsonDocument.Parse("\"GIRDER\"").RootElement };
            // A write happens only with dryRun off and confirm on.
            string written = Json(Tool<ObjectPropertyWriteTools>().SetObjectProperties(new[] { new ObjectPropertyChangeDto(beam, set) }, dryRun: false, confirm: true));
            Assert.Contains("GIRDER", written);
            // Reading the name back through a different tool shows the write reached the model,
            // not only the writer's reply.
            Assert.Contains("GIRDER", Json(Tool<PropertyTools>().GetObjectProperties(new[] { beam })));
        }

        [Fact]
        public void ScriptsAreReviewedOnlyWhenTurnedOn()
        {
            string folder = Path.Combine(_host.Folder, "scripts");
            // With no settings, scripts are off, so even a dry run is refused.
            Assert.Contains("scripts.enabled", Assert.Throws<McpException>(() => Tool<ScriptTools>().RunScript("return 1 + 1;", dryRun: true)).Message);
            var on = new ScriptSettings(true, false, folder, Path.Combine(_host.Folder, "config.json"));
            string reviewed = Json(Tool<ScriptTools>(on).RunScript("return 1 + 1;", dryRun: true));
            Assert.Contains("\"Success\":true", reviewed);
            Assert.Contains("\"Mode\":\"dryRun\"", reviewed);
            // A blocked call fails the review in the reply (Success false) rather than throwing.
            string blocked = Json(Tool<ScriptTools>(on).RunScript("System.Diagnostics.Process.Start(\"x\"); return 1;", dryRun: true));
            Assert.Contains("\"Success\":false", blocked);
        }

        private const string Insert = "var b = new Beam(new Point(0, 0, 0), new Point(6000, 0, 0));\nb.Profile.ProfileString = \"IPE300\";\nb.Insert();\n";

        [Fact]
        public void AWritingScriptRecordsItsInsertAndAnUnrecordedWriteIsRefusedWhenAnUndoIsRequired()
        {
            var on = new ScriptSettings(true, true, Path.Combine(_host.Folder, "scripts"), Path.Combine(_host.Folder, "config.json"));
            var request = ScriptTools.Validate(on, Insert + "return 1;", false, true, true, false, null, 30, 20000, true);
            var reviewed = ScriptTools.Review(request, false);
            // The review can record this write, so the run counts as undoable. The note explains
            // the result when it is not.
            Assert.True(reviewed.Record!.Undoable, reviewed.Record.Note);
            // Validate rewrites the insert into a call the recorder can hear.
            Assert.Contains(ScriptRecordRewriter.InsertName + "(b)", request.Script);

            // The host's run step in this process (the host child is refused without a licence): the recorder hears the insert.
            var model = new Tekla.Structures.Model.Model();
            // The recorder must be on the session before the run, or the insert goes unheard.
            using var session = new HostSession(request, false, false) { Recorder = new ScriptWriteRecorder(model) };
            var compiled = ScriptCompiler.Compile(request.Script, ScriptCompiler.InstalledTeklaFiles(), typeof(ScriptGlobals));
            compiled.Script.RunAsync(new ScriptGlobals(session, model, false)).GetAwaiter().GetResult();
            // Finish closes the record that the summary is built from.
            var record = ScriptRecordSummary.After(reviewed.Record, session.Recorder.Finish(), "script-test", true, false, null, false);
            Assert.Equal(1, record.Created);
            // One object of one type was created: the beam.
            Assert.Equal(1, record.CreatedByType!.Values.Single());

            // With a record required, any write the rewriter cannot record stops the run before it
            // starts.
            var strict = on with { RequireUndoRecord = true };
            var refused = Tool<ScriptTools>(strict).RunScript(Insert + "b?.Modify();\nreturn 1;", allowWrites: true, confirm: true);
            Assert.False(refused.Success);
            Assert.Contains("NOT run", refused.Message);
            Assert.Equal(new[] { "Part.Modify (line 4)" }, refused.Record!.NotRecorded);
        }

        [Fact]
        public void AScriptCommitsEventsNameTheWriteItsRecordDidNotSee()
        {
            ModelChangeWatcher.Configure(null, null, out _); // as the start does: the watch is on, and the model service registers the host's events
            Frame();
            var model = new Tekla.Structures.Model.Model();
            model.CommitChanges(); // the frame's inserts go before the run
            var on = new ScriptSettings(true, true, Path.Combine(_host.Folder, "scripts"), Path.Combine(_host.Folder, "config.json"));
            var request = ScriptTools.Validate(on, "var b = new Beam(new Point(0, 0, 0), new Point(6000, 0, 0));\nb.Insert();\nreturn 1;", false, true, true, true, null, 30, 20000, true);
            var reviewed = ScriptTools.Review(request, false);

            // The host's run step in this process (the host child is refused without a licence), then a write the recorder does not hear, and the commit.
            using var session = new HostSession(request, false, false) { Recorder = new ScriptWriteRecorder(model) };
            var compiled = ScriptCompiler.Compile(request.Script, ScriptCompiler.InstalledTeklaFiles(), typeof(ScriptGlobals));
            ScriptChangeRecord record;
            // The tap gathers the host's commit events from here until it is disposed, covering
            // the run, the extra insert and the commit.
            using (var tap = ModelChangeTap.Begin())
            {
                compiled.Script.RunAsync(new ScriptGlobals(session, model, false)).GetAwaiter().GetResult();
                // This beam goes straight to the model, not through the script, so the recorder
                // never sees it.
                Assert.True(new Tekla.Structures.Model.Beam(new Tekla.Structures.Geometry3d.Point(0, 3000, 0), new Tekla.Structures.Geometry3d.Point(6000, 3000, 0)).Insert());
                model.CommitChanges();
                record = session.Recorder.Finish();
                // The committed batch holds two beams and the record holds one. The difference is
                // what gets named.
                ScriptTools.CheckEvents(record, true, tap, tap.WaitForBatch(ScriptEventCheck.Wait));
            }
            var dto = ScriptRecordSummary.After(reviewed.Record, record, "script-test", true, false, true, true);
            Assert.True(dto.Events!.Contains("name 1 object(s) the record did not see (1 Beam)"), dto.Events);
            // That unseen object is the only reason given for the run not being undoable.
            Assert.Equal(dto.Events, Assert.Single(dto.NotUndoable!));
        }

        [Fact]
        public async Task ACommittedRecordedRunIsInTheChangeHistoryThatUndoPlanReadsAndAFailedRunAfterItIsNot()
        {
            var on = new ScriptSettings(true, true, Path.Combine(_host.Folder, "scripts"), Path.Combine(_host.Folder, "config.json"));
            var services = _host.Service<IServiceProvider>();
            var run = McpServerTool.Create(typeof(ScriptTools).GetMethod(nameof(ScriptTools.RunScript))!, Tool<ScriptTools>(on));
            // The arguments a client sends for a committing write run. They decide whether the
            // history is captured.
            var args = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>("{\"script\":\"return 1;\",\"allowWrites\":true,\"confirm\":true,\"commit\":true}")!;
            // The call filter's history capture for a committing run (the host child is refused without a licence, so its step runs here).
            var scope = DirectCallHistory.Begin(services, run, args, ModelChangingCalls.MayChangeModel(run, null, args));
            // A committing run may change the model, so a history scope is opened.
            Assert.NotNull(scope);
            var request = ScriptTools.Validate(on, Insert + "return 1;", false, true, true, true, null, 30, 20000, true);
            var reviewed = ScriptTools.Review(request, false);
            var model = new Tekla.Structures.Model.Model();
            using (var session = new HostSession(request, false, false) { Recorder = new ScriptWriteRecorder(model) })
            {
                ScriptCompiler.Compile(request.Script, ScriptCompiler.InstalledTeklaFiles(), typeof(ScriptGlobals)).Script.RunAsync(new ScriptGlobals(session, model, false)).GetAwaiter().GetResult();
                // The commit result goes both to the host's result and to the reply that the
                // history stores.
                session.Result.Committed = reviewed.Committed = model.CommitChanges();
                session.Result.Record = session.Recorder.Finish();
                reviewed.Record = ScriptTools.RecordAfter(reviewed, new ScriptHostOutcome { Result = session.Result, ScriptStarted = true }, true, null, false);
            }
            scope!.Dispose();
            Assert.True(reviewed.Record!.Undoable, reviewed.Record.Note);
            // The reply is serialized as the tool sends it. The run id returned is the one
            // undo_plan names.
            string runId = DirectCallHistory.End(services, scope, new CallToolResult { Content = new List<ContentBlock> { new TextContentBlock { Text = JsonSerializer.Serialize(reviewed, ToolJson.Options) } } }, null, "test")!;

            // A second run through the call filter (Program.RecordCall, as the start wires it), whose host fails: it did not run or commit, so it leaves no entry.
            _host.Service<ToolGroupRegistry>().Initialize(new McpServerPrimitiveCollection<McpServerTool> { run }, ToolGroups.ToolNameToGroup(), new[] { "api" }, false);
            // The server on null streams only carries the request. Services is set so the filter
            // reaches the host's services.
            var call = new RequestContext<CallToolRequestParams>(McpServer.Create(new StreamServerTransport(Stream.Null, Stream.Null), new McpServerOptions()), new JsonRpcRequest { Method = "tools/call" },
                new CallToolRequestParams { Name = ScriptTools.ToolName, Arguments = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(new { script = Insert + "return 1;", allowWrites = true, confirm = true, commit = true })) }) { Services = services };
            Func<RequestContext<CallToolRequestParams>, CancellationToken, ValueTask<CallToolResult>> next = (c, t) => run.InvokeAsync(c, t);
            // RecordCall is private and static, so it is reached by reflection.
            var failed = await (ValueTask<CallToolResult>)typeof(Program).GetMethod("RecordCall", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object?[] { call, next, null, null, CancellationToken.None })!;
            Assert.Contains("The script did not run", ((TextContentBlock)failed.Content[0]).Text);

            var undo = Tool<PlanUndoTools>(new ActivityJournal(Path.Combine(_host.Folder, "activity"), false, null!));
            var tools = new McpServerPrimitiveCollection<McpServerTool> { McpServerTool.Create(typeof(PlanUndoTools).GetMethod(nameof(PlanUndoTools.UndoPlan))!, undo) };
            // last=true plans for the newest history entry.
            string dry = await _host.Served(tools, async client => ((TextContentBlock)(await client.CallToolAsync(PlanUndoTools.ToolName, new Dictionary<string, object?> { ["last"] = true })).Content[0]).Text);
            // The plan names the first run. If the failed run had left an entry, last would point
            // at it instead.
            Assert.True(dry.Contains(runId + " ") && dry.Contains("would delete 1 object(s) the run created"), dry);
        }

        [Fact]
        public void ARunWhoseHostFailsHasARecordThatSaysItDidNotRun()
        {
            var on = new ScriptSettings(true, true, Path.Combine(_host.Folder, "scripts"), Path.Combine(_host.Folder, "config.json"));
            // Here the whole tool runs, host child included, so the script never starts.
            var failed = Tool<ScriptTools>(on).RunScript(Insert + "return 1;", allowWrites: true, confirm: true, commit: true);
            Assert.False(failed.Success);
            Assert.False(failed.Record!.Undoable);
            Assert.Equal("The script did not run, so it changed nothing.", failed.Record.Note);
        }

        [Fact]
        public void ScriptGlobalsThatTheDescriptionNamesCompile()
        {
            var on = new ScriptSettings(true, false, Path.Combine(_host.Folder, "scripts"), Path.Combine(_host.Folder, "config.json"));
            string description = typeof(ScriptTools).GetMethod(nameof(ScriptTools.RunScript))!.GetCustomAttribute<DescriptionAttribute>()!.Description;
            // Takes the text after "Globals: " up to the first period, splits it on commas and
            // keeps each item's first word. "Globals: A, B(x)." gives A and B.
            var globals = Regex.Match(description, "Globals: ([^.]*)\\.").Groups[1].Value.Split(',').Select(g => Regex.Match(g, "\\w+").Value).ToList();
            // Without this check, a regex that matched nothing would leave an empty script that
            // passes trivially.
            Assert.Contains("Resolve", globals);
            // nameof compiles only if each name exists on the script globals, so a renamed global
            // fails the review.
            string reviewed = Json(Tool<ScriptTools>(on).RunScript(string.Concat(globals.Select(g => $"Print(nameof({g}));")) + "return 1;", dryRun: true));
            Assert.Contains("\"Success\":true", reviewed);
        }

        [Fact]
        public void SavedToolIsSavedListedAndDeleted()
        {
            Frame();
            var on = new ScriptSettings(true, false, Path.Combine(_host.Folder, "scripts"), Path.Combine(_host.Folder, "config.json"));
            var service = Tool<SavedToolService>(on);
            var tools = Tool<SavedToolTools>(service);
            // The server on null streams only builds the request context that SaveTool takes.
            var server = McpServer.Create(new StreamServerTransport(Stream.Null, Stream.Null), new McpServerOptions());
            var call = new RequestContext<CallToolRequestParams>(server, new JsonRpcRequest { Method = "tools/call" }, new CallToolRequestParams { Name = SavedToolTools.SaveToolName });
            var saved = tools.SaveTool(call, "plate_area", "Plate area", "Area of a plate from width and height in mm.", "calculation",
                "return Args.Number(\"w\") * Args.Number(\"h\");", parameters: new[]
                {
                    new SavedToolParameterInputDto("w", "number", "width, mm", true),
                    new SavedToolParameterInputDto("h", "number", "height, mm", true),
                });
            Assert.True(saved.Success, Json(saved));
            // Under the host's default settings a saved tool is approved at once.
            Assert.Equal("approved", saved.Approval);
            Assert.Contains("plate_area", Json(tools.ListSavedTools()));
            // Deleting without confirm is refused, and the refusal names the flag.
            Assert.Contains("confirm=true", Assert.Throws<McpException>(() => tools.DeleteSavedTool("plate_area", "project")).Message);
            string deleted = Json(tools.DeleteSavedTool("plate_area", "project", confirm: true));
            Assert.False(Json(tools.ListSavedTools()).Contains("plate_area"), deleted);
        }

        [Fact]
        public void WithApprovalsOffASavedToolWaitsForTheUser()
        {
            // A separate host whose config turns auto-approve off.
            using var host = new ToolHost("{\"scripts\": {\"enabled\": true}, \"approvals\": {\"autoApprove\": false}}");
            var server = McpServer.Create(new StreamServerTransport(Stream.Null, Stream.Null), new McpServerOptions());
            var call = new RequestContext<CallToolRequestParams>(server, new JsonRpcRequest { Method = "tools/call" }, new CallToolRequestParams { Name = SavedToolTools.SaveToolName });
            var saved = host.Tool<SavedToolTools>().SaveTool(call, "beam_share", "Beam share", "Share of the beams among the parts.", "calculation", "return 0.5;");
            Assert.True(saved.Success, Json(saved));
            Assert.Equal("pending", saved.Approval);
            Assert.Contains("PENDING", saved.Message);
        }

        [Fact]
        public void SavingAToolLeavesAnApprovalsFileThatDoesNotReadAsItIs()
        {
            using var host = new ToolHost("{\"scripts\": {\"enabled\": true}}");
            // The approvals file lives outside the host's folder. Its content is kept here and put
            // back in finally.
            string path = TeklaMcpServer.SavedTools.SavedToolApprovals.FilePath;
            string? before = File.Exists(path) ? File.ReadAllText(path) : null;
            // Caught in the middle of an edit: a removal marker is in it, but it does not read.
            string cut = "[{\"name\": \"beam_share\", \"scope\": \"user\", \"revoked\": true},";
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, cut);
            try
            {
                var server = McpServer.Create(new StreamServerTransport(Stream.Null, Stream.Null), new McpServerOptions());
                var call = new RequestContext<CallToolRequestParams>(server, new JsonRpcRequest { Method = "tools/call" }, new CallToolRequestParams { Name = SavedToolTools.SaveToolName });
                var saved = host.Tool<SavedToolTools>().SaveTool(call, "plate_share", "Plate share", "Share of the plates among the parts.", "calculation", "return 0.5;");
                Assert.True(saved.Success, Json(saved));
                // A file that does not parse is left byte for byte. Saving does not replace it.
                Assert.Equal(cut, File.ReadAllText(path));
            }
            finally
            {
                // The file is deleted if it did not exist before the test.
                if (before == null) File.Delete(path); else File.WriteAllText(path, before);
            }
        }

        [Fact]
        public void AnAllowedSharePassesTheScriptReviewAndAnExportToAnotherShareIsRefused()
        {
            // In the JSON the escapes give one allowed share, \\srv\out.
            using var host = new ToolHost("{\"scripts\": {\"enabled\": true}, \"output\": {\"allowedShares\": [\"\\\\\\\\srv\\\\out\"]}}");
            Assert.Contains("\"Success\":true", Json(host.Tool<ScriptTools>().RunScript("var file = @\"\\\\srv\\out\\beams.csv\"; return file.Length;", dryRun: true)));
            // A path on a share not in the list fails the review.
            Assert.Contains("\"Success\":false", Json(host.Tool<ScriptTools>().RunScript("var file = @\"\\\\srv\\other\\beams.csv\"; return file.Length;", dryRun: true)));
            // Export refuses the other share too, and names the path as a UNC path.
            var refused = Assert.ThrowsAny<Exception>(() => host.Tool<ModelOutputTools>().Export("ifc", outputFile: @"\\srv\other\model.ifc"));
            Assert.Contains("network (UNC) path", refused.Message);
        }

        [Fact]
        public void MacrosRunOnlyFromAnAbsoluteMacroFolderAndTheAllowList()
        {
            var macros = Tool<MacroTools>();
            // With no allow-list set, every macro is refused and the refusal names the list.
            Assert.Contains("allow-list", Assert.Throws<McpException>(() => macros.RunMacro("modeling/Hello.cs", confirm: true)).Message);
            // A relative macro folder.
            Environment.SetEnvironmentVariable("XS_MACRO_DIRECTORY", "macros");
            Environment.SetEnvironmentVariable("TEKLA_MCP_ALLOWED_MACROS", "modeling/Hello.cs");
            try
            {
                var listed = macros.ListMacros();
                Assert.Equal(1, listed.AllowListCount);
                Assert.Contains(listed.Warnings, w => w.Contains("not an absolute path"));
                // The macro is on the list, but the folder is not absolute, so it is still
                // refused.
                Assert.Throws<McpException>(() => macros.RunMacro("modeling/Hello.cs", confirm: true));
            }
            finally
            {
                // Setting null removes the variables so later tests start without them.
                Environment.SetEnvironmentVariable("XS_MACRO_DIRECTORY", null);
                Environment.SetEnvironmentVariable("TEKLA_MCP_ALLOWED_MACROS", null);
            }
        }

        [Fact]
        public void ModelIsExportedAndLocationsBrokenDown()
        {
            Frame();
            var outputs = Tool<ModelOutputTools>();
            string file = Path.Combine(_host.Folder, "out", "model.ifc");
            string exported = Json(outputs.Export("ifc", outputFile: file));
            Assert.True(File.Exists(file), exported);
            // All three frame parts reached the IFC file and none is missing.
            Assert.Contains("\"InModel\":3,\"InIfc\":3,\"Missing\":0", exported);
            string plan = Json(outputs.LocationBreakdown("get"));
            Assert.DoesNotContain("\"Success\":false", plan);
        }

        [Fact]
        public void ANewBuildingIsSetUnderTheNamedSiteAlone()
        {
            Frame();
            foreach (string name in new[] { "North", "South" })
                Assert.True(new Tekla.Structures.ModelInternal.BuildingHierarchy.Site { Name = name }.Insert());
            var set = Tool<ModelOutputTools>().LocationBreakdown("set", siteName: "South", buildingName: "Hall",
                storeys: new[] { new LocationStoreyInputDto("Ground", 0) });
            // North stays without buildings and South gets only Hall. Sorting fixes the order.
            Assert.Equal(new[] { "North:", "South:Hall" }, set.Sites!.Select(s => s.Name + ":" + string.Join(",", s.Buildings.Select(b => b.Name))).OrderBy(x => x));
        }
    }
}

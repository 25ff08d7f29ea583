/*
 * Runs the plug-in, office catalog, shared library, project standards, profile and knowledge tools
 * through a ToolHost. The folders these tools read and write are redirected by environment
 * variables to a fresh temporary folder for each test. The constructor saves those variables,
 * points them at the folder, then makes the host together with a beam and a column, which serve as
 * the connection tests' secondary and primary. Dispose resets sharing, disposes the host, restores
 * the variables and removes the folder. The preview tests compile PreviewJoint against engine
 * sources copied from the test binaries' folder, then run it in this process through
 * ConnectionPreviewHost, with the request and the result passed as JSON files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Models;
using TeklaMcpServer.Resources;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsPlugins
{
    /// <summary>
    /// The plug-in, catalog, sharing, standards, profile and knowledge tools as the program's service collection makes them,
    /// on a model made in the host stand-in; the office libraries and the install folders are temporary folders.
    /// </summary>
    [Collection("process environment")]
    public sealed class JobsPluginsTests : IDisposable
    {
        /// <summary>
        /// Every environment variable the constructor or the tests set. Their values are saved on
        /// construction and put back in Dispose, so the redirections do not outlast the test.
        /// </summary>
        private static readonly string[] Variables =
        {
            OfficeCatalogSettings.FolderVariable, ConnectionPluginSettings.LibraryVariable, ConnectionPluginSettings.InstallVariable,
            ConnectionPluginSettings.BitmapsVariable, "OBDEDOR_INSTALL_DIR", "OBDEDOR_TEKLA_BIN_PATH", "TEKLA_MCP_SCRIPT_HOST_OFFLINE",
        };

        /// <summary>
        /// A joint whose Build does nothing. It is enough for the tests that keep, install or check
        /// a definition rather than run it.
        /// </summary>
        private const string Joint = "namespace Office { public static class Joint { public static void Build(BelveVio.TeklaConnections.Engine.JointContext ctx) { } } }";

        /// <summary>
        /// A definition with one distance parameter, tpl, default 20, allowed 8 to 50. Other tests
        /// extend it by replacing its closing "}]}" with more parameters or a catalog section.
        /// </summary>
        private const string Definition = "{\"title\":\"End plate\",\"primary\":\"Pick the column\",\"secondaries\":[\"Pick the beam\"],"
            + "\"parameters\":[{\"name\":\"tpl\",\"label\":\"Plate thickness\",\"type\":\"distance\",\"default\":20,\"min\":8,\"max\":50}]}";

        /// <summary>
        /// Each value is read before the constructor changes it. A variable that was unset is saved
        /// as null, and restoring null removes it again.
        /// </summary>
        private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        /// <summary>
        /// A folder name unique to this test instance, so parallel or leftover runs never share
        /// files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "jobs-plugins-" + Guid.NewGuid().ToString("N"));
        private readonly ToolHost _host;
        private readonly string _beam, _column;

        public JobsPluginsTests()
        {
            Directory.CreateDirectory(_dir);
            // The catalog, plug-in library, install and bitmap folders all lie under _dir, so each
            // test sees only what it writes.
            Environment.SetEnvironmentVariable(OfficeCatalogSettings.FolderVariable, Path.Combine(_dir, "office-catalog"));
            Environment.SetEnvironmentVariable(ConnectionPluginSettings.LibraryVariable, Path.Combine(_dir, "office-plugins"));
            Environment.SetEnvironmentVariable(ConnectionPluginSettings.InstallVariable, Path.Combine(_dir, "extensions"));
            Environment.SetEnvironmentVariable(ConnectionPluginSettings.BitmapsVariable, Path.Combine(_dir, "bitmaps"));
            // The install folder is _dir itself. InstallEngine puts the engine here, and the
            // knowledge test writes its general topic here.
            Environment.SetEnvironmentVariable("OBDEDOR_INSTALL_DIR", _dir);
            Environment.SetEnvironmentVariable("OBDEDOR_TEKLA_BIN_PATH", AppDomain.CurrentDomain.BaseDirectory);
            // The host is made only after every variable above is set.
            _host = new ToolHost();
            // A new stand-in model, as after Tekla's model-load event: the next model read reports it.
            TeklaConnectionState.ForgetModelRead();
            // The beam (Parts[0]) runs along x at z 3000. The column (Parts[1]) stands 3000 high
            // at the origin, under the beam's start.
            var created = _host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2", Name: "RAFTER"),
                new PartItemDto("column", new[] { new PartPointDto(0, 0, 0) }, "HEB300", "S355J2", Height: 3000),
            });
            _beam = created.Parts[0].Guid;
            _column = created.Parts[1].Guid;
        }

        public void Dispose()
        {
            // Undoes the sharing that a test configured before the host goes.
            SharingSettings.ResetForTests();
            _host.Dispose();
            // Puts back each saved value, removing the variables that were unset before.
            foreach (var saved in _saved) Environment.SetEnvironmentVariable(saved.Key, saved.Value);
            // A failure to remove the folder is ignored: a leftover temporary folder must not fail
            // a test that passed.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        /// <summary>
        /// Joins only the text blocks of a tool result, one per line. Other kinds of block are left
        /// out.
        /// </summary>
        private static string Text(CallToolResult result) => string.Join("\n", result.Content.OfType<TextContentBlock>().Select(t => t.Text));

        private ConnectionPluginTools Plugins() => _host.Tool<ConnectionPluginTools>();

        /// <summary>The engine the exe ships (connection-engine/ beside it), put in this test's install folder.</summary>
        private void InstallEngine()
        {
            // Copies every .cs file of the engine folder beside the test binaries into the
            // same-named folder under _dir, where the install-dir variable points. An earlier copy
            // is overwritten.
            string engine = Path.Combine(_dir, PluginCompiler.EngineFolderName);
            Directory.CreateDirectory(engine);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginCompiler.EngineFolderName), "*.cs"))
                File.Copy(file, Path.Combine(engine, Path.GetFileName(file)), true);
        }

        /// <summary>A joint that puts a plate of thickness tpl at the column's start, limited by the column, refusing or throwing by mode.</summary>
        private const string PreviewJoint = @"using System; using Tekla.Structures.Geometry3d; using Tekla.Structures.Model; using BelveVio.TeklaConnections.Engine;
namespace Office { public static class Joint { public static void Build(JointContext ctx) {
    double t = ctx.Parameters.Double(""tpl"");
    Point at = ctx.Primary!.Start;
    ctx.Insert(new Beam(at, new Point(at.X, at.Y, at.Z + 200)) { Profile = { ProfileString = ""PL"" + t + ""*200"" }, Material = { MaterialString = ctx.Primary.Material } });
    ctx.Limit(""tpl"", double.NaN, ctx.Primary.Property(""HEIGHT"") / 10, ""a tenth of the column's height"");
    if (ctx.Parameters.Text(""mode"") == ""refuse"") ctx.Refuse(""no room for the plate"");
    if (ctx.Parameters.Text(""mode"") == ""throw"") throw new InvalidOperationException(""boom"");
    ctx.Note(""plate "" + t + "" on "" + ctx.Primary.Profile);
} } }";

        /// <summary>The preview of JpPlate (tpl and a text mode) compiled by the program's compiler against the shipped engine.</summary>
        private (PluginDefinition Definition, string Dll) CompilePreview()
        {
            // The engine must be in the install folder before compiling.
            InstallEngine();
            // Adds a second parameter, mode, a text that defaults to build, by replacing the
            // closing of the parameter list. PreviewJoint reads mode to decide whether to refuse
            // or throw.
            PluginDefinition d = JsonSerializer.Deserialize<PluginDefinition>(Definition.Replace("}]}", "},{\"name\":\"mode\",\"label\":\"Mode\",\"type\":\"text\",\"default\":\"build\"}]}"), PluginDefinitionRules.Json)!;
            d.Name = "JpPlate";
            // A name of its own: the host loads each preview assembly once per process.
            PluginCompileResult compiled = PluginCompiler.Compile(d, PreviewJoint, null, "h", "JpPreview" + Guid.NewGuid().ToString("N"), Path.Combine(_dir, "preview"), true);
            // A failed compile stops the test here with the compiler's message.
            Assert.True(compiled.Success, compiled.Message);
            return (d, compiled.DllPath);
        }

        /// <summary>One run of the preview host's mode (behind the licence gate, in this process) on the column and the beam.</summary>
        private ConnectionPreviewOutcome Preview((PluginDefinition Definition, string Dll) preview, bool checkOnly, string name = null, object value = null)
        {
            // Unsets the offline variable for this run. It stays unset until Dispose restores it.
            Environment.SetEnvironmentVariable("TEKLA_MCP_SCRIPT_HOST_OFFLINE", null);
            // The column is the primary and the beam the one secondary, matching the member limit
            // PreviewJoint takes from the primary's HEIGHT.
            var input = new ConnectionPreviewInput { PluginName = "JpPlate", Primary = _column, Secondaries = { _beam }, Cleanup = false, CheckOnly = checkOnly };
            // At most one value is passed. A string becomes a string value, and anything else is
            // unboxed as a double, so numbers must be given as doubles such as 70.0: a boxed int
            // would throw InvalidCastException.
            if (name != null) input.Values.Add(value is string text ? new ConnectionPreviewValue { Name = name, Kind = "string", Text = text } : new ConnectionPreviewValue { Name = name, Kind = "double", Number = (double)value });
            // The request and result file paths under _dir are reused by every run in a test.
            string request = Path.Combine(_dir, "request.json"), result = Path.Combine(_dir, "result.json");
            // The request names the compiled assembly, its PreviewEntry type in the namespace
            // PluginGenerator gives the definition, the result file, a 60 s timeout, and the
            // preview input serialized as the argument.
            File.WriteAllText(request, JsonSerializer.Serialize(new ScriptHostRequest
            {
                PreviewAssemblyPath = preview.Dll, PreviewTypeName = PluginGenerator.NamespaceOf(preview.Definition) + ".PreviewEntry", ResultPath = result,
                TimeoutSeconds = 60, ArgumentsJson = JsonSerializer.Serialize(input, ScriptWire.Options),
            }, ScriptWire.Options));
            // Flag followed by the request path is the argument that selects the preview host's
            // mode. The run must exit with code 0.
            Assert.Equal(0, ConnectionPreviewHost.Run(ConnectionPreviewHost.Flag + request, null));
            // The result file wraps the outcome: its ResultJson holds the ConnectionPreviewOutcome
            // as JSON text again, so it is deserialized twice.
            ScriptHostResult host = JsonSerializer.Deserialize<ScriptHostResult>(File.ReadAllText(result), ScriptWire.Options)!;
            return JsonSerializer.Deserialize<ConnectionPreviewOutcome>(host.ResultJson, ScriptWire.Options)!;
        }

        private OfficeCatalogTools Catalog() => _host.Tool<OfficeCatalogTools>();

        // The stand-in's material catalog is the host session's, shared by the tests: each test names its own materials.
        private const string Timber = "{\"type\":\"timber\",\"profileDensity\":420,\"plateDensity\":420}";

        [Fact]
        public void ProfilesAreReadFromTheCatalogForPartsAndNamesAndFoundFromWords()
        {
            // Reads one model part and one profile given by name. The beam goes into Parts, and
            // PL20*200 goes into Profiles.
            ProfilePropertiesResultDto read = _host.Tool<ProfileTools>().GetProfileProperties(new[] { _beam }, new[] { "PL20*200" });
            Assert.True(read.Success, read.Message);
            var part = Assert.Single(read.Parts);
            // The beam is HEA300, 290 high and 6000 long, matching how it was made.
            Assert.Equal(("HEA300", 290.0, 6000.0), (part.Profile, part.Height, part.Length));
            string profiles = JsonSerializer.Serialize(read.Profiles);
            Assert.Contains("parsed from the profile string 'PL20*200' (thickness", profiles.Replace("\\u0027", "'"));

            // A plain query in words, angle 70 7, finds L70X70X7 as an exact match.
            var found = (FindProfilesResultDto)_host.Tool<ProfileTools>().FindProfiles("angle 70 7");
            Assert.Equal(("L70X70X7", "exact"), (found.Matches[0].Name, found.Matches[0].Match));
            // Given a list of queries, the answer has the many-results type, with one result per
            // query in the order given.
            var many = (FindProfilesManyResultDto)_host.Tool<ProfileTools>().FindProfiles(queries: new List<string> { "HEB 360", "IPE300" });
            Assert.Equal(new[] { "HEB360", "IPE300" }, many.Results.Select(r => r.Matches[0].Name));
        }

        [Fact]
        public void KnowledgeListsAndReadsTheShippedAndTheOpenModelsTopics()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "knowledge"));
            // A general topic with title and description front matter, in the knowledge folder
            // under _dir, the install folder.
            File.WriteAllText(Path.Combine(_dir, "knowledge", "bolts.md"), "---\ntitle: Bolts\ndescription: edge distances\n---\nEdge distance 1.2 d0.\n");
            (string Name, string Path)? open = _host.Service<OpenModelResolver>().Open(true);
            // The project knowledge folder for the name and path of the open model.
            string project = ProjectKnowledge.FolderFor(_host.Service<ConnectionLibrarySettings>(), open!.Value.Name, open.Value.Path);
            Directory.CreateDirectory(project);
            File.WriteAllText(Path.Combine(project, "paint.md"), "---\ntitle: Paint\n---\nNo paint on faying surfaces.\n");
            try
            {
                var tools = _host.Tool<KnowledgeTools>();
                KnowledgeResultDto list = tools.ReadKnowledge();
                // One topic in each scope is listed.
                Assert.Equal("1 general and 1 project topic(s). Call again with topic (and scope when a name is in both) to read one.", list.Message);
                Assert.Contains("Edge distance 1.2 d0.", tools.ReadKnowledge("bolts").Text);
                Assert.Contains("No paint on faying surfaces.", tools.ReadKnowledge("paint", "project").Text);
                // paint exists only in the project scope, so asking for it in general throws.
                var missing = Assert.Throws<McpException>(() => tools.ReadKnowledge("paint", "general"));
                Assert.Contains("no knowledge topic 'paint' in scope general", missing.Message);
            }
            finally
            {
                // The project folder is removed even when an assertion fails. Dispose removes only
                // _dir.
                Directory.Delete(project, true);
            }
        }

        /// <summary>The topics the tools' descriptions and answers send the client to (tekla://knowledge/...), and those
        /// obdedor_read_knowledge's own description names.</summary>
        private static readonly string[] CitedTopics =
        {
            "api-tools", "bolt-and-weld-tools", "connection-builders", "connection-plugin-engine", "connection-plugins", "drawing-tools",
            "drawings", "drawings-aisc", "drawings-en-iso", "execution-standards", "exports", "filters", "modelling-tools", "office-catalog",
            "reading-dxf", "structure-tools", "visualization",
            "connection-types", "bolts", "welds", "fabrication", "erection", "numbering", "geometry-traps", "reading-drawings", "memory",
        };

        [Fact]
        public void EveryCitedTopicShipsBesideTheExeWithItsFrontMatterAndReadsAsAResource()
        {
            // For this test only, the install folder is the test binaries' folder, where the
            // shipped topics lie. Dispose restores the variable.
            Environment.SetEnvironmentVariable("OBDEDOR_INSTALL_DIR", AppDomain.CurrentDomain.BaseDirectory);
            KnowledgeResultDto list = _host.Tool<KnowledgeTools>().ReadKnowledge(scope: "general");
            List<KnowledgeTopicDto> cited = list.Topics.Where(t => CitedTopics.Contains(t.Topic)).ToList();
            // Every cited topic must be among the listed general topics. The Except must leave
            // nothing.
            Assert.Empty(CitedTopics.Except(cited.Select(t => t.Topic)));
            // Each cited topic must come from the shipped set and have its own title and a
            // non-empty description, which shows its front matter was read. The topic name is the
            // failure message.
            Assert.All(cited, t => Assert.True(t.Source == "shipped" && t.Title != t.Topic && !string.IsNullOrEmpty(t.Description), t.Topic));

            Assert.All(CitedTopics, t => Assert.Equal("tekla://knowledge/" + t, KnowledgeResources.Knowledge(t).Uri));
            TextResourceContents read = KnowledgeResources.Knowledge("bolts");
            // Carriage returns are removed, so the check holds with either line ending.
            Assert.StartsWith("---\ntitle: Bolts\n", read.Text.Replace("\r", string.Empty));
        }

        [Fact]
        public void ProjectStandardsAreSetReadMergedAndCleared()
        {
            var tools = _host.Tool<ProjectStandardsTools>();
            // The first set stores a bolt standard, a gap and one note, after which the standards
            // exist.
            ProjectStandardsResultDto set = tools.ProjectStandardsTool("set", Json("{\"boltStandard\":\"8.8XOX\",\"gap\":10,\"notes\":[\"Plates S355 unless stated\"]}"));
            Assert.True(set.Exists);
            try
            {
                // Setting a bolt standard that the environment lacks is refused, and the message
                // names it.
                var refused = Assert.Throws<McpException>(() => tools.ProjectStandardsTool("set", Json("{\"boltStandard\":\"7990\"}")));
                Assert.Contains("boltStandard '7990' is not part of this environment", refused.Message);
                // A second set merges into the first: gap null removes the gap, weldSize 6 is
                // added, and the bolt standard and notes stay.
                tools.ProjectStandardsTool("set", Json("{\"gap\":null,\"weldSize\":6}"));
                ProjectStandardsResultDto got = tools.ProjectStandardsTool("get");
                Assert.Equal(("8.8XOX", (double?)null, (double?)6), (got.Standards!.BoltStandard, got.Standards.Gap, got.Standards.WeldSize));
                Assert.Equal(new[] { "Plates S355 unless stated" }, got.Standards.Notes);
            }
            finally
            {
                // Clearing in finally keeps a failed assertion from leaving standards for the next
                // test. Exists must be false afterwards.
                Assert.False(tools.ProjectStandardsTool("clear", confirm: true).Exists);
            }
            // After the clear, get returns no standards.
            Assert.Null(tools.ProjectStandardsTool("get").Standards);
        }

        [Fact]
        public void AnOfficeEntryKeepsRevisionsAndIsEnsuredInTheModelOnce()
        {
            var tools = Catalog();
            // A new office entry is approved automatically.
            Assert.Equal("approved (auto)", tools.OfficeCatalog("add", "materials", "JP_C24", "office", Json(Timber), "EN 338").Approval);
            // The update changes both densities to 430, which makes revision 2.
            tools.OfficeCatalog("update", "materials", "JP_C24", "office", Json(Timber.Replace("420", "430")), "EN 338:2016");
            // Revisions are listed newest first: 2, then 1.
            Assert.Equal(new[] { 2, 1 }, tools.OfficeCatalog("revisions", "materials", "JP_C24").Revisions!.Select(r => r.Revision));
            // The diff against revision 1 shows 430 in entry.json.
            Assert.Contains("430", tools.OfficeCatalog("diff", "materials", "JP_C24", revision: 1).Diff!["entry.json"]);
            // Restoring revision 1 adds a new revision, 3, on top of 2, rather than going back.
            Assert.Equal(3, tools.OfficeCatalog("restore", "materials", "JP_C24", revision: 1).Revision);
            // Duplicating into office makes JP_C30, so two JP_ entries exist.
            Assert.Equal("JP_C30", tools.OfficeCatalog("duplicate", "materials", "JP_C24", newName: "JP_C30", toScope: "office").Name);

            // Only the two office entries: the personal catalog of this machine's user may hold others.
            string Ensure(bool write) => string.Join(" ", Catalog().OfficeCatalog("ensure", dryRun: write ? false : null, confirm: write).Lines!
                .Where(l => l.Name!.StartsWith("JP_", StringComparison.Ordinal)).Select(l => l.Status));
            // dryRun null with no confirm only reports: both JP entries would be added.
            Assert.Equal("would add would add", Ensure(false));
            // dryRun false with confirm adds both.
            Assert.Equal("added added", Ensure(true));
            // A further dry run finds both in the model.
            Assert.Equal("found found", Ensure(false));
            // the model keeps them in its matdb.bin: another model lacks them, and this one reads them back from it
            Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", Path.Combine(_dir, "other-model"));
            // Pointing the model variable at an empty folder shows another model lacking both. The
            // finally resets it to the host's folder, where the test's model is.
            try { Assert.Equal("would add would add", Ensure(false)); }
            finally { Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", _host.Folder); }
            // Back on this model, the entries are read back from it as found.
            Assert.Equal("found found", Ensure(false));

            // Exports the catalog into a folder under _dir.
            string export = Path.Combine(_dir, "export");
            tools.OfficeCatalog("export", output: export);
            // Each material is written to a .lis file of its own under materials, naming the
            // material.
            Assert.Contains("MATERIAL_NAME = \"JP_C30\"", File.ReadAllText(Path.Combine(export, "materials", "JP_C30.lis")));
            // Removing JP_C30 with confirm leaves JP_C24 as the only entry listed.
            tools.OfficeCatalog("remove", "materials", "JP_C30", confirm: true);
            Assert.Equal(new[] { "JP_C24" }, tools.OfficeCatalog("list").Entries!.Select(e => e.Name));
        }

        [Fact]
        public void MaterialsMadeByHandAreCapturedApartFromTheEnvironmentsAndRecorded()
        {
            // Adds JP_HAND, puts it into the model, then removes it from the catalog, so it
            // remains only in the model.
            Catalog().OfficeCatalog("add", "materials", "JP_HAND", "office", Json(Timber), "EN 338");
            Catalog().OfficeCatalog("ensure", dryRun: false, confirm: true);
            Catalog().OfficeCatalog("remove", "materials", "JP_HAND", confirm: true);
            // The host's environment (matdb.bin under Environments beside its bin folder, the stand-in's beside the tests) holds its own materials, not JP_HAND.
            var settings = _host.Service<OfficeCatalogSettings>() with { TeklaRoot = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')) };
            // A tool built with those altered settings. Capture saves into the office scope with
            // confirm.
            OfficeCatalogResultDto captured = _host.Tool<OfficeCatalogTools>(settings).OfficeCatalog("capture", scope: "office", save: true, confirm: true);
            // JP_HAND is captured, while S355J2, which the environment holds, is not.
            Assert.Contains("JP_HAND", captured.Captured!.Select(c => c.Name));
            Assert.DoesNotContain("S355J2", captured.Captured!.Select(c => c.Name));
            // The capture is saved into the office catalog with its type, timber.
            Assert.Equal("timber", Catalog().OfficeCatalog("get", "materials", "JP_HAND").Entry!.Properties!.Type);
            // The folder the capture wrote to is removed.
            Directory.Delete(captured.OutputFolder!, true);
        }

        [Fact]
        public void AfterACallTheApprovedOfficeEntriesAreAddedToTheConnectedModel()
        {
            // An approved office material that the model does not hold yet.
            Catalog().OfficeCatalog("add", "materials", "JP_GL24", "office", Json(Timber), "EN 14080");
            // Any tool call serves as the call after which AfterCall runs. Here it is a profile
            // read.
            _host.Tool<ProfileTools>().GetProfileProperties(profiles: new[] { "IPE270" });
            var ensure = _host.Service<OfficeCatalogAutoEnsure>();
            // AfterCall records exactly one ensure in Done.
            ensure.AfterCall();
            Assert.Single(ensure.Done);
            // Polls up to 100 times at 100 ms, about 10 s, until every ensure line is found.
            for (int i = 0; i < 100 && Catalog().OfficeCatalog("ensure").Lines!.Any(l => l.Status != "found"); i++) Thread.Sleep(100);
            // JP_GL24 then reads as found in the model.
            Assert.Equal("found", Catalog().OfficeCatalog("ensure").Lines!.Single(l => l.Name == "JP_GL24").Status);
        }

        [Fact]
        public void TheSharedLibraryShowsTheFolderThePeopleAndWhatTheyShare()
        {
            var tools = _host.Tool<SharedLibraryTools>();
            // Sharing is off before Configure is called.
            Assert.False(tools.SharedLibrary("status").Sharing);
            string shared = Path.Combine(_dir, "shared");
            Directory.CreateDirectory(shared);
            // Points sharing at the shared folder under _dir, with display name Tester.
            SharingSettings.Configure(new SharingSettings(shared, "Tester", 120, true));
            // An office entry for the search below to find.
            Catalog().OfficeCatalog("add", "materials", "JP_GL28", "office", Json(Timber), "EN 14080");

            // The configured folder is reachable.
            SharedLibraryResultDto status = tools.SharedLibrary("status");
            Assert.True(status.Status!.Reachable);
            // A sync writes the people file, and people then lists Tester alone.
            Assert.True(tools.SharedLibrary("sync").Sync!.PeopleFileWritten);
            Assert.Equal("Tester", Assert.Single(tools.SharedLibrary("people").People!).DisplayName);
            // Searching for GL28 finds one row. Its Use is the catalog ensure call for JP_GL28.
            var row = Assert.Single(tools.SharedLibrary("search", "GL28").Rows!);
            Assert.Equal("obdedor_office_catalog action=ensure kind=materials name=JP_GL28 (a dry run; dryRun=false adds it to the open model)", row.Use);
            // The same search limited to plugins finds nothing.
            Assert.Empty(tools.SharedLibrary("search", "GL28", kind: "plugins").Rows!);
        }

        [Fact]
        public void ADefinitionKeepsItsRevisionsAndIsDuplicatedRenamedAndDeleted()
        {
            var tools = Plugins();
            // Creates JpPlate in the project scope at revision 1.
            tools.ConnectionPlugin("create", "JpPlate", "project", Json(Definition), Joint);
            // The title update makes revision 2.
            tools.ConnectionPlugin("update", "JpPlate", definition: Json("{\"title\":\"Welded end plate\"}"));
            Assert.Contains("2 revision(s) kept, the current is 2", Text(tools.ConnectionPlugin("revisions", "JpPlate")));
            // The diff from revision 1 shows the title as an added line. The JSON text escapes its
            // quotes and backslashes, hence the doubled escapes.
            Assert.Contains("+  \\\"title\\\": \\\"Welded end plate\\\"", Text(tools.ConnectionPlugin("diff", "JpPlate", revision: 1)));
            // baseRevision 1 is stale because the definition is now at 2, so the update is
            // refused.
            var stale = Assert.Throws<McpException>(() => tools.ConnectionPlugin("update", "JpPlate", definition: Json("{\"title\":\"Late\"}"), baseRevision: 1));
            Assert.Contains("changed since it was read: it is now revision 2", stale.Message);
            // baseRevision 2 matches the current revision, so restoring revision 1 is allowed and
            // makes revision 3.
            Assert.Contains("Restored revision 1 of JpPlate as revision 3", Text(tools.ConnectionPlugin("restore", "JpPlate", revision: 1, baseRevision: 2)));
            // Copies JpPlate into the office scope and renames the copy, leaving one plug-in in
            // each scope.
            tools.ConnectionPlugin("duplicate", "JpPlate", newName: "JpPlateCopy", toScope: "office");
            tools.ConnectionPlugin("rename", "JpPlateCopy", newName: "JpPlateOffice");
            string listed = Text(tools.ConnectionPlugin("list"));
            Assert.Contains("\"scope\":\"office\",\"name\":\"JpPlateOffice\"", listed);
            // The project plug-in is listed with the restored title, End plate, at revision 3.
            Assert.Contains("\"scope\":\"project\",\"name\":\"JpPlate\",\"title\":\"End plate\",\"revision\":3", listed);
            // A definition without an owner marker belongs to the author of its first revision, also once renamed.
            string project = JsonDocument.Parse(Text(tools.ConnectionPlugin("get", "JpPlate"))).RootElement.GetProperty("folder").GetString()!;
            // Rewrites the current plugin.json and the one of revision 1 without an owner, giving
            // them different authors.
            foreach (var (file, author) in new[] { (Path.Combine(project, "plugin.json"), "OTHER\\later"), (Path.Combine(project, "revisions", "1", "plugin.json"), "OTHER\\first") })
            {
                var written = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!.AsObject();
                written.Remove("owner");
                written["author"] = author;
                File.WriteAllText(file, written.ToJsonString());
            }
            // The rename keeps the first revision's author as owner.
            tools.ConnectionPlugin("rename", "JpPlate", newName: "JpPlateMoved");
            Assert.Equal("OTHER\\first", JsonDocument.Parse(Text(tools.ConnectionPlugin("get", "JpPlateMoved"))).RootElement.GetProperty("owner").GetString());
            // Deleting the office copy with confirm removes its folder from the office library.
            tools.ConnectionPlugin("delete", "JpPlateOffice", confirm: true);
            Assert.False(Directory.Exists(Path.Combine(_dir, "office-plugins", "JpPlateOffice")));
        }

        [Fact]
        public void WithoutTheEngineNothingIsCompiledAndWithOneThePlugInIsBuiltInstalledAndUninstalled()
        {
            var tools = Plugins();
            tools.ConnectionPlugin("create", "JpPlate", "project", Json(Definition), Joint);
            // Before InstallEngine, the build fails with the diagnostic code checked below, and
            // success is false.
            string missing = Text(tools.ConnectionPlugin("build", "JpPlate"));
            Assert.Contains("OBDEDOR0002", missing);
            Assert.Contains("\"success\":false", missing);

            InstallEngine();
            // The shim source HotBody.cs is copied beside the engine, after which the build
            // succeeds.
            Directory.CreateDirectory(Path.Combine(_dir, "connection-shim"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connection-shim", "HotBody.cs"), Path.Combine(_dir, "connection-shim", "HotBody.cs"));
            Assert.Contains("\"success\":true,\"action\":\"build\"", Text(tools.ConnectionPlugin("build", "JpPlate")));
            // Installing puts revision 1 into the extensions folder.
            string inst = Text(tools.ConnectionPlugin("install", "JpPlate"));
            Assert.Contains("Installed JpPlate revision 1", inst);
            // The installed assembly under extensions/JpPlate must carry a shim signature for
            // JpPlate.
            string dll = Path.Combine(_dir, "extensions", "JpPlate", "BelveVio.Conn.JpPlate.dll");
            Assert.NotNull(PluginInstaller.ShimSignatureIn(dll, "JpPlate"));
            // Status reports revision 1 as the installed live body.
            Assert.Contains("This content is installed; the live body is revision 1", Text(tools.ConnectionPlugin("status", "JpPlate")));
            // Uninstalling with confirm removes the installed assembly.
            Assert.Contains("Uninstalled JpPlate.", Text(tools.ConnectionPlugin("uninstall", "JpPlate", confirm: true)));
            Assert.False(File.Exists(dll));
        }

        [Fact]
        public void TheShippedExampleIsListedImportedUnderANewNameAndBuiltAgainstTheShippedEngine()
        {
            // The install folder becomes the test binaries' folder, where the shipped examples and
            // engine are. The plug-in library stays under _dir.
            Environment.SetEnvironmentVariable("OBDEDOR_INSTALL_DIR", AppDomain.CurrentDomain.BaseDirectory);
            var tools = Plugins();
            Assert.Contains("\"examples\":[{\"name\":\"EndPlateBolted\",\"title\":\"Bolted end plate\"", Text(tools.ConnectionPlugin("list")));
            // Imports the example under a new name. The code file of the import lands in the
            // office library.
            string imported = Text(tools.ConnectionPlugin("importExample", "EndPlateBolted", newName: "JpEndPlate"));
            Assert.Contains("Imported the example EndPlateBolted as JpEndPlate revision 1 into the office library", imported);
            Assert.True(File.Exists(Path.Combine(_dir, "office-plugins", "JpEndPlate", PluginStore.CodeFile)));
            // The import builds against the engine in the install folder.
            Assert.Contains("\"success\":true,\"action\":\"build\"", Text(tools.ConnectionPlugin("build", "JpEndPlate")));
        }

        [Fact]
        public void APlacedJointAndProposedValuesAreCheckedAgainstTheRanges()
        {
            var tools = Plugins();
            tools.ConnectionPlugin("create", "JpPlate", "project", Json(Definition), Joint);
            // Inserts JpPlate on the column with the beam as secondary, with tpl 70, outside the
            // definition's 8 to 50, and commits.
            InsertComponentResultDto placed = _host.Tool<ComponentTools>().InsertComponent("connection", "JpPlate", -100000, null,
                new[] { new ComponentAttributeDto("tpl", "70", "double") }, primaryGuid: _column, secondaryGuids: new[] { _beam }, commit: true);
            // Checks the placed joint by its component guid. It reports tpl out of range and names
            // the primary's profile.
            string joint = Text(tools.ConnectionPlugin("check", joint: placed.Results[0].ComponentGuid));
            Assert.Contains("tpl (Plate thickness) = 70: out of range, allowed 8 to 50", joint);
            Assert.Contains("primary HEB300", joint);
            // A proposed tpl of 30 lies within 8 to 50, so no proposedIssues appear.
            string proposed = Text(tools.ConnectionPlugin("check", "JpPlate", values: Json("{\"tpl\": 30}")));
            Assert.DoesNotContain("proposedIssues", proposed);
            // The beam is not a joint, so the check refuses it.
            var beam = Assert.Throws<McpException>(() => tools.ConnectionPlugin("check", joint: _beam));
            Assert.Contains("is a Beam, not a joint", beam.Message);
        }

        [Fact]
        public void TheCatalogNeedsOfADefinitionAreEnsuredAndAMaterialAddedIsRecorded()
        {
            var tools = Plugins();
            // Adds a catalog section naming one material, JP_EPDM, to the definition.
            tools.ConnectionPlugin("create", "JpPlate", "project", Json(Definition.Replace("}]}",
                "}],\"catalog\":{\"materials\":[{\"name\":\"JP_EPDM\",\"type\":\"misc\",\"profileDensity\":1200,\"plateDensity\":1200}]}}")), Joint);
            // Before the ensure, the material is not found.
            string c0 = Text(tools.ConnectionPlugin("catalog", "JpPlate", catalog: "check"));
            Assert.Contains("{\"kind\":\"material\",\"name\":\"JP_EPDM\",\"status\":\"not-found\"", c0);
            // An ensure with dryRun false and confirm adds it, and a later check finds it.
            Assert.Contains("\"name\":\"JP_EPDM\",\"status\":\"added\"", Text(tools.ConnectionPlugin("catalog", "JpPlate", catalog: "ensure", dryRun: false, confirm: true)));
            Assert.Contains("\"name\":\"JP_EPDM\",\"status\":\"found\"", Text(tools.ConnectionPlugin("catalog", "JpPlate", catalog: "check")));

            // addMaterial puts JP_RUBBER into the office catalog.
            string added = Text(tools.ConnectionPlugin("catalog", catalog: "addMaterial", catalogScope: "office", confirm: true,
                item: Json("{\"name\":\"JP_RUBBER\",\"type\":\"misc\",\"profileDensity\":1200,\"plateDensity\":1200}")));
            Assert.Contains("material JP_RUBBER: added.", added);
            // It is the only office material, since this test's catalog folder is its own.
            Assert.Equal("JP_RUBBER", Assert.Single(Catalog().OfficeCatalog("list", "materials").Entries!).Name);

            // A profile derived from HEA300, with h set to 310.
            string profile = Text(tools.ConnectionPlugin("catalog", catalog: "addProfile", catalogScope: "office", dryRun: false, confirm: true,
                item: Json("{\"name\":\"JP_HEA310\",\"from\":\"HEA300\",\"values\":{\"h\":310}}")));
            Assert.Contains("the profile database was saved", profile);
            // It is written into profdb.bin in the host's folder with height 310, and the other
            // values are taken over from HEA300.
            Assert.Contains("JP_HEA310 I 310 300 8.5 14 27 A=", File.ReadAllText(Path.Combine(_host.Folder, "profdb.bin")));
        }

        [Fact]
        public void APreviewRunsTheJointThroughTheEngineOnTheMembersWithTheDefaultValues()
        {
            // Runs with the defaults, tpl 20 and mode build.
            ConnectionPreviewOutcome built = Preview(CompilePreview(), false);
            Assert.True(built.Success, built.Message);
            Assert.Equal("JpPlate built 1 object.", built.Message);
            // The one plate is PL20*200, from the ProfileString PreviewJoint builds with t = 20.
            Assert.Equal("PL20*200", Assert.Single(built.Created).Profile);
            // The joint's note names the thickness and the primary's profile.
            Assert.Equal(new[] { "plate 20 on HEB300" }, built.Notes);
            // Issues stays null when nothing was out of range.
            Assert.Null(built.Issues);
        }

        [Fact]
        public void TheEngineRefusesValuesOutOfRangeAndDeletesWhatARefusedOrFailedRunBuilt()
        {
            var preview = CompilePreview();
            // tpl 70 is above the definition's maximum of 50, so the run is refused with exactly
            // the text PluginRangeCheck gives for that value, and nothing is created.
            ConnectionPreviewOutcome range = Preview(preview, false, "tpl", 70.0);
            Assert.Equal((false, true), (range.Success, range.Refused == true));
            Assert.Equal(Assert.Single(PluginRangeCheck.Check(preview.Definition, new Dictionary<string, double> { ["tpl"] = 70 })).Text, range.Reason);
            Assert.Empty(range.Created);

            // tpl 35 is within 8 to 50 but above the member limit the joint sets: a tenth of the
            // HEB300 column's height, 300 / 10 = 30.
            ConnectionPreviewOutcome members = Preview(preview, false, "tpl", 35.0);
            Assert.Equal("tpl (Plate thickness) = 35: out of range, allowed at most 30 for these members (a tenth of the column's height)", members.Reason);
            // That one issue comes from the members source.
            Assert.Equal("members", Assert.Single(members.Issues!).Source);

            // mode refuse is refused with the joint's reason, and the plate inserted before Refuse
            // is deleted.
            ConnectionPreviewOutcome refused = Preview(preview, false, "mode", "refuse");
            Assert.Equal((true, "no room for the plate"), (refused.Refused == true, refused.Reason));
            Assert.EndsWith("(1 object made before the failure was deleted.)", refused.Message);
            // mode throw is neither a success nor a refusal, and the message names the exception.
            ConnectionPreviewOutcome thrown = Preview(preview, false, "mode", "throw");
            Assert.Equal((false, false), (thrown.Success, thrown.Refused == true));
            Assert.Contains("Joint.Build threw InvalidOperationException: boom", thrown.Message);
            // No part with a PL profile is left in the model after these runs.
            Assert.DoesNotContain(new Tekla.Structures.Model.Model().GetModelObjectSelector().GetAllObjects().OfType<Tekla.Structures.Model.Part>(), p => p.Profile.ProfileString.StartsWith("PL"));

            // The check run (the preview host's switch stays set for this assembly): issues reported, the build still runs.
            ConnectionPreviewOutcome check = Preview(preview, true, "tpl", 70.0);
            // With checkOnly, the run succeeds and reports CheckedOnly, even with tpl 70.
            Assert.Equal((true, true), (check.Success, check.CheckedOnly == true));
            // Both issues are reported, the definition range first and then the member limit. The
            // member text shows 70 where the earlier run showed 35.
            Assert.Equal(new[] { range.Reason, members.Reason!.Replace("35", "70") }, check.Issues!.Select(i => i.Text));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Tools;
using TeklaMcpServer.Services.ConnectionPlugins;
using Xunit;

namespace TeklaMcpServer.Tests.Plugins
{
    /// <summary>Connection plug-ins: a definition saved and read back through the store, its values and test cases,
    /// the dialog sketch, and the preview compiled by PluginCompiler and found by the preview host.</summary>
    [Collection("process environment")]
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The environment variables are saved on construction and restored in Dispose, because
        /// tests set them process-wide.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
        private readonly string? _install = Environment.GetEnvironmentVariable("OBDEDOR_INSTALL_DIR");
        private readonly string? _bin = Environment.GetEnvironmentVariable("OBDEDOR_TEKLA_BIN_PATH");
        private readonly string? _offline = Environment.GetEnvironmentVariable("TEKLA_MCP_SCRIPT_HOST_OFFLINE");

        /// <summary>
        /// Three parameters: a distance with range 8 to 50 and tag "t", an option with values 0 and
        /// 1, and a profile.
        /// </summary>
        private const string Definition = "{\"name\":\"EndPlateX\",\"title\":\"End plate\",\"primary\":\"Pick the column\",\"secondaries\":[\"Pick the beam\"],"
            + "\"parameters\":[{\"name\":\"tpl\",\"label\":\"Plate thickness\",\"type\":\"distance\",\"default\":20,\"min\":8,\"max\":50,\"tag\":\"t\"},"
            + "{\"name\":\"side\",\"label\":\"Side\",\"type\":\"option\",\"options\":[{\"value\":0,\"label\":\"Left\"},{\"value\":1,\"label\":\"Right\"}]},"
            + "{\"name\":\"prof\",\"label\":\"Stiffener\",\"type\":\"profile\",\"default\":\"PL10*100\"}]}";

        /// <summary>
        /// The smallest joint body: class Joint in namespace Office, whose Build only adds a note.
        /// </summary>
        private const string Joint = "namespace Office { public static class Joint { public static void Build(BelveVio.TeklaConnections.Engine.JointContext ctx) { ctx.Note(\"built\"); } } }";

        public PluginTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("OBDEDOR_INSTALL_DIR", _install);
            Environment.SetEnvironmentVariable("OBDEDOR_TEKLA_BIN_PATH", _bin);
            Environment.SetEnvironmentVariable("TEKLA_MCP_SCRIPT_HOST_OFFLINE", _offline);
            // A failed delete is swallowed, so cleanup never fails a test.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        private static PluginDefinition Parse(string json) => JsonSerializer.Deserialize<PluginDefinition>(json, PluginDefinitionRules.Json);

        [Fact]
        public void ADefinitionIsSavedAndReadBackAndABrokenOneIsRefusedOnRead()
        {
            var library = new PluginLocation("user", Path.Combine(_dir, "library"));
            // Create writes through the store and reads back. A null LoadError means the
            // definition passed its rules.
            PluginEntry saved = PluginStore.Create(library, Parse(Definition), Joint, null);
            Assert.Null(saved.LoadError);
            Assert.Equal(3, saved.Definition.Parameters.Count);

            string broken = Path.Combine(library.Folder, "Broken");
            Directory.CreateDirectory(broken);
            // These files are written straight to disk, bypassing Create, so the rules run on
            // read. All five faults come back in one LoadError and Definition is null.
            File.WriteAllText(Path.Combine(broken, "Joint.cs"), Joint);
            File.WriteAllText(Path.Combine(broken, "plugin.json"), "{\"name\":\"Broken\",\"title\":\"B\",\"kind\":\"component\",\"inputs\":[{\"type\":\"point\",\"prompt\":\"p\",\"optional\":true},{\"type\":\"wall\",\"prompt\":\"w\"}],"
                + "\"parameters\":[{\"name\":\"a\",\"label\":\"A\",\"type\":\"option\",\"tab\":\"Main\"},{\"name\":\"b\",\"label\":\"B\",\"type\":\"text\",\"min\":1}]}");
            PluginEntry read = PluginStore.Find(new[] { library }, "Broken");
            Assert.Null(read.Definition);
            Assert.Contains("inputs[1].type must be part, point, points", read.LoadError);
            Assert.Contains("inputs[1] follows an optional input", read.LoadError);
            Assert.Contains("an option parameter needs options", read.LoadError);
            Assert.Contains("tab Main is not one of the tabs", read.LoadError);
            Assert.Contains("min and max are for numbers only", read.LoadError);
            // A name must start with a letter; the hyphen makes this one unusable.
            Assert.Equal("name: 'end-plate' is not a usable name: a letter, then letters, digits or _ (at most 64 characters).",
                PluginDefinitionRules.Validate(Parse(Definition.Replace("EndPlateX", "end-plate")))[0]);
        }

        [Fact]
        public void ValuesAreTypedByTheirParametersAndTestCasesMatchTheKind()
        {
            PluginDefinition d = Parse(Definition);
            var errors = new List<string>();
            // Each value is typed by its parameter: distance to double, option to int, profile to
            // string.
            var values = PluginDefinitionRules.TypedValues(d, JsonDocument.Parse("{\"tpl\":12.5,\"side\":1,\"prof\":\"PL8*80\"}").RootElement, errors, "values");
            Assert.Empty(errors);
            Assert.Equal(new[] { "double 12.5", "int 1", "string PL8*80" }, values.Select(v => v.Kind + " " + (v.Text ?? v.Number.ToString())));
            // Errors are added to the same list, which the first call left empty. An unknown key
            // is reported with the parameter names in order.
            PluginDefinitionRules.TypedValues(d, JsonDocument.Parse("{\"side\":0.5,\"prof\":3,\"zz\":1}").RootElement, errors, "values");
            Assert.Equal(new[] { "values.side is option: give a whole number (got 0.5).", "values.prof is profile: give text.", "values.zz is not a parameter of EndPlateX (tpl, side, prof)." }, errors);
            // The max of 50 is inclusive. At 60 and 2, tpl is past its max and 2 is not an option,
            // reported in parameter order.
            Assert.Empty(PluginRangeCheck.Check(d, new Dictionary<string, double> { ["tpl"] = 50, ["side"] = 1 }));
            Assert.Equal(new[] { "tpl", "side" }, PluginRangeCheck.Check(d, new Dictionary<string, double> { ["tpl"] = 60, ["side"] = 2 }).Select(i => i.Parameter));

            var problems = new List<string>();
            // Two secondaries against one declared is a fault, and the free layout without points
            // is another.
            PluginDefinitionRules.CheckTestCase(problems, d, new PluginTestCase { Name = "free", Primary = "HEA300", Secondaries = new List<string> { "IPE300", "IPE200" }, Layout = "free" }, "tests[0]");
            Assert.Equal(new[] { "tests[0].secondaries: EndPlateX takes one secondary (profiles).", "tests[0]: the free layout needs primaryPoints (two) and secondaryPoints (two per secondary)." }, problems);
            PluginDefinition component = Parse("{\"name\":\"Anchor\",\"title\":\"A\",\"kind\":\"component\",\"inputs\":[{\"type\":\"part\",\"prompt\":\"pane\"},{\"type\":\"points\",\"prompt\":\"route\",\"optional\":true}]}");
            problems.Clear();
            // The first input is declared a part, so a point there is refused.
            PluginDefinitionRules.CheckTestCase(problems, component, new PluginTestCase { Name = "c", Inputs = new List<PluginTestInput> { new PluginTestInput { Point = new PluginPoint() } } }, "t");
            Assert.Equal(new[] { "t.inputs[0] is a part input: give a profile (and from, to)." }, problems);
            // The optional points input is not counted.
            Assert.Equal(1, PluginDefinitionRules.RequiredInputs(component));
        }

        [Fact]
        public void APictureIsParsedDrawnAndNamesItsTags()
        {
            var problems = new List<string>();
            PluginPicture.Picture picture = PluginPicture.Parse("{\"width\":200,\"height\":120,\"items\":[{\"type\":\"rect\",\"x\":10,\"y\":10,\"width\":20,\"height\":100,\"fill\":true},"
                + "{\"type\":\"line\",\"points\":[[30,60],[190,60]]},{\"type\":\"dim\",\"from\":[10,115],\"to\":[30,115],\"tag\":\"t\"},{\"type\":\"dim\",\"from\":[5,10],\"to\":[5,110],\"tag\":\"h\",\"offset\":3}]}", problems);
            Assert.Empty(problems);
            Assert.Equal(new[] { "t", "h" }, PluginPicture.Tags(picture));
            using (var image = Image.FromStream(new MemoryStream(PluginPicture.RenderPng(picture))))
                Assert.Equal(new Size(200, 120), image.Size);
            // The tag's dim from (10,115) to (30,115) places the parameter at its midpoint, (20,
            // 115).
            Assert.Contains("parameter(\"t Plate thickness\", \"tpl\", distance, number, 20, 115)", PluginGenerator.DialogText(Parse(Definition), picture));

            PluginPicture.Parse("{\"width\":5000,\"height\":100,\"items\":[{\"type\":\"arc\"},{\"type\":\"dim\",\"from\":[1,2],\"tag\":\"a\"}]}", problems);
            // Problems are reported in order: the canvas size first, then each item.
            Assert.Equal(new[] { "picture width and height must be 1 to 1200 pixels.", "picture.items[0].type must be one of line, rect, circle, text, dim.", "picture.items[1].to must be a point [x, y]." }, problems);
            problems.Clear();
            // A JSON root that is not an object parses to null.
            Assert.Null(PluginPicture.Parse("[1, 2]", problems));
        }

        [Fact]
        public void TheShimSignatureChangesWithTheDialogOnly()
        {
            PluginDefinition d = Parse(Definition);
            // The default and the revision do not change the signature; adding a parameter does.
            string before = PluginGenerator.ShimSignature(d, null);
            d.Parameters[0].Default = JsonDocument.Parse("30").RootElement;
            d.Revision = 7;
            Assert.Equal(before, PluginGenerator.ShimSignature(d, null));
            d.Parameters.Add(new PluginParameter { Name = "gap", Label = "Gap", Type = "distance" });
            Assert.NotEqual(before, PluginGenerator.ShimSignature(d, null));
        }

        [Fact]
        public void APreviewIsCompiledThroughTheEngineAndTheHostFindsItsEntry()
        {
            // The engine the exe ships beside itself.
            Directory.CreateDirectory(Path.Combine(_dir, PluginCompiler.EngineFolderName));
            // The engine sources are copied from the test's base directory, so that
            // OBDEDOR_INSTALL_DIR can point at _dir.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginCompiler.EngineFolderName), "*.cs"))
                File.Copy(file, Path.Combine(_dir, PluginCompiler.EngineFolderName, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("OBDEDOR_INSTALL_DIR", _dir);
            Environment.SetEnvironmentVariable("OBDEDOR_TEKLA_BIN_PATH", AppDomain.CurrentDomain.BaseDirectory);
            PluginDefinition d = Parse(Definition);

            PluginCompileResult none = PluginCompiler.Compile(d, "public static class Other { }", null, "h0", "P0", null, true);
            // Code with no Joint class gets the single diagnostic OBDEDOR0001.
            Assert.Equal("OBDEDOR0001", Assert.Single(none.Diagnostics).Id);
            // Calling a file deletion in the body is refused with violations, and nothing is
            // built.
            PluginCompileResult refused = PluginCompiler.Compile(d, Joint.Replace("ctx.Note(\"built\");", "System.IO.File.Delete(\"x\");"), null, "h1", "P1", null, true);
            Assert.False(refused.Success);
            Assert.NotEmpty(refused.Violations);

            string output = Path.Combine(_dir, "out");
            // The preview type name has to match the namespace the host is asked for below.
            PluginCompileResult compiled = PluginCompiler.Compile(d, Joint, null, "h2", "BelveVio.ConnPreview.EndPlateX", output, true);
            Assert.True(compiled.Success, compiled.Message);
            Assert.True(File.Exists(Path.Combine(output, PluginCompiler.BodyFile)));

            string request = Path.Combine(_dir, "request.json"), result = Path.Combine(_dir, "result.json");
            File.WriteAllText(request, JsonSerializer.Serialize(new ScriptHostRequest
            {
                PreviewAssemblyPath = compiled.DllPath, PreviewTypeName = PluginGenerator.NamespaceOf(d) + ".PreviewEntry", ResultPath = result, ArgumentsJson = "{}"
            }, ScriptWire.Options));
            // This is set only for the Run below and restored in Dispose.
            Environment.SetEnvironmentVariable("TEKLA_MCP_SCRIPT_HOST_OFFLINE", "nowatchdog");
            // The host takes the request path appended to its flag and returns 0 on success.
            Assert.Equal(0, ConnectionPreviewHost.Run(ConnectionPreviewHost.Flag + request, null));
            ScriptHostResult host = JsonSerializer.Deserialize<ScriptHostResult>(File.ReadAllText(result), ScriptWire.Options);
            Assert.Null(host.ResultError);
            Assert.Contains("\"success\":true", host.ResultJson, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace TeklaMcpServer.Tests.Plugins
{
    /// <summary>obdedor_connection_plugin through its tool class: create, get and a refused create.</summary>
    [Collection("process environment")]
    public sealed class PluginToolTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "plugin-tool-" + Guid.NewGuid().ToString("N"));
        private readonly ConnectionPluginTools _tools;

        public PluginToolTests()
        {
            var gate = new TeklaGate();
            var features = new ClientFeatures(true, null);
            var service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, gate);
            // Every folder lies under _dir, so Dispose removes all that the tool writes.
            var settings = new ConnectionPluginSettings(true, Path.Combine(_dir, "office"), Path.Combine(_dir, "user"), Path.Combine(_dir, "install"),
                Path.Combine(_dir, "bitmaps"), string.Empty, "user", true, null, Path.Combine(_dir, "config.json"));
            _tools = new ConnectionPluginTools(settings, new ScriptSettings(false, false, Path.Combine(_dir, "audit"), null),
                new ConnectionLibrarySettings("model", Path.Combine(_dir, "projects")), new OpenModelResolver(service), gate, service,
                new UserQuestions(gate, features, NullLogger<UserQuestions>.Instance), features, new SketchStore(Path.Combine(_dir, "sketches")),
                new OfficeCatalogSettings(Path.Combine(_dir, "catalog"), Path.Combine(_dir, "catalog-user"), true, false, false),
                NullLogger<ConnectionPluginTools>.Instance);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        private static string Text(CallToolResult result) => string.Join("\n", result.Content.OfType<TextContentBlock>().Select(t => t.Text));

        [Fact]
        public void ADefinitionIsCreatedWithItsSketchAndReadBack()
        {
            JsonElement definition = JsonDocument.Parse("{\"title\":\"End plate\",\"primary\":\"Pick the column\",\"secondaries\":[\"Pick the beam\"],"
                + "\"parameters\":[{\"name\":\"tpl\",\"label\":\"Plate thickness\",\"type\":\"distance\",\"default\":20,\"min\":8,\"max\":50,\"tag\":\"t\"}]}").RootElement;
            JsonElement picture = JsonDocument.Parse("{\"width\":120,\"height\":80,\"items\":[{\"type\":\"dim\",\"from\":[10,70],\"to\":[40,70],\"tag\":\"t\"}]}").RootElement;
            // The definition carries no name; the name comes from the "EndPlateX" argument.
            CallToolResult created = _tools.ConnectionPlugin("create", "EndPlateX", "user", definition, "public static class Joint { public static void Build(object ctx) { } }", picture: picture);
            // IsError may be null, so NotEqual(true) accepts both null and false.
            Assert.NotEqual(true, created.IsError);
            Assert.Contains("revision 1", Text(created));
            // The sketch comes back rendered as one image block.
            Assert.Single(created.Content.OfType<ImageContentBlock>());

            CallToolResult got = _tools.ConnectionPlugin("get", "EndPlateX", "user");
            Assert.NotEqual(true, got.IsError);
            // Get returns the dialog text JSON-escaped. The dim from (10,70) to (40,70) places it
            // at (25,70).
            Assert.Contains("parameter(\\\"t Plate thickness\\\", \\\"tpl\\\", distance, number, 25, 70)", Text(got));

            // Both faults, the unknown type "weight" and the missing Joint class, come back in one
            // exception.
            var refused = Assert.Throws<ModelContextProtocol.McpException>(() => _tools.ConnectionPlugin("create", "Other", "user", JsonDocument.Parse("{\"title\":\"T\",\"primary\":\"p\",\"secondaries\":[\"s\"],\"parameters\":[{\"name\":\"a\",\"label\":\"A\",\"type\":\"weight\"}]}").RootElement, "class Nothing { }"));
            Assert.Contains("parameters[0].type must be one of", refused.Message);
            Assert.Contains("Joint.cs declares no class named Joint", refused.Message);
            // A refused create leaves no folder behind.
            Assert.False(Directory.Exists(Path.Combine(_dir, "user", "Other")));
        }
    }
}

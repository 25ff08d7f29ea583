using System;
using System.IO;
using System.Linq;
using ModelContextProtocol;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Semantic
{
    /// <summary>
    /// Semantic search over tools, attributes and component types, on the embedding model the build takes out of its
    /// package beside the program (models/model.onnx, models/vocab.txt), through the tool classes the start makes.
    /// </summary>
    [Collection("process environment")]
    public sealed class SemanticSearchTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void ToolsAreFoundByTheJobTheyDo()
        {
            var tools = _host.Tool<SemanticSearchTools>();
            var found = tools.FindTools("export drawings to PDF", 3);
            Assert.Equal("obdedor_export_drawings_pdf", found.Results[0].Tool);
            Assert.True(found.Results[0].Score > found.Results[1].Score);
            Assert.True(found.CatalogSize > 100);
            Assert.Contains("query is required", Assert.Throws<McpException>(() => tools.FindTools(" ")).Message);
        }

        [Fact]
        public void AttributesAreFoundByMeaningAndAnUnknownObjectTypeIsRefused()
        {
            var tools = _host.Tool<SemanticSearchTools>();
            var found = tools.FindAttributes("the mass of the part without its coating", 3);
            Assert.Contains(found.Results, hit => hit.Attribute == "WEIGHT_NET");
            Assert.Contains("Unknown objectType 'GIRAFFE'", Assert.Throws<McpException>(() => tools.FindAttributes("weight", 3, "GIRAFFE")).Message);
        }

        [Fact]
        public void ComponentTypesAreFoundInTheInstallationsDialogsByNumberAndByMeaning()
        {
            string root = Path.Combine(_host.Folder, "install");
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            Directory.CreateDirectory(Path.Combine(root, "inp"));
            File.WriteAllText(Path.Combine(root, "inp", "joints.inp"),
                "joint(144, j_end_plate, \"End plate\")\n{\n    tab_page(\"\", \"Plate\", 1)\n    {\n        parameter(\"Thickness\", \"tpl1\", distance, number, 0, 0)\n    }\n}\n"
                + "joint(1042, j_base_plate, \"Base plate\")\n{\n    tab_page(\"\", \"Plate\", 1)\n    {\n    }\n}\n"
                + "detail(1010, d_stiffeners, \"Stiffeners\")\n{\n}\n");
            string bin = TeklaRuntimeDiagnostics.TeklaBinPath;
            bool valid = TeklaRuntimeDiagnostics.TeklaBinPathValid;
            TeklaRuntimeDiagnostics.Record(Path.Combine(root, "bin"), true, null);
            try
            {
                var tools = _host.Tool<ComponentCatalogTools>();
                var exact = tools.FindComponentTypes("1042", 2);
                Assert.Equal(1042, exact.Results[0].Number);
                Assert.Equal(1.0, exact.Results[0].Score);
                var meant = tools.FindComponentTypes("base plate under a column", 3, kind: "connection");
                Assert.Equal(new[] { 1042, 144 }, meant.Results.Select(r => r.Number));
                Assert.Equal(3, meant.CatalogSize);
            }
            finally
            {
                TeklaRuntimeDiagnostics.Record(bin, valid, null);
            }
        }
    }
}

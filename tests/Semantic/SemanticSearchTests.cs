using System;
using System.IO;
using System.Linq;
using ModelContextProtocol;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Semantic
{
    /// <summary>
    /// Semantic search over tools, attributes and component types, on the embedding model the build takes out of its
    /// package beside the program (models/model.onnx, models/vocab.txt), through the tool classes the start makes,
    /// with the host's bin folder recorded as the start records it: the host stand-in's, whose data lie beside the tests.
    /// </summary>
    [Collection("process environment")]
    public sealed class SemanticSearchTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();
        /// <summary>
        /// Field initialisers run before the constructor body, so these keep the bin folder
        /// recorded before this test replaces it; Dispose writes it back.
        /// </summary>
        private readonly string _bin = TeklaRuntimeDiagnostics.TeklaBinPath;
        private readonly bool _valid = TeklaRuntimeDiagnostics.TeklaBinPathValid;

        /// <summary>
        /// The test output folder is recorded as a valid bin folder, so the component searches read
        /// the dialog data that lie beside the tests.
        /// </summary>
        public SemanticSearchTests() => TeklaRuntimeDiagnostics.Record(AppDomain.CurrentDomain.BaseDirectory, true, null);

        public void Dispose()
        {
            TeklaRuntimeDiagnostics.Record(_bin, _valid, null);
            _host.Dispose();
        }

        [Fact]
        public void ToolsAreFoundByTheJobTheyDo()
        {
            var tools = _host.Tool<SemanticSearchTools>();
            var found = tools.FindTools("export drawings to PDF", 3);
            Assert.Equal("obdedor_export_drawings_pdf", found.Results[0].Tool);
            // The comparison is strict, so a tie at the top fails the test.
            Assert.True(found.Results[0].Score > found.Results[1].Score);
            Assert.True(found.CatalogSize > 100);
            // A query of only whitespace is refused like an empty one.
            Assert.Contains("query is required", Assert.Throws<McpException>(() => tools.FindTools(" ")).Message);
        }

        [Fact]
        public void AttributesAreFoundByMeaningWithTheirTypeAndUnitAndAnUnknownObjectTypeIsRefused()
        {
            var tools = _host.Tool<SemanticSearchTools>();
            var found = tools.FindAttributes("the mass of the part without its coating", 3, "PART");
            var net = Assert.Single(found.Results, hit => hit.Attribute == "WEIGHT_NET");
            Assert.Equal(("DOUBLE", "kg"), (net.DataType, net.Unit));
            Assert.Contains("Unknown objectType 'GIRAFFE'", Assert.Throws<McpException>(() => tools.FindAttributes("weight", 3, "GIRAFFE")).Message);
        }

        [Fact]
        public void ComponentTypesAreFoundInTheInstallationsDialogsByNumberAndByMeaningAndDescribed()
        {
            var tools = _host.Tool<ComponentCatalogTools>();
            var exact = tools.FindComponentTypes("1004", 2);
            Assert.Equal(1004, exact.Results[0].Number);
            // An exact match on the component number gets the full score of 1.0.
            Assert.Equal(1.0, exact.Results[0].Score);
            var meant = tools.FindComponentTypes("base plate under a column", 2, kind: "detail");
            Assert.Equal(1004, meant.Results[0].Number);
            // With kind "detail", five entries are searched in the data beside the tests.
            Assert.Equal(5, meant.CatalogSize);
            var described = Assert.IsType<ComponentTypeDetailDto>(tools.DescribeComponentType(144));
            Assert.Contains(described.Fields, f => f.Label == "Plate thickness" && f.Attribute == "plate_thickness" && f.Type == "double");
        }
    }
}

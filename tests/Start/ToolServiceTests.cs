using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Start
{
    /// <summary>
    /// Tools as the program's own service collection builds them (the MCP host makes each tool class from it),
    /// behind the terms and licence check of the call filter, on a model made in the host stand-in.
    /// </summary>
    [Collection("process environment")]
    public sealed class ToolServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own host and model
        /// folder.
        /// </summary>
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        private T Tool<T>() => _host.Tool<T>();

        [Fact]
        public void PartsCreatedByTheToolAreReadBackAndDrawn()
        {
            // A beam takes two points. A column takes one point plus a height.
            var created = Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2", Name: "RAFTER"),
                new PartItemDto("column", new[] { new PartPointDto(0, 0, 0) }, "HEB300", "S355J2", Height: 3000),
            });
            Assert.All(created.Parts, p => Assert.True(p.Success, p.Message));

            string beam = created.Parts[0].Guid;
            // The part is read back by the GUID the create answered, not by its name.
            string read = JsonSerializer.Serialize(Tool<PropertyTools>().GetObjectProperties(new[] { beam }));
            Assert.Contains("RAFTER", read);
            Assert.Contains("HEA300", read);

            var drawing = Tool<DrawingManagementTools>().CreateDrawing("part", partGuid: beam);
            Assert.True(drawing.Success, drawing.Message);
            string listed = JsonSerializer.Serialize(Tool<DrawingManagementTools>().FindDrawings());
            Assert.Contains(drawing.Mark ?? "?", listed);
        }

        [Fact]
        public void TheHistoryAndViewFitSwitchesOfTheEnvironmentAreRead()
        {
            // Both variables are set before the host is built, because the settings are read when
            // the services are made.
            Environment.SetEnvironmentVariable(HistorySettings.RecordCallsVariable, "false");
            Environment.SetEnvironmentVariable(ViewAutoFitSettings.ModeVariable, "off");
            try
            {
                using var host = new ToolHost();
                Assert.False(host.Service<HistorySettings>().RecordCalls);
                Assert.False(host.Service<ViewAutoFitSettings>().Enabled);
            }
            finally
            {
                // Both variables are cleared rather than restored, so they must be unset when this
                // test begins.
                Environment.SetEnvironmentVariable(HistorySettings.RecordCallsVariable, null);
                Environment.SetEnvironmentVariable(ViewAutoFitSettings.ModeVariable, null);
            }
        }

        [Fact]
        public void ARelativePictureFolderIsNamedInThePictureMessage()
        {
            // Images are off, so the relative folder is reported as not used instead of being
            // resolved.
            using var host = new ToolHost("{\"output\": {\"images\": false, \"folder\": \"pictures\"}}");
            var server = McpServer.Create(new StreamServerTransport(Stream.Null, Stream.Null), new McpServerOptions());
            // ClientFeaturesInfo needs a request context, so one is built here for a tools/call of
            // its own name.
            var call = new RequestContext<CallToolRequestParams>(server, new JsonRpcRequest { Method = "tools/call" }, new CallToolRequestParams { Name = ClientFeatureTools.ToolName });
            var images = host.Tool<ClientFeatureTools>().ClientFeaturesInfo(call).Features.Single(f => f.Feature == "images");
            Assert.Contains("output.folder pictures is not used", images.ServerUses);
        }
    }
}

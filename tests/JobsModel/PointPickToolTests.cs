using System;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>Picking a point: the model pick answers a cancel as such, the drawing pick needs an open drawing.</summary>
    [Collection("process environment")]
    public sealed class PointPickToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void ACancelledModelPickIsReportedAndADrawingPickWithoutADrawingIsRefused()
        {
            var tools = _host.Tool<PointPickTools>();
            var picked = tools.PickPointInModel("base point");
            Assert.True(picked.Cancelled);
            Assert.Null(picked.Point);
            var refused = Assert.ThrowsAny<Exception>(() => tools.PickPointInDrawing());
            Assert.True(refused.Message.Contains("No drawing is open"), refused.Message);
        }
    }
}

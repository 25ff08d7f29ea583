using System;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>Picking points in the model and in a drawing, and selecting a part in the open drawing.</summary>
    [Collection("process environment")]
    public sealed class PointPickToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void ACancelledModelPickIsReportedAndADrawingPickWithoutADrawingIsRefused()
        {
            var tools = _host.Tool<PointPickTools>();
            // The model pick comes back as cancelled, with no point.
            var picked = tools.PickPointInModel("base point");
            Assert.True(picked.Cancelled);
            Assert.Null(picked.Point);
            // No drawing has been opened yet, so the drawing pick must be refused.
            var refused = Assert.ThrowsAny<Exception>(() => tools.PickPointInDrawing());
            Assert.True(refused.Message.Contains("No drawing is open"), refused.Message);
        }

        [Fact]
        public void InAnOpenDrawingThePartIsSelectedAndAPickIsAnswered()
        {
            var frame = new StandInFrame(_host);
            var drawings = _host.Tool<DrawingManagementTools>();
            var drawing = drawings.CreateDrawing("part", partGuid: frame.Beam);
            Assert.True(drawing.Success, drawing.Message);
            // The drawing has to be open before selecting in it with inDrawing "objects".
            drawings.ActiveDrawing("open", drawingHandle: drawing.DrawingHandle);

            var selected = _host.Tool<SelectionTools>().SelectObjects(new[] { frame.Beam }, inDrawing: "objects");
            // The selection reports the open drawing by the mark that creation returned.
            Assert.Equal((1, drawing.Mark), (selected.SelectedCount, selected.Drawing));
            // A pick in an open drawing is answered with a result, here a cancelled one, instead
            // of being refused.
            Assert.True(_host.Tool<PointPickTools>().PickPointInDrawing().Cancelled);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;
using static TeklaMcpServer.Tests.JobsDrawings.DrawingJobsTests;

namespace TeklaMcpServer.Tests.JobsDrawings
{
    /// <summary>
    /// The model view, snapshot, visualization and DXF tools (views, visualization, drawings) as the program's own
    /// service collection builds them, on a beam made with the tools in the host stand-in.
    /// </summary>
    [Collection("process environment")]
    public sealed class ViewJobsTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();
        private readonly string _beam;

        public ViewJobsTests()
        {
            InstanceGuard.NoteModel(null, null);
            // Every test starts from this one 6 m HEA300 beam, running along x from 0 to 6000 at z
            // = 3000.
            var created = _host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2"),
            });
            _beam = created.Parts.Single().Guid;
        }

        public void Dispose() => _host.Dispose();

        private T Tool<T>() => _host.Tool<T>();

        [Fact]
        public void ModelViewsAreCreatedListedFittedAndDeleted()
        {
            var views = Tool<ModelViewTools>();
            // The level comes in as text and ends up as the z of the view plane.
            var plan = Json(views.ManageModelViews(kind: "plan", name: "PLAN +3000", level: "3000"));
            Assert.Equal(3000, plan.GetProperty("view").GetProperty("planePoint").GetProperty("z").GetDouble(), 3);
            Assert.Contains(Tool<ViewTools>().GetViews(), v => v.Name == "PLAN +3000");
            // A second view with a name already in use is refused, not renamed or replaced.
            Assert.ThrowsAny<Exception>(() => views.ManageModelViews(kind: "plan", name: "PLAN +3000", level: "3000"));

            var fit = views.FitWorkArea(new[] { "PLAN +3000" }, margin: 500);
            Assert.True(fit.Views.Single().Changed);
            // The beam ends at x = 6000, so the 500 margin puts the fitted work area's far corner
            // at 6500.
            Assert.Equal(6500, fit.Views[0].After!.MaxPoint.X, 3);

            var deleted = Json(views.ManageModelViews(action: "delete", names: new[] { "PLAN +3000" }, confirm: true));
            Assert.Equal(1, deleted.GetProperty("deleted").GetInt32());
            Assert.DoesNotContain(Tool<ViewTools>().GetViews(), v => v.Name == "PLAN +3000");
        }

        [Fact]
        public void AroundViewTakesItsDepthFromTheObjectsBox()
        {
            var views = Tool<ModelViewTools>();
            var far = _host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 5000, 3000), new PartPointDto(6000, 5000, 3000) }, "HEA300", "S355J2"),
            }).Parts.Single().Guid;
            // The second beam lies 5000 away along y, across the front viewing direction, so
            // together the two beams set the depth.
            var front = Json(views.ManageModelViews(kind: "around", name: "FRONT", guids: new[] { _beam, far }, direction: "front"));
            // Equal depth up and down means the view plane sits in the middle of the objects' box.
            Assert.Equal(3150, front.GetProperty("view").GetProperty("depthUp").GetDouble(), 3);
            Assert.Equal(3150, front.GetProperty("view").GetProperty("depthDown").GetDouble(), 3);
        }

        [Fact]
        public void ViewDepthIsCountedFromTheViewPlane()
        {
            var views = Tool<ModelViewTools>();
            views.ManageModelViews(kind: "plan", name: "PLAN +3000", level: "3000");
            // The beam lies on the 3000 level itself, so a plan there leaves no part outside its
            // depth.
            Assert.Equal(0, Tool<ViewTools>().GetViews().Single(v => v.Name == "PLAN +3000").PartsOutsideDepth);

            views.ManageModelViews(kind: "around", name: "BEAM 3D", guids: new[] { _beam }, margin: 0);
            // This beam is added after the view exists and lies 3000 below the one the view was
            // built around.
            _host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 0), new PartPointDto(6000, 0, 0) }, "HEA300", "S355J2"),
            });
            var fit = views.FitWorkArea(new[] { "BEAM 3D" }, margin: 100).Views.Single();
            // Down far exceeds up because the added beam lies below the view plane; both depths
            // are measured from that plane, not from the model origin.
            Assert.Equal(2955, fit.DepthAfter!.Down, 3);
            Assert.Equal(245, fit.DepthAfter.Up, 3);
        }

        [Fact]
        public void SnapshotsOfModelViewsHaveTheAskedWidth()
        {
            var snapshots = Tool<ViewSnapshotTools>();
            Assert.Equal(400, PngWidth(Json(snapshots.SnapshotView(guids: new[] { _beam }, widthPx: 400))));
            string name = Tool<ViewTools>().GetViews().First().Name;
            Assert.Equal(300, PngWidth(Json(snapshots.SnapshotView(viewName: name, widthPx: 300))));
        }

        [Fact]
        public void ASnapshotAroundALongAndAShortPartSaysTheLongOneMakesTheFrame()
        {
            // A plate only 200 long, set beside the 6 m beam.
            var plate = Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, -100, 3000), new PartPointDto(0, 100, 3000) }, "PL20*300", "S355J2"),
            }).Parts.Single().Guid;
            string answer = Json(Tool<ViewSnapshotTools>().SnapshotView(guids: new[] { _beam, plate }, widthPx: 400)).GetRawText();
            // The answer explains the framing by naming the long part.
            Assert.Contains("so it is 6 m long because of", answer);
        }

        [Fact]
        public void ASnapshotNotSentInlineIsWrittenToTheOutputFolder()
        {
            string pictures = Path.Combine(_host.Folder, "pictures");
            // A second host with inline images off, so the picture has to go to a file in the
            // given folder. The folder is JSON-serialized so that backslashes in the path are
            // escaped.
            using var host = new ToolHost("{\"output\": {\"images\": false, \"folder\": " + JsonSerializer.Serialize(pictures) + "}}");
            var created = host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2"),
            });
            host.Tool<ViewSnapshotTools>().SnapshotView(guids: new[] { created.Parts[0].Guid });
            Assert.Single(Directory.GetFiles(pictures, "*.png"));
        }

        [Fact]
        public void A3dSnapshotLooksFromItsCameraNotFromAbove()
        {
            var snapshots = Tool<ViewSnapshotTools>();
            // Pulls the base64 data of the first image item out of the tool's content list.
            string Picture(string direction, double? elevation) => Json(snapshots.SnapshotView(guids: new[] { _beam }, direction: direction, elevation: elevation, widthPx: 400))
                .GetProperty("content").EnumerateArray().First(c => c.GetProperty("type").GetString() == "image").GetProperty("data").GetString()!;
            // Different image data shows that the 3D camera, and not the plan direction, made the
            // picture.
            Assert.NotEqual(Picture("plan", null), Picture("3d", 30));
            Assert.NotEqual(Picture("top", null), Picture("3d", null));
        }

        [Fact]
        public void ObjectsAreColouredAndTemporaryGeometryDrawnAndCleared()
        {
            var tools = Tool<VisualizationTools>();
            Assert.Equal(1, Json(tools.VisualizeObjects("color", new[] { _beam }, red: 255, green: 0, blue: 0)).GetProperty("affected").GetInt32());
            var drawn = tools.DrawTemporaryGeometry(
                lines: new[] { new TemporaryLineDto(new LocationDto(0, 0, 0), new LocationDto(1000, 0, 0)) },
                markers: new[] { new LocationDto(0, 0, 3000) });
            // One line and one marker are asked for, and each must get its own graphic id.
            Assert.Equal(drawn.Requested, drawn.GraphicIds.Count);
            Assert.True(Json(tools.VisualizeObjects("clear", graphicIds: drawn.GraphicIds)).GetProperty("success").GetBoolean());
            // The redraw counts one view.
            Assert.Equal(1, Json(tools.VisualizeObjects("redraw")).GetProperty("redrawn").GetInt32());
        }

        [Fact]
        public void DxfFileIsReadFromAnAbsolutePath()
        {
            string dxf = Path.Combine(_host.Folder, "plate.dxf");
            // DXF is written as group-code and value lines. The LINE is on layer 0 and the CIRCLE
            // on layer HOLES, which gives the two layers checked below. The empty last item ends
            // the file with a newline.
            File.WriteAllText(dxf, string.Join("\n", "0", "SECTION", "2", "ENTITIES",
                "0", "LINE", "8", "0", "10", "0", "20", "0", "30", "0", "11", "300", "21", "0", "31", "0",
                "0", "CIRCLE", "8", "HOLES", "10", "50", "20", "50", "30", "0", "40", "11",
                "0", "ENDSEC", "0", "EOF", ""));
            var read = Tool<DxfTools>().ReadDxf(dxf);
            Assert.True(read.Success, read.Message);
            Assert.Contains("2 layer(s)", read.Message);
        }
    }
}

using System;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>The grid tools (create, list, resolve, parts at a grid point) on a grid made with them.</summary>
    [Collection("process environment")]
    public sealed class GridToolTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own host, and the host is disposed after the test.
        /// </summary>
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void AGridIsCreatedListedAndResolvedAndFindsThePartsOnIt()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<GridTools>();
            Assert.Null(frame.Grid.Warnings);
            Assert.Equal(new double?[] { 0, 6000, 12000 }, frame.Grid.Lines.Where(l => l.Direction == "x-line").Select(l => l.Position));

            var grids = tools.GetGrids();
            Assert.Equal(frame.Grid.Guid, Assert.Single(grids.Grids).Guid);

            var resolved = Assert.Single(tools.ResolveGridPoints(new[] { new LocationDto(Grid: "B/2", Level: "+3000", Dx: 150) }).Resolved);
            Assert.Equal(new PointDto(6150, 5000, 3000), resolved.Point);

            var atB1 = tools.GetPartsAtGrid("B/1", level: "+3000", radius: 200);
            Assert.Contains(atB1.Parts, p => p.Guid == frame.Column2 && p.Kind == "vertical");
            Assert.Contains(atB1.Parts, p => p.Guid == frame.Beam);
            Assert.DoesNotContain(atB1.Parts, p => p.Guid == frame.Plate);
        }

        [Fact]
        public void ARotatedGridIsBuiltAsPlannedAndItsPointsAreTurned()
        {
            var tools = _host.Tool<GridTools>();
            // The grid's local point (4000, 4000) for Q/9 is turned 30° about the origin and then
            // shifted by it.
            var grid = tools.CreateGrid("0 4000", "0 4000", "0", "P Q", "8 9", "+0", origin: new PointDto(100000, 0, 0), rotationDegrees: 30);
            Assert.Equal(grid.PlannedLines.Select(l => (l.Label, l.Direction, l.Through?.X, l.Through?.Y)),
                grid.Lines.Select(l => (l.Label, l.Direction, l.Through?.X, l.Through?.Y)));
            var point = Assert.Single(tools.ResolveGridPoints(new[] { new LocationDto(Grid: "Q/9", Z: 0) }).Resolved).Point!;
            // 4000·cos30 − 4000·sin30 = 1464.1 and 4000·sin30 + 4000·cos30 = 5464.1, each added to
            // the origin (100000, 0).
            Assert.Equal((101464.1, 5464.1), (Math.Round(point.X, 1), Math.Round(point.Y, 1)));
        }

        [Fact]
        public void ASecondGridWithTheSameLabelsIsWarnedAboutAndAWrongLabelCountIsRefused()
        {
            var tools = _host.Tool<GridTools>();
            Assert.Null(tools.CreateGrid("0 6000", "0 5000", "0", "A B", "1 2", "+0").Warnings);
            // Reusing the same labels at another origin is only warned about, and the grid is
            // still created.
            var again = tools.CreateGrid("0 4000", "0 4000", "0", "A B", "1 2", "+0", origin: new PointDto(3000, 0, 0));
            Assert.Contains(again.Warnings, w => w.Contains("labels A, B, 1, 2 already exist"));

            // Three x positions against two x labels must be refused, and the message names the
            // labelX argument.
            var ex = Assert.ThrowsAny<Exception>(() => tools.CreateGrid("0 6000 6000", "0", "0", "A B", "1", "+0"));
            Assert.Contains("labelX", ex.Message);
        }
    }
}

using System;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>
    /// A small frame made with the tools on the host stand-in: grid A-C by 1-2 with levels +0 and +3000, a beam
    /// A/1-B/1 at +3000 (RAFTER, HEA300), columns on A/1 and B/1 (HEB300, 3000 high) and a 400 x 400 base plate.
    /// </summary>
    internal sealed class StandInFrame
    {
        public StandInFrame(ToolHost host)
        {
            var grid = host.Tool<GridTools>().CreateGrid("0 6000 6000", "0 5000", "0 3000", "A B C", "1 2", "+0 +3000");
            Assert.True(grid.Success, grid.Message);
            Grid = grid;
            var created = host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(Grid: "A/1", Level: "+3000"), new PartPointDto(Grid: "B/1", Level: "+3000") }, "HEA300", "S355J2", Name: "RAFTER"),
                new PartItemDto("column", new[] { new PartPointDto(Grid: "A/1", Z: 0) }, "HEB300", "S355J2", Height: 3000),
                new PartItemDto("column", new[] { new PartPointDto(Grid: "B/1", Z: 0) }, "HEB300", "S355J2", Height: 3000),
                new PartItemDto("plate", new[] { new PartPointDto(0, 0, 0), new PartPointDto(400, 0, 0), new PartPointDto(400, 400, 0), new PartPointDto(0, 400, 0) }, "PL20", "S355J2"),
            });
            Assert.All(created.Parts, p => Assert.True(p.Success, p.Message));
            Parts = created;
            string[] guids = created.Parts.Select(p => p.Guid).ToArray();
            (Beam, Column, Column2, Plate) = (guids[0], guids[1], guids[2], guids[3]);
        }

        public CreateGridResultDto Grid { get; }

        public CreatePartsResultDto Parts { get; }

        public string Beam { get; }

        public string Column { get; }

        public string Column2 { get; }

        public string Plate { get; }
    }
}

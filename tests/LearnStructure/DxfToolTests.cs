using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.LearnStructure
{
    /// <summary>The DXF tool on small drawings: plate sizes and a region keeping one, a column's member, a block's placement.</summary>
    public class DxfToolTests
    {
        /// <summary>
        /// A closed four-vertex LWPOLYLINE on layer PLATES: group 90 is the vertex count, flag 1 in
        /// group 70 closes it, and each 10/20 pair is a corner.
        /// </summary>
        private static string Rectangle(double x, double y, double w, double h)
            => string.Join("\n", "0", "LWPOLYLINE", "8", "PLATES", "90", "4", "70", "1",
                "10", x.ToString(), "20", y.ToString(), "10", (x + w).ToString(), "20", y.ToString(),
                "10", (x + w).ToString(), "20", (y + h).ToString(), "10", x.ToString(), "20", (y + h).ToString());

        private static string Line(double x1, double y1, double x2, double y2)
            => string.Join("\n", "0", "LINE", "8", "STEEL", "10", x1.ToString(), "20", y1.ToString(), "11", x2.ToString(), "21", y2.ToString());

        [Fact]
        public void PlatesAreMeasuredAndARegionKeepsOnlyThoseItMeets()
        {
            string path = Path.Combine(Path.GetTempPath(), "ls-plates-" + Guid.NewGuid().ToString("N") + ".dxf");
            // Plates of 300 x 200 at the origin and 400 x 250 spanning x 1000 to 1400. The region
            // from (900, -100) to (1500, 300) meets only the second.
            File.WriteAllText(path, string.Join("\n", "0", "SECTION", "2", "ENTITIES",
                Rectangle(0, 0, 300, 200), Rectangle(1000, 0, 400, 250), "0", "ENDSEC", "0", "EOF") + "\n");
            var tool = new DxfTools(NullLogger<DxfTools>.Instance, new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate()));

            var all = tool.ReadDxf(path, what: "plates");
            var near = tool.ReadDxf(path, what: "plates", region: new DxfRegionInputDto(900, -100, 1500, 300));

            Assert.True(all.Success, all.Message);
            // Width and height are compared as long and short side, so either orientation of a
            // plate passes.
            Assert.Equal(new[] { (300.0, 200.0), (400.0, 250.0) }, all.Plates.Select(p => (Math.Max(p.Width, p.Height), Math.Min(p.Width, p.Height))).OrderBy(s => s.Item1));
            var plate = Assert.Single(near.Plates);
            Assert.Equal(400, Math.Max(plate.Width, plate.Height));
        }

        [Fact]
        public void AColumnWhoseLinesLeanAHairEachWayIsOneMember()
        {
            // The left line is drawn in two pieces leaning opposite ways, the right line leans as
            // the first piece does; a base line lies between them in angle.
            string path = Path.Combine(Path.GetTempPath(), "ls-column-" + Guid.NewGuid().ToString("N") + ".dxf");
            File.WriteAllText(path, string.Join("\n", "0", "SECTION", "2", "ENTITIES",
                Line(0, 0, 0.1, 1500), Line(0.1, 1500, 0, 3000), Line(200, 0, 201, 3000), Line(-500, -100, 700, -100), "0", "ENDSEC", "0", "EOF") + "\n");
            var tool = new DxfTools(NullLogger<DxfTools>.Instance, new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate()));

            var read = tool.ReadDxf(path, what: "members", widths: new[] { 200.0 });

            Assert.True(read.Success, read.Message);
            Assert.Equal(3, Assert.Single(read.Members).SourceLines.Count);
        }

        [Fact]
        public void ABlockDrawnFarFromItsBasePointGivesItsPlacementFromTheBaseWhateverTheOrigin()
        {
            string path = Path.Combine(Path.GetTempPath(), "ls-block-" + Guid.NewGuid().ToString("N") + ".dxf");
            // Block FAR has its base point at 0,0,0 but its only line lies at x 5000 to 5100.
            File.WriteAllText(path, string.Join("\n", "0", "SECTION", "2", "BLOCKS",
                "0", "BLOCK", "8", "0", "2", "FAR", "70", "0", "10", "0", "20", "0", "30", "0", "3", "FAR",
                Line(5000, 5000, 5100, 5000), "0", "ENDBLK", "8", "0", "0", "ENDSEC",
                "0", "SECTION", "2", "ENTITIES", Line(0, 0, 100, 0), "0", "ENDSEC", "0", "EOF") + "\n");
            var tool = new DxfTools(NullLogger<DxfTools>.Instance, new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate()));

            // The expected placement, 5000 to 5100, is the block's own coordinates from its base
            // point, neither shifted by the origin of 1000 nor doubled by the scale of 2.
            var read = tool.ReadDxf(path, what: "blocks", origin: new DxfPointInputDto(1000, 0), scale: 2);

            Assert.True(read.Success, read.Message);
            var placement = Assert.Single(read.Blocks).Placement;
            Assert.Equal((5000.0, 5100.0), (placement!.Min.X, placement.Max.X));
        }
    }
}

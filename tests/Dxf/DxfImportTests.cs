using System.IO;
using System.Linq;
using TeklaMcpServer.Dxf;
using TeklaMcpServer.Models;
using Xunit;

namespace TeklaMcpServer.Tests.Dxf
{
    /// <summary>A small ASCII DXF read through the program's reader and DwgImport's mapping.</summary>
    public class DxfImportTests
    {
        private static string Write(params string[] pairs)
        {
            // A fresh GUID in the name gives each call its own file, so tests running at once
            // never read each other's drawing.
            string path = Path.Combine(Path.GetTempPath(), "dxfimport-" + System.Guid.NewGuid().ToString("N") + ".dxf");
            // DXF alternates a group code line and a value line, so the pairs are written one per
            // line.
            File.WriteAllText(path, string.Join("\n", pairs) + "\n");
            return path;
        }

        /// <summary>
        /// One entity of each kind: a line with handle 1A, a closed three-vertex polyline with a
        /// bulge on its second vertex, a circle, a quarter arc and rotated text.
        /// </summary>
        private static readonly string[] Drawing =
        {
            "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", "AC1015", "9", "$INSUNITS", "70", "4", "0", "ENDSEC",
            "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER",
            "0", "LAYER", "2", "STEEL", "62", "1", "70", "0",
            "0", "LAYER", "2", "NOTES", "62", "-3", "70", "1",
            "0", "ENDTAB", "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "5", "1A", "8", "STEEL", "10", "0", "20", "0", "30", "0", "11", "6000", "21", "0", "31", "0",
            "0", "LWPOLYLINE", "8", "STEEL", "90", "3", "70", "1", "10", "0", "20", "0", "10", "100", "20", "0", "42", "1", "10", "100", "20", "50",
            "0", "CIRCLE", "8", "STEEL", "10", "50", "20", "25", "30", "0", "40", "10",
            "0", "ARC", "8", "STEEL", "10", "0", "20", "0", "30", "0", "40", "200", "50", "0", "51", "90",
            "0", "TEXT", "8", "NOTES", "10", "5", "20", "6", "30", "0", "40", "2.5", "1", "BEAM B1", "50", "90",
            "0", "ENDSEC", "0", "EOF",
        };

        [Fact]
        public void An_ascii_dxf_gives_its_layers_and_geometry()
        {
            // 1000 is the most entities the reader will take; this drawing has five.
            var doc = DxfReader.Read(Write(Drawing), 1000);

            Assert.Null(doc.SourceFormat);
            Assert.Equal("AC1015", doc.Version);
            Assert.Equal(4, doc.InsUnits);
            var notes = doc.Layers.Single(l => l.Name == "NOTES");
            // Layer NOTES has colour -3 and flag 70 = 1: a negative colour reads as off with
            // colour 3, and flag bit 1 as frozen.
            Assert.True(notes.Off);
            Assert.True(notes.Frozen);
            Assert.Equal(3, notes.Color);
            Assert.Equal(1, doc.Layers.Single(l => l.Name == "STEEL").Color);

            Assert.Equal(5, doc.Entities.Count);
            var line = (GLine)doc.Entities[0].Geometry;
            Assert.Equal(6000, line.B.X);
            Assert.Equal("1A", doc.Entities[0].Handle);
            var poly = (GPoly)doc.Entities[1].Geometry;
            Assert.True(poly.Closed);
            // One bulge per vertex, zero where group 42 is absent; a bulge of 1 makes the segment
            // after vertex 1 a half circle.
            Assert.Equal(new[] { 0.0, 1.0, 0.0 }, poly.Bulges);
            Assert.Equal(50, poly.V[2].Y);
            var circle = (GArc)doc.Entities[2].Geometry;
            Assert.True(circle.Full);
            Assert.Equal(10, circle.R);
            var arc = (GArc)doc.Entities[3].Geometry;
            Assert.False(arc.Full);
            Assert.Equal(90, arc.EndDeg, 6);
            var text = (GText)doc.Entities[4].Geometry;
            Assert.Equal("BEAM B1", text.Text);
            Assert.Equal(90, text.RotationDeg, 6);
            Assert.Equal("NOTES", doc.Entities[4].Layer);
        }

        [Fact]
        public void A_file_with_more_entities_than_allowed_is_refused()
        {
            // A limit of 4 is one below the five entities, so the whole read is refused and the
            // message names the count.
            var ex = Assert.Throws<System.ArgumentException>(() => DxfReader.Read(Write(Drawing), 4));
            Assert.Contains("5 entities", ex.Message);
        }
    }
}

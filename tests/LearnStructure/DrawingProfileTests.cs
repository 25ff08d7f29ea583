using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeklaMcpServer.Learn;
using Xunit;

namespace TeklaMcpServer.Tests.LearnStructure
{
    /// <summary>Drawing-profile learning: the readouts of a model's drawings made into its profile and
    /// kept in the profile store, as --learn-drawings does.</summary>
    public class DrawingProfileTests
    {
        private static DrawingReadout Drawing(string type, string name, string mark, string sheet, double scale, bool sectionPrinted)
            => new DrawingReadout
            {
                Type = type, Name = name, Mark = mark, Sheet = sheet,
                Views = new List<DrawingViewReadout>
                {
                    new DrawingViewReadout { ViewType = "TopView", Scale = scale * 2 },
                    new DrawingViewReadout { ViewType = "FrontView", Scale = scale },
                    new DrawingViewReadout { ViewType = "SectionView", Scale = scale, OnSheet = sectionPrinted },
                },
            };

        [Fact]
        public void LearnedProfileGroupsDrawingsByFamilyAndSurvivesTheStore()
        {
            var readouts = new[]
            {
                Drawing("A", "BEAM", "B1", "A3", 15, true),
                Drawing("A", "BEAM", "B2", "A3", 15, false),
                Drawing("A", "BEAM", "B3", "A2", 20, true),
                Drawing("G", "PLAN +3000", "G1", "A1", 100, true),
            };

            var profile = DrawingProfileBuilder.Build("demo", "2026-01-01T00:00:00Z", 5, readouts,
                new List<DrawingSettingsFile>(), new List<string> { "W1" });

            // The GA family leads, then the assembly drawings named BEAM.
            Assert.Equal(new[] { "G", "A" }, profile.Families.Select(f => f.Type).ToArray());
            var beams = profile.Families[1];
            Assert.Equal(3, beams.Count);
            // The scale is the front view's, before the top view's; the sheet most used leads.
            Assert.Equal("1:15", beams.Scales[0].Name);
            Assert.Equal(2, beams.Scales[0].Count);
            Assert.Equal("A3", beams.Sheets[0].Name);
            Assert.Equal("Front+Top", beams.ViewSets[0].Name);
            // A section left off its sheet is not printed.
            Assert.Equal(1, beams.ViewsOffSheet);

            string path = Path.Combine(Path.GetTempPath(), "drawing-profile-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                DrawingProfileStore.Save(path, profile);
                var loaded = DrawingProfileStore.Load(path);
                Assert.Equal(4, loaded.DrawingsRead);
                Assert.Equal(new[] { "W1" }, loaded.LeftOut);
                Assert.Equal("1:15", loaded.Families[1].Scales[0].Name);
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Null(DrawingProfileStore.Load(path));
        }
    }
}

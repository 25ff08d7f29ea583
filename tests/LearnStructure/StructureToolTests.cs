using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.LearnStructure
{
    /// <summary>The structure and learn tools on the host stand-in's model: parts inserted through the model service, then read.</summary>
    [Collection("process environment")]
    public sealed class StructureToolTests
    {
        /// <summary>
        /// Runs once before the first test of the class, so every test here builds in the same
        /// shared model.
        /// </summary>
        static StructureToolTests() => Library.StandInModel.Use();

        [Fact]
        public void DescribeStructureTellsTheInsertedFrame()
        {
            var service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate());
            var guids = service.Execute("insert a frame", model =>
            {
                var made = new List<string>();
                void Add(Point a, Point b, string profile, string name)
                {
                    var beam = new Beam(a, b) { Name = name };
                    beam.Profile.ProfileString = profile;
                    beam.Material.MaterialString = "S355";
                    // Insert returns false when the part is not made; asserting it stops the test
                    // at that part instead of later at a missing GUID.
                    Assert.True(beam.Insert());
                    made.Add(beam.Identifier.GUID.ToString());
                }
                // Away from where other tests build in the shared stand-in model, so nothing else meets the frame.
                Add(new Point(70000, 70000, 0), new Point(70000, 70000, 4000), "HEA200", "COLUMN");
                // The columns are 6000 apart, and the beam joins their tops at 4000.
                Add(new Point(76000, 70000, 0), new Point(76000, 70000, 4000), "HEA200", "COLUMN");
                Add(new Point(70000, 70000, 4000), new Point(76000, 70000, 4000), "IPE300", "BEAM");
                // A loose contour plate that no joint holds: it has no ends to place it by.
                var plate = new ContourPlate { Name = "PLATE" };
                // Three corners make a 400 x 300 triangle at z 0.
                foreach (var corner in new[] { new Point(73000, 72000, 0), new Point(73400, 72000, 0), new Point(73400, 72300, 0) })
                    plate.AddContourPoint(new ContourPoint(corner, null));
                plate.Profile.ProfileString = "PL20";
                Assert.True(plate.Insert());
                made.Add(plate.Identifier.GUID.ToString());
                // Committed before the tools read the parts back by GUID.
                model.CommitChanges();
                return made;
            });
            var tools = new StructureTools(service, LearnSettings.From(true, 0, 0, null), NullLogger<StructureTools>.Instance);

            var described = tools.DescribeStructure(guids: guids);

            Assert.True(described.Success, described.Message);
            // Four parts are read, but the plate is not a member: 3 members, 2 columns, 1 beam.
            Assert.Equal(4, described.PartsRead);
            Assert.Equal((3, 2, 1), (described.Structure.Counts.Members, described.Structure.Counts.Columns, described.Structure.Counts.Beams));
            // Nothing is joined yet, so both beam ends and both bases are left to do.
            Assert.Contains("2 HEA200 columns, 2 off grid, 4.000 m, no base detail on 2 of 2 bases", described.Text);
            // Each beam end at a column counts as a joint: 2.
            Assert.Contains("2 joints with nothing joining the pair (IPE300 beams to HEA200 columns", described.Text);
            Assert.Contains("2 column bases with no base detail", described.Text);
        }

        /// <summary>A column and a beam welded to it, committed: their GUIDs.</summary>
        private static List<string> InsertJoint(TeklaModelService service) => service.Execute("insert a joint", model =>
        {
            // Each call inserts a new column and beam at these same coordinates. The beam starts
            // 100 off the column's axis at 3000 high.
            var column = new Beam(new Point(90000, 70000, 0), new Point(90000, 70000, 4000)) { Name = "COLUMN" };
            column.Profile.ProfileString = "HEA200"; column.Material.MaterialString = "S355";
            Assert.True(column.Insert());
            var beam = new Beam(new Point(90100, 70000, 3000), new Point(96000, 70000, 3000)) { Name = "BEAM" };
            beam.Profile.ProfileString = "IPE300"; beam.Material.MaterialString = "S355";
            Assert.True(beam.Insert());
            // The 6 mm size shows up as "6 mm (1)" in the scoped weld learn.
            var weld = new Tekla.Structures.Model.Weld { MainObject = column, SecondaryObject = beam, SizeAbove = 6 };
            Assert.True(weld.Insert());
            model.CommitChanges();
            return new List<string> { column.Identifier.GUID.ToString(), beam.Identifier.GUID.ToString() };
        });

        [Fact]
        public void DesignProfileLearnReadsTheInsertedJoint()
        {
            var service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate());
            var guids = InsertJoint(service);
            var tools = new DesignLearnTools(service, LearnSettings.From(true, 0, 0, null), new ClientFeatures(false, null), new SketchStore(), NullLogger<DesignLearnTools>.Instance);

            var learned = tools.DesignProfileTool("learn", guids: guids, save: false, pictures: false);

            // IsError is a nullable bool, so NotEqual(true) passes for both null and false.
            Assert.NotEqual(true, learned.IsError);
            var text = Assert.IsType<TextContentBlock>(Assert.Single(learned.Content)).Text;
            var answer = System.Text.Json.JsonDocument.Parse(text).RootElement;
            Assert.True(answer.GetProperty("success").GetBoolean());
            // Only the two given parts are scanned, not the rest of the shared model.
            Assert.Equal(2, answer.GetProperty("partsScanned").GetInt32());
            var summary = answer.GetProperty("summary").EnumerateArray().Select(l => l.GetString()).ToList();
            Assert.Contains("Columns: HEA200 (1, 160 kg); S355.", summary);
            // The welded pair is a joint the scan found, joined by hand.
            Assert.Contains("Member joints: 1 found, 1 without a connection component.", summary);
        }

        [Fact]
        public void DescribeStructureReadsAJointWhosePlateIsWeldedToBothMembers()
        {
            var service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate());
            var guids = service.Execute("insert an end plate joint", model =>
            {
                var column = new Beam(new Point(190000, 70000, 0), new Point(190000, 70000, 4000)) { Name = "COLUMN" };
                column.Profile.ProfileString = "HEA200"; column.Material.MaterialString = "S355";
                var beam = new Beam(new Point(190110, 70000, 3000), new Point(196000, 70000, 3000)) { Name = "BEAM" };
                beam.Profile.ProfileString = "IPE300"; beam.Material.MaterialString = "S355";
                // The plate is a 10 long PL10*200 from x 190100 to 190110, ending where the beam
                // starts. Column and beam are each welded only to the plate.
                var plate = new Beam(new Point(190100, 70000, 3000), new Point(190110, 70000, 3000)) { Name = "PLATE" };
                plate.Profile.ProfileString = "PL10*200"; plate.Material.MaterialString = "S355";
                Assert.True(column.Insert() && beam.Insert() && plate.Insert());
                Assert.True(new Tekla.Structures.Model.Weld { MainObject = column, SecondaryObject = plate, SizeAbove = 6 }.Insert());
                Assert.True(new Tekla.Structures.Model.Weld { MainObject = beam, SecondaryObject = plate, SizeAbove = 5 }.Insert());
                model.CommitChanges();
                return new List<string> { column.Identifier.GUID.ToString(), beam.Identifier.GUID.ToString(), plate.Identifier.GUID.ToString() };
            });
            var tools = new StructureTools(service, LearnSettings.From(true, 0, 0, null), NullLogger<StructureTools>.Instance);

            var described = tools.DescribeStructure(guids: guids);

            Assert.DoesNotContain(described.Notes, n => n.Contains("stopped part way"));
            // The two welds through the plate count as one welded connection.
            Assert.Contains("Connections (by hand unless a component): welded x1", described.Text);
        }

        [Fact]
        public void AScopedLearnOfTheWeldsAloneCountsOnlyTheWeldsOfTheGivenParts()
        {
            using var host = new Start.ToolHost();
            var guids = InsertJoint(host.Service<TeklaModelService>());
            // A second joint at the same coordinates; its weld is outside the given GUIDs, so the
            // count stays one weld of 6 mm.
            InsertJoint(host.Service<TeklaModelService>());
            var tools = host.Tool<DesignLearnTools>(LearnSettings.From(true, 0, 0, null));

            var learned = tools.DesignProfileTool("learn", guids: guids, sections: new[] { "welds" }, save: false, pictures: false);

            var text = Assert.IsType<TextContentBlock>(Assert.Single(learned.Content)).Text;
            var summary = System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("summary").EnumerateArray().Select(l => l.GetString()).ToList();
            Assert.Contains(summary, l => l.StartsWith("Welds: ") && l.Contains("6 mm (1)"));
        }

        [Fact]
        public void SuggestJointTakesTheTargetsRolesWhenOnlyTheSecondarysProfileIsGiven()
        {
            using var host = new Start.ToolHost();
            var (primary, secondary) = host.Service<TeklaModelService>().Execute("insert two beams", model =>
            {
                var main = new Beam(new Point(0, 0, 3000), new Point(6000, 0, 3000)) { Profile = { ProfileString = "IPE300" } };
                // The framing beam runs along -Y and stops at y 75, half the 150 flange width of
                // an IPE300 lying along X at y 0.
                var framing = new Beam(new Point(3000, 3000, 3000), new Point(3000, 75, 3000)) { Profile = { ProfileString = "IPE200" } };
                Assert.True(main.Insert() && framing.Insert());
                model.CommitChanges();
                return (main.Identifier.GUID.ToString(), framing.Identifier.GUID.ToString());
            });
            var tools = host.Tool<DesignLearnTools>(LearnSettings.From(true, 0, 0, null));
            // No GUIDs are given, so the whole shared model is learned.
            tools.DesignProfileTool("learn", save: false, pictures: false);

            // Only the secondary's profile, IPE200, is passed, and as primaryProfile; the answer
            // takes both roles from the target beams.
            var suggested = tools.DesignProfileTool("suggest", kind: "joint", primaryProfile: "IPE200", primary: primary, secondary: secondary);

            var text = Assert.IsType<TextContentBlock>(Assert.Single(suggested.Content)).Text;
            var joint = System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("joint");
            Assert.Equal(("IPE300", "IPE200"), (joint.GetProperty("primaryProfile").GetString(), joint.GetProperty("secondaryProfile").GetString()));
        }

        [Fact]
        public void AJointWeldedMemberToMemberIsLearnedAndRebuiltAsAWeldOfTheTargetsMembers()
        {
            using var host = new Start.ToolHost();
            var guids = InsertJoint(host.Service<TeklaModelService>());
            // The second joint is the target that the recipe learned from the first is applied to.
            var target = InsertJoint(host.Service<TeklaModelService>());
            var tools = host.Tool<DesignLearnTools>(LearnSettings.From(true, 0, 0, null));
            tools.DesignProfileTool("learn", guids: guids, save: false, pictures: false);

            var suggested = tools.DesignProfileTool("suggest", kind: "joint", primaryProfile: "HEA200", secondaryProfile: "IPE300", primary: target[0], secondary: target[1]);

            // The weld reaches both members: the recipe names them, and the rebuild welds the target's.
            var text = Assert.IsType<TextContentBlock>(Assert.Single(suggested.Content)).Text;
            var rebuild = System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("joint").GetProperty("recipes")[0].GetProperty("rebuild");
            var step = Assert.Single(rebuild.GetProperty("steps").EnumerateArray());
            Assert.Equal("obdedor_create_weld", step.GetProperty("tool").GetString());
            // mainPart and secondaryPart are the target's column and beam, not the reference's.
            Assert.Equal((target[0], target[1]), (step.GetProperty("arguments").GetProperty("mainPart").GetString(), step.GetProperty("arguments").GetProperty("secondaryPart").GetString()));
        }

        [Fact]
        public void TheAnalysisReleasesOfTheConfigReachTheStructureScan()
        {
            // The config turns learning on and sets learn.analysisReleases to active.
            using var host = new Start.ToolHost("{\"learn\": {\"enabled\": true, \"analysisReleases\": \"active\"}}");
            var guids = InsertJoint(host.Service<TeklaModelService>());

            var described = host.Tool<StructureTools>().DescribeStructure(guids: guids);

            Assert.True(described.Success, described.Message);
            // The stand-in's analysis database has no analysis model: the scan says so instead of reading the ends.
            Assert.Contains(described.Notes, n => n.Contains("(learn.analysisReleases=active)"));
        }

        [Fact]
        public void DrawingProfileLearnReadsEveryDrawingOfTheModel()
        {
            // A model of its own: the drawings of other tests' models would join the families.
            using var host = new Start.ToolHost();
            var service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate());
            var gate = new TeklaGate();
            service.Execute("insert drawings", model =>
            {
                var beam = new Beam(new Point(110000, 70000, 3000), new Point(116000, 70000, 3000)) { Name = "BEAM" };
                beam.Profile.ProfileString = "IPE300"; beam.Material.MaterialString = "S355";
                Assert.True(beam.Insert());
                model.CommitChanges();
                // The beam is committed before its assembly drawing is made from its assembly.
                Assert.True(new Tekla.Structures.Drawing.GADrawing("PLAN +3000", "standard").Insert());
                Assert.True(new Tekla.Structures.Drawing.AssemblyDrawing(beam.GetAssembly().Identifier, "standard").Insert());
                return 0;
            });
            var tools = new DrawingProfileTools(new TeklaDrawingService(NullLogger<TeklaDrawingService>.Instance, gate), service, gate, NullLogger<DrawingProfileTools>.Instance);

            var learned = tools.DrawingProfile("learn");

            Assert.True(learned.Success, learned.Message);
            // Every drawing of the model is read.
            Assert.Equal("complete", learned.Status);
            // At least the two drawings made here exist, and every one of them is read.
            Assert.True(learned.DrawingsTotal >= 2 && learned.DrawingsRead == learned.DrawingsTotal);
            // One family per drawing type: every GA together, the assembly drawings by their name, each with its sheet, scale and views.
            Assert.Contains(learned.Summary, l => l.StartsWith("G (every GA): ", StringComparison.Ordinal));
            // The assembly drawing of the BEAM forms the A family.
            Assert.Contains(learned.Summary, l => l.StartsWith("A ", StringComparison.Ordinal) && l.Contains("1:15 100%; views Front 100%"));
            Assert.True(File.Exists(learned.ProfileFile));
        }
    }
}

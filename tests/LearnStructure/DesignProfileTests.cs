using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using Xunit;

namespace TeklaMcpServer.Tests.LearnStructure
{
    /// <summary>Design-profile learning and advice: a model's parts and welds learned into its profile, and
    /// another model checked against it.</summary>
    public class DesignProfileTests
    {
        /// <summary>
        /// Every part weighs 300 kg and is 5000 long whatever its end points, so the weights and
        /// "up to 5 m" in the summary follow from the counts alone.
        /// </summary>
        private static LearnPart Part(int id, string profile, double[] a, double[] b)
            => new LearnPart
            {
                Id = id, Kind = "Beam", Profile = profile, ProfileType = "I", Material = "S355", Class = "2", Name = "BEAM",
                Start = a, End = b, Height = 300, Width = 200, Weight = 300, Length = 5000,
            };

        [Fact]
        public void LearnedProfileSaysWhatTheModelUsesAndFlagsAProfileItNeverUsed()
        {
            var reference = new LearnInput();
            // Bolts are not among the sections read, which is why the profile has no bolts section
            // and the advisor notes that the reference has none.
            reference.SectionsRead.UnionWith(new[] { DesignProfileBuilder.Members, DesignProfileBuilder.Welds });
            int id = 0;
            for (int i = 0; i < 6; i++) reference.Parts.Add(Part(++id, "UC254*254*73", new double[] { i * 6000, 0, 0 }, new double[] { i * 6000, 0, 5000 }));
            // The columns take ids 1-6 and these beams 7-11; the single UB406*178*54 is 12.
            for (int i = 0; i < 5; i++) reference.Parts.Add(Part(++id, "UB406*178*60", new double[] { i * 6000, 0, 4000 }, new double[] { i * 6000 + 6000, 0, 4000 }));
            reference.Parts.Add(Part(++id, "UB406*178*54", new double[] { 0, 9000, 4000 }, new double[] { 6000, 9000, 4000 }));
            // Five 6 mm welds join column 1 to beams 7-11.
            for (int i = 0; i < 5; i++) reference.Welds.Add(new LearnWeld { Id = 100 + i, MainId = 1, SecondaryId = 7 + i, SizeAbove = 6 });
            // A second weld on the pair 1-8, already welded, gives the summary's 6 mm (5), 12 mm
            // (1).
            reference.Welds.Add(new LearnWeld { Id = 200, MainId = 1, SecondaryId = 8, SizeAbove = 12 });

            var profile = DesignProfileBuilder.Build(reference, DesignProfileBuilder.AllSections);

            // Sections never read stay out of the profile; the summary says each read one in a sentence.
            Assert.Null(profile.Bolts);
            // 6 x 300 kg = 1.8 t and 5 x 300 kg = 1.5 t; no weld is marked as shop, hence 0% shop.
            Assert.Equal(new[]
            {
                "Columns: UC254*254*73 (6, 1.8 t); S355.",
                "Beams: UB406*178*60 (5, 1.5 t, up to 5 m), UB406*178*54 (1, 300 kg, up to 5 m); S355.",
                "Welds: 6 mm (5), 12 mm (1); 0% shop.",
            }, profile.Summary);

            var target = new LearnInput();
            target.SectionsRead.Add(DesignProfileBuilder.Members);
            // HEA300 is absent from the reference, so only part 99 is flagged. Part 98 uses a
            // reference profile. Both have ProfileType "I", so the nearest I-section is named.
            target.Parts.Add(Part(99, "HEA300", new double[] { 0, 0, 0 }, new double[] { 0, 0, 5000 }));
            target.Parts.Add(Part(98, "UC254*254*73", new double[] { 6000, 0, 0 }, new double[] { 6000, 0, 5000 }));

            var (findings, _, notes) = DesignProfileAdvisor.Check(profile, target, "ref");

            var finding = Assert.Single(findings);
            Assert.Equal("profileNotInReference", finding.Kind);
            Assert.Equal(new[] { 99 }, finding.ObjectIds);
            Assert.Contains("nearest I-section there: UC254*254*73", finding.Sentence);
            // What the reference never recorded is said, not compared.
            Assert.Contains(notes, n => n.StartsWith("The reference has no bolts"));
        }

        [Fact]
        public void RebuildDraftsBothWeldsOfAPairWeldedTwice()
        {
            // Both welds name the same pair, endPlate and secondary; only their sizes differ.
            RecipeWeld Weld(double size) => new RecipeWeld { Type = "fillet", Size = size, Between = new List<List<string>> { new List<string> { "endPlate", "secondary" } } };
            var recipe = new JointRecipe
            {
                JointType = "web-side", PrimaryRole = "column", PrimaryProfile = "HEA200", SecondaryRole = "beam", SecondaryProfile = "IPE300",
                Frame = new RecipeJointFrame { Face = "web-side", PrimaryShape = "box", SecondaryShape = "I", SecondaryEndOut = 10, SecondaryHeight = 300, SecondaryWidth = 150, SecondaryFlange = 10.7, SecondaryWeb = 7.1 },
                Details = { new RecipeDetail { Role = "end plate", Thickness = 10, Parts = new List<RecipePart> { new RecipePart { Name = "endPlate", Kind = "plate", Normal = "out", Min = new double[] { 0, -250, -100 }, Max = new double[] { 10, -50, 100 } } } } },
                // The flange welds and the web welds to the end plate: two sizes between the same two parts.
                Welds = { Weld(8), Weld(5) },
            };

            RebuildPlanDto plan = JointRebuild.Plan(recipe);

            // The builder welds a pair once; the other weld follows as a step of its own.
            Assert.Equal(new[] { "obdedor_build_plate_connection", "obdedor_create_weld" }, plan.Steps.Select(s => s.Tool).ToArray());
            Assert.Equal(JointRebuild.Ready, plan.Status);
        }
    }
}

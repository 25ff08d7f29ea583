using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Structure;
using Xunit;

namespace TeklaMcpServer.Tests.LearnStructure
{
    /// <summary>The structure reading behind the structure tools: parts and grid lines made into the
    /// structure graph by the program's own builder and told as words and facts by the narrator.</summary>
    public class StructureNarrationTests
    {
        /// <summary>
        /// Width equals height, and length comes from the end points; for example, (0,0,0) to
        /// (6000,0,4000) gives about 7211.
        /// </summary>
        private static LearnPart Part(int id, string profile, string type, double[] a, double[] b, double h, double kg)
            => new LearnPart
            {
                Id = id, Kind = "Beam", Profile = profile, ProfileType = type, Material = "S355", Class = "2",
                Start = a, End = b, Height = h, Width = h, Weight = kg,
                Length = Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2) + Math.Pow(b[2] - a[2], 2)),
            };

        /// <summary>Lines 1-3 at 6 m across x, A-B at 8 m across y.</summary>
        private static List<GridLineInfo> Grid() => new List<GridLineInfo>
        {
            new GridLineInfo { Label = "1", Nx = 1, Ny = 0, D = 0 },
            new GridLineInfo { Label = "2", Nx = 1, Ny = 0, D = 6000 },
            new GridLineInfo { Label = "3", Nx = 1, Ny = 0, D = 12000 },
            new GridLineInfo { Label = "A", Nx = 0, Ny = 1, D = 0 },
            new GridLineInfo { Label = "B", Nx = 0, Ny = 1, D = 8000 },
        };

        /// <summary>
        /// Labels are "+" and the millimetre value, as "+4000"; the narration prints that level as
        /// "+4.000".
        /// </summary>
        private static LearnInput Levels(params double[] z)
            => new LearnInput { Levels = z.Select(v => new LevelInfo { Label = "+" + v, Z = v }).ToList() };

        /// <summary>Six columns on the grid's crossings, beams along X at +4.000 and one brace in bay A, 1-2; nothing joined.</summary>
        private static LearnInput BracedFrame()
        {
            // Ids start at 101: columns 101-106, X beams 107-110, Y beams 111-113, brace 114.
            var input = Levels(0, 4000);
            int id = 100;
            foreach (var x in new[] { 0.0, 6000, 12000 })
                foreach (var y in new[] { 0.0, 8000 })
                    input.Parts.Add(Part(++id, "UC254*254*73", "I", new[] { x, y, 0 }, new[] { x, y, 4000 }, 254, 300));
            foreach (var y in new[] { 0.0, 8000 })
                foreach (var x in new[] { 0.0, 6000 })
                    input.Parts.Add(Part(++id, "UB406*178*60", "I", new[] { x, y, 4000 }, new[] { x + 6000, y, 4000 }, 406, 360));
            foreach (var x in new[] { 0.0, 6000, 12000 })
                input.Parts.Add(Part(++id, "UB305*165*40", "I", new[] { x, 0, 4000 }, new[] { x, 8000, 4000 }, 305, 320));
            // The brace runs from the base of the column on A/1 to the top of the column on A/2,
            // in the plane y = 0 of grid A.
            input.Parts.Add(Part(++id, "L80*80*8", "L", new double[] { 0, 0, 0 }, new double[] { 6000, 0, 4000 }, 80, 70));
            return input;
        }

        [Fact]
        public void FrameIsToldByItsGridLevelsBracingAndWhatIsUnfinished()
        {
            var d = StructureNarration.Describe(BracedFrame(), Grid(), "demo", "whole model", false);
            var f = d.Structure;

            // Six columns, four beams along X and three along Y, and the brace make 14.
            Assert.StartsWith("'demo' (whole model): 14 members (6 columns, 7 other beams, 1 brace)", d.Text);
            Assert.Contains("6 UC254*254*73 columns on grids A-B/1-3, 4.000 m, no base detail on 6 of 6 bases.", d.Text);
            // The storey the beams stand at, with their spans along each plan direction.
            var level = Assert.Single(f.Levels, l => l.Beams > 0);
            Assert.Equal(("Level 1", "+4.000", "storey"), (level.Name, level.Level, level.Kind));
            // The four X beams each span 6000 and the three Y beams 8000.
            Assert.Equal(new[] { "along X 6.000 (4)", "along Y 8.000 (3)" }, level.Spans);
            Assert.Contains("At Level 1 (+4.000): along X 6.000 (4); along Y 8.000 (3).", d.Text);
            // The beams of each plan direction, and what they frame into.
            Assert.Equal(new[] { "Along X: 4 UB406*178*60 beams into the columns (no connection)", "Along Y: 3 UB305*165*40 beams into the columns (no connection)" },
                f.Framing.Select(r => r.Text));
            // The brace stands along X in bay A, 1-2; nothing braces Y, and no beam-to-column joint holds moment.
            Assert.Equal(new[] { "X", "Y" }, f.Stability.Select(s => s.Direction));
            Assert.Equal("braced", f.Stability[0].System);
            Assert.Equal(new[] { "grid A, 1-2" }, f.Stability[0].BracedBays);
            Assert.Equal("none found", f.Stability[1].System);
            // Nothing is joined: each beam-to-column pair and each column base is left to do, grouped by member line.
            Assert.Equal(new[] { "noConnection", "noBase" }, f.UnfinishedGroups.Select(g => g.Kind));
            Assert.StartsWith("16 joints with nothing joining the pair (mostly UB406*178*60 beams to UC254*254*73 columns", f.UnfinishedGroups[0].Text);
            // One base is left to do per column, all six standing at z 0.
            Assert.Equal(6, f.UnfinishedGroups[1].Count);
        }

        [Fact]
        public void MomentJointsFromTheAnalysisModelAreFramesOnTheirGridLinesOnlyInTheirDirection()
        {
            var input = Levels(0, 4000);
            var columns = new Dictionary<(double, double), int>();
            int id = 100, weld = 900;
            // The columns rise to 5000, above the beams at 4000.
            foreach (var x in new[] { 0.0, 6000, 12000 })
                foreach (var y in new[] { 0.0, 8000 })
                    input.Parts.Add(Part(columns[(x, y)] = ++id, "UC254*254*73", "I", new[] { x, y, 0 }, new[] { x, y, 5000 }, 254, 300));
            var ends = new AnalysisEnds { ModelName = "frame" };
            var held = new AnalysisEndCondition { Dof = new[] { "fixed", "fixed", "fixed", "fixed", "fixed", "fixed" } };
            // 127 is half the column's 254 height, which the helper also uses as its width, so
            // each beam stops at the column faces: 6000 - 2 x 127 = 5746 long.
            foreach (var y in new[] { 0.0, 8000 })
                foreach (var x in new[] { 0.0, 6000 })
                {
                    // Beams between the column faces, welded to both columns, their ends fixed in the analysis model.
                    input.Parts.Add(Part(++id, "UB406*178*60", "I", new[] { x + 127, y, 4000 }, new[] { x + 6000 - 127, y, 4000 }, 406, 360));
                    // Each beam is welded to the column at either end: 4 beams, 8 welds, 8 joints.
                    input.Welds.Add(new LearnWeld { Id = ++weld, MainId = columns[(x, y)], SecondaryId = id, SizeAbove = 8 });
                    input.Welds.Add(new LearnWeld { Id = ++weld, MainId = columns[(x + 6000, y)], SecondaryId = id, SizeAbove = 8 });
                    ends.Parts[id] = new AnalysisMemberEnds { Start = held, End = held };
                }

            var f = StructureNarration.Describe(input, Grid(), "demo", "whole model", false, new StructureBuildOptions { AnalysisEnds = ends }).Structure;

            var alongX = f.Stability.Single(s => s.Direction == "X");
            Assert.Equal("moment frames (judged from the details)", alongX.System);
            // Four beams with both ends fixed make the 8 moment joints; the beams lie at y 0 and
            // 8000, on grids A and B.
            Assert.Equal(8, alongX.MomentJoints);
            Assert.Equal(new[] { "grid A", "grid B" }, alongX.FrameLines);
            Assert.Contains("possibly moment frames on grid A, grid B (8 beam-to-column joint(s)", alongX.Text);
            Assert.Contains("from the analysis model's end conditions", alongX.Text);
            // The beams all run along X, so nothing holds the frame along Y.
            var alongY = f.Stability.Single(s => s.Direction == "Y");
            Assert.Equal(("none found", 0), (alongY.System, alongY.MomentJoints));
            // The welds are a connection made by hand, counted once per joint.
            var welded = Assert.Single(f.Connections);
            // The 8 welds are one per joint, so the connection count is 8.
            Assert.Equal(("welded", "by hand", 8), (welded.Label, welded.Kind, welded.Count));
        }

        [Fact]
        public void BeamEndWeldedShortOfTheBeamItFramesIntoIsJoinedToIt()
        {
            var input = Levels(0, 4000);
            // Columns on grid 2 at A and B; beam 103 runs along Y between their tops.
            input.Parts.Add(Part(101, "UC254*254*73", "I", new double[] { 6000, 0, 0 }, new double[] { 6000, 0, 4000 }, 254, 300));
            input.Parts.Add(Part(102, "UC254*254*73", "I", new double[] { 6000, 8000, 0 }, new double[] { 6000, 8000, 4000 }, 254, 300));
            input.Parts.Add(Part(103, "UB406*178*60", "I", new double[] { 6000, 0, 4000 }, new double[] { 6000, 8000, 4000 }, 406, 360));
            // The secondary beam stops 480 mm short of the primary's line; a weld joins the two.
            input.Parts.Add(Part(104, "UB305*165*40", "I", new double[] { 0, 4000, 4000 }, new double[] { 5520, 4000, 4000 }, 305, 320));
            input.Welds.Add(new LearnWeld { Id = 901, MainId = 101, SecondaryId = 103, SizeAbove = 8 });
            input.Welds.Add(new LearnWeld { Id = 902, MainId = 102, SecondaryId = 103, SizeAbove = 8 });
            // Only weld 903 joins beam 104 to anything; its start at x 0 meets no column.
            input.Welds.Add(new LearnWeld { Id = 903, MainId = 103, SecondaryId = 104, SizeAbove = 8 });

            var f = StructureNarration.Describe(input, Grid(), "demo", "whole model", false).Structure;

            Assert.Contains("Along X: 1 UB305*165*40 secondary beam into the UB406*178*60 primary beams (by hand: welded)", f.Framing.Select(r => r.Text));
        }

        [Fact]
        public void ShortBraceBetweenTwoBeamsThatBothCrossItIsNoFlyBrace()
        {
            var input = Levels(0, 4000);
            input.Parts.Add(Part(101, "UB305*165*40", "I", new double[] { 0, 0, 4000 }, new double[] { 0, 8000, 4000 }, 305, 320));
            // The second beam lies 1500 across and 400 lower than the first.
            input.Parts.Add(Part(102, "UB305*165*40", "I", new double[] { 1500, 0, 3600 }, new double[] { 1500, 8000, 3600 }, 305, 320));
            // The brace goes from the middle of beam 101 to the middle of beam 102, and both beams
            // run across its line; it is still counted as a brace.
            input.Parts.Add(Part(103, "L50*50*5", "L", new double[] { 0, 4000, 4000 }, new double[] { 1500, 4000, 3600 }, 50, 7));

            var d = StructureNarration.Describe(input, Grid(), "demo", "whole model", false);

            Assert.StartsWith("'demo' (whole model): 3 members (2 other beams, 1 brace)", d.Text);
        }

        [Fact]
        public void AlikeTrussesOnTwoGridLinesReadAsOneFamily()
        {
            // Trusses stand on grids 1 and 2 (x 0 and 6000), each over two columns 5000 tall.
            var input = Levels(0, 6000);
            int id = 200, weld = 5000;
            foreach (var x in new[] { 0.0, 6000 })
            {
                foreach (var y in new[] { 0.0, 8000 })
                    input.Parts.Add(Part(++id, "UC203*203*46", "I", new[] { x, y, 0 }, new[] { x, y, 5000 }, 203, 200));
                // The chords at z 6000 and 5000 span A to B, 8000. Five verticals every 2000 and
                // four diagonals make nine webs.
                int top = ++id;
                input.Parts.Add(Part(top, "SHS100*5", "M", new[] { x, 0, 6000 }, new[] { x, 8000, 6000 }, 100, 100));
                int bottom = ++id;
                input.Parts.Add(Part(bottom, "SHS100*5", "M", new[] { x, 0, 5000 }, new[] { x, 8000, 5000 }, 100, 100));
                // The web ids follow the bottom chord's, so bottom + 1 to id covers only this
                // truss's nine webs: 18 welds per truss.
                for (int k = 0; k <= 4; k++)
                    input.Parts.Add(Part(++id, "SHS60*4", "M", new[] { x, k * 2000.0, 5000 }, new[] { x, k * 2000.0, 6000 }, 60, 10));
                for (int k = 0; k < 4; k++)
                    input.Parts.Add(Part(++id, "SHS60*4", "M", new[] { x, k * 2000.0, 5000 }, new[] { x, k * 2000.0 + 2000, 6000 }, 60, 15));
                // Every web welded to both chords.
                for (int web = bottom + 1; web <= id; web++)
                    foreach (var chord in new[] { top, bottom })
                        input.Welds.Add(new LearnWeld { Id = ++weld, MainId = chord, SecondaryId = web, SizeAbove = 4 });
            }

            var d = StructureNarration.Describe(input, Grid(), "demo", "whole model", false);

            var family = Assert.Single(d.Structure.Trusses);
            Assert.Equal(2, family.Count);
            // Two alike trusses form one family of two.
            Assert.Equal(new[] { "T1 on grid 1", "T2 on grid 2" }, family.Trusses);
            Assert.Equal("1-2", family.GridLines);
            Assert.StartsWith("2 parallel-chord trusses on grids 1-2, span 8.000 m (A-B)", family.Text);
            Assert.Contains(family.Text + ".", d.Text);
            // Counts.Trusses counts trusses, not families.
            Assert.Equal(2, d.Structure.Counts.Trusses);
        }

        [Fact]
        public void TrussBesideItsGridLineTakesTheLineItsColumnsStandOn()
        {
            var input = Levels(0, 6000);
            int id = 200, weld = 5000;
            foreach (var y in new[] { 0.0, 8000 })
                input.Parts.Add(Part(++id, "UC203*203*46", "I", new[] { 0.0, y, 0 }, new[] { 0.0, y, 5000 }, 203, 200));
            // The truss stands 350 mm beside grid 1, its bottom chord welded to the column tops.
            int top = ++id, bottom = ++id;
            // The chords stand at x 350, while grid 1 is at x 0.
            input.Parts.Add(Part(top, "SHS100*5", "M", new[] { 350.0, 0, 6000 }, new[] { 350.0, 8000, 6000 }, 100, 100));
            input.Parts.Add(Part(bottom, "SHS100*5", "M", new[] { 350.0, 0, 5000 }, new[] { 350.0, 8000, 5000 }, 100, 100));
            for (int k = 0; k <= 4; k++)
                input.Parts.Add(Part(++id, "SHS60*4", "M", new[] { 350.0, k * 2000.0, 5000 }, new[] { 350.0, k * 2000.0, 6000 }, 60, 10));
            for (int k = 0; k < 4; k++)
                input.Parts.Add(Part(++id, "SHS60*4", "M", new[] { 350.0, k * 2000.0, 5000 }, new[] { 350.0, k * 2000.0 + 2000, 6000 }, 60, 15));
            for (int web = bottom + 1; web <= id; web++)
                foreach (var chord in new[] { top, bottom })
                    input.Welds.Add(new LearnWeld { Id = ++weld, MainId = chord, SecondaryId = web, SizeAbove = 4 });
            // Ids 201 and 202 are the two columns on grid 1, welded to the bottom chord at their
            // tops, z 5000.
            foreach (var column in new[] { 201, 202 })
                input.Welds.Add(new LearnWeld { Id = ++weld, MainId = column, SecondaryId = bottom, SizeAbove = 4 });

            var family = Assert.Single(StructureNarration.Describe(input, Grid(), "demo", "whole model", false).Structure.Trusses);

            // The truss is named by its columns' grid line rather than by its own x of 350.
            Assert.Equal(new[] { "T1 on grid 1" }, family.Trusses);
        }

        [Fact]
        public void AModelWithoutPartsStillNamesItsGrid()
        {
            var d = StructureNarration.EmptyModel(Grid(), new List<LevelInfo>(), "demo", "whole model");

            // A-B is one bay of 8000 and 1-3 two bays of 6000, from the grid's D values. No levels
            // are given.
            Assert.Equal("The model has no parts yet. The grid is A-B (1 bay: 8.000) by 1-3 (2 bays: 2 x 6.000).", d.Text);
            Assert.Empty(d.Graph.Nodes);
        }

        [Fact]
        public void UnfinishedItemsBeyondTheCapAreSharedRoundTheKinds()
        {
            // Eight items with ids 0-7: four of kind A, one B, three C.
            var items = "AAAABCCC".Select((k, i) => new UnfinishedItem { Kind = k.ToString(), Ids = new List<int> { i } }).ToList();

            // A cap of 5 takes one of each kind in turn (A, B, C), then A and C once B is spent. A
            // cap equal to the count keeps all eight.
            Assert.Equal("ABCAC", string.Concat(StructureNarrator.FairShare(items, 5).Select(i => i.Kind)));
            Assert.Equal(8, StructureNarrator.FairShare(items, 8).Count);
        }

        [Fact]
        public void ManyLevelsCollapseToTheirRangeButUnreadLabelsAreListed()
        {
            // Labels are levels in metres, or "low to high" ranges; five or more collapse into the lowest and highest.
            Assert.Equal("+3.000 to +15.000 (5 levels)", StructureNarrator.LevelsText(new[] { "+15.000", "+3.000", "+6.000", "+9.000", "+12.000" }));
            // The range label supplies the lowest value, +0.000; with a range among the labels the
            // count is given as heights.
            Assert.Equal("+0.000 to +12.000 (5 heights)", StructureNarrator.LevelsText(new[] { "+0.000 to +3.000", "+3.000", "+6.000", "+9.000", "+12.000" }));
            // 'roof' is not a level in metres, so the four readable labels are listed in height
            // order instead of collapsed.
            Assert.Equal("+3.000, +6.000, +9.000, +12.000", StructureNarrator.LevelsText(new[] { "+6.000", "+3.000", "+12.000", "+9.000", "roof" }));
        }
    }
}

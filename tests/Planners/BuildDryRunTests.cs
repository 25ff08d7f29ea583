using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Xunit;
using Beam = Tekla.Structures.Model.Beam;
using Model = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Tests.Planners
{
    /// <summary>A dry run of each connection builder on members made in the host stand-in's model.</summary>
    [Collection("process environment")]
    public sealed class BuildDryRunTests
    {
        /// <summary>
        /// Runs once before the first test here. An already set OBDEDOR_STANDIN_MODEL is kept;
        /// otherwise each run gets a fresh temp folder. The "process environment" collection keeps
        /// tests that touch these process-wide variables from running in parallel.
        /// </summary>
        static BuildDryRunTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBDEDOR_STANDIN_MODEL")))
            {
                string folder = Path.Combine(Path.GetTempPath(), "planners-model-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", folder);
            }
        }

        /// <summary>
        /// Every member is a level S355JR part with TOP rotation. Insert must succeed, and the GUID
        /// string returned is the identifier the specs take.
        /// </summary>
        private static string Make(string profile, Point a, Point b)
        {
            var beam = new Beam(a, b) { Profile = { ProfileString = profile }, Material = { MaterialString = "S355JR" }, Position = { Rotation = Tekla.Structures.Model.Position.RotationEnum.TOP } };
            Assert.True(beam.Insert());
            return beam.Identifier.GUID.ToString();
        }

        [Fact]
        public void AnEndPlateJointIsPlannedOnTheColumnFlange()
        {
            var model = new Model();
            var column = Make("HEB300", new Point(0, -20000, 0), new Point(0, -20000, 4000));
            // The beam starts 150 from the column axis, half the HEB300's 300 depth, which is the
            // flange face.
            var beam = Make("IPE300", new Point(150, -20000, 3000), new Point(5000, -20000, 3000));
            var spec = new EndPlateConnectionSpec(column, [beam], 20, 200, 100, 50, null, "S355JR", "8.8XOX", 20, 100,
                [50.0, 150, 300, 400], "site", 0, 0, 0, 10, null, null, null, 8, 6, 6);

            var result = EndPlateConnectionOperations.Build(model, spec, true, false, false, null, NullLogger.Instance);

            Assert.True(result.Success, string.Join(" | ", result.Problems));
            var joint = Assert.Single(result.Joints);
            Assert.StartsWith("column flange", joint.Face);
            Assert.Equal(4, joint.Rows.Count);
            Assert.Contains(joint.Parts, p => p.Role == "end_plate");
            // The column gets stiffeners planned as well.
            Assert.NotEmpty(result.Stiffeners);
        }

        [Fact]
        public void ASlottedGussetIsPlannedOnTheBeamFlange()
        {
            var model = new Model();
            var primary = Make("HEA300", new Point(-3000, 20000, 0), new Point(3000, 20000, 0));
            var brace = Make("SHS100*5", new Point(0, 20000, 0), new Point(2000, 20000, 2000));
            var spec = new GussetConnectionSpec(primary, brace, 10, null, 30, 50, 20, 20, null, 2, 10, 6, false, "S355JR", false, 10);

            var result = GussetConnectionOperations.Build(model, spec, true, false, false, null, NullLogger.Instance);

            Assert.True(result.Success, string.Join(" | ", result.Problems));
            Assert.Equal("flange", result.GussetOn);
            Assert.Equal(4, Assert.Single(result.Parts, p => p.Role == "gusset").Points.Count);
            Assert.Equal(5, result.Welds.Count);
        }

        [Fact]
        public void TwoTubesInLineArePlannedWithEndPlatesAndBolts()
        {
            var model = new Model();
            // The tube ends stop at -20 and 20, leaving a 40 mm gap about the origin, as in the
            // splice planner tests.
            var first = Make("RHS200*100*8", new Point(-3000, 40000, 0), new Point(-20, 40000, 0));
            var second = Make("RHS200*100*8", new Point(20, 40000, 0), new Point(3000, 40000, 0));
            var spec = new HollowSpliceSpec(first, second, 20, null, null, 0, "square", 0, 50, 5, 2,
                new HollowSpliceBoltPattern("sides", 2, null, null, null, null, 20, "8.8XOX", "site", null!), null!, null, "S355JR", null!, null!, false);

            var result = HollowSpliceConnectionOperations.Build(model, spec, true, false, false, null, NullLogger.Instance);

            Assert.True(result.Success, string.Join(" | ", result.Problems));
            Assert.Equal(2, result.Parts.Count);
            Assert.Equal(4, result.Bolts.Count);
        }
    }
}

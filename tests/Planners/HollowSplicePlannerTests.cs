using System;
using System.Linq;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.Planners
{
    /// <summary>The end-plate splice planner on two RHS200*100*8 along X, their ends 40 mm apart at the origin.</summary>
    public sealed class HollowSplicePlannerTests
    {
        /// <summary>
        /// Every member is 200 deep, 100 wide, with an 8 wall and Z up. The first member gets
        /// number 1 and any other 2.
        /// </summary>
        private static HollowSpliceMember Member(string role, Vec3 start, Vec3 end, string profile = "RHS200*100*8", string type = "M") =>
            new(role, role == "first" ? 1 : 2, profile, type, 200, 100, 8, start, end, new Vec3(0, 0, 1));

        private static HollowSpliceSpec Spec(double maxAngle = 2, double maxFit = 5, HollowSpliceHaunchSpec? haunches = null) =>
            new("1", "2", 20, null, null, 0, "square", 0, 50, maxFit, maxAngle,
                new HollowSpliceBoltPattern("sides", 2, null, null, null, null, 20, "8.8XOX", "site", null!), haunches!, null, "S355", null!, null!, false);

        /// <summary>
        /// The tube ends at -20 and 20 put the joint at X 0 in the middle of a 40 gap.
        /// </summary>
        private static HollowSpliceMember First() => Member("first", new Vec3(-3000, 0, 0), new Vec3(-20, 0, 0));

        private static HollowSpliceMember Second() => Member("second", new Vec3(20, 0, 0), new Vec3(3000, 0, 0));

        [Fact]
        public void TwoTubesInLineGetTwoEndPlatesBoltedOutsideTheWalls()
        {
            var plan = HollowSplicePlanner.Plan(First(), Second(), Spec());

            Assert.Empty(plan.Problems);
            Assert.Equal(("end", "start"), (plan.FirstEnd, plan.SecondEnd));
            Assert.Equal(40, plan.CurrentGap, 6);
            Assert.Equal(0, plan.FirstFit, 6);
            Assert.Equal(0, plan.SecondFit, 6);
            // Weld 0.8 x the 8 mm wall = 7; M20 (hole 22): edge 30, clear of the wall 30 (washer 19 + weld 7), pitch 60.
            Assert.Equal(7, plan.WeldSize);
            // The width is 100 + 2 x (30 + 30) = 220. The bolts sit at 50 + 30 = 80 either side,
            // hence a Y spacing of 160.
            Assert.Equal(220, plan.PlateWidth);
            Assert.Equal(215, plan.PlateHeight);
            Assert.Equal(new[] { "end plate (first)", "end plate (second)" }, plan.Plates.Select(p => p.Name));
            // The first 20 mm plate runs from its tube end at -20 to the joint at 0. Its corners
            // lie on mid-thickness, -10.
            Assert.All(plan.Plates[0].Corners, c => Assert.Equal(-10, c.X, 6));
            Assert.Equal(4, plan.Bolts.Count);
            Assert.All(plan.Bolts, b => Assert.Equal(80, Math.Abs(b.C), 6));
            Assert.All(plan.Bolts, b => Assert.Equal(30, b.TubeClearance, 6));
            var group = Assert.Single(plan.BoltGroups);
            Assert.Equal(new[] { 160.0 }, group.SpacingY);
            Assert.Equal(new[] { 60.0 }, group.SpacingX);
            Assert.Equal(2, plan.WeldCount);
        }

        [Fact]
        public void RefusesAKinkPastMaxAngleAnOffsetAxisAnotherProfileAndTooLongAFit()
        {
            // 0.1745 rad is about 10 degrees, past maxAngle 2 but within 15.
            var kinked = Member("second", new Vec3(0, 0, 0), new Vec3(3000 * Math.Cos(0.1745), 0, 3000 * Math.Sin(0.1745)));
            var atApex = Member("first", new Vec3(-3000, 0, 0), new Vec3(0, 0, 0));
            Assert.Contains(HollowSplicePlanner.Plan(atApex, kinked, Spec()).Problems, p => p.Contains("maxAngle"));
            var apex = HollowSplicePlanner.Plan(atApex, kinked, Spec(maxAngle: 15, maxFit: 50));
            Assert.Empty(apex.Problems);
            Assert.Equal(10, apex.AngleDegrees, 1);
            // E1 tilts by half the kink: sin(0.0873) is about 0.087.
            Assert.Equal(Math.Sin(0.1745 / 2), apex.E1.Z, 3);

            // The second axis runs parallel but 5 mm higher in Z.
            var offset = Member("second", new Vec3(20, 0, 5), new Vec3(3000, 0, 5));
            Assert.Contains(HollowSplicePlanner.Plan(First(), offset, Spec()).Problems, p => p.Contains("pass 5 mm apart"));

            var other = Member("second", new Vec3(20, 0, 0), new Vec3(3000, 0, 0), "RHS200*100*10");
            Assert.Contains(HollowSplicePlanner.Plan(First(), other, Spec()).Problems, p => p.Contains("allowDifferentProfiles"));

            // The joint sits in the middle of the ends' gap: ends 20 mm apart leave each 10 mm to fit.
            var short1 = Member("first", new Vec3(-3000, 0, 0), new Vec3(0, 0, 0));
            Assert.Contains(HollowSplicePlanner.Plan(short1, Second(), Spec()).Problems, p => p.Contains("maxFit"));
        }

        [Fact]
        public void HaunchesStandOnThePlateExtensionsInLineWithTheWalls()
        {
            var plan = HollowSplicePlanner.Plan(First(), Second(), Spec(haunches: new HollowSpliceHaunchSpec("sides", "walls", 10, 150, null)));

            Assert.Empty(plan.Problems);
            var haunches = plan.Plates.Where(p => p.Kind == "haunch").ToList();
            Assert.Equal(8, haunches.Count);
            // 8 haunches (2 per wall side on each plate) at 2 welds each add 16 to the 2 plate
            // welds.
            Assert.Equal(2 + 16, plan.WeldCount);
            // Each triangle: at the plate's back face, out from the wall (50) to the plate edge (110), 150 along.
            var first = haunches.First(h => h.Member == "first");
            // The triangle runs 150 back from the plate's back face at -20, to -170.
            Assert.Equal(new[] { -20.0, -20.0, -170.0 }, first.Corners.Select(c => Math.Round(c.X, 6)));
            Assert.Equal(new[] { 50.0, 110.0, 50.0 }, first.Corners.Select(c => Math.Round(Math.Abs(c.Y), 6)));

            var round = new HollowSpliceHaunchSpec("bottom", "walls", 10, 150, null);
            var tube = HollowSplicePlanner.Plan(Member("first", new Vec3(-3000, 0, 0), new Vec3(-20, 0, 0), "CHS219.1*8", "RO"),
                Member("second", new Vec3(20, 0, 0), new Vec3(3000, 0, 0), "CHS219.1*8", "RO"), Spec(haunches: round));
            // "walls" placement is refused on round tubes.
            Assert.Contains(tube.Problems, p => p.Contains("walls is for RHS/SHS"));
        }
    }
}

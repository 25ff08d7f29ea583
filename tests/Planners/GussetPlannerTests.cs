using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.Planners
{
    /// <summary>The gusset planners on plain members: a level HEA300 along X, braces at 45 degrees.</summary>
    public sealed class GussetPlannerTests
    {
        /// <summary>
        /// Both components of a unit vector at 45 degrees, about 0.7071.
        /// </summary>
        private static readonly double R = Math.Sqrt(0.5);

        /// <summary>
        /// The HEA300 runs from -3000 to 3000, so the work point at the origin is mid-span. With
        /// depth 290, the top flange's outer face is at Z 145. Half the 8.5 web is 4.25.
        /// </summary>
        private static GussetMember Primary() =>
            new("HEA300", "I", new Vec3(-3000, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 0, 1), new Vec3(0, 1, 0), 6000, 290, 300)
            { WebThickness = 8.5, FlangeThickness = 14 };

        // A brace from the work point at 45 degrees along direction (x, y, z).
        private static GussetMember Brace(double x, double y, double z, string profile = "SHS100*5", string type = "M", double depth = 100, double width = 100)
        {
            var along = new Vec3(x, y, z).Normalized();
            // A brace leaving sideways (Y) takes Z as its side vector, any other brace takes Y.
            // The third axis is side x along.
            var side = Math.Abs(y) > 0.1 ? new Vec3(0, 0, 1) : new Vec3(0, 1, 0);
            return new GussetMember(profile, type, new Vec3(0, 0, 0), along, side.Cross(along).Normalized(), side, 2828, depth, width)
            { WebThickness = 6, FlangeThickness = 10 };
        }

        private static GussetConnectionSpec Spec(double? edge = null, GussetKnifePlateSpec? knife = null, double maxEccentricity = 10) =>
            new("1", "2", 10, null, 30, 50, 20, 20, null, 2, 10, 6, false, "S355", false, maxEccentricity, GussetEdge: edge, KnifePlate: knife!);

        [Fact]
        public void ASlottedBraceInTheWebPlaneGetsOneGussetOnTheFlangeFace()
        {
            var plan = GussetPlanner.Plan(Primary(), Brace(R, 0, R), Spec());

            Assert.Empty(plan.Problems);
            Assert.Equal("flange", plan.Face);
            Assert.Equal("start", plan.BraceEnd);
            Assert.Equal(45, plan.BraceAngleDegrees, 1);
            // The brace end's near corner braceEndFromFace (50) from the flange face along the brace axis.
            Assert.Equal((145 + 50 * R) / R + 50, plan.EndStation, 1);
            Assert.Equal(200, plan.SlotLength);
            Assert.Equal(12, plan.SlotThickness);
            // The base lies on the flange's outer face, the outline in the plane through both axes.
            Assert.Equal(4, plan.GussetOutline.Count);
            Assert.All(plan.GussetOutline, p => Assert.Equal(0, p.Y, 6));
            Assert.Equal(2, plan.GussetOutline.Count(p => Math.Abs(p.Z - 145) < 1e-6));
            // This works out to 145 - 160 x 0.7071, about 31.9 mm from the work point.
            Assert.Equal((145 / R - 80) * R - 80 * R, plan.BaseFromWork, 3);
            Assert.Equal(4, plan.Welds.Count);
            Assert.Empty(plan.Warnings);

            // 20 mm from the face along the axis is 14 mm square to it: less than braceEndClearance, a warning.
            Assert.Contains(GussetPlanner.Plan(Primary(), Brace(R, 0, R), Spec() with { BraceEndFromFace = 20 }).Warnings,
                w => w.Contains("braceEndClearance"));
        }

        [Fact]
        public void ABraceSquareToTheWebGetsItsGussetOnTheWebBetweenTheFlanges()
        {
            var plan = GussetPlanner.Plan(Primary(), Brace(R, R, 0), Spec());

            Assert.Empty(plan.Problems);
            Assert.Equal("web", plan.Face);
            // FaceY 4.25 is the web's outer face, half of its 8.5 thickness.
            Assert.Equal(4.25, plan.FaceY, 6);
            Assert.Equal(2, plan.GussetOutline.Count(p => Math.Abs(p.Y - 4.25) < 1e-6));
        }

        [Fact]
        public void RefusalsOfThePlaneTheOffsetTheFaceAndTheBraceKind()
        {
            // A Y component of 0.2 puts the brace in neither the web plane nor square to it.
            var tilted = GussetPlanner.Plan(Primary(), Brace(R, 0.2, R), Spec());
            Assert.Contains(tilted.Problems, p => p.Contains("neither the plane"));

            // The brace face is moved 40 mm off the primary's axis, past maxEccentricity 10.
            var off = Brace(R, 0, R) with { StartFace = new Vec3(0, 40, 0) };
            Assert.Contains(GussetPlanner.Plan(Primary(), off, Spec()).Problems, p => p.Contains("maxEccentricity"));

            Assert.Contains(GussetPlanner.Plan(Primary(), Brace(R, 0, R), Spec() with { Face = "web" }).Problems, p => p.Contains("primaryFace web"));

            // An I-section brace without a knife plate is refused, since it cannot be slotted onto
            // the gusset.
            Assert.Contains(GussetPlanner.Plan(Primary(), Brace(R, 0, R, "HEA160", "I", 152, 160), Spec()).Problems, p => p.Contains("needs knifePlate"));
        }

        [Fact]
        public void GussetEdgeClipsTheGussetSquareToThePrimaryOrRefusesWhereItCutsTheSlot()
        {
            var clipped = GussetPlanner.Plan(Primary(), Brace(R, 0, R), Spec(edge: 100));
            Assert.Empty(clipped.Problems);
            // An edge of 100 moves the base there, and no outline corner lies behind it.
            Assert.Equal(100, clipped.BaseFromWork, 6);
            Assert.All(clipped.GussetOutline, p => Assert.True(p.X >= 100 - 1e-6));

            var cut = GussetPlanner.Plan(Primary(), Brace(R, 0, R), Spec(edge: 200));
            Assert.Contains(cut.Problems, p => p.Contains("cuts into the slot"));
        }

        [Fact]
        public void TheEdgeSearchClearsAPlateBehindTheBraceAndNotesOneItCannotClear()
        {
            var stiffener = new GussetObstacle("stiffener", new Vec3(20, -100, 145), new Vec3(40, 100, 245));
            var search = GussetPlanner.PlanClearOf(Primary(), Brace(R, 0, R), Spec(), [stiffener]);
            // The stiffener spans X 20 to 40, and the edge found is 45, past its far side.
            Assert.Equal(45, search.Edge);
            Assert.Equal(45, search.Plan.BaseFromWork, 6);

            var inTheSlot = new GussetObstacle("cap", new Vec3(150, -100, 145), new Vec3(400, 100, 245));
            var none = GussetPlanner.PlanClearOf(Primary(), Brace(R, 0, R), Spec(), [inTheSlot]);
            Assert.Null(none.Edge);
            Assert.Contains(none.Notes, n => n.Contains("cap"));

            var plan = GussetPlanner.Plan(Primary(), Brace(R, 0, R), Spec());
            // This box runs X -2000 to 60, and the edge found is 65. In both cases the edge lands
            // 5 past the obstacle.
            var beam = OrientedBox.FromFrame(new Vec3(-2000, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 0, 1), new Vec3(0, 1, 0), 2060, 300, 200);
            Assert.Equal((65.0, "beam"), GussetPlanner.EdgeClearOf(plan, new List<(string, OrientedBox?)> { ("beam", beam) }));
            // A member with no box read yields no edge.
            Assert.Null(GussetPlanner.EdgeClearOf(plan, new List<(string, OrientedBox?)> { ("unread", null) }).Edge);
        }

        [Fact]
        public void AnIhBraceIsBoltedThroughAKnifePlateBetweenTwoGussets()
        {
            var knife = new GussetKnifePlateSpec(12, 2, 60, 20, "8.8XOX", "site", Rows: 2, Gauge: 60);
            var plan = GussetPlanner.Plan(Primary(), Brace(R, 0, R, "HEA160", "I", 152, 160), Spec(knife: knife));

            Assert.Empty(plan.Problems);
            Assert.True(plan.IhBrace);
            // With a 10 mm gusset and a 12 mm knife plate, each gusset sits 11 off the axis.
            Assert.Equal(4, plan.GussetOutline2.Count);
            // The two gussets lap the knife plate either side: (gusset + knife) / 2 off the brace axis.
            Assert.Equal(22, Math.Abs(plan.Gusset2Offset - plan.GussetOffset), 6);
            Assert.Equal(plan.BoltStations[0] + 60, plan.BoltStations[1], 6);
            // 2 bolts along by 2 rows gives 4 points.
            Assert.Equal(4, plan.BoltPoints.Count);
            Assert.Equal(4, plan.BoltGrid.Count);
            // Knife plate: from its first bolt less endDistance to the brace end plus its insertion.
            Assert.Equal(plan.BoltStations[0] - 35, plan.KnifeStartStation, 6);
            // The added 30 and 20 are the knife plate's defaulted gusset end distance and brace
            // gap.
            Assert.Equal(plan.BoltStations[1] + 30 + 20, plan.EndStation, 6);

            // An end distance of 20 for M20 bolts is refused.
            var tight = knife with { EndDistance = 20 };
            Assert.Contains(GussetPlanner.Plan(Primary(), Brace(R, 0, R, "HEA160", "I", 152, 160), Spec(knife: tight)).Problems,
                p => p.Contains("endDistance"));
        }

        [Fact]
        public void TwoBracesOfAVShareOneGussetTheHullOfTheirOwn()
        {
            var shared = GussetSharedPlanner.Plan(Primary(), [Brace(R, 0, R), Brace(-R, 0, R)], Spec());

            Assert.Empty(shared.Problems);
            Assert.Equal(2, shared.Plans.Count);
            // The shared base runs from the second brace's base, mirrored onto the negative side,
            // to the first brace's base.
            Assert.Equal(-shared.Plans[1].BaseToWork, shared.BaseFromWork, 3);
            Assert.Equal(shared.Plans[0].BaseToWork, shared.BaseToWork, 3);

            var crossPlane = GussetSharedPlanner.Plan(Primary(), [Brace(R, 0, R), Brace(R, R, 0)], Spec());
            // A brace out of the first brace's plane is named by its 1-based position.
            Assert.Contains(crossPlane.Problems, p => p.Contains("brace 2") && p.Contains("one plane"));
        }
    }
}

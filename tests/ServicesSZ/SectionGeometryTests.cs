using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesSZ
{
    /// <summary>The section rules the section, sketch and surface-treatment jobs rest on.</summary>
    public sealed class SectionGeometryTests
    {
        private static List<Vec3> Rect(double x0, double y0, double x1, double y1, double z = 0)
            => new List<Vec3> { new Vec3(x0, y0, z), new Vec3(x1, y0, z), new Vec3(x1, y1, z), new Vec3(x0, y1, z) };

        [Fact]
        public void ACutsLoopsAreSortedIntoRegionsAndTheHolesCutFromThem()
        {
            var plane = SectionGeometry.PlaneFromNormal(new Vec3(0, 0, 0), new Vec3(0, 0, 1));
            var plate = Rect(0, 0, 200, 100);
            // (100,0) lies on the line between its neighbours, so the loop keeps 4 points.
            plate.Insert(1, new Vec3(100, 0, 0)); // a point in line with its neighbours is dropped
            // Given in the order hole, plate, far square.
            var raw = new List<List<Vec3>> { Rect(40, 40, 60, 60), plate, Rect(500, 0, 550, 50) };

            var loops = SectionGeometry.BuildLoops(plane, raw);

            // Loops come out grouped by region, each outer followed by its holes, not in input
            // order.
            Assert.Equal(new[] { "outer", "hole", "outer" }, loops.Select(l => l.Role));
            Assert.Equal(new[] { 1, 1, 2 }, loops.Select(l => l.Region));
            Assert.Equal(4, loops[0].Points3.Count);
            // 200 x 100 = 20000 for the plate, 20 x 20 = 400 for the hole.
            Assert.Equal(20000, loops[0].Area, 6);
            Assert.Equal(400, loops[1].Area, 6);
            Assert.Contains("20 x 20 at (", SectionGeometry.DescribeHole(loops[1]));
            // A point on the hole's edge is accounted for; one in the open is not.
            Assert.Equal(1, SectionGeometry.CountUnaccounted(plane, new[] { new Vec3(50, 40, 0), new Vec3(300, 300, 0) }, loops));
        }

        [Fact]
        public void AVerticalCutPlaneLooksUpAndThreePointsInALineMakeNone()
        {
            // The normal need not be unit length. For a vertical plane V is world up, and U x V
            // gives back the normal.
            var plane = SectionGeometry.PlaneFromNormal(new Vec3(0, 0, 0), new Vec3(0, -2, 0));
            Assert.Equal(new Vec3(0, 0, 1), plane.V);
            Assert.Equal(plane.Normal, plane.U.Cross(plane.V));

            // Three points on one line give no plane and a reason.
            Assert.Null(SectionGeometry.PlaneThrough(new Vec3(0, 0, 0), new Vec3(1, 1, 1), new Vec3(2, 2, 2), out string reason));
            Assert.NotNull(reason);
            // The centroid of the 200 x 100 rectangle is its middle, (100, 50).
            Assert.Equal(new Vec3(100, 50, 0), SectionGeometry.Centroid(Rect(0, 0, 200, 100)));
        }
    }
}

using System.Collections.Generic;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesNR
{
    /// <summary>The plate-outline rules edit_part_handles plans with.</summary>
    public sealed class PartHandleGeometryTests
    {
        /// <summary>
        /// A 100 x 50 outline, counter-clockwise seen from +Z.
        /// </summary>
        private static readonly List<Vec3> Square = new() { new(0, 0, 0), new(100, 0, 0), new(100, 50, 0), new(0, 50, 0) };
        private static readonly Vec3 Up = new(0, 0, 1);

        [Fact]
        public void AnEdgeMovesInwardAlongItsNeighboursAndCannotTurnThemRound()
        {
            // Moving edge 0 (y = 0) inward by 2 slides its ends up the side edges to y = 2,
            // leaving 100 x 48 = 4800.
            var moved = PartHandleGeometry.OffsetEdge(Square, Up, 0, 2, out var why);
            Assert.Null(why);
            Assert.Equal(new Vec3(0, 2, 0), moved![0]);
            Assert.Equal(new Vec3(100, 2, 0), moved[1]);
            Assert.Equal(100 * 48, PartHandleGeometry.Area(moved), 6);

            // An offset of 60 is more than the depth of 50, which would reverse the side edges, so
            // it is refused with a reason mentioning "turn".
            Assert.Null(PartHandleGeometry.OffsetEdge(Square, Up, 0, 60, out why));
            Assert.Contains("turn", why);
        }

        [Fact]
        public void AFlippedOrCrossingOutlineIsFoundAndReversedKeepingPointZero()
        {
            var mirrored = new List<Vec3> { new(0, 0, 0), new(0, 50, 0), new(100, 50, 0), new(100, 0, 0) };
            Assert.Null(PartHandleGeometry.WindingKeepingOrder(Square, Square));
            // The mirrored outline is reversed with point 0 kept first: 0, 3, 2, 1.
            Assert.Equal(new[] { 0, 3, 2, 1 }, PartHandleGeometry.WindingKeepingOrder(Square, mirrored));
            // A chamfer of 10 x 20 blocks the reversal; a 10 x 10 chamfer or an arc_point does
            // not.
            Assert.NotNull(PartHandleGeometry.ChamferBlocksReversal(new string?[] { null, "line 10 x 20", null, null }));
            Assert.Null(PartHandleGeometry.ChamferBlocksReversal(new string?[] { "line 10 x 10", "arc_point", null, null }));

            // Edge (100,0)-(0,50) crosses edge (60,80)-(0,0) near (27.3, 36.4).
            var bowTie = new List<Vec3> { new(0, 0, 0), new(100, 0, 0), new(0, 50, 0), new(60, 80, 0) };
            Assert.Contains(PartHandleGeometry.PlateProblems(Square, bowTie), p => p.Contains("cross"));
            Assert.Empty(PartHandleGeometry.PlateProblems(Square, Square));
        }
    }
}

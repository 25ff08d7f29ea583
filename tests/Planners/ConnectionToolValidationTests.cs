using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Planners
{
    /// <summary>The gusset and splice tools' argument checks, into the specs their planners read.</summary>
    public sealed class ConnectionToolValidationTests
    {
        /// <summary>
        /// Gusset thickness 10 and gusset edge 120 are fixed here. The weld size defaults to 6.
        /// </summary>
        private static GussetConnectionSpec Gusset(GussetKnifePlateDto knife, double weldSize = 6) =>
            GussetConnectionTools.Validate(null, null, 10, null, null, 50, 20, 20, null, 2, 10, weldSize, false, null, false, 10, false, null, 120, knife);

        [Fact]
        public void AnEmptyKnifePlateTakesItsDefaultsAndTheGussetsThickness()
        {
            var spec = Gusset(new GussetKnifePlateDto());

            // An empty knife plate still passes the gusset edge through and marks the brace edge
            // offset as defaulted.
            Assert.Equal(120, spec.GussetEdge);
            Assert.True(spec.EdgeOffsetDefault);
            Assert.Equal(10, spec.BraceEdgeOffset);
            var knife = spec.KnifePlate;
            // The knife plate's thickness comes from the gusset (10), not from a fixed default.
            Assert.Equal((10.0, 0.0, 2, 60.0, 1, 60.0), (knife.Thickness, knife.BoltSize, knife.BoltCount, knife.Pitch, knife.Rows, knife.Gauge));
            Assert.Equal((35.0, 30.0, 20.0), (knife.EndDistance, knife.GussetEndDistance, knife.BraceGap));
            Assert.Equal("site", knife.BoltType);

            // A 6 mm knife plate with an 8 mm weld is refused, and the message names the knife
            // plate.
            var thick = Assert.Throws<ModelEditValidationException>(() => Gusset(new GussetKnifePlateDto(Thickness: 6), weldSize: 8));
            Assert.Contains("knife plate", thick.Message);
        }

        [Fact]
        public void TheSpliceSizesReachTheSpecAndAHaunchWithoutPlacementIsMarkedSo()
        {
            var spec = HollowSpliceConnectionTools.Validate(null, null, 20, 240, 260, 15, "vertical", 0, 20, 5, 2,
                new HollowSpliceBoltsDto(Size: 20), new HollowSpliceHaunchesDto(At: "bottom", Thickness: 10, Length: 150), null, null, null, null, false, false, false);

            Assert.Equal((240.0, 260.0, 15.0), (spec.PlateWidth!.Value, spec.PlateHeight!.Value, spec.PlateOffset));
            Assert.Equal("vertical", spec.JointPlane);
            Assert.Equal("sides", spec.Bolts.Lines);
            // A haunch given without placement gets "walls". PlacementGiven stays false, so the
            // default can be told from a chosen "walls".
            Assert.Equal("walls", spec.Haunches.Placement);
            Assert.False(spec.Haunches.PlacementGiven);

            // The same arguments with joint plane "bisector" are refused.
            Assert.Throws<ModelEditValidationException>(() => HollowSpliceConnectionTools.Validate(null, null, 20, null, null, 0, "bisector", 0, 20, 5, 2,
                new HollowSpliceBoltsDto(Size: 20), null, null, null, null, null, false, false, false));
        }
    }
}

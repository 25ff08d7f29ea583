using System;
using System.Linq;
using ModelContextProtocol.Protocol;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;
using TeklaMcpServer.Tests.Start;
using Xunit;

namespace TeklaMcpServer.Tests.Library
{
    /// <summary>obdedor_find_joints and obdedor_describe_joint through their tool class, on the host stand-in's model.</summary>
    [Collection("process environment")]
    public sealed class JointToolsTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        private TeklaModelService _service => _host.Service<TeklaModelService>();

        private JointTools _tools => _host.Tool<JointTools>();


        /// <summary>
        /// The secondary ends at y + 75, on the IPE300's flange tips, so each pair makes one joint.
        /// Callers pass distant y values to keep pairs apart in the shared model.
        /// </summary>
        private (string Primary, string Secondary) TwoBeams(double y) => _service.Execute("insert", model =>
        {
            var primary = new Beam(new Point(0, y, 3000), new Point(6000, y, 3000)) { Profile = { ProfileString = "IPE300" } };
            var secondary = new Beam(new Point(3000, y + 3000, 3000), new Point(3000, y + 75, 3000)) { Profile = { ProfileString = "IPE200" } };
            Assert.True(primary.Insert() && secondary.Insert());
            return (primary.Identifier.GUID.ToString(), secondary.Identifier.GUID.ToString());
        });

        [Fact]
        public void FindJointsListsTheJointAndCountsItPerProfilePair()
        {
            var (primary, secondary) = TwoBeams(200000);

            var found = _tools.FindJoints(new[] { primary, secondary });
            Assert.Equal(1, found.JointCount);
            Assert.Equal(1, found.Counts!.Joints);

            // countsOnly leaves the joint list empty but still fills the per-profile-pair counts.
            var counted = _tools.FindJoints(new[] { primary, secondary }, countsOnly: true);
            Assert.Empty(counted.Joints);
            var pair = Assert.Single(counted.Counts!.ByProfilePair);
            Assert.Equal(("IPE300", "IPE200", 1), (pair.PrimaryProfile, pair.SecondaryProfile, pair.Joints));
        }

        [Fact]
        public void DescribeJointDrawsThePictureOfTheExistingJoint()
        {
            var (primary, secondary) = TwoBeams(210000);

            var result = _tools.DescribeJoint(new[] { primary, secondary }, picture: true);

            // IsError is a nullable bool, so checking "not true" accepts both null and false.
            Assert.NotEqual(true, result.IsError);
            Assert.Contains(result.Content, c => c is ImageContentBlock);
        }

        [Fact]
        public void DescribeJointNamesThePlaceOnARadialGrid()
        {
            var (column, beam) = _service.Execute("insert", model =>
            {
                // The grid origin is at x = -6000, so the radial line R1 (6000) passes through the
                // column at x = 0. Angle 0 is A1 and level 3850 is the beam's height, which
                // together give "R1/A1 +3.850".
                var grid = new RadialGrid { Origin = new Point(-6000, 0, 0), RadialCoordinates = "0 6000", AngularCoordinates = "0 30", CoordinateZ = "0 3850", RadialLabels = "R0 R1", AngularLabels = "A1 A2", LabelZ = "+0 +3850" };
                var c = new Beam(new Point(0, 0, 0), new Point(0, 0, 4500)) { Profile = { ProfileString = "HEA300" } };
                // The beam starts at x = 145, half the 290 mm depth of the HEA300 column.
                var b = new Beam(new Point(145, 0, 3850), new Point(3000, 0, 3850)) { Profile = { ProfileString = "IPE300" } };
                Assert.True(grid.Insert() && c.Insert() && b.Insert());
                return (c.Identifier.GUID.ToString(), b.Identifier.GUID.ToString());
            });

            var result = _tools.DescribeJoint(new[] { column, beam });

            Assert.Contains("into the web of column HEA300 at R1/A1 +3.850", string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text)));
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Protocol;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Library
{
    /// <summary>obdedor_find_joints and obdedor_describe_joint through their tool class, on the host stand-in's model.</summary>
    public sealed class JointToolsTests
    {
        private readonly TeklaModelService _service;
        private readonly JointTools _tools;

        static JointToolsTests()
        {
            StandInModel.Use();
        }

        public JointToolsTests()
        {
            var gate = new TeklaGate();
            var features = new ClientFeatures(true, null);
            _service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, gate);
            _tools = new JointTools(_service, features, new SketchStore(),
                new UserQuestions(gate, features, NullLogger<UserQuestions>.Instance), NullLogger<JointTools>.Instance);
        }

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

            Assert.NotEqual(true, result.IsError);
            Assert.Contains(result.Content, c => c is ImageContentBlock);
        }
    }
}

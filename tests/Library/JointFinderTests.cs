using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using Xunit;

namespace TeklaMcpServer.Tests.Library
{
    /// <summary>Joint finding (obdedor_find_joints, the apply's search) on members made in the host stand-in's model.</summary>
    [Collection("process environment")]
    public sealed class JointFinderTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        private TeklaModelService _service => _host.Service<TeklaModelService>();



        /// <summary>
        /// Inserts one beam in its own Execute call and returns its GUID as text. Material and
        /// rotation are fixed so that only the profile and the end points differ between members.
        /// </summary>
        private string Insert(Point start, Point end, string profile) => _service.Execute("insert", model =>
        {
            var beam = new Beam(start, end);
            beam.Profile.ProfileString = profile;
            beam.Material.MaterialString = "S355";
            beam.Position.Rotation = Position.RotationEnum.TOP; // the web upright, as a beam is made
            Assert.True(beam.Insert());
            return beam.Identifier.GUID.ToString();
        });

        [Fact]
        public void ASecondaryWhoseEndIsAtThePrimarysWebIsOneJointIntoItsSide()
        {
            // An IPE300 along X; an IPE200 along Y whose end stops at the primary's flange tips.
            string primary = Insert(new Point(0, 0, 3000), new Point(6000, 0, 3000), "IPE300");
            // The end stops at y = 75, half the 150 mm flange width of an IPE300 whose axis is at
            // y = 0, so the member touches the flange tips and the gap comes out as 0.
            string secondary = Insert(new Point(3000, 3000, 3000), new Point(3000, 75, 3000), "IPE200");

            var result = _service.Execute("find", model => JointFinderOperations.Find(model, new[] { primary, secondary }));

            var joint = Assert.Single(result.Joints);
            Assert.Equal(primary, joint.Primary.Guid);
            Assert.Equal(secondary, joint.Secondary.Guid);
            Assert.Equal("end", joint.End);
            Assert.Equal("web-side", joint.Approach);
            // The gap is compared to one decimal place, so rounding in the measured distance does
            // not fail the test.
            Assert.Equal(0, joint.Gap, 1);
            Assert.Empty(result.Ambiguous);
            Assert.Empty(result.Unjoined);
            Assert.False(result.Truncated);
        }

        [Fact]
        public void ProfileFiltersAndNonMembersAreCountedApartFromTheJoints()
        {
            // Each test places its members in its own band of Y (0, 10000, 40000, 50000, 60000,
            // 70000). The bands keep members from different tests in the same model from meeting
            // each other.
            string primary = Insert(new Point(0, 10000, 3000), new Point(6000, 10000, 3000), "IPE300");
            string secondary = Insert(new Point(2000, 13000, 3000), new Point(2000, 10075, 3000), "IPE200");
            string apart = Insert(new Point(0, 20000, 0), new Point(1000, 20000, 0), "HEA200");
            string plate = Insert(new Point(0, 30000, 0), new Point(500, 30000, 0), "PL10*200");

            // No primary here is an HEA300, so the IPE300/IPE200 joint is counted in FilteredOut
            // rather than listed. The HEA200 meets nothing and is unjoined. The PL profile is
            // reported as an ignored plate even though its type is Beam.
            var result = _service.Execute("find", model => JointFinderOperations.Find(model, new[] { primary, secondary, apart, plate },
                primaryProfile: "HEA300"));

            Assert.Empty(result.Joints);
            Assert.Equal(1, result.FilteredOut);
            Assert.Equal(apart, Assert.Single(result.Unjoined).Guid);
            Assert.Contains(result.Ignored, i => i.Type == "Beam" && i.Count == 1 && i.Reason.Contains("plate"));
        }

        [Fact]
        public void TwoMembersWithAnEndAtEachOtherAreAmbiguousUntilTheRuleIsChosen()
        {
            // An L corner in plan: the longer member is the one the rule takes as main.
            string shorter = Insert(new Point(0, 40000, 3000), new Point(4000, 40000, 3000), "IPE300");
            // Both members start at the same point. This one is 6000 long against 4000, so the
            // rule takes it as main.
            string longer = Insert(new Point(0, 40000, 3000), new Point(0, 46000, 3000), "IPE300");
            var ids = new[] { shorter, longer };

            var listed = _service.Execute("find", model => JointFinderOperations.Find(model, ids));
            var pair = Assert.Single(listed.Ambiguous);
            Assert.Equal("corner", pair.Kind);
            Assert.Empty(listed.Joints);

            // With the ambiguous-main rule in scope, the same Find settles the corner instead of
            // listing it as ambiguous.
            var scope = DecisionScope.ForCall("ambiguousMain", AmbiguousMainRule.Rule);
            var ruled = _service.Execute("find", model =>
            {
                using (DecisionScope.Use(scope))
                    return JointFinderOperations.Find(model, ids);
            });
            var joint = Assert.Single(ruled.Joints);
            Assert.Equal(longer, joint.Primary.Guid);
            Assert.Equal(shorter, joint.Secondary.Guid);
            Assert.NotNull(joint.MainBy);
            Assert.Empty(ruled.Ambiguous);
        }

        [Fact]
        public void ANamedPairThatDoesNotMeetIsNotAJointAndSaysHowFarApart()
        {
            string primary = Insert(new Point(0, 50000, 3000), new Point(6000, 50000, 3000), "IPE300");
            // The near end stops at y = 51000, 1000 mm short of the primary's axis, so neither end
            // reaches the primary.
            string secondary = Insert(new Point(3000, 53000, 3000), new Point(3000, 51000, 3000), "IPE200");

            var outcome = _service.Execute("pairs", model => JointFinderOperations.AnalyzePairs(model, new[] { (primary, secondary) }, 50).ToList());

            var only = Assert.Single(outcome);
            Assert.Null(only.Joint);
            Assert.Contains("Neither end", only.Problem);
        }

        [Fact]
        public void AMemberSetTooBigForOneCallIsMeasuredOverSeveralCallsThatContinue()
        {
            string primary = Insert(new Point(0, 60000, 3000), new Point(6000, 60000, 3000), "IPE300");
            string secondary = Insert(new Point(3000, 63000, 3000), new Point(3000, 60075, 3000), "IPE200");
            var ids = new[] { primary, secondary };

            // A read-only tool call whose budget lets it measure one member a call; the next call
            // continues the kept measurements (a change made meanwhile by another test starts them again).
            var calls = _service.Execute("find", model =>
            {
                // The call is opened as a read-only tool call around the loop and closed after it,
                // so every Find shares the one call and its kept measurements.
                ParallelCalls.BeginCall("obdedor_find_joints", true, null);
                var budget = JointFinderOperations.FindBudget.ForApply(0, false);
                var made = new List<FindJointsResultDto> { JointFinderOperations.Find(model, ids, budget: budget) };
                // The cap of 6 calls ends the loop even if measuring never finishes, and the
                // asserts below then fail.
                while (made.Count < 6 && made[made.Count - 1].Measuring != null)
                    made.Add(JointFinderOperations.Find(model, ids, budget: budget));
                ParallelCalls.EndCall(false);
                return made;
            });

            Assert.StartsWith("MEASURING: 1 of 2", calls[0].Message);
            Assert.True(calls[0].Measuring!.Kept);
            Assert.Null(calls[calls.Count - 1].Measuring);
            Assert.Single(calls[calls.Count - 1].Joints);
        }

        [Fact]
        public void MembersJoinedOnlyThroughAPlateAreListedThroughPlatesWithTheDeeperOneFirst()
        {
            var (primary, secondary) = _service.Execute("insert", model =>
            {
                var main = new Beam(new Point(0, 70000, 3000), new Point(6000, 70000, 3000)) { Profile = { ProfileString = "IPE300" } };
                // The brace ends at y = 70275, 200 mm clear of the primary's flange tips at 70075.
                // The plate spans exactly that 200 mm, so the two members meet only by way of the
                // plate.
                var brace = new Beam(new Point(3000, 73000, 3000), new Point(3000, 70275, 3000)) { Profile = { ProfileString = "IPE200" } };
                var plate = new Beam(new Point(3000, 70075, 3000), new Point(3000, 70275, 3000)) { Profile = { ProfileString = "PL10*200" } };
                Assert.True(main.Insert() && brace.Insert() && plate.Insert());
                // These two welds, main to plate and plate to brace, are the only connection
                // between the members.
                Assert.True(new Tekla.Structures.Model.Weld { MainObject = main, SecondaryObject = plate }.Insert());
                Assert.True(new Tekla.Structures.Model.Weld { MainObject = plate, SecondaryObject = brace }.Insert());
                return (main.Identifier.GUID.ToString(), brace.Identifier.GUID.ToString());
            });

            var result = _service.Execute("find", model => JointFinderOperations.Find(model, new[] { primary, secondary }));

            Assert.Empty(result.Joints);
            var through = Assert.Single(result.ThroughPlates);
            Assert.Equal((primary, secondary), (through.Primary.Guid, through.Secondary.Guid));
            // A pair joined through a plate does not count as unjoined.
            Assert.Empty(result.Unjoined);
        }
    }
}

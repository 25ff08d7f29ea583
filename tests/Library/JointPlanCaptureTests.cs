using System;
using System.Linq;
using System.Text.Json.Nodes;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using Xunit;

namespace TeklaMcpServer.Tests.Library
{
    /// <summary>A hand-made joint read for a plan (obdedor_save_connection fromJoint), in the host stand-in's model.</summary>
    [Collection("process environment")]
    public sealed class JointPlanCaptureTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        private TeklaModelService _service => _host.Service<TeklaModelService>();



        [Fact]
        public void AnEndPlateWeldedToBothMembersIsCapturedAsThePlanOfItsJoint()
        {
            var (primary, secondary, plate) = _service.Execute("insert", model =>
            {
                var main = new Beam(new Point(0, 120000, 3000), new Point(6000, 120000, 3000)) { Profile = { ProfileString = "IPE300" } };
                // The framing member ends at y = 120085 and the 10 mm plate fills 120075 to
                // 120085. That places the plate between the IPE300's flange tips (half of 150 mm =
                // 75) and the framing end.
                var framing = new Beam(new Point(3000, 123000, 3000), new Point(3000, 120085, 3000)) { Profile = { ProfileString = "IPE200" } };
                var endPlate = new Beam(new Point(3000, 120085, 3000), new Point(3000, 120075, 3000)) { Profile = { ProfileString = "PL10*200" } };
                Assert.True(main.Insert() && framing.Insert() && endPlate.Insert());
                // The two welds have different sizes (6 and 5), so the asserts can tell which weld
                // was captured as primary-to-plate.
                Assert.True(new Tekla.Structures.Model.Weld { MainObject = main, SecondaryObject = endPlate, SizeAbove = 6 }.Insert());
                Assert.True(new Tekla.Structures.Model.Weld { MainObject = endPlate, SecondaryObject = framing, SizeAbove = 5 }.Insert());
                return (main.Identifier.GUID.ToString(), framing.Identifier.GUID.ToString(), endPlate.Identifier.GUID.ToString());
            });

            var capture = _service.Execute("capture", model => JointPlanCapture.Capture(model, primary, new[] { secondary }));

            Assert.Equal("end", capture.Frame.End);
            Assert.Equal("PL10*200", Assert.Single(capture.Joint.Parts).Profile);
            // The captured plate is referred to by its step reference "$parts.ids[0]" rather than
            // a GUID. The members are referred to by the plan's primary and secondary names.
            Assert.Contains(capture.Joint.Welds, w => w.MainPart == JointPlans.Primary && w.SecondaryPart == "$parts.ids[0]" && w.SizeAbove == 6);
            Assert.Contains(capture.Joint.Welds, w => w.MainPart == "$parts.ids[0]" && w.SecondaryPart == JointPlans.Secondary);
            // Building the captured plan again gives a parts step and then a welds step, in that
            // order. The welds refer to the ids the parts step makes.
            var steps = JointPlans.BuildSeveral(capture.Joint, capture.Frame, capture.Others, out _);
            Assert.Equal(new[] { "parts", "welds" }, steps.OfType<JsonObject>().Select(s => JointPlans.Text(s["id"])).ToArray());
        }
    }
}

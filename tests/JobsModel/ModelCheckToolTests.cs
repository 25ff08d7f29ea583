using System;
using System.Linq;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>Clash check, model audit, sketch and part geometry on a frame made with the tools.</summary>
    [Collection("process environment")]
    public sealed class ModelCheckToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void TheClashCheckFindsTheBeamInTheColumnsAndRefusesUnknownObjects()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<ClashCheckTools>();
            // The beam meets both columns, so two clashes are expected and each of them involves
            // the beam.
            var clashes = tools.RunClashCheck(new[] { frame.Beam, frame.Column, frame.Column2 });
            Assert.Equal("ok", clashes.Status);
            Assert.Equal(2, clashes.Clashes.Count);
            int beamId = frame.Parts.Parts[0].Id!.Value;
            Assert.All(clashes.Clashes, c => Assert.Contains(beamId, new[] { c.Object1Id, c.Object2Id }));
            Assert.ThrowsAny<Exception>(() => tools.RunClashCheck(new[] { Guid.NewGuid().ToString() }));
        }

        [Fact]
        public void WithSharedReadsTheClashCheckStillRunsAloneAndAGridReadShares()
        {
            // Reads mode is set here and the queue mode is restored in the finally block. Tests in
            // this collection share process state, so the mode must not leak into them.
            ParallelCalls.Configure(ParallelCalls.Reads, null, out _);
            try
            {
                // Even when reads are shared, the clash check has to run alone.
                Assert.False(ParallelCalls.BeginCall("obdedor_run_clash_check", true, "queries"));
                Assert.True(ParallelCalls.BeginCall("obdedor_get_grids", true, "grids"));
            }
            finally { ParallelCalls.Configure(ParallelCalls.Queue, null, out _); }
        }

        [Fact]
        public void TheAuditFindsADuplicateAndAShortMember()
        {
            var frame = new StandInFrame(_host);
            // The column at A/1 sits on top of the frame's own column and becomes the duplicate.
            // The 30 mm beam becomes the short member.
            _host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("column", new[] { new PartPointDto(Grid: "A/1", Z: 0) }, "HEB300", "S355J2", Height: 3000),
                new PartItemDto("beam", new[] { new PartPointDto(0, 4000, 0), new PartPointDto(30, 4000, 0) }, "IPE200", "S355J2"),
            });
            var audit = _host.Tool<ModelAuditTools>().AuditModel(wholeModel: true, checks: new[] { "duplicateParts", "shortMembers" });
            Assert.Equal(1, audit.Checks.DuplicateParts.Count);
            Assert.Equal(1, audit.Checks.ShortMembers.Count);
        }

        [Fact]
        public void TheAuditFoldsMissingBoltStandardsThatDifferOnlyInCase()
        {
            var frame = new StandInFrame(_host);
            // Both groups are first made through the tool. Their standards are then changed
            // directly through the model API.
            for (int i = 0; i < 2; i++)
                Assert.NotEqual(true, _host.Tool<DetailTools>().CreateBoltGroup(frame.Plate, frame.Column, new LocationDto(100, 200, 0), new LocationDto(300, 200, 0), 20, "100", "0", "8.8XOX").IsError);
            var groups = new Tekla.Structures.Model.Model().GetModelObjectSelector().GetAllObjectsWithType(typeof(Tekla.Structures.Model.BoltGroup))
                .Cast<Tekla.Structures.Model.BoltGroup>().ToList();
            // These two standards differ only in letter case, so the audit should fold them into a
            // single note that counts 2 groups.
            groups[0].BoltStandard = "abc-8.8";
            groups[1].BoltStandard = "ABC-8.8";
            // Each group has to be written back, or the audit would still see the old standard.
            Assert.True(groups[0].Modify() && groups[1].Modify());
            var audit = _host.Tool<ModelAuditTools>().AuditModel(wholeModel: true, checks: new[] { "missingData" });
            Assert.Contains("(2 group(s))", audit.Checks.MissingData.Note);
        }

        [Fact]
        public void TheSketchDrawsThePartsAndRefusesWhenNothingCanBeDrawn()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<SketchTools>();
            CallToolResult sketch = tools.Sketch(guids: new[] { frame.Beam, frame.Column });
            var image = Assert.IsType<ImageContentBlock>(sketch.Content.First(c => c is ImageContentBlock));
            Assert.Equal("image/png", image.MimeType);
            // A GUID that matches no part leaves nothing to draw, so the call must throw rather
            // than return an empty image.
            Assert.ThrowsAny<Exception>(() => tools.Sketch(guids: new[] { Guid.NewGuid().ToString() }));
        }

        [Fact]
        public void ASectionAndTheGeometryOfAPartAreReadInGlobalMillimetres()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<GeometryTools>();
            string section = JsonSerializer.Serialize(tools.GetPartSection(frame.Beam, station: new SectionStationDto("start", 1000)));
            // Removing ".0" lets a value serialised as 10627.0 match too.
            Assert.Contains("\"Area\":10627", section.Replace(".0", ""));
            string outline = JsonSerializer.Serialize(tools.GetPartGeometry(frame.Plate, outline: true));
            Assert.Contains("{\"X\":400,\"Y\":400,\"Z\":0}", outline);
            Assert.ThrowsAny<Exception>(() => tools.GetPartSection(frame.Beam, midPlane: true));
        }
    }
}

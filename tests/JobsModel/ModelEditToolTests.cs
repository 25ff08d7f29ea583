using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>Creating, changing, moving, copying, deleting, splitting and combining parts, and undoing a recorded call.</summary>
    [Collection("process environment")]
    public sealed class ModelEditToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void CreatingIsAllOrNothingAndTheCatalogNamesTheUnknownProfile()
        {
            var tools = _host.Tool<ModelEditTools>();
            // Creating parts is all or nothing. The refused second item must stop the valid beam
            // from being created as well, and the check at 201 confirms this.
            var refused = Assert.ThrowsAny<Exception>(() => tools.CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 0), new PartPointDto(1000, 0, 0) }, "IPE200", "S235JR"),
                new PartItemDto("column", new[] { new PartPointDto(Grid: "A/1") }, "HEB300", "S355J2", Height: 3000),
            }));
            // The error names the failing item by its index.
            Assert.Contains("parts[1]", refused.Message);
            Assert.Equal(0, _host.Tool<SelectionTools>().GetObjects(typeName: "Beam").TotalMatched);

            var check = tools.CheckCatalog(new[] { "HEA300", "HEA301" }, new[] { "S355J2" });
            Assert.False(check.AllFound);
            Assert.Equal("HEA301", Assert.Single(check.Checks, c => c.Status == "not-found").Name);
        }

        [Fact]
        public void PartsAreModifiedMovedCopiedAndDeleted()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<ModelEditTools>();
            var modified = Assert.Single(tools.ModifyParts(new[] { frame.Beam }, profile: "HEA320", name: "GIRDER").Results);
            Assert.Contains(modified.Changes, c => c.Field == "profile" && c.ReadBack == "HEA320");

            // the plate's cut moves with it; the beam's fitting is copied with it
            var detail = _host.Tool<DetailTools>();
            // The cut fitting goes on the plate and the plain fitting on the beam. The plate's cut
            // is checked when the plate moves, and the beam's fitting travels with its copies.
            detail.AddFitting(new LocationDto(350, 0, 0), new VectorDto(0, 1, 0), new VectorDto(1, 0, -1), new[] { frame.Plate }, mode: "cut");
            detail.AddFitting(new LocationDto(6000, 0, 3000), new VectorDto(0, 1, 0), new VectorDto(0, 0, 1), new[] { frame.Beam });
            var moved = tools.MoveObjects(dz: 100, guids: new[] { frame.Plate });
            Assert.True(Assert.Single(moved.Results).Success);
            Assert.Equal(1, moved.CutsChecked);
            Assert.Null(moved.Warnings);
            string outline = JsonSerializer.Serialize(_host.Tool<GeometryTools>().GetPartGeometry(frame.Plate, outline: true));
            // The outline corner at z 0 moves to z 100, which is 0 plus dz 100.
            Assert.Contains("{\"X\":400,\"Y\":400,\"Z\":100}", outline);

            var copies = tools.CopyObjects(dy: 5000, guids: new[] { frame.Beam }, copies: 2);
            Assert.Equal(2, copies.CreatedGuids.Count);
            // Each copy carries one copy of the beam's fitting, so there are 2 cuts in all.
            Assert.Equal(2, JsonSerializer.SerializeToElement(_host.Tool<CopeTools>().GetPartCuts(copies.CreatedGuids.ToList())).GetProperty("CutCount").GetInt32());
            var girders = _host.Tool<SelectionTools>().GetObjects(name: "GIRDER");
            Assert.Equal(new[] { "A/1 to B/1 +3.000", "A/2 to B/2 +3.000", "A/2+5000 to B/2+5000 +3.000" }, girders.Objects.Select(o => o.At));

            var deleted = tools.DeleteObjects(copies.CreatedGuids.ToList(), confirm: true);
            Assert.Equal(2, deleted.Summary.Succeeded);
            // Only the original GIRDER is left after both copies are deleted.
            Assert.Equal(1, _host.Tool<SelectionTools>().GetObjects(name: "GIRDER").TotalMatched);
        }

        [Fact]
        public void ABeamIsCopiedWithTheBoltGroupItIsBoltedToAndWithItsWeldedPlateMakesOneAssemblyAndThePlateCopiedAfterItTakesItsOwn()
        {
            var tools = _host.Tool<ModelEditTools>();
            var detail = _host.Tool<DetailTools>();
            // This builds a beam with an end plate at x 3000, bolted and welded to it. Shifting by
            // y keeps separate sets apart.
            string[] EndPlate(double y)
            {
                var made = tools.CreateParts(new[]
                {
                    new PartItemDto("beam", new[] { new PartPointDto(0, y, 0), new PartPointDto(3000, y, 0) }, "HEA300", "S355J2"),
                    new PartItemDto("plate", new[] { new PartPointDto(3000, y - 150, -150), new PartPointDto(3000, y + 150, -150), new PartPointDto(3000, y + 150, 150), new PartPointDto(3000, y - 150, 150) }, "PL20", "S355J2"),
                });
                string[] guids = made.Parts.Select(p => p.Guid).ToArray();
                detail.CreateBoltGroup(guids[1], guids[0], new LocationDto(3000, y - 60, 100), new LocationDto(3000, y - 60, -100), 20, "200", "120", "8.8XOX", boltDirection: new VectorDto(1, 0, 0));
                // The weld joins the plate to the beam's assembly. Later asserts look for it as
                // the single secondary.
                detail.CreateWeld(guids[0], guids[1], 6);
                return guids;
            }

            string[] alone = EndPlate(0);
            Assert.Null(tools.CopyObjects(dy: 2000, guids: new[] { alone[0] }).Warnings);
            // Copying the beam alone must leave the original assembly with only its own plate.
            Assert.Equal(alone[1], Assert.Single(detail.GetAssembly(alone[0]).Secondaries).Guid);
            var both = tools.CopyObjects(dy: 2000, guids: EndPlate(10000));
            Assert.DoesNotContain("Bolt group check", string.Join(" ", both.Warnings ?? Array.Empty<string>()));
            // When beam and plate are copied together, the copied plate joins the copied beam's
            // assembly.
            Assert.Equal(both.CreatedGuids[1], Assert.Single(detail.GetAssembly(both.CreatedGuids[0]).Secondaries).Guid);
            // the plate copied after the beam's copy takes its own bolt groups and welds, and those the beam's copy made
            Assert.Null(tools.CopyObjects(dy: 4000, guids: new[] { alone[1] }).Warnings);
        }

        [Fact]
        public void AnEndIsExtendedThenTheBeamIsSplitAndCombinedAgain()
        {
            var frame = new StandInFrame(_host);
            // Extending the end by 200 takes the beam from 6000 to 6200.
            var handle = Assert.Single(_host.Tool<PartHandleTools>().ModifyPartHandles(new[] { new PartHandleEditDto(End: "end", Extend: 200) }, new[] { frame.Beam }).Parts);
            Assert.Equal("modified", handle.Outcome);
            Assert.Equal(6200, handle.PointsPlanned[1].X, 1);

            var split = _host.Tool<MemberSplitTools>();
            // The split defaults to a dry run, so the outcome is only "would_split".
            var dry = Assert.Single(split.SplitMembers(new[] { frame.Beam }, atGrid: true).Members);
            Assert.Equal("would_split", dry.Outcome);
            // Cutting the 6200 beam at x 3000 gives pieces of 3000 and 3200.
            var cut = Assert.Single(split.SplitMembers(new[] { frame.Beam }, new[] { new LocationDto(3000, 0, 3000) }, dryRun: false).Members);
            Assert.Equal(new[] { 3000.0, 3200.0 }, cut.Pieces.Select(p => p.Length));

            // The two separate columns are refused rather than combined.
            var refused = Assert.Single(split.CombineMembers(new[] { frame.Column, frame.Column2 }).Pairs);
            Assert.Equal("refused", refused.Outcome);
            var combined = Assert.Single(split.CombineMembers(cut.Pieces.Select(p => p.Guid).ToList(), dryRun: false).Pairs);
            Assert.Equal("combined", combined.Outcome);
            // After combining, a single RAFTER remains.
            Assert.Equal(1, _host.Tool<SelectionTools>().GetObjects(name: "RAFTER").TotalMatched);
        }

        [Fact]
        public async Task CommittedCallsRecordedInTheHistoryAreUndoneOneByOne()
        {
            var edit = _host.Tool<ModelEditTools>();
            var runs = new List<string>();
            // The runs are recorded in order: runs[0] creates the beam, runs[1] sets its property
            // and runs[2] changes its profile.
            var made = Recorded(runs, "obdedor_create_parts", () => edit.CreateParts(new[] { new PartItemDto("beam", new[] { new PartPointDto(0, 9000, 0), new PartPointDto(3000, 9000, 0) }, "IPE200", "S235JR", Name: "UNDOME") }, commit: true));
            string beam = made.Parts[0].Guid;
            var properties = _host.Tool<PropertyExtTools>();
            Recorded(runs, "obdedor_set_user_properties", () => properties.SetUserProperties(new[] { new UdaPropertyInputDto("Acme", Name: "USER_FIELD_1") }, new[] { beam }, commit: true));
            Recorded(runs, "obdedor_modify_parts", () => edit.ModifyParts(new[] { beam }, profile: "IPE300", commit: true));

            var undo = _host.Tool<PlanUndoTools>(new ActivityJournal(Path.Combine(_host.Folder, "activity"), false, null!));
            var tools = new McpServerPrimitiveCollection<McpServerTool>
            {
                McpServerTool.Create(typeof(PlanUndoTools).GetMethod(nameof(PlanUndoTools.UndoPlan))!, undo),
                McpServerTool.Create(typeof(ModelEditTools).GetMethod(nameof(ModelEditTools.DeleteObjects))!, edit),
                McpServerTool.Create(typeof(ModelEditTools).GetMethod(nameof(ModelEditTools.ModifyParts))!, edit),
                McpServerTool.Create(typeof(PropertyExtTools).GetMethod(nameof(PropertyExtTools.SetUserProperties))!, properties),
            };
            // The tools that the undo calls are registered in one group, so the served client can
            // reach them.
            _host.Service<ToolGroupRegistry>().Initialize(tools, tools.ToDictionary(t => t.ProtocolTool.Name, t => "edit"), new[] { "edit" }, false);
            var selection = _host.Tool<SelectionTools>();
            await _host.Served(tools, async client =>
            {
                Dictionary<string, object?> Undo(int run) => new Dictionary<string, object?> { ["runId"] = runs[run], ["dryRun"] = false, ["confirm"] = true };
                // Without dryRun the undo only reports what it would restore.
                var dry = await client.CallToolAsync(PlanUndoTools.ToolName, new Dictionary<string, object?> { ["runId"] = runs[2] });
                Assert.True(((TextContentBlock)dry.Content[0]).Text.Contains("would restore 1 object(s)"), ((TextContentBlock)dry.Content[0]).Text);
                // Undo runs newest first. Undoing the profile change restores IPE200, then the
                // property, then the creation, which removes the beam.
                Assert.Contains("\"success\":true", ((TextContentBlock)(await client.CallToolAsync(PlanUndoTools.ToolName, Undo(2))).Content[0]).Text);
                Assert.Equal("IPE200", Assert.Single(selection.GetObjects(name: "UNDOME").Objects).Profile);
                Assert.Contains("\"success\":true", ((TextContentBlock)(await client.CallToolAsync(PlanUndoTools.ToolName, Undo(1))).Content[0]).Text);
                Assert.DoesNotContain(Assert.Single(properties.GetUserProperties(new[] { beam }).Objects).Properties, p => p.StringValue == "Acme");
                Assert.Contains("\"success\":true", ((TextContentBlock)(await client.CallToolAsync(PlanUndoTools.ToolName, Undo(0))).Content[0]).Text);
                return 0;
            });
            Assert.Equal(0, selection.GetObjects(name: "UNDOME").TotalMatched);
        }

        /// <summary>Runs a committed tool call inside a change-history capture and records it, as the call filter does.</summary>
        private T Recorded<T>(List<string> runs, string tool, Func<T> call) where T : notnull
        {
            // The commit flag marks the call as committed, which is what gets recorded.
            var args = new Dictionary<string, JsonElement> { ["commit"] = JsonDocument.Parse("true").RootElement };
            var scope = new DirectCallHistory.Scope(tool, args, HistoryCapture.Begin());
            T answer = call();
            // The scope is closed right after the call, so the capture holds only that call's
            // changes.
            scope.Dispose();
            var result = new CallToolResult { Content = new List<ContentBlock> { new TextContentBlock { Text = JsonSerializer.Serialize(answer, answer.GetType(), ToolJson.Options) } } };
            // End returns the run id, and a null here means the call was not recorded.
            runs.Add(DirectCallHistory.End(_host.Service<IServiceProvider>(), scope, result, null, "test")!);
            Assert.NotNull(runs[runs.Count - 1]);
            return answer;
        }
    }
}

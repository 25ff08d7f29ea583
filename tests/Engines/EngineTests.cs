using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Engines
{
    /// <summary>The engines of the property, plate corner, model view and grid notch tools, on the host stand-in's model,
    /// far from the parts other tests make (y = -500 m).</summary>
    [Collection("process environment")]
    public sealed class EngineTests
    {
        /// <summary>
        /// One service is shared by every test here. The tests of the "process environment"
        /// collection run one after another because they change the process's environment
        /// variables.
        /// </summary>
        private static readonly TeklaModelService Service;

        /// <summary>
        /// The model folder must be set before the service is built, so this runs in the static
        /// constructor.
        /// </summary>
        static EngineTests()
        {
            // The stand-in keeps its model in a folder; a test run without one gets its own.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBDEDOR_STANDIN_MODEL")))
            {
                string folder = Path.Combine(Path.GetTempPath(), "engines-model-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", folder);
            }
            Service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate());
        }

        /// <summary>
        /// Each insert runs inside Service.Execute, and the GUID comes back as a string because the
        /// operations take GUIDs as text.
        /// </summary>
        private static string Insert(Func<Part> make) => Service.Execute("insert", model =>
        {
            var part = make();
            Assert.True(part.Insert());
            return part.Identifier.GUID.ToString();
        });

        private const double Y = -500000;

        /// <summary>
        /// Each test starts its beam at its own x (0, 10000, 20000, 30000, 36000, 40000, 60000).
        /// The beams run 6000 mm along x, so no two overlap.
        /// </summary>
        private static string Beam(double x) => Insert(() =>
        {
            var beam = new Beam(new Point(x, Y, 3000), new Point(x + 6000, Y, 3000)) { Name = "ENG" };
            beam.Profile.ProfileString = "HEA200";
            beam.Material.MaterialString = "S355";
            return beam;
        });

        private static string Plate(params (double X, double Y)[] corners) => Insert(() =>
        {
            var plate = new ContourPlate { Name = "ENG_PLATE" };
            // Plate corners are given relative to Y, so (0, 100) lands at y = Y + 100.
            foreach (var (x, y) in corners) plate.AddContourPoint(new ContourPoint(new Point(x, Y + y, 0), null));
            plate.Profile.ProfileString = "PL10";
            plate.Material.MaterialString = "S355";
            return plate;
        });

        [Fact]
        public void UserPropertiesAreSetReadBackTypedAndCleared()
        {
            var guid = Beam(0);
            var guids = new List<string> { guid };
            var requests = new List<UdaWriteRequest> { new("ENG_COMMENT", null, "string", "checked"), new("ENG_COUNT", null, "int", "7") };

            var set = Service.Execute("set", model => PropertyExtOperations.SetUserProperties(model, guids, requests, false, false, false, "t", null!, NullLogger.Instance));
            var row = Assert.Single(set.Results);
            Assert.True(row.Success, row.Message);
            Assert.All(row.Properties, p => Assert.True(p.Success, p.Message));

            var read = Service.Execute("get", model => PropertyExtOperations.GetUserProperties(model, guids, null, null!, NullLogger.Instance));
            var values = Assert.Single(read.Objects).Properties;
            Assert.Equal("checked", values.Single(p => p.Name == "ENG_COMMENT").StringValue);
            Assert.Equal(7, values.Single(p => p.Name == "ENG_COUNT").IntValue);
            Assert.Equal("int", values.Single(p => p.Name == "ENG_COUNT").Type);
            Assert.NotNull(read.CatalogNote);   // no catalog here: the read says so and still answers

            var cleared = Service.Execute("clear", model => PropertyExtOperations.ClearUserProperties(model, guids, new[] { "ENG_COUNT", "ENG_COMMENT" }, false, false, false, "t", NullLogger.Instance));
            Assert.Equal(2, cleared.TotalCleared);
            // A cleared integer property is reported as cleared to int.MinValue.
            Assert.Contains(cleared.Results[0].Cleared, c => c.Name == "ENG_COUNT" && c.PreviousValue == "7" && c.ClearedTo == int.MinValue.ToString());
            var after = Service.Execute("get", model => PropertyExtOperations.GetUserProperties(model, guids, null, null!, NullLogger.Instance));
            Assert.Empty(after.Objects[0].Properties);   // a cleared property is no longer set

            // A second clear finds nothing set and changes nothing.
            var again = Service.Execute("clear", model => PropertyExtOperations.ClearUserProperties(model, guids, new[] { "ENG_COUNT" }, false, false, false, "t", NullLogger.Instance));
            Assert.Equal(0, again.TotalCleared);
        }

        [Fact]
        public void UdaWritesAreRefusedWholeAndClearingAllAsksFirst()
        {
            var guids = new List<string> { Beam(10000) };
            // Without a catalog a name needs its type; a value that does not parse refuses the call.
            Assert.Throws<ModelEditValidationException>(() => Service.Execute("set", model => PropertyExtOperations.SetUserProperties(model, guids,
                new List<UdaWriteRequest> { new("ENG_COUNT", null, "int", "seven") }, false, false, false, "t", null!, NullLogger.Instance)));
            Assert.Throws<ModelEditValidationException>(() => Service.Execute("set", model => PropertyExtOperations.SetUserProperties(model, guids,
                new List<UdaWriteRequest> { new("ENG_COUNT", null, null, "7") }, false, false, false, "t", null!, NullLogger.Instance)));

            // Null names mean every property, so the call stops and asks for a yes of kind
            // clearAllUdas.
            var ask = Assert.Throws<ConfirmRequiredException>(() => Service.Execute("clear", model => PropertyExtOperations.ClearUserProperties(model, guids, null, false, false, false, "t", NullLogger.Instance)));
            Assert.Equal("clearAllUdas", ask.Kind);
            // A dry run needs no yes.
            Service.Execute("clear", model => PropertyExtOperations.ClearUserProperties(model, guids, null, false, true, false, "t", NullLogger.Instance));
        }

        [Fact]
        public void AModifyRenumbersAPartAndWritesItsUdaAfterwards()
        {
            var guids = new List<string> { Beam(30000) };
            // Only the part numbering is patched: prefix ENG and start number 5. Every other field
            // is left as it is.
            var wanted = new PartPropertyChanges(null, null, null, null, null, new NumberingPatch("ENG", 5, null, null), null, null, null);

            var result = Service.Execute("modify", model => PartModifyOperations.ModifyParts(model, guids, wanted,
                new List<UdaWriteRequest> { new("ENG_NOTE", null, "string", "renumbered") }, false, null!, false, false, "t", NullLogger.Instance));

            var row = Assert.Single(result.Results);
            Assert.True(row.Success, row.Message);
            // The numbering changes come first and the property write after them, in this order.
            Assert.Equal(new[] { "partPrefix", "partStartNumber", "uda.ENG_NOTE" }, row.Changes.Select(c => c.Field));
            Assert.Equal("ENG", row.Changes[0].ReadBack);
            Assert.NotNull(row.Id);
            var numbering = Service.Execute("read", model => PropertyExtOperations.GetNumberingAndPhase(model, guids)).Objects[0];
            Assert.Equal(new NumberingSeriesDto("ENG", 5), numbering.PartNumber);
        }

        [Fact]
        public void ASetPhaseNeedsAnExistingPhaseAndIsReadBack()
        {
            var guids = new List<string> { Beam(20000) };
            // 987654 stands for a phase the model does not have, so the set is refused before any
            // part changes.
            Assert.Throws<ModelEditValidationException>(() => Service.Execute("phase", model => PropertyExtOperations.SetPhase(model, guids, 987654, false, false, "t", NullLogger.Instance)));

            var number = Service.Execute("phases", model => PropertyExtOperations.ListPhases(model).Phases.First().Number);
            var set = Service.Execute("phase", model => PropertyExtOperations.SetPhase(model, guids, number, false, false, "t", NullLogger.Instance));
            var row = Assert.Single(set.Results);
            Assert.True(row.Success, row.Message);
            Assert.Equal(number, row.PhaseAfter);
            Assert.Equal(number, Service.Execute("read", model => PropertyExtOperations.GetNumberingAndPhase(model, guids)).Objects[0].PhaseNumber);
        }

        [Fact]
        public void DeletingAPhaseMovesItsPartsIntoAnotherFirst()
        {
            var guids = new List<string> { Beam(36000) };
            var tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            int Create(string name) => Service.Execute("phase", model => PhaseOperations.Manage(model,
                PhaseValidation.Validate("create", null, name, null, null, false), false, false, "t", NullLogger.Instance)).After.Number;
            var from = Create("ENG from " + tag);
            var to = Create("ENG to " + tag);
            Assert.True(Service.Execute("phase", model => PropertyExtOperations.SetPhase(model, guids, from, false, false, "t", NullLogger.Instance)).Results[0].Success);

            // The part is in phase "from". The delete names "to" as the phase its parts move into,
            // and the delete is then checked to have moved it there.
            var deleted = Service.Execute("phase", model => PhaseOperations.Manage(model,
                PhaseValidation.Validate("delete", from, null, null, to, true), false, false, "t", NullLogger.Instance));

            Assert.True(deleted.Success, deleted.Message);
            Assert.DoesNotContain(deleted.Phases, p => p.Number == from);
            Assert.Equal(to, Service.Execute("read", model => PropertyExtOperations.GetNumberingAndPhase(model, guids)).Objects[0].PhaseNumber);
        }

        [Fact]
        public void APlateCornerIsChamferedAndReadBackThroughTheTool()
        {
            // A 200 x 100 rectangle. Corner 2 is the right angle at (200, 100).
            var guid = Plate((0, 0), (200, 0), (200, 100), (0, 100));
            var tools = new PlateCornerTools(Service, NullLogger<PlateCornerTools>.Instance);

            var result = tools.SetPlateCornerChamfers(new[] { new PlateCornerEditDto(Index: 2, Type: "line", X: 10, Y: 10) }, new[] { guid });

            var plate = Assert.Single(result.Plates);
            Assert.Equal("modified", plate.Outcome);
            var change = Assert.Single(plate.Changes);
            Assert.Equal("changed", change.Outcome);
            Assert.Equal(new CornerChamferDto("line", 10, 10, 0, 0), change.ReadBack);
            Assert.Equal(50, change.ExpectedAreaDrop);   // the 10 x 10 triangle off a right angle
            Assert.Equal("line", plate.Corners[2].Chamfer.Type);
            Assert.Equal("none", plate.Corners[0].Chamfer.Type);

            // The same edit again changes nothing.
            var again = tools.SetPlateCornerChamfers(new[] { new PlateCornerEditDto(Index: 2, Type: "line", X: 10, Y: 10) }, new[] { guid });
            Assert.Equal("unchanged", again.Plates[0].Outcome);
        }

        [Fact]
        public void AChamferPastAnEdgeOrAMisaddressedCornerIsRefused()
        {
            // A 50 x 50 square, so a chamfer of 80 would run past the end of either edge.
            var guid = Plate((0, 0), (50, 0), (50, 50), (0, 50));
            var tools = new PlateCornerTools(Service, NullLogger<PlateCornerTools>.Instance);

            var tooLarge = tools.SetPlateCornerChamfers(new[] { new PlateCornerEditDto(Index: 0, Type: "line", X: 80) }, new[] { guid });
            Assert.Equal("refused", tooLarge.Plates[0].Outcome);
            Assert.Contains("past the end", tooLarge.Plates[0].Changes[0].Message);

            // This point is thousands of millimetres from every corner of the square, so no corner
            // is picked.
            var farAway = tools.SetPlateCornerChamfers(new[] { new PlateCornerEditDto(Near: new LocationDto(5000, Y + 5000, 0), Type: "rounding", X: 5) }, new[] { guid });
            Assert.Equal("refused", farAway.Plates[0].Outcome);

            // Two ways of picking the corner in one edit never reach the model.
            Assert.Throws<McpException>(() => tools.SetPlateCornerChamfers(new[] { new PlateCornerEditDto(Index: 0, All: true, Type: "none") }, new[] { guid }));
        }

        [Fact]
        public void AViewAroundPartsFramesTheirBoxAndIsDeletedOnlyWhenConfirmed()
        {
            var guid = Beam(40000);
            var name = "MCP eng " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var request = ModelViewValidation.Validate("around", name, null, null, null, null, null, new[] { guid }, "front", 100, show: true);

            var created = Service.Execute("view", model => ModelViewOperations.Create(model, request, NullLogger.Instance));
            Assert.True(created.Success, created.Message);
            Assert.True(created.Shown);
            var area = created.View!.WorkArea!;
            // The beam runs from x 40000 to 46000; with the 100 margin the box spans 39900 to
            // 46100.
            Assert.Equal(40000 - 100, area.MinPoint.X, 0);   // the beam's box plus the margin
            Assert.Equal(46000 + 100, area.MaxPoint.X, 0);
            Assert.Equal(-1, created.View.CoordinateSystem.AxisZ.Y, 6);   // front looks from -y

            // The same name again is refused unless replaced.
            Assert.Throws<ModelEditValidationException>(() => Service.Execute("view", model => ModelViewOperations.Create(model, request, NullLogger.Instance)));

            // Without a confirmation the delete asks first. With one, the view that exists is
            // deleted and the missing name is reported as a failed row.
            Assert.Throws<ConfirmRequiredException>(() => ModelViewOperations.Delete(new List<string> { name }, false, NullLogger.Instance, false));
            var deleted = ModelViewOperations.Delete(new List<string> { name, name + " missing" }, true, NullLogger.Instance, false);
            Assert.Equal(1, deleted.Deleted);
            Assert.False(deleted.Results[1].Success);
            Assert.DoesNotContain(name, deleted.RemainingViews);
        }

        [Fact]
        public void ASnapshotAroundPartsUsesATemporary3dViewThatIsDeletedAgain()
        {
            var guid = Beam(60000);
            var temporary = SnapshotValidation.TemporaryView(null, new[] { guid }, null, 200, 200, 30, null)!;

            var shot = Service.Execute("snapshot", model => SnapshotOperations.SnapshotView(model, null, temporary, 400, true, NullLogger.Instance));

            Assert.True(shot.Info.Success, shot.Info.Message);
            Assert.True(shot.Png.Length > 0);
            Assert.True(shot.Info.TemporaryView.Created);
            Assert.True(shot.Info.TemporaryView.Deleted);
            Assert.DoesNotContain(shot.Info.Warnings, w => w.Contains("did not take the 3D camera"));
            // After the snapshot no view carries the temporary name.
            Assert.Null(Service.Execute("views", model => { var all = Tekla.Structures.Model.UI.ViewHandler.GetAllViews(); while (all.MoveNext()) if (all.Current.Name == temporary.Name) return all.Current.Name; return null; }));
        }

        [Fact]
        public void GridLinesCrossingAPlateArePlannedAsNotchesAwayFromItsCorners()
        {
            var gridGuid = Service.Execute("grid", model =>
            {
                // The grid coordinates are spacings: N1 is at 100000 and N2 at 100000 + 150 =
                // 100150.
                var grid = new Grid { CoordinateX = "100000 150", CoordinateY = "0", LabelX = "N1 N2", LabelY = "NA", CoordinateZ = "0" };
                Assert.True(grid.Insert());
                return grid.Identifier.GUID.ToString();
            });
            try
            {
                // N1 (x = 100000) crosses the plate's two long edges; N2 (x = 100150) runs within 1 mm of its corner.
                var guid = Plate((99900, 500), (100151, 500), (100151, 700), (99900, 700));
                var result = Service.Execute("notch", model => PlateAxisNotchOperations.AddNotches(model, new List<string> { guid }, 2, 10, new[] { "N1", "N2" }, true, false, "t", NullLogger.Instance));

                var planned = result.Notches.Where(n => n.Outcome == "planned").ToList();
                // N1 crosses the plate at its edges y = 500 and y = 700, giving two notches. N2 at
                // 100150 is 1 mm from the corner at 100151, so it is skipped.
                Assert.Equal(2, planned.Count);
                Assert.All(planned, n => { Assert.Equal("N1", n.GridLine); Assert.Equal(100000, n.X, 1); });
                Assert.Contains(result.Notches, n => n.GridLine == "N2" && n.Outcome == "skipped" && n.Reason!.Contains("corner"));

                // A label the grid does not have refuses the whole call.
                Assert.Throws<ModelEditValidationException>(() => Service.Execute("notch", model => PlateAxisNotchOperations.AddNotches(model, new List<string> { guid }, 2, 10, new[] { "NOPE" }, true, false, "t", NullLogger.Instance)));

                // An elevation stands on the grid line, seen from one of its sides.
                var name = "MCP eng elevation " + Guid.NewGuid().ToString("N").Substring(0, 6);
                var elevation = Service.Execute("view", model => ModelViewOperations.Create(model,
                    ModelViewValidation.Validate("elevation", name, null, "n1", null, null, null, null, null, null, 300, 200), NullLogger.Instance));
                // The label "n1" is lower case yet finds N1, so the elevation's plane passes
                // through x = 100000.
                Assert.Equal(100000, elevation.View!.PlanePoint.X, 3);
                Assert.Equal(1, Math.Abs(elevation.View.CoordinateSystem.AxisZ.X), 6);
                Assert.Equal(300, elevation.View.DepthUp);
                ModelViewOperations.Delete(new List<string> { name }, true, NullLogger.Instance, false);
            }
            finally
            {
                // The grid is deleted even when a check fails, so later tests on the shared model
                // never meet N1 and N2.
                Service.Execute("ungrid", model => model.SelectModelObject(new Tekla.Structures.Identifier(new Guid(gridGuid)))?.Delete());
            }
        }

        [Fact]
        public void AReadBackFurtherFromThePlanThanTheToleranceIsDrifted()
        {
            // The plan puts beam "a" from (0,0,0) to (1000,0,0). The read-back end is (1000,4,0),
            // an offset of 4 mm.
            var planned = WriteVerification.PlannedFromAnswer(
                System.Text.Json.Nodes.JsonNode.Parse("{\"results\":[{\"guid\":\"a\",\"startPoint\":{\"x\":0,\"y\":0,\"z\":0},\"endPoint\":{\"x\":1000,\"y\":0,\"z\":0}}]}")!.AsObject(),
                new HashSet<string> { "a" });
            var shape = new ReadShape("a", "Beam", false, "B1", "HEA200", new[] { new PointDto(0, 0, 0), new PointDto(1000, 4, 0) }, null, null, null, null, null);

            // A 1 mm tolerance is below the 4 mm offset, so "a" drifts. "b" has no read-back and
            // is counted as not checked, with the reason given.
            var check = WriteVerification.Compare(new[] { "a", "b" }, planned, new Dictionary<string, ReadShape> { ["a"] = shape }, new List<SupportGapFinding>(), 1, "budget spent");
            Assert.Equal("drifted", check.Status);
            Assert.Equal(4, check.MaxOffsetMm);
            Assert.Equal(1, check.NotChecked);
            Assert.Equal("budget spent", check.NotCheckedReason);

            // With a 5 mm tolerance the same 4 mm offset is verified.
            var within = WriteVerification.Compare(new[] { "a" }, planned, new Dictionary<string, ReadShape> { ["a"] = shape }, new List<SupportGapFinding>(), 5, null);
            Assert.Equal("verified", within.Status);
            // The summary takes the worst status: one drifted check makes the whole drifted.
            Assert.Contains("drifted", WriteVerification.Summarize(new[] { ("one", within), ("two", check) }, 1).Status);
        }
    }
}

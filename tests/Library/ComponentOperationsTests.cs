using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Library
{
    /// <summary>Components on parts (obdedor_insert/list/remove_components) in the host stand-in's model.</summary>
    [Collection("process environment")]
    public sealed class ComponentOperationsTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        private TeklaModelService _service => _host.Service<TeklaModelService>();



        /// <summary>
        /// The secondary runs across the primary and stops 75 from its axis at y, which is half the
        /// 150 flange width of an IPE300, so it ends at the primary's flange edge.
        /// </summary>
        private (string Primary, string Secondary) TwoBeams(double y) => _service.Execute("insert", model =>
        {
            var primary = new Beam(new Point(0, y, 3000), new Point(6000, y, 3000));
            primary.Profile.ProfileString = "IPE300";
            var secondary = new Beam(new Point(3000, y + 3000, 3000), new Point(3000, y + 75, 3000));
            secondary.Profile.ProfileString = "IPE200";
            Assert.True(primary.Insert() && secondary.Insert());
            return (primary.Identifier.GUID.ToString(), secondary.Identifier.GUID.ToString());
        });

        /// <summary>
        /// Every joint gets the same End plate number 144, so removal and inventory can match it by
        /// name and number.
        /// </summary>
        private static ComponentInsertSpec Connection(string primary, string secondary) => ComponentValidation.BuildInsertSpec(
            "connection", "End plate", 144, null, null, null, primary, null, new[] { secondary }, null, null, null, null, null);

        [Fact]
        public void AConnectionInsertedBetweenTwoBeamsIsListedOnThePrimaryAndRemovedByName()
        {
            var (primary, secondary) = TwoBeams(60000);

            // The first flag is the dry run. It is off here, so the component is built and its row
            // carries a GUID.
            var inserted = _service.Execute("insert", model =>
                ComponentOperations.InsertComponents(model, Connection(primary, secondary), false, false, "test", NullLogger.Instance));
            var row = Assert.Single(inserted.Results);
            Assert.True(row.Success, row.Message);

            // Only the primary is listed. The assertions expect the connection to show up there,
            // as exactly one component.
            var listed = _service.Execute("list", model => ComponentOperations.ListComponents(model, new List<string> { primary }, null));
            var component = Assert.Single(Assert.Single(listed.Objects).Components);
            Assert.Equal(row.ComponentGuid, component.Guid);
            Assert.Equal("End plate", component.Name);

            var removed = _service.Execute("remove", model =>
                ComponentOperations.RemoveByMatch(model, new List<string> { primary, secondary }, "End plate", 144, false, true, false, "test", NullLogger.Instance));
            Assert.True(Assert.Single(removed.Results).Success);

            // Listing the same primary again shows the removal took the component off it.
            var after = _service.Execute("list", model => ComponentOperations.ListComponents(model, new List<string> { primary }, null));
            Assert.Empty(Assert.Single(after.Objects).Components);
        }

        [Fact]
        public void AConnectionIsCopiedWithItsPrimaryAndIsNotBuiltOnceItsSecondaryIsDeleted()
        {
            var (primary, secondary) = TwoBeams(100000);
            var components = _host.Tool<ComponentTools>();
            // ComponentGuid is nullable, and a real insert always fills it, which the ! assumes.
            string connection = Assert.Single(components.InsertComponent("connection", "End plate", 144, primaryGuid: primary, secondaryGuids: new[] { secondary }).Results).ComponentGuid!;
            var edit = _host.Tool<ModelEditTools>();
            // The connection is copied together with its primary. The copy still names the
            // original secondary.
            Assert.All(edit.CopyObjects(dy: 5000, guids: new[] { primary, connection }).Results, r => Assert.True(r.Success, r.Message));

            // Deleting the secondary leaves both the original connection and its copy without a
            // part to build on.
            edit.DeleteObjects(new[] { secondary }, confirm: true);
            Assert.Equal("STATUS_ERROR", components.GetComponent(connection).Status);
            // The count of 2 is the original plus its copy, both in STATUS_ERROR under the one
            // component type.
            Assert.Equal(2, Assert.Single(components.ListComponents(wholeModel: true).Inventory!.ComponentTypes).Problems!["STATUS_ERROR"]);
        }

        [Fact]
        public void ADryRunInsertsNothingAndARemovalWithoutConfirmIsAsked()
        {
            var (primary, secondary) = TwoBeams(70000);

            var dry = _service.Execute("insert", model =>
                ComponentOperations.InsertComponents(model, Connection(primary, secondary), true, false, "test", NullLogger.Instance));
            // A dry run still answers with one row but creates no component, so it has no GUID.
            Assert.Null(Assert.Single(dry.Results).ComponentGuid);
            var listed = _service.Execute("list", model => ComponentOperations.ListComponents(model, new List<string> { primary }, null));
            Assert.Empty(Assert.Single(listed.Objects).Components);

            // A real insert gives the removal something to match, so the missing confirm is the
            // only reason for the throw.
            _service.Execute("insert", model =>
                ComponentOperations.InsertComponents(model, Connection(primary, secondary), false, false, "test", NullLogger.Instance));
            Assert.Throws<ConfirmRequiredException>(() => _service.Execute("remove", model =>
                ComponentOperations.RemoveByMatch(model, new List<string> { primary }, "End plate", null, false, false, false, "test", NullLogger.Instance)));
        }

        [Fact]
        public void TheInventoryGroupsEveryComponentByNameAndNumber()
        {
            var (p1, s1) = TwoBeams(80000);
            var (p2, s2) = TwoBeams(90000);
            _service.Execute("insert", model =>
            {
                ComponentOperations.InsertComponents(model, Connection(p1, s1), false, false, "test", NullLogger.Instance);
                return ComponentOperations.InsertComponents(model, Connection(p2, s2), false, false, "test", NullLogger.Instance);
            });

            // The query is lower case. The assertion below relies on it matching "End plate"
            // regardless of case.
            var inventory = _service.Execute("inventory", model => ComponentOperations.InventoryComponents(model, "end plate")).Inventory;

            var type = Assert.Single(inventory.ComponentTypes, t => t.Name == "End plate" && t.Number == 144);
            // This is a lower bound only: any other End plate 144 already in the model is counted
            // as well.
            Assert.True(type.Count >= 2);
            // Pairs read as primary profile -> secondary profile. The comparison uses StartsWith
            // because more text may follow the pair.
            Assert.Contains(type.ProfilePairs, p => p.StartsWith("IPE300 -> IPE200", StringComparison.Ordinal));
        }

        [Fact]
        public void ABooleanCutIsMadeOnATargetTheCutterOverlapsAndATargetAwayFromItIsSkipped()
        {
            var (target, away, cutter) = _service.Execute("insert", model =>
            {
                var beam = new Beam(new Point(0, 100000, 3000), new Point(6000, 100000, 3000));
                beam.Profile.ProfileString = "IPE300";
                var far = new Beam(new Point(0, 110000, 3000), new Point(6000, 110000, 3000));
                far.Profile.ProfileString = "IPE300";
                // This is a 200-long 400 by 400 plate centred on the first beam, well clear of the
                // beam 10000 away.
                var box = new Beam(new Point(2900, 100000, 3000), new Point(3100, 100000, 3000));
                box.Profile.ProfileString = "PL400*400";
                Assert.True(beam.Insert() && far.Insert() && box.Insert());
                return (beam.Identifier.GUID.ToString(), far.Identifier.GUID.ToString(), box.Identifier.GUID.ToString());
            });

            var result = _service.Execute("cut", model => ComponentOperations.AddBooleanCut(model, new List<string> { target, away }, cutter,
                false, false, false, true, false, "test", NullLogger.Instance));

            var cut = result.Results.Single(r => r.Guid == target);
            Assert.Equal("cut", cut.Outcome);
            Assert.NotNull(cut.BooleanPartGuid);
            Assert.Equal("skipped", result.Results.Single(r => r.Guid == away).Outcome);
            // Only the beam away from the cutter counts as skipped. The overlapped one is cut and
            // gets a boolean part GUID.
            Assert.Equal(1, result.Skipped);
        }
    }
}

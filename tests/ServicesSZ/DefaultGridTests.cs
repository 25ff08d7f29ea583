using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesSZ
{
    /// <summary>replaceDefaultGrid's plan: only the untouched standard grid is removed.</summary>
    public sealed class DefaultGridTests
    {
        [Fact]
        public void TheUntouchedStandardGridIsPlannedForRemovalAndAMovedOneIsKept()
        {
            var model = new Model();
            // The standard grid: lines at 0 and 4000 in each direction.
            var standard = new Grid { CoordinateX = "0.00 4000.00", CoordinateY = "0.00 4000.00", CoordinateZ = "0.00 4000.00",
                LabelX = "1 2", LabelY = "A B", LabelZ = "+0 +4000" };
            // The same grid with its origin moved to x = 50000, so it is no longer the standard
            // one.
            var moved = new Grid { CoordinateX = "0.00 4000.00", CoordinateY = "0.00 4000.00", CoordinateZ = "0.00 4000.00",
                LabelX = "1 2", LabelY = "A B", LabelZ = "+0 +4000", Origin = new Point(50000, 0, 0) };
            Assert.True(standard.Insert());
            Assert.True(moved.Insert());

            var plan = GridOperations.PlanDefaultGridReplace(model, NullLogger.Instance, out var byId);

            Assert.Null(plan.Error);
            // Only the grid that matches the standard in every value, origin included, is planned
            // for removal. The moved one is reported as kept, with "origin" as the reason.
            Assert.Contains(plan.Removals, r => r.Item1.Guid == standard.Identifier.GUID.ToString());
            Assert.DoesNotContain(plan.Removals, r => r.Item1.Guid == moved.Identifier.GUID.ToString());
            Assert.Contains(plan.KeptWords(), w => w.Contains(moved.Identifier.GUID.ToString()) && w.Contains("origin"));
            // Every planned removal can be looked up by its id in byId.
            Assert.All(plan.Removals, r => Assert.True(byId.ContainsKey(r.Item1.Id)));
        }

        [Fact]
        public void AGridSettingsFileIsTheStandardAndARenamedOrChangedGridIsRefused()
        {
            // The .grd reader skips '#' lines and takes both "Key value" and "Key=value". Fact 1
            // below shows that "0 2*6000" equals "0 6000 6000".
            GridDefault? read = DefaultGridCheck.ParseGrd("# office grid\nCoordinateX 0 2*6000\nCoordinateY=0 8000\nLabelX A B C\nLabelY 1 2\nName OFFICE\n", "standard.grd");
            Assert.NotNull(read);
            // Labels without coordinates give no standard grid.
            Assert.Null(DefaultGridCheck.ParseGrd("LabelX A B\n", "empty.grd"));
            // Grid facts that differ only in id, X coordinates and name.
            GridFacts Fact(string id, string x, string name) => new GridFacts(id, "g" + id, new PointDto(0, 0, 0), x, "0 8000", "",
                "A B C", "1 2", "", new double[] { 2000, 2000, 2000, 2000, 2000, 2000 }, name, true, null, new List<GridLineDto>());

            // Grid 1 matches on coordinates but has another name, so it becomes a name change.
            // Grid 2 has the name but other coordinates, which refuses the plan and removes
            // nothing.
            var plan = DefaultGridCheck.Plan(new[] { Fact("1", "0 6000 6000", "MINE"), Fact("2", "0 5000", "OFFICE") }, new[] { read! });

            Assert.Empty(plan.Removals);
            Assert.Equal("g1", Assert.Single(plan.NameChanges).Item1.Guid);
            Assert.NotNull(plan.Refusal);
            Assert.Contains("coordinates", plan.Error);
        }
    }
}

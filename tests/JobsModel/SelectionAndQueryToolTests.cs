using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>Finding, selecting, filtering and counting the parts of a frame made with the tools.</summary>
    [Collection("process environment")]
    public sealed class SelectionAndQueryToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// This parses JSON text into the element that filter conditions take as their value.
        /// </summary>
        private static JsonElement Value(string json) => JsonDocument.Parse(json).RootElement;

        [Fact]
        public void PartsAreFoundByNameSelectedAndSummarised()
        {
            var frame = new StandInFrame(_host);
            var selection = _host.Tool<SelectionTools>();
            var found = selection.GetObjects(name: "COLUMN");
            // Sorting on (g == Column2) puts Column first, because false sorts before true. The
            // result order therefore does not matter.
            Assert.Equal(new[] { frame.Column, frame.Column2 }, found.Objects.Select(o => o.Guid).OrderBy(g => g == frame.Column2));
            Assert.Equal("A/1 +0.000 to +3.000", found.Objects.Single(o => o.Guid == frame.Column).At);
            // With no criteria at all the query is refused.
            Assert.ThrowsAny<Exception>(() => selection.GetObjects());

            // An unmatched string is reported in NotFound rather than thrown.
            var selected = selection.SelectObjects(new[] { frame.Beam, frame.Column, "not-a-guid" });
            Assert.Equal(2, selected.SelectedCount);
            Assert.Single(selected.NotFound);
            // The summary covers the selection just made, which is 2 parts.
            var summary = _host.Tool<ModelQueryTools>().GetSelectionSummary();
            Assert.Equal(2, summary.TotalCount);
            Assert.True(summary.TotalWeight > 0);
        }

        [Fact]
        public void FiltersCountsAndBulkPropertiesFollowTheModel()
        {
            var frame = new StandInFrame(_host);
            var queries = _host.Tool<ModelQueryTools>();
            Assert.Equal(2, queries.FilterObjects(profile: "HEB", profileOperator: "startsWith").TotalMatched);

            var takeoff = queries.GetQuantityTakeoff(scope: "all", groupBy: new[] { "profile" });
            // The 4 parts are the two columns, the beam and the plate.
            Assert.Equal(4, takeoff.TotalCount);
            var heb = takeoff.Groups.Single(g => g.GroupKey == "profile=HEB300");
            Assert.Equal(2, heb.Count);
            // The two HEB300 columns of 3000 each total 6000.
            Assert.Equal(6000, heb.TotalLength, 0);

            var bulk = queries.GetPropertiesBulk(new[] { frame.Beam, Guid.NewGuid().ToString() }, new[] { "LENGTH" });
            Assert.Equal(6000.0, Convert.ToDouble(Assert.Single(bulk.Rows).Properties["LENGTH"]), 0);
            // The random GUID ends up in NotFound.
            Assert.Single(bulk.NotFound);
        }

        [Fact]
        public void SavedAndStructuredFiltersSelectAndTheMainPartLeadsToItsAssembly()
        {
            var frame = new StandInFrame(_host);
            Directory.CreateDirectory(Path.Combine(_host.Folder, "attributes"));
            // A saved selection filter is written to the model's attributes folder before it is
            // listed. It is expected alongside "standard".
            File.WriteAllText(Path.Combine(_host.Folder, "attributes", "columns.SObjGrp"), "PART PROFILE HEB300\n");
            var filters = _host.Tool<SelectionFilterTools>();
            Assert.Equal(new[] { "columns", "standard" }, filters.ListFilters().Filters.Select(f => f.Name).OrderBy(n => n));
            var columns = filters.SelectByFilterName("columns");
            Assert.Equal(new[] { frame.Column, frame.Column2 }, columns.Objects.Select(o => o.Guid).OrderBy(g => g == frame.Column2));
            Assert.True(columns.Selected);
            // An unknown filter name gives a warning instead of an exception.
            var unknown = filters.SelectByFilterName("beams");
            Assert.False(unknown.Selected);
            Assert.NotNull(unknown.Warning);
            Assert.All(filters.ApplyViewFilter("standard").Views, v => Assert.True(v.Success, v.Message));

            var columnsOrPlate = filters.AdvancedFilter(new[]
            {
                new AdvancedFilterGroupDto(new[] { new AdvancedFilterConditionDto("profile", "equals", Value("\"HEB300\"")) }),
                new AdvancedFilterGroupDto(new[] { new AdvancedFilterConditionDto("name", "equals", Value("\"PLATE\"")) }),
            }, combineGroups: "OR");
            // With groups joined by OR, the 2 columns plus the plate make 3.
            Assert.Equal(3, columnsOrPlate.TotalMatched);
            // Without combineGroups no part matches both groups, so the result is 0.
            var none = filters.AdvancedFilter(new[]
            {
                new AdvancedFilterGroupDto(new[] { new AdvancedFilterConditionDto("profile", "equals", Value("\"HEB300\"")) }),
                new AdvancedFilterGroupDto(new[] { new AdvancedFilterConditionDto("name", "equals", Value("\"PLATE\"")) }),
            });
            Assert.Equal(0, none.TotalMatched);

            // The beam leads to its assembly, which is named RAFTER.
            var assembly = Assert.Single(filters.SelectAssembliesOrMainParts(new[] { frame.Beam }).Objects);
            Assert.Equal("Assembly", assembly.ModelObjectType);
            Assert.Equal("RAFTER", assembly.Name);
        }
    }
}

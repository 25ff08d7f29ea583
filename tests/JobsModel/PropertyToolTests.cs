using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>Properties, project info, phases, UDAs, numbering and comparison on a frame made with the tools.</summary>
    [Collection("process environment")]
    public sealed class PropertyToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void PropertiesAreReadAndProjectInfoIsWrittenOnlyWithoutDryRun()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<PropertyTools>();
            string read = JsonSerializer.Serialize(tools.GetObjectProperties(new[] { frame.Beam }));
            Assert.Contains("\"Name\":\"RAFTER\"", read);
            // The frame's beam is 6000 long.
            Assert.Contains("\"LENGTH\":6000", read);

            var dry = tools.SetProjectInfo(new Dictionary<string, string> { ["name"] = "Shed" }, dryRun: true);
            // The dry run leaves the project name empty, as it was before.
            Assert.Equal("", dry.ProjectInfo.Name);
            var set = tools.SetProjectInfo(new Dictionary<string, string> { ["name"] = "Shed" });
            Assert.Equal("Shed", Assert.Single(set.Changes).ReadBack);
            // An unknown project-info key is refused with McpException specifically.
            Assert.Throws<ModelContextProtocol.McpException>(() => tools.SetProjectInfo(new Dictionary<string, string> { ["colour"] = "red" }));
        }

        [Fact]
        public void APhaseIsCreatedAndGivenToAPartAndAMissingPhaseIsRefused()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<PropertyExtTools>();
            var created = tools.ManagePhases("create", number: 2, name: "Roof");
            Assert.True(created.Success, created.Message);
            var moved = Assert.Single(tools.SetPhase(2, new[] { frame.Beam }).Results);
            // Parts start in phase 1.
            Assert.Equal((1, 2), (moved.PhaseBefore!.Value, moved.PhaseAfter!.Value));
            Assert.Contains(tools.ListPhases().Phases, p => p.Number == 2 && p.Name == "Roof");
            // Phase 7 was never created, so assigning it must throw.
            Assert.ThrowsAny<Exception>(() => tools.SetPhase(7, new[] { frame.Beam }));
        }

        [Fact]
        public void UdasAreFoundSetByCaptionReadBackAndAnUndefinedOneIsRefused()
        {
            var frame = new StandInFrame(_host);
            var catalog = _host.Tool<UdaCatalogTools>();
            Assert.Contains(catalog.FindUdas(objectType: "PART").Results, r => r.Name == "FIRE_RATING" && r.Type == "int");
            // Searching by caption with limit 1 must still find FIRE_RATING.
            Assert.Equal("FIRE_RATING", Assert.Single(catalog.FindUdas("Fire rating", limit: 1).Results).Name);

            var tools = _host.Tool<PropertyExtTools>();
            // FIRE_RATING is an int UDA. The value "R60" is read back as 60, as the check at 440
            // shows.
            string set = JsonSerializer.Serialize(tools.SetUserProperties(new[] { new UdaPropertyInputDto("R60", Name: "FIRE_RATING") }, new[] { frame.Beam }));
            Assert.Contains("\"Succeeded\":1", set);
            var read = Assert.Single(Assert.Single(tools.GetUserProperties(new[] { frame.Beam }, new[] { "FIRE_RATING" }).Objects).Properties);
            Assert.Equal(60, read.IntValue);
            // A UDA that is not defined is refused rather than written.
            Assert.ThrowsAny<Exception>(() => tools.SetUserProperties(new[] { new UdaPropertyInputDto("x", Name: "NO_SUCH_UDA") }, new[] { frame.Beam }));
        }

        [Fact]
        public void NumberingRunsAndTwoColumnsCompareEqualButNotABeam()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<PropertyExtTools>();
            // Running the numbering must apply it and leave it up to date.
            string numbering = JsonSerializer.Serialize(tools.RunNumbering());
            Assert.Contains("\"Applied\":true", numbering);
            Assert.Contains("\"IsUpToDate\":true", numbering);
            // The two columns match in every compared property.
            Assert.True(tools.CompareObjects(frame.Column, frame.Column2).Identical);
            var differ = tools.CompareObjects(frame.Column, frame.Beam);
            Assert.False(differ.Identical);
            // The difference must show the columns' HEB300 profile against the beam's.
            Assert.Contains(differ.Differences, d => JsonSerializer.Serialize(d).Contains("HEB300"));
        }
    }
}

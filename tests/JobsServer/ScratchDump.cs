using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsServer
{
    [Collection("process environment")]
    public sealed class ScratchDump
    {
        [Fact]
        public void Dump()
        {
            using var host = new ToolHost();
            var sp = host.Service<IServiceProvider>();
            T Tool<T>(params object[] a) => ActivatorUtilities.CreateInstance<T>(sp, a);
            var o = new System.Text.StringBuilder();
            void D(string label, Func<object> f) { try { o.AppendLine("=== " + label + "\n" + JsonSerializer.Serialize(f()).Substring(0)); } catch (Exception e) { o.AppendLine("=== " + label + " THREW " + e); } }
            var created = Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2", Name: "RAFTER"),
                new PartItemDto("column", new[] { new PartPointDto(0, 0, 0) }, "HEB300", "S355J2", Height: 3000, Name: "COLUMN"),
                new PartItemDto("column", new[] { new PartPointDto(6000, 0, 0) }, "HEB300", "S355J2", Height: 3000, Name: "COLUMN"),
            });
            string beam = created.Parts[0].Guid;
            var learn = Tool<DesignLearnTools>(LearnSettings.From(true, 0, 0, Path.Combine(host.Folder, "config.json")));
            D("learn", () => learn.DesignProfileTool("learn"));
            D("get", () => learn.DesignProfileTool("get"));
            D("list", () => learn.DesignProfileTool("list"));
            D("suggest profile", () => learn.DesignProfileTool("suggest", kind: "profile", role: "beam", spanMm: 6000));
            D("suggest connection", () => learn.DesignProfileTool("suggest", kind: "connection", primaryProfile: "HEB300", secondaryProfile: "HEA300"));
            D("check", () => learn.DesignProfileTool("check"));
            D("learn saveAs", () => learn.DesignProfileTool("learn", saveAs: "office_a"));
            D("compare", () => learn.DesignProfileTool("compare", library: "office_a", compareWith: "office_a"));
            D("drawing", () => Tool<DrawingManagementTools>().CreateDrawing("part", partGuid: beam));
            D("drawing profile learn", () => Tool<DrawingProfileTools>().DrawingProfile("learn"));
            D("drawing profile get", () => Tool<DrawingProfileTools>().DrawingProfile("get"));
            D("drawing profile list", () => Tool<DrawingProfileTools>().DrawingProfile("list"));
            D("export ifc", () => Tool<ModelOutputTools>().Export("ifc", outputFile: Path.Combine(host.Folder, "o", "m.ifc")));
            D("export report", () => Tool<ModelOutputTools>().Export("report", templateName: "Assembly_list"));
            D("export nc", () => Tool<ModelOutputTools>().Export("nc"));
            D("loc get", () => Tool<ModelOutputTools>().LocationBreakdown("get"));
            D("loc set dry", () => Tool<ModelOutputTools>().LocationBreakdown("set", siteName: "Site", buildingName: "B1", storeys: new[] { new LocationStoreyInputDto("Ground", 0) }, dryRun: true));
            D("inspect", () => Tool<ObjectInspectorTools>().InspectObject(new[] { beam }, depth: 1));
            D("api search", () => Tool<ApiExplorerTools>().DescribeApi(search: "weld size"));
            D("macros", () => Tool<MacroTools>().ListMacros(true));
            File.WriteAllText("/tmp/js/dump.txt", o.ToString());
        }
    }
}

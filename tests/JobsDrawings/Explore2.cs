using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsDrawings
{
    [Collection("process environment")]
    public sealed class Explore2 : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();
        public Explore2() => InstanceGuard.NoteModel(null, null);
        public void Dispose() => _host.Dispose();
        private static readonly string Out = "/tmp/jd-out2";
        private int _n;

        private JsonElement Call(object tool, string method, string json)
        {
            var m = tool.GetType().GetMethod(method)!;
            var args = JsonDocument.Parse(json).RootElement;
            var values = m.GetParameters().Select(p => args.TryGetProperty(p.Name!, out var v)
                ? JsonSerializer.Deserialize(v.GetRawText(), p.ParameterType, ToolJson.Options)
                : (p.HasDefaultValue ? p.DefaultValue : null)).ToArray();
            string text;
            try { text = JsonSerializer.Serialize(m.Invoke(tool, values), ToolJson.Options); }
            catch (Exception e) { text = JsonSerializer.Serialize(new { thrown = (e.InnerException ?? e).ToString() }); }
            File.WriteAllText(Path.Combine(Out, $"{++_n:00}-{tool.GetType().Name}.{method}.json"), json + "\n" + text);
            return JsonDocument.Parse(text).RootElement;
        }

        [Fact]
        public void Run()
        {
            if (Directory.Exists(Out)) Directory.Delete(Out, true);
            Directory.CreateDirectory(Out);
            var created = _host.Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2", Name: "RAFTER"),
                new PartItemDto("column", new[] { new PartPointDto(0, 0, 0) }, "HEB300", "S355J2", Height: 3000),
                new PartItemDto("column", new[] { new PartPointDto(6000, 0, 0) }, "HEB300", "S355J2", Height: 3000),
            });
            string beam = created.Parts[0].Guid, col = created.Parts[1].Guid, col2 = created.Parts[2].Guid;
            var dm = _host.Tool<DrawingManagementTools>();
            var an = _host.Tool<DrawingAnnotationTools>();
            var dd = _host.Tool<DrawingDimensionTools>();
            Directory.CreateDirectory(Path.Combine(_host.Folder, "attributes"));
            File.WriteAllText(Path.Combine(_host.Folder, "attributes", "mine.wd"), "x");
            Call(dm, "FindDrawingSettings", "{\"details\":true}");
            var d1 = Call(dm, "CreateDrawing", $"{{\"kind\":\"part\",\"partGuid\":\"{beam}\",\"attributes\":\"mine\"}}");
            Call(dm, "CreateDrawing", $"{{\"kind\":\"part\",\"partGuid\":\"{beam}\",\"sheetNumber\":2}}");
            Call(dm, "CreateDrawing", $"{{\"kind\":\"part\",\"partGuid\":\"{beam}\",\"replace\":true,\"confirm\":true}}");
            Call(dm, "CreateDrawing", $"{{\"kind\":\"castUnit\",\"partGuid\":\"{col}\"}}");
            Call(dm, "CreateDrawing", $"{{\"kind\":\"part\",\"partGuid\":\"{col}\",\"openAfterCreate\":true}}");
            Call(dm, "ActiveDrawing", "{\"action\":\"get\"}");
            var views = Call(_host.Tool<DrawingViewTools>(), "GetDrawingViews", "{}");
            int vid = views.GetProperty("views").EnumerateArray().First(v => v.GetProperty("kind").GetString() != "Sheet").GetProperty("id").GetInt32();
            Call(an, "PartMarks", "{\"action\":\"add\",\"wholeDrawing\":true,\"selectCreated\":true}");
            Call(dm, "GetDrawingObjects", "{\"selected\":true,\"resolveModelObjects\":true}");
            Call(an, "PartMarks", "{\"action\":\"setContent\",\"fields\":[\"Profile\",\"Material\"],\"separator\":\" \"}");
            Call(dm, "GetDrawingObjects", "{\"includeGeometry\":true}");
            Call(an, "DrawingText", "{\"action\":\"add\",\"text\":\"A\",\"position\":{\"x\":100,\"y\":100,\"space\":\"sheet\"},\"leaderTo\":{\"x\":150,\"y\":150,\"space\":\"sheet\"},\"frame\":\"rectangle\",\"color\":\"red\"}");
            Call(an, "DrawingText", "{\"action\":\"set\",\"text\":\"B\"}");
            Call(an, "DrawingText", "{\"action\":\"addGraphic\",\"shape\":\"rectangle\",\"points\":[{\"x\":10,\"y\":10,\"space\":\"sheet\"},{\"x\":90,\"y\":50,\"space\":\"sheet\"}]}");
            Call(an, "DrawingText", "{\"action\":\"addGraphic\",\"shape\":\"circle\",\"points\":[{\"x\":10,\"y\":10,\"space\":\"sheet\"},{\"x\":20,\"y\":10,\"space\":\"sheet\"}]}");
            Call(an, "DrawingText", "{\"action\":\"addGraphic\",\"shape\":\"symbol\",\"symbol\":\"xsteel@2\",\"points\":[{\"x\":30,\"y\":30,\"space\":\"sheet\"}]}");
            Call(dd, "CreateDimension", $"{{\"kind\":\"angle\",\"points\":[{{\"x\":0,\"y\":0,\"space\":\"view\",\"viewId\":{vid}}},{{\"x\":1000,\"y\":0,\"space\":\"view\",\"viewId\":{vid}}},{{\"x\":0,\"y\":1000,\"space\":\"view\",\"viewId\":{vid}}}],\"viewId\":{vid},\"dryRun\":false}}");
            Call(dd, "CreateDimension", $"{{\"kind\":\"radius\",\"points\":[{{\"x\":0,\"y\":0,\"space\":\"view\",\"viewId\":{vid}}},{{\"x\":100,\"y\":0,\"space\":\"view\",\"viewId\":{vid}}},{{\"x\":0,\"y\":100,\"space\":\"view\",\"viewId\":{vid}}}],\"viewId\":{vid},\"dryRun\":false}}");
            Call(dd, "CreateDimension", $"{{\"kind\":\"curved\",\"arcPoints\":[{{\"x\":0,\"y\":0,\"space\":\"view\",\"viewId\":{vid}}},{{\"x\":100,\"y\":100,\"space\":\"view\",\"viewId\":{vid}}},{{\"x\":200,\"y\":0,\"space\":\"view\",\"viewId\":{vid}}}],\"points\":[{{\"x\":0,\"y\":0,\"space\":\"view\",\"viewId\":{vid}}},{{\"x\":200,\"y\":0,\"space\":\"view\",\"viewId\":{vid}}}],\"viewId\":{vid},\"dryRun\":false}}");
            Call(dd, "CreateDimension", $"{{\"anchors\":[{{\"part\":\"{col}\",\"at\":\"min\"}},{{\"part\":\"{col}\",\"at\":\"max\"}}],\"axis\":\"vertical\",\"viewId\":{vid},\"dryRun\":true}}");
            Call(_host.Tool<DrawingPropertyTools>(), "DrawingProperties", "{\"action\":\"set\",\"properties\":[{\"name\":\"CHECKED_BY\",\"value\":\"JD\",\"type\":\"string\"}],\"allowUndefined\":true}");
            Call(_host.Tool<DrawingPropertyTools>(), "DrawingProperties", "{\"action\":\"get\",\"names\":[\"CHECKED_BY\"]}");
            Call(_host.Tool<DrawingPropertyTools>(), "DrawingProperties", "{\"action\":\"set\",\"sheetSize\":\"A3\",\"placeViews\":true}");
            Call(_host.Tool<DrawingEditTools>(), "DrawingDisplay", "{\"action\":\"hide\"}");
            Call(dm, "ActiveDrawing", "{\"action\":\"close\",\"save\":false,\"confirm\":true}");
            Call(dm, "ActiveDrawing", "{\"action\":\"get\"}");
            Call(_host.Tool<GaDrawingTools>(), "CreateGaDrawing", $"{{\"name\":\"GA2\",\"objects\":[\"{beam}\",\"{col}\",\"{col2}\"],\"views\":[\"front\",\"3d\",{{\"kind\":\"plan\",\"level\":\"3000\"}}],\"annotate\":[\"assemblyMarks\",\"levelMarks\"],\"details\":[\"all\"]}}");
            Call(_host.Tool<GaDrawingTools>(), "CreateGaDrawing", $"{{\"name\":\"GA3\",\"objects\":[\"{beam}\",\"{col}\"],\"splitBy\":\"phase\",\"dryRun\":true}}");
            Call(dm, "FindDrawings", "{}");
            Call(dm, "ExportDrawingsPdf", $"{{\"outputFolder\":\"{_host.Folder}/pdf\",\"colorMode\":\"blackAndWhite\",\"paperSize\":\"A4\"}}");
            Call(dm, "UpdateOrIssueDrawings", "{\"action\":\"update\",\"drawingHandles\":[\"x:1\"]}");
            Call(_host.Tool<ViewSnapshotTools>(), "SnapshotView", $"{{\"guids\":[\"{beam}\"],\"direction\":\"front\",\"widthPx\":500}}");
            Call(_host.Tool<ModelViewTools>(), "ManageModelViews", $"{{\"kind\":\"elevation\",\"name\":\"EL\",\"gridLine\":\"A\"}}");
            Call(_host.Tool<VisualizationTools>(), "VisualizeObjects", $"{{\"action\":\"label\",\"guids\":[\"{beam}\"],\"label\":\"reportProperty\",\"reportPropertyName\":\"WEIGHT\"}}");
            Call(_host.Tool<VisualizationTools>(), "VisualizeObjects", "{\"action\":\"redraw\",\"scope\":\"all\"}");
        }
    }
}

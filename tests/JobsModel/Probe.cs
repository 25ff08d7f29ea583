using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    [Collection("process environment")]
    public sealed class JobsModelProbe : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();
        public void Dispose() => _host.Dispose();
        [Fact]
        public void ProbeAll()
        {
            if (!Environment.CurrentDirectory.Contains("try-jobs-model")) return;
            var log = new List<string>();
            try
            {
                var f = new StandInFrame(_host);
                var edit = _host.Tool<ModelEditTools>();
                var args = new Dictionary<string, JsonElement> { ["commit"] = JsonDocument.Parse("true").RootElement, ["guids"] = JsonDocument.Parse("[\"" + f.Beam + "\"]").RootElement, ["profile"] = JsonDocument.Parse("\"HEA400\"").RootElement };
                var scope = new DirectCallHistory.Scope("obdedor_modify_parts", args, HistoryCapture.Begin());
                var made = edit.ModifyParts(new[] { f.Beam }, profile: "HEA400", commit: true);
                scope.Dispose();
                var answer = new CallToolResult { Content = new List<ContentBlock> { new TextContentBlock { Text = JsonSerializer.Serialize(made, ToolJson.Options) } } };
                log.Add(answer.Content.OfType<TextContentBlock>().First().Text);
                var e = DirectCallHistory.BuildEntry(scope, answer, null, "t");
                log.Add("entry " + (e == null ? "null" : JsonSerializer.Serialize(e)));
                log.Add("classify " + PlanSteps.Classify(false, answer.Content.OfType<TextContentBlock>().First().Text, PlanDispatch.FirstObject(answer)).Item1);
                log.Add("record " + DirectCallHistory.End(_host.Service<IServiceProvider>(), scope, answer, null, "test"));
                var undo = _host.Tool<PlanUndoTools>(new ActivityJournal(Path.Combine(_host.Folder, "activity"), false, null!));
                var dry = undo.UndoPlan(null!, last: true).GetAwaiter().GetResult();
                log.Add(((TextContentBlock)dry.Content[0]).Text);
            }
            catch (Exception ex) { log.Add(ex.ToString()); }
            File.WriteAllText("/tmp/jm-probe5.txt", string.Join("\n", log));
        }
    }
}

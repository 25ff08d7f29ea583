using System;
using System.IO;
using System.Linq;
using ModelContextProtocol;
using TeklaMcpServer.Config;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.Memory
{
    /// <summary>
    /// obdedor_memory as the program's service collection builds it, on a fresh stand-in model: the model's notes,
    /// the hand-off, the remembered answers, and the refusal with memory off.
    /// </summary>
    [Collection("process environment")]
    public sealed class MemoryToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Each call builds a new MemoryTools over its own MemoryService, so anything seen by a
        /// later call came through what the earlier one stored.
        /// </summary>
        private MemoryTools Tool(bool enabled = true) =>
            _host.Tool<MemoryTools>(new MemoryService(MemorySettings.Default with { Enabled = enabled }));

        [Fact]
        public void ANoteRememberedForTheModelIsRecalledListedBriefedAndForgotten()
        {
            var saved = Tool().MemoryTool("remember", text: "Column bases of this model use four M24 anchor rods", kind: "decision");
            Assert.Equal("project", saved.Entry.Scope);
            Assert.Equal(Path.GetFileName(_host.Folder), saved.Model);

            // The text differs only in its capital letter and final full stop, yet it gets the
            // same id, so remembering the same note twice does not add a second entry.
            var again = Tool().MemoryTool("remember", text: "column bases of this model use four M24 anchor rods.", kind: "decision");
            Assert.Equal(saved.Entry.Id, again.Entry.Id);

            var hits = Tool().MemoryTool("recall", query: "anchor rods column base");
            Assert.Contains(hits.Entries, e => e.Id == saved.Entry.Id);
            var listed = Tool().MemoryTool("list", scope: "project");
            Assert.Equal(1, listed.Total);
            Assert.Contains("four M24 anchor rods", Tool().MemoryTool("briefing").Briefing);

            // An unknown id among the ids to forget is reported in NotFound rather than refused.
            var forgotten = Tool().MemoryTool("forget", ids: new[] { saved.Entry.Id, "0badf00d" });
            Assert.Equal(new[] { saved.Entry.Id }, forgotten.Deleted);
            Assert.Equal(new[] { "0badf00d" }, forgotten.NotFound);
            Assert.Equal(0, Tool().MemoryTool("list", scope: "project").Total);
        }

        [Fact]
        public void AHandoffArchivesTheLastOneAndOpensTheNextBriefing()
        {
            var first = Tool().MemoryTool("handoff", text: "Grid A frames are done; grid B still needs its bracing.");
            var second = Tool().MemoryTool("handoff", text: "Bracing of grid B placed; numbering not run yet.");
            // A second handoff archives the first, and the briefing then shows only the latest
            // one.
            Assert.Equal(new[] { first.Entry.Id }, second.Archived);

            string briefing = Tool().MemoryTool("briefing").Briefing;
            Assert.Contains("Last handoff for this model", briefing);
            Assert.Contains("numbering not run yet", briefing);
            Assert.DoesNotContain("still needs its bracing", briefing);
        }

        [Fact]
        public void ARememberedAnswerIsListedAndForgottenByItsId()
        {
            string file = DecisionMemory.FileFor(Path.GetFileName(_host.Folder), _host.Folder);
            var record = DecisionMemory.Remember(file, DecisionKinds.BoltLines, "HEA300 to IPE300 end plate", "edge 40",
                null, "Which edge distance?", DecisionMemory.SourceAsked, "obdedor_create_end_plate");

            Assert.Contains(Tool().MemoryTool("decisions").Decisions, d => d.Id == record.Id);
            // The id is given in upper case and still matches. Deleted reports it in its stored
            // form.
            var forgotten = Tool().MemoryTool("forgetDecision", ids: new[] { record.Id.ToUpperInvariant() });
            Assert.Equal(new[] { record.Id }, forgotten.Deleted);
            Assert.Empty(Tool().MemoryTool("decisions").Decisions);
        }

        [Fact]
        public void AnOldNameOnlyFolderWhoseHistoryNamesAnotherModelIsNotReadAsThisModels()
        {
            string model = Path.GetFileName(_host.Folder);
            string legacy = Path.Combine(ServerPaths.Memory, "projects", model);
            Directory.CreateDirectory(Path.Combine(legacy, "history"));
            // The history names a model at another path that has the same folder name. A folder
            // matched by name alone must not be read as this model's notes.
            File.WriteAllText(Path.Combine(legacy, "history", "1.json"), "{ \"modelPath\": \"C:\\\\other\\\\" + model + "\" }");

            string read = MemoryPaths.ProjectFolder(model, _host.Folder, false);
            Assert.NotEqual(legacy, read);
            Assert.Equal(MemoryPaths.ProjectFolder(model, _host.Folder), read);
        }

        [Fact]
        public void MemoryOffAndBadCallsAreRefusedWithNothingWritten()
        {
            var off = Assert.Throws<McpException>(() => Tool(enabled: false).MemoryTool("remember", text: "never saved"));
            Assert.Contains("memory is off", off.Message);
            // A misspelled action, a zero-width space in the text and an update of an unknown id
            // are each refused.
            Assert.Throws<McpException>(() => Tool().MemoryTool("rememberr", text: "x"));
            Assert.Throws<McpException>(() => Tool().MemoryTool("remember", text: "a\u200Bb"));
            Assert.Throws<McpException>(() => Tool().MemoryTool("update", id: "0badf00d", text: "x"));
            // None of the refused calls left a project note behind.
            Assert.Equal(0, Tool().MemoryTool("list", scope: "all", status: "all", kinds: new[] { "note" }).Entries.Count(e => e.Scope == "project"));
        }
    }
}

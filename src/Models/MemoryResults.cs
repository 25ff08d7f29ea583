using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Models
{
    /// <summary>Memory viewer message (ext-apps contract): listed / written / forgotten / distilled memory plus the live Tekla identity. Optional fields presence = that part of the UI. Grows with more memory tools (kind/forget/…). Reuses <see cref="LessonCandidateDto"/>.</summary>
    public sealed record MemoryResultDto(string Action, bool Success, string Message,
        string Model = null, string ModelNote = null, string Briefing = null,
        MemoryEntryDto Entry = null,
        IReadOnlyList<MemoryEntryDto> Entries = null, int? Total = null,
        IReadOnlyList<string> Deleted = null, IReadOnlyList<string> NotFound = null, IReadOnlyList<string> Archived = null,
        IReadOnlyList<LessonCandidateDto> Candidates = null,
        IReadOnlyList<string> Notes = null, // memo tools: the matched Schwerpunkt lessons (no distill ladder — selective)
        IReadOnlyList<DecisionDto> Decisions = null, // decision rows; the viewer adds a Decisions panel when non-empty
        string Rules = null) // Decision Protocol state: current mode, read-back primer and active rules
    {
        /// <summary>
        /// Only this init property carries the WhenWritingNull ignore, so leaving it unset drops
        /// "Tekla" from the JSON; the positional fields above have no attribute here and follow the
        /// serializer options.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Tekla { get; init; }
    }

    /// <summary>One decision row in the viewer's Decisions panel — the persisted learning in presentable form (unconfirmed guesses shown conditional).</summary>
    public sealed record DecisionDto(string Id, string Kind, string Key, string Answer, string AnswerText, string Question,
                                     string Date, string Source, string Tool, int Uses)
    {
        /// <summary>
        /// Copies the record field for field in declaration order; every column is a string except
        /// Uses, so swapping two string arguments still compiles and silently mislabels the row in
        /// the Decisions panel.
        /// </summary>
        public static DecisionDto From(DecisionRecord d) =>
            new DecisionDto(d.Id, d.Kind, d.Key, d.Answer, d.AnswerText, d.Question, d.Date, d.Source, d.Tool, d.Uses);
    }
}

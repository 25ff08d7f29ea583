using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One memory node. Evidence is left out when it is empty, and Score is
    /// only present when a score was given; it is rounded to three decimals.
    /// </summary>
    public sealed record MemoryEntryDto(
        string Id,
        string Scope,
        string Model,
        string Kind,
        string Text,
        IReadOnlyList<string> Tags,
        string Source,
        string Status,
        bool Pinned,
        int Uses,
        DateTime CreatedUtc,
        DateTime UpdatedUtc,
        DateTime? ExpiresUtc,
        MemoryEvidence Evidence,
        decimal? Score = null)
    {
        /// <summary>
        /// Empty evidence becomes null so callers never see an empty object. Casting the score to
        /// decimal throws OverflowException for NaN, infinity or values beyond decimal's range.
        /// Math.Round on decimal rounds halves to even, so 0.1245 becomes 0.124 and 0.1235 becomes
        /// 0.124.
        /// </summary>
        public static MemoryEntryDto From(MemoryEntry e, double? score = null) => new MemoryEntryDto(
            e.Id, e.Scope, e.Model, e.Kind, e.Text, e.Tags, e.Source, e.Status, e.Pinned, e.Uses,
            e.CreatedUtc, e.UpdatedUtc, e.ExpiresUtc,
            e.Evidence != null && !e.Evidence.IsEmpty ? e.Evidence : null,
            score.HasValue ? Math.Round((decimal)score.Value, 3) : (decimal?)null);
    }

    /// <summary>One lesson candidate.</summary>
    public sealed record LessonCandidateDto(
        string Id,
        string Tool,
        string Text,
        int Count,
        string Status,
        DateTimeOffset LastSeen,
        string LessonId)
    {
        /// <summary>
        /// Fields map one to one; LastSeen keeps its original offset rather than being converted to
        /// UTC.
        /// </summary>
        public static LessonCandidateDto From(LessonCandidate c) =>
            new LessonCandidateDto(c.Id, c.Tool, c.Text, c.Count, c.Status, c.LastSeen, c.LessonId);
    }
}

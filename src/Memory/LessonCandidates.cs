using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Memory
{
    /// <summary>A proposed lesson rule.</summary>
    public sealed class LessonCandidate
    {
        /// <summary>
        /// Starts as empty strings, not null, so a new candidate always has text values.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public string Tool { get; set; } = string.Empty;
        /// <summary>The rule: one sentence about what the caller should do.</summary>
        public string Text { get; set; } = string.Empty;
        /// <summary>A real failure message: evidence, not the rule itself.</summary>
        public string ExampleMessage { get; set; } = string.Empty;
        /// <summary>What the failed call would have needed to succeed.</summary>
        public string Change { get; set; } = string.Empty;
        public int Count { get; set; }
        public DateTimeOffset FirstSeen { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        /// <summary>
        /// A new candidate starts with the status "new".
        /// </summary>
        public string Status { get; set; } = "new";
        public DateTime UpdatedUtc { get; set; }
        public string LessonId { get; set; }
        public bool AutoKept { get; set; }
        /// <summary>
        /// Starts empty, so Examples is not null before any pair is added.
        /// </summary>
        public List<LessonExample> Examples { get; set; } = new List<LessonExample>();
    }

    /// <summary>A failure/success pair that supports a candidate: enough to show what was attempted.</summary>
    public sealed class LessonExample
    {
        /// <summary>
        /// Identifies the failed call. WorkedCallId identifies the call after it that succeeded.
        /// </summary>
        public string FailedCallId { get; set; } = string.Empty;
        public string WorkedCallId { get; set; } = string.Empty;
        public DateTimeOffset Started { get; set; }
        public string Model { get; set; }
    }

    /// <summary>The stored set of lesson candidates.</summary>
    public sealed class LessonCandidatesFile
    {
        /// <summary>
        /// Stored in the file so its layout can be told apart on read. New files get 1.
        /// </summary>
        public int FormatVersion { get; set; } = 1;
        /// <summary>
        /// Null until candidates have been mined once.
        /// </summary>
        public DateTime? LastMinedUtc { get; set; }
        public List<LessonCandidate> Candidates { get; set; } = new List<LessonCandidate>();
    }
}

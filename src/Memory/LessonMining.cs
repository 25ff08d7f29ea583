using System;
using System.Collections.Generic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Memory
{
    /// <summary>
    /// A mined failure-then-success pair: the failed call, the call that worked, and what changed between them.
    /// </summary>
    public sealed record LessonPair(ActivityRecord Failed, ActivityRecord Worked, string Tool, string NormalizedMessage, string Change)
    {
        /// <summary>Whether the worked call used the same arguments as the failed one.</summary>
        public bool SameArguments => Change.StartsWith("used the same arguments", StringComparison.Ordinal);
    }

    /// <summary>
    /// One aggregated candidate: the unioned pairs of a pattern key across the pass's sessions.
    /// </summary>
    public sealed record LessonGroup(string Key, string Tool, string NormalizedMessage, string ExampleMessage,
                                     string Outcome, string Change, int Count,
                                     DateTimeOffset FirstSeen, DateTimeOffset LastSeen,
                                     IReadOnlyList<LessonPair> Pairs)
    {
        /// <summary>The lesson text the miner proposes.</summary>
        public string Text => LessonMiner.Describe(Tool, Outcome, ExampleMessage, Change);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionLibraryTools
    {
        /// <summary>
        /// The attribute values behind a library joint: the overrides, the raw
        /// attribute JSON and any notes collected while reading them.
        /// </summary>
        internal sealed record JointOverrides(
            IReadOnlyList<ComponentAttributeDto> Overrides,
            JsonElement Attributes,
            IReadOnlyList<string> Notes);

        /// <summary>
        /// What a bulk run would do with a connection library entry: the joints
        /// or members to run, what is skipped, ambiguous or ignored, and the
        /// refusal that stops the whole run when one is set.
        /// </summary>
        private sealed partial record BulkPlan(
            ConnectionLibraryEntry Entry,
            LibraryToolRule Rule,
            string? LibraryPath,
            string? Refusal,
            IReadOnlyList<string> Saved,
            string Mode,
            bool FromSelection,
            int JointsFound,
            IReadOnlyList<FoundJointDto> ToRun,
            IReadOnlyList<BulkSkippedJointDto> Skipped,
            IReadOnlyList<AmbiguousJointDto> Ambiguous,
            IReadOnlyList<IgnoredObjectDto> Ignored,
            IReadOnlyList<JointOverrides>? Overrides = null,
            IReadOnlyList<DetailMemberTarget>? Members = null,
            IReadOnlyList<JointPlanTarget>? PlanTargets = null,
            int Left = 0,
            bool LeftByTime = false,
            ApplySearchCache.Entry? Search = null,
            bool SearchReused = false,
            string? SearchMiss = null,
            JointMeasuringDto? Measuring = null,
            int Waiting = 0,
            double? SizedSecondsPerJoint = null,
            int NotSplices = 0,
            int Connected = 0,
            int NotGussets = 0,
            int InPlaneTaken = 0)
        {
            /// <summary>
            /// How many things the run has a pass to make: members when it gathers
            /// and runs as a whole, otherwise the joints found.
            /// </summary>
            public int RunCount => Members?.Count ?? ToRun.Count;

            /// <summary>Seconds since the reused search was built; null when not reusing.</summary>
            public double? SearchAgeSeconds
                => SearchReused && Search is { } s
                    ? Math.Max(0, (ApplySearchCache.Clock() - s.SearchedUtc).TotalSeconds)
                    : null;

            /// <summary>The rollup's word for what RunCount counts.</summary>
            public string Unit => Members is not null ? "member(s)" : "joint(s)";
        }
    }
}

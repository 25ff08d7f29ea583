using System;

namespace TeklaMcpServer.Services
{
    // What the MCP is bound to, for client-side status display and verdict
    // evidence.
    public sealed record BoundTekla(
        string? Channel,          // channel the bound product uses
        string? ChannelVersion,   // that channel's own version
        string? BinPath,          // directory of the Tekla.Structures.dll the MCP actually loaded, null before first bind
        string? BinSource,        // which resolver rung supplied it
        string? BinVersion)       // same file's own version
    {
        /// <summary>
        /// HostPid, HostStartUtc and ChannelSession stay null unless set by an init assignment,
        /// since the positional constructor leaves them unset.
        /// </summary>
        public int? HostPid { get; init; }
        public DateTime? HostStartUtc { get; init; }
        public string? ChannelSession { get; init; }
        public string HostMatchedBy { get; init; }

        /// <summary>
        /// Only the exact string "host" counts as verified; null or any other value is unverified.
        /// </summary>
        public bool HostVerified => HostMatchedBy == "host";

        /// <summary>
        /// Kept apart from HostVerified; an elimination match never reports as host-verified.
        /// </summary>
        public bool MatchedByElimination => HostMatchedBy == "elimination";

        public string Selector { get; init; }
        public string SelectorReason { get; init; }
        public string? ModelPathAtStart { get; init; }
        public string? ModelAtStart { get; init; }
    }
}

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One registered Tekla session channel: its channel name, product, session name and version.
    /// <see cref="IsPidSuffixed"/> is computed from <see cref="SessionName"/> on each read (never stored,
    /// so it cannot disagree with it).
    /// </summary>
    internal sealed record DiscoveredChannel(
        string ChannelName,
        string ProductName,
        string SessionName,
        string Version)
    {
        /// <summary>True when the session name ends in a dash and a number, where the trailing number is a
        /// process id.</summary>
        public bool IsPidSuffixed => Regex.IsMatch(SessionName, @"-\d+$");
    }

    /// <summary>A family channel plus the Tekla session that owns it.</summary>
    public sealed record FamilyChannel(
        string Family,
        string ChannelName,
        string ProductName,
        string SessionName,
        string Version,
        // Owning host's process id and start time, when known.
        int? HostPid,
        DateTime? HostStartUtc)
    {
        /// <summary>
        /// Set only through init; it carries the reason the host process details could not be read,
        /// alongside a null HostPid or HostStartUtc.
        /// </summary>
        public string HostReadFailure { get; init; }
    }

    /// <summary>The channels found, the Tekla object names seen, and an error when discovery failed.</summary>
    internal sealed record ChannelDiscoveryResult(
        IReadOnlyList<DiscoveredChannel> Channels,
        IReadOnlyList<string> TeklaObjectNames,
        string Error = null);
}

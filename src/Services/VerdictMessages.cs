using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Where this server stands with its Tekla Structures beyond the connection probe, as
/// <see cref="InstanceGuard.Describe"/> reads it. A null field leaves the value to the probe's verdict and
/// to <see cref="VerdictMessages"/>.
/// </summary>
public sealed record InstanceStanding(bool Connected, string? Verdict, InstanceRestartDto? Restart, UnboundStartDto? Unbound, IReadOnlyList<OtherServerDto>? OtherServers);

/// <summary>The restart, unbound and bound parts of the connection status, from the verdicts of the instance cluster.</summary>
public static class VerdictMessages
{
    /// <summary>
    /// A Tekla that restarted onto this server's channel: pending (the next Tekla call restarts this server
    /// bound to it) or refused. Null when none did, or when this server started unbound (reported as such).
    /// </summary>
    public static InstanceRestartDto? RestartStatus(RestartVerdict restart, UnboundVerdict unbound)
    {
        if (!restart.Restarted || unbound.StartedUnbound) return null;
        string action = restart.Kind == RestartVerdict.Restart && InstanceGuard.RelayPid != null ? "pending" : "refused";
        return new InstanceRestartDto(action, restart.BoundPid, restart.HostPid, restart.BoundModel, restart.HostModel, restart.Reason, restart.Message, DateTime.UtcNow);
    }

    /// <summary>A server that started with no Tekla running: waiting, pending or refused; null when it started bound.</summary>
    public static UnboundStartDto? UnboundStatus(UnboundVerdict unbound)
    {
        if (!unbound.StartedUnbound) return null;
        (string action, string message) = unbound.Kind switch
        {
            UnboundVerdict.Restart => ("pending", UnboundStart.PendingMessage(unbound)),
            UnboundVerdict.Refuse => ("refused", unbound.Message!),
            _ => ("waiting", UnboundStart.WaitingMessage),
        };
        return new UnboundStartDto(action, unbound.Instances.Where(i => i.Pid != null).Select(i => i.Pid!.Value).ToList(),
            unbound.Likely?.Pid, unbound.Reason, message, DateTime.UtcNow);
    }

    /// <summary>The Tekla Structures this server bound to at start; null when it recorded none.</summary>
    public static BoundTeklaDto? Bound(BoundTekla bound)
    {
        if (bound.Channel == null && bound.HostPid == null) return null;
        return new BoundTeklaDto(bound.ChannelVersion, bound.Channel, bound.BinPath, bound.BinSource, bound.BinVersion)
        {
            Pid = bound.HostPid,
            Session = bound.ChannelSession,
            Model = InstanceGuard.OpenModelForStatus(null, null, false).ModelName ?? bound.ModelAtStart,
            Selector = bound.Selector,
            SelectorReason = bound.SelectorReason,
            MatchedBy = bound.HostMatchedBy,
            MatchWarning = bound.MatchedByElimination ? "the channel was matched to this process by elimination, not read from its host" : null,
        };
    }
}

/// <summary>The sentence for a bound instance that now runs another Tekla Structures build than the one this server bound to.</summary>
public static class VersionBindingMessage
{
    /// <summary>Null when the versions agree or cannot be told (see <see cref="InstanceGuard.VersionMismatch"/>).</summary>
    public static string? Tool(BoundTekla bound, IReadOnlyList<TeklaInstance> instances, bool opaque)
    {
        if (!InstanceGuard.VersionMismatch(bound, instances, opaque)) return null;
        TeklaInstance other = instances.First(i => i.Bindable);
        string running = other.ChannelVersion ?? other.ExeVersion!;
        return "This server is bound to Tekla Structures " + TeklaVersionBinding.Label(bound.ChannelVersion, running) + ", but " + other.Describe()
            + " runs now. A server binds to one Tekla version when it starts: restart the MCP server (Restart servers in the monitor, or restart the client).";
    }
}

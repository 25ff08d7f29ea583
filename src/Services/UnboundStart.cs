using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// The facts the one-time restart decision is made from: whether this server began while no
/// instance had published its channel, whether it may restart itself (the relay), how many
/// instances run now, and the configured multi-instance choice. Pure data, so the decision
/// is testable without Tekla.
/// </summary>
public sealed class UnboundFacts
{
    /// <summary>True when this server started while no instance had published its channel.</summary>
    public bool StartedUnbound { get; set; }

    /// <summary>True when the server runs under the relay, so it can restart itself.</summary>
    public bool HasRelay { get; set; }

    /// <summary>Every instance that runs now (the planner filters to the bindable ones).</summary>
    public IReadOnlyList<TeklaInstance> Instances { get; set; } = Array.Empty<TeklaInstance>();

    /// <summary>The configured multi-instance choice applied by the restart.</summary>
    public string WhenSeveral { get; set; } = "ask";
}

/// <summary>
/// What a Tekla call does when this server started unbound and an instance runs now: it
/// restarts the server (without its work) so the restarted server starts bound, or, without
/// the relay, it refuses and says the MCP server must be restarted. "none" is any other call.
/// </summary>
public sealed class UnboundVerdict
{
    /// <summary>No restart decision: this call may proceed with its own handling.</summary>
    public const string None = "none";
    /// <summary>This call restarts the server (the caller must honour this).</summary>
    public const string Restart = "restart";
    /// <summary>This call is refused until the MCP server itself is restarted.</summary>
    public const string Refuse = "refuse";

    /// <summary>True when the call must not run by itself (restart or refuse).</summary>
    public bool Applies => Kind != None;

    /// <summary><see cref="None"/>, <see cref="Restart"/> or <see cref="Refuse"/>.</summary>
    public string Kind { get; set; } = None;

    /// <summary>True when the server started while no instance had published its channel.</summary>
    public bool StartedUnbound { get; set; }

    /// <summary>The bindable instances that run now.</summary>
    public IReadOnlyList<TeklaInstance> Instances { get; set; } = Array.Empty<TeklaInstance>();

    /// <summary>The instance the restarted server is expected to bind to (null when none runs).</summary>
    public TeklaInstance? Likely { get; set; }

    /// <summary>The text the call is answered with (null when no decision applies).</summary>
    public string? Message { get; set; }

    /// <summary>Why the call restarts or refuses; used in the log (null when no decision applies).</summary>
    public string? Reason { get; set; }
}

/// <summary>
/// The decision and the sentences, pure so they are testable on a machine without Tekla.
/// </summary>
public static class UnboundStart
{
    /// <summary>The kind of the structured verdict payload.</summary>
    public const string VerdictKind = "unbound";

    /// <summary>The shared opening of every sentence about this state.</summary>
    public const string Lead = "This server started while no Tekla Structures 2026 had published its channel, so it is bound to no instance";

    /// <summary>The answer while no instance runs yet: the first Tekla call after one starts restarts the server bound to it.</summary>
    public const string WaitingMessage = Lead + ". Start Tekla Structures (or open a model): the first Tekla call after it runs restarts this server bound to it.";

    /// <summary>Decides what one call must do before doing anything else (see <see cref="UnboundVerdict"/>).</summary>
    public static UnboundVerdict Decide(UnboundFacts facts)
    {
        // Ranked before filtering, so Likely is the first bindable instance in InstanceSelector's
        // order.
        var bindable = InstanceSelector.Rank(facts.Instances).Where(i => i.Bindable).ToList();
        var verdict = new UnboundVerdict
        {
            StartedUnbound = facts.StartedUnbound,
            Instances = bindable,
            Likely = bindable.FirstOrDefault()
        };

        // A server that started bound, or one where nothing bindable runs now, gets None. Likely
        // and Instances are still filled in for the caller.
        if (!facts.StartedUnbound || bindable.Count == 0)
        {
            return verdict;
        }

        var now = Now(bindable);
        // Without the relay the server cannot restart itself, so the call is refused rather than
        // working unbound.
        if (!facts.HasRelay)
        {
            verdict.Kind = UnboundVerdict.Refuse;
            verdict.Reason = "no restart relay";
            verdict.Message = Lead + "; " + now + ". "
                + "This server runs without the restart relay (monitor.restartableServers or TEKLA_MCP_RELAY is off), "
                + "so it cannot restart itself to bind to " + (bindable.Count == 1 ? "it" : "one of them") + ": "
                + "restart the MCP server (in the AI client) to work with Tekla Structures. Nothing was read or changed.";
            return verdict;
        }

        verdict.Kind = UnboundVerdict.Restart;
        // With one instance the log names its pid ("?" when it is unknown); with several, only
        // their count.
        verdict.Reason = bindable.Count == 1 ? "pid " + Pid(bindable[0]) + " runs now" : bindable.Count.ToString(CultureInfo.InvariantCulture) + " instances run now";
        verdict.Message = Lead + "; " + now + ". "
            + RestartSentence(bindable.Count, facts.WhenSeveral) + " Nothing was read or changed.";
        return verdict;
    }

    /// <summary>Which instances run now, described.</summary>
    public static string Now(IReadOnlyList<TeklaInstance> bindable)
        => bindable.Count == 1
            ? bindable[0].Describe() + " runs now"
            : bindable.Count.ToString(CultureInfo.InvariantCulture) + " Tekla Structures 2026 instances run now: " + string.Join("; ", bindable.Select(i => i.Describe()));

    /// <summary>What the restart will do, by how many instances run.</summary>
    public static string RestartSentence(int count, string whenSeveral)
        => "A server does not take a Tekla Structures that appeared after it in place (when that one closes it could not tell another process on the same channel from it), so it restarts now and binds as a server started now would ("
           + (count == 1 ? "to it" : whenSeveral == "ask" ? "you are asked once which one" : "teklaInstanceWhenSeveral=" + whenSeveral) + "): call again in a few seconds.";

    /// <summary>The answer to a call when the next Tekla call restarts the server.</summary>
    public static string PendingMessage(UnboundVerdict verdict)
        => Lead + "; " + Now(verdict.Instances)
           + ". The next Tekla call restarts this server, which then binds as a server started now would "
           + "(that call is sent to the new server).";

    /// <summary>The monitor-side "not bound" note (null when no decision applies).</summary>
    public static string? MonitorNote(UnboundVerdict verdict)
        => verdict.Applies
            ? (verdict.Kind == UnboundVerdict.Refuse
                ? "not bound: Tekla runs now, but the server cannot restart itself (no relay): restart it"
                : "not bound: Tekla runs now; the next Tekla call restarts the server bound to it")
            : null;

    /// <summary>
    /// A null pid is shown as "?" so the log sentence stays complete.
    /// </summary>
    private static string Pid(TeklaInstance instance) => instance.Pid?.ToString(CultureInfo.InvariantCulture) ?? "?";
}

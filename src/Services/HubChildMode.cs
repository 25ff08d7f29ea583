using System;
using System.Globalization;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services;

/// <summary>
/// Where in the hub this process was started, and the reading of the target the hub hands to a model server it starts.
/// </summary>
/// <remarks>
/// <para>
/// The role is read from <c>TEKLA_MCP_HUB</c>:
/// </para>
/// <list type="number">
/// <item><description>
/// <b>unset</b> — no value, or <c>false</c>, <c>0</c> or <c>off</c>: the process was not started by a hub;
/// </description></item>
/// <item><description>
/// <b>model</b> — <c>TEKLA_MCP_HUB=model</c>: a server serving one model, the one <c>TEKLA_MCP_HUB_TARGET</c> names;
/// </description></item>
/// <item><description>
/// <b>primary</b> — any other value.
/// </description></item>
/// </list>
/// </remarks>
public static class HubChildMode
{
    /// <summary>
    /// The environment variable the hub sets on a process it starts — <c>primary</c> for the started copy,
    /// <c>model</c> for a server for one instance.
    /// </summary>
    public const string HubVariable = "TEKLA_MCP_HUB";

    /// <summary>
    /// The environment variable the hub sets together with <see cref="HubVariable"/> to <c>model</c>, naming the
    /// Tekla instance that server serves, in the form <see cref="FormatTarget"/> writes and
    /// <see cref="TryParseTarget"/> reads: its process id, and optionally when it was started and the channel session.
    /// </summary>
    public const string TargetVariable = "TEKLA_MCP_HUB_TARGET";

    /// <summary>
    /// The <c>requestedBy</c> a model server's relay binding taken from its target is recorded under.
    /// </summary>
    public const string TargetRequestedBy = "the hub (a server for this instance)";

    /// <summary>
    /// The role this process was started with: <c>null</c> when it was not started by a hub, otherwise
    /// <c>"primary"</c> or <c>"model"</c>.
    /// </summary>
    public static string Role => RoleOf(EnvVars.Get(HubVariable));

    /// <summary>Whether this process was started by the hub.</summary>
    public static bool Active => Role != null;

    /// <summary>
    /// The role a <c>TEKLA_MCP_HUB</c> value names: <c>null</c> for none, <c>"model"</c> for a model server and
    /// <c>"primary"</c> for any other value.
    /// </summary>
    public static string RoleOf(string value)
    {
        var trimmed = value?.Trim();
        // These spellings mean the same as unset, so setting the variable to "off" turns hub mode
        // off rather than picking the primary role.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) || trimmed == "0" || trimmed.Equals("off", StringComparison.OrdinalIgnoreCase)) return null;
        // Any other text, even a misspelt "modle", counts as primary, so only the exact word (in
        // any case) gives a model server.
        return trimmed.Equals("model", StringComparison.OrdinalIgnoreCase) ? "model" : "primary";
    }

    /// <summary>
    /// The <c>TEKLA_MCP_HUB_TARGET</c> text for the Tekla instance a process is being handed to: its process id,
    /// its start time in UTC as a round-trip timestamp when it is known, and the channel session when it is known.
    /// </summary>
    public static string FormatTarget(int pid, DateTime? startUtc, string session) =>
        pid.ToString(CultureInfo.InvariantCulture) + "|" +
        (startUtc?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) ?? string.Empty) +
        "|" + (session ?? string.Empty);

    /// <summary>
    /// Reads <c>TEKLA_MCP_HUB_TARGET</c>: <c>pid[|start-utc[|session]]</c>, empty pieces dropped. The pid
    /// is the minimum a binding needs; without it there is nothing to bind to.
    /// </summary>
    public static bool TryParseTarget(string text, out int pid, out DateTime? startUtc, out string session)
    {
        pid = 0;
        startUtc = null;
        session = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Splitting on '|' assumes the session contains no '|', since anything after a third
        // separator is not read.
        var parts = text.Split('|');
        // A pid that is zero, negative or unreadable fails the whole target, and the pid comes
        // back as 0 instead of holding a partial value.
        if (!int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) || pid <= 0)
        {
            pid = 0;
            return false;
        }
        // A start time that will not parse is dropped without a word, while the pid and session
        // are still taken.
        if (parts.Length > 1 && parts[1].Trim().Length > 0 &&
            DateTime.TryParse(parts[1].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var startUtcValue))
        {
            // RoundtripKind keeps the offset or 'Z' written by FormatTarget; converting to UTC
            // afterwards makes the stored value always carry the UTC kind.
            startUtc = startUtcValue.ToUniversalTime();
        }
        if (parts.Length > 2 && parts[2].Trim().Length > 0) session = parts[2].Trim();
        return true;
    }

    /// <summary>
    /// The relay binding a model server takes from its target: a concrete pid selector, this process's own relay pid,
    /// and the channel session when the hub knew it. <c>null</c> when the target reads to nothing.
    /// </summary>
    public static InstanceBindingRequest BindingFromTarget(string target, int? relayPid)
    {
        if (!TryParseTarget(target, out var pid, out var startUtc, out var session)) return null;
        return new InstanceBindingRequest
        {
            RelayPid = relayPid ?? 0,
            Selector = "pid:" + pid.ToString(CultureInfo.InvariantCulture),
            RequestedBy = TargetRequestedBy,
            Reason = "the hub started this server for it",
            TargetPid = pid,
            TargetStartUtc = startUtc,
            ChannelSession = session,
            WrittenUtc = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// The hub's state for this process, or <c>null</c> when no relay pid is known or the process was not started
    /// by a hub.
    /// </summary>
    public static HubStatusDto HubStatus()
    {
        var relayPid = InstanceGuard.RelayPid;
        // Both conditions must hold: a hub role and a known relay pid.
        if (relayPid is not int pid || !Active) return null;
        return HubControl.Read(pid, null);
    }
}

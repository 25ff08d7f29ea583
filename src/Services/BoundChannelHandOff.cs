using System;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services;

/// <summary>
/// The bound-instance fact a host hands to another process, as one line of JSON:
/// the pipe session and version it is bound to, plus optional product, bin path
/// and host process id and start time.
/// </summary>
public sealed class BoundChannelHandOff
{
    /// <summary>The environment variable name the hand-off is published under.</summary>
    public const string Variable = "TEKLA_MCP_BOUND_CHANNEL";

    /// <summary>The pipe session this host bound.</summary>
    [JsonPropertyName("session")]
    public string Session { get; set; } = string.Empty;

    /// <summary>The version this host is bound to.</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// The product taken from the bound channel name; <c>null</c> when the channel
    /// carries none or the payload omitted it.
    /// </summary>
    [JsonPropertyName("product")]
    public string? Product { get; set; }

    /// <summary>The bound host's bin directory. Optional on the wire.</summary>
    [JsonPropertyName("binPath")]
    public string? BinPath { get; set; }

    /// <summary>The binding host's own process id; pairs with <see cref="HostStartUtc"/>.</summary>
    [JsonPropertyName("hostPid")]
    public int? HostPid { get; set; }

    /// <summary>The binding host's process start time (UTC) — see <see cref="HostPid"/>.</summary>
    [JsonPropertyName("hostStart")]
    public DateTime? HostStartUtc { get; set; }

    /// <summary>The hand-off as a single JSON line.</summary>
    public string ToJson()
        => System.Text.Json.JsonSerializer.Serialize(this, TeklaInstances.Json);

    /// <summary>
    /// Parses the hand-off JSON in <paramref name="text"/>, or returns <c>null</c>
    /// when it is empty, malformed, or lacks a session or version. Never throws.
    /// </summary>
    public static BoundChannelHandOff? TryParse(string? text)
    {
        // Empty or whitespace text returns before the serializer is reached.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var handOff = System.Text.Json.JsonSerializer.Deserialize<BoundChannelHandOff>(text, TeklaInstances.Json);
            // A payload that parses but has an empty session or version counts as no hand-off, the
            // same as malformed JSON.
            return handOff is { Session.Length: > 0, Version.Length: > 0 } ? handOff : null;
        }
        catch (Exception)
        {
            // Any parse failure is swallowed so a bad environment value reads as no hand-off
            // rather than stopping startup.
            return null;
        }
    }

    /// <summary>
    /// Parses the argument form <c>{session}:{version}</c>: the version is the last
    /// colon-separated segment, the session everything before it. Returns <c>null</c>
    /// when either part would be empty.
    /// </summary>
    public static BoundChannelHandOff? FromArgument(string? value)
    {
        // LastIndexOf lets the session itself contain colons; "a:b:24.0" gives session "a:b" and
        // version "24.0".
        int separator = value?.LastIndexOf(':') ?? -1;
        // A leading colon leaves the session empty and a trailing one leaves the version empty;
        // both are rejected.
        if (value == null || separator <= 0 || separator == value.Length - 1) return null;
        return new BoundChannelHandOff
        {
            Session = value.Substring(0, separator).Trim(),
            Version = value.Substring(separator + 1).Trim(),
        };
    }

    /// <summary>
    /// This process's own binding, or <c>null</c> when it has no bound session and version.
    /// </summary>
    public static BoundChannelHandOff? Current()
    {
        var bound = TeklaVersionBinding.Bound;
        if (string.IsNullOrEmpty(bound.ChannelSession) || string.IsNullOrEmpty(bound.ChannelVersion)) return null;
        string? product = null;
        const string productPrefix = "Tekla.Structures-";
        // Ordinal comparison keeps the prefix match independent of culture.
        if (bound.Channel is { } channel && channel.StartsWith(productPrefix, StringComparison.Ordinal))
        {
            var rest = channel.Substring(productPrefix.Length);
            int dash = rest.IndexOf('-');
            // The product is the text between the prefix and the next dash; for
            // "Tekla.Structures-Abc-2024" that is "Abc". With no dash after the prefix, product
            // stays null.
            product = dash > 0 ? rest.Substring(0, dash) : null;
        }
        return new BoundChannelHandOff
        {
            Session = bound.ChannelSession,
            Version = bound.ChannelVersion,
            Product = product,
            BinPath = bound.BinPath,
            HostPid = bound.HostPid,
            HostStartUtc = bound.HostStartUtc,
        };
    }
}

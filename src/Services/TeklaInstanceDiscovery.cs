using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services;

/// <summary>What was read about one running process.</summary>
public sealed record ProcessFacts(int Pid, DateTime? StartUtc, int SessionId, bool SameSession, string? Version, string? Path);

/// <summary>The result of reading a remoting channel's host process.</summary>
public sealed record HostRead(int? Pid, DateTime? StartUtc, string? Failure, string? Detail)
{
    /// <summary>
    /// Text given as Detail when the remoting channel names no host process.
    /// </summary>
    public const string NoHostPid = "no host pid in \"$P\" (this Tekla's Trimble.Remoting does not write one)";
}

/// <summary>One Tekla Structures instance on this machine. Several can run at once, and only
/// some of them have what DVX needs to bind, which is a published remoting channel.</summary>
public sealed class TeklaInstance
{
    /// <summary>Null when the process could not be identified.</summary>
    public int? Pid { get; set; }
    public DateTime? ProcessStartUtc { get; set; }
    public int? WindowsSession { get; set; }
    public string? ExeVersion { get; set; }
    public string? ExePath { get; set; }
    public string? BinFolder { get; set; }

    /// <summary>The session of the remoting channel matched to this instance, if any.</summary>
    public string? ChannelSession { get; set; }
    public string? ChannelVersion { get; set; }
    public string? ProductName { get; set; }
    public string? Channel { get; set; }
    public bool PidSuffixed { get; set; }
    public List<FamilyChannel>? Families { get; set; }
    public string? WindowTitle { get; set; }
    public string? ModelPath { get; set; }
    public bool? ModelPathConfirmed { get; set; }
    public string? ModelName { get; set; }
    public bool Supported { get; set; }
    public bool Stale { get; set; }
    public bool HostUnknown { get; set; }
    public string? HostMatchedBy { get; set; }
    public string? HostReadFailure { get; set; }
    public string? RemotingVersion { get; set; }
    public bool MixedFamilies { get; set; }
    public List<int>? BoundByServers { get; set; }
    public string? VerifiedModelName { get; set; }
    public string? VerifiedModelPath { get; set; }
    public string? VerifyError { get; set; }
    /// <summary>
    /// Needs a known pid. Stale marks an instance whose Tekla has closed.
    /// </summary>
    [JsonIgnore] public bool Live => Pid is not null && !Stale;

    /// <summary>Something DVX can reach: a live, supported process with a matched channel.</summary>
    [JsonIgnore] public bool Bindable => Live && Supported && ChannelSession is not null;

    /// <summary>One line describing the instance, printing every field that is known.</summary>
    public string Describe()
    {
        var details = new List<string>();

        // The channel's version is preferred over the exe's when both are known.
        string? version = ChannelVersion ?? ExeVersion;

        if (version is not null)
        {
            int[]? numbers = TeklaVersionBinding.Parse(version);
            // With three or more numbers, the third is printed as the build after the release
            // name. Otherwise the raw text is printed.
            details.Add(numbers is { Length: >= 3 } ? $"{TeklaVersionBinding.Release(version)} build {numbers[2].ToString(System.Globalization.CultureInfo.InvariantCulture)}" : version!);
        }

        // "no channel matched" is added only for a live instance, so a stale or unidentified one
        // just lacks a session.
        if (ChannelSession is not null) details.Add($"session {ChannelSession}");
        else if (Live) details.Add("no channel matched");

        // The model name is preferred over the path. One of the three texts is always added.
        details.Add(ModelName is not null ? $"model {ModelName}" : ModelPath is not null ? $"model {ModelPath}" : "model unknown");
        // Stale is reported instead of "not supported", never both.
        if (Stale) details.Add("STALE: its Tekla has closed");
        else if (!Supported) details.Add("not supported (this server binds to Tekla Structures 2026 only)");

        if (MixedFamilies) details.Add("mixed channel families");

        // Numbers use the invariant culture, so the line reads the same in any locale.
        return $"{(Pid is int pid ? "pid " + pid.ToString(System.Globalization.CultureInfo.InvariantCulture) : "pid unknown")} ({string.Join(", ", details)})";
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services;

/// <summary>Asks the supervising relay to restart this server process when it cannot do its
/// job: Tekla's settings channel is unusable, the server is bound to no Tekla instance, or a
/// Tekla call proved the connection stale. Restart requests are throttled per session
/// (<see cref="MinInterval"/>).</summary>
public static partial class TeklaSelfRestart
{
    /// <summary>The shortest time between two restarts the relay performs for this session.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(60);
    private static readonly object Sync = new();

    /// <summary>The sentence told to the caller while a settings-channel restart is under way.</summary>
    public const string SettingsRestartSentence =
        "The server is restarting itself to reconnect Tekla's settings channel; "
        + "repeat the call in a few seconds.";

    private static int? _relayPid;
    private static DateTime? _lastSelfRestartUtc;
    private static DateTime? _requestedUtc;
    private static string? _requestedFor;
    private static (DateTime At, bool Mentioned, bool Restart, Diagnosis Value)? _cached;

    /// <summary>The relay's process id, when this server is supervised.</summary>
    public static int? RelayPid => _relayPid;

    /// <summary>When the relay last restarted this session, for the throttle.</summary>
    public static DateTime? LastSelfRestartUtc => _lastSelfRestartUtc;

    public static string? LastOutcome { get; private set; }

    /// <summary>When the pending restart request was made, if there is one.</summary>
    public static DateTime? RequestedUtc
    {
        get { lock (Sync) return _requestedUtc; }
    }

    /// <summary>What the pending restart request was made for
    /// ("settings", "unbound" or "stale").</summary>
    public static string? RequestedFor
    {
        get { lock (Sync) return _requestedFor; }
    }

    /// <summary>Drops a pending request that was made for a stale connection.</summary>
    public static void ForgetStaleRequest()
    {
        lock (Sync)
        {
            if (_requestedFor == "stale")
            {
                _requestedUtc = null;
                _requestedFor = null;
            }
        }
    }

    /// <summary>Record what the relay established at start. The timestamp is passed as the
    /// relay's own text and parsed here.</summary>
    public static void Configure(int? relayPid, string? lastSelfRestartText)
    {
        _relayPid = relayPid;
        _lastSelfRestartUtc = ParseUtc(lastSelfRestartText);
    }

    /// <summary>Kind-respecting parse. <see cref="DateTimeStyles.RoundtripKind"/> keeps a
    /// Z-suffixed value a UTC value; an unmarked one is taken as UTC.</summary>
    public static DateTime? ParseUtc(string? text)
    {
        // An unmarked timestamp is taken as UTC rather than local time, so a relay writing without
        // a suffix is not shifted by the machine's offset; blank or unparseable text yields null,
        // which leaves the throttle with no previous restart.
        if (!string.IsNullOrWhiteSpace(text)
            && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var utc))
            return utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc.ToUniversalTime();
        return null;
    }

    public sealed class Diagnosis
    {
        public VersionVerdict Verdict { get; set; } = new();
        public string Outcome { get; set; } = "none";
        public string? Message { get; set; }
        public IReadOnlyList<RunningTekla> Running { get; set; } = Array.Empty<RunningTekla>();
        public IReadOnlyList<string> PublishedChannels { get; set; } = Array.Empty<string>();
        public FreshBinding? Fresh { get; set; }
    }

    // A diagnosis is reused for a short while when the version mention and the restart
    // permission are the same as last time.
    public static Diagnosis Diagnose(Exception error, ILogger logger, bool allowRestart = true)
    {
        // The version check runs outside the lock, and the cache entry is only reused when both
        // this mention and the restart permission match the earlier call.
        var mentionsVersion = TeklaVersionBinding.MentionsUnsupportedVersion(error);
        lock (Sync)
            if (_cached is { } hit && DateTime.UtcNow - hit.At < CacheFor && hit.Mentioned == mentionsVersion && hit.Restart == allowRestart)
                return hit.Value;

        // DiagnoseCore runs outside the lock, so two callers can both compute and the later one
        // overwrites the cache.
        var value = DiagnoseCore(error, logger, allowRestart);
        lock (Sync) _cached = (DateTime.UtcNow, mentionsVersion, allowRestart, value);
        return value;
    }

    public static ILogger? Logger { get; set; }

    public static string? LastSettingsOutcome { get; private set; }

    /// <summary>Ask the relay to restart this process because Tekla's settings channel is
    /// unusable in it. Returns the outcome label.</summary>
    public static string RequestSettingsChannelRestart(string reason)
    {
        string? detail = null;
        try
        {
            var now = DateTime.UtcNow;
            lock (Sync)
            {
                string outcome;
                // The checks run in this order under the lock: no relay, a pending request, the
                // throttle, then the request itself, so at most one restart is ever pending.
                if (_relayPid is null)
                    outcome = SettingsOutcome.NoRelay;
                else if (_requestedUtc.HasValue)
                    outcome = SettingsOutcome.AlreadyRequested;
                else if (!TeklaVersionBinding.ThrottleAllows(now, _lastSelfRestartUtc, MinInterval))
                    outcome = SettingsOutcome.Throttled;
                else if (ServerRelay.RequestSelfRestart(_relayPid.Value, out detail))
                {
                    // A pending request blocks every later request of any kind, since only
                    // ForgetStaleRequest clears it and only when it was made for "stale".
                    _requestedUtc = now;
                    _requestedFor = "settings";
                    outcome = SettingsOutcome.Requested;
                }
                else
                    outcome = SettingsOutcome.Failed;

                // A warning is logged only when the outcome changes, so repeated throttled or
                // already-requested calls do not flood the log.
                if (LastSettingsOutcome != outcome)
                {
                    LastSettingsOutcome = outcome;
                    Logger?.LogWarning(
                        "Tekla's settings channel is poisoned in this process ({Reason}); restart through the relay: {Outcome}{Failure}.",
                        reason, outcome, detail == null ? string.Empty : $" ({detail})");
                }
                return outcome;
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the relay call, becomes the Failed outcome, so
            // callers always get a label back.
            Logger?.LogWarning(ex, "The settings-channel restart request failed.");
            return SettingsOutcome.Failed;
        }
    }

    /// <summary>The last outcome of a restart requested because this server is bound to no
    /// Tekla instance.</summary>
    public static string? LastUnboundOutcome { get; private set; }

    /// <summary>Ask the relay to restart this process because it is bound to no Tekla instance.
    /// <paramref name="failure"/> explains a refusal, null when accepted.</summary>
    public static string RequestUnboundRestart(string reason, out string? failure)
        => RequestPlainRestart(reason, "This server started bound to no Tekla Structures instance and",
            unbound: true, out failure);

    /// <summary>The last outcome of a restart requested because a Tekla call proved the
    /// connection stale.</summary>
    public static string? LastStaleOutcome { get; private set; }

    /// <summary>Ask the relay to restart this process because a request proved the
    /// connection stale. <paramref name="failure"/> explains a refusal, null when accepted.</summary>
    public static string RequestStaleRestart(string reason, out string? failure)
        => RequestPlainRestart(reason, $"A Tekla call found this server's connection stale ({reason}) and",
            unbound: false, out failure);

    /// <summary>
    /// Shared by the unbound and stale requests; each kind keeps its own last outcome, so a change
    /// in one is logged even while the other is unchanged.
    /// </summary>
    private static string RequestPlainRestart(string reason, string lead, bool unbound, out string? failure)
    {
        failure = null;
        try
        {
            var now = DateTime.UtcNow;
            lock (Sync)
            {
                string outcome;
                if (_relayPid is null)
                {
                    outcome = SettingsOutcome.NoRelay;
                    failure = "it runs without the restart relay";
                }
                else if (_requestedUtc.HasValue)
                    outcome = SettingsOutcome.AlreadyRequested;
                else if (!TeklaVersionBinding.ThrottleAllows(now, _lastSelfRestartUtc, MinInterval))
                {
                    outcome = SettingsOutcome.Throttled;
                    // With the 60 s interval this reads "less than 60 s ago"; the invariant
                    // culture keeps a dot in any fractional seconds.
                    failure = $"the relay restarted it less than {MinInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture)} s ago";
                }
                else if (ServerRelay.RequestSelfRestart(_relayPid.Value, out failure))
                {
                    _requestedUtc = now;
                    // Recording "stale" here lets ForgetStaleRequest drop this request later
                    // without touching a settings or unbound one.
                    _requestedFor = unbound ? "unbound" : "stale";
                    outcome = SettingsOutcome.Requested;
                }
                else
                    outcome = SettingsOutcome.Failed;

                if ((unbound ? LastUnboundOutcome : LastStaleOutcome) != outcome)
                {
                    if (unbound)
                    {
                        LastUnboundOutcome = outcome;
                        Logger?.LogWarning(
                            "{Lead} {Reason}; restart through the relay: {Outcome}{Failure}.",
                            lead, reason, outcome, failure == null ? string.Empty : $" ({failure})");
                    }
                    else
                    {
                        LastStaleOutcome = outcome;
                        Logger?.LogWarning(
                            "{Lead} the restart rule saw no new host to bind to; restart through the relay: {Outcome}{Failure}.",
                            lead, outcome, failure == null ? string.Empty : $" ({failure})");
                    }
                }
                return outcome;
            }
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, unbound
                ? "The restart request of a server bound to no instance failed."
                : "The restart request for a stale connection failed.");
            // The exception message becomes the failure text, so a caller sees why the request
            // failed even without logging.
            failure = ex.Message;
            return SettingsOutcome.Failed;
        }
    }

    /// <summary>
    /// Both a new and an already pending request mean a restart is on its way, so the caller is
    /// told to retry.
    /// </summary>
    public static bool IsRestarting(string outcome) => outcome == SettingsOutcome.Requested || outcome == SettingsOutcome.AlreadyRequested;

    /// <summary>
    /// Works out why Tekla cannot be reached: the running Tekla processes and published channels, what a
    /// fresh start would bind to, the verdict on the bound version, and, for a version mismatch that a
    /// restart would mend, the restart request to the relay (only when <paramref name="allowRestart"/>).
    /// </summary>
    static Diagnosis DiagnoseCore(Exception error, ILogger logger, bool allowRestart)
    {
        var running = TeklaVersionBinding.ReadRunningTekla();
        var published = TeklaChannelDiscovery.Discover().Channels.Select(c => c.ChannelName).ToList();
        var fresh = PredictFresh(running, published);
        int session;
        using (var self = System.Diagnostics.Process.GetCurrentProcess()) session = self.SessionId;
        var verdict = TeklaVersionBinding.Evaluate(TeklaVersionBinding.Bound, running, published, fresh,
            TeklaVersionBinding.MentionsUnsupportedVersion(error), session);
        TeklaVersionBinding.Last = verdict;

        var now = DateTime.UtcNow;
        string? failure = null;
        string outcome;
        lock (Sync)
        {
            outcome = TeklaVersionBinding.DecideRestart(verdict, _relayPid, now, _lastSelfRestartUtc, _requestedUtc.HasValue, MinInterval);
            if (outcome == TeklaVersionBinding.RestartOutcome.Requested)
            {
                if (!allowRestart)
                    outcome = "none";
                else if (ServerRelay.RequestSelfRestart(_relayPid!.Value, out failure))
                {
                    _requestedUtc = now;
                    _requestedFor = "version";
                }
                else
                    outcome = TeklaVersionBinding.RestartOutcome.Failed;
            }
        }

        var message = TeklaVersionBinding.Compose(verdict, outcome, now, _lastSelfRestartUtc, failure);
        if (message != null && LastOutcome != outcome)
            logger?.LogWarning("{Message} (restart: {Outcome})", message, outcome);
        LastOutcome = outcome;
        return new Diagnosis { Verdict = verdict, Outcome = outcome, Message = message, Running = running, PublishedChannels = published, Fresh = fresh };
    }

    static FreshBinding PredictFresh(IReadOnlyList<RunningTekla> running, IReadOnlyList<string> published)
    {
        var location = TeklaInstallLocator.Resolve(
            TeklaVersionBinding.ConfiguredEnvironmentBinPath, TeklaVersionBinding.ConfiguredConfigBinPath);
        // Channels are ranked against versions of Tekla instances in this session only; the first
        // one that yields a version wins.
        var channel = TeklaVersionBinding.RankChannels(published, running
                .Where(r => r.SameSession)
                .Select(r => r.Version))
            .Select(TeklaVersionBinding.ChannelVersion)
            .FirstOrDefault(v => v != null);
        return new FreshBinding(
            location.Path,
            location.Source,
            TeklaVersionBinding.BinFolderVersion(location.Path),
            channel ?? TeklaVersionBinding.BinFolderVersion(location.Path));
    }

    static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(3);

    /// <summary>Named values for a restart attempt's outcome.</summary>
    public static class SettingsOutcome
    {
        public const string Requested = "requested";
        public const string AlreadyRequested = "already-requested";
        public const string Throttled = "throttled";
        public const string NoRelay = "no-relay";
        public const string Failed = "failed";
    }
}

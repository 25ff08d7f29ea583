using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The wording of the monitor's Tekla instance list.
    /// Everything is derived from the snapshot the monitor reads.
    /// </summary>
    internal static class InstanceText
    {
        /// <summary>
        /// The version to show: the release channel's own build when it has one, and the
        /// executable's ProductVersion otherwise.
        /// </summary>
        public static string Version(TeklaInstance instance)
        {
            string text = instance.ChannelVersion ?? instance.ExeVersion;
            if (text is null)
            {
                return string.Empty;
            }

            int[]? parts = TeklaVersionBinding.Parse(text);
            if (parts is null || parts.Length < 3)
            {
                // Text that does not parse into at least three parts is shown as it stands rather
                // than dropped.
                return text;
            }

            // With "2026.0.1234" style parts, the third part is the build, shown after the release
            // text, e.g. release + " build 1234".
            return TeklaVersionBinding.Release(text) + " build " + parts[2].ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The license edition of a live instance, from its session log. Empty when it is not live,
        /// "unknown" when the log does not name it. What the edition refuses is named too.
        /// </summary>
        public static string Edition(TeklaInstance instance)
        {
            if (!instance.Live)
            {
                return string.Empty;
            }

            // The channel's version is preferred over the executable's, as in Version, so both
            // columns read the same build.
            TeklaConfigurationInfo? edition = TeklaSessionLog.Edition(instance.Pid, instance.ChannelVersion ?? instance.ExeVersion, instance.ProcessStartUtc);
            if (edition is null)
            {
                return "unknown";
            }

            IReadOnlyList<EditionLack> lacks = TeklaEditions.Lacks(edition.Name);
            // The check counts every lack, but only those that refuse are listed, so an edition
            // whose lacks all permit can show an empty "(lacks )".
            return lacks.Count is 0
                ? edition.Name
                : edition.Name + " (lacks " + string.Join("; ", lacks.Where(l => l.Refuses).Select(l => l.Plain)) + ")";
        }

        /// <summary>
        /// The probed name wins over the window title, and the title over the folder's last
        /// segment; empty when none is known.
        /// </summary>
        public static string Model(TeklaInstance instance) =>
            instance.VerifiedModelName
            ?? instance.ModelName
            ?? (instance.ModelPath is null ? string.Empty : LastSegment(instance.ModelPath));

        /// <summary>
        /// What a server would be told. Phrased so a live 2025 instance does not read as merely
        /// "older than supported" - it is not an older 2026.
        /// </summary>
        public static string State(TeklaInstance instance)
        {
            (string reason, string)? why = InstanceSelector.WhyNotBindable(instance, [instance], DateTime.UtcNow);
            if (why is { } reason)
            {
                // A stale or supported instance gets the reason alone; a live unsupported one also
                // gets its version, so it reads as another release rather than an older 2026.
                return instance.Stale || instance.Supported
                    ? reason.reason
                    : reason.reason + " (" + (Version(instance) is { Length: > 0 } version ? version : "unknown version") + "; 2026 only)";
            }

            // Checked only after the instance is found bindable; a mixed-channel instance is live
            // but writes are refused.
            if (instance.MixedFamilies)
            {
                return "live, mixed channels (writes refused)";
            }

            if (!instance.HostUnknown)
            {
                return "live";
            }

            // These strings must match the values HostMatchedBy is set to; any other value falls
            // back to the plain wording.
            return instance.HostMatchedBy switch
            {
                "pid in session name" => "live (host not read; matched by pid in session name)",
                "elimination" => "live (host not read; matched by elimination)",
                _ => "live (host not read)"
            };
        }

        /// <summary>The channel host, for the Session column; names what is known when there is no match.</summary>
        public static string Session(TeklaInstance instance)
        {
            if (instance.ChannelSession is { } session)
            {
                return session;
            }

            // "(none matched)" only when a live instance is refused for a reason other than still
            // starting; a starting instance has no channel yet.
            if (instance.Live
                && InstanceSelector.WhyNotBindable(instance, [instance], DateTime.UtcNow) is ({ } reason, _)
                && !reason.StartsWith("starting", StringComparison.Ordinal))
            {
                return "(none matched)";
            }

            return "(no channel yet)";
        }

        /// <summary>The channel host lines for the tooltip: how the match was made, any refused read, the remoting version.</summary>
        public static string HostLines(TeklaInstance instance)
        {
            // Each line starts with a newline so it can be appended straight onto the tooltip
            // text.
            string verification = instance.HostMatchedBy is { Length: > 0 } text ? "\nChannel matched to the process by: " + text : string.Empty;
            string failed = instance.HostReadFailure is { Length: > 0 } read ? "\nChannel host not read: " + read : string.Empty;
            string remoting = instance.RemotingVersion is { Length: > 0 } probe ? "\nTrimble.Remoting: " + probe : string.Empty;
            return verification + failed + remoting;
        }

        /// <summary>The status dot: a server would bind to it, live but not bindable, gone, or no process or unsupported.</summary>
        public static int Dot(TeklaInstance instance)
        {
            // Stale is checked first so a gone instance is red even when it has no pid or is
            // unsupported.
            if (instance.Stale)
            {
                return 2;
            }

            if (!instance.Pid.HasValue || !instance.Supported)
            {
                return 3;
            }

            // An elimination match is not trusted for green: it shows amber even when bindable.
            return instance.Bindable && !instance.MixedFamilies && instance.HostMatchedBy is not "elimination"
                ? 0
                : 1;
        }

        /// <summary>The model the last probe found open, and a disagreement with the window title, or the reason it could not.</summary>
        public static string Verified(TeklaInstance instance)
        {
            string verified = instance.VerifiedModelName ?? string.Empty;
            if (verified.Length is 0)
            {
                return instance.VerifyError is { Length: > 0 } failed ? "not verified: " + failed : string.Empty;
            }

            string? title = instance.ModelName;
            // The title is normalized before comparing, and case is ignored, so only a real
            // disagreement is shown.
            return verified + (title is not null && !string.Equals(TeklaInstances.NormalizeModelName(title), verified, StringComparison.OrdinalIgnoreCase)
                ? " (the title says " + title + ")"
                : string.Empty);
        }

        public static string Servers(TeklaInstance instance) =>
            instance.BoundByServers is { Count: > 0 } ids
                ? string.Join(", ", ids.Select(p => p.ToString(CultureInfo.InvariantCulture)))
                : string.Empty;

        /// <summary>The server panel's bound-instance line, naming the model too so it is not just a number.</summary>
        public static string Bound(InstanceStatusDto status, InstanceSnapshot? snapshot)
        {
            if (status.BoundTeklaPid is not { } pid)
            {
                // No pid with neither a selector nor a channel session means the server never
                // asked to bind, so nothing is shown.
                return status.InstanceSelector is null && status.BoundChannelSession is null
                    ? string.Empty
                    : "not bound";
            }

            TeklaInstance? instance = Find(snapshot, pid, status.BoundTeklaStartUtc);
            string text = "pid " + pid.ToString(CultureInfo.InvariantCulture);

            // Without a snapshot nothing can be said about closing, so the pid is shown as bound.
            if (snapshot is not null && (instance is null || !instance.Live))
            {
                return text + " (closed)" + (status.ModelName is { } was ? ", was " + was : string.Empty);
            }

            // The live model name is preferred; the status's model name is the fallback when the
            // instance has none.
            string? model = instance is not null && Model(instance) is { Length: > 0 } open ? open : status.ModelName;
            return model is null
                ? text
                : text + ", " + model;
        }

        /// <summary>The selector dialog's one-line description of the current binding.</summary>
        public static string BoundDescription(InstanceStatusDto status, InstanceSnapshot? snapshot)
        {
            if (status.BoundTeklaPid is not { } pid)
            {
                return "no Tekla Structures instance";
            }

            TeklaInstance? instance = Find(snapshot, pid, status.BoundTeklaStartUtc);
            string? model = instance is not null && Model(instance) is { Length: > 0 } open ? open : status.ModelName;
            return "pid " + pid.ToString(CultureInfo.InvariantCulture)
                + (model is null ? string.Empty : " (model " + model + ")")
                + (snapshot is not null && (instance is null || !instance.Live) ? ", which has closed" : string.Empty);
        }

        public static TeklaInstance? Find(InstanceSnapshot? snapshot, int pid, DateTime? startUtc) =>
            snapshot?.Instances.FirstOrDefault(i => i.Pid == pid && (startUtc is null || i.ProcessStartUtc is null || InstanceSelector.SameStart(i.ProcessStartUtc, startUtc)));

        /// <summary>
        /// Why a running server cannot be switched right now, or null when the dialog can be opened with every
        /// candidate selectable.
        /// </summary>
        public static string? BindUnavailable(InstanceView server, InstanceSnapshot? snapshot, Func<int, bool> relayListens)
        {
            if (!server.Alive)
            {
                return "This server has stopped.";
            }

            // Switching needs the restart relay; without its pid there is nothing to ask for a new
            // binding.
            if (server.Status.RelayPid is not { } relay)
            {
                return "This server runs without the restart relay (started by an older version, or "
                    + "'Let this window restart the servers' is off in Settings > Views and history), so it "
                    + "cannot be switched from here. Restart it from the AI client after turning the setting on.";
            }

            if (!relayListens(relay))
            {
                return "Its relay (process " + relay.ToString(CultureInfo.InvariantCulture)
                    + ") does not listen for a new binding: it is an older version. Restart the AI client "
                    + "(or turn the extension off and on) so the server starts behind a current relay.";
            }

            // With no snapshot yet the dialog is still allowed; only a read that found no live
            // supported instance blocks it.
            if (snapshot is not null && snapshot.LiveSupportedCount is 0)
            {
                return "No Tekla Structures 2026 instance runs in this session that it could bind to.";
            }

            return null;
        }

        private static string LastSegment(string path)
        {
            string trimmed = path.TrimEnd('\\', '/');
            // Both slash kinds are cut, and trailing ones are trimmed first, so "C:\Models\A\"
            // gives "A".
            int cut = trimmed.LastIndexOfAny(['\\', '/']);
            return cut < 0 ? trimmed : trimmed[(cut + 1)..];
        }
    }
}

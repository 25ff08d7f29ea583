using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Which Tekla Structures a server is bound to, what is running now, and how the
    /// tools say so. A server binds to one version when it starts: it cannot switch to
    /// another version while running.
    /// </summary>
    public static class TeklaVersionBinding
    {
        /// <summary>
        /// Set only through Record, which writes it outside the lock after the binding, so a reader
        /// may briefly see the new binding with the old paths.
        /// </summary>
        public static string ConfiguredEnvironmentBinPath { get; private set; }
        public static string ConfiguredConfigBinPath { get; private set; }

        private static readonly object Sync = new object();
        /// <summary>
        /// Starts with every field null, so the bound version fails Parse and Evaluate reports
        /// "unknown" until Record runs.
        /// </summary>
        private static BoundTekla _bound = new BoundTekla(null, null, null, null, null);
        private static VersionVerdict _last;

        /// <summary>The Tekla Structures this server recorded as bound.</summary>
        public static BoundTekla Bound { get { lock (Sync) { return _bound; } } }

        /// <summary>The last decision.</summary>
        public static VersionVerdict Last { get { lock (Sync) { return _last; } } set { lock (Sync) { _last = value; } } }

        /// <summary>
        /// Test setting for a stale binding: "version" or "version;always".
        /// "always" applies the version even after the relay has restarted the server.
        /// </summary>
        public const string StaleBindingTestVariable = "TEKLA_MCP_TEST_STALE_BINDING";

        /// <returns>The version of the setting, or null when it does not apply: after a relay
        /// restart only with "always". A setting without a parseable version returns null.</returns>
        public static string StaleBindingTestVersion(string setting, string relayRestarts)
        {
            // Empty or blank settings turn the test off; a bare "always" has no version, fails
            // Parse below and also returns null.
            if (string.IsNullOrWhiteSpace(setting)) return null;
            var parts = setting.Split(';');
            var testVersion = parts[0].Trim();
            var always = parts.Skip(1).Any(p =>
                p.Trim().Equals("always", StringComparison.OrdinalIgnoreCase));
            // A missing, unparseable or zero restart count counts as not restarted, so the test
            // version applies on the first start.
            var restarted = int.TryParse(relayRestarts, NumberStyles.Integer,
                                         CultureInfo.InvariantCulture, out var n) && n > 0;
            return Parse(testVersion) != null && (!restarted || always) ? testVersion : null;
        }

        public static void Record(BoundTekla bound, string configuredEnvironmentBinPath, string configuredConfigBinPath)
        {
            // Only the binding is swapped under the lock; the two path properties are plain
            // writes.
            lock (Sync) { _bound = bound; }
            ConfiguredEnvironmentBinPath = configuredEnvironmentBinPath;
            ConfiguredConfigBinPath = configuredConfigBinPath;
        }

        // Versions ---------------------------------------------------------

        /// <summary>2026 out of the channel name ("Tekla.Structures-1234:2026").</summary>
        public static string ChannelVersion(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel)) return null;
            int i = channel.LastIndexOf(':');
            // A trailing colon or no colon at all yields null rather than an empty version.
            if (i < 0 || i == channel.Length - 1) return null;
            var v = channel.Substring(i + 1).Trim();
            return Parse(v) != null ? v : null;
        }

        /// <returns>The numeric parts "2026.1.3.7", or null when there are none.</returns>
        public static int[] Parse(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            // Only the first four digit runs count, whatever separates them: "v2026.1-3" gives
            // [2026, 1, 3].
            var parts = Regex.Matches(version, @"\d+").Cast<Match>().Take(4)
                             .Select(m => int.TryParse(m.Value, NumberStyles.None,
                                                       CultureInfo.InvariantCulture, out var n) ? n : -1)
                             .ToArray();
            // A digit run too large for int parses to -1, and that rejects the whole version, so
            // "99999999999.1" gives null rather than a truncated array.
            return parts.Length > 0 && !parts.Any(p => p < 0) ? parts : null;
        }

        public static bool SameBuild(string a, string b)
        {
            // Missing parts count as 0 through Part, so "2026.1" and "2026.1.0.9" are the same
            // build.
            var x = Parse(a); var y = Parse(b);
            if (x == null || y == null) return false;
            for (int i = 0; i < 3; i++)
            {
                if (Part(x, i) != Part(y, i)) return false;
            }
            // The fourth part does not count.
            return true;
        }

        /// <summary>Same release line only: the first two parts agree.</summary>
        public static bool SameRelease(string a, string b)
        {
            var x = Parse(a); var y = Parse(b);
            return x != null && y != null && Part(x, 0) == Part(y, 0) && Part(x, 1) == Part(y, 1);
        }

        /// <returns>Negative when a is older than b, 0 when same build, positive when newer.</returns>
        public static int Compare(string a, string b)
        {
            var x = Parse(a); var y = Parse(b);
            // Unparseable versions sort below parseable ones and equal to each other: (null,
            // "2026") gives 0 - 1 = -1.
            if (x == null || y == null) return (x != null ? 1 : 0) - (y != null ? 1 : 0);
            for (int i = 0; i < 4; i++)
            {
                int c = Part(x, i).CompareTo(Part(y, i));
                if (c != 0) return c;
            }
            return 0;
        }

        /// <returns>"2026.1": the release line, which is what the installation folder is named after.</returns>
        public static string Release(string version)
        {
            var v = Parse(version);
            // Unparseable input gives "?" rather than null so it can be concatenated into
            // sentences.
            return v == null ? "?" : Part(v, 0) + "." + Part(v, 1);
        }

        /// <returns>What tells the version apart from "other": "2026.1", or "2026.1 build 3" within the same release.</returns>
        public static string Label(string version, string other)
        {
            var v = Parse(version);
            if (v == null) return "(unknown version)";
            // The build number is shown only when the two are in one release line but differ in
            // build; different releases already differ in the release text.
            return other != null && SameRelease(version, other) && !SameBuild(version, other)
                ? Release(version) + " build " + Part(v, 2)
                : Release(version);
        }

        private static int Part(int[] parts, int index)
        {
            return index < parts.Length ? parts[index] : 0;
        }

        /// <summary>
        /// The channels sorted best first: the ones whose build is running here, then the
        /// ones without a pid suffix, then the newest version, then the original order.
        /// </summary>
        public static List<string> RankChannels(IEnumerable<string> channelNames, IEnumerable<string> runningVersions)
        {
            // Materialised once: both parameters are evaluated lazily.
            var running = runningVersions.Where(v => v != null).ToList();
            // index keeps the original position as the last key so equal channels stay in input
            // order.
            return channelNames
                .Select((name, index) => new { name, index, version = ChannelVersion(name) })
                .OrderByDescending(c => running.Any(v => SameBuild(v, c.version)))
                .ThenBy(c => IsPidSuffixed(c.name))
                .ThenByDescending(c => c.version, Comparer<string>.Create(Compare))
                .ThenBy(c => c.index)
                .Select(c => c.name)
                .ToList();
        }

        /// <summary>
        /// Checks the part after the first hyphen for a trailing "-digits", for example
        /// "Tekla.Structures-A-B-1234:2026" is pid-suffixed.
        /// </summary>
        private static bool IsPidSuffixed(string channelName)
        {
            int i = channelName.LastIndexOf(':');
            var head = i < 0 ? channelName : channelName.Substring(0, i);
            if (head.StartsWith("Tekla.Structures-", StringComparison.Ordinal))
                head = head.Substring("Tekla.Structures-".Length);
            int d = head.IndexOf('-');
            // Needs a hyphen both before and inside the remainder, so a single "-1234" after the
            // prefix does not count.
            return d >= 0 && Regex.IsMatch(head.Substring(d + 1), @"-\d+$");
        }

        /// <returns>True when the exception, or one of its inner exceptions, speaks of the
        /// wire protocol version.</returns>
        public static bool MentionsUnsupportedVersion(Exception ex)
        {
            // Walks the whole InnerException chain because the remoting error is often wrapped.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (MentionsUnsupportedVersion(current.Message)) return true;
            }
            return false;
        }

        /// <returns>True for the remoting wire-protocol version error ("Unsupported version 3;
        /// expected 4").</returns>
        public static bool MentionsUnsupportedVersion(string text)
        {
            return text != null
                && Regex.IsMatch(text, @"Unsupported version \d+\s*;\s*expected \d+",
                                 RegexOptions.IgnoreCase);
        }

        // The verdict ------------------------------------------------------

        /// <param name="currentSession">This server's Windows session, named when Tekla
        /// Structures runs only in other sessions.</param>
        public static VersionVerdict Evaluate(BoundTekla bound, IReadOnlyList<RunningTekla> running,
                                              IReadOnlyList<string> publishedChannels, FreshBinding fresh,
                                              bool unsupportedVersionSeen, int currentSession)
        {
            var verdict = new VersionVerdict { Bound = bound };

            // Other sessions are kept apart: the Open API cannot reach them, so they only explain
            // the failure.
            var local = running.Where(r => r.SameSession).ToList();
            var foreign = running.Where(r => !r.SameSession).ToList();

            // An unparseable bound version is treated as none, so the "unknown" branch below
            // covers both cases.
            var boundVersion = Parse(bound.ChannelVersion) != null ? bound.ChannelVersion : null;
            var sameSessionChannels = publishedChannels.Select(ChannelVersion)
                                                       .Where(v => v != null).ToList();

            // No Tekla Structures in this session at all.
            if (local.Count == 0)
            {
                // Processes in other sessions are checked only when none run here; a local one
                // always takes precedence.
                if (foreign.Count > 0)
                {
                    verdict.Kind = "other-session";
                    verdict.Running = foreign[0];
                    verdict.RunningVersion = foreign[0].Version;
                    verdict.Evidence = "TeklaStructures.exe runs only in other Windows sessions: "
                                     + string.Join(", ", foreign.Select(Describe));
                    verdict.Lead = "Tekla Structures runs only in another Windows session ("
                                 + string.Join(", ", foreign.Select(Describe))
                                 + "), and this server runs in session "
                                 + currentSession.ToString(CultureInfo.InvariantCulture)
                                 + ". The Open API cannot cross Windows sessions: start the MCP client in"
                                 + " the same session as Tekla Structures.";
                }
                else
                {
                    verdict.Kind = "not-running";
                    // Channels named without any process are listed only as evidence; they do not
                    // change the verdict.
                    verdict.Evidence = "no TeklaStructures.exe runs on this machine"
                                     + (sameSessionChannels.Count > 0
                                            ? " (channels still named in this session: "
                                              + string.Join(", ", publishedChannels) + ")"
                                            : "");
                    verdict.Lead = "Tekla Structures is not running on this machine: start Tekla"
                                 + " Structures and open a model, then call again.";
                }
                return verdict;
            }

            // Checked after the process check so that "not running" and "other session" are
            // reported even without a binding.
            if (boundVersion == null)
            {
                verdict.Kind = "unknown";
                verdict.Evidence = "this server recorded no bound version (the base assembly patch did not run)";
                return verdict;
            }

            // A Tekla run in this session matches the bound version.
            var match = local.FirstOrDefault(r => SameBuild(r.Version, boundVersion));
            // A matching build means the version is fine, so the failure must have another cause
            // such as no open model.
            if (match != null)
            {
                verdict.Kind = "match";
                verdict.Running = match;
                verdict.RunningVersion = match.Version;
                verdict.Evidence = "Tekla Structures " + match.Version + " (pid " + Pid(match)
                                 + ") runs in this session, the version this server is bound to";
                verdict.Lead = "Tekla Structures " + Release(match.Version) + " is running in this"
                             + " Windows session (pid " + Pid(match) + ") and this server is bound to the"
                             + " same version, but it did not answer: open a model in it, or wait until it"
                             + " has finished starting or opening the model, then call again. If a model"
                             + " is open and this keeps failing, restart the MCP server (Restart servers"
                             + " in the monitor, or restart the client).";
                return verdict;
            }

            // The run to tell about: the newest one with a parseable version.
            var runningTekla = local.Where(r => Parse(r.Version) != null)
                                    .OrderByDescending(r => r.Version, Comparer<string>.Create(Compare))
                                    .FirstOrDefault();
            var runningVersion = runningTekla?.Version;
            var runningEvidence = runningTekla == null ? null
                : "TeklaStructures.exe " + runningTekla.Version + " (pid " + Pid(runningTekla)
                  + ") runs in this session";

            // The version of the running process may be unreadable while a channel names
            // another build than the bound one: the newest such build is taken instead.
            if (runningTekla == null)
            {
                // Reached only when no local process had a readable version.
                var published = publishedChannels.Where(c => ChannelVersion(c) != null)
                                                 .Select(c => new { name = c, version = ChannelVersion(c) })
                                                 .ToList();
                bool boundIsPublished = published.Any(c => SameBuild(c.version, boundVersion));
                var newer = published
                    .Where(c => !SameBuild(c.version, boundVersion))
                    .OrderByDescending(c => c.version, Comparer<string>.Create(Compare))
                    .FirstOrDefault();
                // Only when the bound build is not published, or when the remoting already
                // reported a wire-version error.
                if (newer != null && (!boundIsPublished || unsupportedVersionSeen))
                {
                    // The pid comes from the first local process, while the version comes from the
                    // channel.
                    runningTekla = local[0];
                    runningVersion = ChannelVersion(newer.name);
                    runningEvidence = "the TeklaStructures.exe in this session (pid " + Pid(runningTekla)
                                    + ") could not be read, but it publishes channel " + newer.name
                                    + (boundIsPublished
                                           ? " and the remoting reported an unsupported protocol version"
                                           : " and not the bound one");
                }
            }
            // runningVersion may be null even with a process if the version field held no digits.
            if (runningTekla == null || runningVersion == null)
            {
                verdict.Kind = "unknown";
                verdict.Running = local[0];
                verdict.Evidence = "TeklaStructures.exe runs in this session ("
                    + string.Join(", ", local.Select(Describe)) + ") but its version could not be read"
                    + (unsupportedVersionSeen ? "; the remoting reported an unsupported protocol version" : "");
                return verdict;
            }

            verdict.Kind = "mismatch";
            verdict.Running = runningTekla;
            verdict.RunningVersion = runningVersion;
            verdict.Evidence = runningEvidence + "; this server is bound to " + boundVersion
                             + (unsupportedVersionSeen ? "; the remoting reported an unsupported protocol version" : "");
            verdict.Lead = "This server is bound to Tekla Structures " + Label(boundVersion, runningVersion)
                + " (channel " + (bound.Channel ?? "?")
                + (bound.BinPath != null ? ", teklaBinPath " + bound.BinPath : "")
                + "), but Tekla Structures " + Label(runningVersion, boundVersion) + " is running now (pid "
                + Pid(runningTekla) + "). A server binds to one Tekla version when it starts and cannot"
                + " switch while it runs.";

            // Would a fresh start help, and what redirects one that would start?
            if (fresh == null)
            {
                // Nothing known about a fresh start: a restart is assumed to help.
                verdict.RestartWouldHelp = true;
                return verdict;
            }

            // The bin folder must only match the release line, since installation folders are
            // named per release; channels must match the build.
            bool binHelps = fresh.BinVersion == null || SameRelease(fresh.BinVersion, runningVersion);
            bool channelHelps = fresh.ChannelVersion == null || SameBuild(fresh.ChannelVersion, runningVersion);
            // A fresh start with the same channel build and the same bin folder as now would
            // bind to the very same version again.
            bool sameChannelAsBefore = fresh.ChannelVersion != null
                && SameBuild(fresh.ChannelVersion, boundVersion)
                && string.Equals(fresh.BinPath?.TrimEnd('\\', '/'), bound.BinPath?.TrimEnd('\\', '/'),
                                 StringComparison.OrdinalIgnoreCase);
            verdict.RestartWouldHelp = binHelps && channelHelps && !sameChannelAsBefore;

            // Only a setting the user can edit is reported; other bin sources leave SettingSource
            // null.
            if (!binHelps && (fresh.BinSource == "environment" || fresh.BinSource == "config.json"))
            {
                verdict.SettingSource = fresh.BinSource;
                verdict.SettingPath = fresh.BinPath;
                verdict.SettingVersion = fresh.BinVersion;
            }

            return verdict;
        }

        /// <summary>
        /// What to do about a mismatch: "fix-setting" (a setting redirects a fresh start),
        /// "not-helpful", "no-relay", "already-requested", "throttled" or "requested".
        /// </summary>
        public static string DecideRestart(VersionVerdict verdict, int? relayPid, DateTime nowUtc,
                                           DateTime? lastSelfRestartUtc, bool alreadyRequested,
                                           TimeSpan minInterval)
        {
            // The checks run in priority order: a redirecting setting beats every relay or
            // throttle reason.
            if (!verdict.IsMismatch) return "none";
            if (verdict.SettingSource != null) return "fix-setting";
            if (!verdict.RestartWouldHelp) return "not-helpful";
            if (!relayPid.HasValue) return "no-relay";
            if (alreadyRequested) return "already-requested";
            // Throttling is checked last so that the reasons above are reported even just after a
            // restart.
            if (!ThrottleAllows(nowUtc, lastSelfRestartUtc, minInterval)) return "throttled";
            return "requested";
        }

        /// <summary>True when a restart may be requested at all.</summary>
        public static bool ThrottleAllows(DateTime nowUtc, DateTime? lastUtc, TimeSpan minInterval)
        {
            // A date more than five minutes in the future (clock skew, copied files) would
            // disable the restart for long: such a record is ignored.
            return lastUtc == null || nowUtc - lastUtc.Value >= minInterval
                                   || lastUtc.Value > nowUtc.AddMinutes(5);
        }

        /// <summary>
        /// The line that leads the tool response: the verdict sentence plus what the
        /// outcome of the restart attempt means for the caller. Null when the verdict
        /// has nothing to say.
        /// </summary>
        public static string Compose(VersionVerdict verdict, string outcome, DateTime nowUtc,
                                     DateTime? lastSelfRestartUtc, string failure = null)
        {
            if (verdict.Lead == null) return null;
            // Other verdicts carry a complete sentence with no restart tail.
            if (!verdict.IsMismatch) return verdict.Lead;

            // Labelled against the bound version so the build number shows when only the build
            // differs.
            var running = Label(verdict.RunningVersion, verdict.Bound.ChannelVersion);
            string tail;
            switch (outcome)
            {
                case RestartOutcome.Requested:
                    tail = "The server restarts itself now so that it binds to the running Tekla Structures "
                         + running + "; call again in a few seconds.";
                    break;
                case RestartOutcome.AlreadyRequested:
                    tail = "The server has already asked to restart itself; call again in a few seconds.";
                    break;
                case RestartOutcome.Throttled:
                    // Whole seconds; a stamp from the future reads as 0 s.
                    var age = lastSelfRestartUtc.HasValue
                        ? Math.Max(0, (int)nowUtc.Subtract(lastSelfRestartUtc.Value).TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s"
                        : "less than a minute";
                    tail = "It already restarted itself " + age + " ago and is still bound to the old version,"
                         + " so it does not restart again by itself: restart the MCP server (Restart servers"
                         + " in the monitor, or restart the client).";
                    break;
                case RestartOutcome.FixSetting:
                    tail = "A restart would not help: teklaBinPath from " + verdict.SettingSource
                         + " is '" + verdict.SettingPath + "' (Tekla Structures "
                         + Label(verdict.SettingVersion, verdict.RunningVersion)
                         + "). Set it to the bin folder of Tekla Structures " + running
                         + " (Task Manager > TeklaStructures.exe > Open file location), or remove it so the server"
                         + " finds the running one, then restart the MCP server (Restart servers in the monitor,"
                         + " or restart the client).";
                    break;
                case RestartOutcome.NotHelpful:
                    tail = "A fresh start would still not bind to Tekla Structures " + running
                         + " (its installation or channel was not found): close the other Tekla Structures"
                         + " versions, then restart the MCP server (Restart servers in the monitor, or restart"
                         + " the client).";
                    break;
                case RestartOutcome.Failed:
                    tail = "The server could not ask its relay to restart it ("
                         + (failure ?? "unknown error") + "): restart the MCP server (Restart servers in the"
                         + " monitor, or restart the client).";
                    break;
                // NoRelay, None and any unknown outcome fall through to the plain restart advice.
                default:
                    tail = Capitalise(RestartAdvice) + " so that it binds to the running Tekla Structures " + running + ".";
                    break;
            }
            return verdict.Lead + " " + tail;
        }

        private const string RestartAdvice = "restart the MCP server (Restart servers in the monitor, or restart the client)";

        private static string Capitalise(string text)
        {
            // Guards the empty string, where text[0] would throw.
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        public static class RestartOutcome
        {
            public const string Requested = "requested";
            public const string AlreadyRequested = "already-requested";
            public const string Throttled = "throttled";
            public const string NoRelay = "no-relay";
            public const string FixSetting = "fix-setting";
            public const string NotHelpful = "not-helpful";
            public const string Failed = "failed";
            public const string None = "none";
        }

        // Processes --------------------------------------------------------

        private static string Pid(RunningTekla tekla) { return tekla.Pid.ToString(CultureInfo.InvariantCulture); }

        private static string Describe(RunningTekla tekla)
        {
            return "pid " + Pid(tekla) + ", session " + tekla.SessionId.ToString(CultureInfo.InvariantCulture)
                 + (tekla.Version != null ? ", " + tekla.Version : "");
        }

        /// <returns>Every TeklaStructures.exe on the machine: the ones running in this
        /// Windows session first, then the ones in other sessions, each by descending
        /// version.</returns>
        public static List<RunningTekla> ReadRunningTekla(List<string> notes = null)
        {
            var found = new List<RunningTekla>();
            int ownSession;
            System.Diagnostics.Process[] processes;
            try
            {
                using (var self = System.Diagnostics.Process.GetCurrentProcess())
                {
                    ownSession = self.SessionId;
                }
                processes = System.Diagnostics.Process.GetProcessesByName("TeklaStructures");
            }
            catch (Exception ex)
            {
                notes?.Add("Could not list running processes: " + ex.Message);
                return found;
            }

            foreach (var candidate in processes)
            {
                // Each Process is disposed even when its fields cannot be read and the loop
                // continues.
                using (var process = candidate)
                {
                    int pid;
                    int sessionId;
                    try
                    {
                        pid = process.Id;
                        sessionId = process.SessionId;
                    }
                    catch (Exception)
                    {
                        // A process that exited or denies access is skipped, not recorded with
                        // made-up values.
                        continue;
                    }

                    string version = null;
                    string path = null;
                    try
                    {
                        // MainModule often throws for processes of another session or bitness; the
                        // process is still recorded with null version and path.
                        var module = process.MainModule;
                        path = module?.FileName;
                        var info = module?.FileVersionInfo;
                        if (info != null) version = FormatVersion(info);
                    }
                    catch (Exception ex)
                    {
                        notes?.Add("Could not read the path of TeklaStructures.exe (pid "
                                   + pid.ToString(CultureInfo.InvariantCulture) + "): " + ex.Message);
                    }

                    found.Add(new RunningTekla(pid, sessionId, sessionId == ownSession, version, path));
                }
            }
            // Unreadable versions sort last within each session group because Compare ranks null
            // below any version.
            return found.OrderByDescending(f => f.SameSession)
                        .ThenByDescending(f => f.Version, Comparer<string>.Create(Compare))
                        .ToList();
        }

        /// <summary>Reads the version of the TeklaStructures.exe in a bin folder.</summary>
        public static string BinFolderVersion(string binPath)
        {
            if (string.IsNullOrWhiteSpace(binPath)) return null;
            try
            {
                var exe = Path.Combine(binPath, "TeklaStructures.exe");
                return File.Exists(exe) ? FormatVersion(FileVersionInfo.GetVersionInfo(exe)) : null;
            }
            catch (Exception) { return null; }
        }

        /// <returns>"2026.1.3.0" from the numeric file version parts, or the file version
        /// text when those are all zero.</returns>
        public static string FormatVersion(FileVersionInfo info)
        {
            // The numeric parts are preferred; the text fallback may be free-form but Parse still
            // extracts its digits.
            if (info.FileMajorPart != 0 || info.FileMinorPart != 0 || info.FileBuildPart != 0)
                return string.Join(".", new[] { info.FileMajorPart, info.FileMinorPart,
                                                info.FileBuildPart, info.FilePrivatePart }
                                               .Select(p => p.ToString(CultureInfo.InvariantCulture)));
            return string.IsNullOrWhiteSpace(info.FileVersion) ? null : info.FileVersion.Trim();
        }
    }
}

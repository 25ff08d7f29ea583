/*
 * Lists the Tekla Structures instances running on this machine as one snapshot. Read gathers the
 * remoting channel families, the running Tekla processes and their window titles. Build then
 * groups the families by host, checks each host against a live process, matches hostless channels
 * by a pid in the session name or by elimination, and lists unclaimed processes on their own. Each
 * instance then gets its channel name, support flag and bound servers, plus a model folder and
 * name where its window title allows. Host pids come from a mapped "$P" section read through Win32
 * calls, and two environment hooks can stand in for discovery or for host reads in tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Licensing;

namespace TeklaMcpServer.Services
{

    /// <summary>
    /// Finds the Tekla instances on this machine.
    ///
    /// Each instance is built from the remoting channels Tekla Structures publishes, the host pid
    /// and creation time read from a channel's "$P" section, the running Tekla processes and their
    /// main window titles, which carry the open model's folder.
    /// </summary>
    public static partial class TeklaInstances
    {
        /// <summary>
        /// When this hook holds non-blank JSON, or "@" followed by a file path, Read returns the
        /// instances it lists instead of discovering them.
        /// </summary>
        public const string TestVariable = "TEKLA_MCP_TEST_INSTANCES";

        /// <summary>The magic at the start of Trimble.Remoting's "$P" header.</summary>
        public const long PipeMagic = 4994572595812454996;

        /// <summary>
        /// Consulted by TestHost only while TestHookActive is true, so setting this hook alone
        /// changes nothing.
        /// </summary>
        public const string TestHostsVariable = "TEKLA_MCP_TEST_HOSTS";

        // FILE_MAP_READ
        private const uint FileMapRead = 4;

        /// <summary>
        /// True whenever the instances hook is set at all, even to blank text, while Read only uses
        /// the hook when it is non-blank. This property only gates the hosts hook.
        /// </summary>
        public static bool TestHookActive => LooseningTestHooks.Get(TestVariable) != null;

        /// <summary>
        /// Never throws. Any failure becomes an empty snapshot whose text slot carries the
        /// exception type and message. The single timestamp taken at the start stamps the snapshot
        /// and serves as Build's clock.
        /// </summary>
        public static InstanceSnapshot Read(
            bool includeTitles = true,
            string instancesFolder = null)
        {
            var taken = DateTime.UtcNow;

            try
            {
                // Read before the hook check so that the forced list also gets its BoundByServers.
                // A null folder falls back to ServerPaths.Instances.
                var bounds = ReadBoundServers(instancesFolder ?? ServerPaths.Instances);

                {
                    var hook = LooseningTestHooks.Get(TestVariable);

                    if (hook != null && hook.Trim().Length > 0)
                    {
                        // Forced instances skip Build and the Trimble.Remoting version lookup.
                        // Complete still derives their channel name, bin folder and support flag,
                        // and BoundBy their bound servers.
                        var forced = ReadTestHook(hook.Trim());

                        foreach (var instance in forced)
                        {
                            Complete(instance);
                            instance.BoundByServers = BoundBy(instance, bounds);
                        }

                        // The third argument marks the snapshot as coming from the test hook, and
                        // no unreadable-channel report goes with it.
                        return new InstanceSnapshot(forced, null, true, taken);
                    }
                }

                // Item1 holds the channel families and Item2 the report on channels that could not
                // be read. That report is passed through unchanged in the snapshot.
                var discovery = TeklaChannelDiscovery.DiscoverFamilies();

                var families = discovery.Item1;
                var unreadable = discovery.Item2;

                var processes = ReadProcesses();

                // With titles off, titleOf finds nothing for any pid, so Build sets no
                // WindowTitle, ModelPath or ModelName.
                var titles = includeTitles ? WindowTitles() : new Dictionary<int, string>();

                // Passing the start timestamp as Build's clock makes the ninety-second check in
                // StartingWithoutModel use the same instant that stamps the snapshot.
                var instances = Build(
                    families,
                    processes,
                    pid => titles.TryGetValue(pid, out var v) ? v : null,
                    SafeDirectoryExists,
                    Db1Files,
                    bounds,
                    taken);

                // The host's Trimble.Remoting version, read once per folder.
                foreach (var instance in instances)
                {
                    // This runs after Build because BinFolder is only filled from a matched
                    // process's exe path there. Instances without a process get a null version.
                    instance.RemotingVersion = RemotingVersion(instance.BinFolder);
                }

                return new InstanceSnapshot(instances, unreadable, false, taken);
            }
            catch (Exception e)
            {
                // Say so rather than abort the calling tool.
                var details = e.GetType().Name + ": " + e.Message;
                return new InstanceSnapshot(Array.Empty<TeklaInstance>(), details, false, taken);
            }
        }

        /// <summary>
        /// Returns null when every channel's host was read. Otherwise it returns one sentence that
        /// names the distinct failure reasons and the Trimble.Remoting versions found in all
        /// instances, not only the unread ones, followed by each unread channel and how it was
        /// matched.
        /// </summary>
        public static string HostReadSummary(IReadOnlyList<TeklaInstance> instances)
        {
            var unread = instances.Where(i =>
                i.HostUnknown && i.ChannelSession != null).ToList();

            if (unread.Count == 0)
            {
                return null;
            }

            // Distinct reasons keep the sentence short when many channels fail the same way, for
            // example several channels with no "$P" section.
            var reasons = unread.Select(i => i.HostReadFailure).Where(r => r != null).Distinct(StringComparer.Ordinal).ToList();

            var versions = instances
                .Select(i => i.RemotingVersion)
                .Where(r => r != null)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            return "Channel hosts not read"
                + (reasons.Count == 0 && versions.Count == 0
                    ? string.Empty
                    : " (" + string.Join("; ", reasons.Concat(versions.Select(r => "Trimble.Remoting " + r))) + ")")
                + ": " + string.Join("; ", unread.Select(i =>
                {
                    // An unread channel that was matched reads as "<session> matched to pid 4321
                    // by the pid in its session name" or "by elimination". An unmatched one reads
                    // as "<session> matched to no process".
                    var result = i.ChannelSession + (i.Pid is { } p && !i.Stale
                        ? " matched to pid " + p.ToString(CultureInfo.InvariantCulture) + " by " + (i.HostMatchedBy == "pid in session name" ? "the pid in its session name" : (i.HostMatchedBy ?? "?"))
                        : " matched to no process");
                    return result;
                })) + ".";
        }

        /// <summary>
        /// Pure assembly of the final list from the channel families, the running processes and
        /// the window titles.
        /// </summary>
        public static List<TeklaInstance> Build(
            IReadOnlyList<FamilyChannel> families,
            IReadOnlyList<ProcessFacts> processes,
            Func<int, string> titleOf,
            Func<string, bool> dirExists,
            Func<string, IEnumerable<string>> db1Files,
            IReadOnlyDictionary<int, int?> boundServers = null)
        {
            // Uses the current time as the clock. Only StartingWithoutModel reads it, to decide
            // whether a process is ninety seconds old.
            return Build(families, processes, titleOf, dirExists, db1Files, boundServers, DateTime.UtcNow);
        }

        /// <summary>
        /// Build does all of its file system checks through the dirExists and db1Files delegates
        /// and takes titles through titleOf, so it can run on fixed inputs. The steps run in order:
        /// group families, confirm known hosts, match unknown hosts by name and then by
        /// elimination, add leftover processes, flag mixed sessions, fill titles, then sort.
        /// </summary>
        public static List<TeklaInstance> Build(
            IReadOnlyList<FamilyChannel> families,
            IReadOnlyList<ProcessFacts> processes,
            Func<int, string> titleOf,
            Func<string, bool> dirExists,
            Func<string, IEnumerable<string>> db1Files,
            IReadOnlyDictionary<int, int?> boundServers,
            DateTime nowUtc)
        {
            // The families one host serves form one group.
            var groups = new List<List<FamilyChannel>>();

            // Each family is compared only with the first member of each group. For example, two
            // families of host pid 100 recorded 1 s apart join one group, while a third recorded 5
            // s later starts a new group.
            foreach (var family in families)
            {
                var group = groups.FirstOrDefault(g => SameHost(g[0], family));

                if (group == null)
                {
                    groups.Add(new List<FamilyChannel> { family });
                }
                else
                {
                    group.Add(family);
                }
            }

            // A group whose host could not be read joins a group with a known host that carries
            // the same session name and version.
            foreach (var unread in groups.Where(g => g[0].HostPid == null).ToList())
            {
                // The loop walks a copy made by ToList, so removing groups inside it is allowed. A
                // hostless group with no matching partner stays, and it becomes an unknown-host
                // instance further down.
                var pair = groups.FirstOrDefault(g =>
                    g[0].HostPid != null && g.Any(f => f.SessionName == unread[0].SessionName && f.Version == unread[0].Version));

                if (pair != null)
                {
                    pair.AddRange(unread);
                    groups.Remove(unread);
                }
            }

            var instances = new List<TeklaInstance>();
            var claimed = new HashSet<int>();

            // Groups whose first member has a host pid always have a known host. SameHost never
            // puts known and unknown hosts in one group, and the merge above only adds hostless
            // families behind a known first member.
            foreach (var group in groups.Where(g => g[0].HostPid != null))
            {
                var host = group[0];

                // The host is live when a process with its pid runs and, where both times are
                // known, started within two seconds of the recorded creation time.
                var by_pid = processes.FirstOrDefault(p => p.Pid == host.HostPid);
                bool confirmed;
                {
                    var a = by_pid?.StartUtc;
                    var b = host.HostStartUtc;

                    // A missing start time on either side is accepted. For example, a recorded
                    // creation 1.3 s after the process start confirms the host, while 3 s apart
                    // leaves the instance stale, because the pid may have been reused.
                    confirmed = by_pid != null && (a == null || b == null || Math.Abs((a.Value - b.Value).TotalSeconds) < 2);
                }

                // A stale instance keeps the recorded host pid but gets no process facts, and it
                // is later skipped for titles. Its start time prefers the channel's recorded
                // creation time.
                var instance = FromGroup(group);
                instance.Pid = host.HostPid;
                instance.ProcessStartUtc = host.HostStartUtc ?? by_pid?.StartUtc;
                instance.Stale = !confirmed;

                if (confirmed)
                {
                    // Claiming the pid keeps the name and elimination passes below from handing
                    // this process to another channel.
                    claimed.Add(by_pid.Pid);
                    FillProcess(instance, by_pid);
                    instance.HostMatchedBy = "host";
                }

                instances.Add(instance);
            }

            // These channels had no readable host. Each one starts without a pid and is matched,
            // if at all, in the two passes below.
            var unknown = groups.Where(g => g[0].HostPid == null).Select(FromGroup).ToList();

            // A channel whose host is unknown is first matched by the pid its session name carries.
            foreach (var instance in unknown)
            {
                instance.HostUnknown = true;
                // The reason shown for the instance is the first non-null failure among its
                // families, in their ordinal family-name order.
                instance.HostReadFailure = instance.Families?.Select(f => f.HostReadFailure).FirstOrDefault(r => r != null);

                // For example, a session "Console-4321" is matched only to an unclaimed process
                // 4321 in this Windows session whose exe version is unknown or fits the channel's
                // build.
                if (SuffixPid(instance.ChannelSession) is { } named)
                {
                    var by_name = processes.FirstOrDefault(p =>
                        p.Pid == named && !claimed.Contains(p.Pid) && p.SameSession && BuildFits(p, instance));

                    if (by_name != null)
                    {
                        Match(instance, by_name, "pid in session name");
                        claimed.Add(by_name.Pid);
                    }
                }
            }

            // Then by elimination: the one channel of a version and the one unclaimed process of
            // that build in this session belong together.
            foreach (var group in unknown.Where(i => i.Pid == null && (!PidSuffixedSession(i) || CustomSuffix(i, families, processes)))
                .GroupBy(i => i.ChannelVersion, StringComparer.Ordinal))
            {
                // Only channels still without a pid enter this pass: those with no pid suffix, and
                // those whose suffix CustomSuffix judges to be part of a chosen name. They are
                // grouped by channel version.
                var channels = group.ToList();

                var unclaimed = processes.Where(p => !claimed.Contains(p.Pid) && p.SameSession
                    && BuildFits(p, channels[0])).ToList();

                // Elimination only succeeds when it is unambiguous. Two channels of one version,
                // or two fitting unclaimed processes, leave all of them unmatched.
                if (channels.Count == 1 && unclaimed.Count == 1)
                {
                    // With two or more processes of that build in the session, one that is still
                    // starting without a model is not taken as the host.
                    var overlap = processes.Count(p => p.SameSession && BuildFits(p, channels[0])) >= 2;

                    // The overlap count includes processes already claimed. For example, with one
                    // claimed and one unclaimed fitting process, the unclaimed one is skipped if
                    // it has run for at least ninety seconds and its title names no model.
                    if (!(overlap && StartingWithoutModel(unclaimed[0], titleOf, dirExists, nowUtc)))
                    {
                        Match(channels[0], unclaimed[0], "elimination");
                        claimed.Add(unclaimed[0].Pid);
                    }
                }
            }

            // Unknown-host channels go after the known hosts, and the final sort reorders them all
            // anyway.
            instances.AddRange(unknown);

            // Processes of this session that no channel claimed are listed on their own.
            foreach (var process in processes.Where(p => !claimed.Contains(p.Pid) && p.SameSession))
            {
                // A process no channel claimed gets no channel session or version, so
                // HostReadSummary never counts it and MixedFamilies stays false for it.
                var instance = new TeklaInstance
                {
                    Pid = process.Pid,
                    ProcessStartUtc = process.StartUtc
                };

                FillProcess(instance, process);

                instances.Add(instance);
            }

            // A channel whose session and version another host also serves is marked mixed.
            foreach (var instance in instances.Where(i =>
                i.ChannelSession != null && i.Pid is int pid && families.Any(f =>
                    f.SessionName == i.ChannelSession && f.Version == i.ChannelVersion && f.HostPid is int host && host != pid)))
            {
                // For example, channel session A of one version served by pid 100 while a family
                // of the same session and version names host pid 200 marks the pid-100 instance
                // mixed. Instances without a pid are never marked here.
                instance.MixedFamilies = true;
            }

            foreach (var instance in instances)
            {
                // Complete runs first so that BinFolder and the channel name exist before titles
                // are read. It also runs for process-only instances, where only the exe path and
                // version feed it.
                Complete(instance);

                // Titles are only taken for a live pid, because a stale instance's pid may now
                // belong to another process.
                if (instance.Pid is int pid && !instance.Stale && titleOf(pid) is { } title)
                {
                    instance.WindowTitle = title;

                    bool confirmed;
                    instance.ModelPath = ModelPathFromTitle(title, dirExists, out confirmed);
                    // ModelPathConfirmed is null when no path was found, true when dirExists
                    // accepted it, and false when the path only looks like one.
                    instance.ModelPathConfirmed = instance.ModelPath != null ? confirmed : (bool?)null;
                    instance.ModelName = instance.ModelPath == null ? null : GuessModelName(instance.ModelPath, db1Files);
                }

                if (boundServers != null)
                {
                    // With no server map the BoundByServers value is left as it is rather than
                    // emptied.
                    instance.BoundByServers = BoundBy(instance, boundServers);
                }
            }

            // Instances whose Live is true come first, then those with neither a pid nor a stale
            // mark, then the rest. Within each band they are ordered by start time and then pid,
            // with unknown values last.
            return instances
                .OrderBy(i => i.Live ? 0 : (i.Pid != null || i.Stale ? 2 : 1))
                .ThenBy(i => i.ProcessStartUtc ?? DateTime.MaxValue)
                .ThenBy(i => i.Pid ?? int.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Sets the pid, start time and match reason, then copies the exe facts. The caller must
        /// add the pid to claimed itself.
        /// </summary>
        private static void Match(TeklaInstance instance, ProcessFacts process, String by)
        {
            instance.Pid = process.Pid;
            instance.ProcessStartUtc = process.StartUtc;
            instance.HostMatchedBy = by;

            FillProcess(instance, process);
        }

        /// <summary>
        /// A process at least ninety seconds old whose window title names no model folder.
        /// </summary>
        private static bool StartingWithoutModel(ProcessFacts process, Func<int, string> titleOf, Func<string, bool> dirExists, DateTime nowUtc)
        {
            // An unknown start time, or a start less than ninety seconds before nowUtc, returns
            // false. Such a process may still be opening its model, so it stays eligible as a
            // host.
            var started = process.StartUtc;

            if (started == null || (nowUtc - started.Value.ToUniversalTime()).TotalSeconds < 90)
            {
                return false;
            }

            string title;
            {
                try
                {
                    // titleOf is the caller's delegate, so any exception it raises counts as no
                    // title, and a missing title means no model.
                    title = titleOf(process.Pid);
                }
                catch (Exception)
                {
                    title = null;
                }
            }

            return ModelPathFromTitle(title, dirExists) == null;
        }

        /// <summary>
        /// A session name ending in "-{number}" where no running process has that pid, and whose
        /// base name is neither a natural session name nor a session of the same version.
        /// </summary>
        private static bool CustomSuffix(TeklaInstance instance, IReadOnlyList<FamilyChannel> families, IReadOnlyList<ProcessFacts> processes)
        {
            // For example, "Design-9999" with no process 9999, no family "Design" of the same
            // version, and a base that is neither "Console" nor contains '#', returns true.
            // "Console-9999" returns false because its base is a natural session name.
            var session = instance.ChannelSession;

            {
                var suffix = session == null ? null : SuffixPid(session);

                if (suffix == null || processes.Any(p => p.Pid == suffix))
                {
                    return false;
                }
            }

            // The regex in SuffixPid matched "-digits" at the end, so a '-' is always present
            // here. "-9999" gives an empty base and returns false.
            var baseName = session.Substring(0, session.LastIndexOf('-'));

            return baseName.Length > 0 && !NaturalSessionName(baseName) && !families.Any(f => f.Version == instance.ChannelVersion && String.Equals(f.SessionName, baseName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"Console", or a name that carries a '#'.</summary>
        private static bool NaturalSessionName(string name)
        {
            return String.Equals(name, "Console", StringComparison.OrdinalIgnoreCase) || name.IndexOf('#') >= 0;
        }

        /// <summary>
        /// A process fits a channel when its exe version is unknown or names the channel's build.
        /// </summary>
        private static bool BuildFits(ProcessFacts process, TeklaInstance channel)
        {
            // A process whose exe version is unknown fits every channel, so an unreadable version
            // never blocks a match.
            return process.Version == null || TeklaVersionBinding.SameBuild(process.Version, channel.ChannelVersion);
        }

        /// <summary>Whether the instance's channel session name ends in a process id.</summary>
        private static bool PidSuffixedSession(TeklaInstance instance) => SuffixPid(instance.ChannelSession) != null;

        /// <summary>
        /// The positive number a session name carries after its last '-', if any.
        /// </summary>
        internal static int? SuffixPid(string session)
        {
            // Only digits after the final '-' at the very end count. "Console-4321" gives 4321,
            // while "Console-0", "abc-12x" and a number too large for an int give null.
            var found = session == null ? null : Regex.Match(session, @"-(\d+)$");

            int pid;
            return found != null && found.Success && Int32.TryParse(found.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) && pid > 0 ? pid : (int?)null;
        }

        private static bool SameHost(FamilyChannel a, FamilyChannel b)
        {
            // Reached only when both pids are null. If just one is known, that value is non-null,
            // and the pid comparison below rejects the pair.
            if ((a.HostPid ?? b.HostPid) == null)
            {
                // Neither carries a host pid to join on, so a shared name is all there is.
                return a.SessionName == b.SessionName && a.Version == b.Version;
            }

            if (a.HostPid != b.HostPid)
            {
                return false;
            }

            // The same two-second tolerance as Build's host check. It lets the creation time tell
            // a reused pid from the original host.
            return a.HostStartUtc == null || b.HostStartUtc == null || Math.Abs((a.HostStartUtc.Value - b.HostStartUtc.Value).TotalSeconds) < 2;
        }

        private static TeklaInstance FromGroup(List<FamilyChannel> group)
        {
            // The instance takes its session, version and product from the Tekla.Structures.Model
            // family when present, else from Tekla.Structures, else from the group's first family.
            var family = group.FirstOrDefault(f => f.Family == "Tekla.Structures.Model") ?? group.FirstOrDefault(f => f.Family == "Tekla.Structures") ?? group[0];

            return new TeklaInstance
            {
                ChannelSession = family.SessionName,
                ChannelVersion = family.Version,
                ProductName = family.ProductName,
                Families = group.OrderBy(f => f.Family, StringComparer.Ordinal).ToList(),
                MixedFamilies = group.Select(f => f.SessionName + ":" + f.Version).Distinct(StringComparer.Ordinal).Count() > 1
            };
        }

        private static void FillProcess(TeklaInstance instance, ProcessFacts process)
        {
            instance.WindowsSession = process.SessionId;
            instance.ExeVersion = process.Version;
            instance.ExePath = process.Path;
            // The bin folder is the exe's directory, and RemotingVersion later looks for
            // Trimble.Remoting.dll there.
            instance.BinFolder = process.Path == null ? null : Path.GetDirectoryName(process.Path);
        }

        internal static void Complete(TeklaInstance instance)
        {
            if (instance.ChannelSession != null && instance.ChannelVersion != null)
            {
                instance.ProductName = instance.ProductName ?? "TeklaStructures";
                // For example, session "Console" with a null product gives
                // "Tekla.Structures-TeklaStructures-Console:" followed by the channel version.
                instance.Channel = "Tekla.Structures-" + instance.ProductName + "-" + instance.ChannelSession + ":" + instance.ChannelVersion;
                instance.PidSuffixed = Regex.IsMatch(instance.ChannelSession, @"-\d+$");
            }

            if (instance.BinFolder == null && instance.ExePath != null)
            {
                instance.BinFolder = Path.GetDirectoryName(instance.ExePath);
            }

            // The channel version is preferred over the exe version. An instance is marked
            // supported only when the parsed version's first part is 2026, and unparsable text
            // leaves it unsupported.
            var version = TeklaVersionBinding.Parse(instance.ChannelVersion ?? instance.ExeVersion);
            instance.Supported = version != null && version.Length > 0 && version[0] == 2026;
        }

        private static List<int> BoundBy(TeklaInstance instance, IReadOnlyDictionary<int, int?> servers)
        {
            int pid;

            // An instance without a pid has no servers bound to it and gets an empty list.
            if (instance.Pid is int value)
            {
                pid = value;
            }
            else
            {
                return new List<int>();
            }

            // For example, servers {5: 100, 7: null, 9: 100} and pid 100 give [5, 9]. Servers
            // bound to nothing are never listed.
            return servers
                .Where(s => s.Value == pid)
                .Select(s => s.Key)
                .OrderBy(p => p)
                .ToList();
        }

        /// <summary>
        /// The model folder out of a "Tekla Structures ... - {path}" title: the whole tail after the
        /// first " - " when it is an existing directory, else the longest existing part of it cut at
        /// a " - ", else the tail when it looks like a path, else null.
        /// </summary>
        public static string ModelPathFromTitle(string title, Func<string, bool> dirExists)

        {
            bool confirmed;

            return ModelPathFromTitle(title, dirExists, out confirmed);
        }

        /// <summary>
        /// Example trace for "Tekla Structures - D:\Models\Bridge - Copy - Drawing *". The tail
        /// becomes "D:\Models\Bridge - Copy - Drawing". If that folder is missing,
        /// "D:\Models\Bridge - Copy" and then "D:\Models\Bridge" are tried. If none exists, the
        /// whole tail is returned unconfirmed because it starts with a drive.
        /// </summary>
        public static string ModelPathFromTitle(string title, Func<string, bool> dirExists, out bool confirmed)
        {
            confirmed = false;

            if (string.IsNullOrWhiteSpace(title) || !title.StartsWith("Tekla Structures", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The search starts after the prefix, so the product name cannot supply the separator.
            // A " - " inside the path itself is handled by the cuts below.
            var dash = title.IndexOf(" - ", "Tekla Structures".Length, StringComparison.Ordinal);

            if (dash < 0)
            {
                return null;
            }

            var ending = Clean(title.Substring(dash + 3));

            if (ending.Length == 0)
            {
                return null;
            }

            if (Safe(dirExists, ending))
            {
                confirmed = true;
                return ending;
            }

            // Cuts are tried from the last " - " backwards, so the longest existing prefix wins. A
            // " - " at position 0 is never tried, because it would leave an empty path.
            for (var start = ending.LastIndexOf(" - ", StringComparison.Ordinal); start > 0; start = start == 0 ? -2 : ending.LastIndexOf(" - ", start - 1, StringComparison.Ordinal))
            {
                var tail = Clean(ending.Substring(0, start));

                if (tail.Length > 0 && Safe(dirExists, tail))
                {
                    confirmed = true;
                    return tail;
                }
            }

            if (!LooksLikePath(ending))
            {
                return null;
            }

            return ending;
        }

        /// <summary>The text trimmed of whitespace, trailing '*' markers and trailing slashes.</summary>
        private static string Clean(string text)
        {
            // For example, " C:\M\ * * " loses its whitespace, then each '*' with the spaces
            // before it, then the slash, giving "C:\M".
            var trimmed = text.Trim();

            while (trimmed.EndsWith("*", StringComparison.Ordinal))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
            }

            return trimmed.TrimEnd('\\', '/');
        }

        // A drive-rooted or UNC path.
        private static bool LooksLikePath(string text)
        {
            // "C:\x" and "\\server\share" match, while "C:x", "/x" and a bare name do not.
            return Regex.IsMatch(text, @"^([A-Za-z]:\\|\\\\)");
        }

        private static bool Safe(Func<string, bool> check, string path)
        {
            try
            {
                // The delegate may touch the file system, so any exception it throws counts as the
                // path not existing.
                return check(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The model's name without asking Tekla Structures anything: the first .db1 file name in
        /// the folder, xslib aside, else the folder's own name.
        /// </summary>
        public static string GuessModelName(string modelFolder, Func<string, IEnumerable<string>> db1Files)
        {
            try
            {
                // The query runs inside the try, so an exception thrown while the files are listed
                // also falls back to the folder name. For example, "b.db1", "A.db1" and
                // "xslib.db1" give "A", because names are sorted ignoring case.
                var names = db1Files(modelFolder)
                    .Select(f => Path.GetFileNameWithoutExtension(f))
                    .Where(n => !string.IsNullOrEmpty(n) && !n.Equals("xslib", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (names.Count > 0)
                {
                    return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
                }
            }
            catch (Exception)
            {
                // A model folder that cannot be listed does not make the instance unreadable.
            }

            // For example, "C:\Models\Bridge\" gives "Bridge", and a folder text without slashes
            // is returned whole.
            var trimmed = modelFolder.TrimEnd('\\', '/');
            var slash = trimmed.LastIndexOfAny(new[] { '\\', '/' });

            return slash < 0 ? trimmed : trimmed.Substring(slash + 1);
        }

        /// <summary>
        /// A name without its '.db1' suffix or surrounding whitespace.
        /// </summary>
        public static string NormalizeModelName(string name)
        {
            var trimmed = (name ?? string.Empty).Trim();

            // For example, "  Bridge.DB1 " gives "Bridge", and null gives an empty string.
            return trimmed.EndsWith(".db1", StringComparison.OrdinalIgnoreCase) ? trimmed.Substring(0, trimmed.Length - 4).TrimEnd() : trimmed;
        }

        public static string NormalizePath(string path)
        {
            // Surrounding whitespace and double quotes are removed first, so a quoted path copied
            // from a shell compares equal to the bare one.
            var trimmed = (path ?? string.Empty).Trim().Trim('"');

            try
            {
                if (trimmed.Length > 0 && LooksLikePath(trimmed))
                {
                    // Only text that looks like a path is expanded, so a bare name is not turned
                    // into a folder under the current directory.
                    trimmed = Path.GetFullPath(trimmed);
                }
            }
            catch (Exception)
            {
                // An invalid path is compared as it is.
            }

            return trimmed.TrimEnd('\\', '/');
        }

        /// <summary>Both paths given and the same folder, ignoring case.</summary>
        public static bool SamePath(string a, string b)
        {
            // Two blank values are not the same path. Normalising first lets a trailing slash,
            // quotes or ".." segments differ without breaking the match.
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && String.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The host's pid and creation time, read from the channel's "$P" section.
        /// </summary>
        public static (int Pid, DateTime? StartUtc)? ReadHost(string channelName)
        {
            var host = ReadHostDetailed(channelName);
            // Drops the failure reason and the dump, keeping the pid and creation time only when a
            // host pid was read.
            return host.Pid is { } pid ? (pid, host.StartUtc) : ((int, DateTime?)?)null;
        }

        public static HostRead ReadHostDetailed(string channelName, bool dump = false)
        {
            {
                (int Pid, DateTime? StartUtc)? hooked;

                if (TestHost(channelName, out hooked))
                {
                    // A hooked channel never touches a real section. A hooked pid of zero or less
                    // yields the same no-pid reason as a real section, marked as coming from the
                    // test hook.
                    return hooked is { } h ? new HostRead(h.Pid, h.StartUtc, null, null) : new HostRead(null, null, "no host pid in \"$P\" (this Tekla's Trimble.Remoting does not write one) (test hook)", null);
                }
            }

            var mapping = IntPtr.Zero;
            var view = IntPtr.Zero;
            string shape = null;

            try
            {
                // The section name is the channel name with "$P" appended. A null handle means no
                // such section could be opened, and the last Win32 error is reported.
                mapping = OpenFileMapping(FileMapRead, false, channelName + "$P");

                if (mapping == IntPtr.Zero)
                {
                    return new HostRead(null, null, "no \"$P\" section to open (Win32 error " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")", null);
                }

                view = MapViewOfFile(mapping, FileMapRead, 0, 0, UIntPtr.Zero);

                if (view == IntPtr.Zero)
                {
                    return new HostRead(null, null, "\"$P\" could not be mapped for reading (Win32 error " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")", null);
                }

                // Zero means the size is unknown, and the length checks below are then skipped.
                // Sizes from 1 to 63 bytes are too short to hold the fields read next.
                var length = ViewSize(view);

                if (length > 0 && length < 64)
                {
                    return new HostRead(null, null, "\"$P\" is " + length.ToString(CultureInfo.InvariantCulture) + " bytes, shorter than the 64-byte header", dump ? Hex(view, (int)length) : null);
                }

                // Layout read here: the magic at byte 0, the header version at 8, the header's
                // total size at 12, and the offset of status block A at 40. The dump also shows a
                // second offset at 44.
                long magic = Marshal.ReadInt64(view, 0);
                int version = Marshal.ReadInt32(view, 8);
                int total = Marshal.ReadInt32(view, 12);
                int status_a = Marshal.ReadInt32(view, 40);

                if (dump)
                {
                    // The dump shows at most 128 bytes, and all 128 when the view size is unknown.
                    var shown = (int)Math.Min(length > 0 ? length : 128, 128);

                    shape = "magic 0x" + magic.ToString("X16", CultureInfo.InvariantCulture)
                        + ", version " + version.ToString(CultureInfo.InvariantCulture)
                        + ", total " + total.ToString(CultureInfo.InvariantCulture)
                        + ", statusA@" + status_a.ToString(CultureInfo.InvariantCulture)
                        + ", statusB@" + Marshal.ReadInt32(view, 44).ToString(CultureInfo.InvariantCulture)
                        + ", view " + length.ToString(CultureInfo.InvariantCulture)
                        + " bytes; first " + shown.ToString(CultureInfo.InvariantCulture) + ": " + Hex(view, shown);
                }

                if (magic != PipeMagic)
                {
                    return new HostRead(null, null, "\"$P\" does not start with Trimble.Remoting's header (magic 0x" + magic.ToString("X16", CultureInfo.InvariantCulture) + ")", shape);
                }

                if (version < 1)
                {
                    return new HostRead(null, null, "\"$P\" header version " + version.ToString(CultureInfo.InvariantCulture), shape);
                }

                // The status block is 16 bytes and must start at offset 56 or later and end within
                // both the header total and the known view size. For example, offset 56 with total
                // 128 passes, while offset 120 with total 128 ends at 136 and is rejected.
                if (status_a < 56 || status_a + 16 > total || (length > 0 && status_a + 16 > length))
                {
                    return new HostRead(null, null, "\"$P\" status block at " + status_a.ToString(CultureInfo.InvariantCulture) + " lies outside the " + total.ToString(CultureInfo.InvariantCulture) + "-byte header", shape);
                }

                if (dump)
                {
                    shape = shape + "; status block A: " + Hex(view + status_a, 16);
                }

                // Within the status block, the host pid sits at byte 4 and its creation time, as
                // ticks, at byte 8.
                var pid = Marshal.ReadInt32(view, status_a + 4);
                var created = Marshal.ReadInt64(view, status_a + 8);

                if (pid <= 0)
                {
                    return new HostRead(null, null, "no host pid in \"$P\" (this Tekla's Trimble.Remoting does not write one)", shape);
                }

                // The creation time is kept only when its ticks lie strictly inside DateTime's
                // range, and it is taken as UTC. Zero or out-of-range values give a pid with no
                // time.
                return new HostRead(pid, created > DateTime.MinValue.Ticks && created < DateTime.MaxValue.Ticks ? new DateTime(created, DateTimeKind.Utc) : (DateTime?)null, null, shape);
            }
            catch (Exception e)
            {
                return new HostRead(null, null, "reading \"$P\" failed: " + e.GetType().Name + ": " + e.Message, shape);
            }
            finally
            {
                // Runs on every return, including the early ones. The view is unmapped before the
                // mapping handle is closed.
                if (view != IntPtr.Zero)
                {
                    UnmapViewOfFile(view);
                }

                if (mapping != IntPtr.Zero)
                {
                    CloseHandle(mapping);
                }
            }
        }

        /// <summary>
        /// The size of the mapped view, through VirtualQuery; 0 when it cannot be read.
        /// </summary>
        private static long ViewSize(IntPtr view)
        {
            try
            {
                MemoryBasicInformation information;
                // VirtualQuery returns zero when it fails, which gives a size of 0. Otherwise the
                // region size is used, and it can be larger than the header itself.
                return (long)(VirtualQuery(view, out information, (UIntPtr)(ulong)Marshal.SizeOf<MemoryBasicInformation>()) == UIntPtr.Zero ? 0UL : information.RegionSize.ToUInt64());
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static string Hex(IntPtr start, int length)
        {
            var result = new StringBuilder(length * 3);

            for (var i = 0; i < length; i++)
            {
                // Bytes are written as two hex digits separated by spaces, with " | " before every
                // sixteenth byte. For example, 18 bytes give 16 values, then " | ", then two more.
                result.Append(i == 0 ? string.Empty : i % 16 == 0 ? " | " : " ").Append(Marshal.ReadByte(start, i).ToString("X2", CultureInfo.InvariantCulture));
            }

            return result.ToString();
        }

        /// <summary>
        /// The file version of Trimble.Remoting.dll in a bin folder, cached per folder.
        /// </summary>
        public static string RemotingVersion(string binFolder)
        {
            if (string.IsNullOrEmpty(binFolder))
            {
                return null;
            }

            // The whole lookup runs under the lock, so concurrent callers for one folder wait for
            // a single file read. Folder keys ignore case.
            lock (RemotingVersions)
            {
                string cached;

                if (RemotingVersions.TryGetValue(binFolder, out cached))
                {
                    return cached;
                }

                string version = null;

                try
                {
                    var path = Path.Combine(binFolder, "Trimble.Remoting.dll");
                    version = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
                }
                catch (Exception)
                {
                    // An unreadable version is cached as unknown.
                }

                // A null version is cached too, so a folder without the DLL is checked only once
                // per process lifetime.
                RemotingVersions[binFolder] = version;
                return version;
            }
        }

        public static List<ProcessFacts> ReadProcesses()
        {
            var processes = new List<ProcessFacts>();

            foreach (var running in TeklaVersionBinding.ReadRunningTekla())
            {
                DateTime? started = null;

                try
                {
                    using (var process = Process.GetProcessById(running.Pid))
                    {
                        // Process.StartTime is local time, so it is converted to UTC to compare
                        // with the channels' UTC creation times. A failed read leaves the start
                        // unknown.
                        started = process.StartTime.ToUniversalTime();
                    }
                }
                catch (Exception)
                {
                    // Process.StartTime raises for a process that has just exited.
                }

                processes.Add(new ProcessFacts(
                    running.Pid, started, running.SessionId, running.SameSession, running.Version, running.Path));
            }

            return processes;
        }

        /// <summary>
        /// Still the process whose creation time we recorded: a pid can be reused between one call
        /// and the next.
        /// </summary>
        public static bool IsAlive(int pid, DateTime? startUtc)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    // With no recorded start time, any running process with that pid counts as
                    // alive. A missing process makes GetProcessById throw, which returns false.
                    return startUtc == null || Math.Abs((process.StartTime.ToUniversalTime() - startUtc.Value).TotalSeconds) < 2;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Dictionary<int, string> WindowTitles()
        {
            var titles = new Dictionary<int, string>();

            try
            {
                // The callback returns true in every case, so enumeration always continues past
                // skipped or failing windows.
                EnumWindows(delegate(IntPtr window, IntPtr _)
                {
                    try
                    {
                        if (!IsWindowVisible(window))
                        {
                            return true;
                        }

                        var length = GetWindowTextLength(window);

                        // Hidden windows, windows with empty titles and titles over 4096
                        // characters are skipped before any text is read.
                        if (length <= 0 || length > 4096)
                        {
                            return true;
                        }

                        // The extra character leaves room for the terminating null that
                        // GetWindowText writes.
                        var buffer = new StringBuilder(length + 1);
                        GetWindowText(window, buffer, buffer.Capacity);

                        var text = buffer.ToString();

                        if (!text.StartsWith("Tekla Structures", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        uint processId;
                        GetWindowThreadProcessId(window, out processId);

                        // A process can own more than one eligible window; the longer title is
                        // kept, as the one that carries the model.
                        var pid = (int)processId;
                        string existing;

                        if (!titles.TryGetValue(pid, out existing) || text.Length > existing.Length)
                        {
                            titles[pid] = text;
                        }
                    }
                    catch (Exception)
                    {
                        // A window that closed mid callback is skipped.
                    }

                    return true;
                }, IntPtr.Zero);
            }
            catch (Exception)
            {
                // Without titles the instances are listed without models.
            }

            return titles;
        }

        private static bool SafeDirectoryExists(string path)
        {
            try
            {
                return Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Passed to Build as its db1Files delegate. Returns an empty list for a missing or
        /// unreadable folder instead of throwing.
        /// </summary>
        private static IEnumerable<string> Db1Files(string folder)
        {
            try
            {
                return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.db1") : Array.Empty<string>();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>The servers that exist and the Tekla Structures each one is bound to.</summary>
        private static Dictionary<int, int?> ReadBoundServers(string folder)
        {
            try
            {
                // The map goes from each server's key to the Tekla pid it is bound to, or null
                // when it is bound to none. BoundBy selects from it by pid.
                return ServerInstances.ReadStatuses(folder).ToDictionary(s => s.Key, s => s.Value.BoundTeklaPid);
            }
            catch (Exception)
            {
                // A failure here must not abort the instance list.
                return new Dictionary<int, int?>();
            }
        }

        private sealed class TestHostEntry
        {
            public int Pid { get; set; }
            public DateTime? StartUtc { get; set; }
        }

        private static bool TestHost(string channelName, out (int Pid, DateTime? StartUtc)? host)
        {
            host = null;

            try
            {
                var hook = TestHookActive ? EnvVars.Get(TestHostsVariable) : null;

                if (hook == null || hook.Trim().Length == 0)
                {
                    return false;
                }

                var text = hook.Trim();

                // A leading "@" means the rest is a file path whose content holds the JSON.
                if (text.StartsWith("@", StringComparison.Ordinal))
                {
                    text = File.ReadAllText(text.Substring(1));
                }

                // Entries keyed by channel name; a pid of 0 or less stands for a host that wrote none.
                var entries = JsonSerializer.Deserialize<Dictionary<string, TestHostEntry>>(text, Json);

                TestHostEntry entry;

                // A channel absent from the map returns false, and the real "$P" read runs. A
                // listed channel returns true even when it has no pid.
                if (entries != null && entries.TryGetValue(channelName, out entry) && entry != null)
                {
                    host = entry.Pid > 0 ? (entry.Pid, entry.StartUtc?.ToUniversalTime()) : (((int, DateTime?)?)null);

                    return true;
                }
            }
            catch (Exception)
            {
                // A hook that cannot be read counts as no hook.
            }

            return false;
        }

        /// <summary>
        /// The instances for tests, as JSON or as "@" followed by a file holding it.
        /// </summary>
        private static List<TeklaInstance> ReadTestHook(string hook)
        {
            var text = hook.StartsWith("@", StringComparison.Ordinal) ? File.ReadAllText(hook.Substring(1)) : hook;

            // JSON "null" gives an empty list. Other parse or file errors propagate to Read, which
            // reports them as a failed snapshot.
            return JsonSerializer.Deserialize<List<TeklaInstance>>(text, Json) ?? new List<TeklaInstance>();
        }

        /// <summary>
        /// Property names are camelCase when written and matched ignoring case when read. Nulls are
        /// left out on write, and non-ASCII text is written unescaped.
        /// </summary>
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Shared by all callers and always accessed under its own lock in RemotingVersion.
        /// </summary>
        private static readonly Dictionary<string, string> RemotingVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenFileMapping(uint desiredAccess, bool inheritHandle, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr mapping, uint desiredAccess, uint offsetHigh, uint offsetLow, UIntPtr bytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr address);

        /// <summary>
        /// Sequential layout whose fields follow the Win32 memory information record. The
        /// pointer-sized fields give the right size in both 32-bit and 64-bit processes, and
        /// ViewSize reads only RegionSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryBasicInformation
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public UIntPtr RegionSize;

            public uint State;
            public uint Protect;
            public uint Type;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr VirtualQuery(IntPtr address, out MemoryBasicInformation buffer, UIntPtr length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr window);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Joint lists searched while the model is not changing.
    ///
    /// <para>
    /// <c>connections.apply</c> that is asked many questions about one member set spends those questions
    /// searching the frames again and checking each crossing again: thirty questions means thirty searches of
    /// the same lines. A few entries are therefore kept: the <see cref="ConnectionResult"/> the search returned,
    /// the joint lists it was grouped into, and what each joint turned out to be when it was measured.
    /// </para>
    /// <para>
    /// Anything that could change what a search would return ends the entry: a change committed in Tekla (by
    /// hand or by another program, seen by <see cref="TeklaMcpServer.ModelChangeWatcher"/>), a connection this
    /// server built since (<see cref="StructureGraphCache.OwnWrites"/>, which every process normally commits
    /// through), or ten minutes having passed with no watcher to say otherwise. An apply that changes the
    /// model refreshes the entry instead, exactly as its own graph invalidation does, so the connections a
    /// step has just built are not searched again.
    /// </para>
    /// <para>
    /// A joint that is already where it should be is not built again either – unless the caller asks for
    /// <c>includeAlreadyConnected</c>. The check itself is not free: it copies the geometry of both members
    /// through the Tekla API on the STA thread. What a joint is is therefore worked out once – the frames the
    /// search used, the connection already joining the two members, and where they lie – and kept, so it can be
    /// trusted for as long as nothing has changed.
    /// </para>
    /// <para>
    /// The same search also remembers which of its joints this server has already built and which it failed
    /// on, and how long a joint took to build, so a later call can pick up where an earlier one stopped.
    /// </para>
    /// </summary>
    internal static class ApplySearchCache
    {
        /// <summary>
        /// How long a search is kept when no model change watcher can tell this server about the model. A
        /// change committed in Tekla (by hand or by another program) ends the entry sooner when the watcher
        /// is working; without it nothing can be told of and the entry only lives this long.
        /// </summary>
        public static readonly TimeSpan NoWatcherLifetime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Entries are few because each one holds a whole search payload and its per-joint checks.
        /// </summary>
        public const int MaxEntries = 4;

        /// <summary>Settings key for how long a search is kept (<c>0</c> turns it off).</summary>
        public const string Setting = "connections.applySearchCacheMinutes";

        /// <summary>What the tool's answer can say about why a search was not kept.</summary>
        public static readonly string EvictedReason =
            "it was found stale by an earlier call, or dropped to make room for other joint lists (at most "
            + MaxEntries.ToString(CultureInfo.InvariantCulture) + " are kept)";

        /// <summary>What the tool's answer can say about why an earlier call's searches were not used.</summary>
        public const string ResearchedReason =
            "the joint list was searched again after those joints were built: a dry run or another call in between";

        /// <summary>What the tool's answer can say about why an earlier call's searches were not used.</summary>
        public const string ReopenedReason =
            "the model was opened again or Tekla Structures reconnected since (object ids may have changed)";

        /// <summary>Searches searched again to find the joints they turned out to be, rather than searched again once.</summary>
        public const int DefaultRecheck = 25;

        // One record per model and joint list, whatever else was in the request that built it: a later call may
        // add geometry checks, or go on to build the joints the first one stopped at, and is the same search.
        private static readonly object Sync = new object();
        private static readonly List<Entry> Entries = new List<Entry>();

        // The joints an earlier build of a search built, kept apart from the entry: it outlives an entry that
        // was dropped for room or found stale, so the answer can still say what that build had done. Bounded
        // separately (MaxRuns).
        private sealed class RunRecord
        {
            public RunRecord(DateTime lastBuildUtc, bool watcherActive) =>
                (LastBuildUtc, WatcherActive) = (lastBuildUtc, watcherActive);

            /// <summary>
            /// Ordinal comparison matches the JointKey format, which is built from invariant
            /// digits.
            /// </summary>
            public HashSet<string> Built { get; } = new HashSet<string>(StringComparer.Ordinal);
            public DateTime LastBuildUtc { get; set; }
            public bool WatcherActive { get; set; }
        }

        /// <summary>
        /// Runs is guarded by the same Sync lock as Entries. Every access here happens inside that
        /// lock.
        /// </summary>
        private static readonly Dictionary<string, RunRecord> Runs = new Dictionary<string, RunRecord>(StringComparer.Ordinal);

        /// <summary>Injected for the tests.</summary>
        internal static Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        internal static Func<long> OwnWrites { get; set; } = () => StructureGraphCache.OwnWrites;

        internal static Func<long> HandChanges { get; set; } = () => ModelChangeWatcher.StructureChanges;

        internal static Func<bool> WatcherActive { get; set; } = () => ModelChangeWatcher.Active;

        internal static Func<long> ModelOpens { get; set; } = () => ModelChangeWatcher.ModelOpens;

        internal static Func<int> Minutes { get; set; } = () => Config.JointLimits.ApplySearchCacheMinutes;

        /// <summary>
        /// What a joint is: its measured geometry, whether the connections joining its members were read and
        /// which one joins them (or its absence), and where the members lie (<see cref="Target"/>). Target is
        /// a decision the caller must still check against the live model. Opaque so the connector does not
        /// depend on this service.
        /// </summary>
        internal sealed record JointCheck(string Geometry, bool LinksRead, string JoinedBy, object Target);

        /// <summary>
        /// What the check owes a joint, given what the cache already holds for it and what the call asked for:
        /// the reason it is skipped (or <c>null</c>), whether its connections must be read, and whether its
        /// frames must be measured.
        /// </summary>
        internal readonly record struct CheckStep(string Skip, bool ReadLinks, bool MeasureFrames);

        /// <summary>
        /// A Stamp is taken before a search so that changes landing during the search count as
        /// after it.
        /// </summary>
        public readonly record struct Stamp(DateTime Utc, long OwnWrites, long HandChanges, bool WatcherActive, long Opens);

        public sealed class Entry
        {
            internal Entry(string key, object payload, Stamp searched, bool storedInChangingCall, double searchSeconds)
            {
                Key = key;
                Payload = payload;
                SearchedUtc = searched.Utc;
                SearchSeconds = searchSeconds;
                HandChangesAt = searched.HandChanges;
                WatcherActiveAtSearch = searched.WatcherActive;
                OpensAt = searched.Opens;
                OwnWritesAt = searched.OwnWrites;
                ChangingCall = storedInChangingCall;
                LastUsedUtc = searched.Utc;
            }

            public string Key { get; }
            public object Payload { get; }
            public DateTime SearchedUtc { get; }
            public double SearchSeconds { get; }
            public long HandChangesAt { get; }
            public bool WatcherActiveAtSearch { get; }

            /// <summary>The model's open-count at the search: a reopen makes every cached fact unreliable on its own.</summary>
            public long OpensAt { get; }

            /// <summary>The connections this server had written when the search was last continued.</summary>
            public long OwnWritesAt { get; internal set; }

            /// <summary>Whether the search's own call changes the model (its build refreshes the entry rather than ending it).</summary>
            public bool ChangingCall { get; internal set; }
            public DateTime LastUsedUtc { get; internal set; }

            /// <summary>What the joints were found to be, keyed by joint (<see cref="JointKey"/>).</summary>
            internal Dictionary<string, JointCheck> Checks { get; } = new Dictionary<string, JointCheck>(StringComparer.Ordinal);

            /// <summary>How long builds took when this server built joints, learned so the next call starts with an estimate and checks fewer joints first.</summary>
            public double? SecondsPerJoint { get; internal set; }

            /// <summary>
            /// A dry run's measurement describes its own connection choice, which a real apply may change:
            /// a real measurement replaces it, but a dry run never lets a stale measurement stand in for a
            /// real one.
            /// </summary>
            public bool SecondsFromDryRun { get; internal set; }

            /// <summary>Joints of the search this server has already given a joint, by <see cref="JointKey"/>.</summary>
            public HashSet<string> Built { get; } = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>Joints of the search this server failed to build, by <see cref="JointKey"/>.</summary>
            public HashSet<string> Failed { get; } = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// The search's links, opaque so the tool does not depend on this service; cleared together with
            /// the measured targets (<see cref="ForgetMeasured"/>).
            /// </summary>
            public object Links { get; internal set; }
        }

        /// <summary>What the check still has to do for a joint, given what the cache holds for it.</summary>
        internal static CheckStep PlanCheck(JointCheck check, bool dryRun, bool includeAlreadyConnected)
        {
            // Cached geometry settles the joint whatever the call asked for, so neither links nor
            // frames are read again.
            if (check?.Geometry != null)
            {
                return new CheckStep("geometry", false, false);
            }
            // Only a joint whose links were actually read can be skipped as connected. A null
            // JoinedBy counts as "not connected" only after LinksRead is true.
            if (!includeAlreadyConnected && check != null && check.LinksRead && check.JoinedBy != null)
            {
                return new CheckStep("alreadyConnected", false, false);
            }
            // A joint with no cached outcome still owes two things. Its links are read unless the
            // caller includes connected joints anyway, and a dry run skips reading links that were
            // already read. Its frames are measured on every real apply, but a dry run measures
            // only when no Target is cached, since the caller still checks Target against the live
            // model.
            return new CheckStep(
                null,
                !includeAlreadyConnected && (!dryRun || !(check != null && check.LinksRead)),
                !dryRun || check?.Target == null);
        }

        /// <summary>The check the entry holds for a joint, or <c>null</c>.</summary>
        internal static JointCheck CheckOf(Entry entry, string jointKey)
        {
            if (entry == null)
            {
                return null;
            }
            lock (Sync)
            {
                return entry.Checks.TryGetValue(jointKey, out JointCheck check) ? check : null;
            }
        }

        /// <summary>Records what a joint was found to be, keeping what an earlier check found and this one did not.</summary>
        internal static void NoteCheck(Entry entry, string jointKey, JointCheck check)
        {
            if (entry == null)
            {
                return;
            }
            lock (Sync)
            {
                if (entry.Checks.TryGetValue(jointKey, out JointCheck known))
                {
                    // This merges a partial check into what is already known. JoinedBy is taken
                    // from the new check only if it read links, because a geometry-only check
                    // leaves JoinedBy null without meaning "not connected".
                    check = new JointCheck(
                        check.Geometry ?? known.Geometry,
                        check.LinksRead || known.LinksRead,
                        check.LinksRead ? check.JoinedBy : known.JoinedBy,
                        check.Target ?? known.Target);
                }
                // Writing under Sync keeps Checks consistent with concurrent TryGet and
                // ForgetMeasured calls on the same entry.
                entry.Checks[jointKey] = check;
            }
        }

        /// <summary>How many joints of the entry have been measured or had their connections read.</summary>
        internal static int ChecksKnown(Entry entry)
        {
            if (entry == null)
            {
                return 0;
            }
            lock (Sync)
            {
                return entry.Checks.Values.Count(c => c.Geometry != null || c.LinksRead);
            }
        }

        /// <summary>Forgets where the entry's joints lie, and its links.</summary>
        internal static void ForgetMeasured(Entry entry)
        {
            lock (Sync)
            {
                // Keys are copied with ToList first, because assigning into the dictionary while
                // enumerating its live key collection would throw.
                foreach (string jointKey in entry.Checks.Keys.ToList())
                {
                    if (entry.Checks[jointKey].Target != null)
                    {
                        // Only Target is cleared. Geometry and link results stay, so later calls
                        // still skip what they settled.
                        entry.Checks[jointKey] = entry.Checks[jointKey] with { Target = null };
                    }
                }
                entry.Links = null;
            }
        }

        /// <summary>
        /// The setting is read on every call, so turning it off takes effect without clearing.
        /// </summary>
        public static bool Enabled => Minutes() > 0;

        /// <summary>The cache's current generation. Take it <i>before</i> a search: a change that lands while the search runs must not look applied to the search.</summary>
        public static Stamp Take() => new Stamp(Clock(), OwnWrites(), HandChanges(), WatcherActive(), ModelOpens());

        /// <summary>
        /// How long a search is trusted for, given the configured limit and whether a watcher could be
        /// trusted to tell of changes. Without a watcher a change committed in Tekla could not be seen, so
        /// the entry cannot be kept past <see cref="NoWatcherLifetime"/>.
        /// </summary>
        public static TimeSpan Lifetime(int minutes, bool watcherActive)
        {
            // Zero or negative minutes mean caching is off, so nothing is trusted for any time.
            if (minutes <= 0)
            {
                return TimeSpan.Zero;
            }
            TimeSpan configured = TimeSpan.FromMinutes(minutes);
            // Without a watcher the configured limit is capped, never raised. For example, 30
            // configured minutes become 10, while 5 configured minutes stay 5.
            return watcherActive ? configured : (configured <= NoWatcherLifetime ? configured : NoWatcherLifetime);
        }

        /// <summary>
        /// Why an entry cannot be reused, or <c>null</c> when it can. The entry's own call and the current
        /// call may each have written once since the search without ending it.
        /// </summary>
        public static string WhyStale(Entry entry, Stamp now, bool currentCallChangesModel, int minutes)
            => WhyStale(entry.SearchedUtc, entry.HandChangesAt, entry.WatcherActiveAtSearch, entry.OwnWritesAt,
                entry.ChangingCall, entry.OpensAt, now, currentCallChangesModel, minutes);

        public static string? WhyStale(
            DateTime searchedUtc, long handChangesAt, bool watcherActiveAtSearch, long ownWritesAt,
            bool changingCall, long opensAt, Stamp now, bool currentCallChangesModel, int minutes)
        {
            if (minutes <= 0)
            {
                return "keeping joint lists is off (" + Setting + " = 0)";
            }

            // A reopen is not a change the structure cache can hear of: the joints and connections the entry
            // names have other identities in the reopened model (Tekla's ids belong to one open).
            if (now.Opens != opensAt)
            {
                return ReopenedReason;
            }

            // A change committed by hand or by another program ends the entry.
            if (now.HandChanges != handChangesAt)
            {
                return "a change was committed in Tekla since the last search (by hand or by another program)";
            }

            // A search a call was allowed to change is not thrown away by the changes that call then made
            // (its build refreshes the entry).
            long expectedOwnWrites = ownWritesAt + (changingCall ? 1 : 0) + (currentCallChangesModel ? 1 : 0);
            // Only two own-write counts pass: the count at the search, or that count plus one for
            // each changing call. With ownWritesAt = 5, changingCall true and
            // currentCallChangesModel true, 5 and 7 pass and anything else ends the entry. With
            // changingCall true and a read-only current call, 5 and 6 pass.
            if (now.OwnWrites != ownWritesAt && now.OwnWrites != expectedOwnWrites)
            {
                return "another tool call that can change the model ran since the last search";
            }

            // The longer configured lifetime applies only if a watcher was active both at the
            // search and now. A gap in watching at either end limits the entry to
            // NoWatcherLifetime.
            TimeSpan lifetime = Lifetime(minutes, watcherActiveAtSearch && now.WatcherActive);
            TimeSpan age = now.Utc - searchedUtc;
            // A negative age means the clock went back since the search. It is treated as stale
            // rather than fresh, so a clock change can never stretch an entry's life.
            return age >= TimeSpan.Zero && age < lifetime
                ? null
                : string.Format(CultureInfo.InvariantCulture, "the last search is older than {0:0} min", lifetime.TotalMinutes)
                  + (watcherActiveAtSearch && now.WatcherActive ? string.Empty : " (the model change watcher is off)");
        }

        public static Entry? TryGet(string key, bool currentCallChangesModel, out string miss)
            => TryGet(key, currentCallChangesModel, out miss, out _);

        /// <param name="staleBuilt">How many joints the refused search had already built, when a stale search is being refused.</param>
        /// <returns>The kept search of <paramref name="key"/>, or <c>null</c> with <paramref name="miss"/> saying why it cannot be used.</returns>
        public static Entry? TryGet(string key, bool currentCallChangesModel, out string miss, out int staleBuilt)
        {
            miss = null;
            staleBuilt = 0;
            Stamp now = Take();
            int minutes = Minutes();
            lock (Sync)
            {
                // RunOf runs before the entry lookup so that an expired build record is removed
                // even when the entry is missing.
                RunRecord? run = RunOf(key, now, minutes);
                Entry? entry = Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.Ordinal));
                if (entry == null)
                {
                    // An entry that is gone while its build record still holds built joints was dropped for
                    // room or found stale: the answer names that. A record without built joints has nothing
                    // to name.
                    if (run != null && run.Built.Count > 0)
                    {
                        miss = EvictedReason;
                        staleBuilt = run.Built.Count;
                    }
                    return null;
                }
                miss = WhyStale(entry, now, currentCallChangesModel, minutes);
                if (miss != null)
                {
                    // Every joint built from the refused search: those of its build record and those only
                    // the entry knows of.
                    staleBuilt = run == null
                        ? entry.Built.Count
                        : run.Built.Count + entry.Built.Count(k => !run.Built.Contains(k));
                    // Removing the entry means the caller's fresh search is stored under the same
                    // key without a stale duplicate.
                    Entries.Remove(entry);    // a stale search gets no second life
                    return null;
                }
                // The joints the build record holds that the entry does not.
                staleBuilt = run == null ? 0 : run.Built.Count(k => !entry.Built.Contains(k));
                // Reuse moves the write baseline to now, so the next staleness check allows writes
                // relative to this call rather than the original search.
                entry.OwnWritesAt = now.OwnWrites;
                entry.ChangingCall = currentCallChangesModel;
                // LastUsedUtc drives eviction in Store, so a reused entry is kept over ones that
                // have not been touched.
                entry.LastUsedUtc = now.Utc;
                return entry;
            }
        }

        // The build record of a key while it is younger than the lifetime; an expired one is removed.
        private static RunRecord? RunOf(string key, Stamp now, int minutes)
        {
            if (!Runs.TryGetValue(key, out RunRecord? run))
            {
                return null;
            }
            TimeSpan age = now.Utc - run.LastBuildUtc;
            // The build record follows the same lifetime rules as an entry, measured from its last
            // build rather than from a search.
            if (minutes <= 0 || age < TimeSpan.Zero
                || age >= Lifetime(minutes, run.WatcherActive && now.WatcherActive))
            {
                // An expired record is removed as it is found, so Runs never serves a count past
                // its lifetime.
                Runs.Remove(key);    // a search gets no second life
                return null;
            }
            return run;
        }

        /// <summary>How many joints this server has built from the known search of a call, so the tool can say whether reusing its rows skipped work.</summary>
        public static int RunBuilt(string key)
        {
            Stamp now = Take();
            int minutes = Minutes();
            lock (Sync)
            {
                return RunOf(key, now, minutes)?.Built.Count ?? 0;
            }
        }

        /// <summary>
        /// Keeps a fresh search. <paramref name="payload"/> is opaque so the tool does not leak its connector
        /// types into this service: it receives the same object back from <see cref="TryGet"/>.
        /// <paramref name="searchSeconds"/> is what the search cost this call.
        /// </summary>
        public static Entry? Store(string key, Stamp searched, bool currentCallChangesModel, object payload, double searchSeconds)
        {
            if (Minutes() <= 0)
            {
                return null;
            }

            var entry = new Entry(key, payload, searched, currentCallChangesModel, searchSeconds);
            lock (Sync)
            {
                // One entry per key: storing a key again replaces the earlier search instead of
                // keeping both.
                Entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.Ordinal));
                Entries.Add(entry);
                // The least recently used entries are evicted until MaxEntries remain. A
                // just-stored entry has LastUsedUtc equal to its search time, so it can itself be
                // evicted if the other entries are newer.
                while (Entries.Count > MaxEntries)
                {
                    Entries.Remove(Entries.OrderBy(e => e.LastUsedUtc).First());
                }
            }
            return entry;
        }

        /// <summary>
        /// Remembers a search's build: the joints it built and failed on, and
        /// <paramref name="secondsPerJoint"/> for the next call's estimate. A dry run builds nothing, so only
        /// its measurement is kept.
        /// </summary>
        public static void NoteRun(Entry entry, IEnumerable<string> built, IEnumerable<string> failed,
            double? secondsPerJoint, bool dryRun)
        {
            // A dry run runs no build, so only a real build's rows count as built.
            var builtNow = dryRun ? new List<string>() : new List<string>(built);
            // A stamp is taken only when a build is recorded.
            Stamp now = builtNow.Count > 0 ? Take() : default;
            // With nothing built, minutes stay 0 and no stamp is taken. The build-record branch
            // below is then never entered.
            int minutes = builtNow.Count > 0 ? Minutes() : 0;
            lock (Sync)
            {
                if (!dryRun)
                {
                    // The write count is read after the build, so the writes this call just made
                    // become the new baseline instead of ending the entry.
                    entry.OwnWritesAt = OwnWrites();
                    entry.ChangingCall = true;
                    entry.Built.UnionWith(builtNow);
                    entry.Failed.UnionWith(failed);
                    // Built wins over Failed. A joint that failed once and was built later leaves
                    // the failed set.
                    entry.Failed.ExceptWith(entry.Built);    // a joint a later call built is not failing anymore
                    if (builtNow.Count > 0 && minutes > 0)
                    {
                        // The joints a build built are also kept apart from the entry, so they are still
                        // known when the entry has been dropped.
                        RunRecord? run = RunOf(entry.Key, now, minutes);
                        if (run == null)
                        {
                            // A new record takes the watcher state at this build, and later builds
                            // overwrite it so the lifetime follows the latest build.
                            Runs[entry.Key] = run = new RunRecord(now.Utc, now.WatcherActive);
                        }
                        run.Built.UnionWith(builtNow);
                        run.LastBuildUtc = now.Utc;
                        run.WatcherActive = now.WatcherActive;
                        // When build records exceed MaxRuns, the record with the oldest build is
                        // dropped first.
                        while (Runs.Count > MaxRuns)
                        {
                            Runs.Remove(Runs.OrderBy(r => r.Value.LastBuildUtc).First().Key);
                        }
                    }
                }
                // Zero, negative or missing rates are ignored, so a useless measurement never
                // replaces a usable one.
                if (secondsPerJoint is > 0)
                {
                    // A measurement is only valid for what ran: a dry run (which changes nothing) may fill in
                    // a missing estimate, but may not replace one, and never stands in for an actual build.
                    if (!dryRun || (!entry.SecondsPerJoint.HasValue || entry.SecondsFromDryRun))
                    {
                        entry.SecondsPerJoint = secondsPerJoint.Value;
                        entry.SecondsFromDryRun = dryRun;
                    }
                }
            }
        }

        // How many build records are kept: beyond this the one with the oldest build is dropped.
        public const int MaxRuns = 32;

        /// <summary>Which of its joints a search has already built or failed on, and the measured build rate.</summary>
        public static (HashSet<string> Built, HashSet<string> Failed, double? SecondsPerJoint) Done(Entry entry)
        {
            lock (Sync)
            {
                // Copies are returned so callers can read them outside the lock without racing
                // NoteRun's changes.
                return (new HashSet<string>(entry.Built, StringComparer.Ordinal),
                    new HashSet<string>(entry.Failed, StringComparer.Ordinal), entry.SecondsPerJoint);
            }
        }

        public static void Drop(string key)
        {
            lock (Sync)
            {
                Entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.Ordinal));
            }
        }

        public static void Clear()
        {
            lock (Sync)
            {
                Entries.Clear();
                Runs.Clear();
            }
        }

        public static int Count
        {
            get { lock (Sync) return Entries.Count; }
        }

        /// <summary>The key of one joint: the primary and secondary member ids and the end.</summary>
        public static string JointKey(int primaryId, int secondaryId, string end)
            => primaryId.ToString(CultureInfo.InvariantCulture) + "/" + secondaryId.ToString(CultureInfo.InvariantCulture) + "/" + (end ?? string.Empty);

        /// <summary>
        /// The key of one search's work records: a model, an entry name, and a caller-shaped part list –
        /// everything the answer depends on other than the joints (<see cref="JointKey"/>). The entry name is
        /// trimmed and upper-cased, so names that differ only in case share a key.
        /// </summary>
        public static string KeyOf(string model, string entryName, IEnumerable<string> parts)
        {
            var text = new StringBuilder();
            foreach (string part in parts)
            {
                // Unit separator instead of a printable separator character: a collision would serve one
                // search's work for another's.
                text.Append(part ?? "∅").Append('\u001F');
            }
            // Model and entry name stay readable in the key, while the part list is hashed to a
            // fixed 32 hex characters. A null entry name gives the same key as an empty one.
            return model + "|" + (entryName ?? string.Empty).Trim().ToUpperInvariant() + "|" + Hash(text.ToString());
        }

        /// <summary>
        /// The key part of a member selection as a caller gave it: explicit guids, trimmed, lower-cased and
        /// sorted, or – with none given – the ids of the model's current selection, sorted.
        /// </summary>
        public static string MembersPart(IEnumerable<string>? given, IEnumerable<int>? selectedIds)
            => given != null
                ? "guids:" + string.Join(",", given.Select(g => (g ?? string.Empty).Trim().ToLowerInvariant()).OrderBy(g => g, StringComparer.Ordinal))
                : "selection:" + (selectedIds == null ? string.Empty : string.Join(",", selectedIds.OrderBy(i => i).Select(i => i.ToString(CultureInfo.InvariantCulture))));

        /// <summary>Bounded text → a fixed-length hex digest (SHA-256 truncated to 32 hex chars).</summary>
        private static string Hash(string text)
        {
            using SHA256 sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            var result = new StringBuilder(MaxRuns);
            // The first 16 of the 32 digest bytes, at two hex characters each, give 32 characters.
            for (int i = 0; i < 16; i++)
            {
                result.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }

        /// <summary>
        /// How many more joints a reused search is searched again to find what they are, given how long builds
        /// have taken and this call's budget (whole seconds): 1.5 budgets' worth of joints plus two, at least
        /// three and at most 50000. Without a known rate, <see cref="DefaultRecheck"/>.
        /// </summary>
        public static int RecheckCount(double? secondsPerJoint, int budgetSeconds)
        {
            // A missing or non-positive rate must not divide the allowance away.
            if (secondsPerJoint is null or <= 0)
            {
                return DefaultRecheck;
            }
            // A budget below one second counts as one. For example, a 20 s budget at 2 s per joint
            // gives ceil(1.5·20/2) + 2 = 17, and 0.001 s per joint would give 30002.
            double raw = Math.Ceiling(1.5 * Math.Max(1, budgetSeconds) / secondsPerJoint.Value) + 2;
            // The result is clamped to 3…50000, so a slow rate still rechecks three joints and a
            // tiny rate cannot ask for an unbounded number.
            return (int)Math.Max(3, Math.Min(50000, raw));
        }

        /// <summary>How many joints a call searches again to find what they are.</summary>
        /// <param name="reused">The cache held a search of the call's frames and joints.</param>
        /// <param name="dryRun">The call builds nothing, so the budget and the measured build rate do not apply.</param>
        /// <param name="buildSecondsPerJoint">The build's measured rate (the rate joint.build charges this budget by).</param>
        /// <param name="budgetSeconds">This call's budget.</param>
        public static int RecheckLimit(bool reused, bool dryRun, double buildSecondsPerJoint, int budgetSeconds, int cap)
            => !reused
                ? int.MaxValue
                : dryRun
                    ? cap
                    : Math.Min(cap, RecheckCount(buildSecondsPerJoint, budgetSeconds));
    }
}

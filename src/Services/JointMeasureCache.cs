using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TeklaMcpServer.Services;

/// <summary>
/// Resuming, time-boxed member measurement, shared by <c>find_joints</c> and
/// <c>apply_joints</c>. The measurements each call makes are kept under a key of (model,
/// selection); a later call with the same selection picks up where the last one stopped, so the
/// work makes progress call by call. A kept measurement ends when <see cref="ApplySearchCache.WhyStale"/>
/// finds it stale or when the cache is discarded (<see cref="ForgetAll"/>).
/// </summary>
internal static class JointMeasureCache
{
    /// <summary>The kept measurements: a cache, not a log, so only the most recent searches stay.</summary>
    public const int MaxEntries = 2;

    /// <summary>Whether measurements are kept; follows <see cref="ApplySearchCache.Enabled"/>.</summary>
    public static bool Enabled => ApplySearchCache.Enabled;

    /// <summary>
    /// Guards Entries only; an entry's own counters are not under this lock.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly List<Entry> Entries = [];

    /// <summary>The key of <paramref name="model"/> + the hash of <paramref name="membersPart"/>.</summary>
    public static string KeyOf(string model, string? membersPart)
    {
        // The key keeps only the first 16 bytes of the SHA-256, as 32 hex characters; a null
        // members part hashes the same as an empty one.
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(membersPart ?? string.Empty));
        var hex = new StringBuilder(32);
        for (int i = 0; i < 16; i++) hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
        // The model name comes first, so the same selection in another model never resumes this
        // entry.
        return model + "|measure|" + hex;
    }

    /// <summary>
    /// The kept measurement of <paramref name="key"/> if <see cref="ApplySearchCache.WhyStale"/>
    /// finds it fresh (<paramref name="resumed"/> is then <c>true</c>); a kept one that is no longer
    /// fresh is forgotten with the reason in <paramref name="miss"/>. Otherwise a new entry started
    /// now, kept only when there is a key, <paramref name="currentCallChangesModel"/> is known and
    /// the configured lifetime is above zero.
    /// </summary>
    public static Entry Open(string key, bool? currentCallChangesModel, out bool resumed, out string? miss)
    {
        resumed = false;
        miss = null;
        ApplySearchCache.Stamp now = ApplySearchCache.Take();

        // Without a key, without knowing whether this call changes the model, or with a lifetime
        // of zero, the entry is built but never added, so nothing is shared or evicted.
        if (key is null || currentCallChangesModel is null || ApplySearchCache.Minutes() <= 0)
            return new Entry(key ?? string.Empty, now, currentCallChangesModel == true, kept: false);

        int lifetime = ApplySearchCache.Minutes();
        lock (Sync)
        {
            // Keys are compared ordinally, which matches the hex text built by KeyOf exactly.
            var kept = Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.Ordinal));
            if (kept is not null)
            {
                // Staleness is judged against the stamps taken when the search started, plus the
                // own-writes count of the last call that kept it.
                miss = ApplySearchCache.WhyStale(kept.StartedUtc, kept.HandChangesAt, kept.WatcherActiveAtStart,
                    kept.OwnWritesAt, kept.ChangingCall, kept.OpensAt, now, currentCallChangesModel.Value, lifetime);
                if (miss is null)
                {
                    // Moving the own-writes mark to now lets this call's own writes count as
                    // known, so the next call does not treat them as outside changes.
                    kept.OwnWritesAt = now.OwnWrites;          //THIS call's mutations survive too
                    kept.ChangingCall = currentCallChangesModel.Value;
                    kept.LastUsedUtc = now.Utc;
                    resumed = true;
                    return kept;
                }

                // A stale entry is dropped before its replacement is added, so one key never has
                // two entries.
                Entries.Remove(kept);
            }

            var fresh = new Entry(key, now, currentCallChangesModel.Value, kept: true);
            Entries.Add(fresh);
            // With MaxEntries at 2, adding a third search evicts the one with the oldest
            // LastUsedUtc, which may be an entry another call is still holding.
            while (Entries.Count > MaxEntries)                 //the least recently used goes first
                Entries.Remove(Entries.OrderBy(e => e.LastUsedUtc).First());
            return fresh;
        }
    }

    /// <summary>Forgets every kept measurement.</summary>
    public static void ForgetAll()
    {
        lock (Sync) Entries.Clear();
    }

    /// <summary>How many kept measurements there are.</summary>
    public static int Count
    {
        get { lock (Sync) return Entries.Count; }
    }

    /// <summary>
    /// One call of a time-boxed measure loop: measures members one by one until the entry is
    /// complete or, once at least one member was measured, <paramref name="elapsedSeconds"/> has
    /// passed <paramref name="budgetSeconds"/>. <paramref name="measureAt"/> records the member at
    /// an index; <paramref name="progress"/> hears of every tenth member and of the last one.
    /// </summary>
    public static MeasureStep Measure(
        Entry entry,
        Action<int> measureAt,
        Func<double> elapsedSeconds,
        double budgetSeconds,
        Action<int, int>? progress = null)
    {
        double start = elapsedSeconds();
        int measuredNow = 0;
        try
        {
            // A Total of -1 means the count is not known yet, so nothing is measured and the step
            // reports Total 0.
            while (entry.Total >= 0 && entry.Examined < entry.Total)
            {
                // The budget is checked only after one member is measured, so every call moves
                // forward by at least one member even when the budget is already spent.
                if (measuredNow > 0 && elapsedSeconds() > budgetSeconds)
                    break;
                measureAt(entry.Examined);
                // Examined advances only after measureAt returns, so a member that throws is
                // retried by the next call.
                entry.Examined++;
                measuredNow++;
                // Progress fires on every tenth member of this call and on the last member, which
                // keeps reports sparse on large sets.
                if (progress is not null && (measuredNow % 10 == 0 || entry.Examined == entry.Total))
                    progress(entry.Examined, entry.Total);
            }
        }
        finally
        {
            //kept even when a measurement throws: the work done is real and must not be repeated either
            if (measuredNow > 0)
            {
                // Seconds and Calls grow only when something was measured, so an empty call does
                // not lower the average pace.
                entry.Seconds += Math.Max(0, elapsedSeconds() - start);
                entry.Calls += 1;
            }
        }

        return new MeasureStep(entry.Examined, Math.Max(0, entry.Total), measuredNow,
            Math.Max(0, elapsedSeconds() - start), entry.Complete);
    }

    /// <summary>
    /// How many more calls of this pace are about (<c>null</c> when there is no pace yet - a call
    /// that measured nothing or took no time - and 0 with nothing left).
    /// </summary>
    public static int? CallsLeft(int left, int thisCall, double seconds, double budgetSeconds)
    {
        if (left <= 0)
            return 0;
        if (thisCall <= 0 || seconds <= 0)
            return null;
        // Members per call is this call's rate times the budget, at least 1. For example, 200
        // members in 4 s with a 10 s budget gives 500 per call, so 1,200 left is 3 calls.
        double perCall = Math.Max(1, Math.Floor(thisCall / seconds * Math.Max(1, budgetSeconds)));
        // Capped at int.MaxValue so a very slow pace cannot overflow the cast.
        return (int)Math.Min(int.MaxValue, Math.Ceiling(left / perCall));
    }

    /// <summary>
    /// The answer text of a call that did not measure everything, naming the progress, what the
    /// next call does, the expiry of the kept measurements and, when given, how many joints were
    /// found among the members measured so far.
    /// </summary>
    public static string MeasuringText(
        MeasureStep step,
        double budgetSeconds,
        int? jointsSoFar,
        bool forApply,
        bool dryRun,
        bool watcherActive,
        int minutes)
    {
        // The estimate uses only this call's pace, not the entry's accumulated Seconds.
        int? callsLeft = CallsLeft(Math.Max(0, step.Total - step.Examined), step.ThisCall, step.Seconds, budgetSeconds);
        string pace = step.Seconds > 0 && step.ThisCall > 0
            ? string.Format(CultureInfo.InvariantCulture, " at this call's pace ({0:0} members a second; it varies with the members, so it may take fewer)", step.ThisCall / step.Seconds)
            : string.Empty;
        //the first call of a set also reads the members before it measures anything
        string reading = step.ReadSeconds >= 1
            ? string.Format(CultureInfo.InvariantCulture, ", after {0:0} s reading the {1} members (the first call of a set only)", step.ReadSeconds, step.Total)
            : string.Empty;
        // Without a watcher the stated lifetime is capped at NoWatcherLifetime, because outside
        // changes cannot be seen then.
        string text = string.Format(CultureInfo.InvariantCulture,
            "MEASURING: {0} of {1} members measured so far ({2} in this call, {3:0} s{9}). The measurements are kept ({4}; while nothing is committed in Tekla and no other tool changes the model, at most {5} min): call again with the same arguments to continue measuring, {6} of up to {7:0} s ({8}).",
            step.Examined, step.Total, step.ThisCall, step.Seconds,
            "connections.applySearchCacheMinutes",
            watcherActive ? minutes : Math.Min(minutes, (int)ApplySearchCache.NoWatcherLifetime.TotalMinutes),
            callsLeft is int n ? "about " + n.ToString(CultureInfo.InvariantCulture) + " more call(s)" + (n > 1 ? pace : string.Empty) : "more calls",
            budgetSeconds,
            forApply ? "the apply's own time budget, at most connections.findMeasureSeconds" : "connections.findMeasureSeconds",
            reading);
        if (forApply)
            text += string.Format(CultureInfo.InvariantCulture,
                " Then a call finds the joints and {0} them in time-boxed batches (the joint list is kept for the calls after it). Nothing was {1} in this call.",
                dryRun ? "checks" : "builds", dryRun ? "checked" : "built");
        else
            text += " The joints are listed once every member is measured; from then on every page (offset, limit, countsOnly) is a slice of ONE fixed list, so the totals do not change from page to page.";
        if (jointsSoFar is int so)
            text += string.Format(CultureInfo.InvariantCulture, " So far {0} joint(s) among the members measured (not the total).", so);
        return text;
    }

    /// <summary>
    /// The report of a time-boxed <b>read</b> that is not a measurement yet: <paramref name="resolved"/>
    /// of the <paramref name="total"/> guids are resolved so far, and what the next call does.
    /// </summary>
    public static string CollectingText(
        int resolved, int total, int thisCall, double seconds, double budgetSeconds,
        bool forApply, bool dryRun, bool watcherActive, int minutes)
    {
        int? callsLeft = CallsLeft(Math.Max(0, total - resolved), thisCall, seconds, budgetSeconds);
        string text = string.Format(CultureInfo.InvariantCulture,
            "MEASURING: reading the members: {0} of {1} guids resolved so far ({2} in this call, {3:0} s). What was read is kept ({4}; while nothing is committed in Tekla and no other tool changes the model, at most {5} min): call again with the same arguments to continue, {6} of up to {7:0} s for the reading, then the members are measured the same way (MEASURING: N of M members).",
            resolved, total, thisCall, seconds,
            "connections.applySearchCacheMinutes",
            watcherActive ? minutes : Math.Min(minutes, (int)ApplySearchCache.NoWatcherLifetime.TotalMinutes),
            callsLeft is int n ? "about " + n.ToString(CultureInfo.InvariantCulture) + " more call(s)" : "more calls",
            budgetSeconds);
        return text + (forApply ? string.Format(CultureInfo.InvariantCulture, " Nothing was {0} in this call.", dryRun ? "checked" : "built") : " The joints are listed once every member is measured.");
    }

    /// <summary>
    /// Members are measured in the caller's filtered order, except that the page about to be
    /// reported is read first - trimming the reported page must not leave it waiting behind the
    /// rest.
    /// </summary>
    public static List<int> ReadOrder(int total, int first, int count)
    {
        // The result is a permutation of 0..total-1: the page first, then the rest in order. A
        // negative total gives an empty list.
        var order = new List<int>(Math.Max(0, total));
        int start = Math.Max(0, Math.Min(total, first));
        // The page is clamped into range; for example, total 10, first 8 and count 5 give 8,9 then
        // 0..7.
        int end = Math.Max(start, Math.Min(total, start + Math.Max(0, count)));
        for (int i = start; i < end; i++) order.Add(i);
        for (int i = 0; i < total; i++)
            if (i < start || i >= end) order.Add(i);
        return order;
    }

    /// <summary>
    /// One kept search: what was measured so far, how much time and how many calls it took, and
    /// the stamps <see cref="ApplySearchCache.WhyStale"/> checks before it is resumed.
    /// </summary>
    public sealed class Entry
    {
        /// <summary>
        /// A per-entry lock, separate from the cache lock, for callers that work on one entry over
        /// a longer time.
        /// </summary>
        public object Lock { get; } = new();

        internal Entry(string key, ApplySearchCache.Stamp started, bool changingCall, bool kept)
        {
            Key = key;
            Kept = kept;
            StartedUtc = started.Utc;
            HandChangesAt = started.HandChanges;
            WatcherActiveAtStart = started.WatcherActive;
            OpensAt = started.Opens;
            OwnWritesAt = started.OwnWrites;
            ChangingCall = changingCall;
            LastUsedUtc = started.Utc;
        }

        public string Key { get; }

        /// <summary><c>true</c> when this entry is held in the cache, so a later call can resume it.</summary>
        public bool Kept { get; }
        public DateTime StartedUtc { get; }
        /// <summary>
        /// The watcher's change count (<see cref="ApplySearchCache.Stamp.HandChanges"/>) when this
        /// search started measuring.
        /// </summary>
        public long HandChangesAt { get; }
        public bool WatcherActiveAtStart { get; }
        /// <summary>The watcher's <see cref="ApplySearchCache.Stamp.Opens"/> when this search started measuring.</summary>
        public long OpensAt { get; }
        /// <summary>The watcher's <see cref="ApplySearchCache.Stamp.OwnWrites"/> at the last call that kept this entry.</summary>
        public long OwnWritesAt { get; internal set; }
        /// <summary>Whether the most recent call that kept this entry changes the model.</summary>
        public bool ChangingCall { get; internal set; }
        public DateTime LastUsedUtc { get; internal set; }

        /// <summary>Tool-specific results kept with the measured members.</summary>
        public object? State { get; set; }

        /// <summary>-1 until the number of members to measure is known.</summary>
        public int Total { get; set; } = -1;
        /// <summary>
        /// Measure always calls measureAt with Examined, so a resume is correct only when the
        /// caller's member order is the same on every call.
        /// </summary>
        public int Examined { get; set; }               //members measured so far, the first Examined of them in the caller's filtered order
        /// <summary>Work seconds accumulated over every call of this entry's measurement.</summary>
        public double Seconds { get; set; }
        /// <summary>Calls the accumulated work was made of.</summary>
        public int Calls { get; set; }

        /// <summary>Every member is measured.</summary>
        public bool Complete => Total >= 0 && Examined >= Total;
    }

    /// <summary>One call's worth of a time-boxed measurement.</summary>
    public readonly record struct MeasureStep(int Examined, int Total, int ThisCall, double Seconds, bool Complete, double ReadSeconds = 0);
}

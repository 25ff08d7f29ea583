/*
 * Keeps a small in-memory cache of job state so a later tool call with the same key can continue a
 * job instead of starting over. Each entry keeps a Stamp of the time and of the write,
 * hand-change, watcher and model-open counters. On lookup, WhyStale compares a fresh Stamp against
 * the entry and drops it with a reason if anything moved. Store replaces any entry with the same
 * key and evicts the least recently used beyond MaxEntries. The Func properties supply the clock
 * and counters and can be replaced, and every list access goes through one lock.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TeklaMcpServer.Structure;
namespace TeklaMcpServer.Services;
 internal static class ResumableRuns
 {
     public const string MinutesVariable = "TEKLA_MCP_RESUME_MINUTES";
     public const int DefaultMinutes = 30;
     public const int HardMaxMinutes = 240;
     public static readonly TimeSpan NoWatcherLifetime = TimeSpan.FromMinutes(10);
     public const int MaxEntries = 8;
     internal static Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
     internal static Func<long> OwnWrites { get; set; } = () => Structure.StructureGraphCache.OwnWrites;
     internal static Func<long> HandChanges { get; set; } = () => ModelChangeWatcher.StructureChanges;
     internal static Func<bool> WatcherActive { get; set; } = () => ModelChangeWatcher.Active;
     internal static Func<long> ModelOpens { get; set; } = () => ModelChangeWatcher.ModelOpens;
     internal static Func<int> Minutes { get; set; } = () => ReadMinutes(EnvVars.Get(MinutesVariable));
     /// <summary>
     /// Parsed with the invariant culture and clamped to 0..HardMaxMinutes: "45" gives 45, "500"
     /// gives 240, "-3" gives 0, and null or "abc" gives DefaultMinutes.
     /// </summary>
     internal static int ReadMinutes(string? text)
         => int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
             ? Math.Max(0, Math.Min(HardMaxMinutes, minutes))
             : DefaultMinutes;
     /// <summary>
     /// Zero minutes turns the feature off: Store keeps nothing and WhyStale rejects every entry.
     /// </summary>
     public static bool Enabled => Minutes() > 0;
     public readonly record struct Stamp(DateTime Utc, long OwnWrites, long HandChanges, bool WatcherActive, long Opens);
     public static Stamp Take() => new(Clock(), OwnWrites(), HandChanges(), WatcherActive(), ModelOpens());

     /// <summary>
     /// Without an active watcher, hand edits may go uncounted, so the window is capped: 30 minutes
     /// becomes 10, while 5 stays 5.
     /// </summary>
     public static TimeSpan Lifetime(int minutes, bool watcherActive)
     {
         if (minutes <= 0) return TimeSpan.Zero;
         var configured = TimeSpan.FromMinutes(minutes);
         return !watcherActive && configured > NoWatcherLifetime ? NoWatcherLifetime : configured;
     }
     public static string? WhyStale(Entry entry, Stamp now, bool currentCallChangesModel, int minutes)
     {
         if (minutes <= 0) return "continuing is off (TEKLA_MCP_RESUME_MINUTES=0)";
         // Checks run in a fixed order so the first differing counter decides the reason reported.
         if (now.Opens != entry.OpensAt) return "the model was opened again or Tekla Structures reconnected since (object ids may have changed)";
         if (now.HandChanges != entry.HandChangesAt) return "a change was committed in Tekla since the last call (by hand or by another program)";
         // A job's own writes are allowed: one for the call that stored or last used the entry if
         // it changed the model, and one for the current call. Example: stored at 5 by a changing
         // call, current call also changing, so 5 and 7 pass: each changing call counts two
         // writes, so no job of its own ends at 6.
         var expectedOwnWrites = entry.OwnWritesAt + (entry.ChangingCall ? 1 : 0) + (currentCallChangesModel ? 1 : 0);
         if (now.OwnWrites != entry.OwnWritesAt && now.OwnWrites != expectedOwnWrites) return "another tool call that can change the model ran since the last call";
         // The full lifetime applies only if the watcher was active both when the job began and
         // now.
         var lifetime = Lifetime(minutes, entry.WatcherActiveAtStart && now.WatcherActive);
         var age = now.Utc - entry.BeganUtc;
         // A negative age, from a clock that moved backwards, is treated as stale too.
         if (age < TimeSpan.Zero || age >= lifetime)
             return string.Format(CultureInfo.InvariantCulture, "the job began more than {0:0} min ago", lifetime.TotalMinutes) + (entry.WatcherActiveAtStart && now.WatcherActive ? string.Empty : " (the model change watcher is off)");
         return null;
     }
     private static readonly object Sync = new();
     private static readonly List<Entry> Entries = new();
     public sealed class Entry
     {
         /// <summary>
         /// Starts at 1 for the storing call and grows by one on each successful TryGet.
         /// </summary>
         public int Calls { get; internal set; } = 1;
         internal Entry(string key, object state, Stamp began, bool changingCall)
         {
             Key = key;
             State = state;
             BeganUtc = began.Utc;
             HandChangesAt = began.HandChanges;
             WatcherActiveAtStart = began.WatcherActive;
             OpensAt = began.Opens;
             OwnWritesAt = began.OwnWrites;
             ChangingCall = changingCall;
             LastUsedUtc = began.Utc;
         }
         public string Key { get; }
         public object State { get; }
         public DateTime BeganUtc { get; }
         public long HandChangesAt { get; }
         public bool WatcherActiveAtStart { get; }
         public long OpensAt { get; }
         /// <summary>
         /// These three are re-based on each hit so the next check counts writes from the last use.
         /// BeganUtc is never updated, so the lifetime runs from the job's start.
         /// </summary>
         public long OwnWritesAt { get; internal set; }
         public bool ChangingCall { get; internal set; }
         public DateTime LastUsedUtc { get; internal set; }
     }

     public static Entry? TryGet(string key, bool currentCallChangesModel, out string? miss)
     {
         miss = null;
         // The stamp and minutes are read before taking the lock. A null return with a null miss
         // means no entry existed; a non-null miss gives the staleness reason.
         var now = Take();
         var minutes = Minutes();
         lock (Sync)
         {
             var entry = Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.Ordinal));
             if (entry is null) return null;
             miss = WhyStale(entry, now, currentCallChangesModel, minutes);
             // A stale entry is dropped at once, so a retry with the same key misses plainly.
             if (miss is not null) { Entries.Remove(entry); return null; }
             entry.OwnWritesAt = now.OwnWrites;
             entry.ChangingCall = currentCallChangesModel;
             entry.LastUsedUtc = now.Utc;
             entry.Calls++;
             return entry;
         }
     }
    public static Entry? Store(string key, Stamp began, bool currentCallChangesModel, object state)
    {
        // Returns null without storing when continuing is off.
        if (Minutes() <= 0) return null;
        var entry = new Entry(key, state, began, currentCallChangesModel);
        lock (Sync)
        {
            Entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.Ordinal));
            Entries.Add(entry);
            while (Entries.Count > MaxEntries) Entries.Remove(Entries.OrderBy(e => e.LastUsedUtc).First());
        }
        return entry;
    }
    public static void Remove(string key)
         {
             lock (Sync) { Entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.Ordinal)); }
         }

     public static void Clear() { lock (Sync) { Entries.Clear(); } }
    public static int Count { get { lock (Sync) return Entries.Count; } }
    /// <summary>
    /// Parts are joined with a unit separator so ("ab","c") and ("a","bc") give different keys. A
    /// null part becomes "∅". Tool and model stay readable in front of the hash.
    /// </summary>
    public static string KeyOf(string tool, string? model, IEnumerable<string> parts)
    {
        var builder = new StringBuilder();
        foreach (var part in parts) builder.Append(part ?? "∅").Append('\u001F');
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
        var short64 = new StringBuilder(32);
        // Only the first 16 bytes of the SHA-256 hash are kept, written as 32 lowercase hex
        // characters.
        for (var i = 0; i < 16; i++) short64.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
        return $"{tool}|{model}|{short64}";
    }
}

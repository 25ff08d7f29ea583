using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services;

/// <summary>
/// The hub's record of the ids it hands out in place of a child's raw ids: each hub id stands for the owner,
/// the action-call generation and the raw id it was issued for, until it is taken back or its owner is forgotten.
/// </summary>
/// <remarks>
/// A hub id is the JSON string literal of "hub-&lt;pid&gt;-&lt;n&gt;", so <see cref="IsHubId"/> recognizes it by
/// its quoted prefix. Every access to the record is taken under one lock.
/// </remarks>
public sealed class HubIdMap
{
    /// <summary>
    /// Counts up across every child, so two hub ids never share their trailing number; the first
    /// one issued ends in 1.
    /// </summary>
    private long _next;
    private readonly object _sync = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Records that <paramref name="rawId"/>, the id <paramref name="owner"/>'s client was given in action call
    /// <paramref name="generation"/>, now travels under a new hub id, and returns that id.
    /// </summary>
    public string Add(int childPid, object owner, int generation, string rawId)
    {
        lock (_sync)
        {
            // Serialized as a JSON string, so the id carries its quotes, which is the prefix
            // IsHubId looks for: pid 1234 and counter 7 give "hub-1234-7" with the quotes
            // included.
            var id = JsonSerializer.Serialize("hub-" + childPid.ToString(CultureInfo.InvariantCulture) + "-" + (++_next).ToString(CultureInfo.InvariantCulture));
            // A fresh counter value makes every key new, so this assignment never replaces an
            // earlier binding.
            _entries[id] = new Entry(owner, generation, rawId);
            return id;
        }
    }

    /// <summary>Whether <paramref name="rawId"/> is in the shape <see cref="Add"/> produces.</summary>
    public static bool IsHubId(string rawId) => rawId is not null && rawId.StartsWith("\"hub-", StringComparison.Ordinal);

    /// <summary>
    /// Finds the hub id recorded for exactly this <c>(owner, generation, rawId)</c> binding, returns it in
    /// <paramref name="hubId"/> and forgets it.
    /// </summary>
    public bool TryTakeFor(object owner, int generation, string rawId, out string hubId)
    {
        lock (_sync)
        {
            // The keys carry the child's pid, which the method is not asked for; the three values the
            // caller pins the binding to are, so the entries are scanned by value.
            foreach (var entry in _entries)
            {
                // Owners are matched by reference, not by equality, so an owner that merely equals
                // another still keeps its own entries apart.
                if (!ReferenceEquals(entry.Value.Owner, owner) || entry.Value.Generation != generation || entry.Value.RawId != rawId) continue;
                hubId = entry.Key;
                // Removing and then returning at once leaves the loop before the enumerator moves
                // on, so changing the dictionary while looping over it does not throw.
                _entries.Remove(entry.Key);
                return true;
            }
        }

        hubId = null;
        return false;
    }

    /// <summary>
    /// Takes the binding the hub id <paramref name="rawId"/> stands for, whatever owner and generation it was
    /// recorded against, and forgets it.
    /// </summary>
    public bool TryTake(string rawId, out Entry entry)
    {
        lock (_sync)
        {
            // A raw id that is not a hub id misses here and leaves the map unchanged; each hub id
            // can be taken once only.
            if (_entries.TryGetValue(rawId, out var found))
            {
                _entries.Remove(rawId);
                entry = found;
                return true;
            }
        }

        entry = null;
        return false;
    }

    public sealed record Entry(object Owner, int Generation, string RawId);

    /// <summary>Forgets every entry <paramref name="owner"/> introduced.</summary>
    public void Forget(object owner)
    {
        lock (_sync)
        {
            // The keys are copied to a list first, because removing entries while enumerating the
            // dictionary itself would throw.
            foreach (var key in _entries.Where(e => ReferenceEquals(e.Value.Owner, owner)).Select(e => e.Key).ToList()) _entries.Remove(key);
        }
    }

    /// <summary>Entries still outstanding.</summary>
    public int Count { get { lock (_sync) return _entries.Count; } }
}

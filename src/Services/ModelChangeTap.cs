using System;
using System.Collections.Generic;
using System.Threading;

namespace TeklaMcpServer.Services;

/// <summary>
/// Hands the changes Tekla reports for a commit to whoever asked for them (<see cref="ModelChangeEvents"/>
/// feeds it from every ModelObjectChanged event), for a script tool to name what a run has done
/// since its snapshot. Items carry the changed object's type name, the change's type name and, where it
/// can be read, the object's identifier. The waiting <see cref="Tap"/> is held through a volatile field,
/// so the bridge from the event handler is just a call to <see cref="Offer"/>.
/// </summary>
public static class ModelChangeTap
{
    /// <summary>
    /// How many per-event items one tap keeps; the remaining changes are counted
    /// (<see cref="Tap.Dropped"/>).
    /// </summary>
    public const int MaxItems = 20_000;

    /// <summary>
    /// A commit's change as one item: the changed object's type name, its event's type name (insert,
    /// modify, delete) and the object's identifier, or empty.
    /// </summary>
    /// <param name="Type">The changed object's type name.</param>
    /// <param name="Change">The event's type name.</param>
    /// <param name="Guid">The changed object's identifier, or empty.</param>
    public readonly record struct Item(string Type, string Change, string Guid);

    /// <summary>One watch's items, shared by the handler thread (<see cref="Offer"/>) and the consumer.</summary>
    /// <remarks>
    /// Created by <see cref="Begin"/>. Items past <see cref="MaxItems"/> are only counted, so the list
    /// stays bounded.
    /// </remarks>
    public sealed class Tap : IDisposable
    {
        /// <summary>
        /// Guards the list and its counters between Tekla's handler thread in Add and the consumer
        /// reading Items.
        /// </summary>
        private readonly object _sync = new();
        private readonly List<Item> _items = [];
        private readonly ManualResetEventSlim _arrived = new();

        /// <summary>The commits taken, empty ones included.</summary>
        public int Batches { get; private set; }

        /// <summary>Change events past <see cref="MaxItems"/> (not in <see cref="Items"/>).</summary>
        public int Dropped { get; private set; }

        /// <summary>A copy of the taken changes so far (safe against <see cref="Offer"/> running meanwhile).</summary>
        public List<Item> Items
        {
            get
            {
                lock (_sync)
                {
                    return [.. _items];
                }
            }
        }

        internal void Add(IReadOnlyList<Item> items)
        {
            lock (_sync)
            {
                // An empty batch still counts, and it still sets the arrival signal below.
                Batches++;
                foreach (var item in items)
                {
                    if (_items.Count < MaxItems)
                    {
                        _items.Add(item);
                    }
                    else
                    {
                        Dropped++;
                    }
                }
            }
            // The signal is set outside the lock, and it stays set once the first batch arrives,
            // so WaitForBatch returns at once from then on.
            _arrived.Set();
        }

        /// <summary>Blocks up to <paramref name="timeout"/> for the first batch.</summary>
        public bool WaitForBatch(TimeSpan timeout) => _arrived.Wait(timeout);

        /// <summary>Detaches this tap, so <see cref="Offer"/> stops reaching it.</summary>
        public void Dispose() => Interlocked.CompareExchange(ref _current, null, this);
    }

    /// <summary>
    /// Only one tap is current at a time: Begin replaces any earlier one, which then stops
    /// receiving changes.
    /// </summary>
    private static Tap? _current;

    /// <summary>Whether a watch is waiting: the handler thread checks this before it pays for any per-object reading.</summary>
    public static bool Active => Volatile.Read(ref _current) is not null;

    /// <summary>Registers the next watch's tap (so only changes from here on are reported).</summary>
    public static Tap Begin()
    {
        var tap = new Tap();
        // A later Begin replaces an earlier tap; Dispose on a replaced tap leaves the newer one in
        // place, because CompareExchange only clears this tap.
        Volatile.Write(ref _current, tap);
        return tap;
    }

    /// <summary>Hands a commit's changes to the waiting watch (a harmless no-op without one, and one that never throws into Tekla's thread).</summary>
    public static void Offer(IReadOnlyList<Item> items)
    {
        try
        {
            var tap = Volatile.Read(ref _current);
            tap?.Add(items);
        }
        catch (Exception)
        {
            // nothing may propagate into Tekla's event delivery over this
        }
    }
}

using System;
using System.Diagnostics;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Shared budget for item reads that scan a whole set of objects: a cap on the
    /// number of items plus a wall-clock deadline.
    ///
    /// Usage pattern: before touching the next item call TryTakeItem(); when it
    /// returns false stop enumerating, mark every remaining object unchecked, and
    /// surface DescribeExceeded() to the client so the answer reads partial,
    /// not final. The item budget bounds the number of calls; the wall-clock budget
    /// bounds a slow run across many calls.
    /// </summary>
    internal sealed class ItemTimeBudget
    {
        /// <summary>
        /// The clock starts at construction, so the time budget counts from when the budget was
        /// created and ResetItems never restarts it.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly int _maxItems;
        readonly TimeSpan _maxDuration;
        int _items;

        public ItemTimeBudget(int maxItems, TimeSpan maxDuration)
        {
            _maxItems = maxItems;
            _maxDuration = maxDuration;
        }

        /// <summary>
        /// Reaching exactly maxDuration already counts as timed out.
        /// </summary>
        public bool TimedOut => _clock.Elapsed >= _maxDuration;

        public bool ItemBudgetSpent
        {
            get
            {
                // Reading this property has a side effect: once the count reaches the cap, it sets
                // EverItemBudgetSpent. With maxItems 0, the very first check is already spent.
                if (_items < _maxItems) return false;
                EverItemBudgetSpent = true;
                return true;
            }
        }

        /// <summary>
        /// True once the item budget was found spent at any point - even when a later
        /// batch did not spend it again.
        /// </summary>
        public bool EverItemBudgetSpent { get; private set; }

        /// <summary>At least one of the two budgets ran out.</summary>
        public bool Exhausted => TimedOut || ItemBudgetSpent;

        /// <summary>
        /// Claims the next item call. False once either budget is spent; the item
        /// that would have been the budget-breaking one is not taken.
        /// </summary>
        public bool TryTakeItem()
        {
            // Time is checked first, so after a timeout the item count stops growing.
            if (TimedOut) return false;
            if (ItemBudgetSpent) return false;
            // With maxItems 3, three calls return true and the fourth returns false.
            _items++;
            return true;
        }

        /// <summary>
        /// Gives the item budget back (for per-batch probes) while the wall clock
        /// keeps running; an actual timeout is not undone.
        /// </summary>
        public void ResetItems() => _items = 0;

        /// <summary>
        /// Reason for a partial result, or null when nothing was cut short. whatItems
        /// names what the item cap counts, for example "objects".
        /// </summary>
        public string? DescribeExceeded(string whatItems)
        {
            // When both budgets ran out, the timeout is the one reported.
            if (TimedOut)
            {
                // Seconds are shown with no decimals, so a 90.6 s budget reads "91s".
                return $"the {_maxDuration.TotalSeconds:0}s time budget was reached";
            }

            // This uses the sticky flag, so a cap that was hit in an earlier batch is still
            // reported after ResetItems.
            return EverItemBudgetSpent
                ? $"the {_maxItems}-item budget ({whatItems}) was reached"
                : null;
        }
    }
}

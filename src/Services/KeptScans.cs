using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The server's memory of whole model scans, for the tools that page a long id list.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Without it every page call redid the whole scan. A scan is kept only outside a
    /// step deadline, when the current call's model effect is known and resumable runs
    /// are enabled.
    /// </para>
    /// <para>
    /// The key is the model (<c>TeklaModel.GetKey</c>) plus the tool and its filters,
    /// so the changed-parts list is never served to the parts list on the same model.
    /// The timestamp stamps are shared with <see cref="ResumableRuns"/> - one
    /// consistent-stamps rule, not a second divergent one.
    /// </para>
    /// </remarks>
    internal static class KeptScans
    {
        /// <summary>How many scans are kept.</summary>
        public const int MaxEntries = 6;

        /// <summary>
        /// One lock guards the list, and every read or write of Entries takes it.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly List<ResumableRuns.Entry> Entries =
            new List<ResumableRuns.Entry>();

        /// <summary>
        /// A scan's outcome: the matching ids in model order, how many objects the scan
        /// examined, and (when it did not run to the end) why it stopped.
        /// </summary>
        public sealed record Scan(
            IReadOnlyList<int> Ids,
            int Scanned,
            string? StopReason,
            DateTime ScannedUtc);

        /// <summary>The key for a scan, or <c>null</c> when keeping one does not fit this step.</summary>
        /// <param name="tool">The tool name - part of the key.</param>
        /// <param name="modelKey">From <c>TeklaModel.GetKey</c>; <c>null</c> when there is no model.</param>
        /// <param name="parts">Every filter that changes the result.</param>
        public static string? KeyFor(string tool, string? modelKey, IEnumerable<string> parts)
        {
            if (modelKey is null)
                return null;

            // No key inside a step deadline, so nothing is kept or served during one.
            if (StepDeadline.InStep)
                return null;

            // A scan is keyed only when the current call's model effect is known and resumable
            // runs are enabled.
            if (!ParallelCalls.CurrentCallChangesModel.HasValue || !ResumableRuns.Enabled)
                return null;

            return ResumableRuns.KeyOf(tool, modelKey, parts);
        }

        /// <summary>Keeps a completed scan under its key, replacing that key's earlier scan.</summary>
        public static void Keep(string? key, ResumableRuns.Stamp began, Scan scan)
        {
            if (key is null || !ResumableRuns.Enabled)
                return;

            var entry = new ResumableRuns.Entry(key, scan, began, changingCall: false);
            lock (Sync)
            {
                // At most one entry per key. The compare is ordinal, so keys that differ only in
                // case are separate entries.
                Entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.Ordinal));
                Entries.Add(entry);

                // Evicts the entry with the oldest LastUsedUtc until MaxEntries remain. Keeping a
                // seventh key drops the one used longest ago.
                while (Entries.Count > MaxEntries)
                    Entries.Remove(Entries.OrderBy(e => e.LastUsedUtc).First());
            }
        }

        /// <summary>
        /// Takes the scan kept under the key, or <c>null</c> when there is none to honour.
        /// When the only kept scan is not served, <paramref name="miss"/> says why.
        /// </summary>
        public static Scan? TryGet(string? key, out string? miss)
        {
            miss = null;
            if (key is null)
                return null;

            // The stamp is taken before the lock, from the same source ResumableRuns uses, so kept
            // entries and runs age by one rule.
            var now = ResumableRuns.Take();
            var window = ResumableRuns.Minutes();

            lock (Sync)
            {
                var entry = Entries.FirstOrDefault(
                    e => string.Equals(e.Key, key, StringComparison.Ordinal));
                if (entry is null)
                    return null;

                // A stale entry is removed, so the next call scans afresh, and miss tells the
                // caller why this one was not served.
                miss = ResumableRuns.WhyStale(entry, now, currentCallChangesModel: false, window);
                if (miss is not null)
                {
                    Entries.Remove(entry);
                    return null;
                }

                // Serving an entry refreshes LastUsedUtc, which keeps a scan in active paging out
                // of eviction.
                entry.LastUsedUtc = now.Utc;
                entry.Calls++;
                // Yields null if the entry's state is not a Scan.
                return entry.State as Scan;
            }
        }

        /// <summary>
        /// The line that goes on a client's output when it reads a page kept from an
        /// earlier scan - so the caller knows the result may be up to the keep window old.
        /// </summary>
        /// <param name="gone">
        /// How many objects of this page are no longer in the model.
        /// </param>
        public static string PageNote(Scan scan, int gone)
        {
            string note = string.Format(
                CultureInfo.InvariantCulture,
                "Page of the scan made at {0:HH:mm:ss} UTC ({1} matches); offset 0 scans the model again.",
                scan.ScannedUtc, scan.Ids.Count);

            // The gone count is added only when it is non-zero.
            return gone == 0
                ? note
                : note + string.Format(
                    CultureInfo.InvariantCulture,
                    " {0} object(s) of this page are no longer in the model.",
                    gone);
        }

        /// <summary>Drops every kept scan.</summary>
        public static void Clear()
        {
            lock (Sync)
                Entries.Clear();
        }

        /// <summary>How many scans are currently kept.</summary>
        public static int Count
        {
            get { lock (Sync) return Entries.Count; }
        }
    }
}

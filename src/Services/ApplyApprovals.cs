using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What a yes for one whole apply has agreed to, and what is still left of that
    /// agreement, so that the calls continuing the same apply build without asking
    /// again for as long as the model stays as it was when the yes was given.
    /// </summary>
    internal static class ApplyApprovals
    {
        /// <summary>How long a yes is kept for continuations.</summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromHours(2);
        /// <summary>At most this many approvals are kept at once.</summary>
        public const int MaxApprovals = 16;

        private static readonly object Sync = new object();
        /// <summary>
        /// Every access to this dictionary is under Sync, as calls can run at the same time.
        /// </summary>
        private static readonly Dictionary<string, Approval> Approvals =
            new Dictionary<string, Approval>(StringComparer.Ordinal);

        public sealed class Approval
        {
            internal Approval(string key, int approved, string unit,
                ApplySearchCache.Stamp at, bool changingCall)
            {
                Key = key;
                Approved = approved;
                Unit = unit;
                ApprovedUtc = at.Utc;
                HandChangesAt = at.HandChanges;
                OpensAt = at.Opens;
                WatcherActiveAt = at.WatcherActive;
                OwnWritesAt = at.OwnWrites;
                ChangingCall = changingCall;
            }

            /// <summary>The apply this whole covers.</summary>
            public string Key { get; }
            /// <summary>What was shown and meant, which the continuations build.</summary>
            public int Approved { get; }
            /// <summary>What the whole counts, in the words the answer puts next to its count.</summary>
            public string Unit { get; }
            public DateTime ApprovedUtc { get; }
            /// <summary>What is built so far in this whole apply.</summary>
            public int Built { get; internal set; }

            // The stamps compared when a continuation asks whether the answer
            // still means the model as it is.
            public long HandChangesAt { get; }
            public long OpensAt { get; }
            public bool WatcherActiveAt { get; }
            /// <summary>The server's own write count as of the last call under this yes.</summary>
            public long OwnWritesAt { get; internal set; }
            /// <summary>Whether the last call under this yes changed the model while it ran, so that its own write is not taken for another call's.</summary>
            public bool ChangingCall { get; internal set; }

            /// <summary>What is left to build without asking.</summary>
            public int Remaining => Math.Max(0, Approved - Built);
        }

        /// <summary>Records a yes for a whole apply under its key, dropping the oldest approvals when more than <see cref="MaxApprovals"/> are kept.</summary>
        /// <param name="currentCallChangesModel">Whether the call that gives the yes changes the model while it runs.</param>
        public static Approval Approve(string key, int total, string unit,
            bool currentCallChangesModel = true)
        {
            var at = ApplySearchCache.Take();
            // A negative total is stored as 0, so that approval covers no building at all.
            var approval = new Approval(key, Math.Max(0, total), unit, at, currentCallChangesModel);
            lock (Sync)
            {
                // A new yes for the same key replaces the old one, and its Built count starts
                // again at 0.
                Approvals[key] = approval;
                // When over the cap, the oldest yes by approval time is evicted first, whichever
                // key it belongs to.
                while (Approvals.Count > MaxApprovals)
                    Approvals.Remove(Approvals
                        .OrderBy(a => a.Value.ApprovedUtc).First().Key);
            }
            return approval;
        }

        /// <summary>
        /// The approval covering this call if the model is as the answer was
        /// given for, dropping the story when it is not: another write, a hand
        /// edit, the model reopened, or the yes grown too old.
        /// </summary>
        /// <param name="key">What makes two calls' meanings the same.</param>
        /// <param name="toBuild">How many members this call would build.</param>
        /// <param name="currentCallChangesModel">Whether the server itself changes the model while this call runs, which the call's own bumps say and the next call may rely on.</param>
        public static Approval Covering(string key, int toBuild,
            bool currentCallChangesModel, out string why)
        {
            why = null;
            var now = ApplySearchCache.Take();
            lock (Sync)
            {
                Approval approval;
                if (!Approvals.TryGetValue(key, out approval)) return null;
                why = WhyStale(approval, now, currentCallChangesModel);
                // A stale approval is removed, so a later call under the same key finds nothing
                // and has to ask again.
                if (why != null) { Approvals.Remove(key); return null; }
                // Going over the total refuses this call but keeps the approval, so a smaller call
                // can still fit inside it.
                if (approval.Built + toBuild > approval.Approved)
                {
                    why = string.Format(CultureInfo.InvariantCulture,
                        "this call would build {0} more {1} and {2} were built so far, more than the {3} your yes covered",
                        toBuild, approval.Unit, approval.Built, approval.Approved);
                    return null;
                }
                // This call's own writes stand for it from here on.
                approval.OwnWritesAt = now.OwnWrites;
                approval.ChangingCall = currentCallChangesModel;
                return approval;
            }
        }

        /// <summary>What would make this approval stop speaking for the present model, if anything.</summary>
        public static string WhyStale(Approval approval, ApplySearchCache.Stamp now,
            bool currentCallChangesModel)
        {
            if (now.Opens != approval.OpensAt)
                return "the model was opened again or Tekla Structures reconnected since (object ids may have changed)";
            if (now.HandChanges != approval.HandChangesAt)
                return "a change was committed in Tekla since your yes (by hand or by another program)";
            // The calls that advance the work move the counter themselves: one write
            // for the last call under this yes when it changed the model, and one for
            // this call when it does. Any other write is another call's.
            var immediate = approval.OwnWritesAt
                + (approval.ChangingCall ? 1 : 0)
                + (currentCallChangesModel ? 1 : 0);
            if (now.OwnWrites != approval.OwnWritesAt && now.OwnWrites != immediate)
                return "another tool call that can change the model ran since your yes";
            var watched = approval.WatcherActiveAt && now.WatcherActive;
            // The full lifetime applies only when the watcher was on both at the yes and now;
            // otherwise the shorter one does.
            var lifetime = watched ? Lifetime : ApplySearchCache.NoWatcherLifetime;
            var age = now.Utc - approval.ApprovedUtc;
            // A negative age means the clock moved back, and that is treated as stale too.
            if (age < TimeSpan.Zero || age >= lifetime)
                return string.Format(CultureInfo.InvariantCulture, "your yes is older than {0}",
                    watched ? "2 hours" : "10 minutes (the model change watcher is off)");
            return null;
        }

        /// <summary>The line a covered call reports: when the yes was given and how much of it is built.</summary>
        public static string CoveredText(Approval approval)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Covered by your yes at {0} ({1} {2} approved, {3} built so far).",
                approval.ApprovedUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
                approval.Approved, approval.Unit, approval.Built);
        }

        /// <summary>What the caller is told its yes covers.</summary>
        public static string GivenText(Approval approval)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Your yes covers {0} {1} of this apply: the calls that continue it with the same arguments build without asking again for up to 2 hours, unless the model changes in between (another write, a change in Tekla, the model reopened).",
                approval.Approved, approval.Unit);
        }

        /// <summary>The live approval under a key, if there is one.</summary>
        public static Approval Peek(string key)
        {
            lock (Sync)
            {
                Approval approval;
                return Approvals.TryGetValue(key, out approval) ? approval : null;
            }
        }

        public static void Clear()
        {
            lock (Sync) Approvals.Clear();
        }

        /// <summary>Adds what a covered call built to its approval, and takes the call's writes as its own.</summary>
        public static void NoteBuilt(Approval approval, int built)
        {
            // The stamp is taken before the lock, so writes that land in between still count as
            // this call's.
            var at = ApplySearchCache.Take();
            lock (Sync)
            {
                // A negative count is taken as 0, so Built never goes down.
                approval.Built += Math.Max(0, built);
                // The builds are the call's own writes, so the next call's check
                // counts from here.
                approval.OwnWritesAt = at.OwnWrites;
                approval.ChangingCall = true;
            }
        }
    }
}

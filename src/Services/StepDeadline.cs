using System;
using System.Globalization;
using System.Threading;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Limits a plan step by a wall-clock deadline held in the async context, and counts the items
    /// that deadline left unrun.
    /// </summary>
    internal static class StepDeadline
    {
        public const string NotRunText = "Not run: the plan's time budget (maxSeconds) ran out before this item; nothing of it was created.";

        private static readonly AsyncLocal<Scope> Current = new AsyncLocal<Scope>();

        // Seam for the test (mirrors TransactionBatch.Defer): it presses the step to its
        // edge by seeding a deadline already in the past and asserts no item ran, and a
        // test that slept past a fixed deadline would pass on timing alone.
        internal static Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// Callers must dispose the returned scope; that is what puts the enclosing scope back.
        /// </summary>
        public static Scope Begin(DateTime untilUtc)
        {
            var current = Current.Value;
            // The step's own deadline and any enclosing scope's: whichever is sooner.
            var scope = new Scope(current != null && current.UntilUtc < untilUtc ? current.UntilUtc : untilUtc, current);
            Current.Value = scope;
            return scope;
        }

        // Spent only once something has been created: the first item always runs, so a
        // step can end unfinished but never empty-handed because of the budget.
        public static bool IsSpent(DateTime nowUtc, DateTime? untilUtc, int itemsDone) =>
            untilUtc is DateTime until && itemsDone > 0 && nowUtc >= until;

        public static bool InStep => Current.Value != null;

        // Consulted before each unit of work, alongside the shared batch's own stop.
        public static bool ShouldStop(int itemsDone)
        {
            var scope = Current.Value;
            // Outside any scope there is no deadline, so this is false and the loop runs to the
            // end.
            return scope != null && IsSpent(Clock(), scope.UntilUtc, itemsDone);
        }

        // The unreached units left behind when the budget stopped the loop.
        public static void NoteNotRun(int count)
        {
            var scope = Current.Value;
            // Zero or negative counts are ignored, so a loop that finished can call this without
            // changing anything.
            if (scope != null && count > 0)
            {
                scope.NotRun += count;
            }
        }

        public static string StopReason(int maxSeconds, string stepId, int notRun) =>
            string.Format(
                CultureInfo.InvariantCulture,
                "the time budget (maxSeconds={0}) ran out during step '{1}' ({2} of its item(s) not run; the items before them ran).",
                maxSeconds,
                stepId,
                notRun);

        /// <summary>
        /// The step's deadline and its NotRun counter. The deadline flows with the ambient
        /// context, so every seam read at any depth sees the same one; disposing restores
        /// the enclosing scope. The counter is the step's alone — a scope re-seeded for a
        /// step's sub-plan adds a nested one, so the sub-plan's count never leaks.
        /// </summary>
        public sealed class Scope : IDisposable
        {
            private readonly Scope _outer;

            internal Scope(DateTime untilUtc, Scope outer)
            {
                UntilUtc = untilUtc;
                _outer = outer;
            }

            public DateTime UntilUtc { get; }

            public int NotRun { get; internal set; }

            /// <summary>
            /// This assigns the outer scope directly, so scopes must be disposed in reverse order
            /// of Begin.
            /// </summary>
            public void Dispose() => Current.Value = _outer;
        }
    }
}

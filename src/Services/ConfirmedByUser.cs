using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The user's yes to a confirm question, held for the calls made inside Use(): Covers says whether it answers
    /// a question about the given action kind, count of objects and, when recorded, target set.
    /// </summary>
    public static class ConfirmedByUser
    {
        /// <summary>
        /// AsyncLocal keeps the yes with the current async flow, so a concurrent call on another
        /// flow never sees it.
        /// </summary>
        private static readonly AsyncLocal<(string Kind, int Count, string? Targets)?> Current = new();

        /// <summary>
        /// True inside Use() when the question was about exactly this count of target objects.
        /// </summary>
        public static bool Covers(string kind, int count)
        {
            var confirmed = Current.Value;
            // Both kind and count must match exactly: a yes to deleting 3 objects does not cover
            // deleting 4.
            return confirmed.HasValue && confirmed.Value.Count == count && string.Equals(confirmed.Value.Kind, kind, StringComparison.Ordinal);
        }

        /// <summary>
        /// As Covers(kind, count), and when the question recorded its targets (see ConfirmTargets.Of) the
        /// declaration must name the same objects: a count alone can coincide for two unlike groups.
        /// A scope that recorded no targets (Use(kind, count)) keeps the count-only behaviour.
        /// </summary>
        public static bool Covers(string kind, int count, string? targets)
        {
            if (!Covers(kind, count))
            {
                return false;
            }

            var recorded = Current.Value!.Value.Targets;
            // A null recorded hash accepts any targets; a recorded one must equal the hash
            // computed at the answer, character for character.
            return recorded is null || string.Equals(recorded, targets, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when a declaration for the action kind is currently in effect, whatever count it was written for.
        /// </summary>
        public static bool IsActive(string kind)
        {
            var confirmed = Current.Value;
            return confirmed.HasValue && string.Equals(confirmed.Value.Kind, kind, StringComparison.Ordinal);
        }

        public static IDisposable Use(string kind, int count)
        {
            return Use(kind, count, null);
        }

        /// <param name="targets">the same ConfirmTargets.Of as the question (Covers(kind, count, targets));
        /// null states none (count-only kinds).</param>
        public static IDisposable Use(string kind, int count, string? targets)
        {
            // The previous value is kept so nested Use scopes restore the outer yes on dispose
            // instead of clearing it.
            var previous = Current.Value;
            Current.Value = (kind, count, targets);
            return new Restore(previous);
        }

        /// <summary>
        /// "a, b, c" with the remainder counted: the multi-object wording of a confirm.
        /// </summary>
        public static string Sample(IReadOnlyList<string> items, int max = 8)
        {
            // With max 8, a list of 10 gives the first 8 names followed by "and 2 more".
            return items.Count <= max
                ? string.Join(", ", items)
                : string.Join(", ", items.Take(max)) + $" and {items.Count - max} more";
        }

        private sealed class Restore : IDisposable
        {
            private readonly (string Kind, int Count, string? Targets)? previous;

            public Restore((string Kind, int Count, string? Targets)? previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                Current.Value = previous;
            }
        }
    }
}

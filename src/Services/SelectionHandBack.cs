using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Describes the members of the current Tekla selection that a call acted on, so the caller can pass
    /// their ids as <c>guid</c> instead of relying on the selection staying unchanged.
    ///
    /// Past <see cref="MaxIds"/> members only the first ids are listed and the result is marked truncated.
    /// </summary>
    internal static class SelectionHandBack
    {
        /// <summary>
        /// The most ids handed back for one selection.
        /// </summary>
        public const int MaxIds = 1000;

        /// <summary>
        /// Returns null for an empty selection; otherwise the distinct member ids in ascending order,
        /// capped at <see cref="MaxIds"/>, with the total count and a hint for the caller.
        /// </summary>
        public static SelectionMembersDto Describe(IReadOnlyCollection<int> memberIds, int selectedObjects)
        {
            // An empty selection yields null rather than an empty dto, so callers can omit the
            // field entirely.
            if (memberIds.Count == 0) return null;

            // Distinct before counting: duplicate ids in the input would otherwise inflate the
            // total and could push it past MaxIds. Sorting makes the first MaxIds deterministic,
            // e.g. 1500 ids always list the 1000 lowest.
            var all = memberIds.Distinct().OrderBy(i => i).ToList();
            var shown = all.Take(MaxIds).ToList();
            // Truncated is null rather than false when nothing was cut, so the flag only appears
            // when it means something.
            var truncated = shown.Count < all.Count;

            return new SelectionMembersDto(
                all.Count,
                selectedObjects,
                shown,
                truncated ? (bool?)true : null,
                Hint(all.Count, shown.Count));
        }

        // One wording when every id is listed, another when the list had to be cut short.
        public static string Hint(int members, int listed)
            => listed == members
                   ? string.Format(CultureInfo.InvariantCulture,
                       " Selection: {0} member(s) used, in membersUsed.ids; pass them as guids in the real call, so it does not depend on the Tekla selection staying as it is.",
                       members)
                   : string.Format(CultureInfo.InvariantCulture,
                       " Selection: {0} member(s) used, too many to hand back (membersUsed lists the first {1}):"
                       + " keep the selection for the real call, or pass guids.",
                       members, listed);
    }
}

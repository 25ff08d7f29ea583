using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The identity of a confirm's object set: a count alone can say yes to a different group of the same size.
    /// The hash is over the sorted distinct identifiers the question names plus the action fields, and is
    /// recomputed the same way at the answer.
    /// </summary>
    public static class ConfirmTargets
    {
        /// <summary>
        /// Stable hash of a set of target identifiers (order and case of spelling do not matter, the set does).
        /// </summary>
        public static string Of(IEnumerable<string> identifiers, params string[] action)
        {
            // Ids are trimmed, upper-cased, blank ones dropped, duplicates removed and sorted, so
            // "a1, B2" and "b2, A1, a1" give the same hash.
            var ids = identifiers.Select(i => (i ?? string.Empty).Trim().ToUpperInvariant()).Where(i => i.Length > 0).Distinct(System.StringComparer.Ordinal).OrderBy(i => i, System.StringComparer.Ordinal);
            var text = new StringBuilder();
            foreach (var id in ids)
            {
                text.Append(id).Append('\n');
            }

            // The action fields set this confirm apart from another one over the same targets.
            text.Append('|');
            foreach (var field in action)
            {
                // A unit separator ends each field so ("ab","c") and ("a","bc") hash differently.
                text.Append(field ?? string.Empty).Append('\u001f');
            }

            using var sha = SHA256.Create();
            // Only the first 12 bytes are kept, giving a 24-character hex string.
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Take(12).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// As Of, from the ModelObject identifiers of the actual targets.
        /// </summary>
        public static string OfIds(IEnumerable<int> ids, params string[] action)
        {
            return Of(ids.Select(i => i.ToString(CultureInfo.InvariantCulture)), action);
        }

        /// <summary>
        /// The answer's refusal text when the set the question named is not the set the answer works on (count or
        /// composition): the targets moved between the two, and the act must say so without writing anything.
        /// </summary>
        public static string ChangedRefusal(int askedCount, int nowCount)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "Refused: the targets changed while the question was open (the user said yes to {0} object(s); the call now finds {1}{2}). The Tekla selection or the model changed before the answer. Nothing was done. Call again to be asked about what is there now, or pass the objects explicitly.",
                askedCount, nowCount, askedCount == nowCount ? ", but not the same ones" : string.Empty);
        }
    }
}

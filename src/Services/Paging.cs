using System;
using System.Globalization;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One page of an ordered result: where it starts, how many it holds of how many, and the offset
    /// of the next page (null on the last one).
    /// </summary>
    public sealed record PageSlice(int Start, int Count, int Total, int? NextOffset)
    {
        /// <summary>Whether more follows after this page.</summary>
        public bool Truncated => NextOffset.HasValue;

        /// <summary>Why the page is not the whole result, or null.</summary>
        public string Reason => Truncated
            ? string.Format(CultureInfo.InvariantCulture, "page of {0} (offset {1}); call again with offset {2} for more", Count, Start, NextOffset)
            : null;

        /// <summary>The page note for the reader, or null when the page is the whole result.</summary>
        public string Message => Truncated
            ? string.Format(CultureInfo.InvariantCulture, "Items {0} to {1} of {2} are listed; call again with offset {3} for the next page.", Start, Start + Count - 1, Total, NextOffset)
            : Start > 0 && Count == 0
                ? string.Format(CultureInfo.InvariantCulture, "Offset {0} is past the end: there are {1}.", Start, Total)
                : null;
    }

    /// <summary>Offset paging over ordered results, and the limit on selecting results in the model.</summary>
    internal static class Paging
    {
        /// <summary>The most objects a call selects in the model.</summary>
        public const int MaxSelection = 20000;

        /// <summary>The page of <paramref name="limit"/> items from <paramref name="offset"/> of <paramref name="total"/>.</summary>
        public static PageSlice Slice(int total, int offset, int limit)
        {
            int start = Math.Min(Math.Max(offset, 0), Math.Max(total, 0));
            int count = Math.Min(Math.Max(limit, 0), total - start);
            return new PageSlice(start, count, total, start + count < total ? start + count : (int?)null);
        }

        /// <summary>The scan's own stop reason and the page's, joined; null when neither applies.</summary>
        public static string CombineReason(PageSlice slice, string stopReason) =>
            stopReason is null ? slice.Reason : slice.Reason is null ? stopReason : stopReason + "; " + slice.Reason;

        public static bool SelectionTooLarge(int count) => count > MaxSelection;

        public static string SelectionRefusal(int count) => string.Format(CultureInfo.InvariantCulture,
            "{0} objects match, more than the {1} that are selected in the model at once; nothing was selected. Narrow the filter, or call without selectInModel.",
            count, MaxSelection);
    }
}

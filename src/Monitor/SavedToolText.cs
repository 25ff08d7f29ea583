using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TeklaMcpServer.Monitor
{
    /// <summary>Pure wording used by the user-tools window, kept apart from the Tekla pane so it can be verified away from a running session.</summary>
    internal static class SavedToolText
    {
        /// <summary>A parameter as one line: name, type, required or optional, the default when there is one, then the range or the options.</summary>
        public static string InputSummary(SavedTools.SavedToolParameter p)
        {
            var s = new StringBuilder(p.Name + " (" + p.Type + (p.Required ? ", required" : ", optional") + ")");
            if (p.Default.HasValue) s.Append(", default ").Append(p.Default.Value.GetRawText());
            // round-trippable for a double, and in the invariant culture, so the shown range is not a cultured rounding of it
            if (RangeOrOptions(p).Length > 0) s.Append(", ").Append(RangeOrOptions(p));
            if (!string.IsNullOrEmpty(p.Unit)) s.Append(", unit ").Append(p.Unit);
            return s.ToString();
        }

        public static string RangeOrOptions(SavedTools.SavedToolParameter p)
        {
            // Options win over a range: when both are set, only the options are shown.
            if (p.Enum != null && p.Enum.Count > 0) return "one of " + string.Join(", ", p.Enum);
            string min = p.Minimum.HasValue ? p.Minimum.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : null;
            string max = p.Maximum.HasValue ? p.Maximum.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : null;
            // An open side is shown as ">=" or "<=", and no bounds gives an empty string, so the
            // caller adds nothing.
            return min != null && max != null ? min + " to " + max : min != null ? ">= " + min : max != null ? "<= " + max : string.Empty;
        }

        /// <summary>
        /// The default DateTime means no time was recorded and shows as blank rather than year 1.
        /// </summary>
        public static string Time(DateTime utc) => utc == default ? string.Empty : utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}

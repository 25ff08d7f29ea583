using System;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services.Updates
{
    /// <summary>How often the monitor looks for a new version (config <c>updates.check</c>).</summary>
    public enum UpdateInterval
    {
        Weekly,
        Daily,
        Monthly,
        Never
    }

    /// <summary>The update rules: the check interval's words, and which of two versions is newer.</summary>
    public static class UpdatePolicy
    {
        /// <summary>The config word of an interval.</summary>
        public static string Text(UpdateInterval interval) => interval.ToString().ToLowerInvariant();

        /// <summary>The interval in words, as a sentence says it: "once a week".</summary>
        public static string Words(UpdateInterval interval) => interval switch
        {
            UpdateInterval.Daily => "once a day",
            UpdateInterval.Monthly => "once a month",
            UpdateInterval.Never => "never",
            _ => "once a week",
        };

        /// <summary>How long after the last check the next one is due; null for never.</summary>
        public static TimeSpan? Period(UpdateInterval interval) => interval switch
        {
            UpdateInterval.Daily => TimeSpan.FromDays(1),
            UpdateInterval.Monthly => TimeSpan.FromDays(30),
            UpdateInterval.Never => null,
            _ => TimeSpan.FromDays(7),
        };

        /// <summary>The interval a config word names; blank is weekly, and an unknown word is weekly with a problem.</summary>
        public static UpdateInterval ParseInterval(string text, out string problem)
        {
            problem = null;
            string word = (text ?? string.Empty).Trim();
            if (word.Length == 0) return UpdateInterval.Weekly;
            foreach (UpdateInterval interval in Enum.GetValues(typeof(UpdateInterval)))
                if (string.Equals(Text(interval), word, StringComparison.OrdinalIgnoreCase)) return interval;
            problem = "updates.check '" + word + "' is not weekly, daily, monthly or never; weekly is used.";
            return UpdateInterval.Weekly;
        }

        /// <summary>
        /// Reads a version "major.minor[.patch][-prerelease][+metadata]"; the metadata is ignored.
        /// </summary>
        public static bool TryParse(string text, out (int[] Numbers, string Prerelease) version)
        {
            version = default;
            string v = (text ?? string.Empty).Trim();
            int plus = v.IndexOf('+');
            if (plus >= 0) v = v.Substring(0, plus);
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            int dash = v.IndexOf('-');
            string prerelease = dash >= 0 ? v.Substring(dash + 1) : null;
            string[] parts = (dash >= 0 ? v.Substring(0, dash) : v).Split('.');
            if (parts.Length < 2 || parts.Length > 4) return false;
            var numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
            version = (numbers, prerelease);
            return true;
        }

        /// <summary>
        /// True when <paramref name="candidate"/> is a later version than <paramref name="current"/>;
        /// a release is later than its prereleases. False when either does not read.
        /// </summary>
        public static bool IsNewer(string candidate, string current)
        {
            if (!TryParse(candidate, out var a) || !TryParse(current, out var b)) return false;
            for (int i = 0; i < Math.Max(a.Numbers.Length, b.Numbers.Length); i++)
            {
                int x = i < a.Numbers.Length ? a.Numbers[i] : 0, y = i < b.Numbers.Length ? b.Numbers[i] : 0;
                if (x != y) return x > y;
            }
            if (a.Prerelease == null || b.Prerelease == null) return a.Prerelease == null && b.Prerelease != null;
            return string.CompareOrdinal(a.Prerelease, b.Prerelease) > 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Remembers, per connection name and for a limited time, why a save was refused, so a later
    /// message can say so; shared across threads under one lock.
    /// </summary>
    internal static class SaveRefusals
    {
        public const string NothingSaved = "Nothing was saved (the library is unchanged): ";

        public static string Refusal(string message)
        {
            // Prefixes only once, so a message already passed through here is not prefixed twice.
            return message.StartsWith(NothingSaved, StringComparison.Ordinal) ? message : NothingSaved + message;
        }

        public static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(30);

        private static readonly object Sync = new object();

        private static readonly Dictionary<string, (DateTime Utc, string Reason)> Last =
            new Dictionary<string, (DateTime Utc, string Reason)>(StringComparer.OrdinalIgnoreCase);

        public static void Note(string name, string reason, DateTime utc)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;
            lock (Sync)
            {
                // Names match case-insensitively and trimmed, so " Base " and "base" share one
                // note; a newer refusal replaces the older.
                Last[name.Trim()] = (utc, reason);
                // Stale notes are swept only once more than 200 names are held; under that, old
                // notes stay but Recent ignores them by age.
                if (Last.Count <= 200)
                    return;
                foreach (var stale in Last.Where(p => utc - p.Value.Utc > KeepFor).Select(p => p.Key).ToList())
                    Last.Remove(stale);
            }
        }

        public static void Forget(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;
            lock (Sync)
                Last.Remove(name.Trim());
        }

        public static string Recent(string name, DateTime utc)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            (DateTime Utc, string Reason) note;
            lock (Sync)
            {
                if (!Last.TryGetValue(name.Trim(), out note))
                    return string.Empty;
            }
            var age = utc - note.Utc;
            // A note dated after the asking time (negative age) is treated as absent, as is one
            // older than thirty minutes.
            if (age > KeepFor || age < TimeSpan.Zero)
                return string.Empty;
            var reason = note.Reason.Length > 200 ? note.Reason.Substring(0, 200).TrimEnd() + "..." : note.Reason;
            // Under 90 seconds the age reads in seconds, otherwise in rounded minutes: 45 s reads
            // "45 s", 150 s reads "3 min".
            var ago = age.TotalSeconds < 90
                ? Math.Round(age.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s"
                : Math.Round(age.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture) + " min";
            return " A obdedor_save_connection of '" + name.Trim() + "' was refused " + ago + " ago, so nothing was saved under that name: " + reason;
        }
    }
}

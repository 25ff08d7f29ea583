using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// The PC's MARK (licence/clock.mark): the last seen date.
    /// It is written and read encrypted (DPAPI, CurrentUser, UTF-8 ticks), like the stored secret.
    /// A mark that can't be read (damaged, another user's) counts as no mark.
    /// </summary>
    public static class ClockMark
    {
        /// <summary>A clock that is behind the mark by no more than this is NOT a back-date.</summary>
        public static readonly TimeSpan Tolerance = TimeSpan.FromHours(2);

        /// <summary>The mark is rewritten when this much has passed.</summary>
        private static readonly TimeSpan WriteEvery = TimeSpan.FromMinutes(5);

        // DPAPI entropy of the mark.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obdedor-clock-mark-v1");

        /// <summary>
        /// How far a server's issuedAt may differ from this PC's clock for ResetAfterServer to accept it.
        /// </summary>
        public static readonly TimeSpan ServerAgreement = TimeSpan.FromMinutes(5);

        /// <summary>
        /// When the server's issuedAt is within ServerAgreement of this PC's clock, writes the mark anew
        /// at the PC's current time and returns whether that succeeded. Anything else changes nothing
        /// and returns false.
        /// </summary>
        public static bool ResetAfterServer(DateTimeOffset? issuedUtc, DateTime nowUtc)
        {
            if (!issuedUtc.HasValue) return false;
            // Duration makes the check symmetric: a server time 5 minutes ahead or behind is
            // accepted, 6 minutes either way is not.
            if ((issuedUtc.Value.UtcDateTime - nowUtc).Duration() > ServerAgreement) return false;
            return Write(nowUtc);
        }

        public static string File
        {
            get { return Path.Combine(ServerPaths.Home, "licence", "clock.mark"); }
        }

        /// <summary>The mark in UTC; null = none / unreadable. An implausible stored value is
        /// treated as no mark.</summary>
        public static DateTime? Read()
        {
            try
            {
                if (!System.IO.File.Exists(ClockMark.File)) return null;
                var plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    System.IO.File.ReadAllBytes(ClockMark.File),
                    Entropy,
                    DataProtectionScope.CurrentUser)).Trim();
                long ticks;
                // Zero, negatives and values at or above DateTime.MaxValue.Ticks count as no mark,
                // so a bad stored value cannot build an invalid DateTime.
                return long.TryParse(plain, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) &&
                       ticks > 0 && ticks < DateTime.MaxValue.Ticks
                    ? new DateTime(ticks, DateTimeKind.Utc)
                    : (DateTime?)null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Writes the mark (atomic file replace). Returns false when it can't be written.</summary>
        public static bool Write(DateTime utc)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ClockMark.File));
                var protectedMark = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(utc.ToUniversalTime().Ticks.ToString(
                        CultureInfo.InvariantCulture)),
                    Entropy,
                    DataProtectionScope.CurrentUser);
                OnlineLicence.WriteAtomic(ClockMark.File, protectedMark);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Heartbeat: when there is no mark, or at least WriteEvery has passed and the current
        /// time is later than the mark, the mark is advanced to now. Returns BehindRule over the mark
        /// as read before writing.</summary>
        public static DateTime? Behind(DateTime nowUtc, DateTime? floorUtc)
        {
            var written = Read();
            // With no mark, the mark is written at once; otherwise at most once per WriteEvery, to
            // limit disk writes.
            if (!written.HasValue || nowUtc - written.Value >= WriteEvery)
            {
                // Never moves the mark backwards: a clock set back keeps the old, later mark.
                if (!written.HasValue || nowUtc > written.Value) Write(nowUtc);
            }
            // Uses the value read before this call's write, so a clock set back is judged against
            // the earlier mark, not the one just written.
            return BehindRule(nowUtc, written, floorUtc);
        }

        /// <summary>The testimony is the later of mark and floor (or whichever exists). When the
        /// current time is more than Tolerance before it, the testimony is returned; otherwise null
        /// (no back-date).</summary>
        internal static DateTime? BehindRule(DateTime nowUtc, DateTime? markUtc, DateTime? floorUtc)
        {
            // The later of the two is used. Example: mark 10:00 and floor 12:00 give 12:00.
            var testimony = markUtc.HasValue
                ? (floorUtc.HasValue && floorUtc.Value > markUtc.Value ? floorUtc : markUtc)
                : floorUtc;
            // Example: with testimony at 12:00, 10:00 gives null since it is on the 2-hour edge,
            // and 09:59 returns 12:00.
            if (!testimony.HasValue || nowUtc >= testimony.Value - Tolerance) return null;
            return testimony.Value;
        }
    }
}

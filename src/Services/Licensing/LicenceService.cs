/*
 * Decides whether this build may run under a licence. It also defines the result shape of a
 * licence-server call. EvaluateFor applies its checks in a fixed order, and the first one that
 * fails returns a refused LicenceStatus with a LicenceRules code and a reason for the user. A
 * licence that passes every check gets code Ok and a null reason. LicenceCallResult carries one
 * server answer, and LicenceRefresher.RunIfDue acts on it: it turns Ok, Code and Message into the
 * saved refresh state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TeklaMcpServer.Services.Licensing
{
    /// The build's licence as weighed: valid, or refused with a code and reason.
    public sealed record LicenceStatus(
        bool Valid,
        string Code,
        string Reason,
        LicenceRead Read,
        PackIdentity Pack,
        string Stamp)
    {
        /// <summary>
        /// Null both when no licence was read and when the read licence could not be parsed.
        /// </summary>
        public LicencePayload Payload => Read?.Payload;
    }

    public static class LicenceRules
    {
        public const string Ok = "ok";
        public const string Missing = "missing";
        public const string Invalid = "invalid";
        public const string TrialExpired = "trialExpired";
        public const string UserNotListed = "userNotListed";
        public const string PackMismatch = "packMismatch";
        public const string PackDamaged = "packDamaged";
        public const string UpdatesEnded = "updatesEnded";
        public const string TermEnded = "termEnded";
        public const string Expired = "expired";
        public const string SeatMismatch = "seatMismatch";
        public const string ClockBehind = "clockBehind";
        public const string SeatReleased = "seatReleased";
        /// <summary>
        /// LicenceRefresher.IsLasting matches saved problem text ("code: message") by this prefix,
        /// so changing the string changes how often a failed refresh is retried.
        /// </summary>
        public const string AccountEnded = "accountEnded";

        /// <summary>
        /// Opens the SeatMismatch reason, and the licence file name follows it in parentheses.
        /// </summary>
        public const string SeatMismatchSentence =
            "This licence is for another computer or Windows user.";

        public static LicenceStatus Evaluate(
            LicenceRead read, string searched, string account,
            PackIdentity pack, DateTime? releaseDate, DateTime nowUtc)
        {
            // Takes the seat from the current computer; EvaluateFor accepts any seat value
            // instead.
            return EvaluateFor(read, searched, account, SeatIdentity.Current.Seat, pack,
                               releaseDate, nowUtc);
        }

        public static LicenceStatus EvaluateFor(
            LicenceRead read, string searched, string account, string seat,
            PackIdentity pack, DateTime? releaseDate, DateTime nowUtc)
        {
            // Worked out before any check, so refused and valid statuses alike carry the stamp.
            string stamp = BuildInfo.StampFor(pack);
            // Captures read, pack and stamp, so each refusal below passes only its code and
            // reason.
            LicenceStatus Refuse(string code, string reason)
                => new LicenceStatus(false, code, reason, read, pack, stamp);

            if (read == null)
                return Refuse(Missing, "No licence was found (" + searched
                    + "). Paste the licence key from your BelveVio email in the MibeTia licence window "
                    + "(monitor: Settings > Licence...), or open the licence.json you received; "
                    + "your administrator or BelveVio LLC can send either.");

            LicencePayload p = read.Payload;
            // The file was found but not parsed; read.Problem says why.
            if (p == null)
                return Refuse(Invalid, "The licence file " + read.File + " is not valid: " + read.Problem
                    + ". Ask BelveVio LLC for a new licence file.");

            // The <= comparison means an expiry equal to the current instant already counts as
            // expired.
            if (p.Kind == "trial"
                && p.ExpiresUtc is DateTimeOffset granted && granted.UtcDateTime <= nowUtc)
                return Refuse(TrialExpired,
                    "The trial licence for " + p.CompanyName + " (" + read.File
                    + ") expired on " + granted.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + " UTC. " + (p.IsOnline
                        ? "Buy a subscription in the licence window (Buy): this computer keeps its place in the account, and the licence comes back at the next refresh."
                        : "Ask BelveVio LLC for a contract licence."));

            // A subscription that expires lapsed without the online refresh that
            // renews it every day while it is paid; the text says how to get it back.
            if (p.Kind == "subscription"
                && p.ExpiresUtc is DateTimeOffset lapsed && lapsed.UtcDateTime <= nowUtc)
                return Refuse(Expired,
                    "The subscription licence for " + p.CompanyName + " (" + read.File
                    + ") ran out on " + lapsed.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + " UTC: it was not refreshed in time. MibeTia renews it every day while "
                    + "the subscription is paid: connect this computer to the internet and click "
                    + "Refresh now in the licence window, or check the subscription there (Manage subscription).");

            // An empty payload seat fits any computer. A null current seat never equals a
            // non-empty payload seat, so it is refused with an extra note.
            if (!string.IsNullOrEmpty(p.Seat)
                && !string.Equals(p.Seat, seat, StringComparison.OrdinalIgnoreCase))
                return Refuse(SeatMismatch,
                    SeatMismatchSentence + " (" + read.File
                    + (seat == null ? "; this computer's seat could not be read" : string.Empty)
                    + ") Enter your account key in the MibeTia licence window to get a licence "
                    + "for this computer.");

            // An empty user list admits every Windows account; names are compared ignoring case.
            if (p.Users.Count > 0
                && !p.Users.Contains(account, StringComparer.OrdinalIgnoreCase))
                return Refuse(UserNotListed,
                    "The licence for " + p.CompanyName + " (" + read.File
                    + ") names its users, and this Windows account (" + account
                    + ") is not one of them. Ask your administrator to have it added to the contract with BelveVio LLC.");

            // Developer licences skip both pack checks. A damaged pack is refused before any
            // company comparison, because its company cannot be trusted to compare.
            if (pack != null && pack.Problem != null && p.Kind != "developer")
                return Refuse(PackDamaged,
                    "This build carries a company pack whose file " + pack.File + " is damaged (" + pack.Problem
                    + "), so the edition it was made for cannot be told and the licence (" + read.File
                    + ", for '" + p.Company + "') cannot be checked against it. Reinstall the build "
                    + "delivered to your company; BelveVio LLC can send it again.");

            // A null pack means the build carries no company pack, so the licence's company is not
            // checked against one.
            if (pack != null && pack.Problem == null && p.Kind != "developer"
                && !string.Equals(pack.Company, p.Company, StringComparison.OrdinalIgnoreCase))
                return Refuse(PackMismatch,
                    "This build carries the company pack of '" + pack.Company + "' (" + pack.File
                    + "), but the licence (" + read.File + ") is for '" + p.Company + "' ("
                    + p.CompanyName + "). Install the build made for your company, or its licence.");

            string until = LicenceDates.Text(p.UpdatesUntil);
            if (releaseDate is DateTime release)
            {
                // Only dates are compared. A build released on the UpdatesUntil day passes, and
                // one released the next day is refused.
                if (release.Date > p.UpdatesUntil.Date)
                    return Refuse(UpdatesEnded,
                        "Your update term ended on " + until + "; this build (" + stamp + ", released "
                        + LicenceDates.Text(release) + ") needs a renewed contract; the build you had before keeps working. "
                        + "Renew the contract with BelveVio LLC, or reinstall the earlier build.");
            }
            else
            {
                // A build without a release date is refused whatever the licence says.
                return Refuse(UpdatesEnded,
                    "This build (" + stamp + ") carries no release date, so the licence's update term (until "
                    + until + ") cannot be checked. Reinstall it.");
            }

            // This check uses the local date, whereas the expiry checks above use UTC. Perpetual
            // licences and those flagged Expires skip it.
            if (!p.Perpetual && !p.Expires && nowUtc.ToLocalTime().Date > p.UpdatesUntil.Date)
                return Refuse(TermEnded,
                    "Your term ended on " + until + ": the licence for " + p.CompanyName
                    + " is not perpetual, so no build runs after it. Renew the contract with BelveVio LLC.");

            // Reached only after every check above has passed.
            return new LicenceStatus(true, Ok, null, read, pack, stamp);
        }
    }

    /// <summary>
    /// HttpStatus defaults to 0 when it is not given. RunIfDue treats Code "skipped" as no attempt
    /// and saves no state for it.
    /// </summary>
    public sealed record LicenceCallResult(bool Ok, string Code, string Message, int HttpStatus = 0)
    {
        /// The account the answer carried, where it carried one.
        public AccountInfo Account { get; init; }
        /// <summary>
        /// Defaults to an empty array, so readers need no null check unless a caller sets null
        /// explicitly.
        /// </summary>
        public IReadOnlyList<SeatInfo> Seats { get; init; } = Array.Empty<SeatInfo>();

        /// The server path the call used.
        public string Url { get; init; }

        /// The client's account secret as the server reported it.
        public string AccountKey { get; init; }

        /// The licence the answer carried, where it carried one.
        public LicenceStatus Licence { get; init; }

        /// True when the host could not be reached.
        public bool Unreachable { get; init; }

        /// <summary>
        /// Nullable, so "no value given" stays distinct from zero seconds.
        /// </summary>
        public int? RetryAfterSeconds { get; init; }
    }
}

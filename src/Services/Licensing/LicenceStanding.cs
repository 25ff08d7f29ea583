using System;
using System.Globalization;

namespace TeklaMcpServer.Services.Licensing;

/// <summary>The licence's current standing, reduced to words: what it says about when it runs out.</summary>
/// <param name="Text">The plain words: what the licence is and where it stands; empty when they add nothing.</param>
/// <param name="DaysLeft">Whole days until the licence runs out; <see langword="null"/> when there is no such day
/// (an unlimited licence) or the standing is unknown.</param>
/// <param name="AccountState">The platform's word for the account's state, or <see langword="null"/>.</param>
public sealed record LicenceStanding(string Text, int? DaysLeft, string? AccountState)
{
    /// <summary>The standing now, read from the licence as it stands now: the cached word about the account is
    /// used only when it belongs to the account the licence is for. Never throws.</summary>
    public static LicenceStanding Of(LicenceStatus status, DateTime nowUtc)
    {
        // Any failure while reading the cache or building the words yields the empty standing, so
        // a caller showing a status line never sees an exception.
        try
        {
            // The account's word is read from the cache now; an account other than the one the licence is for
            // is not shown.
            AccountInfo? account = null;
            if (status.Payload?.IsOnline == true)
            {
                account = OnlineLicence.ReadAccount();
                // The comparison is ordinal: account names that differ only by case count as
                // different accounts, and their cached state is dropped.
                if (account is not null && !string.Equals(account.AccountId, status.Payload.Account, StringComparison.Ordinal))
                {
                    account = null;
                }
            }

            LicenceStanding standing = Of(status, account, nowUtc);
            // The re-entry hint is added only to a standing that already says something; an empty
            // standing stays empty rather than carrying a bare hint.
            if (status.Payload?.IsOnline == true && standing.Text.Length > 0 && OnlineLicence.SecretUnknown)
            {
                standing = standing with
                {
                    Text = standing.Text
                        + "; the licence server no longer knows this installation: enter the account key again",
                };
            }

            return standing;
        }
        catch (Exception)
        {
            return new LicenceStanding(string.Empty, null, null);
        }
    }

    /// <summary>The standing for a licence and its account, as they stand: the online-secret state belongs to
    /// the licence home and is not considered in this reduction.</summary>
    internal static LicenceStanding Of(LicenceStatus status, AccountInfo? account, DateTime nowUtc)
    {
        LicencePayload? payload = status.Payload;

        // The licence in hand is not in force: the standing says why.
        if (!status.Valid)
        {
            // Codes not listed fall to the empty standing. Ended or released licences report 0
            // days left; the clock, seat and missing cases report null because no end date
            // applies.
            return status.Code switch
            {
                "seatReleased" => new LicenceStanding("seat released", 0, null),
                "accountEnded" => new LicenceStanding("account ended", 0, "ended"),
                "trialExpired" => new LicenceStanding("trial ended" + On(payload?.ExpiresUtc), 0, account?.State),
                "expired" => new LicenceStanding(
                    "subscription licence ran out" + On(payload?.ExpiresUtc) + ", not refreshed",
                    0,
                    account?.State),
                "seatMismatch" => new LicenceStanding("licence for another computer or Windows user", null, null),
                "clockBehind" => new LicenceStanding("the computer's clock is behind", null, null),
                "missing" => new LicenceStanding("no licence", null, null),
                _ => new LicenceStanding(string.Empty, null, null),
            };
        }

        // A valid status without a payload has nothing to word, so it is treated like an unknown
        // standing.
        if (payload is null)
        {
            return new LicenceStanding(string.Empty, null, null);
        }

        // Days left comes from the licence's own expiry, not from the account's paid-through date,
        // even when the wording below names the account's date.
        int? daysLeft = payload.ExpiresUtc is { } licenceEnds ? DaysLeftOf(licenceEnds.UtcDateTime, nowUtc) : null;
        switch (payload.Kind)
        {
            case "developer":
                return new LicenceStanding("developer licence", null, null);

            case "trial":
                return new LicenceStanding(
                    "trial ends " + In(payload.ExpiresUtc!.Value.UtcDateTime, nowUtc),
                    daysLeft,
                    account?.State ?? (payload.IsOnline ? "trial" : null));

            case "subscription":
                string? state = account?.State;
                DateTimeOffset licenceEndsUtc = payload.ExpiresUtc!.Value;
                switch (state)
                {
                    case "cancelling":
                        return new LicenceStanding(
                            "subscription cancelled, ends " + DateText(Earlier(account!.PaidThroughUtc, licenceEndsUtc)),
                            daysLeft,
                            state);
                    case "pastDue":
                        return new LicenceStanding(
                            "payment failed: still working while the payment is retried, licence valid to "
                                + DateText(licenceEndsUtc),
                            daysLeft,
                            state);
                    case "ended":
                        return new LicenceStanding(
                            "subscription ended, licence valid to " + DateText(licenceEndsUtc),
                            daysLeft,
                            state);
                    case "trialEnded":
                        return new LicenceStanding(
                            "trial ended, licence valid to " + DateText(licenceEndsUtc),
                            daysLeft,
                            state);
                    default:
                        return new LicenceStanding(
                            "subscription active, licence renewed daily (valid to " + DateText(licenceEndsUtc) + ")",
                            daysLeft,
                            state ?? "active");
                }

            default: // perpetual
                if (payload.Perpetual)
                {
                    return new LicenceStanding(
                        payload.KindText + ", updates until " + LicenceDates.Text(payload.UpdatesUntil),
                        null,
                        null);
                }

                // The term runs to the end of the UpdatesUntil day in local time: an UpdatesUntil
                // of 14 March counts down to local midnight starting 15 March, converted to UTC.
                int days = DaysLeftOf(
                    DateTime.SpecifyKind(payload.UpdatesUntil.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime(),
                    nowUtc);
                return new LicenceStanding(
                    payload.KindText + ", term ends " + DateText(payload.UpdatesUntil),
                    days,
                    null);
        }
    }

    /// <summary>How far away an instant is as the licence page words it: "in 9 days", "in 5 hours", "within the
    /// hour".</summary>
    internal static string In(DateTime endsUtc, DateTime nowUtc)
    {
        TimeSpan away = endsUtc - nowUtc;
        // Days are floored, so 47 hours away reads "in 1 day"; anything under an hour, including
        // an instant already past, reads "within the hour".
        if (away.TotalHours >= 24)
        {
            int days = (int)Math.Floor(away.TotalDays);
            return "in " + days.ToString(CultureInfo.InvariantCulture) + (days == 1 ? " day" : " days");
        }

        if (away.TotalHours >= 1)
        {
            int hours = (int)Math.Floor(away.TotalHours);
            return "in " + hours.ToString(CultureInfo.InvariantCulture) + (hours == 1 ? " hour" : " hours");
        }

        return "within the hour";
    }

    /// <summary>Whole days between the moment stated and now, rounded down; never negative.</summary>
    internal static int DaysLeftOf(DateTime endsUtc, DateTime nowUtc)
    {
        double days = Math.Floor((endsUtc - nowUtc).TotalDays);
        // A past end gives a negative floor, which is clamped to 0; for example, 1.5 days ago
        // floors to -2 and reports 0.
        return Math.Max(0, (int)days);
    }

    /// <summary>An instant's date, as the standing words it: in local time, d MMMM yyyy.</summary>
    internal static string DateText(DateTimeOffset instant)
    {
        return DateText(instant.UtcDateTime.ToLocalTime());
    }

    /// <summary>A date in d MMMM yyyy, the month written out.</summary>
    internal static string DateText(DateTime date)
    {
        // Invariant culture keeps the month names in English whatever the machine's culture.
        return date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
    }

    private static string On(DateTimeOffset? instant)
    {
        return instant is { } at ? " on " + DateText(at) : string.Empty;
    }

    private static DateTimeOffset Earlier(DateTimeOffset? paidThrough, DateTimeOffset licenceEnds)
    {
        // A missing or later paid-through date falls back to the licence's own end.
        return paidThrough is { } paid && paid < licenceEnds ? paid : licenceEnds;
    }
}

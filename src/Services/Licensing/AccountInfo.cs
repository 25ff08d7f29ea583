using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TeklaMcpServer.Services.Licensing;

/// <summary>The account behind an online licence, as the platform last told this machine.</summary>
/// <param name="AccountId">The account's name at the platform.</param>
/// <param name="CompanyName">The company named on the account's business details; empty when none is on file.</param>
/// <param name="State">The platform's word for the account's commercial state: trial, trialEnded, active, cancelling,
/// pastDue or ended.</param>
public sealed record AccountInfo(
    string AccountId,
    string CompanyName,
    string State,
    string? Interval,
    int SeatsTotal,
    int SeatsInUse,
    DateTimeOffset? PaidThroughUtc,
    DateTimeOffset? TrialEndsUtc,
    DateTimeOffset? LicenceExpiresUtc)
{
    /// <summary>One account out of its cached portrait; null when the portrait does not hold one.</summary>
    public static AccountInfo? From(JsonElement element)
    {
        try
        {
            // Anything but a JSON object, such as null or an array, holds no account.
            if (element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            string? accountId = OnlineJson.Text(element, "accountId");
            // An account without a name cannot be matched to a licence, so it is not read at all.
            if (accountId is null or "")
            {
                return null;
            }

            // Missing text fields become empty strings and missing seat counts 0, while absent
            // dates stay null, so "no date on file" stays distinct.
            return new AccountInfo(
                accountId,
                OnlineJson.Text(element, "companyName") ?? string.Empty,
                OnlineJson.Text(element, "state") ?? string.Empty,
                OnlineJson.Text(element, "interval"),
                OnlineJson.Int(element, "seatsTotal") ?? 0,
                OnlineJson.Int(element, "seatsInUse") ?? 0,
                OnlineJson.Instant(element, "paidThroughUtc"),
                OnlineJson.Instant(element, "trialEndsUtc"),
                OnlineJson.Instant(element, "licenceExpiresUtc"));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The cache's words for one account, in the same shape <see cref="From"/> reads.</summary>
    public string ToJson()
    {
        using MemoryStream buffer = new();
        // The writer is disposed, and so flushed, in its own block before the buffer is read;
        // reading inside it could return partial JSON.
        using (System.Text.Json.Utf8JsonWriter writer = new(buffer, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("accountId", AccountId);
            writer.WriteString("companyName", CompanyName);
            writer.WriteString("state", State);
            // Optional fields are written through WriteNullable so that From reads an absent value
            // back as null.
            OnlineJson.WriteNullable(writer, "interval", Interval);
            writer.WriteNumber("seatsTotal", SeatsTotal);
            writer.WriteNumber("seatsInUse", SeatsInUse);
            OnlineJson.WriteNullable(writer, "paidThroughUtc", OnlineJson.InstantText(PaidThroughUtc));
            OnlineJson.WriteNullable(writer, "trialEndsUtc", OnlineJson.InstantText(TrialEndsUtc));
            OnlineJson.WriteNullable(writer, "licenceExpiresUtc", OnlineJson.InstantText(LicenceExpiresUtc));
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}

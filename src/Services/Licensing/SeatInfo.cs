/*
 * Turns one seat object from the server into a SeatInfo, or null when the element is not an object
 * or seatId is missing or empty. Absent names become empty strings, absent or unparsable times
 * stay null, and ThisSeat is set only by a literal JSON true.
 */
using System;
using System.Text.Json;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// One seat of the account as listed by the server.
    /// </summary>
    public sealed record SeatInfo(
        string SeatId, string PcName, string WindowsUser,
        DateTimeOffset? FirstSeenUtc, DateTimeOffset? LastSeenUtc, bool ThisSeat)
    {
        /// <summary>One seat object → SeatInfo; malformed (no seatId) → null.</summary>
        public static SeatInfo From(JsonElement element)
        {
            string seatId;
            if (element.ValueKind != JsonValueKind.Object ||
                (seatId = OnlineJson.Text(element, "seatId")) == null || seatId.Length == 0) return null;
            // thisSeat given as the string "true" or as 1 leaves ThisSeat false.
            return new SeatInfo(seatId,
                OnlineJson.Text(element, "pcName") ?? string.Empty,
                OnlineJson.Text(element, "windowsUser") ?? string.Empty,
                OnlineJson.Instant(element, "firstSeenUtc"),
                OnlineJson.Instant(element, "lastSeenUtc"),
                element.TryGetProperty("thisSeat", out var seatEl) && seatEl.ValueKind == JsonValueKind.True);
        }
    }
}

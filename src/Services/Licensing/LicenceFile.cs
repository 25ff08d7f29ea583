using System.Collections.Generic;
using System.Globalization;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>What is signed in a licence file.  Plain data: which of these are checked depends on <see cref="Kind"/>.</summary>
    public sealed class LicencePayload
    {
        public string LicenceId { get; init; } = string.Empty;
        /// <summary>contract, developer, trial or subscription.</summary>
        public string Kind { get; init; } = string.Empty;
        public string Company { get; init; } = string.Empty;
        public string CompanyName { get; init; } = string.Empty;
        public string? ContractId { get; init; }
        /// <summary>The first day the contract is valid, when the file gives one.</summary>
        public DateTime? TermStart { get; init; }
        /// <summary>The last day updates are covered, as a date.</summary>
        public DateTime UpdatesUntil { get; init; }
        public bool Perpetual { get; init; }
        public IReadOnlyList<string> Users { get; init; } = Array.Empty<string>();
        public int? Seats { get; init; }
        public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();
        public DateTimeOffset? IssuedUtc { get; init; }
        /// <summary>The instant the licence ends; required on trial and subscription licences.</summary>
        public DateTimeOffset? ExpiresUtc { get; init; }
        /// <summary>The account an online licence belongs to.</summary>
        public string? Account { get; init; }
        /// <summary>The seat the licence is for.</summary>
        public string? Seat { get; init; }
        /// <summary>Whether this kind of licence runs out at <see cref="ExpiresUtc"/>.</summary>
        public bool Expires => Kind is "trial" or "subscription";
        /// <summary>Whether the licence belongs to an account.</summary>
        public bool IsOnline => !string.IsNullOrEmpty(Account);
        /// <summary>The kind in words a person reads.</summary>
        public string KindText
        {
            get
            {
                switch (Kind)
                {
                    case "contract":
                        return "contract licence";
                    case "developer":
                        return "developer licence";
                    case "trial":
                        return "trial licence";
                    case "subscription":
                        return "subscription licence";
                    default:
                        return Kind + " licence";
                }
            }
        }
    }

    /// <summary>One licence file: what it holds and whether its signature checks out, plus why not when it does not.</summary>
    public sealed record LicenceRead(string? File, LicencePayload? Payload, string? Problem);

    /// <summary>Reading and verifying a licence file.  All of it is offline: the file is checked against the public keys of this build.</summary>
    public static class LicenceFile
    {
        /// <summary>The one "format" number this build accepts; a file in another format is refused outright rather than half-read.</summary>
        public const int Format = 1;

        /// <summary>Reads and verifies a licence file against the keys in this build.</summary>
        public static LicenceRead Read(string file)
        {
            string text;
            try { text = File.ReadAllText(file); }
            catch (Exception ex) { return new LicenceRead(file, null, "it cannot be read (" + ex.GetType().Name + ": " + ex.Message + ")"); }
            return Verify(file, text, LicenceKeys.Public);
        }

        /// <summary>The same check against any set of keys; how the tests prove that another key's file is not accepted.</summary>
        public static LicenceRead Verify(string? file, string text, IReadOnlyDictionary<string, LicencePublicKey> keys)
        {
            string? kid, payloadText, signatureText;
            // Takes the envelope apart shallowly: format, kid, payload, signature, each as the raw text, so that the signed text is checked before it is believed.
            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                JsonElement root = document.RootElement;
                // The format must be a JSON number that fits an int; a string such as "1" is
                // refused as having no format.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out JsonElement format) || format.ValueKind != JsonValueKind.Number || !format.TryGetInt32(out int formatNumber))
                    return new LicenceRead(file, null, "it is not a MibeTia licence file (no format)");
                if (formatNumber != Format)
                    return new LicenceRead(file, null, $"its format {formatNumber} is not known to this build (format {Format})");

                kid = StringOf(root, "kid");
                payloadText = StringOf(root, "payload");
                signatureText = StringOf(root, "signature");
            }
            catch (JsonException ex)
            {
                return new LicenceRead(file, null, "it is not valid JSON (" + ex.Message + ")");
            }

            // Empty strings count as missing, as do values that are not JSON strings, because
            // StringOf returns null for them.
            if (string.IsNullOrEmpty(kid) || string.IsNullOrEmpty(payloadText) || string.IsNullOrEmpty(signatureText))
                return new LicenceRead(file, null, "kid, payload or signature is missing");

            // The kid only chooses the key; whether that key may sign the licence's kind is
            // checked after the payload is decoded.
            if (!keys.TryGetValue(kid!, out LicencePublicKey key))
                return new LicenceRead(file, null, $"it is signed with the key '{kid}', which this build does not know (a file not issued by BelveVio, or one for a newer build)");

            // The signature is over the base64url text as it sits in the file.  The decoded bytes are not what is signed, so nothing re-encodes them.
            byte[]? signature = IsBase64Url(payloadText!) && IsBase64Url(signatureText!) ? Base64UrlDecode(signatureText!) : null;
            // P-256 signatures in raw r|s form are always 64 bytes, so any other length is refused
            // before verification.
            if (signature == null || signature.Length != 64 || !VerifySignature(key, payloadText!, signature!))
                return new LicenceRead(file, null, "its signature does not match its content (the file was changed after it was issued, or is damaged)");

            try
            {
                // The payload is decoded and parsed only after its signature has passed, so
                // unsigned content is never read as JSON.
                string payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(payloadText!)!);
                return ParsePayload(file, payloadJson, kid!, key);
            }
            catch (Exception ex)
            {
                return new LicenceRead(file, null, "its signed content cannot be read (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        private static LicenceRead ParsePayload(string? file, string json, string kid, LicencePublicKey key)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            string? kind = StringOf(root, "kind")?.Trim();
            if (kind is not ("contract" or "developer" or "trial" or "subscription"))
                return new LicenceRead(file, null, $"its kind '{kind}' is not contract, developer, trial or subscription");
            // Each key is limited to certain kinds, so a key that may sign only some kinds cannot
            // issue the others.
            if (!key.MaySign(kind!))
                return new LicenceRead(file, null, $"it is a {kind} licence signed with the key '{kid}', which may not sign that kind (a file not issued by BelveVio)");

            string? company = StringOf(root, "company")?.Trim();
            if (string.IsNullOrEmpty(company))
                return new LicenceRead(file, null, "it names no company");

            if (!LicenceDates.TryParseDate(StringOf(root, "updatesUntil"), out DateTime updatesUntil))
                return new LicenceRead(file, null, "its updatesUntil is not a date (yyyy-MM-dd)");

            // An instant, when the file carries one.
            DateTimeOffset? expiresUtc = null;
            string? expiresText = StringOf(root, "expiresUtc");
            if (!string.IsNullOrEmpty(expiresText))
            {
                if (!LicenceDates.TryParseInstant(expiresText, out DateTimeOffset instant))
                    return new LicenceRead(file, null, "its expiresUtc is not an ISO 8601 time");
                expiresUtc = instant;
            }
            // A trial or subscription licence must say when it ends.
            if (kind is "trial" or "subscription" && expiresUtc is null)
                return new LicenceRead(file, null, $"it is a {kind} licence without an expiry (expiresUtc)");

            // A seat names the computer the licence is for; online licences must carry one.
            string? seat = StringOf(root, "seat")?.Trim();
            string? account = StringOf(root, "account")?.Trim();
            // A seat is required for subscriptions, for any licence naming an account, and for any
            // licence signed by an online key.
            if (string.IsNullOrEmpty(seat) && (kind == "subscription" || !string.IsNullOrEmpty(account) || key.Online))
                return new LicenceRead(file, null, $"it is an online {kind} licence without a seat");

            JsonElement perpetualElement;
            // Only a JSON true counts; a string "true" or 1 leaves the licence not perpetual.
            bool perpetual = root.TryGetProperty("perpetual", out perpetualElement) && perpetualElement.ValueKind == JsonValueKind.True;

            return new LicenceRead(file, new LicencePayload
            {
                LicenceId = StringOf(root, "licenceId") ?? string.Empty,
                Kind = kind!,
                Company = company!.ToLowerInvariant(),
                CompanyName = (string.IsNullOrEmpty(StringOf(root, "companyName")) ? company : StringOf(root, "companyName"))!,
                ContractId = StringOf(root, "contractId"),
                TermStart = LicenceDates.TryParseDate(StringOf(root, "termStart"), out DateTime start) ? start : null,
                UpdatesUntil = updatesUntil,
                Perpetual = perpetual,
                Users = Strings(root, "users"),
                Seats = root.TryGetProperty("seats", out JsonElement seatsElement) && seatsElement.ValueKind == JsonValueKind.Number && seatsElement.TryGetInt32(out int seats) ? seats : null,
                Features = Strings(root, "features"),
                IssuedUtc = LicenceDates.TryParseInstant(StringOf(root, "issuedUtc"), out DateTimeOffset issued) ? issued : null,
                ExpiresUtc = expiresUtc,
                Account = string.IsNullOrEmpty(account) ? null : account!.Trim(),
                Seat = string.IsNullOrEmpty(seat) ? null : seat!.ToLowerInvariant()
            }, null);
        }

        /// <summary>ECDSA P-256 over the exact signed text, raw 64 byte r|s.</summary>
        internal static bool VerifySignature(LicencePublicKey key, string payload, byte[] signature)
        {
            try
            {
                using ECDsa ecdsa = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Convert.FromBase64String(key.X), Y = Convert.FromBase64String(key.Y) }
                });
                // The bytes verified are the base64url text itself; ASCII is exact here because
                // IsBase64Url has already limited it to ASCII characters.
                return ecdsa.VerifyData(Encoding.ASCII.GetBytes(payload), signature, HashAlgorithmName.SHA256);
            }
            catch (CryptographicException)
            {
                // A malformed public key or signature is reported as no match rather than thrown.
                return false;
            }
        }

        private static string? StringOf(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        private static IReadOnlyList<string> Strings(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
                return new List<string>();
            // Entries that are not strings, and blank ones, are dropped, and the rest are trimmed.
            return value.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.String)
                .Select(v => v.GetString()!.Trim())
                .Where(v => v.Length > 0)
                .ToList();
        }

        /// <summary>True when the text uses only base64url's alphabet.</summary>
        internal static bool IsBase64Url(string text)
        {
            return text.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_');
        }

        /// <summary>Base64url without padding, on Frameworks that only know base64.</summary>
        public static byte[]? Base64UrlDecode(string text)
        {
            // A length of 1 modulo 4 can never be valid base64, e.g. 5 characters, so it is
            // refused before padding.
            if (!IsBase64Url(text) || text.Length % 4 == 1) return null;
            string s = text.Replace('-', '+').Replace('_', '/');
            // Padding restores the length to a multiple of 4: 22 characters get "==", 23 get "=",
            // 24 get none.
            s = s + new string('=', (4 - s.Length % 4) % 4);
            try { return Convert.FromBase64String(s); }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>Licence dates, in the forms the files use: yyyy-MM-dd, and an ISO 8601 instant for the issue time.</summary>
    public static class LicenceDates
    {
        public static bool TryParseDate(string? text, out DateTime date)
        {
            // Only the exact form yyyy-MM-dd is accepted; a null text fails, and a date with a
            // time part fails too.
            return DateTime.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        public static bool TryParseInstant(string? text, out DateTimeOffset instant)
        {
            // A time without an offset is read as UTC, e.g. "2024-01-01T00:00:00" becomes midnight
            // UTC, not local time.
            return DateTimeOffset.TryParse(text?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out instant);
        }

        public static string Text(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}

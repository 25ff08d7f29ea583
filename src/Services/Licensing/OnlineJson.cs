/*
 * Pulls typed values out of JSON objects for the licence files and formats them back. Each reader
 * returns null rather than throwing when the element is not an object, the property is absent, or
 * its JSON kind differs; Instant reads through Text, so times are stored as JSON strings.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TeklaMcpServer.Services.Licensing
{
    internal static class OnlineJson
    {
        public static string Text(JsonElement element, string name)
        {
            JsonElement value;
            return element.ValueKind == JsonValueKind.Object &&
                   element.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        }

        public static int? Int(JsonElement element, string name)
        {
            JsonElement value; int n;
            // A number that does not fit an Int32, such as 3.5 or 3000000000, gives null.
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value) &&
                   value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out n) ? (int?)n : null;
        }

        public static DateTimeOffset? Instant(JsonElement element, string name)
        {
            DateTimeOffset value;
            return LicenceDates.TryParseInstant(Text(element, name), out value) ? (DateTimeOffset?)value : null;
        }

        public static string InstantText(DateTimeOffset? instant)
        {
            // Converts to UTC and drops fractional seconds.
            return instant == null ? null : instant.Value.UtcDateTime.ToString(
                "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static void WriteNullable(Utf8JsonWriter writer, string name, string value)
        {
            if (value == null) writer.WriteNull(name);
            else writer.WriteString(name, value);
        }
    }
}

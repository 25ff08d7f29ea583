using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    /// <summary>Turns the tool-call arguments into the record's <c>args</c>: strings and arrays are cut, and a script is written by its length and checksum instead of its text.</summary>
    public static class ActivityArguments
    {
        /// <summary>Longest string kept as is: a picked menu value, a file path.</summary>
        public const int MaxStringChars = 500;
        /// <summary>Most items of an array kept; the rest are counted.</summary>
        public const int MaxArrayItems = 50;

        public static string Summarize(IReadOnlyDictionary<string, JsonElement> arguments) =>
            Summarize(arguments, MaxStringChars, MaxArrayItems);

        /// <summary>Writes the arguments as JSON with longer strings cut to <paramref name="maxStringChars"/> and longer arrays to <paramref name="maxArrayItems"/>, each with a note of what was left out.</summary>
        public static string Summarize(IReadOnlyDictionary<string, JsonElement> arguments, int maxStringChars, int maxArrayItems)
        {
            using (var stream = new MemoryStream())
            {
                // Relaxed escaping keeps non-ASCII text readable in the journal.
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    writer.WriteStartObject();
                    // The argument names are written as given, without case folding.
                    foreach (var argument in arguments)
                    {
                        writer.WritePropertyName(argument.Key);
                        Write(writer, argument.Key, argument.Value, maxStringChars, maxArrayItems);
                    }
                    writer.WriteEndObject();
                }
                // The writer must be disposed, and so flushed, before the stream is read. That is
                // why this line sits after the inner using block.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static void Write(Utf8JsonWriter writer, string name, JsonElement value, int maxStringChars, int maxArrayItems)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    foreach (var property in value.EnumerateObject())
                    {
                        writer.WritePropertyName(property.Name);
                        Write(writer, property.Name, property.Value, maxStringChars, maxArrayItems);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    int index = 0, total = value.GetArrayLength();
                    foreach (var element in value.EnumerateArray())
                    {
                        // With 53 items and a maximum of 50, 50 items are written, then "... (+3
                        // more items)".
                        if (index++ >= maxArrayItems)
                        {
                            writer.WriteStringValue($"... (+{total - maxArrayItems} more items)");
                            break;
                        }
                        // Array elements carry no name, so a string inside an array is cut, never
                        // hashed as a script.
                        Write(writer, null, element, maxStringChars, maxArrayItems);
                    }
                    writer.WriteEndArray();
                    break;
                case JsonValueKind.String:
                    string text = value.GetString() ?? string.Empty;
                    // The name test applies at every object depth and ignores case.
                    if (string.Equals(name, "script", System.StringComparison.OrdinalIgnoreCase))
                        writer.WriteStringValue($"<script: {text.Length} characters, sha256 {Sha256(text).Substring(0, 12)}>");
                    else
                        writer.WriteStringValue(text.Length <= maxStringChars ? text : text.Substring(0, maxStringChars) + $"... (+{text.Length - maxStringChars} characters)");
                    break;
                default:
                    // Numbers, booleans and null are copied unchanged.
                    value.WriteTo(writer);
                    break;
            }
        }

        private static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
                return System.BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}

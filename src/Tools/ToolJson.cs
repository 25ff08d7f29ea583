using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Serializer options that write non-ASCII text unescaped and write doubles and floats in short
    /// form.
    /// </summary>
    public static class ToolJson
    {
        /// <summary>
        /// The relaxed encoder, which writes non-ASCII text as raw characters rather than as
        /// Unicode escapes.
        /// </summary>
        public static JavaScriptEncoder Encoder => JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

        private static JsonSerializerOptions Create()
        {
            // A copy of the SDK's options, with the relaxed encoder and the short-number converters.
            return WithShortNumbers(new JsonSerializerOptions(McpJsonUtilities.DefaultOptions) { Encoder = Encoder });
        }

        public static JsonSerializerOptions CamelCase()
        {
            return WithShortNumbers(new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Encoder = Encoder,
            });
        }

        private static JsonSerializerOptions WithShortNumbers(JsonSerializerOptions options)
        {
            // Inserted at the front so these converters take priority over any double or float
            // converter already present in the copied options.
            options.Converters.Insert(0, new ShortDoubleConverter());
            options.Converters.Insert(1, new ShortNullableDoubleConverter());
            options.Converters.Insert(2, new ShortFloatConverter());
            return options;
        }

        /// <summary>
        /// The shortest decimal text that parses back to exactly the double: 15 digits when they
        /// are enough, else 16 when they are enough, else 17, which always are.
        /// </summary>
        public static string Shortest(double value)
        {
            // G15 is tried first because it drops float noise; 0.1 + 0.2 prints as "0.3" in G15
            // but fails the round trip, so G17's "0.30000000000000004" is the one used.
            string candidate = value.ToString("G15", CultureInfo.InvariantCulture);
            if (double.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && parsed == value)
            {
                return candidate;
            }
            candidate = value.ToString("G16", CultureInfo.InvariantCulture);
            if (!double.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || parsed != value)
            {
                return value.ToString("G17", CultureInfo.InvariantCulture);
            }
            return candidate;
        }

        /// <summary>The float counterpart: the shortest text that parses back to exactly the value.</summary>
        public static string Shortest(float value)
        {
            // G9 always round-trips a float, just as G17 always does for a double.
            string candidate = value.ToString("G6", CultureInfo.InvariantCulture);
            if (float.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) && parsed == value)
            {
                return candidate;
            }
            candidate = value.ToString("G7", CultureInfo.InvariantCulture);
            if (!float.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || parsed != value)
            {
                return value.ToString("G9", CultureInfo.InvariantCulture);
            }
            return candidate;
        }

        /// <summary>
        /// Writes the shorter of the shortest round-trip text and, for a magnitude from 1e-6 up to
        /// 1e12, its 11-digit general form. NaN and infinities are written as the writer writes them.
        /// </summary>
        internal static void WriteDouble(Utf8JsonWriter writer, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                writer.WriteNumberValue(value);
                return;
            }
            string shortest = Shortest(value);
            // G11 may lose precision on purpose: 0.30000000000000004 prints as "0.3", which is
            // shorter and so wins. Outside the range, G11 could fall back to exponent form, so
            // only the exact text is used.
            string plain = System.Math.Abs(value) is >= 1e-6 and < 1e12
                               ? value.ToString("G11", CultureInfo.InvariantCulture)
                               : shortest;
            // Raw writing skips the writer's own formatting, so the text must already be valid
            // JSON; NaN and infinities were handled above for that reason.
            writer.WriteRawValue(plain.Length < shortest.Length ? plain : shortest);
        }

        /// <summary>
        /// The SDK's options with the relaxed encoder and the short-number converters.
        /// </summary>
        public static readonly JsonSerializerOptions Options = Create();
    }

    /// <summary>Writes a double as its short text (see <see cref="ToolJson.WriteDouble"/>).</summary>
    internal sealed class ShortDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // Numbers sent as strings are also accepted, read with the invariant culture so that
            // "1.5" parses the same on any machine.
            if (reader.TokenType == JsonTokenType.String)
            {
                return double.Parse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return reader.GetDouble();
        }

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            ToolJson.WriteDouble(writer, value);
        }
    }

    /// <summary>The nullable counterpart of <see cref="ShortDoubleConverter"/>.</summary>
    internal sealed class ShortNullableDoubleConverter : JsonConverter<double?>
    {
        public override double? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }
            return reader.TokenType == JsonTokenType.String
                       ? double.Parse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture)
                       : reader.GetDouble();
        }

        public override void Write(Utf8JsonWriter writer, double? value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            ToolJson.WriteDouble(writer, value.Value);
        }
    }

    /// <summary>The float counterpart of <see cref="ShortDoubleConverter"/>.</summary>
    internal sealed class ShortFloatConverter : JsonConverter<float>
    {
        public override float Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                return float.Parse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return reader.GetSingle();
        }

        public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                writer.WriteNumberValue(value);
                return;
            }
            writer.WriteRawValue(ToolJson.Shortest(value));
        }
    }
}

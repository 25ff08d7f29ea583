using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Learn
{
    /// <summary>Finite doubles are written as raw numbers in their round-trip ("R") form; NaN and infinities
    /// are written as strings. A string token is read back by parsing it.</summary>
    internal sealed class ShortDoubleJsonConverter : JsonConverter<double>
    {
        /// <summary>
        /// Strings are parsed with the invariant culture so a value written on one machine reads
        /// back the same under any locale.
        /// </summary>
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.String
                ? double.Parse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture)
                : reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // JSON has no literal for NaN or infinity, so these go out as strings, which Read
            // accepts back.
            if (double.IsNaN(value) || double.IsInfinity(value))
                writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
            else
                writer.WriteRawValue(value.ToString("R", CultureInfo.InvariantCulture), skipInputValidation: false);
        }
    }
}

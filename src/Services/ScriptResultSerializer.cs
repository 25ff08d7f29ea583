/*
 * Turns a script's return value into capped JSON text using System.Text.Json, with a ToString
 * fallback. Serialize writes through a Utf8JsonWriter into a CappedStream. When that stream fills,
 * its FullException tells Serialize to return the JSON prefix marked as truncated. Any other
 * exception makes Serialize return the value's invariant-culture ToString, cut at the same limit,
 * together with an error message. TypeName supplies a readable type label, and two converters
 * control how floating-point numbers are written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services
{
    /// <summary>Turns a script's return value into readable text for the model.</summary>
    internal static class ScriptResultSerializer
    {
        /// <summary>
        /// IgnoreCycles writes null where an object refers back to one already being written, so
        /// back-references do not throw. A graph nested deeper than 32 levels throws instead and
        /// lands on the ToString fallback.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            MaxDepth = 32,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters =
            {
                // Enums read as their names (TaskCompletionStatus.Completed, not 0).
                new JsonStringEnumConverter(),
                // Doubles and floats are written in their round-trip form.
                new ShortDoubleConverter(), new ShortSingleConverter()
            }
        };

        /// <summary>The result as text, plus its error when it could not be serialized at all.</summary>
        public sealed record Serialized(string Json, string Text, bool Truncated, string Error, string TypeName);

        public static Serialized Serialize(object value, int maxChars)
        {
            string typeName = value == null ? null : TypeName(value.GetType());
            // Null gets the JSON text "null" and no type name; it never reaches the stream.
            if (value == null)
                return new Serialized("null", null, false, null, null);
            // The limit is at least 16, so maxChars 0 or negative still allows a 16-unit start.
            // The stream counts UTF-8 bytes, while the fallback below counts string characters.
            int limit = Math.Max(16, maxChars);
            using (var buffer = new CappedStream(limit))
            {
                try
                {
                    // Bytes reach the CappedStream only when the writer flushes, so the cap is
                    // checked on those flushed writes, not on each token.
                    using (var writer = new Utf8JsonWriter(buffer))
                    {
                        JsonSerializer.Serialize(writer, value, value.GetType(), Options);
                    }
                    byte[] bytes = buffer.ToArray();
                    return new Serialized(Encoding.UTF8.GetString(bytes), null, false, null, typeName);
                }
                catch (CappedStream.FullException)
                {
                    // The buffer holds exactly limit bytes here, because CappedStream fills the
                    // remaining room before it throws.
                    byte[] bytes = buffer.ToArray();
                    string text = Encoding.UTF8.GetString(bytes) + "...";
                    return new Serialized(null, text, true,
                        "The result's JSON is longer than maxOutputChars (" + maxChars + "); only its start is in resultText.", typeName);
                }
                catch (Exception exception)
                {
                    string text;
                    try
                    {
                        // This fallback covers every failure other than the cap, for example a
                        // property getter that throws.
                        text = Convert.ToString(value, CultureInfo.InvariantCulture);
                        if (text != null && text.Length > limit) text = text.Substring(0, limit) + "...";
                    }
                    catch (Exception)
                    {
                        text = null;
                    }
                    string error = "The result (" + typeName + ") could not be serialized to JSON ("
                        + exception.GetType().Name + ": " + exception.Message
                        + "); resultText holds its ToString(). Return plain data: anonymous objects, lists, numbers and strings.";
                    return new Serialized(null, text, false, error, typeName);
                }
            }
        }

        private static string TypeName(Type type)
        {
            // Compiler-generated anonymous types are named only by this label.
            if (type.Name.Contains("AnonymousType")) return "anonymous object";
            if (!type.IsGenericType) return type.FullName ?? type.Name;
            // Generic names drop the arity suffix and recurse into their arguments, so
            // Dictionary<string, List<int>> becomes "Dictionary<String, List<Int32>>".
            return type.Name.Split('`')[0] + "<" + String.Join(", ", type.GetGenericArguments().Select(TypeName)) + ">";
        }

        /// <summary>A stream that refuses to grow past its limit, by throwing the one exception the caller distinguishes.</summary>
        private sealed class CappedStream : MemoryStream
        {
            private readonly int _limit;

            public CappedStream(int limit)
            {
                _limit = limit;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Worked example: with limit 16, Length 10 and count 8, room is 6. The stream
                // writes 6 bytes and throws, so it ends exactly at the limit.
                int room = _limit - (int)Length;
                if (count > room)
                {
                    if (room > 0) base.Write(buffer, offset, room);
                    throw new FullException();
                }
                base.Write(buffer, offset, count);
            }

            /// <summary>The stream is full: serialization stopped where the text would have exceeded its limit.</summary>
            public sealed class FullException : Exception
            {
            }
        }

        /// <summary>Writes doubles in their round-trip ("R") form; NaN and infinities as strings.</summary>
        private sealed class ShortDoubleConverter : JsonConverter<double>
        {
            public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                reader.GetDouble();

            public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    // JSON has no number for these, so they are written as strings.
                    writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                // The "R" text parses back to the same double, for example 0.1 writes as 0.1.
                // WriteRawValue emits it unquoted as a JSON number.
                writer.WriteRawValue(value.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        private sealed class ShortSingleConverter : JsonConverter<float>
        {
            public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                reader.GetSingle();

            public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
            {
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                // Formatting the float itself keeps single-precision digits, so 0.1f writes as 0.1
                // rather than the widened double 0.100000001490116.
                writer.WriteRawValue(value.ToString("R", CultureInfo.InvariantCulture));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer;

namespace TeklaMcpServer.Models
{
    // Shared output + input models for the DXF tools (read_dxf_file,
    // clone_dxf_region, inspect_drawing_cut).

    // ========================================================================
    // Input DTOs
    // ========================================================================

    /// <summary>
    /// Axis-aligned rectangle for `clone_dxf_region`. All fields optional.
    /// Keys that are not recognized are collected in UnknownKeys.
    /// </summary>
    public sealed record DxfRegionInputDto(
        double? MinX = null,
        double? MinY = null,
        double? MaxX = null,
        double? MaxY = null)
    {
        /// <summary>
        /// Keys that do not bind to MinX, MinY, MaxX or MaxY land here instead of being dropped, so
        /// the caller can reject or report them. It stays null when every key is recognized.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    // ========================================================================
    // Output DTOs — read_dxf_file
    // ========================================================================

    /// <summary>
    /// 2D coordinates in DXF units. DXF is 2D-only — no Z field.
    /// </summary>
    [JsonConverter(typeof(DxfXYJsonConverter))]
    public sealed record DxfXYDto(double X, double Y);

    /// <summary>
    /// Internal converter producing EXACTLY {"x":double,"y":double} with
    /// full round-trip precision.
    /// </summary>
    internal sealed class DxfXYJsonConverter : JsonConverter<DxfXYDto>
    {
        /// <summary>
        /// Reads the object that Write produces, and also tolerates extra keys, which are ignored.
        /// </summary>
        public override DxfXYDto Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Missing coordinates read as 0.0 rather than failing, so {} becomes (0, 0).
            double x = 0.0, y = 0.0;
            // ParseValue consumes the whole object, so the reader ends after the closing brace, as
            // a converter must leave it. A non-object token makes EnumerateObject throw.
            using (var doc = JsonDocument.ParseValue(ref reader))
            {
                foreach (var el in doc.RootElement.EnumerateObject())
                {
                    // Names match case-insensitively, so "X" and "x" both count. If a key appears
                    // twice, the last one wins.
                    if (string.Equals(el.Name, "x", StringComparison.OrdinalIgnoreCase))
                        x = el.Value.GetDouble();
                    else if (string.Equals(el.Name, "y", StringComparison.OrdinalIgnoreCase))
                        y = el.Value.GetDouble();
                }
            }
            return new DxfXYDto(x, y);
        }

        public override void Write(
            Utf8JsonWriter writer,
            DxfXYDto value,
            JsonSerializerOptions options)
        {
            // Full round-trip precision via the "R" format.
            writer.WriteStartObject();
            writer.WritePropertyName("x");
            // "R" with the invariant culture always gives a period as the decimal separator, so
            // the raw token stays valid JSON on any locale. Non-finite values such as NaN or
            // Infinity produce text that is not a JSON number, and with validation on, writing
            // that text throws.
            writer.WriteRawValue(value.X.ToString("R", CultureInfo.InvariantCulture), skipInputValidation: false);
            writer.WritePropertyName("y");
            writer.WriteRawValue(value.Y.ToString("R", CultureInfo.InvariantCulture), skipInputValidation: false);
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Drawing extents. Min / Max use the point converter; Width and Height
    /// are written through DxfNumberJsonConverter.
    /// </summary>
    public sealed record DxfExtentsDto(
        DxfXYDto                                  Min,
        DxfXYDto                                  Max,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))] double Width,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))] double Height
    );

    /// <summary>
    /// File-on-disk summary. SourceFormat and Pdfs are optional and
    /// default to null.
    /// </summary>
    public sealed record DxfFileInfoDto(
        string                            Path,
        long                              SizeBytes,
        string                            Version,
        string                            CodePage,
        string                            Encoding,
        string                            Units,
        int?                              InsUnits,
        DxfExtentsDto                     HeaderExtents,
        DxfXYDto                          Origin,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))] double Scale,
        int                               ModelSpaceEntities,
        int                               PaperSpaceEntitiesSkipped,
        string?                           SourceFormat = null,
        IReadOnlyList<string>?            Pdfs = null
    );
}

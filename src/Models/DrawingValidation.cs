/*
 * Defines JSON-facing records for DXF members, unpaired DXF lines and fin plate bolt lines and
 * copes. Member and unpaired lengths, plus member width and angle, are written through a converter
 * that emits invariant round-trip numbers and turns NaN or infinity into null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Datatype;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Only Length, Width and Angle go through the number converter, and ProfileCandidates is
    /// optional, defaulting to null when left out.
    /// </summary>
    public sealed record DxfMemberDto(
        int Index,
        DxfXYDto Start,
        DxfXYDto End,
        [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
        double Length,
        [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
        double Width,
        [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
        double Angle,
        string Layer,
        int Segments,
        IReadOnlyList<string> SourceLines,
        IReadOnlyList<string>? ProfileCandidates = null);

    /// <summary>
    /// Same start, end, layer and source-line shape as DxfMemberDto, but only Length uses the
    /// converter.
    /// </summary>
    public sealed record DxfUnpairedDto(
        DxfXYDto Start,
        DxfXYDto End,
        [property: System.Text.Json.Serialization.JsonConverter(typeof(DxfNumberJsonConverter))]
        double Length,
        string Layer,
        IReadOnlyList<string> SourceLines);

    /// <summary>
    /// Round-trip formatting for DXF coordinate doubles. "R" emits a string
    /// that round-trips to the same value; NaN and infinities are written
    /// as null.
    /// </summary>
    internal sealed class DxfNumberJsonConverter : System.Text.Json.Serialization.JsonConverter<double>
    {
        /// <summary>
        /// GetDouble accepts only a numeric token, so a null written for NaN or infinity would
        /// throw on read.
        /// </summary>
        public override double Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
            => reader.GetDouble();

        public override void Write(System.Text.Json.Utf8JsonWriter writer, double value, System.Text.Json.JsonSerializerOptions options)
        {
            // Checked first because "R" would format these as text such as NaN, which is not a
            // valid JSON number.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                writer.WriteNullValue();
                return;
            }
            // Invariant culture keeps the decimal point, so 0.1 is written as 0.1 and not 0,1, and
            // the raw text goes out as an unquoted number.
            writer.WriteRawValue(value.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}

namespace TeklaMcpServer.Models
{
    public sealed record FinPlateBoltLineDto(
        int Line,
        double FromFace,
        double FromSecondaryEnd,
        double FromPlateEnd);

    /// <summary>
    /// Stores the actual depth and length next to the required ones, along with a boolean GUID
    /// string.
    /// </summary>
    public sealed record FinPlateCopeDto(
        string Where,
        double Depth,
        double Length,
        double RequiredDepth,
        double RequiredLength,
        string BooleanGuid);
}

/*
 * Reads and writes points in plugin JSON declarations: PluginPoint holds three millimetre
 * coordinates, and its attribute makes System.Text.Json use PluginPointConverter for it. Reading
 * accepts either a three-number array or an object keyed x, y and z in any letter case, and
 * rejects anything else with a JsonException; writing always emits the object form.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>
/// A point as the plugin declaration writes it, in mm.
/// </summary>
[JsonConverter(typeof(PluginPointConverter))]
public sealed class PluginPoint
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>Reads a point written as {x, y, z} or [x, y, z]; writes it as an object.</summary>
public sealed class PluginPointConverter : JsonConverter<PluginPoint>
{
    public override PluginPoint Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        JsonElement root = doc.RootElement;
        // An array is taken only with exactly three numeric elements, so [1, 2] or ["1", 2, 3]
        // falls through to the final exception.
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 3
            && root.EnumerateArray().All(v => v.ValueKind == JsonValueKind.Number))
        {
            return new PluginPoint { X = root[0].GetDouble(), Y = root[1].GetDouble(), Z = root[2].GetDouble() };
        }
        if (root.ValueKind == JsonValueKind.Object)
        {
            // Coordinates the object leaves out stay 0, so {"x": 5} reads as (5, 0, 0); a repeated
            // key keeps its last value.
            var point = new PluginPoint();
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Number)
                    throw new JsonException($"a point coordinate {property.Name} must be a number.");
                // Case is folded, so "X" and "x" both set X.
                switch (property.Name.ToLowerInvariant())
                {
                    case "x": point.X = property.Value.GetDouble(); break;
                    case "y": point.Y = property.Value.GetDouble(); break;
                    case "z": point.Z = property.Value.GetDouble(); break;
                    default: throw new JsonException($"a point has x, y and z only (got {property.Name}).");
                }
            }
            return point;
        }
        throw new JsonException("a point is {x, y, z} or [x, y, z] in mm.");
    }

    public override void Write(
        Utf8JsonWriter writer, PluginPoint value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("x", value.X);
        writer.WriteNumber("y", value.Y);
        writer.WriteNumber("z", value.Z);
        writer.WriteEndObject();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>
/// One worked case the plugin must answer: what it is applied to, the numbers to give it, and what
/// is expected.
/// </summary>
public sealed class PluginTestCase
{
    public string Name { get; set; } = string.Empty;

    public string? Primary { get; set; }

    public List<string>? Secondaries { get; set; }

    public string? Layout { get; set; }

    public double? Angle { get; set; }

    public double? Slope { get; set; }

    public double? Roll { get; set; }

    /// <summary>Values by parameter name, over the defaults.</summary>
    public JsonElement? Values { get; set; }

    public PluginTestMaterials? Materials { get; set; }

    public List<PluginPoint>? PrimaryPoints { get; set; }

    public List<PluginPoint>? SecondaryPoints { get; set; }

    public List<PluginTestInput>? Inputs { get; set; }

    public string? Expect { get; set; }

    /// <summary>Text or an array of texts.</summary>
    [JsonConverter(typeof(TextOrListConverter))]
    public List<string>? ExpectMessage { get; set; }
}

/// <summary>Reads a single text or a list of texts; writes a single text where the list holds one.</summary>
public sealed class TextOrListConverter : JsonConverter<List<string>?>
{
    /// <summary>
    /// Set so a JSON null reaches Read and Write here, which map it to and from a null list.
    /// </summary>
    public override bool HandleNull => true;

    public override List<string>? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        JsonElement root = doc.RootElement;
        switch (root.ValueKind)
        {
            case JsonValueKind.String:
                // A JSON null inside the text becomes an empty string.
                return new List<string> { root.GetString() ?? string.Empty };
            // An array is accepted only when every entry is text; an empty array gives an empty
            // list.
            case JsonValueKind.Array when root.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String):
                return root.EnumerateArray().Select(v => v.GetString() ?? string.Empty).ToList();
            case JsonValueKind.Null:
                return null;
            default:
                throw new JsonException("expectMessage is a text or a list of texts.");
        }
    }

    public override void Write(
        Utf8JsonWriter writer, List<string>? value, JsonSerializerOptions options)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        // A one-item list is written as a bare text, so ["a"] read in is saved as "a".
        if (value.Count == 1) { writer.WriteStringValue(value[0]); return; }
        writer.WriteStartArray();
        foreach (string text in value) writer.WriteStringValue(text);
        writer.WriteEndArray();
    }
}

public sealed class PluginTestMaterials
{
    public string? Primary { get; set; }

    public string? Secondary { get; set; }
}

/// <summary>
/// One thing the case is applied to, named by points: a line's two ends, a point, or a list.
/// </summary>
public sealed class PluginTestInput
{
    /// <summary>line, point, or points.</summary>
    public string? Type { get; set; }

    public string? Profile { get; set; }

    public string? Material { get; set; }

    public PluginPoint? From { get; set; }

    public PluginPoint? To { get; set; }

    public PluginPoint? Point { get; set; }

    public PluginPoint? At { get; set; }

    public List<PluginPoint>? Points { get; set; }

    /// <summary>A case's own reference point — its <c>point</c> if it gives one, else its <c>at</c>.</summary>
    [JsonIgnore]
    public PluginPoint? PointGiven => Point ?? At;

    /// <summary>The two ends a case gives a profile: a line's own, or a two-point list; otherwise none.</summary>
    [JsonIgnore]
    public List<PluginPoint>? Ends
    {
        get
        {
            // A line's own from and to take precedence over a points list.
            if (From is not null && To is not null) return new List<PluginPoint> { From, To };
            // A two-point list counts as ends only when a profile is named; any other count gives
            // none.
            if (Profile is not null && Points is { Count: 2 }) return Points;
            return null;
        }
    }
}

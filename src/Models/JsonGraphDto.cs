/*
 * Defines the node-link graph envelope and a write-only converter for domain node or edge
 * metadata. The converter turns the value into a JSON tree using the same options, strips fields
 * the envelope already carries and any empty arrays, then writes what remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Models;

internal sealed class GraphMetadataConverter<T> : JsonConverter<T>
{
    // The envelope owns these, so metadata must not repeat them.
    private static readonly string[] Repeated = typeof(T) == typeof(StructureEdge)
        ? new[] { "key", "source", "target", "relation", "name" }
        : new[] { "description" };

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException("Graph metadata is written only.");

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // A null value, or one that does not serialise to a JSON object, is written as JSON null.
        if (JsonSerializer.SerializeToNode(value, options) is not JsonObject metadata)
        { writer.WriteNullValue(); return; }
        foreach (var name in Repeated)
            metadata.Remove(options.PropertyNamingPolicy?.ConvertName(Capitalise(name)) ?? name);
        // Keys are copied to a list first because removing entries while enumerating would change
        // the object.
        foreach (var property in metadata.Where(p => p.Value is JsonArray array && array.Count == 0)
            .Select(p => p.Key).ToList())
            metadata.Remove(property);
        metadata.WriteTo(writer, options);
    }

    private static string Capitalise(string name) =>
        char.ToUpperInvariant(name[0]) + name.Substring(1);
}

public sealed record JsonGraphDto(
    bool Directed,
    string Type,
    string Label,
    IReadOnlyDictionary<string, JsonGraphNodeDto> Nodes,
    IReadOnlyList<JsonGraphEdgeDto> Edges);

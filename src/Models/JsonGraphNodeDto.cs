using System.Text.Json.Serialization;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Models;

/// <summary>
/// NetworkX-style node-link node. <c>Metadata</c> is the domain node
/// ALONE (no wrapping key) — the envelope is the identity so metadata only
/// carries descriptive fields.
/// </summary>
public sealed record JsonGraphNodeDto(
    string Label,
    [property: JsonConverter(typeof(GraphMetadataConverter<StructureNode>))] StructureNode Metadata);

/*
 * An edge in a node-link graph, whose domain edge is written as metadata without the fields the
 * envelope repeats.
 */
using System.Text.Json.Serialization;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Models;

public sealed record JsonGraphEdgeDto(
    string Id,
    string Source,
    string Target,
    string Relation,
    bool Directed,
    string Label,
    [property: JsonConverter(typeof(GraphMetadataConverter<StructureEdge>))] StructureEdge Metadata);

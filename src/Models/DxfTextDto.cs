using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>Text entity parsed from a DXF drawing.</summary>
public sealed record DxfTextDto(
    string Type,
    string Text,
    string Layer,
            DxfXYDto At,
    [property: JsonConverter(typeof(DxfNumberJsonConverter))] double Height,
    [property: JsonConverter(typeof(DxfNumberJsonConverter))] double Rotation,
    string? Block = null,
    int? Insert = null);

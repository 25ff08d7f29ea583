using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// One handle's slot change, with its position before and after.
/// </summary>
public sealed record HandlePointChangeDto(
    int Index,
    PointDto Before,
    PointDto After,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Chamfer = null);

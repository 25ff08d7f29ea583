using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>Full detail of a single tool, as returned by describe_tool.</summary>
public sealed record ToolDescriptionDto(string Tool, string Group,
    bool Advertised, string Description, System.Text.Json.JsonElement InputSchema);

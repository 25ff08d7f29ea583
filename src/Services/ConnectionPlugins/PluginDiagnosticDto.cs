namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>
/// Transport DTO for converting Microsoft.CodeAnalysis.Diagnostic
/// into a serialisable MCP tool result.
/// </summary>
public sealed record PluginDiagnosticDto(
    string Severity,
    string Id,
    string File,
    int? Line,
    int? Column,
    string Message);

namespace TeklaMcpServer.Models;

/// <summary>Dropped GUID with human-readable reason (wrong type, not found, etc.).</summary>
public sealed record UnresolvedPartDto(string Part, string Reason);

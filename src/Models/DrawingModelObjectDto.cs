namespace TeklaMcpServer.Models;

/// <summary>One Tekla model object linked from a drawing element.</summary>
public sealed record DrawingModelObjectDto(
    string Type,
    string Name,
    string Profile,
    string Material,
    string AssemblyMark,
    string Guid,
    string? Error = null);

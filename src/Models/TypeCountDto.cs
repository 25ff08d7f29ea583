namespace TeklaMcpServer.Models;

/// <summary>
/// One row of a by-type-name count: <c>modelObjectType="Part"</c> with
/// the count of selected objects of that type.
/// </summary>
public sealed record TypeCountDto(
    string? ModelObjectType,
    int Count);

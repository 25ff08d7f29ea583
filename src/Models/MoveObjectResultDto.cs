/*
 * Outcome record for one moved object, with optional reference points before, expected and after
 * the move.
 */
namespace TeklaMcpServer.Models;

using System.Text.Json.Serialization;

/// <summary>
/// MovedWithAssembly is outside the constructor, so it is set only through an object initializer or
/// a with-expression.
/// </summary>
public sealed record MoveObjectResultDto(
    string Guid,
    bool Success,
    string Message,
    string Type,
    PointDto? ReferenceBefore = null,
    PointDto? ReferenceExpected = null,
    PointDto? ReferenceAfter = null)
{
    /// <summary>
    /// Omitted (not serialized) when <see langword="null"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MovedWithAssembly { get; init; }
}

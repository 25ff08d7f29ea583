/*
 * Immutable records describing model objects: a brief summary, a full property snapshot, and named
 * properties that went unread with a reason.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// The last four parameters default to null, so callers may omit them.
/// </summary>
public sealed record ObjectSummaryDto(
    string Guid,
    int Id,
    string ModelObjectType,
    string Name,
    string Class,
    string Profile,
    string Material,
    int? Number = null,
    string Role = null,
    string At = null,
    string RoleSource = null);

public sealed record UnreadPropertyDto(
    string Name,
    string Reason);

public sealed record ObjectPropertiesDto(
    string Guid,
    int Id,
    string ModelObjectType,
    string Name,
    string Class,
    string Profile,
    string Material,
    string Finish,
    IReadOnlyDictionary<string, string> UserProperties,
    IReadOnlyDictionary<string, object> ReportProperties)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it is set through an object initializer
    /// and stays null when left out.
    /// </summary>
    public IReadOnlyList<UnreadPropertyDto> Unread { get; init; }
}

/*
 * Immutable value record describing one part by role, identifiers, name, profile and class.
 */
namespace TeklaMcpServer.Models;

/// <summary>
/// Only Name and Class are nullable.
/// </summary>
public sealed record BoltedPartDto(
    string Role, string Guid, int Id, string? Name, string Profile, string? Class);

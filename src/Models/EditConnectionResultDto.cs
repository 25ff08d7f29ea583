using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of updating an AI connection library entry.
/// </summary>
/// <param name="Success">Whether the request was applied.</param>
/// <param name="Name">Saved connection name.</param>
/// <param name="Before">Previous entry.</param>
/// <param name="After">Saved entry.</param>
/// <param name="ChangedPaths">Fields changed.</param>
/// <param name="DryRun">True when no write occurred.</param>
/// <param name="Deleted">True when a delete was performed.</param>
/// <param name="Written">True when the library file was written.</param>
/// <param name="LibraryPath">Library file path.</param>
/// <param name="Checked">Optional supplied freshness token.</param>
/// <param name="Message">Failure reason or concise note.</param>
public sealed record EditConnectionResultDto(
    bool Success,
    string Name,
    ConnectionEntryDto? Before,
    ConnectionEntryDto? After,
    IReadOnlyList<string> ChangedPaths,
    bool DryRun,
    bool Deleted,
    bool Written,
    string? LibraryPath,
    string? Checked,
    string? Message);

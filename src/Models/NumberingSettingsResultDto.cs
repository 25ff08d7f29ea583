namespace TeklaMcpServer.Models;

/// <summary>
/// Result of a numbering-settings read or write operation.
/// </summary>
/// <param name="Action">Action performed.</param>
/// <param name="Settings">Numbering settings read from or written to the model.</param>
/// <param name="Message">Human-readable operation result message.</param>
public sealed record NumberingSettingsResultDto(
    string? Action,
    NumberingSettingsDto? Settings,
    string? Message);

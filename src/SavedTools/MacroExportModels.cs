/*
 * Two immutable records carry the settings for an export and the outcome it reports.
 */
namespace TeklaMcpServer.SavedTools;

/// <summary>
/// Leaving out both arguments gives Overwrite false and a null FileName.
/// </summary>
public sealed record MacroExportOptions(bool Overwrite = false, string? FileName = null);

public sealed record MacroExportResult(
    bool Success,
    string? Path,
    string? Sha256,
    string? Source,
    System.Collections.Generic.IReadOnlyList<string> Diagnostics,
    System.Collections.Generic.IReadOnlyList<string> Notes,
    string? Message);

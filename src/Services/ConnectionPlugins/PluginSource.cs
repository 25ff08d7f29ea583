using System;

namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>
/// The provenance of one file a plugin carries.
/// </summary>
public sealed class PluginSource
{
    /// <summary>
    /// Defaults to "other" when the declaration gives no kind.
    /// </summary>
    public string Kind { get; set; } = "other";

    /// <summary>The file's path inside the plugin folder.</summary>
    public string File { get; set; } = string.Empty;

    public string? Note { get; set; }

    /// <summary>
    /// Size of the file; 0 when not recorded.
    /// </summary>
    public long Bytes { get; set; }

    /// <summary>
    /// Null when no digest was recorded.
    /// </summary>
    public string? Sha256 { get; set; }

    public DateTime? AddedUtc { get; set; }
}

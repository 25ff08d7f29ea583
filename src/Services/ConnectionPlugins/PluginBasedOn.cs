namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>
/// The revision of a saved plugin another one has been built from: the plugin's name, where it
/// resolves, the revision number, its owner and the hash of that revision.
/// </summary>
public sealed class PluginBasedOn
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Empty by default, like Name, rather than null.
    /// </summary>
    public string Scope { get; set; } = string.Empty;

    public int Revision { get; set; }

    public string? Owner { get; set; }

    /// <summary>
    /// Null when no hash was recorded for that revision.
    /// </summary>
    public string? Hash { get; set; }
}

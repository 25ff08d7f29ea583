namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>
/// What one input asks the engineer to pick.
/// </summary>
public sealed class PluginInput
{
    public string Type { get; set; } = string.Empty;

    public string Prompt { get; set; } = string.Empty;

    /// <summary>
    /// Null means the declaration did not say, which is not the same as false.
    /// </summary>
    public bool? Optional { get; set; }
}

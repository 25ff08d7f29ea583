using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// One discovered plugin folder: where it lives, its parsed definition, its script text and its
    /// sidecar picture. <see cref="LoadError"/> is set instead of throwing when the definition,
    /// script or picture cannot be read.
    /// </summary>
    public sealed record PluginEntry(PluginLocation Location, string Name, string Folder, PluginDefinition Definition, string Code, string PictureJson, string ContentHash, string LoadError = null);

}

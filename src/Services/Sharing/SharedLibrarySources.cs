using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.OfficeCatalog;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>The three libraries a shared-library search reads: connection plug-ins, the office catalog and
    /// the saved connections, with the settings that place them.</summary>
    public sealed record SharedLibrarySources(
        ConnectionPluginSettings Plugins,
        OfficeCatalogSettings Catalog,
        ConnectionLibrarySettings Library);
}

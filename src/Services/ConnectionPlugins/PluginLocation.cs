namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Where a plugin came from: its scope, its folder and, for a project plugin, the project name.
    /// </summary>
    public sealed record PluginLocation(string Scope, string Folder, string ProjectName = null)
    {
        /// <summary>
        /// Init-only, so these flags are set only when the record is created or copied with a
        /// with-expression.
        /// </summary>
        public bool Shared { get; init; }

        public bool Offline { get; init; }

        public string OfflineNote { get; init; }
    }
}

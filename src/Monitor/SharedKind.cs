namespace TeklaMcpServer.Monitor
{
    internal enum SharedKind
    {
        /// <summary>
        /// Plugin is the zero value, so a default SharedKind means Plugin.
        /// </summary>
        Plugin,
        SavedTool,
        OfficeCatalog,
    }
}

namespace TeklaMcpServer.Config
{
    /// <summary>The areas whose entries are approved automatically or wait for the user.</summary>
    public enum ApprovalArea
    {
        ConnectionPlugins,
        OfficeCatalog,
        SavedTools,
        Lessons,
    }
}

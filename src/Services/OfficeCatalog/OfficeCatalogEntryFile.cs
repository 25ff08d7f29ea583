namespace TeklaMcpServer.Services.OfficeCatalog
{
    public sealed class OfficeCatalogEntryFile { }
    public sealed class OfficeCatalogProperties { }
    public sealed class OfficeCatalogEnsureOutcome { }
    public sealed class OfficeCatalogCaptureOutcome { }
}

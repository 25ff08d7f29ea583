namespace TeklaMcpServer.Semantic
{
    public sealed class AttributeCatalog { }
    public sealed class AttributeCatalogResult { }
}

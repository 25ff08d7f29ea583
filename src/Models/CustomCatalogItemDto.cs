using System;

namespace TeklaMcpServer.Models
{
    /// <summary>A component/custom component registered in this model's catalog.</summary>
    public sealed record CustomCatalogItemDto(
        string Name,
        string UiName,
        string CatalogType,
        int? Version);
}

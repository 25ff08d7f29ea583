using System;

namespace TeklaMcpServer.Models
{
    /// <summary>Outcome of exporting an attetype0 CustomComponent to a real Tekla .UEL file.</summary>
    public sealed record ExportCustomComponentResultDto(
        bool Success,
        string Name,
        string CatalogType,
        int? Version,
        string UelFile,
        long? UelBytes,
        bool Replaced,
        string InpFile,
        string InpSource,
        string Message);
}

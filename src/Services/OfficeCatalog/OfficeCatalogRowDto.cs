using System;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    /// <summary>
    /// One office catalog entry as a list row: what it is, where it is kept, its revision and
    /// approval, who recorded and who holds it, its state in words, a summary of its properties,
    /// and the load error of an entry that cannot be read.
    /// </summary>
    public sealed class OfficeCatalogRowDto
    {
        public string Kind { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public int? Revision { get; set; }
        public string? Approval { get; set; }
        public string? Author { get; set; }
        public string? Owner { get; set; }
        public string? OwnerName { get; set; }
        public string? AuthorCheck { get; set; }
        public string? State { get; set; }
        public DateTime? UpdatedUtc { get; set; }
        public string? Summary { get; set; }
        public string? Error { get; set; }
    }
}

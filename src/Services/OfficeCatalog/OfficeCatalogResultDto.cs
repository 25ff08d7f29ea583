using System;
using System.Collections.Generic;
using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    /// <summary>
    /// The answer of the office_catalog tool: the action and its outcome, the entry it touched
    /// (where it is kept, its revision, approval and holder), and what the action lists, shows or made.
    /// </summary>
    public sealed class OfficeCatalogResultDto
    {
        public string Action { get; set; } = string.Empty;
        public bool Success { get; set; }
        public bool DryRun { get; set; }
        public string? Message { get; set; }
        public string? Kind { get; set; }
        public string? Name { get; set; }
        public string? Scope { get; set; }
        public int? Revision { get; set; }
        public string? Approval { get; set; }
        public string? Owner { get; set; }
        public string? OwnerName { get; set; }
        public string? AuthorCheck { get; set; }
        public string? Folder { get; set; }
        public string? ContentHash { get; set; }
        public OfficeCatalogEntryFile? Entry { get; set; }
        public List<OfficeCatalogRowDto>? Entries { get; set; }
        public List<string>? Files { get; set; }
        public string? NativeText { get; set; }
        public List<OfficeCatalogRevisionDto>? Revisions { get; set; }
        public Dictionary<string, string>? Diff { get; set; }
        public List<BoltSizeRowDto>? BoltTable { get; set; }
        public List<CatalogLineDto>? Lines { get; set; }
        public List<BoltReplacementDto>? Replacements { get; set; }
        public List<OfficeCatalogCapturedDto>? Captured { get; set; }
        public Dictionary<string, int>? Counts { get; set; }
        public string? OutputFolder { get; set; }
        public List<string>? Notes { get; set; }
    }

    /// <summary>One stored revision of an office catalog entry, newest first in a list.</summary>
    public sealed class OfficeCatalogRevisionDto
    {
        public int Revision { get; set; }
        public DateTime? UpdatedUtc { get; set; }
        public string? Author { get; set; }
        public string? RecordedBy { get; set; }
        public bool Current { get; set; }
    }
}

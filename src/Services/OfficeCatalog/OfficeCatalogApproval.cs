using System;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    /// <summary>
    /// One approval record of an office-catalog item: its scope, kind, name and folder, the
    /// approved revision and content hash, who approved it and when, and whether the approval
    /// was automatic or has been revoked.
    /// </summary>
    public sealed class OfficeCatalogApproval
    {
        public string Scope { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Folder { get; set; } = string.Empty;
        /// <summary>
        /// Revision and ContentHash together identify the exact content that was approved.
        /// </summary>
        public int Revision { get; set; }
        public string ContentHash { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        public DateTime ApprovedUtc { get; set; }
        public bool Auto { get; set; }
        /// <summary>
        /// Revoked keeps the record rather than deleting it.
        /// </summary>
        public bool Revoked { get; set; }
        public string Owner { get; set; }
        public string Author { get; set; }
        public string AuthorCheck { get; set; }
    }
}

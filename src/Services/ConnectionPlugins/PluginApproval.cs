/*
 * Carries one approval as a settable property bag with no logic; Scope, Folder, Name, ContentHash
 * and ApprovedBy start empty, not null.
 */
using System;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>A recorded decision about one connection plug-in file.</summary>
    public sealed class PluginApproval
    {
        public string Scope { get; set; } = string.Empty;
        public string Folder { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string ContentHash { get; set; } = string.Empty;
        /// <summary>
        /// Author and AuthorCheck start null, unlike the text fields above.
        /// </summary>
        public string Author { get; set; }
        public string AuthorCheck { get; set; }
        public int Revision { get; set; }
        /// <summary>
        /// Until assigned this is DateTime.MinValue, with no UTC kind set.
        /// </summary>
        public DateTime ApprovedUtc { get; set; }
        public string ApprovedBy { get; set; } = string.Empty;
        public bool Auto { get; set; }
        public bool Revoked { get; set; }
        public string Owner { get; set; }
    }
}

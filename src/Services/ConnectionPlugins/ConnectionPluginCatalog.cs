using System.Collections.Generic;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// One operation's answer: what the operation did, and one line per plug-in,
    /// or the blank template.
    /// </summary>
    public sealed class ConnectionPluginCatalogDto
    {
        public string Operation { get; set; } = string.Empty;
        public List<CatalogLineDto> Lines { get; set; } = new List<CatalogLineDto>();
        public bool DryRun { get; set; }
        /// <summary>
        /// Filled only for the blank-template answer; otherwise null.
        /// </summary>
        public Dictionary<string, string> Template { get; set; }
        public string ImportFolder { get; set; }
        public string ImportFile { get; set; }
        public string ImportText { get; set; }
        /// <summary>
        /// Null when the operation reports no steps.
        /// </summary>
        public List<string> Steps { get; set; }
    }

    /// <summary>One line of a catalog answer.</summary>
    public sealed class CatalogLineDto
    {
        public string Kind { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Detail and Suggestions stay null when a line has nothing to add.
        /// </summary>
        public string Detail { get; set; }
        public List<string> Suggestions { get; set; }
    }
}

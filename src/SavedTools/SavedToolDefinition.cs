using System;
using System.Collections.Generic;
using System.Text.Json;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.SavedTools
{
    /// <summary>
    /// The on-disk description of a saved Tekla tool: a name, a description, parameters and a
    /// script. Stored so a tool survives a server restart.
    /// </summary>
    public sealed class SavedToolDefinition
    {
        /// <summary>
        /// The defaults below give older or partial files usable values after deserialization.
        /// </summary>
        public int FormatVersion { get; set; } = 1;
        public string Name { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// A file that omits the category is read as a report.
        /// </summary>
        public string Category { get; set; } = "report";
        public List<SavedToolParameter> Parameters { get; set; } = new List<SavedToolParameter>();
        public string Script { get; set; } = string.Empty;

        /// <summary>
        /// Whether the tool declares that it writes. An older file simply omits it.
        /// </summary>
        public bool Writes { get; set; }

        /// <summary>The references the script may load, raw; empty loads none.</summary>
        public string References { get; set; }

        /// <summary>
        /// Both dates default to DateTime.MinValue when the file omits them.
        /// </summary>
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        /// <summary>Who or what created it, for example "example" for an installed example.</summary>
        public string CreatedBy { get; set; }

        // Provenance, carried on the definition rather than only in the approval record, so an
        // approved copy still says who owns and wrote it.
        public string Owner { get; set; }
        /// <summary>
        /// These are stored with the definition, so a copy kept in approved-tools still shows the
        /// owner and author even when the source is gone.
        /// </summary>
        public string OwnerName { get; set; }
        public string Author { get; set; }
        public string AuthorName { get; set; }
        public SharedBasedOn BasedOn { get; set; }

        /// <summary>Number of saves that produced this definition. Does not decide approval.</summary>
        public int Revision { get; set; } = 1;
    }

    /// <summary>One named input of a saved tool.</summary>
    public sealed class SavedToolParameter
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>string, number, integer or boolean.</summary>
        public string Type { get; set; } = "number";
        public string Description { get; set; } = string.Empty;
        public bool Required { get; set; }
        /// <summary>The value used when the caller gives none.</summary>
        public JsonElement? Default { get; set; }
        /// <summary>
        /// Null means no bound on that side.
        /// </summary>
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        /// <summary>
        /// Null means the value may be anything of the declared type.
        /// </summary>
        public List<string> Enum { get; set; }
        /// <summary>Unit of the value, for display.</summary>
        public string Unit { get; set; }
    }
}

/*
 * Data shapes for a listing of saved tools. ListSavedToolsResultDto carries an outcome flag and
 * message, optional notes, the tool summaries and the folders that were scanned. Each
 * SavedToolSummaryDto describes one saved tool: its names, scope, approval and state, its
 * ownership and origin, its input names, its location, and whether it is registered, shadowed or
 * failed to load. Nullable properties marked WhenWritingNull are left out of the JSON when null,
 * while non-nullable ones are always written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services.Sharing;
namespace TeklaMcpServer.Models
{
    public sealed class SavedToolSummaryDto
    {
        public string Name { get; set; } = string.Empty;

        public string McpToolName { get; set; } = string.Empty;

        public string Scope { get; set; } = string.Empty;

        /// <summary>
        /// Approval reads "pending" unless it is set, while the other required strings default to
        /// empty.
        /// </summary>
        public string Approval { get; set; } = "pending";

        public string State { get; set; } = string.Empty;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Title { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Category { get; set; }

        public bool Writes { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Owner { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? OwnerName { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Author { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AuthorCheck { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? WaitingFor { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SharedBasedOn? BasedOn { get; set; }

        /// <summary>
        /// Inputs starts as an empty list, so it is written as an empty array rather than null.
        /// </summary>
        public List<string> Inputs { get; set; } = new List<string>();

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Revision { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? UpdatedUtc { get; set; }

        /// <summary>
        /// The default location has an empty scope and folder and a null project and path, so the
        /// record's own attributes leave those two out of the JSON.
        /// </summary>
        public SavedToolLocationDto Location { get; set; } = new SavedToolLocationDto(string.Empty, null, string.Empty, null);

        public bool Registered { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ShadowedBy { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LoadError { get; set; }
    }

    public sealed class ListSavedToolsResultDto
    {
        /// <summary>
        /// Success starts true, so a failed listing must set it to false explicitly.
        /// </summary>
        public bool Success { get; set; } = true;

        public string Message { get; set; } = string.Empty;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ProjectNote { get; set; }

        /// <summary>
        /// Notes stays null, and so is absent from the output, until a list is assigned.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Notes { get; set; }

        public List<SavedToolSummaryDto> Tools { get; set; } = new List<SavedToolSummaryDto>();

        public List<SavedToolLocationDto> Folders { get; set; } = new List<SavedToolLocationDto>();
    }
}

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer.SavedTools;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Outcome of the approval check for a saved tool, relative to the current file on disk
    /// (<see cref="MatchesCurrentContent"/>).
    /// </summary>
    public sealed record SavedToolApprovalDto(
        string ContentHash,
        int Revision,
        System.DateTime ApprovedUtc,
        string? ApprovedBy,
        bool MatchesCurrentContent);

    /// <summary>
    /// The definition of a saved tool, for inspection/debugging.
    /// </summary>
    public sealed class GetSavedToolResultDto
    {
        /// <summary>
        /// Starts true; a failure result has to set it to false explicitly.
        /// </summary>
        public bool Success { get; set; } = true;
        public string Message { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string McpToolName { get; set; } = string.Empty;
        /// <summary>
        /// Placeholder location with empty strings and nulls, so the property is never null and is
        /// always written, even when the lookup failed.
        /// </summary>
        public SavedToolLocationDto Location { get; set; } = new("", null, "", null);
        /// <summary>
        /// Defaults to "pending" until a caller sets it, so a result never claims approval it has
        /// not checked.
        /// </summary>
        public string Approval { get; set; } = "pending";
        public string ContentHash { get; set; } = string.Empty;

        /// <summary>
        /// The approval record, or <c>null</c> when the file has never been approved.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SavedToolApprovalDto? ApprovalRecord { get; set; }

        /// <summary>
        /// The definition and schema are omitted from the JSON when they could not be produced,
        /// instead of being written as null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SavedToolDefinition? Definition { get; set; }

        /// <summary>
        /// Nullable struct: the attribute skips it only when it holds no value, so a present
        /// JsonElement is always written, even one whose ValueKind is Null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public JsonElement? InputSchema { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ShadowedBy { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LoadError { get; set; }

        /// <summary>
        /// Initialized empty so the list is always written as an array and never as null.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// Result of deleting a saved tool.
    /// </summary>
    public sealed record DeleteSavedToolResultDto(
        bool Success,
        string Message,
        string Name,
        SavedToolLocationDto? Location,
        bool ApprovalRevoked);

    /// <summary>
    /// Execution envelope echoed back when running a saved tool.
    /// </summary>
    public sealed record SavedToolRunInfoDto(
        string Name,
        string McpToolName,
        string Scope,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Project,
        int Revision,
        string ContentHash,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] System.DateTime? ApprovedUtc,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ApprovedBy,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Arguments);

    /// <summary>
    /// A script diagnostic with its severity and optional source position.
    /// </summary>
    public sealed record ScriptDiagnosticDto(
        string Severity,
        string Id,
        string Message,
        int? Line,
        int? Column);
}

/*
 * Data shapes for saving a tool and reporting the result. SavedToolParameterInputDto describes one
 * input parameter, with every field optional. SavedToolLocationDto says where a tool is stored and
 * is also used by the saved-tool listing. SaveToolResultDto returns the outcome; its nullable
 * members are omitted when null, while Warnings is always written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services.Sharing;
namespace TeklaMcpServer.Models
{
    public sealed record SavedToolParameterInputDto(
        string? Name = null,
        string? Type = null,
        string? Description = null,
        bool Required = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] System.Text.Json.JsonElement? Default = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Minimum = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Maximum = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Enum = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Unit = null)
    {
        /// <summary>
        /// On reading, any JSON property that matches no declared parameter is collected here under
        /// its own key; on writing, the entries are emitted again as top-level properties.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>
    /// Project and Path are omitted when null; Scope and Folder are always written.
    /// </summary>
    public sealed record SavedToolLocationDto(string Scope, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Project, string Folder, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Path);

    public sealed class SaveToolResultDto
    {
        /// <summary>
        /// Success defaults to false, unlike the listing result, so a save only reports success
        /// once it is set.
        /// </summary>
        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string McpToolName { get; set; } = string.Empty;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SavedToolLocationDto? Location { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Revision { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ContentHash { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Approval { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Owner { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SharedBasedOn? BasedOn { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ScriptRunResultDto? Review { get; set; }

        public List<string> Warnings { get; set; } = new List<string>();
    }
}

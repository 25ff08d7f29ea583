using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One item of the write tools' shared <c>changes</c> array (<c>modify_selected_property</c>,
    /// <c>modify_objects_properties</c>). Combines the two addressing modes discriminated on presence:
    /// batch mode addresses an object by its <c>Guid</c>, single-object mode mutates the selection — no
    /// <c>Guid</c>.
    /// </summary>
    /// <remarks>
    /// <para><c>Set</c> holds the target property values (string → JSON value); <c>UnknownKeys</c>
    /// absorbs any other keys of the incoming JSON object.</para>
    /// </remarks>
    public sealed record ObjectPropertyChangeDto(
        string? Guid = null,
        Dictionary<string, JsonElement>? Set = null)
    {
        /// <summary>
        /// System.Text.Json puts every incoming key other than Guid and Set here, so a misspelled
        /// key like "set" lands in this dictionary instead of being dropped silently; it stays null
        /// when no extra keys arrive.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }
}

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One field of a modify_* call's dry-run preview: how the shared property validation resolved the
    /// write, so the caller sees what WOULD happen before committing.
    /// </summary>
    /// <remarks>
    /// <para><c>Before</c> is the current value, <c>Requested</c> the decoded/converted value to be written.
    /// The optional members are omitted from the JSON when they are null.</para>
    /// </remarks>
    public sealed record PropertyWriteFieldDto(
        string Path,
        string DeclaredType,
        string Kind,
        JsonElement? Before,
        JsonElement? Requested,
        bool Changes,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? AllowedValues = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? Access = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        JsonElement? ReadBack = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? ReadBackMatches = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        JsonElement? RestoredReadBack = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? Restored = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? Note = null);
}

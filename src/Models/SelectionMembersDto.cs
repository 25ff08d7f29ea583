using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// #306 — payload for selection.members. The model selection is the
    /// primary input; the plugin resolves it to model object ids.
    /// </summary>
    public sealed record SelectionMembersDto(
        int Count,
        int Selected,
        IReadOnlyList<int> Ids,
        [property: JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        bool? Truncated,
        string Hint);
}

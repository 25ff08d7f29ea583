using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The location breakdown of a drawing's parts: whether it succeeded, the action taken, a
    /// message, the sites found and any notes.
    /// </summary>
    public sealed record LocationBreakdownResultDto(
        bool Success,
        string Action,
        string Message,
        IReadOnlyList<LocationSiteDto>? Sites,
        IReadOnlyList<string>? Notes)
    {
        /// <summary>
        /// Suggested storeys for the breakdown. Left out of the JSON when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<SuggestedStoreyDto>? SuggestedStoreys { get; init; }

        /// <summary>
        /// Where the suggestion came from, in one line. Left out of the JSON when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SuggestedFrom { get; init; }
    }

    /// <summary>
    /// One MarkSpec piece: a Field reference (a part mark field name), a literal Text,
    /// or a Newline/Space. Set exactly one per element in practice.
    /// </summary>
    public sealed record MarkElementDto(
        [property: System.ComponentModel.Description("A part mark field name from obdedor_describe_mark_fields, e.g. \"Profile\".")] string? Field = null,
        [property: System.ComponentModel.Description("A literal text, shown as typed (e.g. \"L=\" or \" mm\").")] string? Text = null,
        [property: System.ComponentModel.Description("true for a line break.")] bool? Newline = default,
        [property: System.ComponentModel.Description("true for a single space.")] bool? Space = default)
    {
        /// <summary>
        /// Keys of the part-mark expression that the server does not model. Preserved when reading
        /// and written back unchanged on a save.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>
    /// The font of a label or part mark.
    /// </summary>
    public sealed record MarkFontDto(
        [property: System.ComponentModel.Description("Font name, e.g. \"Arial\".")] string? Name = null,
        [property: System.ComponentModel.Description("Text height in paper mm, above 0 and at most 100.")] double? Height = default,
        [property: System.ComponentModel.Description("A Tekla drawing colour: Black, Red, Green, Blue, Cyan, Yellow, Magenta, Gray30, Gray50, Gray70 or Gray90.")] string? Color = null,
        [property: System.ComponentModel.Description("true for bold.")] bool? Bold = default,
        [property: System.ComponentModel.Description("true for italic.")] bool? Italic = default)
    {
        /// <summary>Keys the model does not model, preserved on a write the way MarkElementDto's are.</summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
    }
}

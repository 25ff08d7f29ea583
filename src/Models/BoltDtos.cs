using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of inspecting a BoltArray's hole setup.
    /// </summary>
    public sealed record BoltHolesInfoDto(
        bool BoltsIncluded,
        string Type,
        string TypeEnum,
        double SlotX,
        double SlotY,
        string RotateSlots,
        IReadOnlyList<int> HolesUsed);

    /// <summary>
    /// Typed options for get_selected_bolt_options / create_bolt_array. All fields optional.
    /// Keys that match no property are collected in <c>UnknownKeys</c>.
    /// PascalCase property names so the wire format is literally "Tolerance", "Nut1", etc.
    /// </summary>
    public sealed record BoltOptionsDto(
        double? Tolerance = null,
        double? CutLength = null,
        double? ExtraLength = null,
        bool? ThreadInMaterial = null,
        bool? Nut1 = null,
        bool? Nut2 = null,
        bool? Washer1 = null,
        bool? Washer2 = null,
        bool? Washer3 = null)
    {
        /// <summary>
        /// System.Text.Json fills this with every JSON property that matches no record parameter,
        /// so misspelled or unsupported option names are kept instead of silently dropped. It stays
        /// null when every key matched, and its entries are written back out as top-level
        /// properties on serialization.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    // --- get_bolt_histogram --------------------------------------------------

    /// <summary>One histogram bucket (grouped by Bolt UDAs). <c>InCatalog</c> is optional.</summary>
    public sealed record BoltHistogramBucketDto(
        string Label,
        IReadOnlyDictionary<string, string> Values,
        int Groups,
        int Bolts)
    {
        /// <summary>
        /// Declared outside the positional parameters so the bucket can be built without catalog
        /// knowledge; null means the catalog status was never determined, not that the bolt is
        /// missing.
        /// </summary>
        public bool? InCatalog { get; init; }
    }

    // --- get_point_bolt_search ------------------------------------------------

    /// <summary>A part associated with a clicked bolt point.</summary>
    public sealed record BoltSearchPartDto(
        string Role,
        int Id,
        string Name,
        string Profile);
}

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The <c>anchorRods</c> section of a base-plate request — a set of anchor rods. Either lay out a matrix
    /// (<see cref="Rows"/>/<see cref="Columns"/> with <see cref="PitchAlong"/>/<see cref="PitchAcross"/>) or list explicit positions in
    /// <see cref="Positions"/>. <see cref="Standard"/> selects a preset; the remaining fields carry the caller's own values.
    /// </summary>
    /// <example><![CDATA[
    /// { "standard": "UK12" }
    /// { "rows": 2, "columns": 2, "pitchAlong": 200, "pitchAcross": 200, "length": 800, "projectionAbove": 100 }
    /// ]]></example>
    public sealed record BasePlateAnchorRodsDto(
        /// <summary>Number of rows (default <c>0</c>).</summary>
        int Rows = 0,
        /// <summary>Number of columns (default <c>0</c>).</summary>
        int Columns = 0,
        /// <summary>Spacing along the plate, in mm (default <c>0</c>).</summary>
        double PitchAlong = 0.0,
        /// <summary>Spacing across the plate, in mm (default <c>0</c>).</summary>
        double PitchAcross = 0.0,
        /// <summary>Anchor-rod diameter in mm (default <c>0</c>).</summary>
        double Size = 0.0,
        /// <summary>Anchor-standard preset name, e.g. <c>"UK12"</c>.</summary>
        string Standard = null,
        /// <summary>Rod length in mm (default <c>400</c>).</summary>
        double Length = 400.0,
        /// <summary>Portion of the rod projecting above the plate, in mm (default <c>0</c>).</summary>
        double ProjectionAbove = 0.0,
        /// <summary>Along-plate offset of the layout centre, in mm (default <c>0</c>).</summary>
        double OffsetAlong = 0.0,
        /// <summary>Across-plate offset of the layout centre, in mm (default <c>0</c>).</summary>
        double OffsetAcross = 0.0,
        /// <summary>Bolt category, e.g. <c>"BOLT"</c> or <c>"ANCHOR"</c>.</summary>
        string Type = null,
        /// <summary>Bolt options (<see cref="BoltOptionsDto"/>) applied to the rods.</summary>
        BoltOptionsDto BoltOptions = null,
        /// <summary>Optional anchorage layout override.</summary>
        string Layout = null,
        /// <summary>Explicit per-position list of rods.</summary>
        IReadOnlyList<BasePlateRodPositionDto> Positions = null
    )
    {
        /// <summary>
        /// System.Text.Json puts every incoming property that matches no parameter here, keyed by
        /// its JSON name, instead of silently dropping it, so a misspelled field such as
        /// "pitchAlng" can still be seen after binding. The dictionary stays null when every key
        /// was recognised. When the record is serialized, these entries are written back out as
        /// ordinary properties. The attribute only works on a dictionary keyed by string, so the
        /// key type here must not change.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }
}

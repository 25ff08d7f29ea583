using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    // Batch items for the drawing annotation tools (dimensions and labels). Each
    // implements IBatchItem and lets an optional "Settings" key name the item's
    // attribute file, matching the single-item dimension_create / text_create tools.

    /// <summary>One dimension chain to create. AT LEAST one of Anchors, Points or
    /// ArcPoints belongs to each item (see drawing_dimension_create_batch).
    /// </summary>
    public sealed record DimensionItemDto(
        IReadOnlyList<DimensionAnchorDto> Anchors = null,
        IReadOnlyList<DrawingPointDto> Points = null,
        int? ViewId = null,
        string Axis = null,
        string Side = null,
        double? DistancePaperMm = null,
        string Settings = null,
        string DimensionType = null,
        string Arrowhead = null,
        string Kind = null,
        IReadOnlyList<DrawingPointDto> ArcPoints = null,
        IReadOnlyList<DimensionDirectionDto> Directions = null,
        string CurvedType = null,
        string CurvedMeasure = null,
        string AngleFormat = null) : IBatchItem
    {
        /// <summary>Model-anchored points.</summary>
        public IReadOnlyList<DimensionAnchorDto> Anchors { get; init; } = Anchors;

        /// <summary>Paper points, one per dimension segment.</summary>
        public IReadOnlyList<DrawingPointDto> Points { get; init; } = Points;

        /// <summary><c>view_id</c> picks the drawing view (default: the first view).</summary>
        public int? ViewId { get; init; } = ViewId;
        /// <summary>
        /// Axis, Side and DistancePaperMm are optional, and null means the key was not supplied.
        /// The nullable distance lets an omitted value be told apart from an explicit zero.
        /// </summary>
        public string Axis { get; init; } = Axis;
        public string Side { get; init; } = Side;
        public double? DistancePaperMm { get; init; } = DistancePaperMm;

        /// <summary>The dimension attribute/settings file name.</summary>
        public string Settings { get; init; } = Settings;

        /// <summary>Retained for backward compatibility.
        /// Values: "straight" or "slanted".</summary>
        public string DimensionType { get; init; } = DimensionType;

        /// <summary>Retained for backward compatibility.
        /// Values: "filled", "open" or "none".</summary>
        public string Arrowhead { get; init; } = Arrowhead;

        // Curved/angle dimension parameters. "Kind" selects "arc" (needs ArcPoints)
        // or "radial" (CurvedType e.g. Radius). ArcPoints are paper mm, 3-4 points
        // ordered around the dimensioned arc.
        public string Kind { get; init; } = Kind;

        /// <summary>Paper points on the dimensioned arc.</summary>
        public IReadOnlyList<DrawingPointDto> ArcPoints { get; init; } = ArcPoints;
        /// <summary>
        /// The directions, curved type, curved measure and angle format are all optional strings or
        /// lists that stay null when absent. Only Kind decides whether they apply, as with
        /// ArcPoints, so they mean nothing on a straight chain.
        /// </summary>
        public IReadOnlyList<DimensionDirectionDto> Directions { get; init; } = Directions;
        public string CurvedType { get; init; } = CurvedType;
        public string CurvedMeasure { get; init; } = CurvedMeasure;
        public string AngleFormat { get; init; } = AngleFormat;

        // Catch-all for unknown JSON keys.
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement> UnknownKeys { get; init; }
    }

    /// <summary>One manual drawing label (ltext) to create. Position x/y are the
    /// text origin in paper mm.</summary>
    public sealed record DrawingTextItemDto(
        string Text = null,
        DrawingPointDto Position = null,
        DrawingPointDto LeaderTo = null,
        string Frame = null,
        string Color = null,
        double? TextHeightPaperMm = null,
        double? AngleDeg = null,
        string Settings = null) : IBatchItem
    {
        /// <summary>
        /// Every label field is optional and defaults to null, so a missing Text or Position
        /// reaches the batch logic as null instead of failing deserialization. LeaderTo stays null
        /// when no leader is wanted.
        /// </summary>
        public string Text { get; init; } = Text;
        public DrawingPointDto Position { get; init; } = Position;
        public DrawingPointDto LeaderTo { get; init; } = LeaderTo;
        public string Frame { get; init; } = Frame;
        public string Color { get; init; } = Color;
        /// <summary>
        /// The nullable height and angle let an omitted key be told apart from an explicit zero,
        /// which a plain double would hide.
        /// </summary>
        public double? TextHeightPaperMm { get; init; } = TextHeightPaperMm;
        public double? AngleDeg { get; init; } = AngleDeg;
        /// <summary>
        /// Settings names the text attribute file, just as it names the dimension attribute file on
        /// DimensionItemDto.
        /// </summary>
        public string Settings { get; init; } = Settings;

        // Catch-all for unknown JSON keys.
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement> UnknownKeys { get; init; }
    }
}

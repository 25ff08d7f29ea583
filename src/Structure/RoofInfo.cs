using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// The sloped material the frame is covered with and, where the frame is a gable,
    /// the ridge -- the two facts a worker otherwise reads off a drawing.
    /// <see cref="PitchDegrees"/> is left unset when no pitch is known.
    /// </summary>
    public sealed class RoofInfo
    {
        public string Shape { get; set; } = string.Empty;
        public double EavesZ { get; set; }
        public double RidgeZ { get; set; }
        public int SlopedMembers { get; set; }
        public int HorizontalMembers { get; set; }
        public string Eaves { get; set; } = string.Empty;
        public string Ridge { get; set; } = string.Empty;
        /// <summary>
        /// Left out of the JSON when no pitch is known rather than written as null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? PitchDegrees { get; set; }
        public int TrussMembers { get; set; }
        public List<int> Ids { get; set; } = new List<int>();
    }

    /// <summary>
    /// A level the frame wants that the model's levels do not contain yet. The tool
    /// output proposes these; it never creates them.
    /// </summary>
    public sealed class SuggestedStorey
    {
        public string Name { get; set; } = string.Empty;
        public double Elevation { get; set; }
    }

    /// <summary>Named elevations and each structural member's level.</summary>
    public sealed class StoreyResult
    {
        public string Text { get; set; } = string.Empty;
        public List<StoreyInfo> Storeys { get; set; } = new List<StoreyInfo>();
        public List<MinorLevelInfo> MinorLevels { get; set; } = new List<MinorLevelInfo>();
        public List<StairInfo> Stairs { get; set; } = new List<StairInfo>();
        /// <summary>Storeys proposed for levels the model does not contain yet.</summary>
        public List<SuggestedStorey> Suggested { get; set; } = new List<SuggestedStorey>();
        /// <summary>
        /// Left out of the JSON when there is no roof.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RoofInfo Roof { get; set; }
        /// <summary>
        /// Kept for in-process use and never serialized. It maps member id to level name.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, string> LevelOf { get; } = new Dictionary<int, string>();
        /// <summary>Level name -> display text, elevation in mm and written text.</summary>
        [JsonIgnore]
        public Dictionary<string, (string Display, double Z, string Written)> Levels { get; }
            = new Dictionary<string, (string, double, string)>(System.StringComparer.Ordinal);
        /// <summary>
        /// Serialized counts of sloped members outside the roof, and of braces.
        /// </summary>
        public int OtherSloped { get; set; }
        public int Braces { get; set; }
    }
}

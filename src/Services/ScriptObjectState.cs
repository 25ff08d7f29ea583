using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What an object looked like at one point of a run: its type, whether it is a part, the fields an undo
    /// can restore, and its marked points as plain triples.
    /// </summary>
    public sealed class ScriptObjectState
    {
        /// <summary>
        /// Only these three types have their before-values recorded; every other type that is
        /// modified is reported as not undoable.
        /// </summary>
        public static bool IsRecordedPart(string type)
        {
            return type == "Beam" || type == "PolyBeam" || type == "ContourPlate";
        }

        public bool IsPart { get; set; }

        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Fields and Points are left out of the JSON when null, so an absent value differs from an
        /// empty one.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string> Fields { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<double[]> Points { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Semantic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The origin tag written into a user-defined attribute of every object the server creates:
    /// which tool made it, in which call or plan step, and when; and whether the attribute can take it.
    /// </summary>
    internal static class OriginTag
    {
        /// <summary>The tag's text: the tool, the call id or plan step when known, and the UTC time.</summary>
        public static string Format(string tool, string? callId, string? planStep, DateTime utc)
        {
            var parts = new List<string> { tool };
            if (!string.IsNullOrEmpty(callId)) parts.Add("call " + callId);
            if (!string.IsNullOrEmpty(planStep)) parts.Add("step " + planStep);
            parts.Add(utc.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The attribute catalog's object types an object of the given class falls under; a column
        /// is a part and a column, any other beam a part and a beam.
        /// </summary>
        public static string[] CatalogTypes(string word, bool isColumn)
        {
            switch (word)
            {
                case "Beam": return ["PART", isColumn ? "COLUMN" : "BEAM"];
                case "PolyBeam": case "ContourPlate": case "BentPlate": case "LoftedPlate": return ["PART"];
                case "BoltArray": case "BoltXYList": case "BoltCircle": return ["BOLT"];
                case "Weld": case "PolygonWeld": return ["WELD"];
                default: return [word.ToUpperInvariant()];
            }
        }

        /// <summary>
        /// Why the tag cannot be written into the named attribute on objects of the given types, or
        /// null when it can: the attribute must be in the catalog, hold text, and be assigned to one
        /// of the types.
        /// </summary>
        public static string? Refusal(UdaDefinition? definition, string udaName, IReadOnlyList<string> types)
        {
            if (definition is null)
                return udaName + " is not in the UDA catalog";
            if (!string.Equals(definition.DataType, "string", StringComparison.OrdinalIgnoreCase))
                return udaName + " is a " + definition.DataType + " UDA, not a string";
            if (!types.Any(definition.AppliesTo))
                return udaName + " is not assigned to " + string.Join(" or ", types)
                    + " (it is assigned to " + (definition.ObjectTypes.Count == 0 ? "nothing" : string.Join(", ", definition.ObjectTypes)) + ")";
            return null;
        }
    }
}

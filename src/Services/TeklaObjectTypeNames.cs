using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The names this server recognises for the object types it can read and edit.
    /// Kept apart from the Tekla classes behind them (<see cref="TeklaObjectTypes"/>) so the accepted
    /// vocabulary can be checked without loading Tekla's assemblies.
    /// </summary>
    internal static class TeklaObjectTypeNames
    {
        /// <summary>
        /// Human-readable list of the names accepted as input, for tool descriptions and error messages.
        /// </summary>
        public const string AliasText =
            "BOLT_ARRAY, BOLT_XYLIST, BOLT_CIRCLE (bolt groups of that exact kind), " +
            "POLYGON_WELD, BENT_PLATE, LOFTED_PLATE, and the spellings BOLTGROUP / BOLTS, CONTOURPLATE, " +
            "BEAMS, WELDS ... (any case, with or without underscores, singular or plural)";

        /// <summary>
        /// When the requested name is something that has its own reader (grids, roles, views,
        /// drawings, phases), returns a hint naming that reader; otherwise returns an empty string.
        /// </summary>
        public static string Redirect(string typeName)
        {
            // Every character that is not a letter or digit is dropped after upper-casing, so
            // "grid-lines", "Grid Lines" and "GRIDLINES" give the same key; a null name becomes an
            // empty key and falls to the default case.
            string key = new string((typeName ?? string.Empty).ToUpperInvariant()
                .Where(char.IsLetterOrDigit).ToArray());
            // Fold a plural to its singular.
            if (key.EndsWith("S", StringComparison.Ordinal) && key.Length > 3)
            {
                // Only one trailing S is dropped, and only from keys longer than three characters:
                // "GRIDLINES" becomes "GRIDLINE" and "POSTS" becomes "POST", while a three-letter
                // key like "BUS" stays as it is. The cases below are therefore written in the
                // singular.
                key = key.Substring(0, key.Length - 1);
            }

            // An empty result means no redirect applies and the caller goes on with the name as
            // given; every non-empty hint ends with a space so it can be put in front of further
            // text.
            switch (key)
            {
                case "GRID":
                case "GRIDLINE":
                case "GRIDPLANE":
                    return "Grids are read with obdedor_get_grids. ";

                // A role, not an object type: such a member is a BEAM.
                case "GIRT":
                case "RAIL":
                case "POST":
                case "COLUMN":
                case "PURLIN":
                case "RAFTER":
                case "BRACE":
                case "STRUT":
                case "TRUSS":
                case "BRACING":
                    return "That is a role, not an object type: such a member is a BEAM, so use " +
                        "typeName BEAM (every row carries its role) or obdedor_filter_objects by name or " +
                        "profile; obdedor_describe_structure names the roles. ";

                case "VIEW":
                case "MODELVIEW":
                    return "Model views are read with obdedor_get_views. ";
                case "DRAWING":
                    return "Drawings are found with obdedor_find_drawings. ";
                case "PHASE":
                    return "Phases are listed with obdedor_list_phases. ";
                default:
                    return string.Empty;
            }
        }

        // Case-insensitive synonyms accepted as input. Keys are matched with every character that
        // is not a letter or digit stripped, so e.g. "bolt_group", "Bolt Group", "BOLTGROUP" all match.
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // bolt group spellings
            ["BOLTGROUP"] = "BOLT_GROUP", ["BOLTGROUPS"] = "BOLT_GROUP", ["BOLTS"] = "BOLT_GROUP", ["BOLT"] = "BOLT_GROUP",
            ["BOLTARRAY"] = "BOLT_ARRAY", ["BOLTXYLIST"] = "BOLT_XYLIST", ["BOLTCIRCLE"] = "BOLT_CIRCLE",
            // welds
            ["POLYGONWELD"] = "POLYGON_WELD", ["WELDS"] = "WELD",
            // plates
            ["CONTOURPLATE"] = "CONTOUR_PLATE", ["PLATES"] = "PLATE", ["BENTPLATE"] = "BENT_PLATE", ["LOFTEDPLATE"] = "LOFTED_PLATE",
            // parts
            ["BEAMS"] = "BEAM", ["POLYBEAMS"] = "POLYBEAM", ["PARTS"] = "PART", ["ASSEMBLIES"] = "ASSEMBLY",
            // reinforcement
            ["SINGLEREBAR"] = "SINGLE_REBAR", ["REBARGROUP"] = "REBAR_GROUP", ["REBARMESH"] = "REBAR_MESH",
            // cuts, connections and components
            ["CUTPLANE"] = "CUTPLANE", ["BOOLEANPART"] = "BOOLEANPART", ["CONNECTIONS"] = "CONNECTION",
            ["DETAILS"] = "DETAIL", ["SEAMS"] = "SEAM", ["COMPONENTS"] = "COMPONENT", ["BASECOMPONENT"] = "COMPONENT",
            ["CUSTOMCOMPONENT"] = "COMPONENT", ["CUSTOMCOMPONENTS"] = "COMPONENT", ["FITTINGS"] = "FITTING",
            ["CUTPLANES"] = "CUTPLANE", ["CUT"] = "BOOLEANPART", ["CUTS"] = "BOOLEANPART",
            ["BOOLEANPARTS"] = "BOOLEANPART", ["BOOLEANCUT"] = "BOOLEANPART", ["BOOLEANCUTS"] = "BOOLEANPART"
        };

        /// <summary>
        /// Turns an object-type request into the Tekla type name the server's documentation uses
        /// (BEAM, BOLT_GROUP, CUTPLANE, ...). Unknown requests pass through trimmed, upper-cased and
        /// with spaces and dashes turned into underscores.
        /// </summary>
        public static string Normalise(string typeName)
        {
            // The pass-through value keeps its underscores, so an unknown "bolt group x" comes
            // back as "BOLT_GROUP_X", while the lookup key below has no separators at all.
            string upper = typeName.Trim().ToUpperInvariant().Replace(' ', '_').Replace('-', '_');
            // Aliases are keyed without separators, so "bolt_group", "Bolt Group" and "bolt-group"
            // all become "BOLTGROUP". Unlike Redirect, a null typeName throws at Trim.
            string key = new string(upper.Where(char.IsLetterOrDigit).ToArray());
            // When there is no alias the result is the upper-cased name. A canonical name such as
            // "BEAM" has no alias entry of its own and comes back through this path, and "single
            // rebar" comes back as "SINGLE_REBAR" by the same route.
            return Aliases.TryGetValue(key, out string canonical) ? canonical : upper;
        }

        /// <summary>
        /// The set of valid Tekla type names (canonical, upper-case with underscores), case-insensitive.
        /// </summary>
        public static readonly HashSet<string> Known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BEAM",
            "POLYBEAM",
            "CONTOUR_PLATE",
            "PLATE",
            "PART",
            "ASSEMBLY",
            "BOLT_GROUP",
            "WELD",
            "SINGLE_REBAR",
            "REBAR_GROUP",
            "REBAR_MESH"
        };

        /// <summary>
        /// The type names that stand for parts.
        /// </summary>
        public static readonly HashSet<string> PartTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BEAM",
            "POLYBEAM",
            "CONTOUR_PLATE",
            "PLATE",
            "PART"
        };
    }
}

/*
 * Writes one material into the TS_materials.lis text layout and reads any number of materials back
 * out of such text. Write emits the header, a blank line and a single block through
 * AppendMaterial, which renders each key with Line, Quote and Number. Parse works line by line: a
 * MaterialLine match opens a block with fresh properties, KeyLine matches fill them, and a "};"
 * line commits the pair to the result. The file's type numbers (Types, TypeNumber, TypeOf) and the
 * API numbers (TypeOfApi) differ: timber is 5 in the file but 3 in the API.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    /// <summary>
    /// The TS_materials.lis format: CRLF, no byte order mark, one blank line after the header,
    /// then per material a "MATERIAL_NAME = "name"; MATERIAL_TYPE = n;" line, a braced block of
    /// padded key lines, and a "};" closing line with a blank line between materials.
    /// </summary>
    public static class MaterialLisFile
    {
        public const string Header = "MATERIAL DATABASE EXPORT VERSION = 1";

        // TS_materials.lis type numbering.
        public static readonly IReadOnlyList<System.ValueTuple<string, int>> Types = new[]
        {
            System.ValueTuple.Create("steel", 1), System.ValueTuple.Create("concrete", 2),
            System.ValueTuple.Create("rebar", 3), System.ValueTuple.Create("mesh", 4),
            System.ValueTuple.Create("timber", 5), System.ValueTuple.Create("misc", 6),
        };

        /// <summary>
        /// Matching is case-sensitive. An unknown name finds the default tuple, whose number is 0,
        /// so "Steel", "wood" and null all map to 6, misc.
        /// </summary>
        public static int TypeNumber(string type)
        {
            var found = Types.FirstOrDefault(t => t.Item1 == type).Item2;
            return found > 0 ? found : 6;
        }

        // The type number -> name; null when the number is not in Types.
        public static string TypeOf(int number)
        {
            // An unknown number yields the default tuple, whose name is null; Parse relies on that
            // null to detect unknown types.
            return Types.FirstOrDefault(t => t.Item2 == number).Item1;
        }

        // The API numbering: steel 1, concrete 2, timber 3, rebar 5, mesh 6; anything else is misc.
        public static string TypeOfApi(int value)
        {
            // API value 4 falls to misc here, while 4 is mesh in the file numbering above.
            switch (value)
            {
                case 1: return "steel";
                case 2: return "concrete";
                case 3: return "timber";
                case 5: return "rebar";
                case 6: return "mesh";
                default: return "misc";
            }
        }

        public static string Write(string name, OfficeCatalogProperties p)
        {
            var text = new System.Text.StringBuilder();
            // The header is followed by an empty line before the first block, both ended with
            // CRLF.
            text.Append(Header).Append("\r\n\r\n");
            AppendMaterial(text, name, p);
            return text.ToString();
        }

        private static void AppendMaterial(System.Text.StringBuilder text, string name, OfficeCatalogProperties p)
        {
            // A null Type is written as misc, number 6.
            text.Append("MATERIAL_NAME = \"").Append(name).Append("\"; MATERIAL_TYPE = ")
                .Append(TypeNumber(p.Type ?? "misc").ToString(CultureInfo.InvariantCulture)).Append(";\r\n{\r\n");
            // Only the first three aliases are written. Missing ones are written as empty quotes,
            // which Parse skips, so blanks do not come back as aliases.
            var aliases = p.Aliases ?? new List<string>();
            Line(text, "ALIAS_NAME1", Quote(aliases.Count > 0 ? aliases[0] : null));
            Line(text, "ALIAS_NAME2", Quote(aliases.Count > 1 ? aliases[1] : null));
            Line(text, "ALIAS_NAME3", Quote(aliases.Count > 2 ? aliases[2] : null));
            Line(text, "PROFILE_DENSITY", Number(p.ProfileDensity));
            Line(text, "PLATE_DENSITY", Number(p.PlateDensity));
            Line(text, "MODULUS_OF_ELASTICITY", Number(p.Modulus));
            Line(text, "POISSONS_RATIO", Number(p.Poisson));
            Line(text, "THERMAL_DILATATION", Number(p.Thermal));
            // A missing design code is written as 0 rather than left out.
            Line(text, "ACTIVE_DESIGN_CODE", p.DesignCode.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
            Line(text, "LAMELLADIRECTION", Quote(p.LamellaDirection));
            Line(text, "LAMELLATHICKNESS", Quote(p.LamellaThickness));
            text.Append("};\r\n\r\n");
        }

        private static void Line(System.Text.StringBuilder text, string key, string value)
        {
            // Four spaces, then the key padded to 31 characters. The longest key used is 21
            // characters, so at least one space always separates key and value, as KeyLine
            // requires.
            text.Append("    ").Append(key.PadRight(31)).Append(value).Append("\r\n");
        }

        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty) + "\"";
        }

        // 0.000000E+00 in the invariant culture.
        public static string Number(double? value)
        {
            // Null is written as zero. Example: 7850 gives "7.850000E+03" and 0.3 gives
            // "3.000000E-01".
            return (value ?? 0).ToString("0.000000E+00", CultureInfo.InvariantCulture);
        }

        private static readonly Regex MaterialLine = new Regex("^\\s*MATERIAL_NAME\\s*=\\s*\"(?<name>[^\"]*)\"\\s*;\\s*MATERIAL_TYPE\\s*=\\s*(?<type>-?[0-9]+)\\s*;", RegexOptions.CultureInvariant);
        /// <summary>
        /// The value is either a quoted string, which may contain spaces, or one non-space token,
        /// with nothing after it but whitespace.
        /// </summary>
        private static readonly Regex KeyLine = new Regex("^\\s*(?<key>[A-Z0-9_]+)\\s+(?<value>\"[^\"]*\"|\\S+)\\s*$", RegexOptions.CultureInvariant);

        // Reads a TS_materials.lis. Blocks that are not closed by "};" are skipped so a
        // truncated hand-made file cannot import half a material; an unclosed last block is reported.
        public static List<System.ValueTuple<string, OfficeCatalogProperties>> Parse(string text, List<string> problems = null)
        {
            var result = new List<System.ValueTuple<string, OfficeCatalogProperties>>();
            string name = null;
            OfficeCatalogProperties p = null;
            // Both CRLF and bare LF endings split lines. TrimEnd then removes any trailing CR or
            // padding before matching.
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            {
                var trimmed = line.TrimEnd();
                var header = MaterialLine.Match(trimmed);
                if (header.Success)
                {
                    name = header.Groups["name"].Value;
                    var number = int.Parse(header.Groups["type"].Value, CultureInfo.InvariantCulture);
                    // A number outside Types is read as misc and reported, but the block is still
                    // read.
                    p = new OfficeCatalogProperties { Type = TypeOf(number) ?? "misc" };
                    if (TypeOf(number) == null)
                        problems?.Add(string.Format("{0}: MATERIAL_TYPE {1} is not a known type; read as misc.", name, number));
                    continue;
                }
                // Lines outside an open block, such as the header, blank lines and "{", are
                // ignored. A new MATERIAL_NAME line while a block is open replaces it, and the
                // unclosed block is dropped without a report.
                if (p == null) continue;
                if (trimmed.Trim() == "};")
                {
                    result.Add(System.ValueTuple.Create(name, p));
                    p = null;
                    continue;
                }
                var match = KeyLine.Match(trimmed);
                if (!match.Success) continue;
                var raw = match.Groups["value"].Value;
                // A quoted value loses its quotes; an unquoted value leaves text3 null so only it
                // is tried as a number.
                var text3 = raw.StartsWith("\"", StringComparison.Ordinal) ? raw.Substring(1, raw.Length - 2) : null;
                // Quoted numbers and unparsable tokens both give null numeric.
                double? numeric = text3 == null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (double?)value : null;
                switch (match.Groups["key"].Value)
                {
                    case "ALIAS_NAME1":
                    case "ALIAS_NAME2":
                    case "ALIAS_NAME3":
                        // Aliases are added in file order and empty ones are skipped, so a filled
                        // ALIAS_NAME2 after an empty ALIAS_NAME1 becomes the first alias.
                        if (!string.IsNullOrEmpty(text3)) (p.Aliases ?? (p.Aliases = new List<string>())).Add(text3);
                        break;
                    case "PROFILE_DENSITY": p.ProfileDensity = numeric; break;
                    case "PLATE_DENSITY": p.PlateDensity = numeric; break;
                    case "MODULUS_OF_ELASTICITY": p.Modulus = numeric; break;
                    case "POISSONS_RATIO": p.Poisson = numeric; break;
                    case "THERMAL_DILATATION": p.Thermal = numeric; break;
                    // Math.Round uses round-half-to-even: 2.6 gives 3 and 2.5 gives 2.
                    case "ACTIVE_DESIGN_CODE": p.DesignCode = numeric.HasValue ? (int?)Math.Round(numeric.Value) : null; break;
                    // Empty quotes map back to null, matching how Write renders a null lamella
                    // value.
                    case "LAMELLADIRECTION": p.LamellaDirection = string.IsNullOrEmpty(text3) ? null : text3; break;
                    case "LAMELLATHICKNESS": p.LamellaThickness = string.IsNullOrEmpty(text3) ? null : text3; break;
                }
            }
            // Only the block still open at the end of the text is reported, under the last name
            // read.
            if (p != null) problems?.Add(name + ": the block is not closed with };");
            return result;
        }
    }
}

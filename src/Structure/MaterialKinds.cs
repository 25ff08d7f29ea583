using System;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Shared vocabulary for the materials that must never enter a steel group:
    /// envelope (sandwich/cladding/insulation/glazing), timber and masonry.
    /// </summary>
    public static class MaterialKinds
    {
        /// <summary>
        /// Word boundaries keep short codes like PUR, EPS and PVC from matching inside longer
        /// names. The pattern also matches GLASS and the WOOL forms, so those names count as
        /// envelope.
        /// </summary>
        private static readonly Regex EnvelopeMaterial = new Regex(
            @"POLYURETHAN|POLYISO|\bPUR\b|\bPIR\b|INSUL|ISOLAT|D[AÄ]MM|MINERAL\s*-?\s*WOOL|ROCK\s*-?\s*WOOL|STONE\s*-?\s*WOOL|GLASS\s*-?\s*WOOL|\bEPS\b|\bXPS\b|POLYSTYR|STYROPOR|FOAM|GLASS|GLAZ|PLASTIC|\bPVC\b|POLYCARB|POLYETH|RUBBER|NEOPRENE|ELASTOMER|GYPSUM|PLASTER|BITUMEN|CLAD|SHEETING|SANDWICH|TRAPEZ|CORRUGAT|(?:ROOF|WALL|PROFILED)\s*-?\s*SHEET",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// \bGL\s*\d{2} takes glulam grades such as "GL 24" but not names that merely start with
        /// GL. \bSTONE\b avoids STONEWOOL, which the envelope pattern covers instead.
        /// </summary>
        private static readonly Regex TimberOrMasonry = new Regex(
            @"TIMBER|WOOD|GLULAM|\bLVL\b|\bCLT\b|\bGL\s*\d{2}|BRICK|MASONRY|BLOCKWORK|CERAMIC|GRANITE|MARBLE|\bSTONE\b|ASPHALT|GRAVEL|\bSOIL\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A null material is matched as an empty string and so is never envelope.
        /// </summary>
        public static bool IsEnvelopeMaterial(string material)
            => EnvelopeMaterial.IsMatch(material ?? string.Empty);

        public static bool IsTimberOrMasonry(string material)
            => TimberOrMasonry.IsMatch(material ?? string.Empty);

        /// <summary>A member made of envelope material. Members whose material type is
        /// STEEL are never downgraded by name alone, and concrete is not envelope.</summary>
        public static bool IsEnvelope(LearnPart p)
        {
            // An explicit STEEL material type wins over any envelope-like material name, for
            // example a steel part whose material mentions cladding.
            if (string.Equals((p.MaterialType ?? string.Empty).Trim(), "STEEL", StringComparison.OrdinalIgnoreCase))
                return false;
            // Concrete is excluded here so that envelope and concrete stay separate kinds.
            return IsEnvelopeMaterial(p.Material) && !StructureGraphBuilder.IsConcrete(p);
        }

        /// <summary>Timber or wood by material type, concrete, or -- unless the material type
        /// is STEEL -- an envelope, timber or masonry material.</summary>
        public static bool IsNonSteel(LearnPart p)
        {
            // Trimmed and upper-cased so " timber " and "Wood" compare equal to the constants.
            string mt = (p.MaterialType ?? string.Empty).Trim().ToUpperInvariant();
            // Timber or wood by type is non-steel whatever the material name says.
            if (mt == "TIMBER" || mt == "WOOD") return true;
            return StructureGraphBuilder.IsConcrete(p)
                || (mt != "STEEL" && (IsEnvelopeMaterial(p.Material) || IsTimberOrMasonry(p.Material)));
        }

        public static bool IsNonSteel(string material, string profile) => KindOf(material, profile) != null;

        /// <summary>
        /// "concrete", "non-steel" or null for steel, judged from a material and profile
        /// with the material type guessed from the material name.
        /// </summary>
        public static string KindOf(string material, string profile)
        {
            // A throwaway part carries the inputs so the part-based rules are reused. Null inputs
            // become empty strings.
            var p = new LearnPart { Material = material ?? string.Empty, Profile = profile ?? string.Empty,
                MaterialType = SummaryRoles.GuessMaterialType(material) };
            // Concrete is tested first because IsNonSteel is also true for concrete, and it must
            // report "concrete", not "non-steel".
            return StructureGraphBuilder.IsConcrete(p) ? "concrete" : IsNonSteel(p) ? "non-steel" : null;
        }
    }
}

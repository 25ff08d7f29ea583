using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The note obdedor_compare_objects adds when the two objects carry different position marks: which
    /// numbering fields differ and what can set otherwise equal objects apart in numbering.
    /// </summary>
    internal static class CompareMarkNote
    {
        /// <summary>The numbering fields read from each side.</summary>
        public static readonly IReadOnlyList<string> MarkProperties =
            ["PART_POS", "ASSEMBLY_POS", "PART_PREFIX", "PART_START_NUMBER", "ASSEMBLY_PREFIX", "ASSEMBLY_START_NUMBER"];

        private static readonly string[] SeriesFields = ["PART_PREFIX", "PART_START_NUMBER", "ASSEMBLY_PREFIX", "ASSEMBLY_START_NUMBER"];

        /// <summary>Whether every difference found is a position mark.</summary>
        public static bool OnlyMarkDifferences(IReadOnlyList<string> paths)
            => paths.Count > 0 && paths.All(p => p == "pos" || p.EndsWith(".pos", StringComparison.Ordinal));

        /// <summary>Whether any numbering field differs between the sides.</summary>
        public static bool MarksDiffer(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
            => Differing(a, b).Count > 0;

        /// <summary>The note for marks that differ on objects that are otherwise the same (or whose other
        /// differences were not listed).</summary>
        public static string Describe(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b, bool onlyMarksDiffer,
            NumberingSettingsDto? settings)
        {
            var differing = Differing(a, b);
            string text = (onlyMarksDiffer ? "Only the numbering differs: " : "The numbering differs: ") + Words(differing, a, b) + ".";
            if (differing.Any(f => SeriesFields.Contains(f)))
                return text + " The objects are in different numbering series (prefix or start number), so numbering never gives them one mark.";
            var compared = new List<string>();
            if (settings?.Compare is { } c)
            {
                if (c.PartName == true || c.AssemblyName == true) compared.Add("names");
                if (c.BeamOrientation == true || c.ColumnOrientation == true) compared.Add("orientation");
                if (c.AssemblyPhase == true) compared.Add("phase");
                if (c.SurfaceTreatment == true) compared.Add("surface treatment");
            }
            return text + (compared.Count > 0
                ? " Numbering also compares " + string.Join(", ", compared) + ", which this comparison does not read; one of them may set the objects apart."
                : string.Empty)
                   + " Otherwise the marks are stale: run Tekla's numbering to give equal objects one mark.";
        }

        /// <summary>The note for marks that differ alongside other differences, which explain them.</summary>
        public static string DescribeWithOtherDifferences(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b,
            NumberingSettingsDto? settings)
            => "The numbering differs too (" + Words(Differing(a, b), a, b) + "), as the other differences lead numbering to.";

        private static List<string> Differing(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
            => MarkProperties.Where(p => !string.Equals(Value(a, p), Value(b, p), StringComparison.Ordinal)).ToList();

        private static string Words(List<string> fields, IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
            => string.Join(", ", fields.Select(f => f + " " + (Value(a, f) ?? "(blank)") + " against " + (Value(b, f) ?? "(blank)")));

        private static string? Value(IReadOnlyDictionary<string, string> fields, string name)
            => fields.TryGetValue(name, out var value) ? value : null;
    }
}

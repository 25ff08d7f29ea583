using System;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>The execution standard codes, named once.</summary>
    public static class ExecutionStandards
    {
        public const string En1090 = "en1090-2";
        public const string Aisc303 = "aisc303";

        /// <summary>The supported standards.</summary>
        public static readonly string[] All = { En1090, Aisc303 };

        /// <summary>EN 1090-2 execution classes (AISC 303 has none).</summary>
        public static readonly string[] Classes = { "EXC1", "EXC2", "EXC3", "EXC4" };

        /// <summary>The tool's code for the given text, or null when it names
        /// no supported standard.</summary>
        public static string NormalizeStandard(string text)
        {
            // Spaces and underscores are dropped before matching, so "EN 1090-2" and "en_1090-2"
            // both normalize to en1090-2.
            var compact = (text ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty);
            switch (compact)
            {
                case En1090: case "en1090": return En1090;
                // "AISC 303-22" compacts to aisc303-22 and normalizes to the plain code.
                case Aisc303: case "aisc303-22": return Aisc303;
                default: return null;
            }
        }

        /// <summary>EXC1/EXC2/EXC3/EXC4; a bare 1..4 reads as execution class.</summary>
        public static string NormalizeClass(string text)
        {
            var compact = (text ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
            // A lone digit from 1 to 4 becomes EXC plus that digit; anything else has to name the
            // class in full.
            if (compact.Length == 1 && compact[0] >= '1' && compact[0] <= '4') compact = "EXC" + compact;
            return Classes.Contains(compact, StringComparer.Ordinal) ? compact : null;
        }

        /// <summary>
        /// Any code other than En1090 is described as AISC 303, so callers pass only normalized
        /// codes.
        /// </summary>
        public static string Words(string standard) => standard == En1090
            ? "EN 1090-2 (execution of steelwork, Europe)"
            : "AISC 303 (code of standard practice, USA)";
    }
}

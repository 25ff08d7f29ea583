using System.Collections.Generic;
using System.Text.Json.Serialization;

using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    // Which of a recipe's joints one Rebuild request applies across.
    public sealed class RebuildTarget
    {
        public string Primary { get; set; } = string.Empty;
        public string PrimaryProfile { get; set; } = string.Empty;
        public string Secondary { get; set; } = string.Empty;
        public string SecondaryProfile { get; set; } = string.Empty;
        /// <summary>
        /// Which end of the secondary is joined; left null where no end applies.
        /// </summary>
        public string SecondaryEnd { get; set; }
        public double[] Out { get; set; }
        public double[] Up { get; set; }
        public double[] Across { get; set; }
        public List<string> Notes { get; set; } = new List<string>();

        /// <summary>
        /// The primary and secondary have been exchanged from how they were matched.
        /// </summary>
        public bool Swapped { get; set; }
        public string Relation { get; set; }
        public bool InLine { get; set; } // the two members stand in line
        public string PrimaryDirection { get; set; }
        public string SecondaryDirection { get; set; }

        public double[] Origin { get; set; }
        public double[] CrossingSecondary { get; set; }
        /// <summary>
        /// Nullable so that an unset value stays apart from zero.
        /// </summary>
        public double? PrimaryRunsOn { get; set; }

        // Every component catalogue name the source model carries; not serialized.
        [JsonIgnore] public HashSet<string> CatalogComponents { get; set; }
    }
}

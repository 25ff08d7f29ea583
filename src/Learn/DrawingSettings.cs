/*
 * Two plain data classes with no behaviour: one carries a drawing settings file's identifying text
 * plus optional values, the other carries file names, two counts, a list of differences and a
 * flag.
 */
using System.Collections.Generic;
using System.IO;

namespace TeklaMcpServer.Learn
{
    public sealed class DrawingSettingsDetail
    {
        /// <summary>
        /// These five identifying strings start empty, while every property from Description onward
        /// defaults to null, so null there can mark a value that was never set.
        /// </summary>
        public string File { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Extension { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public string Description { get; set; }
        public string Problem { get; set; }

        public string Layout { get; set; }
        /// <summary>
        /// Nullable numbers and flags keep an unset value apart from a real zero or false.
        /// </summary>
        public double? SheetWidth { get; set; }
        public double? SheetHeight { get; set; }
        public bool? AutoSize { get; set; }
        public bool? AutoScale { get; set; }
        public string ViewScales { get; set; }
        public string SectionScales { get; set; }
        public double? MainScale { get; set; }
        /// <summary>
        /// Unlike the lists in the comparison class, these collections and the mark settings start
        /// null.
        /// </summary>
        public Dictionary<string, string> ViewCreation { get; set; }
        public List<DrawingSettingsView> Views { get; set; }
        public DrawingMarkSettings WeldMark { get; set; }
        public DrawingMarkSettings PartMark { get; set; }
        public string DimensionSettings { get; set; }

        public int? DrawingWeldCreate { get; set; }
        public double? ViewScale { get; set; }
        public double? SectionMinDistance { get; set; }
        public bool? WeldsVisible { get; set; }
    }

    public sealed class DrawingSettingsComparison
    {
        /// <summary>
        /// Both lists start empty so items can be added without a null check; the counts start at
        /// zero and Truncated at false.
        /// </summary>
        public List<string> Files { get; set; } = new List<string>();
        public int Differing { get; set; }
        public int Same { get; set; }
        public List<DrawingSettingDifference> Differences { get; set; } = new List<DrawingSettingDifference>();
        public bool Truncated { get; set; }
    }
}

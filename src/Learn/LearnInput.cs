using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Learn
{
    /// <summary>One part on the inputs side.</summary>
    public sealed class LearnPart
    {
        public string TeklaType { get; set; } = string.Empty;

        public string Kind { get; set; } = "Beam";

        /// <summary>The Tekla identifier.</summary>
        public int Id { get; set; }

        public string Guid { get; set; }

        /// <summary>The profile name, "UB305x165x46", "PL30x250".</summary>
        public string Profile { get; set; } = string.Empty;

        public string ProfileType { get; set; }

        /// <summary>The material, "S355".</summary>
        public string Material { get; set; } = string.Empty;

        public string MaterialType { get; set; }

        public string Class { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string PartPrefix { get; set; } = string.Empty;

        public int PartStartNumber { get; set; }

        public string AssemblyPrefix { get; set; } = string.Empty;

        public int AssemblyStartNumber { get; set; }

        public string AssemblyMark { get; set; }

        public double? TopZ { get; set; }

        public double? BottomZ { get; set; }

        public double[] Start { get; set; }

        public double[] End { get; set; }

        public double[] PlanBox { get; set; }

        public double? Weight { get; set; }

        public double? Length { get; set; }

        public double? Height { get; set; }

        public double? Width { get; set; }

        public double? CurveRadius { get; set; }

        public double? Camber { get; set; }

        public bool Warped { get; set; }

        /// <summary>The assembly the part belongs to.</summary>
        public int? AssemblyId { get; set; }

        public int? ComponentId { get; set; }
    }

    /// <summary>One bolt group on the inputs side.</summary>
    public sealed class LearnBolt
    {
        public double[] Centre { get; set; }

        public double Spread { get; set; }

        public List<double> SpacingX { get; set; } = new List<double>();

        public List<double> SpacingY { get; set; } = new List<double>();

        public List<double[]> Positions { get; set; }

        /// <summary>Sets <see cref="Centre"/> to the average of the usable positions and
        /// <see cref="Spread"/> to the largest distance of a position from it.</summary>
        public void SetPlace(IReadOnlyList<double[]> positions)
        {
            // Only three-coordinate positions count, so null or short arrays never break the
            // averages below.
            var usable = new List<double[]>();
            foreach (var p in positions)
            {
                if (p != null && p.Length == 3)
                {
                    usable.Add(p);
                }
            }

            // With no usable position, Centre and Spread keep whatever values they held before;
            // nothing is cleared.
            if (usable.Count == 0)
            {
                return;
            }

            // Centre is the plain mean of the usable positions; for (0,0,0) and (100,0,0) it is
            // (50,0,0), and Spread is 50.
            var cx = usable.Average(p => p[0]);
            var cy = usable.Average(p => p[1]);
            var cz = usable.Average(p => p[2]);
            Centre = new[] { cx, cy, cz };
            Spread = usable.Max(p => System.Math.Sqrt(
                ((p[0] - cx) * (p[0] - cx)) + ((p[1] - cy) * (p[1] - cy)) + ((p[2] - cz) * (p[2] - cz))));
        }

        /// <summary>
        /// A cap on how many bolt positions a caller keeps; nothing in this class enforces it.
        /// </summary>
        public const int MaxKeptPositions = 4;

        /// <summary>The Tekla identifier the record carried.</summary>
        public int Id { get; set; }

        /// <summary>The bolt standard.</summary>
        public string Standard { get; set; } = string.Empty;

        /// <summary>Millimetres, the record's bolt diameter.</summary>
        public double Size { get; set; }

        /// <summary>The bolt's hole type.</summary>
        public string HoleType { get; set; } = string.Empty;

        /// <summary>Millimetres, the record's bolt tolerance.</summary>
        public double Tolerance { get; set; }

        public bool Site { get; set; }

        public bool HolesOnly { get; set; }

        /// <summary>The bolts' axis, x, y, z; zero when it was not read.</summary>
        public double[] Direction { get; set; } = new double[3];

        /// <summary>The group's type code: 100 an anchor bolt, 101 an anchor hole; 0 when not read.</summary>
        public int TypeCode { get; set; }

        public int Bolts { get; set; }

        public int? ComponentId { get; set; }

        public List<int> PartIds { get; set; } = new List<int>();
    }

    /// <summary>One weld on the inputs side.</summary>
    public sealed class LearnWeld
    {
        /// <summary>The Tekla identifier the record carried.</summary>
        public int Id { get; set; }

        public string TypeAbove { get; set; } = string.Empty;

        public string TypeBelow { get; set; } = string.Empty;

        /// <summary>Millimetres, the weld's size above.</summary>
        public double SizeAbove { get; set; }

        /// <summary>Millimetres, the weld's size below.</summary>
        public double SizeBelow { get; set; }

        public string PrefixAbove { get; set; }

        /// <summary>True when the weld is made in the shop.</summary>
        public bool Shop { get; set; }

        public int? MainId { get; set; }

        public int? SecondaryId { get; set; }

        public int? ComponentId { get; set; }

        /// <summary>The weld's direction, x, y, z; zero when it was not read.</summary>
        public double[] Direction { get; set; } = new double[3];
    }

    /// <summary>One component on the inputs side.</summary>
    public sealed class LearnComponent
    {
        /// <summary>The Tekla identifier.</summary>
        public int Id { get; set; }

        public int Number { get; set; }

        /// <summary>The component's name.</summary>
        public string Name { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;

        public Dictionary<string, LearnAttribute> Attributes { get; set; }

        public int? PrimaryId { get; set; }

        public List<int> SecondaryIds { get; set; } = new List<int>();

        public bool InputsRead { get; set; }

        public bool ChildrenRead { get; set; }
    }

    /// <summary>One attribute value with its type word.</summary>
    public sealed class LearnAttribute
    {
        public string Value { get; set; } = string.Empty;

        public string Type { get; set; } = "string";
    }

    /// <summary>One assembly on the inputs side.</summary>
    public sealed class LearnAssembly
    {
        /// <summary>The Tekla identifier.</summary>
        public int Id { get; set; }

        /// <summary>The assembly's mark text, "B18"; empty when none.</summary>
        public string Mark { get; set; } = string.Empty;

        /// <summary>The mark's prefix, "B"; empty when none.</summary>
        public string Prefix { get; set; } = string.Empty;

        /// <summary>Millimetres, the total length.</summary>
        public double? Length { get; set; }

        public double? Weight { get; set; }

        public string MainProfile { get; set; }

        public string MainName { get; set; }
    }

    /// <summary>A grid's coordinates and labels on the inputs side.</summary>
    public sealed class LearnGrid
    {
        public string CoordinateX { get; set; } = string.Empty;

        public string CoordinateY { get; set; } = string.Empty;

        public string CoordinateZ { get; set; } = string.Empty;

        public string LabelX { get; set; } = string.Empty;

        public string LabelY { get; set; } = string.Empty;

        public string LabelZ { get; set; } = string.Empty;
    }

    /// <summary>What the model reports on the inputs side.</summary>
    public sealed class LearnInput
    {
        /// <summary>Adds a note under a section.</summary>
        public void Note(string section, string text)
        {
            // Creates the section's list on its first note; later notes under the same section
            // append in order.
            if (!Notes.TryGetValue(section, out var list))
            {
                Notes[section] = list = new List<string>();
            }

            list.Add(text);
        }

        public List<LearnPart> Parts { get; set; } = new List<LearnPart>();

        public List<LearnBolt> Bolts { get; set; } = new List<LearnBolt>();

        public List<LearnWeld> Welds { get; set; } = new List<LearnWeld>();

        public List<LearnComponent> Components { get; set; } = new List<LearnComponent>();

        public List<LearnAssembly> Assemblies { get; set; } = new List<LearnAssembly>();

        public List<LevelInfo> Levels { get; set; } = new List<LevelInfo>();

        public bool AssemblyIdsRead { get; set; }

        public double? DefaultWeldSize { get; set; }

        public string DefaultWeldFile { get; set; }

        public JointScan JointScan { get; set; }

        /// <summary>
        /// Starts true; a reader clears it when it could not read every connection input.
        /// </summary>
        public bool ConnectionInputsComplete { get; set; } = true;

        public Dictionary<string, Dictionary<string, string>> AttributeLabels { get; set; }
            = new Dictionary<string, Dictionary<string, string>>(System.StringComparer.Ordinal);

        public List<Dictionary<string, string>> UdaSamples { get; set; } = new List<Dictionary<string, string>>();

        public List<LearnGrid> Grids { get; set; } = new List<LearnGrid>();

        public IReadOnlyDictionary<int, string> StructureRoles { get; set; }

        /// <summary>
        /// Ordinal comparison, so section names differ by case.
        /// </summary>
        public HashSet<string> SectionsRead { get; set; } = new(System.StringComparer.Ordinal);

        public Dictionary<string, List<string>> Notes { get; set; }
            = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
    }
}

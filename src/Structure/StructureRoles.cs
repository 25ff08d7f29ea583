using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// The words the graph speaks.
    /// </summary>
    public static class StructureRoles
    {
        // Primary
        public const string Column = "column", Beam = "beam", PrimaryBeam = "primary beam", SecondaryBeam = "secondary beam";
        public const string Purlin = "purlin", Rafter = "rafter";
        public const string Brace = "brace", Foundation = "foundation";

        // Rods
        public const string Rod = "rod", RodBrace = "rod brace";

        // Hanger
        public const string Hanger = "hanger";

        // Crane girder
        public const string CraneGirder = "crane girder", FlyBrace = "fly brace";

        // Column arrangements, ends and truss members
        public const string TwinColumns = "twin columns on one base", SharedBase = "sharedBase";
        public const string OnConcrete = "on concrete", CantileverEnd = "cantilever end";
        public const string TopChord = "top chord", BottomChord = "bottom chord";
        public const string TrussVertical = "truss vertical", TrussDiagonal = "truss diagonal", TrussEndPost = "truss end post";

        /// <summary>
        /// Relation values carried on edges; these are the only words the Relation property is
        /// documented to hold.
        /// </summary>
        public const string BearsOn = "bearsOn", Spliced = "spliced", Connected = "connected", FixedTo = "fixedTo", WithinTruss = "withinTruss";

        /// <summary>Id reserved for the ground in the graph.</summary>
        public const int FoundationId = 0;

        /// <summary>Beam-like: beam, primary/secondary-beam, purlin, rafter or crane girder.</summary>
        public static bool IsBeamLike(string role) => role == Beam || role == PrimaryBeam || role == SecondaryBeam || role == Purlin || role == Rafter || role == CraneGirder;
        /// <summary>Brace-like: brace or rod brace.</summary>
        public static bool IsBraceLike(string role) => role == Brace || role == RodBrace;
        /// <summary>Chord: top chord or bottom chord.</summary>
        public static bool IsChord(string role) => role == TopChord || role == BottomChord;
        /// <summary>Truss web: vertical, diagonal or end post.</summary>
        public static bool IsTrussWeb(string role) => role == TrussVertical || role == TrussDiagonal || role == TrussEndPost;
        /// <summary>Truss family: chord or web.</summary>
        public static bool IsTrussMember(string role) => IsChord(role) || IsTrussWeb(role);
    }

    /// <summary>
    /// A member of the structure, or the ground.
    /// </summary>
    public sealed class StructureNode
    {
        /// <summary>
        /// Id 0 is reserved for the ground, so member ids must not use it.
        /// </summary>
        public int Id { get; set; }
        public string Kind { get; set; } = "member";
        public string Role { get; set; } = string.Empty;
        /// <summary>
        /// Kept out of the JSON output; only Role is written.
        /// </summary>
        [JsonIgnore] public string BaseRole { get; set; } = string.Empty;
        public string Profile { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Guid { get; set; }
        public string Name { get; set; }
        public double? LengthMm { get; set; }
        public double? SpanMm { get; set; }
        public string At { get; set; }
        /// <summary>
        /// Geometry in millimetres used while building the graph and left out of the serialised
        /// result.
        /// </summary>
        [JsonIgnore] public double[] Start { get; set; }
        [JsonIgnore] public double[] End { get; set; }
        [JsonIgnore] public string PlanDirection { get; set; }
        [JsonIgnore] public double[] Centre { get; set; }
        [JsonIgnore] public double? TopZ { get; set; }
        /// <summary>Whether a beam sits on its supports (true) or frames into them (false), where that is known; null
        /// lets its joints decide.</summary>
        [JsonIgnore] public bool? SecondaryRamp { get; set; }
        /// <summary>The lower end, where a column stands; null without both ends.</summary>
        [JsonIgnore] public double[] WorkPoint => Start is { Length: 3 } && End is { Length: 3 } ? (Start[2] <= End[2] ? Start : End) : null;
        /// <summary>The heights of both ends, lowest first.</summary>
        public IEnumerable<double> OrderedZValues() => new[] { Start[2], End[2] }.OrderBy(z => z);
        public string Level { get; set; }
        public int? Storeys { get; set; }
        public string AssemblyMark { get; set; }
        public int? HostId { get; set; }
        public string Joint {get; set;
        }
        public string Truss {get; set;
        }
        /// <summary>
        /// Written only when set, so members without a cantilever leave the field out of the
        /// output.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)
        ] public string Cantilever {get; set;
        }
    }

    /// <summary>
    /// A potential support for a member, or a support the model confirms by geometry alone.
    /// </summary>
    public sealed class StructureEdge
    {
        /// <summary>
        /// Source and Target are node ids; a Target of 0 points at the ground node.
        /// </summary>
        public int Source { get; set; }
        public int Target { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Kind { get; set; } = "member";
        /// <summary>Connection kind; see <see cref="Relation"/> for its named role.</summary>
        public string Type { get; set; } = string.Empty;
        /// <summary>What the member does to its support. One of: bearsOn, spliced, connected, fixedTo, withinTruss.</summary>
        public string Relation { get; set; } = "bearsOn";
        public string At { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public System.Collections.Generic.List<string> Components { get; set; } = new System.Collections.Generic.List<string>();
        public bool Ambiguous { get; set; }
        public int PrimaryId { get; set; }
        public int? SecondaryId { get; set; }
        public string SecondaryEnd { get; set; }
        public string PrimaryEnd { get; set; }
        /// <summary>Position of the joint (mm).</summary>
        [JsonIgnore] public double[] Point { get; set; } = new double[3];
        public string Connection {get; set;
        } = "none";
        public int BoltGroups { get; set; }
        public int Bolts { get; set; }
        public int Welds { get; set; }
        public bool SameAssembly { get; set; }
        public bool Connected { get; set; }
        public bool Analysed { get; set; }
        public string RecipeSignature { get; set; }
        public string Recipe { get; set; }
        public System.Collections.Generic.List<int> DetailIds { get; set; } = new System.Collections.Generic.List<int>();
        public bool MomentLike { get; set; }
        public string Fixity { get; set; }
        public string FixityReason { get; set; }
        /// <summary>
        /// These fixity details are written only when set, keeping edges without them short.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string FixityFrom { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string FixitySource { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string DetailFixity { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string DetailFixityReason { get; set; }
        [JsonIgnore] public TeklaMcpServer.Learn.JointRecipe RecipeObject { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public BaseFixityInfo Base { get; set; }
        [JsonIgnore] public bool AddedAtNode { get; set; }
        [JsonIgnore] public bool CarriedAtCorner { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? PrimaryRunsOnMm { get; set; }

        /// <summary>
        /// A memberwise copy: Components, DetailIds, Point, RecipeObject and Base stay shared with
        /// the original, so changing them through the copy changes both.
        /// </summary>
        public StructureEdge ShallowCopy() => (StructureEdge)MemberwiseClone();
    }

    /// <summary>
    /// A member end that nothing holds at its joint.
    /// </summary>
    public sealed class FreeEnd
    {
        public int MemberId { get; set; }
        /// <summary>
        /// Names the member end nothing holds, "end" unless set to the other end.
        /// </summary>
        public string End { get; set; } = "end";
        public string Type { get; set; } = string.Empty;
        public string At { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int? SupportId { get; set; }
        public double? FreeLengthMm { get; set; }
        public double? BackSpanMm { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// What the scan found and the classifier kept out of the graph, kind by kind.
    /// Members is the sum of the last five.
    /// </summary>
    public sealed class JointsLeftOut
    {
        public int Components { get; set; }
        public int Sheets { get; set; }
        public int VerticalRods { get; set; }
        public int Envelope { get; set; }
        public int Concrete { get; set; }
        public int AcrossColumn { get; set; }
        /// <summary>
        /// Members counts only the member kinds; Components is kept apart and joins them only in
        /// Total.
        /// </summary>
        public int Members => Sheets + VerticalRods + Envelope + Concrete + AcrossColumn;
        public int Total => Components + Members;
        /// <summary>
        /// Builds one phrase per kind with a non-zero count, joined by commas, so an empty string
        /// means no member joints were left out.
        /// </summary>
        public string MemberReasons()
        {
            // Invariant culture keeps counts free of locale digit grouping in the text.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var r = new List<string>();
            Note(Sheets, "of cladding, deck sheets or flat bars modelled as members");
            Note(VerticalRods, "of vertical rods (anchor rods, hangers)");
            Note(Envelope, "of members of an envelope material");
            Note(Concrete, "with a concrete member (the steel end bears on it)");
            Note(AcrossColumn, "end-to-end pairs of beams across a column (two joints with the column)");
            return string.Join(", ", r);
            // Zero counts are skipped, so the text never lists a kind that was not found.
            void Note(int n, string text) { if (n > 0) { r.Add(n.ToString(inv) + " " + text); } }
        }
    }
}

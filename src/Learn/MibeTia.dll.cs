/*
 * Plain data types describing a learned profile of a model: a root object carries identity, run
 * metadata, truncation state, timings, summary lines, optional per-topic sections, findings,
 * pictures and notes. The types hold no logic. Each section is built from nested statistics
 * objects that reduce observations to value-and-count pairs, numeric histograms, summary figures
 * and example object identifiers. Non-nullable lists and strings start initialized, so a new
 * instance can be filled by appending. Nullable members start as null, which lets a reader tell
 * absent data from empty data.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Root object. Every section property is nullable and starts as null, so a section that was
    /// not produced stays null rather than appearing as an empty object, and readers must check
    /// each one before use.
    /// </summary>
    public sealed class DesignProfile
    {
        /// <summary>
        /// Being a const, this value is copied into any assembly that reads it when that assembly
        /// is compiled, so changing it reaches other assemblies only after they are rebuilt;
        /// FormatVersion below takes it as its default.
        /// </summary>
        public const int CurrentFormatVersion = 1;

        // Identity
        public int FormatVersion { get; set; } = CurrentFormatVersion;
        /// <summary>
        /// Empty string rather than null by default, so code reading an unfilled instance sees ""
        /// unless null is assigned explicitly.
        /// </summary>
        public string Model { get; set; } = string.Empty;
        /// <summary>
        /// Held as text rather than a date type, so whatever format the writer used is kept as-is
        /// and is not parsed or checked here.
        /// </summary>
        public string LearnedUtc { get; set; } = string.Empty;
        /// <summary>
        /// Nullable with no default, unlike Model, so a missing folder is null rather than empty.
        /// </summary>
        public string? ModelFolder { get; set; }
        /// <summary>
        /// Defaults to "wholeModel", while ScopeDetail stays null until set; the two are assigned
        /// independently and nothing here keeps them consistent.
        /// </summary>
        public string Scope { get; set; } = "wholeModel";
        public ProfileScope? ScopeDetail { get; set; }
        /// <summary>
        /// Null by default, which separates a profile that was never merged from one whose merge
        /// list is empty.
        /// </summary>
        public List<MergedPart>? MergedFrom { get; set; }
        /// <summary>
        /// SectionsRun and SectionsSkipped are separate lists, and nothing here checks that a name
        /// appears in only one of them.
        /// </summary>
        public List<string> SectionsRun { get; set; } = new List<string>();
        public List<string> SectionsSkipped { get; set; } = new List<string>();
        public int PartsScanned { get; set; }
        public double DurationSeconds { get; set; }

        // Truncation
        public bool Truncated { get; set; }
        /// <summary>
        /// Independent of Truncated: nothing here prevents Truncated being false while this holds a
        /// name, or true while this is null.
        /// </summary>
        public string? TruncatedSection { get; set; }

        // Per-read timings
        public Dictionary<string, double>? ReadSeconds { get; set; }

        /// <summary>
        /// Starts as an empty list, so appending summary lines needs no null check.
        /// </summary>
        public List<string> Summary { get; set; } = new List<string>();

        // Sections
        public MembersSection? Members { get; set; }
        /// <summary>
        /// Each section is independent, so any subset can be present, and the root keeps no record
        /// of how many were filled.
        /// </summary>
        public PlatesSection? Plates { get; set; }
        public BoltsSection? Bolts { get; set; }
        public WeldsSection? Welds { get; set; }
        public ComponentsSection? Components { get; set; }
        public ConnectionRulesSection? ConnectionRules { get; set; }
        public GridsSection? Grids { get; set; }
        public LevelsSection? Levels { get; set; }
        public NumberingSection? Numbering { get; set; }
        public AssembliesSection? Assemblies { get; set; }
        public UdasSection? Udas { get; set; }
        public JointRecipesSection? JointRecipes { get; set; }
        public MemberPatternsSection? MemberPatterns { get; set; }
        public AssemblyPatternsSection? AssemblyPatterns { get; set; }

        // Findings
        public List<ConsistencyFinding> ConsistencyFindings { get; set; } = new List<ConsistencyFinding>();
        /// <summary>
        /// Nullable, unlike ConsistencyFindings, which starts as an empty list. Nothing here
        /// derives one from the other, so the counts can disagree with the list if only one is
        /// updated.
        /// </summary>
        public Dictionary<string, int>? FindingCounts { get; set; }

        // Pictures
        public List<ProfilePicture>? Pictures { get; set; }

        // Notes
        public List<string> Notes { get; set; } = new List<string>();
    }

    // ---------- value+count helpers ----------

    public sealed class ValueCount
    {
        /// <summary>
        /// A frequency pair. For example, a list holding ("A", 12) and ("B", 3) records that A was
        /// seen 12 times and B 3 times; this type neither orders nor de-duplicates entries.
        /// </summary>
        public string Value { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    /// <summary>
    /// Numeric counterpart of ValueCount, used for histograms such as thicknesses or spacings.
    /// Entries with equal Value are not merged by this type, so merging must happen wherever the
    /// lists are built.
    /// </summary>
    public sealed class NumberCount
    {
        public double Value { get; set; }
        public int Count { get; set; }
    }

    // ---------- MEMBERS ----------

    public sealed class RoleStats
    {
        public string Role { get; set; } = string.Empty;
        public List<ProfileStats> Profiles { get; set; } = new List<ProfileStats>();
        /// <summary>
        /// Count and TotalLengthM are stored separately from the Profiles list rather than computed
        /// from it, so they stay correct only if whoever fills the object keeps them in step.
        /// </summary>
        public int Count { get; set; }
        public double TotalLengthM { get; set; }
        /// <summary>
        /// Nullable, unlike TotalLengthM, so a missing weight can be told apart from a zero weight.
        /// </summary>
        public double? TotalWeightKg { get; set; }
        public List<ValueCount> Materials { get; set; } = new List<ValueCount>();
        public List<ValueCount> Classes { get; set; } = new List<ValueCount>();
        public List<ValueCount> Names { get; set; } = new List<ValueCount>();
        /// <summary>
        /// Null by default while the other lists start empty, so its absence means the data was not
        /// collected.
        /// </summary>
        public List<ValueCount>? DirectionRoles { get; set; }
    }

    /// <summary>
    /// Length statistics are stored as results, not computed. For lengths 1000, 2000 and 6000, the
    /// writer must itself supply minimum 1000, median 2000 and maximum 6000, as well as the 90th
    /// percentile.
    /// </summary>
    public sealed class ProfileStats
    {
        public string Profile { get; set; } = string.Empty;
        public string Family { get; set; } = string.Empty;
        public double? Size { get; set; }
        public int Count { get; set; }
        public double TotalLengthM { get; set; }
        public double? TotalWeightKg { get; set; }
        /// <summary>
        /// Three-state flag: null means not recorded, as distinct from false.
        /// </summary>
        public bool? NotSteel { get; set; }
        public int? AnchorRods { get; set; }
        public double? MinLengthMm { get; set; }
        public double? MedianLengthMm { get; set; }
        public double? P90LengthMm { get; set; }
        public double? MaxLengthMm { get; set; }
        /// <summary>
        /// Histogram of lengths as value-count pairs, kept separately from the summary figures
        /// above.
        /// </summary>
        public List<NumberCount> LengthHistogram { get; set; } = new List<NumberCount>();
        public double? HeightMm { get; set; }
        public double? MedianSpanToDepth { get; set; }
        public double? MaxSpanToDepth { get; set; }
        public List<ValueCount> Materials { get; set; } = new List<ValueCount>();
        public List<ValueCount> Classes { get; set; } = new List<ValueCount>();
        public List<ValueCount> Names { get; set; } = new List<ValueCount>();
        /// <summary>
        /// Holds sample identifiers only, so the number of entries need not equal Count.
        /// </summary>
        public List<int> ExampleIds { get; set; } = new List<int>();
    }

    // ---------- PLATES ----------

    public sealed class PlatesSection
    {
        public int Count { get; set; }
        public List<NumberCount> Thicknesses { get; set; } = new List<NumberCount>();
        public List<ValueCount> Materials { get; set; } = new List<ValueCount>();
        public List<ValueCount> Classes { get; set; } = new List<ValueCount>();
        public List<PlateNameStats> Names { get; set; } = new List<PlateNameStats>();
        public int MadeByComponents { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Per-name breakdown with its own thickness histogram, so the same thickness can appear both
    /// here and in the section-wide Thicknesses list.
    /// </summary>
    public sealed class PlateNameStats
    {
        public string Name { get; set; } = string.Empty;
        public int Count { get; set; }
        public List<NumberCount> Thicknesses { get; set; } = new List<NumberCount>();
    }

    // ---------- BOLTS ----------

    public sealed class BoltsSection
    {
        /// <summary>
        /// Groups counts bolt groups and Bolts counts individual bolts, while BoltsPerGroup records
        /// how bolts spread across groups. Site, Shop and HolesOnly are independent counters, and
        /// nothing here makes them add up to either total.
        /// </summary>
        public int Groups { get; set; }
        public int Bolts { get; set; }
        public int Site { get; set; }
        public int Shop { get; set; }
        public int HolesOnly { get; set; }
        public List<BoltAssemblyStats> Assemblies { get; set; } = new List<BoltAssemblyStats>();
        public List<NumberCount> Tolerances { get; set; } = new List<NumberCount>();
        public List<ValueCount> HoleTypes { get; set; } = new List<ValueCount>();
        public List<NumberCount> BoltsPerGroup { get; set; } = new List<NumberCount>();
        public List<NumberCount> SpacingX { get; set; } = new List<NumberCount>();
        public List<NumberCount> SpacingY { get; set; } = new List<NumberCount>();
        /// <summary>
        /// Null by default, unlike Assemblies, so a model without this data leaves it unset rather
        /// than empty.
        /// </summary>
        public List<BoltAssemblyStats>? AnchorRods { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Carries the same counters as BoltsSection, broken down by Standard and Size. Nothing here
    /// enforces that each pair occurs only once.
    /// </summary>
    public sealed class BoltAssemblyStats
    {
        public string Standard { get; set; } = string.Empty;
        public double Size { get; set; }
        public int Groups { get; set; }
        public int Bolts { get; set; }
        public int Site { get; set; }
        public int Shop { get; set; }
        public List<NumberCount> Tolerances { get; set; } = new List<NumberCount>();
        public List<ValueCount> HoleTypes { get; set; } = new List<ValueCount>();
        public List<NumberCount> BoltsPerGroup { get; set; } = new List<NumberCount>();
    }

    // ---------- WELDS ----------

    public sealed class WeldsSection
    {
        public int Count { get; set; }
        public int Shop { get; set; }
        public int Site { get; set; }
        public int NotSet { get; set; }
        public List<NumberCount> Sizes { get; set; } = new List<NumberCount>();
        public List<ValueCount> Types { get; set; } = new List<ValueCount>();
        public List<ValueCount> TypeAndSize { get; set; } = new List<ValueCount>();
        public List<ValueCount> Prefixes { get; set; } = new List<ValueCount>();
        /// <summary>
        /// DefaultSize, DefaultSizeFile and AtDefaultSize are nullable and independent, so any of
        /// them may be set without the others.
        /// </summary>
        public double? DefaultSize { get; set; }
        public string? DefaultSizeFile { get; set; }
        public int? AtDefaultSize { get; set; }
        public string? SizeNote { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
    }

    // ---------- COMPONENTS ----------

    public sealed class ComponentsSection
    {
        /// <summary>
        /// Connections, Details and Other are separate counters, and nothing here makes them sum to
        /// Count.
        /// </summary>
        public int Count { get; set; }
        public int Connections { get; set; }
        public int Details { get; set; }
        public int Other { get; set; }
        public List<ComponentTypeStats> Types { get; set; } = new List<ComponentTypeStats>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Count and InstancesRead are set separately, so a type can be counted more times than its
    /// instances were read.
    /// </summary>
    public sealed class ComponentTypeStats
    {
        public string Name { get; set; } = string.Empty;
        public int Number { get; set; }
        public string Kind { get; set; } = string.Empty;
        public int Count { get; set; }
        public int InstancesRead { get; set; }
        public List<SharedAttribute> SharedAttributes { get; set; } = new List<SharedAttribute>();
        public List<ProfilePair> ProfilePairs { get; set; } = new List<ProfilePair>();
        public List<ValueCount> BoltAssemblies { get; set; } = new List<ValueCount>();
        public List<NumberCount> PlateThicknesses { get; set; } = new List<NumberCount>();
        public List<NumberCount> WeldSizes { get; set; } = new List<NumberCount>();
        public List<int> ExampleIds { get; set; } = new List<int>();
    }

    // ---------- CONNECTION RULES ----------

    public sealed class ConnectionRulesSection
    {
        /// <summary>
        /// JointsWithComponent and JointsWithoutComponent are stored rather than computed from
        /// JointsFound. AmbiguousWithoutComponent is a further counter, and no relation among the
        /// three is enforced.
        /// </summary>
        public int JointsFound { get; set; }
        public int JointsWithComponent { get; set; }
        public int JointsWithoutComponent { get; set; }
        public int AmbiguousWithoutComponent { get; set; }
        public List<ConnectionRule> Rules { get; set; } = new List<ConnectionRule>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// A rule is identified by its primary and secondary role and profile strings; nothing here
    /// guards against two rules with the same four values.
    /// </summary>
    public sealed class ConnectionRule
    {
        public string PrimaryRole { get; set; } = string.Empty;
        public string PrimaryProfile { get; set; } = string.Empty;
        public string SecondaryRole { get; set; } = string.Empty;
        public string SecondaryProfile { get; set; } = string.Empty;
        public int Joints { get; set; }
        public List<RuleComponent> Components { get; set; } = new List<RuleComponent>();
        /// <summary>
        /// WithoutComponent counts joints that have no component, while the list below holds only
        /// sample identifiers, so its length need not match this count.
        /// </summary>
        public int WithoutComponent { get; set; }
        public List<int> ExampleJointsWithoutComponent { get; set; } = new List<int>();
    }

    public sealed class RuleComponent
    {
        public string Name { get; set; } = string.Empty;
        public int Number { get; set; }
        public int Count { get; set; }
        public List<int> ExampleIds { get; set; } = new List<int>();
        /// <summary>
        /// Both values are nullable, so null means none was recorded.
        /// </summary>
        public double? PlateThickness { get; set; }
        public string? Bolts { get; set; }
    }

    // ---------- GRIDS / LEVELS ----------

    public sealed class GridsSection
    {
        public List<GridInfo> Grids { get; set; } = new List<GridInfo>();
        public List<NumberCount> Spacings { get; set; } = new List<NumberCount>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    public sealed class LevelsSection
    {
        public List<LevelInfo> Levels { get; set; } = new List<LevelInfo>();
        public List<NumberCount> StoreyHeights { get; set; } = new List<NumberCount>();
    }

    public sealed class LevelInfo
    {
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// Z is a plain coordinate, and LevelsSection does not keep its list sorted by it.
        /// StoreyHeights is stored alongside the levels rather than derived from them.
        /// </summary>
        public double Z { get; set; }
    }

    // ---------- NUMBERING ----------

    public sealed class NumberingSection
    {
        public List<NumberingSeries> Series { get; set; } = new List<NumberingSeries>();
    }

    /// <summary>
    /// Keeps separate prefixes and start numbers for parts and for assemblies within one Role and
    /// Material pair; Count is stored, not derived.
    /// </summary>
    public sealed class NumberingSeries
    {
        public string Role { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string PartPrefix { get; set; } = string.Empty;
        public int PartStartNumber { get; set; }
        public string AssemblyPrefix { get; set; } = string.Empty;
        public int AssemblyStartNumber { get; set; }
        public int Count { get; set; }
    }

    // ---------- ASSEMBLIES ----------

    public sealed class AssembliesSection
    {
        public int Count { get; set; }
        /// <summary>
        /// Maximum and 95th-percentile figures are nullable, so an empty set of assemblies can
        /// leave them unset rather than zero.
        /// </summary>
        public double? MaxLengthMm { get; set; }
        public double? P95LengthMm { get; set; }
        public double? MaxWeightKg { get; set; }
        public double? P95WeightKg { get; set; }
        /// <summary>
        /// Longest and Heaviest are separate lists, so the same assembly may appear in both.
        /// </summary>
        public List<AssemblyInfo> Longest { get; set; } = new List<AssemblyInfo>();
        public List<AssemblyInfo> Heaviest { get; set; } = new List<AssemblyInfo>();
        public List<ValueCount> Prefixes { get; set; } = new List<ValueCount>();
    }

    public sealed class AssemblyInfo
    {
        public int Id { get; set; }
        public string Mark { get; set; } = string.Empty;
        public double LengthMm { get; set; }
        public double WeightKg { get; set; }
        public string? MainProfile { get; set; }
        public string? MainName { get; set; }
    }

    // ---------- CONSISTENCY ----------

    public sealed class ConsistencyFinding
    {
        public string Kind { get; set; } = string.Empty;
        public int Count { get; set; }
        /// <summary>
        /// Count and ObjectIds are set separately, so Count need not equal the number of
        /// identifiers listed.
        /// </summary>
        public string Sentence { get; set; } = string.Empty;
        public List<int> ObjectIds { get; set; } = new List<int>();
    }
}

namespace TeklaMcpServer.Learn;


/// <summary>
/// The role and joint-type strings joint recipes carry — the same strings csprovider stamps,
/// collected so McpServer names them rather than re-reading them.
/// </summary>
public static class JointRecipeRoles
{
    // A part's kind — what it is as a shape, which decides what it weighs.
    public const string KindPlate = "plate";
    /// <summary>
    /// Kind strings must match ScanDetail.Kind exactly; comparisons are ordinal equality.
    /// </summary>
    public const string KindFlat = "flat";
    public const string KindAngle = "angle";
    public const string KindSection = "section";
    public const string KindOther = "other";

    // What a joint's other end turned out to be.
    public const string ScanMember = "member";
    /// <summary>
    /// Scan outcomes name what stood at a joint's far end; ScanJoint.Kind defaults to ScanMember's
    /// value.
    /// </summary>
    public const string ScanEndToEnd = "endToEnd";
    public const string ScanFree = "free";
    public const string ScanComponent = "component";
    public const string ScanCrossing = "crossing";

    /// <summary>
    /// Plate role names. These are the literal strings stamped on data, so renaming one breaks
    /// matching against stored recipes.
    /// </summary>
    public const string EndPlate = "end plate";
    public const string FinPlate = "fin plate";
    public const string WebStiffener = "web stiffener";
    public const string Diaphragm = "diaphragm";
    public const string DoublerPlate = "doubler plate";
    public const string SidePlate = "side plate";
    public const string CapPlate = "cap plate";
    public const string BasePlate = "base plate";
    public const string BasePlateStiffener = "base plate stiffener";
    public const string Haunch = "haunch";
    public const string HaunchFlange = "haunch flange";
    public const string Gusset = "gusset";
    public const string SpliceFlangeOuter = "flange splice plate (outer)";
    public const string SpliceFlangeInner = "flange splice plate (inner)";
    public const string SpliceWeb = "web splice plate";
    public const string PackingPlate = "packing plate";
    public const string Cleat = "cleat";
    public const string SeatPlate = "seat plate";
    public const string FlangeCover = "flange cover plate";
    public const string Other = "other";

    /// <summary>
    /// Joint type names, compared by exact string in the checks below; a typo or case change makes
    /// a joint fall out of them.
    /// </summary>
    public const string BeamColumnFlange = "beam to column flange";
    public const string BeamColumnWeb = "beam to column web";
    public const string BeamColumnSkew = "beam to column (skewed)";
    public const string BeamBeamWeb = "beam to beam web";
    public const string BeamOnBeam = "beam on beam";
    public const string BeamBeam = "beam to beam";
    public const string BraceEnd = "brace end";
    public const string ColumnOnBeam = "column on beam";
    public const string ColumnUnderBeam = "column top under beam";
    public const string MemberMember = "member to member";
    public const string BeamSplice = "beam splice";
    public const string ColumnSplice = "column splice";
    public const string BraceSplice = "brace splice";
    public const string Corner = "corner";
    public const string ColumnBase = "column base";
    public const string ColumnTop = "column top";
    public const string BeamEndFree = "free beam end";
    public const string BraceEndFree = "free brace end";
    public const string ComponentOnMember = "component on member";
    public const string TrussNode = "truss node";
    public const string TrussBearing = "truss bearing";
    public const string RestingOn = "resting on";
    public const string Crossing = "crossing";

    /// <summary>Whether the joint type is a splice — the continuity kinds.</summary>
    public static bool IsSplice(string jointType) =>
        jointType == BeamSplice || jointType == ColumnSplice || jointType == BraceSplice;

    /// <summary>
    /// Whether the joint type is a terminating end — a column base, a column top, a free
    /// beam end, a free brace end — as against a member meeting a member.
    /// </summary>
    public static bool IsFreeEnd(string jointType) =>
        jointType == ColumnBase ||
        jointType == ColumnTop ||
        jointType == BeamEndFree ||
        jointType == BraceEndFree;

    /// <summary>Whether a plate role is a stiffener or continuity plate.</summary>
    public static bool IsStiffening(string role) =>
        role == WebStiffener || role == Diaphragm || role == DoublerPlate;
}

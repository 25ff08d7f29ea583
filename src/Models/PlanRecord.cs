using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A leg of a polygon drawing, for the drawing history's picture (one entry per
    /// track in geometry order -- the .plan's geometry, with chamfer breaks resolved
    /// by the sidecar). Unlike <see cref="PlanHistoryCurve"/>, a polygon's legs are
    /// individually colorable: "color line 1 red" colors the first leg. Points are
    /// drawing-space [x, y, z]; a chamfered polygon vertex is two entries (the two cut
    /// ends of its leg), both named after the original track.
    /// </summary>
    public sealed class PlanHistoryLeg
    {
        /// <summary>
        /// Each inner array is one drawing-space [x, y, z] point; a chamfered vertex contributes
        /// two entries here, both tied to the same original track.
        /// </summary>
        public List<double[]> Points { get; set; } = new List<double[]>();

        /// <summary>For Chamfers legs only: the original polygon vertex this leg belongs
        /// to (after any move/delete).</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<double[]> Chamfers { get; set; }

        /// <summary>For Arcs legs only: the radius -- Points carry the ARCED form
        /// (start, midpoint, end), the geometry a crowded run text reports.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Radius { get; set; }
    }

    /// <summary>
    /// A home-drawn polyline piece of a drawing (polygon edges/chamfers/rounds, union
    /// contours, label leader bends) -- either geometry built onto the canvas, or a
    /// dimension piece (line/arrowhead/dot/bend-marker/text), which the history marks
    /// with the dimension's name. Kind names the kind of piece; Points are in
    /// drawing-space [x, y, z].
    /// </summary>
    public sealed class PlanHistoryCurve
    {
        /// <summary>
        /// Kind is a free string rather than an enum, so new piece kinds can be recorded without
        /// changing this type.
        /// </summary>
        public string Kind { get; set; } = string.Empty;
        public List<double[]> Points { get; set; } = new List<double[]>();
    }

    /// <summary>
    /// One linked member of a connection: the catalog name of the linked part.
    /// SubAssembly marks the linked part as an assembly (of subassemblies) rather
    /// than a part.
    /// </summary>
    public sealed class PlanHistoryAssemblyLink
    {
        public string Main { get; set; } = string.Empty;
        /// <summary>
        /// WhenWritingDefault drops false, so a link is written with "SubAssembly" only when it is
        /// true; a missing value reads back as a part.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool SubAssembly { get; set; }
    }

    /// <summary>
    /// One component's typed inputs: a point or polyline, or the kind ("polygon",
    /// "arc", "round", "series", "bolt-circle", "bolt-array") with its component
    /// reference (an existing part, or a "ref" in the call). Grid-like anchors are
    /// written as the v.e2/v.e3 code the tool appends (an exact point., else a nearest
    /// position on a frame). Kept in the union so the drawing history shows what
    /// each line, arc, polygon, or round was made from.
    /// </summary>
    public sealed class PlanHistoryComponentInput
    {
        /// <summary>
        /// Kind is the only always-present input; Ref and Points are each omitted when null, so an
        /// input may carry a reference, a point list, both or neither.
        /// </summary>
        public string Kind { get; set; } = string.Empty;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Ref { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<double[]> Points { get; set; }
    }

    /// <summary>
    /// One step of a plan, copied from the plan call as it ran (the MCP server
    /// and sidecar can be different builds, so everything that matters for
    /// reading and cleanup is captured here). Id is the plan's "id" value, or a
    /// generated "#N" (the vN binding placeholder) when the plan gave none.
    /// </summary>
    public sealed class PlanHistoryStep
    {
        /// <summary>
        /// Id is either the plan's own "id" or a generated "#N", so it may not be unique across
        /// plans and should be paired with the run when looked up.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Tool { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;

        /// <summary>The step's own args -- for undo steps these include the resolved
        /// "targets" (marks), so undo entries find the objects they deleted/restored.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, JsonElement> Args { get; set; }

        /// <summary>Objects the step committed. Marks only -- the rest is in args, or unknown.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> Created { get; set; }
    }

    /// <summary>
    /// A single change entry; which optional block is filled depends on Kind, and every optional
    /// block is dropped from the JSON when null.
    /// </summary>
    public sealed class PlanHistoryChange
    {
        public string Step { get; set; } = string.Empty;
        public string Tool { get; set; } = string.Empty;
        public string Object { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "fields", so an entry written without a kind reads back as a field
        /// modification.
        /// </summary>
        public string Kind { get; set; } = "fields";

        /// <summary>Modified entries: the changed fields with before/after values.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string> Fields { get; set; }

        /// <summary>Created parts: the part type. The created part's name is the
        /// <see cref="Object"/> of the entry (a part's name is its mark).</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string PartType { get; set; }

        /// <summary>Deleted grouping-wire entries: the corner the cleanup removed.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<double[]> PointsBefore { get; set; }

        /// <summary>Moved line/poly entries: the corner after the move.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<double[]> PointsAfter { get; set; }

        /// <summary>Transformed entries: the displacement applied.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PlanHistoryMove Move { get; set; }
    }

    /// <summary>
    /// The displacement a transform applied -- the delta for a "move", the reflection
    /// line plus rotation angle for "twarp" -- but never an absolute new position.
    /// </summary>
    public sealed class PlanHistoryMove
    {
        /// <summary>
        /// Dx/Dy/Dz are a relative delta, always serialized even when zero; adding them to the
        /// recorded position gives the new one, e.g. (100, 0, 0) shifts a corner at x=250 to x=350.
        /// </summary>
        public double Dx { get; set; }
        public double Dy { get; set; }
        public double Dz { get; set; }

        /// <summary>twarp: point the mirror line passes through.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double[] About { get; set; }

        /// <summary>twarp: axis unit vector -- normal to the mirror line; the rotation
        /// axis when AngleDegrees is non-zero, else the reflection's normal.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double[] Axis { get; set; }

        /// <summary>twarp: the rotation, counterclockwise about Axis, in degrees.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public double AngleDegrees { get; set; }
    }

    /// <summary>
    /// A non-fatal remark tied to a step and tool; Reason defaults to empty rather than null, so
    /// readers can skip null checks.
    /// </summary>
    public sealed class PlanHistoryNote
    {
        public string Step { get; set; } = string.Empty;
        public string Tool { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// An operation the user explicitly reversed. This is kept separate from step
    /// status because "undone" is ambiguous without it: a failed undo or a stopped
    /// run is not an undo at all.
    /// </summary>
    public sealed class PlanHistoryUndone
    {
        /// <summary>
        /// Only entries for an explicitly reversed operation exist; a failed undo or a stopped run
        /// never produces one, so reading "undone" off step status alone would be ambiguous.
        /// </summary>
        public System.DateTime Time { get; set; }
        public string By { get; set; } = string.Empty;

        /// <summary>True when the executor returned a complete undo outcome.
        /// False is still recorded once an attempt began, so partial failures do
        /// not remain eligible for a second undo or a memory re-plan.</summary>
        public bool Complete { get; set; }

        /// <summary>True when the undo result back-wrote the .plan (committed) and
        /// the record file was rewritten to match: the commit rolled back on disk.
        /// False (the historical default) means the run was undone but stayed
        /// committed -- the record is then the opposite, off-disk source of truth
        /// and MUST NOT be rewritten.</summary>
        public bool Committed { get; set; }
    }

    /// <summary>
    /// A history-view row for one undo action; Message is omitted when null, so a succeeded action
    /// usually carries none.
    /// </summary>
    public sealed class PlanHistoryAction
    {
        public string Kind { get; set; } = string.Empty;
        public string Tool { get; set; } = string.Empty;
        public string What { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty rather than null, so an action that touched no objects serializes as [].
        /// </summary>
        public List<string> Objects { get; set; } = new List<string>();
        public string Status { get; set; } = string.Empty;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Message { get; set; }
    }

    /// <summary>
    /// Objects is read-only here, unlike the mutable list on PlanHistoryAction, and Args stays a
    /// raw JsonElement so a step's arguments pass through without being retyped.
    /// </summary>
    public sealed record PlanUndoActionDto(
        string Kind,
        string Tool,
        string What,
        IReadOnlyList<string> Objects,
        string Status,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Message = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Args = null);

    /// <summary>Non-fatal item skipped by an undo action. Kept out of returned actions
    /// so JSON serialization carries the skip details instead of stringified token trees.</summary>
    public sealed record PlanUndoSkipDto(string Object, string Reason);

    /// <summary>
    /// Created, Modified, Steps and Committed are always written; NotUndoable and Deleted are left
    /// out when zero, and the optional strings are left out when null, so a plain run row stays
    /// short.
    /// </summary>
    public sealed record PlanRunRowDto(
        string RunId,
        System.DateTime Time,
        string Kind,
        int Steps,
        IReadOnlyList<string> Tools,
        int Created,
        int Modified,
        bool Committed,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string CommitMessage = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Stopped = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Undone = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Undoes = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int NotUndoable = 0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Deleted = 0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Summary = null);
}
